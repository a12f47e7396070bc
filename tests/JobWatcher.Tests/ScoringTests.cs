/*
 * The scoring rules the run rests on: Matcher.Score in profile and legacy mode, LeadQualification's
 * discovery score and promotion rule, and RuleScoreBackfill rescoring stored postings when the
 * profile changes.
 */
using Xunit;

namespace JobWatcher.Tests;

/// <summary>
/// Each test builds a fresh config and fresh postings, so nothing is shared between tests except
/// the static scoring code under test.
/// </summary>
public sealed class ScoringTests
{
    /// <summary>
    /// Every call returns a new WatcherConfig with the same profile, so a test can change it
    /// freely. Its MinimumRuleScore of 40 is the threshold that the explanations quote.
    /// </summary>
    private static WatcherConfig Config(Action<SearchProfileConfig>? change = null)
    {
        var config = new WatcherConfig
        {
            SearchProfile = new SearchProfileConfig
            {
                TargetRoles = ["software engineer", "backend developer"],
                PreferredTerms = ["C#", "PostgreSQL"],
                NegativeTitleTerms = ["intern"],
                PreferredLocations = ["Seattle"],
                IncompatibleRemoteTerms = ["EU only"],
                MinimumRuleScore = 40
            }
        };
        // The callback runs after the initializer, so it can override any value set above, such as
        // lowering MinimumRuleScore to 20.
        change?.Invoke(config.SearchProfile);
        return config;
    }

    /// <summary>
    /// The title doubles as ExternalId, so two postings built with the same title share an id.
    /// </summary>
    private static JobPosting Posting(string title, string location = "", string content = "") =>
        new() { SourceName = "Test", ExternalId = title, Title = title, Location = location, Content = content };

    [Fact]
    public void ProfileScoreAddsTitleAndDescriptionSignalsAndLocation()
    {
        var score = Matcher.Score(Posting("Senior C# Software Engineer", "Seattle, WA", "We run PostgreSQL."), Config());
        // Title role 35, title preference 8, description preference 5, compatible location 15.
        Assert.Equal(63, score.Score);
        Assert.True(score.IsMatch);
        // The role is matched regardless of case, since "Software Engineer" in the title hits
        // "software engineer". Each explanation line names the configured term and its points in
        // brackets.
        Assert.Contains("Title role: software engineer (+35)", score.Explanation);
        Assert.Contains("Title preference: C# (+8)", score.Explanation);
        Assert.Contains("Description preference: PostgreSQL (+5)", score.Explanation);

        var described = Matcher.Score(Posting("Platform Engineer", "Seattle", "You are a backend developer who likes C#."), Config());
        // Description role 5, description preference 5, location 15: below the threshold of 40.
        Assert.Equal(25, described.Score);
        Assert.False(described.IsMatch);
        Assert.Contains("Description role: backend developer (+5)", described.Explanation);
        Assert.Contains("Below configured threshold (40)", described.Explanation);
        // The same 25-point posting becomes a match once the threshold drops from 40 to 20, so
        // IsMatch comes from comparing the total with MinimumRuleScore.
        Assert.True(Matcher.Score(Posting("Platform Engineer", "Seattle", "You are a backend developer who likes C#."), Config(p => p.MinimumRuleScore = 20)).IsMatch);
    }

    [Fact]
    public void ProfileScoreRejectsNegativeTitlesAndLocationConflicts()
    {
        // The title holds a target role and the location is preferred, yet the negative term
        // "intern" forces 0. The explanation is only the rejection line, so the other signals are
        // not reported.
        var intern = Matcher.Score(Posting("Software Engineer Intern", "Seattle"), Config());
        Assert.Equal((0, false), (intern.Score, intern.IsMatch));
        Assert.Equal("Rejected title term: intern", intern.Explanation);

        // "EU only" inside the location hits an incompatible remote term and zeroes a posting that
        // would otherwise score on its title role.
        var abroad = Matcher.Score(Posting("Software Engineer", "Remote - EU only"), Config());
        Assert.Equal((0, false), (abroad.Score, abroad.IsMatch));
        Assert.Contains("location conflicts", abroad.Explanation);

        // A title with no location or content that reads like a listing is flagged as a board
        // page. Only the explanation is checked here, not the score.
        var listing = Matcher.Score(Posting("Remote software jobs"), Config());
        Assert.Contains("search page or board index", listing.Explanation);
    }

    [Fact]
    public void RequireTargetRoleInTitleIgnoresDescriptionRoles()
    {
        var posting = Posting("Platform Engineer", "Seattle", "Backend developer wanted: C#, PostgreSQL, software engineer mindset.");
        Assert.True(Matcher.Score(posting, Config(p => p.MinimumRuleScore = 20)).IsMatch);

        // With RequireTargetRoleInTitle set, the description's roles and preferences no longer
        // rescue a title that names no target role, even at threshold 20.
        var strict = Matcher.Score(posting, Config(p => { p.MinimumRuleScore = 20; p.RequireTargetRoleInTitle = true; }));
        Assert.False(strict.IsMatch);
        Assert.Contains("No configured target role appeared in the job title", strict.Explanation);
    }

    [Fact]
    public void LegacyModeUsesTheConfiguredPatterns()
    {
        // Turning off profile matching switches to the regex lists. The "(?i)" prefix makes each
        // pattern case-insensitive.
        var config = Config(p => p.UseProfileMatching = false);
        config.Include = ["(?i)dotnet"];
        config.Exclude = ["(?i)manager"];
        // An include pattern hit in the content alone yields 60 here.
        Assert.Equal(60, Matcher.Score(Posting("Backend Developer", "", "A dotnet shop"), config).Score);
        // The exclude pattern on the title overrides the include hit in the content.
        Assert.False(Matcher.IsMatch(Posting("Developer Manager", "", "A dotnet shop"), config));
        Assert.False(Matcher.IsMatch(Posting("Backend Developer", "", "A golang shop"), config));
    }

    [Fact]
    public void LeadScoreGatesOnTitleAndLocationThenAddsPoints()
    {
        var profile = new SearchProfileConfig
        {
            TargetRoles = ["software engineer"],
            PreferredTerms = ["C#", "Azure"],
            PenalizedTerms = ["Java"],
            PenalizedTitlePenalty = 20
        };
        // JobPosting supports `with`. A PostedUtc of two days ago counts as posted this week.
        var fresh = Posting("Software Engineer", "Remote (US)", "C# on Azure") with { PostedUtc = DateTime.UtcNow.AddDays(-2) };
        // Base 30, two preferred terms 6, explicit location 20, posted this week 10.
        Assert.Equal(66, LeadQualification.Score(fresh, profile));
        // This posting passes both gates with no preferred term and no post date.
        Assert.Equal(42, LeadQualification.Score(Posting("Software Engineer", "Anywhere", "A fully remote team"), profile));
        // Base 30 plus explicit location 20, minus the 20-point penalty for "Java" in the title,
        // gives 30.
        Assert.Equal(30, LeadQualification.Score(Posting("Java Software Engineer", "Remote (US)"), profile));
        // A title without a target role fails the gate and scores 0, whatever the location.
        Assert.Equal(0, LeadQualification.Score(Posting("Sales Manager", "Remote (US)"), profile));
        // A Berlin office location fails the location gate, so the target-role title still scores
        // 0.
        Assert.Equal(0, LeadQualification.Score(Posting("Software Engineer", "Berlin, Germany", "Office based"), profile));
    }

    [Fact]
    public void PromotionNeedsScoreEvidenceAndTheRightStack()
    {
        var profile = new SearchProfileConfig { PenalizedTerms = ["Java"], CoreStackTerms = ["C#"] };
        var enriched = Posting("Software Engineer") with { PreliminaryScore = 60, LeadStage = JobLeadStage.Enriched, Content = "Short." };
        Assert.True(LeadQualification.ShouldPromoteForEvaluation(enriched, 0, profile));
        // A preliminary score of 49 blocks promotion where 60 allowed it.
        Assert.False(LeadQualification.ShouldPromoteForEvaluation(enriched with { PreliminaryScore = 49 }, 0, profile));

        var shortlisted = enriched with { LeadStage = JobLeadStage.Shortlisted };
        // A Shortlisted lead needs the second argument to reach 2, while an Enriched one passes
        // with 0.
        Assert.False(LeadQualification.ShouldPromoteForEvaluation(shortlisted, 1, profile));
        Assert.True(LeadQualification.ShouldPromoteForEvaluation(shortlisted, 2, profile));
        // A penalized term in the title blocks promotion despite the score.
        Assert.False(LeadQualification.ShouldPromoteForEvaluation(enriched with { Title = "Java Engineer" }, 0, profile));

        string filler = string.Concat(Enumerable.Repeat("Build services with a small team. ", 25));
        // About 850 characters of content that name no core stack term block promotion, while
        // "Short." passed. Adding "C#" to the same text lets it through.
        Assert.False(LeadQualification.ShouldPromoteForEvaluation(enriched with { Content = filler }, 0, profile));
        Assert.True(LeadQualification.ShouldPromoteForEvaluation(enriched with { Content = filler + "We use C#." }, 0, profile));
    }

    [Fact]
    public void BackfillRescoresStoredPostingsWhenTheProfileChanges()
    {
        // The using declarations dispose in reverse order, so the context closes before TempHome
        // deletes its folder.
        using var home = new TempHome();
        using var db = new WatcherDbContext(home.DbPath);
        db.EnsureCreatedWithWal();
        db.SeenPostings.AddRange(
            new SeenPosting { SourceName = "Test", ExternalId = "1", Title = "Software Engineer", Location = "Seattle" },
            new SeenPosting { SourceName = "Test", ExternalId = "2", Title = "Account Manager", Location = "Seattle" });
        db.SaveChanges();

        var config = Config();
        // On the first pass both rows are rescored, one of them becomes a match and none is
        // demoted.
        Assert.Equal(new RuleScoreBackfillResult(2, 1, 0), RuleScoreBackfill.Apply(config, db));
        db.SaveChanges();
        // Role 35 plus the Seattle location 15 gives 50.
        Assert.Equal(50, db.SeenPostings.Single(p => p.ExternalId == "1").RuleScore);
        // With the profile unchanged, a second pass rescores nothing.
        Assert.Equal(new RuleScoreBackfillResult(0, 0, 0), RuleScoreBackfill.Apply(config, db));

        // Adding a term changes the profile, so every row is rescored again. "software" now
        // rejects the engineer title, which is the one demotion.
        config.SearchProfile.NegativeTitleTerms.Add("software");
        Assert.Equal(new RuleScoreBackfillResult(2, 0, 1), RuleScoreBackfill.Apply(config, db));
        db.SaveChanges();
        var demoted = db.SeenPostings.Single(p => p.ExternalId == "1");
        Assert.False(demoted.IsMatch);
        // The row keeps the hash of the profile it was scored under.
        Assert.Equal(RuleScoreBackfill.ProfileHash(config.SearchProfile), demoted.RuleScoreProfileHash);
    }
}
