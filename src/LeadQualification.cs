/*
 * Ranks postings from 0 to 100 for discovery and decides shortlisting and promotion to full
 * evaluation. Score first gates on the title: no negative term, plus a target role or
 * developer-style wording. It then gates on location, where a posting that is neither explicitly
 * compatible nor plausibly remote scores 0. Otherwise it adds points for preferred terms, location
 * and freshness, and subtracts a title penalty. IsShortlisted builds on Score, and
 * ShouldPromoteForEvaluation combines HasRichContent with Matcher.AssessStack.
 */
using System.Text.RegularExpressions;

namespace JobWatcher;

/// <summary>
/// Explainable discovery ranking: title, preferred terms, location and
/// freshness drive the score; penalized title terms subtract from it.
/// Clamped to [0, 100].
/// </summary>
public static partial class LeadQualification
{
    public static int Score(JobPosting posting, SearchProfileConfig profile)
    {
        if (HasNegativeTitle(posting.Title, profile) ||
            !HasDeveloperTitle(posting.Title, profile))
        {
            return 0;
        }

        var score = 30;
        var text = $"{posting.Title} {posting.Content}";
        var preferredMatches = profile.PreferredTerms.Count(term =>
            TermMatch.Contains(text, term));
        // Each preferred term found in the title or body adds 3, capped at 15, so a sixth match
        // adds nothing.
        score += Math.Min(15, preferredMatches * 3);

        if (IsExplicitlyCompatibleLocation(posting.Location, profile))
            score += 20;
        else if (IsPlausiblyRemote(posting.Location, posting.Content, profile))
            score += 12;
        else
            return 0;

        // For example, three preferred terms (9), an explicit location (20) and a posting three
        // days old (10) give 30+9+20+10 = 69.
        if (posting.PostedUtc is not null && posting.PostedUtc >= DateTime.UtcNow.AddDays(-7))
            score += 10;

        if (profile.PenalizedTerms.Any(term =>
            TermMatch.ContainsCased(posting.Title, term)))
        {
            // Only the title is checked, using ContainsCased, and the penalty is applied once
            // however many terms match.
            score -= profile.PenalizedTitlePenalty;
        }

        return Math.Clamp(score, 0, 100);
    }

    public static bool IsShortlisted(JobPosting posting, SearchProfileConfig profile) =>
        Score(posting, profile) >= 42;

    public static bool HasRichContent(JobPosting posting) =>
        HasRichContent(posting.Content);

    public static bool HasRichContent(string? content) =>
        PlainLength(content) >= 700;

    /// <summary>
    /// True when a well-scored candidate that was enriched, or tried at least
    /// twice, should go on to full evaluation.
    /// </summary>
    public static bool ShouldPromoteForEvaluation(
        JobPosting posting, int enrichmentAttempts, SearchProfileConfig profile)
    {
        // Promotion needs a preliminary score of at least 50 and either the Enriched stage or two
        // or more enrichment attempts.
        if (posting.PreliminaryScore < 50 ||
            (posting.LeadStage != "Enriched" && enrichmentAttempts < 2))
            return false;

        var fit = Matcher.AssessStack(posting.Title, posting.Content, profile);
        if (fit.TitleTerms.Count > 0) return false;
        // Any title terms from the stack assessment block promotion. Otherwise, content under 700
        // plain characters promotes, and rich content promotes only with no content terms and the
        // core stack present.
        return !HasRichContent(posting) || (fit.ContentTerms.Count == 0 && fit.HasCoreStack);
    }

    public static bool HasDeveloperTitle(string title, SearchProfileConfig profile)
    {
        if (profile.TargetRoles.Any(term => TermMatch.Contains(title, term)))
            return true;
        return DeveloperTitleRegex().IsMatch(title);
    }

    private static bool HasNegativeTitle(string title, SearchProfileConfig profile) =>
        profile.NegativeTitleTerms.Any(term => TermMatch.Contains(title, term));

    private static bool IsExplicitlyCompatibleLocation(
        string? location, SearchProfileConfig profile)
    {
        if (profile.PreferredLocations.Any(term =>
                term.Length > 0 && location.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var normalized = location.ToLowerInvariant();
        // Matching uses raw lowercase text, so "Remote (US)" matches through "remote (us". A bare
        // "remote" or "us remote" also counts.
        var isBroadRemote = normalized.Contains("remote") && (
            normalized.Contains("remote (us") ||
            normalized.Contains("remote - us") ||
            normalized.Contains("remote us") ||
            normalized.Contains("us / remote") ||
            normalized is "remote" or "us remote");
        return isBroadRemote && !profile.IncompatibleRemoteTerms.Any(term =>
            normalized.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsPlausiblyRemote(
        string? location, string? content, SearchProfileConfig profile)
    {
        var text = $"{location} {content}".ToLowerInvariant();
        if (!text.Contains("remote")) return false;
        return !profile.IncompatibleRemoteTerms.Any(term =>
            text.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tags become spaces but entities stay encoded, so the count includes entities as written.
    /// </summary>
    private static int PlainLength(string? value) =>
        Regex.Replace(value ?? "", @"<[^>]+>", " ").Trim().Length;

    [GeneratedRegex(@"(?i)software|developer|programmer|full[ -]?stack|backend|front[ -]?end|platform engineer|applications? engineer|data engineer|machine learning engineer|AI engineer|design automation|computational design|BIM automation|VDC technology|digital practice")]
    private static partial Regex DeveloperTitleRegex();
}
