/*
 * Sorts a posting's location into Compatible, Incompatible or Unknown using the profile's term
 * lists, and the first matching rule wins. The rules are checked in this order: a preferred
 * location in the listing, an incompatible remote term anywhere, any remote mention, and finally
 * an absent or nationwide location.
 */
using System.Text.RegularExpressions;

namespace JobWatcher;

/// <summary>
/// Conservatively classifies a posting's location. A contradictory geographic
/// restriction makes an otherwise excellent role outside the configured audience.
/// </summary>
public static class JobLocationPolicy
{
    public static JobLocationCompatibility Classify(
        string? listedLocation, string? jobContent,
        SearchProfileConfig? profile = null)
    {
        profile ??= new SearchProfileConfig();
        var location = Normalize(listedLocation);
        var content = Normalize(jobContent);
        // Because this check runs first, a preferred location in the listing beats an incompatible
        // term in the body.
        if (profile.PreferredLocations.Any(term => Contains(location, term)))
            return JobLocationCompatibility.Compatible;
        if (profile.IncompatibleRemoteTerms.Any(term =>
                Contains(location, term) || Contains(content, term)))
        {
            return JobLocationCompatibility.Incompatible;
        }
        if (location.Contains("remote") || content.Contains("remote") ||
            profile.CompatibleRemoteTerms.Any(term =>
                Contains(location, term) || Contains(content, term)))
        {
            return JobLocationCompatibility.Unknown;
        }
        var absentOrNonSpecific = string.IsNullOrWhiteSpace(location) ||
            location is "us" or "usa" or "united states" or "multiple locations";
        if (absentOrNonSpecific)
            return JobLocationCompatibility.Unknown;
        // Only a specific location that matched nothing above becomes Incompatible, and only when
        // the profile requires a location match.
        return profile.RequireLocationMatch
            ? JobLocationCompatibility.Incompatible
            : JobLocationCompatibility.Unknown;
    }

    private static bool Contains(string text, string term) =>
        term.Length > 0 && text.Contains(Normalize(term), StringComparison.Ordinal);

    /// <summary>
    /// For example, "Remote (US)" becomes "remote us". The characters + # and . are kept, so terms
    /// like c# or .net survive.
    /// </summary>
    private static string Normalize(string? value) =>
        Regex.Replace(Regex.Replace((value ?? "").ToLowerInvariant(),
            @"[^a-z0-9+#.]+", " "), @"\s+", " ").Trim();
}
