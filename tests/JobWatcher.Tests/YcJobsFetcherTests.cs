/*
 * The YC adapter: parsing the listing's embedded job list, and the lead funnel through the
 * stand-in's sample listing (three jobs: one rich job page, one short one, one low-scoring title).
 */
using System.Net;
using Xunit;

namespace JobWatcher.Tests;

/// <summary>
/// The run test calls Cli.RunAsync, so it must not run alongside other CLI tests.
/// </summary>
[Collection("Cli")]
public sealed class YcJobsFetcherTests
{
    [Fact]
    public void ParseReadsTheJobListEmbeddedInDataPage()
    {
        // The JSON is HTML-encoded, as it would appear inside the data-page attribute.
        string data = WebUtility.HtmlEncode("""
            {"component":"JobsPage","props":{"jobPostings":[
              {"id":501,"title":"Backend Engineer","url":"/companies/acme/jobs/501-backend-engineer","location":"Remote (US)",
               "companyName":"<b>Acme</b> AI","createdAt":"2026-12-10T12:00:00Z"},
              {"id":502,"title":""},
              {"title":"No id"}
            ]}}
            """);
        // The entries with an empty title or no id are dropped, leaving one posting.
        var posting = Assert.Single(YcJobsFetcher.Parse($"<html><body><div id=\"app\" data-page=\"{data}\"></div></body></html>"));
        // Tags are stripped from the company name and " (YC)" is appended to form SourceName. The
        // numeric id becomes a string.
        Assert.Equal(("Acme AI (YC)", "501", "Backend Engineer", "Remote (US)"), (posting.SourceName, posting.ExternalId, posting.Title, posting.Location));
        // The relative url is joined to the ycombinator.com host.
        Assert.Equal("https://www.ycombinator.com/companies/acme/jobs/501-backend-engineer", posting.Url);
        Assert.Equal(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc), posting.PostedUtc);
        // A page without data-page gives an empty list rather than an error.
        Assert.Empty(YcJobsFetcher.Parse("<html>no data</html>"));
    }

    [Fact]
    public async Task RunStoresOnlyShortlistedYcLeadsAndEnrichesThem()
    {
        using var home = new TempHome();
        home.WriteConfig();
        var run = await home.RunAsync("run");
        Assert.Equal(0, run.Code);
        Assert.Contains("Y Combinator Remote Software Jobs: 3 discovered -> 2 shortlisted -> 1 enriched; 1 rejected; 2 retained", run.Out);

        using var db = new WatcherDbContext(home.DbPath);
        var yc = db.SeenPostings.Where(p => p.SourceName.EndsWith(" (YC)")).ToList();
        // The low-scoring title is rejected before storage.
        Assert.DoesNotContain(yc, p => p.Title == "Account Executive");
        var enriched = yc.Single(p => p.ExternalId == "71001");
        Assert.Equal((JobLeadStage.Enriched, 1), (enriched.LeadStage, enriched.EnrichmentAttempts));
        Assert.StartsWith("About Relay Robotics\n\nRelay Robotics builds", enriched.Content);
        // The short job page leaves its lead Shortlisted rather than Enriched.
        Assert.Equal(JobLeadStage.Shortlisted, yc.Single(p => p.ExternalId == "71002").LeadStage);
    }

    [Fact]
    public async Task DetailPagesStayWithinTheBudgetAndSkipDetailedIds()
    {
        using var home = new TempHome();
        var source = new SourceConfig { Name = "YC", Type = "YCJobs" };
        var profile = new SearchProfileConfig { TargetRoles = ["backend engineer"] };

        var budget = new SourceFetchContext { MaximumDetailRequests = 1 };
        using (var http = new PoliteHttpClient("test", 0, 60, home.File("first.db")))
        {
            // A budget of one detail request is spent on 71001, so 71002 is never attempted.
            var postings = await SourceFetchers.FetchAsync(source, http, profile, budget);
            Assert.True(postings.Single(p => p.ExternalId == "71001").EnrichmentSucceeded);
            Assert.False(postings.Single(p => p.ExternalId == "71002").EnrichmentAttempted);
        }
        // The fetch fills the counters of the context it is given.
        Assert.Equal((true, 3, 2, 1, 1), (budget.PipelineAware, budget.Discovered, budget.Shortlisted, budget.Enriched, budget.Rejected));

        var detailed = new SourceFetchContext { DetailedExternalIds = new HashSet<string> { "71001" } };
        using (var http = new PoliteHttpClient("test", 0, 60, home.File("second.db")))
        {
            // 71001 is skipped as already detailed, so the detail request goes to 71002.
            var postings = await SourceFetchers.FetchAsync(source, http, profile, detailed);
            var known = postings.Single(p => p.ExternalId == "71001");
            Assert.Equal((false, "", JobLeadStage.Shortlisted), (known.EnrichmentAttempted, known.Content, known.LeadStage));
            var other = postings.Single(p => p.ExternalId == "71002");
            Assert.True(other.EnrichmentAttempted);
            Assert.False(other.EnrichmentSucceeded);
            // 71002's enrichment fails, yet its content still holds the page text.
            Assert.Contains("React front end", other.Content);
        }
        // Enriched stays 0 because the only attempt failed.
        Assert.Equal(0, detailed.Enriched);
    }
}
