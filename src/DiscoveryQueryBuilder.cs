/*
 * Turns a search profile and a run counter into at most four query strings. It trims and
 * de-duplicates the intents, picks a start point from the rotation, and appends one shared
 * location phrase to each query. Each new rotation value slides a window over the intent list, so
 * later runs reach intents that earlier runs skipped.
 */
namespace JobWatcher;

/// <summary>
/// Turns a search profile into search queries. Queries the job intent of the
/// profile's discovery queries (or, failing those, its target roles) plus a
/// location modifier. Pure — no I/O, easy to test.
/// </summary>
public static class DiscoveryQueryBuilder
{
    /// <summary>Queries a single run issues to a provider. Each is the intent
    /// crossed with the profile's location, rotated per run so breadth accumulates.</summary>
    public const int QueriesPerRun = 4;

    /// <summary>Max results requested per query.</summary>
    public const int ResultsPerQuery = 15;

    public static IReadOnlyList<string> BuildQueries(SearchProfileConfig profile, int rotation)
    {
        // Discovery queries if populated, else target roles; a broad software-engineer fallback.
        var intents = (profile.DiscoveryQueries.Count > 0 ? profile.DiscoveryQueries : profile.TargetRoles)
            .Select(i => i.Trim())
            .Where(i => i.Length > 0 && !i.Contains("site:", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // If every entry is filtered out, or both lists are empty, one fallback intent remains, so
        // the modulo below never divides by zero.
        if (intents.Count == 0) intents = ["software engineer"];

        var where = LocationPhrase(profile);
        // The double modulo keeps negative rotations in range: with 5 intents and rotation -2, -2
        // % 5 is -2, plus 5 gives 3, so the start is 3.
        int start = (rotation % intents.Count + intents.Count) % intents.Count;
        var queries = new List<string>();
        // With fewer intents than QueriesPerRun, each intent is used once. With 6 intents and
        // start 4, the picks wrap to 4, 5, 0, 1.
        for (int i = 0; i < Math.Min(QueriesPerRun, intents.Count); i++)
        {
            var intent = intents[(start + i) % intents.Count];
            // With intent backend engineer and location seattle, the query is "backend engineer
            // job opening, remote US or Seattle".
            queries.Add($"{intent} job opening{where}");
        }
        return queries;
    }

    /// <summary>
    /// Blank entries are skipped and the first usable location is trimmed. Invariant title-casing
    /// leaves words already in all capitals unchanged.
    /// </summary>
    private static string LocationPhrase(SearchProfileConfig profile)
    {
        // Use the profile's first preferred location, title-cased.
        var city = profile.PreferredLocations
            .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
        if (city is not null)
        {
            return ", remote US or " + System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(city.Trim());
        }
        return ", remote US"; // no location in the profile — open-remote fallback
    }

    /// <summary>Job board and applicant-tracking hosts known to carry postings.</summary>
    public static readonly IReadOnlyList<string> JobBoardDomains =
    [
        "greenhouse.io", "lever.co", "ashbyhq.com", "myworkdayjobs.com", "workable.com",
        "smartrecruiters.com", "recruitee.com", "breezy.hr", "bamboohr.com", "icims.com",
        "jobvite.com", "applytojob.com", "paylocity.com", "ultipro.com", "dayforcehcm.com",
        "taleo.net", "eightfold.ai", "rippling.com", "workatastartup.com", "aectechjobs.com",
    ];
}
