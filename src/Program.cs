/*
 * Scans every browser for tracking cookies, prints one pipe-separated row per cookie, and deletes
 * them only when --remove is passed.
 */
using TrackingCookieCleaner.Services;

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Let the running scan or clean stop at its next check instead of killing the process.
    e.Cancel = true;
    cts.Cancel();
};

static void Report(string message, int current, int total) =>
    Console.WriteLine($"[{current}/{total}] {message}");

var cookies = await BrowserCookieReader.ScanAllBrowsersAsync(Report, cts.Token);

foreach (var c in cookies)
{
    // A cookie with no expiry prints as session, and other cookies use the sortable universal "u"
    // format.
    Console.WriteLine(
        $"{c.Browser} | {c.BrowserProfile} | {c.Domain} | {c.Name} | {c.Category} | {c.Risk} | " +
        $"{c.TrackerOrganization ?? "-"} | {(c.ExpiresUtc is { } expires ? expires.ToString("u") : "session")}");
}

if (args.Contains("--remove"))
{
    // Deletes exactly the list that was printed, sharing the same progress callback and Ctrl+C
    // token.
    var (removed, failed) = await BrowserCookieReader.RemoveCookiesAsync(cookies, Report, cts.Token);
    Console.WriteLine($"Removed: {removed}, failed: {failed}");
}
