/*
 * Defines the stored row for one watched employer and the status names it moves through.
 * EmployerRecord holds the employer's identity, research notes, the board descriptor split into
 * columns, polling flags, counters and timestamps. SourceStatus holds one of the
 * EmployerSourceStatus strings; the harvester compares it as plain literals such as "ATS detected"
 * and "Rejected", so these values must stay in step with it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace JobWatcher;

public sealed class EmployerRecord
{
    public int Id { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// The harvester matches employers by this value and builds a dictionary keyed on it, so it
    /// must be unique.
    /// </summary>
    public required string NormalizedName { get; set; }
    public string WebsiteUrl { get; set; } = "";
    public string CareersUrl { get; set; } = "";
    public string Area { get; set; } = "";
    public string DirectorySources { get; set; } = "";
    public string Tags { get; set; } = "";
    public int PriorityScore { get; set; }
    /// <summary>
    /// For harvested employers this comes from PriorityScore: 75 or more gives A, 50 or more gives
    /// B.
    /// </summary>
    public string Tier { get; set; } = "C";
    public string Rationale { get; set; } = "";
    public string ClassificationModel { get; set; } = "";
    /// <summary>
    /// The harvester prepends newest notes and caps this at 1800 characters.
    /// </summary>
    public string Evidence { get; set; } = "";
    /// <summary>
    /// These four columns hold an AtsDescriptor without its Url. An empty AtsType means no board is
    /// known.
    /// </summary>
    public string AtsType { get; set; } = "";
    public string AtsToken { get; set; } = "";
    public string AtsHost { get; set; } = "";
    public string AtsSite { get; set; } = "";
    public string SourceStatus { get; set; } = "Unresearched";
    public string LocationEvidence { get; set; } = "";
    /// <summary>
    /// Harvesting resets both flags to false whenever it attaches a new board.
    /// </summary>
    public bool AtsValidated { get; set; }
    public bool PollEnabled { get; set; }
    public int CurrentPostingCount { get; set; }
    public int RelevantPostingCount { get; set; }
    public int ConsecutiveFailures { get; set; }
    public string LastError { get; set; } = "";
    public DateTime FirstDiscoveredUtc { get; set; }
    public DateTime LastDiscoveredUtc { get; set; }
    public DateTime? LastEnrichedUtc { get; set; }
    public DateTime? LastClassifiedUtc { get; set; }
    public DateTime? LastAtsProbeUtc { get; set; }
    public DateTime? LastPollUtc { get; set; }
    /// <summary>
    /// Null counts as due now when picking boards to validate.
    /// </summary>
    public DateTime? NextPollUtc { get; set; }
    public DateTime? NextResearchUtc { get; set; }
}

public static class EmployerSourceStatus
{
    public const string Unresearched = "Unresearched";
    public const string WebsiteConfirmed = "Website confirmed";
    public const string CareersFound = "Careers found";
    public const string AtsDetected = "ATS detected";
    public const string Validating = "Validating";
    public const string Active = "Active";
    public const string Unsupported = "Unsupported";
    public const string Failed = "Failed";
    public const string Rejected = "Rejected";

    /// <summary>
    /// Lists every status once, in declared order.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Unresearched, WebsiteConfirmed, CareersFound, AtsDetected, Validating, Active,
        Unsupported, Failed, Rejected,
    ];
}
