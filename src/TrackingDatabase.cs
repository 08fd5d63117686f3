/*
 * Classifies cookies as tracking by domain or by name, using fixed tables. CheckDomain walks a
 * host up through its parent domains until one appears in the tracker table, and returns that
 * entry's category, risk and organization. IsCookieNameTracking tests exact names first and then
 * name prefixes. The two checks are independent, so a cookie can match by name while its domain
 * lookup still returns Unknown, Low and no organization.
 */
using TrackingCookieCleaner.Models;

namespace TrackingCookieCleaner.Services;

/// <summary>
/// Built-in table of well-known tracker domains and tracking cookie names.
/// </summary>
public static class TrackingDatabase
{
    // A domain listed here also covers all of its subdomains.
    private static readonly Dictionary<string, (TrackingCategory Category, RiskLevel Risk, string Organization)> TrackerDomains =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Google
            ["doubleclick.net"] = (TrackingCategory.Advertising, RiskLevel.High, "Google"),
            ["googlesyndication.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Google"),
            ["googleadservices.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Google"),
            ["google-analytics.com"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Google"),
            ["googletagmanager.com"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Google"),
            // Meta
            ["facebook.com"] = (TrackingCategory.Social, RiskLevel.High, "Meta"),
            ["facebook.net"] = (TrackingCategory.Advertising, RiskLevel.High, "Meta"),
            ["instagram.com"] = (TrackingCategory.Social, RiskLevel.High, "Meta"),
            // Microsoft
            ["bing.com"] = (TrackingCategory.Advertising, RiskLevel.Medium, "Microsoft"),
            ["clarity.ms"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Microsoft"),
            ["adnxs.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Microsoft"),
            ["linkedin.com"] = (TrackingCategory.Social, RiskLevel.Medium, "Microsoft"),
            // Social networks
            ["twitter.com"] = (TrackingCategory.Social, RiskLevel.Medium, "X Corp"),
            ["ads-twitter.com"] = (TrackingCategory.Advertising, RiskLevel.High, "X Corp"),
            ["tiktok.com"] = (TrackingCategory.Social, RiskLevel.High, "ByteDance"),
            ["pinterest.com"] = (TrackingCategory.Social, RiskLevel.Medium, "Pinterest"),
            // Ad networks
            ["amazon-adsystem.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Amazon"),
            ["criteo.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Criteo"),
            ["taboola.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Taboola"),
            ["outbrain.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Outbrain"),
            ["rubiconproject.com"] = (TrackingCategory.Advertising, RiskLevel.High, "Magnite"),
            ["pubmatic.com"] = (TrackingCategory.Advertising, RiskLevel.High, "PubMatic"),
            // Analytics
            ["hotjar.com"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Hotjar"),
            ["scorecardresearch.com"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Comscore"),
            ["quantserve.com"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Quantcast"),
            ["mixpanel.com"] = (TrackingCategory.Analytics, RiskLevel.Low, "Mixpanel"),
            ["yandex.ru"] = (TrackingCategory.Analytics, RiskLevel.Medium, "Yandex"),
        };

    /// <summary>
    /// Names are matched whole and case-sensitively, so "_GA" or "ide" does not count, unlike
    /// domains, which ignore case.
    /// </summary>
    private static readonly HashSet<string> TrackingCookieNames = new(StringComparer.Ordinal)
    {
        // Google Analytics / Ads / DoubleClick
        "_ga", "_gid", "IDE", "DSID", "test_cookie", "ANID", "NID",
        // Meta pixel
        "_fbp", "_fbc", "fr",
        // Microsoft Ads / Clarity
        "MUID", "_uetsid", "_uetvid", "_clck", "_clsk",
        // Others
        "_pin_unauth", "_ttp", "personalization_id", "__qca", "_ym_uid",
    };

    // Names that carry an id or suffix after a fixed start.
    private static readonly string[] TrackingCookiePrefixes =
    {
        "_ga_", "_gat", "__utm", "_gcl_", "_hj", "_scid", "_ym_",
    };

    /// <summary>
    /// Looks up the domain and each of its parent domains in the tracker table.
    /// </summary>
    public static (bool IsMatch, TrackingCategory Category, RiskLevel Risk, string? Organization) CheckDomain(string domain)
    {
        // Starts with the full host. A leading dot, as in ".doubleclick.net", fails the first
        // lookup; IndexOf then returns 0, and the next candidate is "doubleclick.net".
        var candidate = domain;
        // An empty domain skips the loop and returns no match, and a trailing dot leaves an empty
        // candidate that ends it.
        while (candidate.Length > 0)
        {
            if (TrackerDomains.TryGetValue(candidate, out var entry))
                return (true, entry.Category, entry.Risk, entry.Organization);
            // Drops the leftmost label on each pass: "stats.g.DoubleClick.net" tries
            // "g.DoubleClick.net" and then "DoubleClick.net", which matches case-insensitively.
            // "notdoubleclick.net" only tries itself and "net", so a shared text suffix without a
            // dot boundary never matches.
            var dot = candidate.IndexOf('.');
            // A single label such as "net" or "localhost" has no parent left to try.
            if (dot < 0) break;
            candidate = candidate[(dot + 1)..];
        }
        // Non-trackers report Unknown and Low with no organization, the same values a cookie
        // matched only by name carries.
        return (false, TrackingCategory.Unknown, RiskLevel.Low, null);
    }

    /// <summary>
    /// Does an exact set lookup first, then a linear prefix scan. "_ga_ABC123" matches only through
    /// "_ga_", while the "_gat" prefix covers "_gat" itself and any suffixed form.
    /// </summary>
    public static bool IsCookieNameTracking(string name) =>
        TrackingCookieNames.Contains(name) ||
        TrackingCookiePrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
}
