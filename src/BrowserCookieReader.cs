/*
 * Finds the cookie databases of installed Chromium- and Firefox-family browsers under the user's
 * roaming and local application data folders. It reads every cookie row from them and keeps only
 * the ones the tracking database flags by domain or by cookie name. ScanAllBrowsersAsync drives
 * this: profile discovery builds lists of database locations, each database is copied to a temp
 * file and read through SQLite, and FilterTrackingCookies tags the kept cookies with category,
 * risk and organization. RemoveCookiesAsync is the write path and relies on each cookie's
 * SourceFile naming the original database it came from. Progress goes out through an optional
 * caller-supplied callback.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using TrackingCookieCleaner.Models;

namespace TrackingCookieCleaner.Services;

/// <summary>
/// Scans cookies directly from browser databases. Supports Chromium-based browsers
/// (Chrome, Edge, Brave, Opera, Vivaldi) by reading the SQLite Cookies file,
/// and Firefox-based browsers by reading cookies.sqlite.
/// </summary>
public static class BrowserCookieReader
{
    /// <summary>
    /// Receives a status message plus a step counter. The scan passes values from 0 up to the
    /// number of profiles found, and the removal passes 1 up to the number of distinct database
    /// files.
    /// </summary>
    public delegate void ProgressCallback(string message, int current, int total);

    /// <summary>
    /// Returns only the tracking cookies, not every cookie read. A failing profile is reported
    /// through progress and skipped, so one locked or unreadable database does not stop the rest.
    /// On cancellation the loops stop early, but filtering still runs, so the result covers only
    /// the profiles read so far.
    /// </summary>
    public static async Task<List<CookieInfo>> ScanAllBrowsersAsync(
        ProgressCallback? progress = null,
        CancellationToken ct = default)
    {
        var allCookies = new List<CookieInfo>();

        // ---- Collect every browser profile with a cookies database ----
        var chromiumProfiles = GetChromiumProfiles();
        var firefoxProfiles = GetFirefoxProfiles();

        // ---- Report detection debug info ----
        int totalSteps = chromiumProfiles.Count + firefoxProfiles.Count;
        // When no profile was found at all, no scan runs. Instead a diagnostic block reports both
        // app-data roots, whether the first listed browser's user data folder, its Default profile
        // and its two cookie file locations exist, and whether a second browser's user data folder
        // exists. The empty list is then returned.
        if (totalSteps == 0)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var chromeUserData = Path.Combine(localAppData, @"Google\Chrome\User Data");
            var chromeDefault = Path.Combine(chromeUserData, "Default");

            var debug = $"AppData: \"{localAppData}\"\n" +
                        $"Roaming: \"{appData}\"\n\n" +
                        $"Chrome User Data exists: {Directory.Exists(chromeUserData)}\n" +
                        $"Chrome Default profile: {Directory.Exists(chromeDefault)}\n" +
                        "Cookie files:\n" +
                        $"  Cookies: {File.Exists(Path.Combine(chromeDefault, "Cookies"))}\n" +
                        $"  Network\\Cookies: {File.Exists(Path.Combine(chromeDefault, "Network", "Cookies"))}\n\n" +
                        $"Edge User Data exists: {Directory.Exists(Path.Combine(localAppData, @"Microsoft\Edge\User Data"))}";

            // Reported as step 0 of 1, so a progress display shows no advance for this message.
            progress?.Invoke(debug, 0, 1);
            return allCookies;
        }

        progress?.Invoke($"Found {chromiumProfiles.Count} Chromium + {firefoxProfiles.Count} Firefox profile(s). Scanning…", 0, totalSteps);

        // One counter runs across both loops, so Firefox profiles continue the numbering after the
        // Chromium ones. With 3 Chromium and 2 Firefox profiles, the steps go 1 to 5 of 5.
        int step = 0;

        // ---- Chromium / Chrome / Edge / Brave / Opera / Vivaldi (all variants) ----
        foreach (var (browserName, profileName, dbPath) in chromiumProfiles)
        {
            // Checked before each profile. A cancellation that arrives during a read surfaces as
            // an exception from the reader and is reported like any other failure. The next check
            // then ends the loop.
            if (ct.IsCancellationRequested) break;
            progress?.Invoke($"Scanning {browserName} – {profileName}…", ++step, totalSteps);
            try
            {
                var cookies = await ReadChromiumCookiesAsync(browserName, profileName, dbPath, ct);
                progress?.Invoke($"{browserName} – {profileName}: {cookies.Count} raw cookies read", step, totalSteps);
                allCookies.AddRange(cookies);
            }
            catch (Exception ex)
            {
                // Exception messages longer than 60 characters are cut to their first 60 plus an
                // ellipsis, so a 100-character message shows as 61 characters.
                progress?.Invoke($"✕ {browserName} – {profileName}: {(ex.Message.Length > 60 ? ex.Message[..60] + "…" : ex.Message)}", step, totalSteps);
            }
        }

        // ---- Firefox / LibreWolf / Pale Moon / Waterfox / Tor ----
        foreach (var (browserName, profilePath) in firefoxProfiles)
        {
            if (ct.IsCancellationRequested) break;
            progress?.Invoke("Scanning " + browserName + "…", ++step, totalSteps);
            try
            {
                var cookies = await ReadFirefoxCookiesAsync(browserName, profilePath, ct);
                progress?.Invoke($"{browserName}: {cookies.Count} raw cookies read", step, totalSteps);
                allCookies.AddRange(cookies);
            }
            catch (Exception ex)
            {
                progress?.Invoke("✕ " + browserName + ": " + (ex.Message.Length > 60 ? ex.Message[..60] + "…" : ex.Message), step, totalSteps);
            }
        }

        // Both closing reports use totalSteps as the current value, so progress shows complete
        // even when cancellation ended the loops early.
        progress?.Invoke($"Raw cookies collected: {allCookies.Count}. Filtering tracking cookies…", totalSteps, totalSteps);

        var filtered = FilterTrackingCookies(allCookies);
        progress?.Invoke($"Tracking cookies found: {filtered.Count} of {allCookies.Count} raw cookies", totalSteps, totalSteps);

        return filtered;
    }

    // =====================================================================
    //  Profile discovery
    // =====================================================================

    private static List<(string Browser, string Profile, string DbPath)> GetChromiumProfiles()
    {
        // Each result holds the browser label, the profile folder name (or "(default)" for a
        // database found at the root) and the full path of the one cookie file chosen for that
        // profile.
        var results = new List<(string Browser, string Profile, string DbPath)>();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // All known Chromium-based browsers with their User Data paths
        var browsers = new (string Name, string UserData)[]
        {
            // Google
            ("Google Chrome", Path.Combine(localAppData, @"Google\Chrome\User Data")),
            ("Google Chrome Beta", Path.Combine(localAppData, @"Google\Chrome Beta\User Data")),
            ("Google Chrome Dev", Path.Combine(localAppData, @"Google\Chrome Dev\User Data")),
            ("Google Chrome Canary", Path.Combine(localAppData, @"Google\Chrome SxS\User Data")),
            // Microsoft
            ("Microsoft Edge", Path.Combine(localAppData, @"Microsoft\Edge\User Data")),
            ("Microsoft Edge Beta", Path.Combine(localAppData, @"Microsoft\Edge Beta\User Data")),
            ("Microsoft Edge Dev", Path.Combine(localAppData, @"Microsoft\Edge Dev\User Data")),
            ("Microsoft Edge Canary", Path.Combine(localAppData, @"Microsoft\Edge SxS\User Data")),
            // Brave
            ("Brave Browser", Path.Combine(localAppData, @"BraveSoftware\Brave-Browser\User Data")),
            ("Brave Beta", Path.Combine(localAppData, @"BraveSoftware\Brave-Browser-Beta\User Data")),
            ("Brave Nightly", Path.Combine(localAppData, @"BraveSoftware\Brave-Browser-Nightly\User Data")),
            // Opera
            ("Opera", Path.Combine(appData, @"Opera Software\Opera Stable")),
            ("Opera Beta", Path.Combine(appData, @"Opera Software\Opera Beta")),
            ("Opera Developer", Path.Combine(appData, @"Opera Software\Opera Developer")),
            ("Opera GX", Path.Combine(appData, @"Opera Software\Opera GX Stable")),
            // Vivaldi
            ("Vivaldi", Path.Combine(localAppData, @"Vivaldi\User Data")),
            ("Vivaldi Snapshot", Path.Combine(localAppData, @"Vivaldi Snapshot\User Data")),
            // Others
            ("Chromium", Path.Combine(localAppData, @"Chromium\User Data")),
            ("Arc", Path.Combine(localAppData, @"Arc\User Data")),
            ("Thorium", Path.Combine(localAppData, @"Thorium\User Data")),
            ("Ungoogled Chromium", Path.Combine(localAppData, @"Chromium\User Data")),
            ("Yandex Browser", Path.Combine(localAppData, @"Yandex\YandexBrowser\User Data")),
            ("Samsung Internet", Path.Combine(localAppData, @"Samsung\SamsungBrowser\User Data")),
            ("UC Browser", Path.Combine(localAppData, @"UCWeb\UC Browser\User Data")),
            ("Whale Browser", Path.Combine(localAppData, @"Naver\Naver Whale\User Data")),
            ("Comodo Dragon", Path.Combine(localAppData, @"Comodo\Dragon\User Data")),
            ("SRWare Iron", Path.Combine(localAppData, @"Chromium\User Data")),
            ("Cent Browser", Path.Combine(localAppData, @"CentBrowser\User Data")),
            ("Cốc Cốc", Path.Combine(localAppData, @"CocCoc\Browser\User Data")),
            ("Avast Secure Browser", Path.Combine(localAppData, @"AVAST Software\Browser\User Data")),
            ("AVG Secure Browser", Path.Combine(localAppData, @"AVG\Browser\User Data")),
            ("CCleaner Browser", Path.Combine(localAppData, @"CCleaner\Browser\User Data")),
            ("Sleipnir", Path.Combine(localAppData, @"Fenrir Inc\Sleipnir5\setting\modules\ChromiumViewer")),
            ("Epic Privacy Browser", Path.Combine(localAppData, @"Epic Privacy Browser\User Data")),
            ("Ghost Browser", Path.Combine(localAppData, @"Ghost Browser\User Data")),
            ("Kiwi Browser", Path.Combine(localAppData, @"KiwiBrowser\User Data")),
            ("Iridium Browser", Path.Combine(localAppData, @"Iridium\User Data")),
            ("Torch Browser", Path.Combine(localAppData, @"Torch\User Data")),
            ("Colibri", Path.Combine(localAppData, @"Colibri\User Data")),
            ("Maxthon", Path.Combine(appData, @"Maxthon\Maxthon")),
            ("Sogou Explorer", Path.Combine(localAppData, @"SogouExplorer\User Data")),
            ("QQ Browser", Path.Combine(localAppData, @"Tencent\QQBrowser\User Data")),
            ("360 Browser", Path.Combine(localAppData, @"360Chrome\Chrome\User Data")),
            ("Baidu Browser", Path.Combine(localAppData, @"Baidu\BaiduBrowser\User Data")),
            ("Kinza", Path.Combine(localAppData, @"Kinza\User Data")),
            ("Slimjet", Path.Combine(localAppData, @"Slimjet\User Data")),
            ("CoolNovo", Path.Combine(localAppData, @"MapleStudio\ChromePlus\User Data")),
            ("DuckDuckGo", Path.Combine(appData, @"DuckDuckGo\DuckDuckGo")),
        };

        // Entries whose user data folder does not exist are skipped with a single directory check.
        // Most entries sit under the local app-data folder and a few under the roaming one.
        foreach (var (name, userData) in browsers)
        {
            if (!Directory.Exists(userData)) continue;

            // Scan for profile folders: Default, Profile 1, Profile 2, etc.
            string[] profileDirs;
            try
            {
                // The candidate list is Default, then every folder matching "Profile *", then
                // Guest Profile. Names that do not exist as folders are dropped by the check
                // below. If listing the folder throws, only Default is tried.
                profileDirs = new[] { "Default" }
                    .Concat(Directory.GetDirectories(userData, "Profile *").Select(d => Path.GetFileName(d)))
                    .Concat(new[] { "Guest Profile" })
                    .ToArray();
            }
            catch { profileDirs = new[] { "Default" }; }

            foreach (var profileDir in profileDirs)
            {
                var profilePath = Path.Combine(userData, profileDir);
                if (!Directory.Exists(profilePath)) continue;

                // Chromium cookie file locations
                string[] cookiePaths =
                {
                    Path.Combine(profilePath, "Cookies"),
                    Path.Combine(profilePath, "Network", "Cookies"),
                    Path.Combine(profilePath, "cookies.db"),
                };

                // The three locations are tried in order and only the first existing file is
                // taken. A profile holding both Cookies and Network\Cookies therefore contributes
                // only the former.
                foreach (var cp in cookiePaths)
                {
                    if (File.Exists(cp))
                    {
                        results.Add((name, profileDir, cp));
                        break; // only first match per profile
                    }
                }
            }

            // Also scan the root User Data folder itself (some browsers store cookies there directly)
            if (!results.Any(r => r.Browser == name))
            {
                // The root folder is searched only when none of this entry's profiles yielded a
                // file. This covers entries whose listed folder is itself a profile rather than a
                // folder holding profiles. The test matches on browser label, so it sees only
                // results added for the current entry.
                string[] rootCookiePaths =
                {
                    Path.Combine(userData, "Cookies"),
                    Path.Combine(userData, "Network", "Cookies"),
                    Path.Combine(userData, "cookies.db"),
                };
                foreach (var cp in rootCookiePaths)
                {
                    if (File.Exists(cp))
                    {
                        results.Add((name, "(default)", cp));
                        break;
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Returns one entry per folder that directly contains cookies.sqlite. The path is the profile
    /// folder, not the database file; ReadFirefoxCookiesAsync appends the file name itself.
    /// </summary>
    private static List<(string Browser, string Path)> GetFirefoxProfiles()
    {
        var results = new List<(string, string)>();
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Standard Firefox
        var paths = new[]
        {
            ("Mozilla Firefox", Path.Combine(roamingAppData, @"Mozilla\Firefox\Profiles")),
            ("Firefox Developer Ed.", Path.Combine(roamingAppData, @"Mozilla\Firefox Developer Edition\Profiles")),
            ("Firefox Nightly", Path.Combine(roamingAppData, @"Mozilla\Firefox Nightly\Profiles")),
            ("Firefox ESR", Path.Combine(roamingAppData, @"Mozilla\Firefox ESR\Profiles")),
            // Forks
            ("LibreWolf", Path.Combine(roamingAppData, @"LibreWolf\Profiles")),
            ("Waterfox", Path.Combine(roamingAppData, @"Waterfox\Profiles")),
            ("Pale Moon", Path.Combine(roamingAppData, @"Moonchild Productions\Pale Moon\Profiles")),
            ("Basilisk", Path.Combine(roamingAppData, @"Moonchild Productions\Basilisk\Profiles")),
            ("SeaMonkey", Path.Combine(roamingAppData, @"Mozilla\SeaMonkey\Profiles")),
            ("Floorp", Path.Combine(roamingAppData, @"Floorp\Profiles")),
            ("Tor Browser", Path.Combine(localAppData, @"Tor Browser\Browser\TorBrowser\Data\Browser\profile.default")),
            ("K-Meleon", Path.Combine(roamingAppData, @"K-Meleon\Profiles")),
            ("IceCat", Path.Combine(roamingAppData, @"GNU\IceCat\Profiles")),
            ("Comodo IceDragon", Path.Combine(roamingAppData, @"Comodo\IceDragon\Profiles")),
            ("Cyberfox", Path.Combine(roamingAppData, @"Cyberfox\Profiles")),
            ("Pale Moon (Local)", Path.Combine(localAppData, @"Moonchild Productions\Pale Moon\Profiles")),
        };

        foreach (var (name, path) in paths)
        {
            if (!Directory.Exists(path)) continue;
            try
            {
                // Every subfolder holding cookies.sqlite counts as a profile, and so does a listed
                // folder that holds it itself, as Tor Browser's profile.default does. Errors
                // listing a folder skip that browser silently.
                if (File.Exists(Path.Combine(path, "cookies.sqlite")))
                    results.Add((name, path));
                foreach (var dir in Directory.GetDirectories(path))
                {
                    var cookiesFile = Path.Combine(dir, "cookies.sqlite");
                    if (File.Exists(cookiesFile))
                        results.Add((name, dir));
                }
            }
            catch { }
        }

        return results;
    }

    // =====================================================================
    //  Chromium SQLite reader
    // =====================================================================

    /// <summary>
    /// Chromium encrypts cookie values with AES-256-GCM using a key stored in
    /// Local State (encrypted with DPAPI). We do NOT need to decrypt the value
    /// for detection — we only need domain, name, expiry, etc. The encrypted
    /// value is safe to leave as-is during read-only scans.
    /// </summary>
    private static async Task<List<CookieInfo>> ReadChromiumCookiesAsync(
        string browser, string profile, string dbPath, CancellationToken ct)
    {
        // Copy the DB file to a temp location because the browser locks it
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"tcc_{Guid.NewGuid():N}.db");
        // Each read uses a fresh GUID-named temp file, so repeated or concurrent scans do not
        // share a copy. If the copy fails, tempPath becomes null and the original file is opened
        // read-only instead. A lock on that file then fails the open, and the caller reports the
        // profile as failed.
        try
        {
            File.Copy(dbPath, tempPath, overwrite: true);
        }
        catch
        {
            tempPath = null;
        }

        var cookies = new List<CookieInfo>();
        var dbToRead = tempPath ?? dbPath;
        // Mode=ReadOnly opens the file without write access. Pooling=False makes disposing the
        // connection release the file handle, which the finally block needs in order to delete the
        // temp copy.
        var connStr = $"Data Source={dbToRead};Mode=ReadOnly;Pooling=False;";

        try
        {
            // Declared inside the try block, this connection and the reader below are disposed
            // when that block ends, before the finally block deletes the temp file.
            using var conn = new SqliteConnection(connStr);
            await conn.OpenAsync(ct);

            // Detect whether the column is named "expires_utc" (newer Chrome)
            // or "expiry" (older forks like Opera GX, Arc, etc.)
            var cols = await GetTableColumnsAsync(conn, "cookies", ct);
            // GetTableColumnsAsync compares names case-insensitively. If neither name exists, the
            // fallback name is still put into the query. The query then throws, and the caller
            // reports the profile as failed.
            var expiryCol = cols.Contains("expires_utc") ? "expires_utc" : "expiry";
            var hostCol = cols.Contains("host_key") ? "host_key" : "host";

            var cmd = conn.CreateCommand();
            cmd.CommandText = $@"
                    SELECT {hostCol}, name, path, {expiryCol}, is_secure, is_httponly, samesite
                    FROM cookies";

            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Leading dots are stripped, so ".example.com" and "example.com" both become
                // "example.com". RemoveCookiesAsync later matches both forms again.
                var host = reader.GetString(0).TrimStart('.');
                // Secure and HttpOnly are true only when the stored integer is exactly 1, while
                // any nonzero samesite value counts. Null flag columns read as false, a null path
                // as "/", and a null expiry as 0, which ParseChromiumTime maps to null. SourceFile
                // keeps the original database path rather than the temp copy, because removal
                // reopens that file.
                cookies.Add(new CookieInfo
                {
                    Browser = browser,
                    BrowserProfile = profile,
                    Domain = host,
                    Name = reader.GetString(1),
                    Path = reader.IsDBNull(2) ? "/" : reader.GetString(2),
                    ExpiresUtc = ParseChromiumTime(reader.IsDBNull(3) ? 0 : reader.GetInt64(3)),
                    IsSecure = !reader.IsDBNull(4) && reader.GetInt32(4) == 1,
                    IsHttpOnly = !reader.IsDBNull(5) && reader.GetInt32(5) == 1,
                    IsSameSite = !reader.IsDBNull(6) && reader.GetInt32(6) != 0,
                    SourceFile = dbPath
                });
            }
        }
        finally
        {
            // tempPath is null only when the copy failed. In that case the original file was read,
            // and it must not be deleted.
            if (tempPath != null)
                try { File.Delete(tempPath); } catch { }
        }

        return cookies;
    }

    /// <summary>
    /// Unlike the Chromium reader, a failed copy is not worked around. The exception leaves the
    /// method after the finally block has tried to delete the temp path, and the caller reports the
    /// browser as failed.
    /// </summary>
    private static async Task<List<CookieInfo>> ReadFirefoxCookiesAsync(
        string browser, string profilePath, CancellationToken ct)
    {
        var dbPath = Path.Combine(profilePath, "cookies.sqlite");
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"tcc_ff_{Guid.NewGuid():N}.db");

        try
        {
            File.Copy(dbPath, tempPath, overwrite: true);
            var cookies = new List<CookieInfo>();
            // Uses the same connection settings as the Chromium reader. The using declarations
            // inside the try are disposed before the finally block deletes the copy.
            var connStr = $"Data Source={tempPath};Mode=ReadOnly;Pooling=False;";

            using var conn = new SqliteConnection(connStr);
            await conn.OpenAsync(ct);

            var cmd = conn.CreateCommand();
            // No schema check is made here. The moz_cookies table and these exact column names are
            // read directly.
            cmd.CommandText = @"
                    SELECT host, name, path, expiry, isSecure, isHttpOnly, sameSite
                    FROM moz_cookies";

            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // BrowserProfile is the last folder name of the profile path. A null expiry stays
                // null directly, without the zero value the Chromium reader passes through.
                cookies.Add(new CookieInfo
                {
                    Browser = browser,
                    BrowserProfile = Path.GetFileName(profilePath),
                    Domain = reader.GetString(0).TrimStart('.'),
                    Name = reader.GetString(1),
                    Path = reader.IsDBNull(2) ? "/" : reader.GetString(2),
                    // Firefox expiry is Unix seconds
                    ExpiresUtc = reader.IsDBNull(3)
                        ? null
                        : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(3)).UtcDateTime,
                    IsSecure = !reader.IsDBNull(4) && reader.GetInt32(4) == 1,
                    IsHttpOnly = !reader.IsDBNull(5) && reader.GetInt32(5) == 1,
                    IsSameSite = !reader.IsDBNull(6) && reader.GetInt32(6) != 0,
                    SourceFile = dbPath
                });
            }
            return cookies;
        }
        finally
        {
            // Runs even when the copy itself failed, and any error from the delete is ignored.
            try { File.Delete(tempPath); } catch { }
        }
    }

    // =====================================================================
    //  Delete tracking cookies from SQLite
    // =====================================================================

    public static async Task<(int Removed, int Failed)> RemoveCookiesAsync(
        IEnumerable<CookieInfo> cookiesToRemove,
        ProgressCallback? progress = null,
        CancellationToken ct = default)
    {
        // Group by source file so we open each DB only once
        var groups = new Dictionary<string, List<CookieInfo>>(StringComparer.OrdinalIgnoreCase);
        // Cookies with the same SourceFile, compared case-insensitively, land in one list, so each
        // database is opened once however many cookies it holds.
        foreach (var c in cookiesToRemove)
        {
            if (!groups.TryGetValue(c.SourceFile, out var list))
                groups[c.SourceFile] = list = new List<CookieInfo>();
            list.Add(c);
        }

        // removed counts cookies whose delete matched at least one row in a committed group.
        // failed counts every cookie of each group whose database could not be opened or updated.
        int removed = 0, failed = 0;
        int step = 0;

        foreach (var (dbPath, cookies) in groups)
        {
            // Cancellation between databases leaves the remaining groups out of both totals.
            if (ct.IsCancellationRequested) break;
            // The message shows the folder that holds the database. The step runs from 1 to the
            // number of distinct files.
            progress?.Invoke($"Cleaning {Path.GetDirectoryName(dbPath)}…", ++step, groups.Count);

            try
            {
                // Opens the original browser database read-write, not a copy. A lock held on the
                // file can make the statements throw, and then the whole group counts as failed.
                using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
                await conn.OpenAsync(ct);

                var table = "cookies";
                var cols = await GetTableColumnsAsync(conn, table, ct);
                if (cols.Count == 0)
                {
                    table = "moz_cookies";
                    cols = await GetTableColumnsAsync(conn, table, ct);
                }
                // The cookies table uses host_key; moz_cookies uses host.
                var hostCol = cols.Contains("host_key") ? "host_key" : "host";

                // All deletes for one database run in a single transaction, so an exception part
                // way through rolls back every delete in that file and the whole group is counted
                // as failed. Its deletes count as removed only once the transaction has committed.
                int groupRemoved = 0;
                using var tx = await conn.BeginTransactionAsync(ct);
                foreach (var c in cookies)
                {
                    // Each cookie gets its own parameterized command. Only the table and column
                    // names, taken from the fixed choices above, are placed into the SQL text;
                    // cookie values travel as parameters.
                    var delCmd = conn.CreateCommand();
                    delCmd.CommandText = $@"
                            DELETE FROM {table} 
                            WHERE ({hostCol} = @h OR {hostCol} = @hd)
                              AND name = @n
                              AND path = @p";
                    // Both the bare domain and its dotted form are matched, because the readers
                    // stripped leading dots. For Domain "example.com", rows with host
                    // "example.com" or ".example.com" qualify, provided name and path also match
                    // exactly.
                    delCmd.Parameters.AddWithValue("@h", c.Domain);
                    delCmd.Parameters.AddWithValue("@hd", "." + c.Domain);
                    delCmd.Parameters.AddWithValue("@n", c.Name);
                    delCmd.Parameters.AddWithValue("@p", c.Path);

                    // Any affected-row count above zero counts the cookie once, even if both the
                    // bare and the dotted row were deleted.
                    if (await delCmd.ExecuteNonQueryAsync(ct) > 0)
                        groupRemoved++;
                }
                await tx.CommitAsync(ct);
                removed += groupRemoved;
            }
            catch
            {
                // The whole group counts as failed, including any deletes that had already run,
                // since the transaction is not committed; none of them is counted in removed.
                failed += cookies.Count;
            }
        }

        return (removed, failed);
    }

    // =====================================================================
    //  Tracking filter
    // =====================================================================

    private static List<CookieInfo> FilterTrackingCookies(List<CookieInfo> all)
    {
        var tracking = new List<CookieInfo>();
        foreach (var c in all)
        {
            // Each cookie is checked by domain and by name, and a match on either keeps it. The
            // objects are updated in place, so the same instances in the caller's raw list also
            // carry the new category, risk and organization.
            var (isDomainMatch, domainCategory, domainRisk, org) = TrackingDatabase.CheckDomain(c.Domain);
            bool isCookieNameMatch = TrackingDatabase.IsCookieNameTracking(c.Name);

            if (isDomainMatch || isCookieNameMatch)
            {
                // A name-only match gets category Unknown and risk Low. The organization is
                // whatever CheckDomain returned, even when its domain check did not match.
                c.Category = isDomainMatch
                    ? domainCategory
                    : TrackingCategory.Unknown;
                c.Risk = isDomainMatch
                    ? domainRisk
                    : RiskLevel.Low;
                c.TrackerOrganization = org;
                tracking.Add(c);
            }
        }
        return tracking;
    }

    // =====================================================================
    //  Helpers
    // =====================================================================

    /// <summary>
    /// Chromium stores expires_utc as microseconds since 1601‑01‑01 UTC.
    /// </summary>
    private static DateTime? ParseChromiumTime(long microseconds)
    {
        // Zero or negative means no expiry. A value too large for DateTime makes AddMicroseconds
        // throw, which is caught and also yields null. Example: 13,000,000,000,000,000 µs is about
        // 412 years after 1601, mid-December 2012.
        if (microseconds <= 0) return null;
        try
        {
            var epoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMicroseconds(microseconds);
        }
        catch { return null; }
    }

    /// <summary>
    /// Get column names for a SQLite table (used for schema compatibility)
    /// </summary>
    private static async Task<HashSet<string>> GetTableColumnsAsync(
        SqliteConnection conn, string table, CancellationToken ct)
    {
        // Case-insensitive, so a test for "host_key" or "expires_utc" succeeds however the schema
        // capitalizes the name.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            cols.Add(r.GetString(1));
        // Empty when the table does not exist, which RemoveCookiesAsync uses to tell the two
        // schemas apart.
        return cols;
    }
}
