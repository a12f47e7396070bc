/*
 * Reads the public Y Combinator remote software-engineer listing. The page embeds its job list as
 * JSON in its data-page attribute, and Parse turns each job there into a JobPosting: id, title,
 * company (cleaned as AggregatorFetchers does, with the " (YC)" suffix), location, absolute job URL
 * and posted time. FetchAsync then runs the lead funnel that WatcherRun expects from this source:
 * every posting gets its preliminary score, a posting below the shortlist bar of 42 stays
 * Discovered and counts as rejected, and a shortlisted posting whose id is not yet detailed gets its
 * job page fetched, at most MaximumDetailRequests pages per fetch. A page with a rich description
 * makes the posting Enriched. The funnel counts go back in the context.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JobWatcher;

public static partial class YcJobsFetcher
{
    public const string ListingUrl = "https://www.ycombinator.com/jobs/role/software-engineer/remote";

    /// <summary>
    /// Appended after the cleaned company name in SourceName; WatcherRun and EmployerHarvester
    /// recognise YC rows by it.
    /// </summary>
    public const string YcSuffix = " (YC)";

    public static async Task<List<JobPosting>> FetchAsync(PoliteHttpClient http, SearchProfileConfig profile, SourceFetchContext context)
    {
        List<JobPosting> postings = Parse(await http.GetStringAsync(ListingUrl));
        int detailRequests = 0;
        foreach (JobPosting posting in postings)
        {
            posting.PreliminaryScore = LeadQualification.Score(posting, profile);
            if (posting.PreliminaryScore < 42)
            {
                context.Rejected++;
                continue;
            }
            posting.LeadStage = JobLeadStage.Shortlisted;
            context.Shortlisted++;
            // Rows already stored with a detailed description are not fetched again, and the budget
            // bounds how many job pages one poll may request.
            if (context.DetailedExternalIds.Contains(posting.ExternalId) || detailRequests >= context.MaximumDetailRequests) continue;
            detailRequests++;
            posting.EnrichmentAttempted = true;
            try
            {
                posting.Content = JobText.ToReadableText(JobDescription(await http.GetStringAsync(posting.Url)));
            }
            catch (HttpRequestException)
            {
                // A missing job page leaves the posting shortlisted without a description.
                continue;
            }
            if (LeadQualification.HasRichContent(posting))
            {
                posting.EnrichmentSucceeded = true;
                posting.LeadStage = JobLeadStage.Enriched;
                context.Enriched++;
            }
        }
        context.Discovered = postings.Count;
        context.PipelineAware = true;
        return postings;
    }

    public static List<JobPosting> Parse(string html)
    {
        var results = new List<JobPosting>();
        using JsonDocument? page = PageData(html);
        // A page without the embedded data or without a jobPostings array yields an empty list.
        if (page is null || !page.RootElement.TryGetProperty("props", out JsonElement props) ||
            !props.TryGetProperty("jobPostings", out JsonElement jobs) || jobs.ValueKind != JsonValueKind.Array) return results;

        foreach (JsonElement job in jobs.EnumerateArray())
        {
            // id is read with ToString, so a numeric id such as 71001 becomes "71001".
            string externalId = job.TryGetProperty("id", out JsonElement id) ? id.ToString() : "";
            string title = AggregatorFetchers.Str(job, "title");
            if (externalId.Length == 0 || title.Length == 0) continue;
            results.Add(new JobPosting
            {
                SourceName = AggregatorFetchers.Company(AggregatorFetchers.Str(job, "companyName")) + YcSuffix,
                ExternalId = externalId,
                Title = title,
                Location = AggregatorFetchers.Str(job, "location"),
                // The listing gives site-relative job paths such as /companies/acme/jobs/71001-engineer.
                Url = new Uri(new Uri(ListingUrl), AggregatorFetchers.Str(job, "url")).ToString(),
                PostedUtc = DateTimeOffset.TryParse(AggregatorFetchers.Str(job, "createdAt"), out DateTimeOffset posted) ? posted.UtcDateTime : null
            });
        }
        return results;
    }

    /// <summary>
    /// A job page embeds its posting in the same data-page attribute; its description is used, and
    /// a page without one is read whole.
    /// </summary>
    private static string JobDescription(string html)
    {
        using JsonDocument? page = PageData(html);
        return page is not null && page.RootElement.TryGetProperty("props", out JsonElement props) &&
            props.TryGetProperty("jobPosting", out JsonElement job) && AggregatorFetchers.Str(job, "description") is { Length: > 0 } description
            ? description
            : html;
    }

    private static JsonDocument? PageData(string html)
    {
        Match match = DataPageRegex().Match(html);
        return match.Success ? JsonDocument.Parse(WebUtility.HtmlDecode(match.Groups["json"].Value)) : null;
    }

    [GeneratedRegex("data-page=\"(?<json>[^\"]*)\"")]
    private static partial Regex DataPageRegex();
}
