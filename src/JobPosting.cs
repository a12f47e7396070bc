/*
 * Holds the mutable record of one discovered posting as it moves through lead stages. Also holds
 * the per-source fetch context, which carries detail-request limits and counters.
 */
namespace JobWatcher;

/// <summary>
/// Stable, source-independent representation of a discovered job posting.
/// </summary>
public sealed record JobPosting
{
    public required string SourceName { get; set; }
    public required string ExternalId { get; set; }
    public required string Title { get; set; }
    public string Location { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime? PostedUtc { get; set; }
    public string Content { get; set; } = "";
    /// <summary>
    /// LeadQualification compares this value with "Enriched" when deciding promotion.
    /// </summary>
    public string LeadStage { get; set; } = "Discovered";
    /// <summary>
    /// ShouldPromoteForEvaluation requires a value of at least 50 here.
    /// </summary>
    public int PreliminaryScore { get; set; }
    public bool EnrichmentAttempted { get; set; }
    public bool EnrichmentSucceeded { get; set; }
}

/// <summary>Bounded per-source queue state passed to a fetch.</summary>
public sealed class SourceFetchContext
{
    /// <summary>
    /// Never null by default, because it starts as an empty set.
    /// </summary>
    public IReadOnlySet<string> DetailedExternalIds { get; init; } =
        new HashSet<string>();
    public int MaximumDetailRequests { get; init; } = 5;
    public bool PipelineAware { get; set; }
    public int Discovered { get; set; }
    public int Shortlisted { get; set; }
    public int Enriched { get; set; }
    public int Rejected { get; set; }
}
