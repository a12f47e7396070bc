/*
 * run, probe and set-llm-host the way a user runs them, against the stand-in that
 * stubs/with-standin.sh puts in front of the public hosts and the Ollama server. Each test has its
 * own home, since the domain gate in the home's database allows one session per host and hour.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Xunit;

namespace JobWatcher.Tests;

/// <summary>
/// Shares the "Cli" collection so these tests run one at a time.
/// </summary>
[Collection("Cli")]
public sealed class EndToEndTests
{
    [Fact]
    public async Task RunStoresScoresAndReportsNewMatchesOnce()
    {
        using var home = new TempHome();
        // Turns the LLM on so the report gains fit notes.
        home.WriteConfig(c => { c.Llm.Enabled = true; c.Llm.Model = "gpt-oss:20b"; });

        var run = await home.RunAsync("run", "--json");
        Assert.Equal(0, run.Code);
        using var json = JsonDocument.Parse(run.Out);
        var result = json.RootElement;
        var titles = result.GetProperty("newMatches").EnumerateArray().Select(m => m.GetProperty("title").GetString()!).ToList();
        Assert.Contains("Senior Backend Engineer (C#/.NET)", titles);
        Assert.Contains(".NET Developer", titles);
        Assert.DoesNotContain("Marketing Manager", titles);
        Assert.DoesNotContain("Backend Engineer (Go)", titles);
        // More postings were new than matched, so postings that do not match are stored as well.
        Assert.True(result.GetProperty("newPostings").GetInt32() > titles.Count);

        using (var db = new WatcherDbContext(home.DbPath))
        {
            var stored = db.SeenPostings.Single(p => p.Title == "Senior Backend Engineer (C#/.NET)");
            Assert.True(stored.IsMatch);
            // A match has a rule score of at least 40 and an explanation that names the role it
            // found in the title.
            Assert.True(stored.RuleScore >= 40);
            Assert.Contains("Title role: backend engineer", stored.RuleScoreExplanation);
            Assert.False(db.SeenPostings.Single(p => p.Title == "Marketing Manager").IsMatch);
        }

        string report = File.ReadAllText(result.GetProperty("reportPath").GetString()!);
        // The report is written under the home's reports folder.
        Assert.StartsWith(home.File("reports"), result.GetProperty("reportPath").GetString());
        foreach (string title in titles) Assert.Contains("## " + title, report);
        // The fit notes section is cut out of the report so the "fit" check cannot pass on text
        // elsewhere in it.
        string notes = report[report.IndexOf("## LLM fit notes (advisory, non-deterministic)")..];
        Assert.Contains("- Senior Backend Engineer: fit ", notes);
        // runs.log holds exactly one line: a UTC timestamp, counters, and a match count equal to
        // the number of new matches in the JSON.
        Assert.Matches(@"\A\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ ok=\d+ failed=\d+ discovered=\d+ .* matches=" + titles.Count + @"\s*\z", File.ReadAllText(home.File("runs.log")));

        // A second run in the same home sees the same postings as already known, reports no new
        // matches, and appends a second log line.
        var again = await home.RunAsync("run");
        Assert.Equal(0, again.Code);
        Assert.Contains("0 new matches", again.Out);
        Assert.Equal(2, File.ReadAllLines(home.File("runs.log")).Length);
    }

    [Fact]
    public async Task RunIsSkippedWhileAnotherCycleHoldsTheLock()
    {
        using var home = new TempHome();
        home.WriteConfig();
        // Holding the lock file open with FileShare.None makes the program's own lock attempt
        // fail.
        using (new FileStream(home.File("watcher-run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var run = await home.RunAsync("run", "--json");
            Assert.Equal(0, run.Code);
            Assert.Contains("Another JobWatcher cycle is already running", run.Err);
            // A skipped cycle still exits 0 and reports skipped in the JSON.
            Assert.True(JsonDocument.Parse(run.Out).RootElement.GetProperty("skipped").GetBoolean());
        }
        // The skip happens before the database is created.
        Assert.False(File.Exists(home.DbPath));
    }

    [Fact]
    public async Task ProbeCountsEverySourceAndFailsOnAnUnknownType()
    {
        using var home = new TempHome();
        home.WriteConfig();
        var probe = await home.RunAsync("probe");
        Assert.Equal(0, probe.Code);
        // Each line gives the status, the source name with its type and token, and the posting
        // count.
        Assert.Contains("[OK]   Himalayas Remote Jobs (himalayas/): 4 postings", probe.Out);
        Assert.Contains("[OK]   Remotive Software Jobs (remotive/): 3 postings", probe.Out);
        Assert.Contains("[OK]   Hacker News Who Is Hiring (hnhiring/): 2 postings", probe.Out);
        Assert.Contains("[OK]   Y Combinator Remote Software Jobs (ycjobs/): 3 postings", probe.Out);
        Assert.Contains("All sources OK.", probe.Out);

        using var other = new TempHome();
        // An unknown type fails only that source: probe exits 2 and the other sources still report
        // OK.
        other.WriteConfig(c => c.Sources.Add(new SourceConfig { Name = "Mystery board", Type = "mystery", Token = "acme" }));
        var failed = await other.RunAsync("probe", "--json");
        Assert.Equal(2, failed.Code);
        var sources = JsonDocument.Parse(failed.Out).RootElement.GetProperty("sources").EnumerateArray().ToList();
        var mystery = sources.Single(s => s.GetProperty("name").GetString() == "Mystery board");
        Assert.False(mystery.GetProperty("ok").GetBoolean());
        Assert.Contains("mystery", mystery.GetProperty("error").GetString());
        Assert.All(sources.Where(s => s.GetProperty("name").GetString() != "Mystery board"), s => Assert.True(s.GetProperty("ok").GetBoolean()));
    }

    [Fact]
    public async Task SetLlmHostRepointsConfigAndTheHelperDatabase()
    {
        using var home = new TempHome();
        home.WriteConfig(c => c.Llm.Endpoint = "http://localhost:11434/v1");
        // XDG_CONFIG_HOME is process-wide, so it is saved here and restored in finally.
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.File("xdg"));
        try
        {
            string helperDb = Path.Combine(home.File("xdg"), "LlmHelper", "LlmHelper.db");
            Directory.CreateDirectory(Path.GetDirectoryName(helperDb)!);
            using (var connection = new SqliteConnection("Data Source=" + helperDb))
            {
                connection.Open();
                using var create = connection.CreateCommand();
                // The first row differs from the config endpoint only in case and a trailing
                // slash; the second is on another host.
                create.CommandText = """
                    CREATE TABLE LocalLlmEndpoints (Id INTEGER PRIMARY KEY, BaseUrl TEXT NOT NULL, ModelsCsv TEXT NOT NULL);
                    INSERT INTO LocalLlmEndpoints (BaseUrl, ModelsCsv) VALUES ('http://LOCALHOST:11434/', 'old'), ('http://gpu-box:11434', 'other');
                    """;
                create.ExecuteNonQuery();
            }

            // The host in the config endpoint is replaced while the port and /v1 path are kept,
            // and the model is left as it was.
            var set = await home.RunAsync("set-llm-host", "127.0.0.1");
            Assert.Equal(0, set.Code);
            Assert.Contains("1 LlmHelper endpoint row(s)", set.Out);
            var llm = JsonNode.Parse(File.ReadAllText(home.File("config.json")))!["llm"]!;
            Assert.Equal("http://127.0.0.1:11434/v1", (string?)llm["endpoint"]);
            Assert.Equal("gpt-oss:20b", (string?)llm["model"]);

            using (var connection = new SqliteConnection("Data Source=" + helperDb))
            {
                connection.Open();
                using var read = connection.CreateCommand();
                read.CommandText = "SELECT BaseUrl || ' ' || ModelsCsv FROM LocalLlmEndpoints ORDER BY Id";
                using var reader = read.ExecuteReader();
                Assert.True(reader.Read());
                // The matched row gets the new base URL without a trailing slash, and its model
                // list is replaced with a newline-separated one.
                Assert.Equal("http://127.0.0.1:11434 nomic-embed-text\nllama3.2:3b\ngpt-oss:20b", reader.GetString(0));
                Assert.True(reader.Read());
                // The row on another host is left untouched.
                Assert.Equal("http://gpu-box:11434 other", reader.GetString(0));
            }

            var bad = await home.RunAsync("set-llm-host", "not-an-ip");
            // A value that does not parse as an IP address exits 1 and changes nothing.
            Assert.Equal(1, bad.Code);
            Assert.Contains("'not-an-ip' is not a valid IP address.", bad.Err);

            // An IPv6 address goes into the URLs in brackets.
            var v6 = await home.RunAsync("set-llm-host", "::1");
            Assert.Equal(0, v6.Code);
            // The row is now found by the address set just before, 127.0.0.1.
            Assert.Contains("1 LlmHelper endpoint row(s) that used http://127.0.0.1:11434 to http://[::1]:11434;", v6.Out);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }
}
