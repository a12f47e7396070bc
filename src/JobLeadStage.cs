namespace JobWatcher;

/// <summary>
/// The ordered early stages of the lead funnel.
/// </summary>
/// <remarks>
/// These stages describe how much evidence JobWatcher has for a role. They are deliberately separate from
/// posting freshness: an aged or vague listing can be shortlisted but remain below evaluation until the
/// adapter fetches a substantive, supported description.
/// </remarks>
public static class JobLeadStage
{
    /// <summary>Parsed from a source but not yet matched to the candidate's locked profile.</summary>
    public const string Discovered = "Discovered";

    /// <summary>Passed metadata and relevance prefilters; more evidence may still be required.</summary>
    public const string Shortlisted = "Shortlisted";

    /// <summary>Has or has obtained enough description to run the normal deterministic rubric and selector.</summary>
    public const string Enriched = "Enriched";
}
