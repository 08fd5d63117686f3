namespace TrackingCookieCleaner.Models;

/// <summary>
/// One cookie read from a browser's database, with the tracker lookup's verdict.
/// </summary>
public class CookieInfo
{
    public string Browser { get; set; } = "";
    public string BrowserProfile { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "/";
    public DateTime? ExpiresUtc { get; set; }
    public bool IsSecure { get; set; }
    public bool IsHttpOnly { get; set; }
    public bool IsSameSite { get; set; }
    /// <summary>The database the cookie was read from; deletes go back to it.</summary>
    public string SourceFile { get; set; } = "";
    public TrackingCategory Category { get; set; }
    public RiskLevel Risk { get; set; }
    /// <summary>The tracker's owner, or null when no tracker domain matched.</summary>
    public string? TrackerOrganization { get; set; }
}
