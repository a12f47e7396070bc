/*
 * Scores one job posting from 0 to 100 against the configured search profile and returns the
 * score, a match flag and the list of reasons behind it. Checks run in a fixed order: listing-page
 * titles, an empty profile, legacy regex mode, negative title terms and an incompatible location
 * each end scoring early with a match flag of false. Otherwise role and preferred-term hits add
 * points, location fit adds points, stack signals subtract, and the clamped total must reach the
 * profile threshold and meet the role rule. The SeenPosting overloads copy the stored fields into
 * a new JobPosting, so stored and fresh postings are scored the same way.
 */
using System.Text.RegularExpressions;

namespace JobWatcher;

/// <summary>
/// Deterministic replacement for many individual watcher decisions.
/// </summary>
public static class Matcher
{
    public static bool IsMatch(JobPosting posting, WatcherConfig config) => Score(posting, config).IsMatch;

    public static JobRuleScore Score(JobPosting posting, WatcherConfig config)
    {
        var profile = config.SearchProfile;
        // Include patterns in legacy mode see title, location and content, while RequireAlso
        // patterns see only title and content.
        var titleLocationContent = $"{posting.Title}\n{posting.Location}\n{posting.Content}";
        var titleContent = $"{posting.Title}\n{posting.Content}";
        // This check runs before the mode is chosen, so listing pages are rejected in both profile
        // and legacy mode.
        if (SearchOrListingTitle.IsMatch(posting.Title))
            return new JobRuleScore(0, false, ["Rejected: this is a search page or board index, not an individual job."]);

        // Without this early return, an empty profile would collect the 35 and 15 default points
        // below.
        if (profile.UseProfileMatching && profile.TargetRoles.Count == 0 && profile.PreferredTerms.Count == 0)
            return new JobRuleScore(0, false, ["Search profile has no target roles or preferred terms yet."]);

        if (!profile.UseProfileMatching)
        {
            // Legacy mode has no graded score: a match is worth a flat 60 and a miss 0.
            bool legacy = IsLegacyMatch(posting, config, titleLocationContent, titleContent);
            return new JobRuleScore(legacy ? 60 : 0, legacy, [legacy ? "Matched the legacy configurable regex rules." : "Did not match the legacy configurable regex rules."]);
        }

        var reasons = new List<string>();
        // Role, preferred and negative terms are looked up in lowercased text; the stack check
        // below gets the original-case title and content.
        var title = posting.Title.ToLowerInvariant();
        var content = posting.Content.ToLowerInvariant();
        // Any negative title term rejects the posting outright, before location or points are
        // considered.
        var negativeTitle = Hits(title, profile.NegativeTitleTerms);
        if (negativeTitle.Count > 0)
            return new JobRuleScore(0, false, ["Rejected title term: " + string.Join(", ", negativeTitle)]);

        var location = JobLocationPolicy.Classify(posting.Location, posting.Content, profile);
        if (location == JobLocationCompatibility.Incompatible)
            return new JobRuleScore(0, false, ["Rejected: location conflicts with the configured search profile."]);

        int score = 0;
        var titleRoles = Hits(title, profile.TargetRoles);
        // Roles already found in the title are removed from the content hits, so a role that
        // appears in both places earns only title points.
        var contentRoles = Hits(content, profile.TargetRoles).Except(titleRoles, StringComparer.OrdinalIgnoreCase).ToList();
        var titlePreferred = Hits(title, profile.PreferredTerms);
        var contentPreferred = Hits(content, profile.PreferredTerms).Except(titlePreferred, StringComparer.OrdinalIgnoreCase).ToList();

        // With roles configured, the first title role is worth 35 and each further one 10, capped
        // at 50: one role gives 35, two give 45, three or more give 50. A posting with no title
        // role gets nothing from this block.
        if (profile.TargetRoles.Count == 0)
        {
            score += 35; reasons.Add("No target-role filter configured (+35)");
        }
        else if (titleRoles.Count > 0)
        {
            int value = Math.Min(50, 35 + (titleRoles.Count - 1) * 10);
            score += value; reasons.Add($"Title role: {string.Join(", ", titleRoles)} (+{value})");
        }
        if (contentRoles.Count > 0)
        {
            // Each content-only role adds 5, capped at 15 (three roles).
            int value = Math.Min(15, contentRoles.Count * 5);
            score += value; reasons.Add($"Description role: {string.Join(", ", contentRoles)} (+{value})");
        }
        if (profile.PreferredTerms.Count == 0)
        {
            score += 15; reasons.Add("No preferred-term filter configured (+15)");
        }
        if (titlePreferred.Count > 0)
        {
            // Each title preference adds 8, capped at 24; each content-only preference adds 5,
            // capped at 25. The highest possible raw total is 50 + 15 + 24 + 25 + 15 = 129, which
            // the clamp brings down to 100.
            int value = Math.Min(24, titlePreferred.Count * 8);
            score += value; reasons.Add($"Title preference: {string.Join(", ", titlePreferred)} (+{value})");
        }
        if (contentPreferred.Count > 0)
        {
            int value = Math.Min(25, contentPreferred.Count * 5);
            score += value; reasons.Add($"Description preference: {string.Join(", ", contentPreferred)} (+{value})");
        }
        // An Incompatible location has already returned above, so only Compatible and Unknown are
        // left here, and Unknown adds no points.
        if (location == JobLocationCompatibility.Compatible)
        {
            score += 15; reasons.Add("Compatible location (+15)");
        }
        else if (location == JobLocationCompatibility.Unknown)
        {
            reasons.Add("Location needs confirmation (+0)");
        }

        var stack = AssessStack(posting.Title, posting.Content, profile);
        // The title and content penalties never both apply; a wrong-stack term in the title takes
        // precedence.
        if (stack.TitleTerms.Count > 0)
        {
            score -= profile.PenalizedTitlePenalty;
            reasons.Add($"Wrong-stack title term: {string.Join(", ", stack.TitleTerms)} (-{profile.PenalizedTitlePenalty})");
        }
        else if (stack.ContentTerms.Count > 0)
        {
            score -= profile.PenalizedContentPenalty;
            reasons.Add($"Wrong-stack description term: {string.Join(", ", stack.ContentTerms)} (-{profile.PenalizedContentPenalty})");
        }
        // An empty CoreStackTerms list counts as having a core stack, so this penalty then never
        // applies.
        if (!stack.HasCoreStack)
        {
            score -= profile.MissingCoreStackPenalty;
            reasons.Add($"No core-stack signal ({string.Join(", ", profile.CoreStackTerms.Take(4))}…) (-{profile.MissingCoreStackPenalty})");
        }

        // Penalties can push the raw score below zero, and preferred-term bonuses can push it
        // above 100; both are clamped.
        score = Math.Clamp(score, 0, 100);
        // With RequireTargetRoleInTitle set, only title roles count; otherwise one role in either
        // title or content is enough. With no roles configured, the rule is always met.
        bool hasRoleRequirement = profile.TargetRoles.Count == 0 || (profile.RequireTargetRoleInTitle ? titleRoles.Count > 0 : titleRoles.Count + contentRoles.Count > 0);
        // The threshold is clamped too, so a setting of 150 behaves as 100, while the reason text
        // below shows the raw value.
        bool ruleMatch = score >= Math.Clamp(profile.MinimumRuleScore, 0, 100) && hasRoleRequirement;
        if (!hasRoleRequirement && profile.RequireTargetRoleInTitle)
            reasons.Add("No configured target role appeared in the job title");
        // This reason is added for every non-match, including one caused only by the role rule
        // while the score meets the threshold.
        if (!ruleMatch)
            reasons.Add($"Below configured threshold ({profile.MinimumRuleScore})");
        return new JobRuleScore(score, ruleMatch, reasons);
    }

    /// <summary>
    /// Exclude patterns test only the title. A developer-style title is required in every case; if
    /// it also carries a preferred tech signal it matches even when Include or RequireAlso fail.
    /// Empty Include or RequireAlso lists count as satisfied.
    /// </summary>
    private static bool IsLegacyMatch(JobPosting posting, WatcherConfig config, string titleLocationContent, string titleContent)
    {
        if (config.Exclude.Any(pattern => SafeIsMatch(pattern, posting.Title)))
            return false;

        if (JobLocationPolicy.Classify(posting.Location, posting.Content, config.SearchProfile) == JobLocationCompatibility.Incompatible)
            return false;

        bool includeMatches = config.Include.Count == 0 ||
            config.Include.Any(pattern => SafeIsMatch(pattern, titleLocationContent));
        bool requiredMatches = config.RequireAlso.Count == 0 ||
            config.RequireAlso.Any(pattern => SafeIsMatch(pattern, titleContent));
        bool developerTitle = DeveloperTitle.IsMatch(posting.Title);

        bool standardMatch = developerTitle && includeMatches && requiredMatches;
        bool developerWithPreferredSignal = developerTitle &&
            PreferredDeveloperSignal.IsMatch(titleContent);

        return standardMatch || developerWithPreferredSignal;
    }

    public static bool IsMatch(SeenPosting posting, WatcherConfig config) => IsMatch(new JobPosting
    {
        SourceName = posting.SourceName, ExternalId = posting.ExternalId, Title = posting.Title,
        Location = posting.Location, Url = posting.Url, PostedUtc = posting.PostedUtc, Content = posting.Content
    }, config);

    public static JobRuleScore Score(SeenPosting posting, WatcherConfig config) => Score(new JobPosting
    {
        SourceName = posting.SourceName, ExternalId = posting.ExternalId, Title = posting.Title,
        Location = posting.Location, Url = posting.Url, PostedUtc = posting.PostedUtc, Content = posting.Content
    }, config);

    /// <summary>
    /// Holds the penalized terms found in the title, those found only in the content, and whether
    /// any core-stack term appeared anywhere.
    /// </summary>
    public sealed record StackFit(IReadOnlyList<string> TitleTerms, IReadOnlyList<string> ContentTerms, bool HasCoreStack);

    public static StackFit AssessStack(string title, string content, SearchProfileConfig profile)
    {
        // Penalized terms are tested with ContainsCased, while core-stack terms use Contains on
        // the title and content joined together. Content terms exclude any already counted for the
        // title.
        var titleTerms = profile.PenalizedTerms.Where(t => TermMatch.ContainsCased(title, t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var contentTerms = profile.PenalizedTerms.Where(t => TermMatch.ContainsCased(content, t))
            .Except(titleTerms, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string all = title + "\n" + content;
        bool hasCore = profile.CoreStackTerms.Count == 0 || profile.CoreStackTerms.Any(t => TermMatch.Contains(all, t));
        return new StackFit(titleTerms, contentTerms, hasCore);
    }

    /// <summary>
    /// Returns matching terms in profile order, dropping case-insensitive duplicates so a term
    /// listed twice scores once.
    /// </summary>
    private static List<string> Hits(string text, IEnumerable<string> terms) =>
        terms.Where(term => TermMatch.Contains(text, term)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static readonly Regex DeveloperTitle = new(
        @"(?i)\b(?:software\s+(?:engineer|developer|architect)|(?:senior|staff|principal|lead)?\s*developer|full[- ]stack\s+(?:engineer|developer)|back[- ]end\s+(?:engineer|developer)|front[- ]end\s+developer|platform\s+engineer|applications?\s+developer|api\s+developer|ai\s+engineer|machine\s+learning\s+engineer)\b",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    private static readonly Regex PreferredDeveloperSignal = new(
        @"(?i)c#|\.net\b|dotnet|asp\.net|wpf|mvvm|blazor|entity\s+framework|sql\s+server|\bapis?\b|\bazure\b|\btypescript\b|\bnode(?:\.js)?\b|\breact\b|\bpython\b|\bllm\b|\brag\b|model\s+context\s+protocol|\bmcp\b|agentic|ai[- ](?:powered|native|assisted)",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    private static readonly Regex SearchOrListingTitle = new(
        @"(?i)(?:\bjob\s+board\b|\bjobs?\s+in\s+[a-z]+\b|\bjobs?\s*\(now\s+hiring\)|^\s*(?:engineering|developer|software development|remote .+?)\s+jobs\b|\bjobs\s*[—–]\s*)",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    /// <summary>
    /// Runs a user-supplied pattern from the config. An invalid pattern or one that exceeds the
    /// 2-second timeout counts as no match, so a malformed Exclude never excludes and a malformed
    /// Include never includes.
    /// </summary>
    private static bool SafeIsMatch(string pattern, string input)
    {
        try
        {
            return Regex.IsMatch(input, pattern, RegexOptions.None, matchTimeout: TimeSpan.FromSeconds(2));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
