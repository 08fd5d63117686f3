/*
 * Kinds of tracking a cookie's domain is classified under, defaulting to Unknown.
 */
namespace TrackingCookieCleaner.Models;

public enum TrackingCategory
{
    Unknown,
    Advertising,
    Analytics,
    Social,
}
