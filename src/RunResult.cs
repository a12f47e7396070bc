namespace JobWatcher;

/// <summary>
/// Result of a single polling pass, returned to the caller (daemon loop or manual
/// CLI run) so it can decide side effects — like whether to fire an alert.
/// </summary>
public sealed record RunResult(
    int SourcesOk,
    int SourcesFailed,
    int PostingsSeen,
    List<SeenPosting> NewPostings,
    List<SeenPosting> NewMatches,
    int ReclassifiedMatches,
    int LeadsShortlisted,
    int LeadsEnriched,
    int LeadsRejected,
    List<string> Errors);
