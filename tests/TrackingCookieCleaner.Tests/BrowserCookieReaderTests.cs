/*
 * Integration tests for BrowserCookieReader that build real SQLite cookie databases under a
 * temporary root, point XDG_DATA_HOME and XDG_CONFIG_HOME there, and run scanning and removal end
 * to end. Each test gets a fresh root from the constructor and creates only the browser layouts it
 * needs with CreateDb. It then calls ScanAsync and checks the returned CookieInfo values and
 * progress messages, or reads tables back with Names. Dispose restores the environment and deletes
 * the root.
 */
using Microsoft.Data.Sqlite;
using TrackingCookieCleaner.Models;
using TrackingCookieCleaner.Services;
using Xunit;

// The tests point XDG_DATA_HOME and XDG_CONFIG_HOME at their own folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackingCookieCleaner.Tests;

public sealed class BrowserCookieReaderTests : IDisposable
{
    /// <summary>
    /// These are the current Chromium and Firefox schemas, in the order CreateDb's VALUES clause
    /// fills them: host, name, path, expiry, then three flags.
    /// </summary>
    private static readonly string[] ChromiumColumns = { "host_key", "name", "path", "expires_utc", "is_secure", "is_httponly", "samesite" };
    private static readonly string[] FirefoxColumns = { "host", "name", "path", "expiry", "isSecure", "isHttpOnly", "sameSite" };

    /// <summary>
    /// The root sits under the temp folder and starts with "tcc_", so the descriptor check in the
    /// removal test catches handles to these live databases as well as to any tcc_ temp copies.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"tcc_test_{Guid.NewGuid():N}");
    /// <summary>
    /// The old values are saved before the constructor overrides them, so Dispose can put back the
    /// runner's own values.
    /// </summary>
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public BrowserCookieReaderTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
    }

    public void Dispose()
    {
        // Passing null removes a variable that was unset before the test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        // The recursive delete needs every file closed, which Pooling=False in the helpers ensures
        // for the tests' own connections.
        Directory.Delete(_root, recursive: true);
    }

    private string Data => Path.Combine(_root, "data");
    private string Config => Path.Combine(_root, "config");
    /// <summary>
    /// These are the profile folders the reader is expected to find: Chrome's Default profile under
    /// the data root, and Firefox's ab.default profile under the config root.
    /// </summary>
    private string ChromeDb => Path.Combine(Data, @"Google\Chrome\User Data", "Default", "Network", "Cookies");
    private string FirefoxDb => Path.Combine(Config, @"Mozilla\Firefox\Profiles", "ab.default", "cookies.sqlite");

    /// <summary>
    /// Table and column names are spliced into the SQL text and only row values are bound. Every
    /// row gets path "/" and zero for the three flags.
    /// </summary>
    private static void CreateDb(string path, string table, string[] columns, params (string Host, string Name, long Expiry)[] rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // With Pooling=False, disposing the connection releases the file, so later reads, deletes
        // and the descriptor check see no leftover handle.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        var create = conn.CreateCommand();
        create.CommandText = $"CREATE TABLE {table} ({string.Join(", ", columns)})";
        create.ExecuteNonQuery();
        foreach (var (host, name, expiry) in rows)
        {
            var insert = conn.CreateCommand();
            insert.CommandText = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ($h, $n, '/', $e, 0, 0, 0)";
            insert.Parameters.AddWithValue("$h", host);
            insert.Parameters.AddWithValue("$n", name);
            insert.Parameters.AddWithValue("$e", expiry);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads names back sorted so assertions compare a fixed order; for example, "DSID" sorts
    /// before "IDE".
    /// </summary>
    private static List<string> Names(string path, string table)
    {
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT name FROM {table} ORDER BY name";
        using var reader = cmd.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Keeps only the message of each progress report and drops the counts.
    /// </summary>
    private static async Task<(List<CookieInfo> Cookies, List<string> Messages)> ScanAsync()
    {
        var messages = new List<string>();
        var cookies = await BrowserCookieReader.ScanAllBrowsersAsync((message, _, _) => messages.Add(message));
        return (cookies, messages);
    }

    /// <summary>
    /// Gives each browser one tracker row and one ordinary row, so filtering and removal can be
    /// told apart.
    /// </summary>
    private void CreateChromeAndFirefox()
    {
        CreateDb(ChromeDb, "cookies", ChromiumColumns,
            (".doubleclick.net", "IDE", 13_000_000_000_000_000), ("example.com", "session", 0));
        CreateDb(FirefoxDb, "moz_cookies", FirefoxColumns,
            (".facebook.com", "fr", 1_900_000_000), ("wiki.org", "lang", 1_900_000_000));
    }

    [Fact]
    public async Task Scan_ReturnsOnlyTrackingCookiesFromChromeAndFirefox()
    {
        CreateChromeAndFirefox();

        var (cookies, _) = await ScanAsync();

        // Only the tracker rows come back; "example.com/session" and "wiki.org/lang" match neither
        // a domain nor a name.
        Assert.Equal(2, cookies.Count);
        var chrome = Assert.Single(cookies, c => c.Browser == "Google Chrome");
        // The reported Domain has lost the leading dot stored in host_key.
        Assert.Equal(("Default", "doubleclick.net", "IDE"), (chrome.BrowserProfile, chrome.Domain, chrome.Name));
        Assert.Equal((TrackingCategory.Advertising, RiskLevel.High, "Google"), (chrome.Category, chrome.Risk, chrome.TrackerOrganization));
        // Chromium expiry counts microseconds from the Windows FILETIME epoch. 13e15 µs is
        // 13,000,000,000 s, and subtracting the 11,644,473,600 s before the Unix epoch leaves
        // 1,355,526,400 Unix seconds, which is the instant asserted here.
        Assert.Equal(new DateTime(2012, 12, 14, 23, 6, 40, DateTimeKind.Utc), chrome.ExpiresUtc);
        var firefox = Assert.Single(cookies, c => c.Browser == "Mozilla Firefox");
        Assert.Equal(("ab.default", "facebook.com", "fr"), (firefox.BrowserProfile, firefox.Domain, firefox.Name));
        Assert.Equal((TrackingCategory.Social, RiskLevel.High, "Meta"), (firefox.Category, firefox.Risk, firefox.TrackerOrganization));
    }

    [Fact]
    public async Task Remove_DeletesScannedCookiesFromLiveDatabases()
    {
        CreateChromeAndFirefox();
        var (cookies, _) = await ScanAsync();

        var (removed, failed) = await BrowserCookieReader.RemoveCookiesAsync(cookies);

        // Both tracker rows are deleted while each browser's ordinary row stays.
        Assert.Equal((2, 0), (removed, failed));
        Assert.Equal(new[] { "session" }, Names(ChromeDb, "cookies"));
        Assert.Equal(new[] { "lang" }, Names(FirefoxDb, "moz_cookies"));
        // Neither the live databases nor the scan's temp copies stay open once the calls return.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget?.StartsWith(Path.GetTempPath() + "tcc_") == true);
    }

    [Fact]
    public async Task Scan_WithNoBrowser_ReportsDiagnosticAndReturnsEmpty()
    {
        // No database is created, so the only report is one diagnostic line about the missing
        // Chrome folder.
        var (cookies, messages) = await ScanAsync();

        Assert.Empty(cookies);
        Assert.Contains("Chrome User Data exists: False", Assert.Single(messages));
    }

    [Fact]
    public async Task Scan_ReportsUnreadableDatabaseAndScansOtherProfiles()
    {
        CreateChromeAndFirefox();
        // Overwrites the Chrome file with text, so opening it as SQLite fails while the Firefox
        // database stays valid.
        File.WriteAllText(ChromeDb, "this is not a database, just some text long enough to be read as one");

        var (cookies, messages) = await ScanAsync();

        // The failure is reported with a ✕ line naming the browser and profile. The scan still
        // continues to Firefox, whose "fr" cookie is the sole result.
        Assert.Contains(messages, m => m.StartsWith("✕ Google Chrome – Default"));
        Assert.Equal("fr", Assert.Single(cookies).Name);
    }

    [Fact]
    public async Task Scan_ReadsOlderChromiumLayoutInUserDataFolder()
    {
        // Uses the older Chromium column names host and expiry, with the Cookies file directly in
        // the profile folder and no Network subfolder. The reader labels that profile "(default)".
        string[] olderColumns = { "host", "name", "path", "expiry", "is_secure", "is_httponly", "samesite" };
        CreateDb(Path.Combine(Config, @"Opera Software\Opera Stable", "Cookies"), "cookies", olderColumns, (".criteo.com", "uid", 0));

        var (cookies, _) = await ScanAsync();

        var cookie = Assert.Single(cookies);
        Assert.Equal(("Opera", "(default)", "criteo.com"), (cookie.Browser, cookie.BrowserProfile, cookie.Domain));
    }

    [Fact]
    public async Task Scan_AppliesTrackerLookupRules()
    {
        // Covers a name-only match, a mixed-case subdomain of a listed tracker, and a host that
        // shares only a text suffix with one.
        CreateDb(ChromeDb, "cookies", ChromiumColumns,
            ("example.com", "_ga_ABC123", 0), ("stats.g.DoubleClick.net", "id", 0), ("notdoubleclick.net", "id", 0));

        var (cookies, _) = await ScanAsync();

        Assert.Equal(2, cookies.Count);
        var byName = Assert.Single(cookies, c => c.Name == "_ga_ABC123");
        // This cookie is kept by its _ga_ prefix alone, so its domain fields stay at the no-match
        // values.
        Assert.Equal((TrackingCategory.Unknown, RiskLevel.Low, (string?)null), (byName.Category, byName.Risk, byName.TrackerOrganization));
        Assert.Equal("Google", Assert.Single(cookies, c => c.Domain == "stats.g.DoubleClick.net").TrackerOrganization);
    }

    [Fact]
    public async Task Scan_ReadsTorProfileThatIsTheListedFolderItself()
    {
        // Tor's profile.default folder holds cookies.sqlite itself rather than containing profile
        // subfolders.
        CreateDb(Path.Combine(Data, @"Tor Browser\Browser\TorBrowser\Data\Browser\profile.default", "cookies.sqlite"),
            "moz_cookies", FirefoxColumns, (".scorecardresearch.com", "UID", 0));

        var (cookies, _) = await ScanAsync();

        var cookie = Assert.Single(cookies);
        Assert.Equal(("Tor Browser", "scorecardresearch.com"), (cookie.Browser, cookie.Domain));
    }

    [Fact]
    public async Task Remove_CountsRolledBackGroupAsFailedOnly()
    {
        CreateDb(ChromeDb, "cookies", ChromiumColumns, (".doubleclick.net", "IDE", 0), ("doubleclick.net", "DSID", 0));
        // The trigger aborts any delete of DSID, so removal fails partway through this one
        // database.
        using (var conn = new SqliteConnection($"Data Source={ChromeDb};Pooling=False"))
        {
            conn.Open();
            var trigger = conn.CreateCommand();
            trigger.CommandText = "CREATE TRIGGER keep_dsid BEFORE DELETE ON cookies WHEN old.name = 'DSID' BEGIN SELECT RAISE(ABORT, 'locked'); END";
            trigger.ExecuteNonQuery();
        }
        var (cookies, _) = await ScanAsync();

        var (removed, failed) = await BrowserCookieReader.RemoveCookiesAsync(cookies);

        // Both cookies count as failed and none as removed, and both rows remain, so the
        // database's deletions are undone together.
        Assert.Equal((0, 2), (removed, failed));
        Assert.Equal(new[] { "DSID", "IDE" }, Names(ChromeDb, "cookies"));
    }
}
