/*
 * Rescores stored postings whose recorded profile hash differs from the current one. ProfileHash
 * reduces the scoring settings and MatcherVersion to a SHA-256 hex string. Apply picks postings
 * lacking that hash, rescores each through Matcher.Score, stamps the hash and counts match flips.
 * Apply only changes tracked entities, so the caller must save the context afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JobWatcher;

public static class RuleScoreBackfill
{
    /// <summary>
    /// This value is part of the hash, so raising it marks every stored posting stale and forces a
    /// full rescore on the next Apply.
    /// </summary>
    public const int MatcherVersion = 2;

    public static string ProfileHash(SearchProfileConfig profile)
    {
        // This hash is intentionally built only from the profile fields that affect
        // scoring, plus matcher version. Editing Name/CandidateSummary/
        // DiscoveryQueries shouldn't invalidate the cache.
        string shape = JsonSerializer.Serialize(new
        {
            MatcherVersion,
            profile.UseProfileMatching,
            profile.TargetRoles,
            profile.PreferredTerms,
            profile.NegativeTitleTerms,
            profile.PreferredLocations,
            profile.CompatibleRemoteTerms,
            profile.IncompatibleRemoteTerms,
            profile.RequireLocationMatch,
            profile.RequireTargetRoleInTitle,
            profile.MinimumRuleScore,
            profile.PenalizedTerms,
            profile.PenalizedTitlePenalty,
            profile.PenalizedContentPenalty,
            profile.CoreStackTerms,
            profile.MissingCoreStackPenalty,
        });

        // JSON property order follows the anonymous type, so reordering or adding members changes
        // every hash and triggers a full rescore.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(shape)));
    }

    public static RuleScoreBackfillResult Apply(WatcherConfig config, WatcherDbContext db)
    {
        string profileHash = ProfileHash(config.SearchProfile);

        // This selects postings scored under an older profile or matcher version, as well as
        // postings never scored.
        List<SeenPosting> stale = db.SeenPostings
            .Where(posting => posting.RuleScoreProfileHash != profileHash)
            .ToList();

        int becameMatch = 0;
        int becameNonMatch = 0;

        foreach (SeenPosting posting in stale)
        {
            bool wasMatch = posting.IsMatch;
            JobRuleScore score = Matcher.Score(posting, config);

            posting.RuleScore = score.Score;
            posting.RuleScoreExplanation = score.Explanation;
            posting.RuleScoreProfileHash = profileHash;
            posting.IsMatch = score.IsMatch;

            if (!wasMatch && score.IsMatch)
            {
                becameMatch++;
            }
            else if (wasMatch && !score.IsMatch)
            {
                becameNonMatch++;
            }
        }

        // The first count covers every rescored posting, including those whose match status stayed
        // the same.
        return new RuleScoreBackfillResult(stale.Count, becameMatch, becameNonMatch);
    }
}
