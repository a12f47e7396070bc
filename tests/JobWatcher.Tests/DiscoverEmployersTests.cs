/*
 * discover-employers end to end through the stand-in, on the sample directory, employer sites and
 * boards in stubs/site: the directory is imported, websites lead to boards that validate, a starter
 * hint validates, a board that answers 404 leaves its employer Failed, and the following run polls
 * the validated boards. Also the model's ranking of employers.
 */
using Xunit;

namespace JobWatcher.Tests;

[Collection("Cli")]
public sealed class DiscoverEmployersTests
{
    /// <summary>
    /// The host of an employer site whose board link points at a board that answers 404.
    /// </summary>
    private const string DeadHost = "www.deadboard-test.example";

    /// <summary>
    /// Writes one directory and Beacon Health, which has no website but an ashby hint; with
    /// withDeadBoard it adds Dead Board Co, whose website is DeadHost.
    /// </summary>
    private static void WriteStarterPack(TempHome home, bool withDeadBoard)
    {
        // The leading comma lets the entry follow Beacon Health inside the employers array; the
        // empty string leaves Beacon Health alone.
        string dead = withDeadBoard
            ? $$""",{"name":"Dead Board Co","websiteUrl":"https://{{DeadHost}}/","source":"Test pack","evidence":"Software engineers wanted.","baseScore":50}"""
            : "";
        File.WriteAllText(home.File("starter-pack.json"), $$"""
            {"directories":[{"name":"Seattle Tech Council members","url":"https://members.seattletech.example/directory/","kind":"growthzone","baseScore":50}],
             "employers":[{"name":"Beacon Health","websiteUrl":"","source":"Test pack","evidence":"Health software in C#.","baseScore":55}{{dead}}],
             "atsHints":[{"employerName":"Beacon Health","atsType":"ashby","atsToken":"beaconhealth"}]}
            """);
    }

    [Fact]
    public async Task DiscoverValidatesBoardsAndRunPollsThem()
    {
        // The site directory comes from the environment, and the test stops at once without it.
        string site = Environment.GetEnvironmentVariable("STANDIN_SITE") ?? throw new InvalidOperationException("Run the tests through stubs/with-standin.sh.");
        string deadSite = Path.Combine(site, DeadHost);
        Directory.CreateDirectory(deadSite);
        // The dead employer's home page is written into a folder named after its host and links to
        // a SmartRecruiters board.
        File.WriteAllText(Path.Combine(deadSite, "index.html"), """<a href="https://jobs.smartrecruiters.com/deadboard">Open jobs</a>""");
        try
        {
            using var home = new TempHome();
            home.WriteConfig();
            WriteStarterPack(home, withDeadBoard: true);

            // --no-llm keeps the model out of this discovery.
            var discover = await home.RunAsync("discover-employers", "--no-llm");
            Assert.Equal(0, discover.Code);
            // The directory yields two employers, Acme Robotics and Bluefin Analytics; the starter
            // pack adds the other two.
            Assert.Contains("Seattle Tech Council members: imported 2 employer candidates", discover.Out);
            Assert.Contains("Beacon Health: validated ashby board (2 postings)", discover.Out);

            using (var db = new WatcherDbContext(home.DbPath))
            {
                var employers = db.Employers.ToDictionary(e => e.Name);
                var acme = employers["Acme Robotics"];
                // Acme's website led to a greenhouse board that validated with its token and two
                // postings.
                Assert.Equal(("Active", true, "greenhouse", "acmerobotics", 2), (acme.SourceStatus, acme.AtsValidated, acme.AtsType, acme.AtsToken, acme.CurrentPostingCount));
                Assert.Equal("https://www.acme-robotics.example/careers", acme.CareersUrl);
                Assert.Equal(("Active", "lever", 2), (employers["Bluefin Analytics"].SourceStatus, employers["Bluefin Analytics"].AtsType, employers["Bluefin Analytics"].CurrentPostingCount));
                var beacon = employers["Beacon Health"];
                // Beacon had no website, so the hint's ashby token alone gives its careers URL.
                Assert.Equal((true, "ashby", "https://jobs.ashbyhq.com/beaconhealth"), (beacon.AtsValidated, beacon.AtsType, beacon.CareersUrl));
                var deadBoard = employers["Dead Board Co"];
                // The board type is recognised from the link, but the board's 404 leaves it
                // unvalidated and the employer Failed.
                Assert.Equal(("Failed", false, "smartrecruiters"), (deadBoard.SourceStatus, deadBoard.AtsValidated, deadBoard.AtsType));
                Assert.Contains("404", deadBoard.LastError);
                // An hour passes: the domain gate lets every host be visited again.
                db.DomainAccessStates.RemoveRange(db.DomainAccessStates);
                db.SaveChanges();
            }
            // The registry report lists each employer with its status, posting count and a check
            // mark for a validated board.
            string registry = File.ReadAllText(home.File("reports/employer-registry.md"));
            Assert.Contains("[Acme Robotics](https://www.acme-robotics.example/careers) | Active | 2 | greenhouse ✓", registry);
            // The failure is also recorded in the report with the exception type.
            Assert.Contains("Dead Board Co: Website/careers inspection failed (HttpRequestException)", registry);
            Assert.Contains("\"Dead Board Co\"", File.ReadAllText(home.File("reports/employer-registry.csv")));

            // The run polls only the validated boards found above.
            var run = await home.RunAsync("run");
            Assert.Equal(0, run.Code);
            Assert.Contains("Acme Robotics: 2 discovered", run.Out);
            using (var db = new WatcherDbContext(home.DbPath))
            {
                var polled = db.SeenPostings.GroupBy(p => p.SourceName).ToDictionary(g => g.Key, g => g.Count());
                // Each validated board contributes two postings; the failed employer contributes
                // none.
                Assert.Equal((2, 2, 2), (polled["Acme Robotics"], polled["Bluefin Analytics"], polled["Beacon Health"]));
                Assert.False(polled.ContainsKey("Dead Board Co"));
                // Polled postings are scored too, and this one counts as a match.
                Assert.True(db.SeenPostings.Single(p => p.Title == "Senior Software Engineer, Fleet Backend").IsMatch);
            }
        }
        finally
        {
            // The dead site's folder is removed even when an assertion fails, so it does not
            // remain in the shared site directory.
            Directory.Delete(deadSite, recursive: true);
        }
    }

    [Fact]
    public async Task DiscoverWithTheModelTakesItsRanking()
    {
        using var home = new TempHome();
        // Naming a model lets discovery classify the employers with it.
        home.WriteConfig(c => c.Llm.Model = "gpt-oss:20b");
        WriteStarterPack(home, withDeadBoard: false);

        // --no-enrichment skips the website inspection; 3/3 covers the two directory employers
        // plus Beacon Health.
        var discover = await home.RunAsync("discover-employers", "--no-enrichment");
        Assert.Equal(0, discover.Code);
        Assert.Contains("Local LLM classified 3/3 employers", discover.Out);
        using var db = new WatcherDbContext(home.DbPath);
        var acme = db.Employers.Single(e => e.Name == "Acme Robotics");
        // The stand-in scores 30 plus 15 for each target role or preferred term in the evidence:
        // backend engineer, C#, .NET and Azure.
        Assert.Equal((90, "A", "gpt-oss:20b"), (acme.PriorityScore, acme.Tier, acme.ClassificationModel));
        Assert.Equal("Its evidence names backend engineer, C#, .NET, Azure.", acme.Rationale);
        Assert.Contains("Azure", acme.Tags);
        // Every employer gets a classification time, not only Acme.
        Assert.All(db.Employers, e => Assert.NotNull(e.LastClassifiedUtc));
    }
}
