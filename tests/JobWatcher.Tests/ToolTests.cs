/*
 * Public helpers that no command calls yet, one short test each: JobExpiry.Classify, the spend gate
 * with its ledger, DiscoveryQueryBuilder.BuildQueries and JobText.ToReadableText.
 */
using Xunit;

namespace JobWatcher.Tests;

/// <summary>
/// Each test feeds fixed inputs, so the results do not depend on the network or the clock.
/// </summary>
public sealed class ToolTests
{
    [Fact]
    public void JobExpiryFindsEachClosedSignal()
    {
        // A fixed UTC instant keeps the date checks below repeatable.
        var now = new DateTime(2026, 12, 16, 12, 0, 0, DateTimeKind.Utc);
        const string job = "https://jobs.example.test/jobs/12345";
        // A redirect to a search page that carries an error query counts as expired.
        Assert.True(JobExpiry.Classify(job, "https://jobs.example.test/search?error=true", "", now).Expired);
        // The reason quotes the target without its trailing slash.
        Assert.Contains("redirects to https://jobs.example.test/jobs", JobExpiry.Classify(job, "https://jobs.example.test/jobs/", "", now).Reason);
        // This redirect to the listing root stays open, with "Apply now" on the page.
        Assert.False(JobExpiry.Classify("https://jobs.example.test/jobs/senior-dev", "https://jobs.example.test/jobs", "<p>Apply now</p>", now).Expired);
        // The phrase is found in other casing, and the reason quotes it in lower case.
        Assert.Equal("the page says \"position has been filled\"", JobExpiry.Classify(job, job, "<h1>This position has been filled</h1>", now).Reason);
        Assert.True(JobExpiry.Classify(job, job, """<script>{"validThrough":"2026-12-01"}</script>""", now).Expired);
        // A validThrough at midnight on the same day as now, which is noon, still counts as open.
        Assert.Equal(ExpiryVerdict.Open, JobExpiry.Classify(job, job, """<script>{"validThrough":"2026-12-16T00:00:00Z"}</script><p>Apply</p>""", now));
        // A closing phrase placed after the first PhraseWindowCharacters characters is not seen.
        string late = new string('x', JobExpiry.PhraseWindowCharacters) + " job not found";
        Assert.False(JobExpiry.Classify(job, job, late, now).Expired);
    }

    [Fact]
    public void SpendGateReservesAgainstTheLedgerAndThrowsPastTheCap()
    {
        using var home = new TempHome();
        using var db = new WatcherDbContext(home.DbPath);
        db.EnsureCreatedWithWal();
        var now = DateTime.UtcNow;
        SpendLedger.Record(db, new ApiCall { Provider = "p", ModelId = "m", CostUsd = 0.90, CostSource = ApiCostSource.Reported });
        SpendLedger.Record(db, new ApiCall { Provider = "p", ModelId = "m", CostUsd = 0 });
        // This call falls three days back, so it is outside today but inside the week.
        SpendLedger.Record(db, new ApiCall { Provider = "q", ModelId = "n", CostUsd = 0.02, CalledUtc = now.AddDays(-3) });

        Assert.Equal(0.90, SpendGate.Status(db, 1.00, now, TimeZoneInfo.Utc).SpentTodayUsd, 6);
        // The reservation counts as in flight until it is disposed. Remaining is 1.00 - 0.90 -
        // 0.05 = 0.05.
        using (SpendGate.Reserve(db, 1.00, 0.05, "test", now, TimeZoneInfo.Utc))
        {
            var status = SpendGate.Status(db, 1.00, now, TimeZoneInfo.Utc);
            Assert.Equal(0.05, status.InFlightUsd, 6);
            Assert.Equal(0.05, status.RemainingUsd, 6);
            // Asking for 0.10 with 0.05 left throws, carrying the next reset time.
            var error = Assert.Throws<SpendCapReachedException>(() => SpendGate.Reserve(db, 1.00, 0.10, "test", now, TimeZoneInfo.Utc));
            Assert.Equal(SpendGate.NextResetUtc(now, TimeZoneInfo.Utc), error.ResetsUtc);
        }
        Assert.Equal(0, SpendGate.Status(db, 1.00, now, TimeZoneInfo.Utc).InFlightUsd);

        var today = SpendLedger.Summarize(db, now.Date);
        // The zero-cost call counts as free, not estimated.
        Assert.Equal((0.90, 1, 1, 0), (Math.Round(today.TotalUsd, 6), today.PaidCalls, today.FreeCalls, today.EstimatedCalls));
        var week = SpendLedger.Summarize(db, now.AddDays(-7));
        Assert.Equal(["p", "q"], week.ByModel.Select(l => l.Provider));
        // The paid call with no cost source counts as estimated.
        Assert.Equal(1, week.EstimatedCalls);
    }

    [Fact]
    public void DiscoveryQueriesRotateOverTheIntentsWithTheLocation()
    {
        var profile = new SearchProfileConfig
        {
            TargetRoles = ["a", "b", "c", "d", "e", "f"],
            DiscoveryQueries = [],
            PreferredLocations = [" ", "seattle"]
        };
        // The blank location is skipped and "seattle" is capitalized. Four queries wrap from the
        // fifth role back to the first.
        Assert.Equal(
            ["e job opening, remote US or Seattle", "f job opening, remote US or Seattle", "a job opening, remote US or Seattle", "b job opening, remote US or Seattle"],
            DiscoveryQueryBuilder.BuildQueries(profile, 4));
        // The configured discovery query does not appear, with no roles the default role is used,
        // and a count of -3 still yields one query.
        Assert.Equal(["software engineer job opening, remote US"],
            DiscoveryQueryBuilder.BuildQueries(new SearchProfileConfig { DiscoveryQueries = ["site:example.com jobs"] }, -3));
    }

    [Fact]
    public void ReadableTextTurnsHtmlIntoLinesAndBullets()
    {
        Assert.Equal("a < b", JobText.ToReadableText("  a &lt; b "));
        // Escaped tags are decoded and then treated as markup. List items become bullets, blocks
        // are separated by blank lines, the script is dropped and "&amp;amp;" ends as "&".
        Assert.Equal("Role\n\n• C#\n\n• SQL\n\nApply & join",
            JobText.ToReadableText("&lt;h2&gt;Role&lt;/h2&gt;<ul><li>C#</li><li>SQL</li></ul><script>x()</script><p>Apply &amp;amp; join</p>"));
        Assert.Equal("", JobText.ToReadableText(null));
    }
}
