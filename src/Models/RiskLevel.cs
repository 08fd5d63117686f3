/*
 * Three ordered risk grades attached to each detected tracking cookie.
 */
namespace TrackingCookieCleaner.Models;

public enum RiskLevel
{
    Low,
    Medium,
    High,
}
