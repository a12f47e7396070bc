/*
 * EF Core entity classes for the watcher's SQLite database. A stored posting is identified across
 * tables by the pair SourceName and ExternalId. SeenPosting holds the posting and its scores,
 * LinkCheck its latest link check, and JobEvaluation a model judgment of it, with no navigation
 * properties tying them together. ApiCall records tokens and cost per call and may point at a
 * JobEvaluation by Id. RunLog holds one row of per-run counts, and SourcePollState keeps
 * scheduling and failure state per source name.
 */
namespace JobWatcher;

/// <summary>A job posting the watcher has already seen, so re-runs only surface net-new ones.</summary>
public sealed class SeenPosting
{
    /// <summary>
    /// EF Core uses a property named Id as the primary key by convention; it has no meaning outside
    /// the database.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Which source produced it (matches SourceConfig.Name).</summary>
    public required string SourceName { get; set; }

    /// <summary>The source's own id for the posting — stable across runs.</summary>
    public required string ExternalId { get; set; }

    /// <summary>
    /// Required members must be set in the object initializer whenever a posting is created.
    /// </summary>
    public required string Title { get; set; }
    /// <summary>
    /// Location and Url default to empty, never null, when a source omits them.
    /// </summary>
    public string Location { get; set; } = "";
    public string Url { get; set; } = "";

    /// <summary>Source-supplied body text used by all ingestion endpoints (HTML or plain text).</summary>
    public string Content { get; set; } = "";

    /// <summary>When we first saw it — this drives "new since last run".</summary>
    public DateTime FirstSeenUtc { get; set; }

    /// <summary>Date posted, if the source said.</summary>
    public DateTime? PostedUtc { get; set; }

    /// <summary>Did it pass the rule filter at the time we recorded it.</summary>
    public bool IsMatch { get; set; }
    /// <summary>
    /// The rule-filter score, with its explanation text in RuleScoreExplanation.
    /// </summary>
    public int RuleScore { get; set; }
    public string RuleScoreExplanation { get; set; } = "";
    public string RuleScoreProfileHash { get; set; } = "";

    /// <summary>Provider-declared or content-change timestamp used by content-aware jobs.</summary>
    public DateTime? ContentUpdatedUtc { get; set; }

    /// <summary>Full-profile deterministic score before link-specific enrichment.</summary>
    public int PreliminaryScore { get; set; }

    /// <summary>Deep-enrichment attempts for retained jobs after high-certainty rejections (capped at 3).</summary>
    public int EnrichmentAttempts { get; set; }

    /// <summary>Discovered → Enriched | Evaluated | Rejected:reason (independent of employer-link state).</summary>
    public string LeadStage { get; set; } = "Discovered";
}

/// <summary>Latest challenge-aware link state for a stored posting. Jobs gone ≠ links dead.</summary>
public sealed class LinkCheck
{
    public int Id { get; set; }

    /// <summary>Which source produced the posting this link belongs to (matches SourceConfig.Name).</summary>
    public required string SourceName { get; set; }

    /// <summary>The source's own id for the posting — matches SeenPosting.ExternalId.</summary>
    public required string ExternalId { get; set; }

    /// <summary>Redirect-free URL originally checked.</summary>
    public string RequestedUrl { get; set; } = "";

    /// <summary>Browser-normalized final URL, including query; empty unless verified.</summary>
    public string FinalUrl { get; set; } = "";

    /// <summary>Verified | NeedsReview | Blocked | TransportFailure | Unchecked</summary>
    public string Status { get; set; } = "Unchecked";

    /// <summary>Final HTTP status after browser navigation; null when blocked before an HTTP response.</summary>
    public int? HttpStatus { get; set; }

    /// <summary>Display-safe markdown rendered from the final page in a real browser.</summary>
    public string ExtractedMarkdown { get; set; } = "";

    /// <summary>SHA256 of normalized extracted body text.</summary>
    public string ContentHash { get; set; } = "";

    /// <summary>Short bounded browser error class for stale or blocked checks.</summary>
    public string Error { get; set; } = "";

    public DateTime CheckedUtc { get; set; }
    /// <summary>
    /// Nullable, so a row can exist without a scheduled next check.
    /// </summary>
    public DateTime? NextCheckUtc { get; set; }
}

/// <summary>One LLM judgment of how well a stored posting fits the resume (at most one per posting+resume).</summary>
public sealed class JobEvaluation
{
    /// <summary>
    /// Database key only; lookups by posting go through SourceName and ExternalId.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Composite key — matches SeenPosting.(SourceName, ExternalId).</summary>
    public required string SourceName { get; set; }
    /// <summary>
    /// Together with SourceName, this names the posting being judged; ResumeHash tells apart
    /// judgments of the same posting against different resumes.
    /// </summary>
    public required string ExternalId { get; set; }

    public int Score { get; set; }                                 // 0-100, higher = stronger fit
    public string Verdict { get; set; } = "";                      // STRONG / GOOD / MARGINAL / WEAK
    public string Summary { get; set; } = "";                      // 1-3 lines usable in an email
    public string MatchedQualificationsJson { get; set; } = "[]";  // string[] as JSON
    public string GapsJson { get; set; } = "[]";                   // string[] (plus "[model] ..." reviewer flags)
    public string DealbreakersJson { get; set; } = "[]";           // string[]
    public string LocationAssessment { get; set; } = "";
    public string SeniorityAssessment { get; set; } = "";
    public string DomainFit { get; set; } = "";
    public double Confidence { get; set; }                         // the model's 0-1 self-reported confidence; review anything < 0.5

    /// <summary>
    /// Identifies the model behind this judgment, alongside the token counts recorded for it.
    /// </summary>
    public string ModelId { get; set; } = "";
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public DateTime EvaluatedUtc { get; set; }

    /// <summary>sha256 of the resume text, so a resume change DOES force a re-evaluation.</summary>
    public string ResumeHash { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string PromptVersion { get; set; } = "v1";

    public string RawJson { get; set; } = "";                      // the raw structured response, for audit
}

/// <summary>One API call, so daily spend can be capped (SYSTEM.md: 1 USD/day max).</summary>
public sealed class ApiCall
{
    /// <summary>
    /// Database key; JobEvaluationId on this row refers to a JobEvaluation.Id.
    /// </summary>
    public int Id { get; set; }
    public string Provider { get; set; } = "";  // e.g. "google-gemini" (vars: watcher-google-api-key, watcher-google-gem-ai-model)
    public string ModelId { get; set; } = "";
    public DateTime CalledUtc { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public double CostUsd { get; set; }          // estimated unless CostSource says the provider reported it
    public string Purpose { get; set; } = "";    // e.g. "employer-enrichment" or "job-evaluation"
    public string Reference { get; set; } = "";  // e.g. board host or "Source/Id"
    /// <summary>
    /// New rows default to estimated until the provider's own figure is recorded.
    /// </summary>
    public string CostSource { get; set; } = "estimated"; // reported | estimated
    /// <summary>
    /// Nullable, so calls not tied to a stored evaluation can still be logged.
    /// </summary>
    public int? JobEvaluationId { get; set; }
}

/// <summary>One run's header line, so the spend cap and schedule can reason about history.</summary>
public sealed class RunLog
{
    public int Id { get; set; }
    /// <summary>
    /// One row per run; the counts carry the same names as the funnel totals in RunResult.
    /// </summary>
    public DateTime RanUtc { get; set; }
    /// <summary>
    /// SourcesOk of zero with SourcesFailed above zero is the case the worker reports with exit
    /// code 2.
    /// </summary>
    public int SourcesOk { get; set; }
    public int SourcesFailed { get; set; }
    public int PostingsSeen { get; set; }
    public int NewPostings { get; set; }
    public int NewMatches { get; set; }
    public int LeadsShortlisted { get; set; }
    public int LeadsEnriched { get; set; }
    public int LeadsRejected { get; set; }

    /// <summary>Funnel version at record time, to avoid mixing funnel semantics.</summary>
    public int FunnelVersion { get; set; }
}

/// <summary>Latest active poll state and durable failure reason per source.</summary>
public sealed class SourcePollState
{
    public int Id { get; set; }
    /// <summary>
    /// Matches SourceConfig.Name; one row per source holds the latest state.
    /// </summary>
    public required string SourceName { get; set; }
    public DateTime? LastPollUtc { get; set; }
    public DateTime? NextPollUtc { get; set; }
    /// <summary>
    /// Failures in a row, with LastError holding the durable reason.
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    public string LastError { get; set; } = "";
}
