/*
 * The three aggregator parsers on small responses made here: fields mapped, entries without an id
 * or title skipped.
 */
using Xunit;

namespace JobWatcher.Tests;

public sealed class AggregatorFetchersTests
{
    [Fact]
    public void ParseHimalayasMapsJobsAndSkipsEntriesWithoutGuidOrTitle()
    {
        // The last two entries lack a guid and a title respectively, so only the first two should
        // come back; the first also has markup in companyName and an entity-encoded description.
        const string json = """
            {"jobs":[
              {"guid":"https://himalayas.app/companies/acme/jobs/1","title":"Backend Engineer","companyName":"<b>Acme</b>",
               "locationRestrictions":["United States"],"pubDate":1700000000,"description":"&lt;p&gt;C# &amp; SQL&lt;/p&gt;"},
              {"guid":"https://himalayas.app/companies/beta/jobs/2","title":"Go Developer","companyName":"Beta","locationRestrictions":["Canada","Mexico"]},
              {"title":"No guid"},
              {"guid":"https://himalayas.app/companies/gamma/jobs/3"}
            ]}
            """;
        var postings = AggregatorFetchers.ParseHimalayas(json);
        Assert.Equal(2, postings.Count);
        var acme = postings[0];
        // The company name loses its <b> tags and gets the aggregator name appended in
        // parentheses.
        Assert.Equal("Acme (Himalayas)", acme.SourceName);
        // The guid serves as both the external id and, on the next line, the posting URL.
        Assert.Equal("https://himalayas.app/companies/acme/jobs/1", acme.ExternalId);
        Assert.Equal(acme.ExternalId, acme.Url);
        // A single restriction of United States becomes "Remote - US", while several countries are
        // joined with commas inside "Remote (...)", as the second entry shows.
        Assert.Equal("Remote - US", acme.Location);
        // pubDate is read as Unix seconds and compared as a UTC DateTime; the second entry has no
        // pubDate, so its PostedUtc stays null.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime, acme.PostedUtc);
        // One layer of entities is decoded, so the stored content is the HTML itself with a bare
        // ampersand.
        Assert.Equal("<p>C# & SQL</p>", acme.Content);
        Assert.Equal("Remote (Canada, Mexico)", postings[1].Location);
        Assert.Null(postings[1].PostedUtc);
    }

    [Fact]
    public void ParseRemotiveReadsNumericIdsAndSkipsIncompleteEntries()
    {
        // The id is a JSON number and must come out as the string "101"; the entry without an id
        // and the one with an empty title are both dropped.
        const string json = """
            {"jobs":[
              {"id":101,"title":"Senior .NET Developer","company_name":"Remote Co","candidate_required_location":"Worldwide",
               "url":"https://remotive.com/remote-jobs/software-dev/101","publication_date":"2026-12-01T10:00:00","description":"Build APIs"},
              {"title":"No id"},
              {"id":102,"title":""}
            ]}
            """;
        var posting = Assert.Single(AggregatorFetchers.ParseRemotive(json));
        // The candidate location appears lower-cased inside "Remote (...)", and the company gets
        // the aggregator suffix.
        Assert.Equal(("Remote Co (Remotive)", "101", "Remote (worldwide)"), (posting.SourceName, posting.ExternalId, posting.Location));
        Assert.Equal("https://remotive.com/remote-jobs/software-dev/101", posting.Url);
        // publication_date carries no offset, and only its calendar date is pinned here.
        Assert.Equal(new DateTime(2026, 12, 1), posting.PostedUtc!.Value.Date);
    }

    [Fact]
    public void HackerNewsPicksTheNewestHiringThreadAndParsesTopLevelComments()
    {
        // The "Who wants to be hired?" story is the newest by created_at_i but must be ignored; of
        // the two "Who is hiring?" stories the larger timestamp wins, giving 222 rather than 111.
        const string hits = """
            {"hits":[
              {"title":"Ask HN: Who is hiring? (November 2026)","objectID":"111","created_at_i":1761955200},
              {"title":"Ask HN: Who wants to be hired? (December 2026)","objectID":"333","created_at_i":1764633600},
              {"title":"Ask HN: Who is hiring? (December 2026)","objectID":"222","created_at_i":1764547200}
            ]}
            """;
        Assert.Equal("222", AggregatorFetchers.LatestWhoIsHiringStoryId(hits));
        // An empty hit list yields null rather than an exception.
        Assert.Null(AggregatorFetchers.LatestWhoIsHiringStoryId("""{"hits":[]}"""));

        // Only 5001 should survive: 5003 is a nested reply, 5002 has no pipe-separated header, and
        // the last comment has no id.
        const string thread = """
            {"id":222,"children":[
              {"id":5001,"created_at":"2026-12-01T15:00:00Z","text":"Acme | Senior Engineer | Remote (US) | Full-time<p>We build C# services.</p>",
               "children":[{"id":5003,"text":"Nested | reply | Remote"}]},
              {"id":5002,"text":"Just a question without pipes"},
              {"text":"NoId | Engineer | Remote"}
            ]}
            """;
        var posting = Assert.Single(AggregatorFetchers.ParseHackerNewsThread(thread));
        // The company is the first pipe field of the header.
        Assert.Equal("Acme (HN)", posting.SourceName);
        Assert.Equal("5001", posting.ExternalId);
        // The title is the header text before the first <p>, not the whole comment.
        Assert.Equal("Acme | Senior Engineer | Remote (US) | Full-time", posting.Title);
        Assert.Equal("Remote (US)", posting.Location);
        // The link is built from the comment id, since the thread JSON carries no URL for a
        // comment.
        Assert.Equal("https://news.ycombinator.com/item?id=5001", posting.Url);
    }
}
