/*
 * Turns the public job-board APIs of applicant-tracking systems into JobPosting rows, one adapter
 * per board type that EmployerDiscoveryService.SupportedAtsTypes lists, plus workable. Each Fetch
 * method builds the request from the SourceConfig (board token, or host and site for host-based
 * boards), downloads through the shared PoliteHttpClient and hands the raw response to a matching
 * Parse method, so the parsers work without the network. Every posting carries the source's name,
 * the provider's job id, title, location, the public job page and, when the board gives them, the
 * posted time and the description with its HTML entities decoded. Entries without an id or a title
 * are skipped. JSON fields and link text are read with AggregatorFetchers.Str and Plain and the Id
 * and Date helpers at the end.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JobWatcher;

// Adapters for applicant-tracking boards. Each returns one row per open role, linking to the role's own page.
public static partial class BoardFetchers
{
    public static async Task<List<JobPosting>> FetchGreenhouseAsync(SourceConfig source, PoliteHttpClient http)
        => ParseGreenhouse(await http.GetStringAsync($"https://boards-api.greenhouse.io/v1/boards/{Uri.EscapeDataString(source.Token)}/jobs?content=true"), source);

    public static List<JobPosting> ParseGreenhouse(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // content arrives entity-encoded ("&lt;p&gt;"), so decoding once gives the HTML.
        return Jobs(document.RootElement, "jobs").Select(job => Posting(source, Id(job, "id"), Str(job, "title"),
            Str(Child(job, "location"), "name"), Str(job, "absolute_url"), Date(Str(job, "updated_at")), Str(job, "content"))).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchLeverAsync(SourceConfig source, PoliteHttpClient http)
        => ParseLever(await http.GetStringAsync($"https://api.lever.co/v0/postings/{Uri.EscapeDataString(source.Token)}?mode=json"), source);

    public static List<JobPosting> ParseLever(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array) return [];
        // createdAt is Unix milliseconds; the plain description is preferred over the HTML one.
        return document.RootElement.EnumerateArray().Select(job => Posting(source, Id(job, "id"), Str(job, "text"),
            Str(Child(job, "categories"), "location"), Str(job, "hostedUrl"),
            job.TryGetProperty("createdAt", out JsonElement created) && created.TryGetInt64(out long ms) ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime : null,
            FirstNonEmpty(Str(job, "descriptionPlain"), Str(job, "description")))).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchAshbyAsync(SourceConfig source, PoliteHttpClient http)
        => ParseAshby(await http.GetStringAsync($"https://api.ashbyhq.com/posting-api/job-board/{Uri.EscapeDataString(source.Token)}"), source);

    public static List<JobPosting> ParseAshby(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return Jobs(document.RootElement, "jobs").Select(job => Posting(source, Id(job, "id"), Str(job, "title"),
            Str(job, "location"), Str(job, "jobUrl"), Date(Str(job, "publishedAt")),
            FirstNonEmpty(Str(job, "descriptionHtml"), Str(job, "descriptionPlain")))).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchWorkableAsync(SourceConfig source, PoliteHttpClient http)
        => ParseWorkable(await http.GetStringAsync($"https://apply.workable.com/api/v1/widget/accounts/{Uri.EscapeDataString(source.Token)}"), source);

    public static List<JobPosting> ParseWorkable(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // The widget lists no description; the location is the non-blank parts of city, state and country.
        return Jobs(document.RootElement, "jobs").Select(job => Posting(source, Id(job, "shortcode"), Str(job, "title"),
            JoinParts(Str(job, "city"), Str(job, "state"), Str(job, "country")), Str(job, "url"), Date(Str(job, "published_on")), "")).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchSmartRecruitersAsync(SourceConfig source, PoliteHttpClient http)
        => ParseSmartRecruiters(await http.GetStringAsync($"https://api.smartrecruiters.com/v1/companies/{Uri.EscapeDataString(source.Token)}/postings"), source);

    public static List<JobPosting> ParseSmartRecruiters(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return Jobs(document.RootElement, "content").Select(job =>
        {
            JsonElement location = Child(job, "location");
            string place = JoinParts(Str(location, "city"), Str(location, "region"), Str(location, "country"));
            // A remote posting reads "Remote - Austin, TX, us", or just "Remote" without a place.
            if (location.ValueKind == JsonValueKind.Object && location.TryGetProperty("remote", out JsonElement remote) && remote.ValueKind == JsonValueKind.True)
                place = place.Length == 0 ? "Remote" : "Remote - " + place;
            string id = Id(job, "id");
            return Posting(source, id, Str(job, "name"), place, $"https://jobs.smartrecruiters.com/{source.Token}/{id}", Date(Str(job, "releasedDate")), "");
        }).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchWorkdayAsync(SourceConfig source, PoliteHttpClient http)
    {
        // The tenant is the token, else the first label of the full *.myworkdayjobs.com host.
        string tenant = source.Token.Length > 0 ? source.Token : source.Host.Split('.')[0];
        string json = await http.PostSourceJsonAsync($"https://{source.Host}/wday/cxs/{tenant}/{source.Site}/jobs",
            """{"appliedFacets":{},"limit":20,"offset":0,"searchText":""}""");
        return ParseWorkday(json, source, DateTime.UtcNow);
    }

    /// <summary>
    /// Remote postings are kept only with SourceConfig.IncludeRemote, and a posting older than
    /// MaximumAgeDays by its postedOn text is dropped ("Posted 30+ Days Ago" counts as 30 days).
    /// A postedOn that reads no age keeps the posting without a date.
    /// </summary>
    public static List<JobPosting> ParseWorkday(string json, SourceConfig source, DateTime nowUtc)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        var results = new List<JobPosting>();
        foreach (JsonElement job in Jobs(document.RootElement, "jobPostings"))
        {
            string location = Str(job, "locationsText");
            if (!source.IncludeRemote && location.Contains("remote", StringComparison.OrdinalIgnoreCase)) continue;
            int? age = WorkdayAgeDays(Str(job, "postedOn"));
            if (age is int days && source.MaximumAgeDays > 0 && days > source.MaximumAgeDays) continue;
            // bulletFields[0] carries the requisition id.
            string id = job.TryGetProperty("bulletFields", out JsonElement bullets) && bullets.ValueKind == JsonValueKind.Array && bullets.GetArrayLength() > 0
                ? bullets[0].ToString() : "";
            if (Posting(source, id, Str(job, "title"), location, $"https://{source.Host}/{source.Site}{Str(job, "externalPath")}",
                    age is int ago ? nowUtc.Date.AddDays(-ago) : null, "") is { } posting)
                results.Add(posting);
        }
        return results;
    }

    public static async Task<List<JobPosting>> FetchBreezyAsync(SourceConfig source, PoliteHttpClient http)
        => ParseBreezy(await http.GetStringAsync($"https://{source.Token}.breezy.hr/json"), source);

    public static List<JobPosting> ParseBreezy(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array) return [];
        return document.RootElement.EnumerateArray().Select(job => Posting(source, Id(job, "id"), Str(job, "name"),
            Str(Child(job, "location"), "name"), Str(job, "url"), Date(Str(job, "published_date")), "")).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchRecruiteeAsync(SourceConfig source, PoliteHttpClient http)
        => ParseRecruitee(await http.GetStringAsync($"https://{source.Token}.recruitee.com/api/offers/"), source);

    public static List<JobPosting> ParseRecruitee(string json, SourceConfig source)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return Jobs(document.RootElement, "offers").Select(job => Posting(source, Id(job, "id"), Str(job, "title"),
            Str(job, "location"), Str(job, "careers_url"), Date(Str(job, "published_at")), Str(job, "description"))).OfType<JobPosting>().ToList();
    }

    public static async Task<List<JobPosting>> FetchIcimsAsync(SourceConfig source, PoliteHttpClient http)
        => ParseIcims(await http.GetStringAsync($"https://{source.Host}/jobs/search?ss=1&in_iframe=1"), source);

    /// <summary>
    /// Each link to https://{Host}/jobs/{id}/{slug}/job is one posting, titled by its link text; a
    /// job linked twice is kept once.
    /// </summary>
    public static List<JobPosting> ParseIcims(string html, SourceConfig source)
    {
        var results = new List<JobPosting>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in IcimsJobLinkRegex().Matches(html))
        {
            if (!match.Groups["host"].Value.Equals(source.Host, StringComparison.OrdinalIgnoreCase) || !seen.Add(match.Groups["id"].Value)) continue;
            if (Posting(source, match.Groups["id"].Value, AggregatorFetchers.Plain(match.Groups["label"].Value), "", WebUtility.HtmlDecode(match.Groups["url"].Value), null, "") is { } posting)
                results.Add(posting);
        }
        return results;
    }

    public static async Task<List<JobPosting>> FetchDirectEmployersAsync(SourceConfig source, PoliteHttpClient http)
        => ParseDirectEmployers(await http.GetStringAsync($"https://{source.Host}/feed/rss"), source);

    /// <summary>RSS 2.0 items; the guid is the id, else the link.</summary>
    public static List<JobPosting> ParseDirectEmployers(string rss, SourceConfig source)
    {
        XDocument document = XDocument.Parse(rss);
        return document.Descendants("item").Select(item =>
        {
            string link = ((string?)item.Element("link") ?? "").Trim();
            return Posting(source, FirstNonEmpty(((string?)item.Element("guid") ?? "").Trim(), link), ((string?)item.Element("title") ?? "").Trim(),
                "", link, Date((string?)item.Element("pubDate") ?? ""), (string?)item.Element("description") ?? "");
        }).OfType<JobPosting>().ToList();
    }

    /// <summary>Null, which the callers drop, when the id or the title is missing.</summary>
    private static JobPosting? Posting(SourceConfig source, string id, string title, string location, string url, DateTime? posted, string content)
        => id.Length == 0 || title.Length == 0 ? null : new JobPosting
        {
            SourceName = source.Name,
            ExternalId = id,
            Title = title,
            Location = location,
            Url = url,
            PostedUtc = posted,
            Content = WebUtility.HtmlDecode(content)
        };

    /// <summary>"Posted Today" is 0 days, "Posted Yesterday" 1, "Posted 3 Days Ago" 3 and "Posted 30+ Days Ago" 30.</summary>
    private static int? WorkdayAgeDays(string postedOn)
    {
        if (postedOn.Contains("today", StringComparison.OrdinalIgnoreCase)) return 0;
        if (postedOn.Contains("yesterday", StringComparison.OrdinalIgnoreCase)) return 1;
        Match days = Regex.Match(postedOn, @"(\d+)\+?\s+days?", RegexOptions.IgnoreCase);
        return days.Success ? int.Parse(days.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    private static IEnumerable<JsonElement> Jobs(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement jobs) && jobs.ValueKind == JsonValueKind.Array ? jobs.EnumerateArray() : [];

    private static JsonElement Child(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement child) ? child : default;

    /// <summary>Ids may be numbers or strings; either is read as its text.</summary>
    private static string Id(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement id) && id.ValueKind is JsonValueKind.String or JsonValueKind.Number ? id.ToString() : "";

    private static string Str(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object ? AggregatorFetchers.Str(element, name) : "";

    /// <summary>ISO, RFC 1123 and "2026-12-01 10:00:00 UTC" dates; a value without an offset is read as UTC.</summary>
    private static DateTime? Date(string value)
        => DateTimeOffset.TryParse(Regex.Replace(value, @"\s+UTC$", ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date) ? date.UtcDateTime : null;

    private static string FirstNonEmpty(string first, string second) => first.Length > 0 ? first : second;

    private static string JoinParts(params string[] parts) => string.Join(", ", parts.Where(part => part.Length > 0));

    [GeneratedRegex("<a[^>]+href=\"(?<url>https?://(?<host>[^/\"]+)/jobs/(?<id>\\d+)/[^/\"?#]+/job)[^\"]*\"[^>]*>(?<label>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex IcimsJobLinkRegex();
}
