/*
 * The commands that need no network, run through Cli.RunAsync the way the program runs them: init,
 * paths, version, help, usage errors and matches over a seeded database.
 */
using System.Text.Json;
using Xunit;

namespace JobWatcher.Tests;

/// <summary>
/// Tests in the same xUnit collection run one at a time, so these do not overlap with the other
/// classes marked "Cli".
/// </summary>
[Collection("Cli")]
public sealed class CliTests
{
    [Fact]
    public async Task InitWritesConfigOnceAndThenSaysItExists()
    {
        // Each test gets a fresh home directory, which the paths output reports as set by --home.
        using var home = new TempHome();
        var first = await home.RunAsync("init");
        Assert.Equal(0, first.Code);
        Assert.Contains("Wrote default config", first.Out);
        Assert.True(File.Exists(home.File("config.json")));

        // A second init leaves the existing file alone and still exits 0.
        var second = await home.RunAsync("init");
        Assert.Equal(0, second.Code);
        Assert.Contains("Config already exists: " + home.File("config.json"), second.Out);
    }

    [Fact]
    public async Task PathsPrintsEveryLocationUnderTheHome()
    {
        using var home = new TempHome();
        var text = await home.RunAsync("paths");
        Assert.Equal(0, text.Code);
        // Text output pads each label to a fixed column and says where the home came from.
        Assert.Contains($"home        {home.Dir}  (--home)", text.Out);
        Assert.Contains("database    " + home.DbPath, text.Out);

        var json = await home.RunAsync("paths", "--json");
        using var doc = JsonDocument.Parse(json.Out);
        Assert.Equal(home.Dir, doc.RootElement.GetProperty("home").GetString());
        Assert.Equal("--home", doc.RootElement.GetProperty("homeSource").GetString());
        Assert.Equal(home.File("runs.log"), doc.RootElement.GetProperty("runsLog").GetString());
        Assert.Equal(home.File("starter-pack.json"), doc.RootElement.GetProperty("starterPack").GetString());
    }

    [Fact]
    public async Task VersionJsonAndHelp()
    {
        using var home = new TempHome();
        var version = await home.RunAsync("version", "--json");
        Assert.Equal(0, version.Code);
        using var doc = JsonDocument.Parse(version.Out);
        // The JSON carries a schema version, 1 here, alongside the runtime description.
        Assert.Equal(1, doc.RootElement.GetProperty("schemaVersion").GetInt32());
        Assert.StartsWith(".NET", doc.RootElement.GetProperty("runtime").GetString());

        var help = await home.RunAsync("help");
        Assert.Equal(0, help.Code);
        Assert.Contains(Cli.Usage, help.Out);
    }

    [Fact]
    public async Task UsageErrorsExitWith64AndReportJsonOnStdout()
    {
        using var home = new TempHome();
        // An unknown command exits 64 and writes the error and the usage text to stderr.
        var unknown = await home.RunAsync("frobnicate");
        Assert.Equal(64, unknown.Code);
        Assert.Contains("Unknown command 'frobnicate'.", unknown.Err);
        Assert.Contains("Usage: jobwatcher", unknown.Err);

        // --days 0 is rejected. With --json the error is still written to stdout as a JSON object
        // with exitCode and error.
        var badValue = await home.RunAsync("matches", "--days", "0", "--json");
        Assert.Equal(64, badValue.Code);
        using var doc = JsonDocument.Parse(badValue.Out);
        Assert.Equal(64, doc.RootElement.GetProperty("exitCode").GetInt32());
        Assert.Equal("--days needs a positive whole number.", doc.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task MatchesFiltersAndOrdersTheStoredMatches()
    {
        using var home = new TempHome();
        // Before any database exists, matches reports none for the default 7-day window and must
        // not create the file.
        Assert.Contains("No matching jobs first seen in the last 7 day(s).", (await home.RunAsync("matches")).Out);
        Assert.False(File.Exists(home.DbPath));

        var now = DateTime.UtcNow;
        // Creating the schema directly lets the test seed rows without fetching anything.
        using (var db = new WatcherDbContext(home.DbPath))
        {
            db.EnsureCreatedWithWal();
            // --all drops the day window, so the message names no period.
            Assert.Contains("No matching jobs.", (await home.RunAsync("matches", "--all")).Out);
            // First-seen ages: 20 days, 3 days, 1 hour, 2 hours and now; scores 90, 50, 70, 20 and
            // 95; the last one is not a match.
            db.SeenPostings.AddRange(
                Seen("old", "Old Engineer", 90, now.AddDays(-20)),
                Seen("mid", "Mid Engineer", 50, now.AddDays(-3)),
                Seen("new", "New Engineer", 70, now.AddHours(-1), location: "Remote - US"),
                Seen("low", "Low Engineer", 20, now.AddHours(-2)),
                Seen("nomatch", "Not A Match", 95, now, isMatch: false));
            db.SaveChanges();
        }

        // The default keeps matches from the last 7 days, which excludes "old" and "nomatch". They
        // are ordered newest first: new (1 h), low (2 h), mid (3 days). The score does not set the
        // order.
        var week = await home.RunAsync("matches");
        Assert.Contains("3 matching job(s) first seen in the last 7 day(s):", week.Out);
        // A non-empty location follows the title after a pipe.
        Assert.True(week.Out.IndexOf("New Engineer | Remote - US") < week.Out.IndexOf("Low Engineer"));
        Assert.True(week.Out.IndexOf("Low Engineer") < week.Out.IndexOf("Mid Engineer"));
        Assert.DoesNotContain("Old Engineer", week.Out);
        Assert.DoesNotContain("Not A Match", week.Out);

        // Two days and a minimum score of 50 leave only "new" (70): "mid" is 3 days old and "low"
        // scores 20.
        Assert.Contains("1 matching job(s) first seen in the last 2 day(s):", (await home.RunAsync("matches", "--days", "2", "--min-score", "50")).Out);
        // --limit 2 caps the list at two entries, and the 20-day-old match is not among them.
        var all = await home.RunAsync("matches", "--all", "--limit", "2", "--days", "1");
        Assert.Contains("2 matching job(s):", all.Out);
        Assert.DoesNotContain("Old Engineer", all.Out);
        // --all alone brings in the 20-day-old match.
        Assert.Contains("Old Engineer", (await home.RunAsync("matches", "--all")).Out);

        // A minimum of 60 over all time leaves New (70) and Old (90), newest first; "nomatch"
        // scores 95 but is not a match. sinceUtc is null because there is no window.
        var json = await home.RunAsync("matches", "--json", "--min-score", "60", "--all");
        using var doc = JsonDocument.Parse(json.Out);
        Assert.Equal(2, doc.RootElement.GetProperty("count").GetInt32());
        Assert.Equal(JsonValueKind.Null, doc.RootElement.GetProperty("sinceUtc").ValueKind);
        var titles = doc.RootElement.GetProperty("matches").EnumerateArray().Select(j => j.GetProperty("title").GetString()).ToList();
        Assert.Equal(["New Engineer", "Old Engineer"], titles);
    }

    /// <summary>
    /// Builds a seeded row; only the id, title, score, first-seen time, match flag and location
    /// vary between rows.
    /// </summary>
    private static SeenPosting Seen(string id, string title, int score, DateTime firstSeen, bool isMatch = true, string location = "") => new()
    {
        SourceName = "Test",
        ExternalId = id,
        Title = title,
        Location = location,
        Url = "https://example.test/" + id,
        RuleScore = score,
        IsMatch = isMatch,
        FirstSeenUtc = firstSeen
    };
}
