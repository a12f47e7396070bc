/*
 * Turns three public job feeds (Himalayas search, Remotive, and the newest Hacker News hiring
 * thread fetched through Algolia) into JobPosting rows. Each Fetch method builds the request,
 * downloads text through the shared PoliteHttpClient and hands it to a matching Parse method. The
 * Parse methods take raw JSON, so they work without the network. The parsers skip entries that
 * lack an id or title. They prefix SourceName with a cleaned company name and end it with a
 * per-feed suffix. All of them rely on the small Str, Plain, Company and RemoteLocation helpers at
 * the end.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JobWatcher;

// Adapters for public aggregator feeds. Each returns one row per posted role, linking to the role's own URL.
public static class AggregatorFetchers
{
    /// <summary>
    /// Appended after the cleaned company name in SourceName, so an employer from this feed reads
    /// e.g. "Acme (Himalayas)"; the leading space is part of the constant.
    /// </summary>
    public const string HimalayasSuffix = " (Himalayas)";
    public const string RemotiveSuffix = " (Remotive)";
    public const string HackerNewsSuffix = " (HN)";
    /// <summary>
    /// Decides which pipe-separated fields of a Hacker News first line count as a location: remote,
    /// onsite or on-site, hybrid, US spellings, a comma followed by two letters, or a few city
    /// names. The inline (?i) makes the whole pattern ignore case. The one-second timeout makes a
    /// pathological input throw RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly Regex LocationRegex = new(@"(?i)\bremote\b|on-?site|hybrid|\b(?:usa?\b|united states\b|u\.s\.)|,\s*[A-Z]{2}\b|\b(?:NYC|SF|Bay Area)\b", RegexOptions.Compiled, TimeSpan.FromSeconds(1));

    public static async Task<List<JobPosting>> FetchHimalayasAsync(SourceConfig source, PoliteHttpClient http)
    {
        // A blank Location falls back to US; otherwise the trimmed value is sent as the country
        // parameter.
        string country = string.IsNullOrWhiteSpace(source.Location) ? "US" : source.Location.Trim();
        var results = new List<JobPosting>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One request per query. The seen set is keyed on ExternalId (the job URL) and compares
        // ignoring case, so a role returned by several queries is kept once, in its first
        // occurrence.
        foreach (string query in Queries(source, "software engineer"))
        {
            string json = await http.GetStringAsync($"https://himalayas.app/jobs/api/search?q={Uri.EscapeDataString(query)}&country={Uri.EscapeDataString(country)}&sort=recent");
            foreach (JobPosting posting in ParseHimalayas(json))
                if (seen.Add(posting.ExternalId)) results.Add(posting);
        }
        return results;
    }

    public static List<JobPosting> ParseHimalayas(string json)
    {
        var results = new List<JobPosting>();
        using JsonDocument document = JsonDocument.Parse(json);
        // A response without a jobs array yields an empty list rather than an error, while
        // malformed JSON still throws from JsonDocument.Parse.
        if (!document.RootElement.TryGetProperty("jobs", out JsonElement jobs) || jobs.ValueKind != JsonValueKind.Array) return results;

        foreach (JsonElement job in jobs.EnumerateArray())
        {
            // The guid field serves as both ExternalId and Url, so a job without it, or without a
            // title, is skipped.
            string url = Str(job, "guid");
            string title = Str(job, "title");
            if (url.Length == 0 || title.Length == 0) continue;
            var restrictions = new List<string>();
            // Non-string and empty entries are dropped, so an array holding only such values
            // behaves like no restrictions and becomes Remote (worldwide).
            if (job.TryGetProperty("locationRestrictions", out JsonElement values) && values.ValueKind == JsonValueKind.Array)
                restrictions.AddRange(values.EnumerateArray()
                    .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "")
                    .Where(value => value.Length > 0));
            // pubDate is read as Unix seconds; a missing, non-number or non-integer value leaves
            // PostedUtc null.
            DateTime? posted = job.TryGetProperty("pubDate", out JsonElement epoch) && epoch.ValueKind == JsonValueKind.Number && epoch.TryGetInt64(out long seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
                : null;
            results.Add(new JobPosting
            {
                SourceName = Company(Str(job, "companyName")) + HimalayasSuffix,
                ExternalId = url,
                Title = title,
                Location = RemoteLocation(restrictions),
                Url = url,
                PostedUtc = posted,
                Content = WebUtility.HtmlDecode(Str(job, "description"))
            });
        }
        return results;
    }

    public static async Task<List<JobPosting>> FetchRemotiveAsync(SourceConfig source, PoliteHttpClient http)
    {
        // Query is used here as one category name, not split on semicolons as for Himalayas; a
        // blank Query means software-dev.
        string category = string.IsNullOrWhiteSpace(source.Query) ? "software-dev" : source.Query.Trim();
        return ParseRemotive(await http.GetStringAsync("https://remotive.com/api/remote-jobs?category=" + Uri.EscapeDataString(category)));
    }

    public static List<JobPosting> ParseRemotive(string json)
    {
        var results = new List<JobPosting>();
        using JsonDocument document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("jobs", out JsonElement jobs) || jobs.ValueKind != JsonValueKind.Array) return results;

        foreach (JsonElement job in jobs.EnumerateArray())
        {
            // id is read with ToString, so a numeric id such as 12345 becomes "12345"; an entry
            // without an id or title is skipped.
            string externalId = job.TryGetProperty("id", out JsonElement id) ? id.ToString() : "";
            string title = Str(job, "title");
            if (externalId.Length == 0 || title.Length == 0) continue;
            string requiredLocation = Str(job, "candidate_required_location");
            results.Add(new JobPosting
            {
                SourceName = Company(Str(job, "company_name")) + RemotiveSuffix,
                ExternalId = externalId,
                Title = title,
                Location = RemoteLocation(requiredLocation.Length == 0 ? [] : [requiredLocation]),
                Url = Str(job, "url"),
                PostedUtc = DateTimeOffset.TryParse(Str(job, "publication_date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset posted) ? posted.UtcDateTime : null,
                Content = WebUtility.HtmlDecode(Str(job, "description"))
            });
        }
        return results;
    }

    public static async Task<List<JobPosting>> FetchHackerNewsHiringAsync(PoliteHttpClient http)
    {
        // Step one lists recent stories by the whoishiring account; step two downloads the chosen
        // thread with its comments. When no story matches, an empty list is returned without a
        // second request.
        string? threadId = LatestWhoIsHiringStoryId(await http.GetStringAsync("https://hn.algolia.com/api/v1/search_by_date?tags=story,author_whoishiring&hitsPerPage=6"));
        return threadId is null ? [] : ParseHackerNewsThread(await http.GetStringAsync("https://hn.algolia.com/api/v1/items/" + threadId));
    }

    public static string? LatestWhoIsHiringStoryId(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("hits", out JsonElement hits) || hits.ValueKind != JsonValueKind.Array) return null;
        // Among hits whose title starts with the hiring-thread prefix, the newest by created_at_i
        // wins. A hit without that timestamp sorts as 0, the oldest, and hits without an objectID
        // are passed over.
        return hits.EnumerateArray()
            .Where(hit => Str(hit, "title").StartsWith("Ask HN: Who is hiring?", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(hit => hit.TryGetProperty("created_at_i", out JsonElement value) && value.TryGetInt64(out long seconds) ? seconds : 0)
            .Select(hit => Str(hit, "objectID"))
            .FirstOrDefault(id => id.Length > 0);
    }

    public static List<JobPosting> ParseHackerNewsThread(string json)
    {
        var results = new List<JobPosting>();
        using JsonDocument document = JsonDocument.Parse(json);
        // Only top-level children are read, one posting per comment; replies nested under them are
        // never visited.
        if (!document.RootElement.TryGetProperty("children", out JsonElement comments) || comments.ValueKind != JsonValueKind.Array) return results;

        foreach (JsonElement comment in comments.EnumerateArray())
        {
            string html = WebUtility.HtmlDecode(Str(comment, "text"));
            string externalId = comment.TryGetProperty("id", out JsonElement id) ? id.ToString() : "";
            if (html.Length == 0 || externalId.Length == 0) continue;
            // The first line is the text before the first <p>. If the comment has none, or starts
            // with it at index 0, the whole comment is used.
            int paragraph = html.IndexOf("<p>", StringComparison.OrdinalIgnoreCase);
            string firstLine = Plain(paragraph > 0 ? html[..paragraph] : html);
            // E.g. "Acme | Senior Engineer | Remote (US) | Full-time" gives four fields: Acme
            // becomes the company, and only "Remote (US)" matches the location pattern, so that is
            // the Location. A line without a pipe gives one field and is skipped.
            var fields = firstLine.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (fields.Length < 2) continue;
            results.Add(new JobPosting
            {
                SourceName = Company(fields[0]) + HackerNewsSuffix,
                ExternalId = externalId,
                Title = firstLine.Length > 200 ? firstLine[..200] : firstLine,
                Location = string.Join(" | ", fields.Skip(1).Where(s => LocationRegex.IsMatch(s))),
                Url = "https://news.ycombinator.com/item?id=" + externalId,
                PostedUtc = DateTimeOffset.TryParse(Str(comment, "created_at"), out DateTimeOffset posted) ? posted.UtcDateTime : null,
                Content = html
            });
        }
        return results;
    }

    /// <summary>
    /// An empty list, or any entry mentioning worldwide or anywhere, gives Remote (worldwide). A
    /// list whose every entry is a US spelling gives Remote - US. Anything else is joined, e.g.
    /// [Canada, Mexico] gives Remote (Canada, Mexico).
    /// </summary>
    private static string RemoteLocation(IReadOnlyList<string> restrictions)
        => restrictions.Count == 0 ||
           restrictions.Any(r => r.Contains("worldwide", StringComparison.OrdinalIgnoreCase) || r.Contains("anywhere", StringComparison.OrdinalIgnoreCase))
           ? "Remote (worldwide)"
           : restrictions.All(r => r.Trim() is "United States" or "USA" or "US" or "U.S.")
               ? "Remote - US"
               : "Remote (" + string.Join(", ", restrictions) + ")";

    /// <summary>
    /// Query may hold several searches separated by semicolons. E.g. "dotnet; Go;DOTNET" yields
    /// dotnet and Go, because blanks are dropped and repeats compare ignoring case.
    /// </summary>
    private static IEnumerable<string> Queries(SourceConfig source, string fallback)
        => (string.IsNullOrWhiteSpace(source.Query) ? fallback : source.Query).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Strips markup and falls back to Unknown company when nothing is left. Longer names are cut
    /// to 60 characters, and a trailing space left by the cut is trimmed.
    /// </summary>
    internal static string Company(string name) { string value = Plain(name); return value.Length == 0 ? "Unknown company" : value.Length <= 60 ? value : value[..60].TrimEnd(); }
    /// <summary>
    /// Decodes entities, replaces each tag with a space and collapses whitespace runs, so
    /// "&lt;b&gt;Acme&lt;/b&gt;&amp;amp;Co" becomes "Acme &amp;Co".
    /// </summary>
    internal static string Plain(string html) => Regex.Replace(Regex.Replace(WebUtility.HtmlDecode(html), "<[^>]+>", " "), @"\s+", " ").Trim();
    /// <summary>
    /// Returns an empty string when the property is missing or is not a JSON string, which is why
    /// ids and timestamps are read separately.
    /// </summary>
    internal static string Str(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
