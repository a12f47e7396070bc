/*
 * One Parse test per board type on a small response made here (fields mapped, an entry without an
 * id or a title skipped), and the Workday remote and age rules.
 */
using Xunit;

namespace JobWatcher.Tests;

public sealed class BoardFetchersTests
{
    /// <summary>
    /// Shared source config: Token supplies the slug in built URLs, as in the SmartRecruiters link,
    /// and Host is the board host that iCIMS links must match.
    /// </summary>
    private static readonly SourceConfig Acme = new() { Name = "Acme", Type = "board", Token = "acme", Host = "careers-acme.icims.com" };

    /// <summary>
    /// Compares source name, id, title, location and URL as one tuple, so a failure shows all five
    /// values side by side.
    /// </summary>
    private static void AssertPosting(JobPosting posting, string id, string title, string location, string url)
    {
        Assert.Equal(("Acme", id, title, location, url), (posting.SourceName, posting.ExternalId, posting.Title, posting.Location, posting.Url));
    }

    [Fact]
    public void ParseGreenhouse()
    {
        // Only job 11 has both an id and a title. Its content is entity-encoded twice, and only
        // one layer is undone, which leaves &amp; in the result.
        var posting = Assert.Single(BoardFetchers.ParseGreenhouse("""
            {"jobs":[{"id":11,"title":"Backend Engineer","location":{"name":"Seattle, WA"},"absolute_url":"https://job-boards.greenhouse.io/acme/jobs/11",
                      "updated_at":"2026-12-01T10:00:00-05:00","content":"&lt;p&gt;C# &amp;amp; SQL&lt;/p&gt;"},
                     {"id":12},{"title":"No id"}]}
            """, Acme));
        AssertPosting(posting, "11", "Backend Engineer", "Seattle, WA", "https://job-boards.greenhouse.io/acme/jobs/11");
        // updated_at at 10:00 with offset -05:00 is stored as 15:00 UTC.
        Assert.Equal(new DateTime(2026, 12, 1, 15, 0, 0), posting.PostedUtc);
        Assert.Equal("<p>C# &amp; SQL</p>", posting.Content);
    }

    [Fact]
    public void ParseLever()
    {
        // a-2 has an empty categories object and no descriptionPlain; the third entry has no id
        // and is dropped.
        var postings = BoardFetchers.ParseLever("""
            [{"id":"a-1","text":"Platform Engineer","categories":{"location":"Remote - US"},"hostedUrl":"https://jobs.lever.co/acme/a-1",
              "createdAt":1764583200000,"descriptionPlain":"Plain text","description":"<p>Html</p>"},
             {"id":"a-2","text":"Designer","categories":{},"hostedUrl":"https://jobs.lever.co/acme/a-2","description":"<p>Html only</p>"},
             {"text":"No id"}]
            """, Acme);
        Assert.Equal(2, postings.Count);
        AssertPosting(postings[0], "a-1", "Platform Engineer", "Remote - US", "https://jobs.lever.co/acme/a-1");
        // createdAt is Unix milliseconds, converted to UTC.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1764583200000).UtcDateTime, postings[0].PostedUtc);
        // Content prefers descriptionPlain and falls back to the HTML description when the plain
        // one is absent.
        Assert.Equal(("Plain text", "<p>Html only</p>"), (postings[0].Content, postings[1].Content));
    }

    [Fact]
    public void ParseAshby()
    {
        // x2 is dropped because its title is empty.
        var posting = Assert.Single(BoardFetchers.ParseAshby("""
            {"jobs":[{"id":"x1","title":"Data Engineer","location":"Remote (US)","jobUrl":"https://jobs.ashbyhq.com/acme/x1",
                      "publishedAt":"2026-12-02T08:00:00.000+00:00","descriptionPlain":"Plain"},{"id":"x2","title":""}]}
            """, Acme));
        AssertPosting(posting, "x1", "Data Engineer", "Remote (US)", "https://jobs.ashbyhq.com/acme/x1");
        // publishedAt at offset +00:00 stays at 08:00, and descriptionPlain becomes the content.
        Assert.Equal(("Plain", new DateTime(2026, 12, 2, 8, 0, 0)), (posting.Content, posting.PostedUtc));
    }

    [Fact]
    public void ParseWorkable()
    {
        // The shortcode is the posting id; the second entry has none and is dropped.
        var posting = Assert.Single(BoardFetchers.ParseWorkable("""
            {"name":"Acme","jobs":[{"shortcode":"AB12CD","title":"QA Engineer","city":"Austin","state":"Texas","country":"United States",
                                    "url":"https://apply.workable.com/j/AB12CD","published_on":"2026-12-03"},{"title":"No shortcode"}]}
            """, Acme));
        // City, state and country are joined with ", ".
        AssertPosting(posting, "AB12CD", "QA Engineer", "Austin, Texas, United States", "https://apply.workable.com/j/AB12CD");
        // A date-only published_on becomes midnight of that day.
        Assert.Equal(new DateTime(2026, 12, 3), posting.PostedUtc);
    }

    [Fact]
    public void ParseSmartRecruiters()
    {
        // SmartRecruiters entries carry no URL, so it is built from the Token and the id, as the
        // expected "acme/744000" link shows.
        var postings = BoardFetchers.ParseSmartRecruiters("""
            {"content":[{"id":"744000","name":"Java Developer","location":{"city":"Austin","region":"TX","country":"us","remote":true},"releasedDate":"2026-12-04T12:00:00.000Z"},
                        {"id":"744001","name":"Office Manager","location":{"city":"Boston","country":"us","remote":false}},
                        {"name":"No id"}]}
            """, Acme);
        Assert.Equal(2, postings.Count);
        // remote true puts "Remote - " before the joined city, region and country; the country
        // code is kept as sent.
        AssertPosting(postings[0], "744000", "Java Developer", "Remote - Austin, TX, us", "https://jobs.smartrecruiters.com/acme/744000");
        // With remote false and no region, only the parts that are present are joined.
        Assert.Equal("Boston, us", postings[1].Location);
    }

    [Fact]
    public void ParseWorkdayKeepsLocalRecentPostings()
    {
        // postedOn is relative text that needs a reference time; the id comes from bulletFields,
        // and the last entry has none, so it is dropped.
        const string json = """
            {"total":4,"jobPostings":[
              {"title":"Software Engineer","externalPath":"/job/Seattle/Software-Engineer_R1","locationsText":"Seattle, WA","postedOn":"Posted Yesterday","bulletFields":["R1"]},
              {"title":"Remote Engineer","externalPath":"/job/Remote/Remote-Engineer_R2","locationsText":"Remote, USA","postedOn":"Posted Today","bulletFields":["R2"]},
              {"title":"Old Engineer","externalPath":"/job/Seattle/Old_R3","locationsText":"Seattle, WA","postedOn":"Posted 30+ Days Ago","bulletFields":["R3"]},
              {"title":"Week Engineer","externalPath":"/job/Seattle/Week_R4","locationsText":"Seattle, WA","postedOn":"Posted 5 Days Ago","bulletFields":["R4"]},
              {"title":"No id","externalPath":"/job/x","locationsText":"Seattle, WA","postedOn":"Posted Today"}
            ]}
            """;
        // A fixed now makes the relative dates reproducible: "Posted Yesterday" becomes 15
        // December.
        var now = new DateTime(2026, 12, 16, 9, 0, 0, DateTimeKind.Utc);
        var workday = new SourceConfig { Name = "Acme", Type = "workday", Host = "acme.wd5.myworkdayjobs.com", Site = "External" };
        // With default settings the remote R2 and the 30+ days old R3 are left out, while R4 at 5
        // days is kept.
        var local = BoardFetchers.ParseWorkday(json, workday, now);
        Assert.Equal(["R1", "R4"], local.Select(p => p.ExternalId));
        // The URL joins Host, Site and externalPath.
        AssertPosting(local[0], "R1", "Software Engineer", "Seattle, WA", "https://acme.wd5.myworkdayjobs.com/External/job/Seattle/Software-Engineer_R1");
        Assert.Equal(new DateTime(2026, 12, 15), local[0].PostedUtc);

        // Turning on remote postings and capping the age at 3 days brings R2 in and drops R4,
        // which is 5 days old.
        workday.IncludeRemote = true;
        workday.MaximumAgeDays = 3;
        Assert.Equal(["R1", "R2"], BoardFetchers.ParseWorkday(json, workday, now).Select(p => p.ExternalId));
    }

    [Fact]
    public void ParseBreezy()
    {
        // b2 has no name and is dropped; the location comes from location.name.
        var posting = Assert.Single(BoardFetchers.ParseBreezy("""
            [{"id":"b1","name":"Support Engineer","url":"https://acme.breezy.hr/p/b1-support-engineer","published_date":"2026-12-05T00:00:00.000Z","location":{"name":"Denver, CO"}},
             {"id":"b2"}]
            """, Acme));
        AssertPosting(posting, "b1", "Support Engineer", "Denver, CO", "https://acme.breezy.hr/p/b1-support-engineer");
    }

    [Fact]
    public void ParseRecruitee()
    {
        // Entry 902 has a null title and is dropped.
        var posting = Assert.Single(BoardFetchers.ParseRecruitee("""
            {"offers":[{"id":901,"title":"DevOps Engineer","location":"Portland, OR","careers_url":"https://acme.recruitee.com/o/devops-engineer",
                        "published_at":"2026-12-06 14:47:40 UTC","description":"<p>Terraform &amp;amp; Azure</p>"},{"id":902,"title":null}]}
            """, Acme));
        AssertPosting(posting, "901", "DevOps Engineer", "Portland, OR", "https://acme.recruitee.com/o/devops-engineer");
        // published_at uses a space-separated form with a UTC suffix, and the description loses
        // one layer of entity encoding.
        Assert.Equal((new DateTime(2026, 12, 6, 14, 47, 40), "<p>Terraform &amp; Azure</p>"), (posting.PostedUtc, posting.Content));
    }

    [Fact]
    public void ParseIcimsReadsJobLinksOnTheBoardHost()
    {
        // Both links to job 1234 yield a single posting whose URL has no query string and whose
        // title flattens the nested span. The link on another host and the search page link give
        // nothing.
        var postings = BoardFetchers.ParseIcims("""
            <a href="https://careers-acme.icims.com/jobs/1234/software-engineer/job?hub=7"><span>Software</span> Engineer</a>
            <a href="https://careers-acme.icims.com/jobs/1234/software-engineer/job">Software Engineer</a>
            <a href="https://careers-other.icims.com/jobs/99/other/job">Other board</a>
            <a href="https://careers-acme.icims.com/jobs/search?pr=1">Next page</a>
            """, Acme);
        // The link page gives no location, so Location is empty; the id is the number after
        // /jobs/.
        AssertPosting(Assert.Single(postings), "1234", "Software Engineer", "", "https://careers-acme.icims.com/jobs/1234/software-engineer/job");
    }

    [Fact]
    public void ParseDirectEmployersReadsRssItems()
    {
        // The second item has a link but no guid; the third has a guid but no title and is
        // dropped.
        var postings = BoardFetchers.ParseDirectEmployers("""
            <?xml version="1.0"?><rss version="2.0"><channel><title>Acme jobs</title>
              <item><title>Network Engineer</title><link>https://acme.jobs/seattle-wa/network-engineer/ABC/job/</link>
                <guid>ABC123</guid><pubDate>Mon, 07 Dec 2026 10:00:00 GMT</pubDate><description>&lt;p&gt;Routing &amp;amp; switching&lt;/p&gt;</description></item>
              <item><title>Linked only</title><link>https://acme.jobs/x/job/</link></item>
              <item><guid>NOTITLE</guid></item>
            </channel></rss>
            """, Acme);
        Assert.Equal(2, postings.Count);
        AssertPosting(postings[0], "ABC123", "Network Engineer", "", "https://acme.jobs/seattle-wa/network-engineer/ABC/job/");
        // pubDate in RFC 1123 form is read as UTC. The description is unescaped by XML and then by
        // one entity layer, which leaves a bare ampersand.
        Assert.Equal((new DateTime(2026, 12, 7, 10, 0, 0), "<p>Routing & switching</p>"), (postings[0].PostedUtc, postings[0].Content));
        // Without a guid, the link becomes the external id.
        Assert.Equal("https://acme.jobs/x/job/", postings[1].ExternalId);
    }
}
