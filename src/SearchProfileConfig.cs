/*
 * Holds the seeker's search and scoring settings, with defaults for absent values. Only the fields
 * read by RuleScoreBackfill.ProfileHash change the hash that marks stored scores stale. Fields
 * such as LocationRequirement, the employer term lists and IncludeBuiltInStarterEmployers change
 * no hash when edited.
 */
namespace JobWatcher;

public sealed class SearchProfileConfig
{
    public string Name { get; set; } = "Job seeker";
    public string CandidateSummary { get; set; } = "";
    public List<string> TargetRoles { get; set; } = new();
    public List<string> PreferredTerms { get; set; } = new();
    public List<string> NegativeTitleTerms { get; set; } = new();
    public List<string> PreferredLocations { get; set; } = new();
    public List<string> CompatibleRemoteTerms { get; set; } = new();
    public List<string> IncompatibleRemoteTerms { get; set; } = new();
    public string LocationRequirement { get; set; } = "";
    public bool RequireLocationMatch { get; set; }
    public bool UseProfileMatching { get; set; } = true;
    public bool RequireTargetRoleInTitle { get; set; }
    /// <summary>
    /// This default threshold is part of the profile hash, so changing it rescores stored postings.
    /// </summary>
    public int MinimumRuleScore { get; set; } = 40;
    public List<string> DiscoveryQueries { get; set; } = new();
    public List<string> PenalizedTerms { get; set; } = new();
    public int PenalizedTitlePenalty { get; set; }
    public int PenalizedContentPenalty { get; set; }
    /// <summary>
    /// This list and MissingCoreStackPenalty both feed the profile hash.
    /// </summary>
    public List<string> CoreStackTerms { get; set; } = new();
    public int MissingCoreStackPenalty { get; set; }
    public List<string> EmployerPositiveTerms { get; set; } = new();
    public List<string> EmployerNegativeTerms { get; set; } = new();
    public bool IncludeBuiltInStarterEmployers { get; set; } = true;
}
