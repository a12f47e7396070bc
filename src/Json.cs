/*
 * Turns watcher results into plain records for JSON output. JobJson copies a SeenPosting field by
 * field, RunJson flattens a CycleOutcome and its optional result into counts, matches and errors,
 * and MatchesJson carries a list of JobJson with its count.
 */
namespace JobWatcher;

/// <summary>A normalized posting as it appears in CLI JSON output.</summary>
public sealed record JobJson(
    string Source,
    string ExternalId,
    string Title,
    string? Location,
    string Url,
    DateTime? PostedUtc,
    DateTime FirstSeenUtc,
    bool IsMatch,
    int RuleScore,
    string? RuleScoreExplanation)
{
    /// <summary>
    /// Arguments are positional, so their order must follow the record's parameters; swapping two
    /// string fields would still compile.
    /// </summary>
    public static JobJson From(SeenPosting posting) => new(
        posting.SourceName, posting.ExternalId, posting.Title, posting.Location, posting.Url,
        posting.PostedUtc, posting.FirstSeenUtc, posting.IsMatch, posting.RuleScore, posting.RuleScoreExplanation);
}

/// <summary>Structured result of one <c>jobwatcher run</c>.</summary>
public sealed record RunJson(
    int SchemaVersion,
    DateTime StartedUtc,
    bool Skipped,
    int ExitCode,
    int SourcesOk,
    int SourcesFailed,
    int PostingsSeen,
    int NewPostings,
    int ReclassifiedMatches,
    IReadOnlyList<JobJson> NewMatches,
    string? ReportPath,
    IReadOnlyList<string> Errors)
{
    public static RunJson From(CycleOutcome outcome)
    {
        // Result may be null; each value read through it then falls back to zero or an empty list,
        // so the output is always complete.
        var result = outcome.Result;
        // NewMatches is sorted by RuleScore, highest first, and the sort is stable, so scores 3,
        // 7, 3 become 7, 3, 3 with the tied entries in their original order.
        return new RunJson(
            SchemaVersion: CliJson.SchemaVersion,
            StartedUtc: outcome.StartedUtc,
            Skipped: outcome.Skipped,
            ExitCode: outcome.ExitCode,
            SourcesOk: result?.SourcesOk ?? 0,
            SourcesFailed: result?.SourcesFailed ?? 0,
            PostingsSeen: result?.PostingsSeen ?? 0,
            NewPostings: result?.NewPostings.Count ?? 0,
            ReclassifiedMatches: result?.ReclassifiedMatches ?? 0,
            NewMatches: result?.NewMatches.OrderByDescending(m => m.RuleScore).Select(JobJson.From).ToList() ?? [],
            ReportPath: outcome.ReportPath,
            Errors: result?.Errors ?? []);
    }
}

/// <summary>Structured result of <c>jobwatcher matches</c>.</summary>
public sealed record MatchesJson(int SchemaVersion, DateTime? SinceUtc, int Count, IReadOnlyList<JobJson> Matches);
