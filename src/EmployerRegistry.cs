/*
 * Turns raw directory HTML into DiscoveredEmployer records, ranks each record against a
 * SearchProfileConfig, and inspects employer pages for a careers link, an external website and a
 * hosted applicant-tracking provider. Each Parse method matches one page layout with a
 * source-generated regex and cleans captured markup with CleanHtml. It then keeps only the first
 * record per NormalizeName key. Score runs separately on any parsed record. The two link finders
 * share LinkRegex, weight every candidate link and return the highest. DetectAtsDescriptor tries
 * three URL patterns in a fixed order. Everything is static and keeps no state between calls.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace JobWatcher;

public static partial class EmployerRegistry
{
    /// <summary>
    /// Decodes entities, lowercases, then deletes every run of characters outside a-z and 0-9, so
    /// "Acme &amp;amp; Co." becomes "acmeco". Non-ASCII letters are deleted as well, so a name made
    /// only of them yields an empty key, which the parsers discard.
    /// </summary>
    public static string NormalizeName(string value) => Regex.Replace(WebUtility.HtmlDecode(value).ToLowerInvariant(), "[^a-z0-9]+", "").Trim();

    /// <summary>
    /// Starts from the record's BaseScore, adds capped bonuses and one penalty, then clamps the
    /// total to 0..100. For example, BaseScore 40 with 3 employer terms (+18), 2 role terms (+8)
    /// and a location (+5) gives 71, which is tier B. Adding any negative term gives 16, which is
    /// tier C with the low-fit reason.
    /// </summary>
    public static (int Score, string Tier, string Reason) Score(DiscoveredEmployer employer, SearchProfileConfig? profile = null)
    {
        profile ??= new SearchProfileConfig();
        var text = $"{employer.Name} {employer.Evidence} {employer.Tags}".ToLowerInvariant();
        var score = employer.BaseScore;
        // Counts how many distinct terms appear, not how often they occur. Empty terms are skipped
        // because Contains with an empty string is always true.
        var employerMatches = profile.EmployerPositiveTerms.Count(term => term.Length > 0 && text.Contains(term, StringComparison.OrdinalIgnoreCase));
        // Each employer term is worth 6 points, capped at 30, so a sixth matching term adds
        // nothing.
        score += Math.Min(30, employerMatches * 6);
        // Role and preferred terms are counted together, so a term listed in both counts twice
        // before the 20-point cap is applied.
        var roleMatches = profile.TargetRoles.Concat(profile.PreferredTerms).Count(term => term.Length > 0 && text.Contains(term, StringComparison.OrdinalIgnoreCase));
        score += Math.Min(20, roleMatches * 4);
        if (profile.PreferredLocations.Any(term => term.Length > 0 && text.Contains(term, StringComparison.OrdinalIgnoreCase))) score += 5;
        // A single negative term outweighs the full 30 + 20 + 5 bonus, so a negatively matched
        // employer needs a high BaseScore to stay above 35.
        if (profile.EmployerNegativeTerms.Any(term => term.Length > 0 && text.Contains(term, StringComparison.OrdinalIgnoreCase))) score -= 55;
        score = Math.Clamp(score, 0, 100);
        // Tier cut-offs: 75 and above is A, 50 to 74 is B, and anything lower is C.
        var tier = score >= 75 ? "A" : score >= 50 ? "B" : "C";
        var reason = employerMatches > 0
            ? $"Employer evidence contains {employerMatches} configured relevance signal(s)."
            : "Plausible employer; fit with the configured search profile still needs confirmation.";
        // Overrides the match-based reason whenever the clamped score is below 35, even if
        // employer terms matched.
        if (score < 35) reason = "Available evidence is unlikely to fit the configured search profile.";
        return (score, tier, reason);
    }

    /// <summary>
    /// Configured tags take priority; the fallback is used only when Tags is null, empty or
    /// whitespace.
    /// </summary>
    private static string DirectoryTags(EmployerDirectoryConfig source, string fallback) => string.IsNullOrWhiteSpace(source.Tags) ? fallback : source.Tags;

    /// <summary>
    /// Each name anchor starts a listing, and the HTML from that anchor up to the next name anchor,
    /// at most 6000 characters, is read as its evidence and website window.
    /// </summary>
    public static IReadOnlyList<DiscoveredEmployer> ParseGrowthZoneDirectory(string html, EmployerDirectoryConfig source)
    {
        // Names of one character or less are dropped before windows are computed, so their anchors
        // do not cut short the previous listing's window.
        var matches = GrowthZoneNameRegex()
            .Matches(html)
            .Select(match => (Match: match, Name: CleanHtml(match.Groups["name"].Value)))
            .Where(item => item.Name.Length > 1)
            .ToList();
        var result = new List<DiscoveredEmployer>();
        for (var index = 0; index < matches.Count; index++)
        {
            var match = matches[index].Match;
            // For the last name, the end is the page end or 6000 characters, whichever comes
            // first. For example, names at offsets 1000 and 2500 give a window of 1000..2500. A
            // name at 10000 in a 12000-character page gives 10000..12000.
            var next = index + 1 < matches.Count ? matches[index + 1].Match.Index : Math.Min(html.Length, match.Index + 6000);
            var window = html[match.Index..Math.Min(next, match.Index + 6000)];
            var website = "";
            // The first absolute http(s) link in the window is taken as the website, and URLs
            // containing either excluded word are skipped. If no link matches, website stays
            // empty.
            var websiteMatch = ExternalWebsiteRegex().Match(window);
            if (websiteMatch.Success) website = WebUtility.HtmlDecode(websiteMatch.Groups["url"].Value).Trim();
            var evidence = CleanHtml(window);
            // Evidence is cut to 900 characters after tags are stripped and whitespace is
            // collapsed.
            if (evidence.Length > 900) evidence = evidence[..900];
            // Without configured tags, sources whose name contains "Engineering" get
            // "engineering"; all other sources get "technology".
            result.Add(new DiscoveredEmployer(matches[index].Name, website, source.Name, evidence, source.BaseScore, DirectoryTags(source, source.Name.Contains("Engineering", StringComparison.OrdinalIgnoreCase) ? "engineering" : "technology")));
        }
        // Keeps the first listing for each normalized name in page order and drops names whose key
        // normalizes to empty.
        return result.GroupBy(employer => NormalizeName(employer.Name)).Where(group => group.Key.Length > 0).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Each card is an empty anchor to a relative /companies/&lt;slug&gt;/ path, followed by the
    /// first h3 (the name) and the paragraph right after it (the evidence).
    /// </summary>
    public static IReadOnlyList<DiscoveredEmployer> ParseBuildingVenturesDirectory(string html, EmployerDirectoryConfig source)
    {
        var discovered = new List<DiscoveredEmployer>();
        foreach (Match match in BuildingVenturesCardRegex().Matches(html))
        {
            var name = CleanHtml(match.Groups["name"].Value);
            if (name.Length < 2) continue;
            // The relative card link is resolved against source.Url, so the stored website is the
            // directory's own profile page. source.Url must be absolute, or the Uri constructor
            // throws.
            var website = new Uri(new Uri(source.Url), WebUtility.HtmlDecode(match.Groups["url"].Value)).ToString();
            var evidence = CleanHtml(match.Groups["evidence"].Value);
            discovered.Add(new DiscoveredEmployer(name, website, source.Name, evidence, source.BaseScore, DirectoryTags(source, "technology software")));
        }
        return discovered.GroupBy(employer => NormalizeName(employer.Name)).Where(group => group.Key.Length > 0).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Reads anchors that carry both an href and an aria-label; the aria-label is used as the
    /// employer name.
    /// </summary>
    public static IReadOnlyList<DiscoveredEmployer> ParseLabeledPortfolioDirectory(string html, EmployerDirectoryConfig source)
    {
        // Only markup before the first ">EXITS<" marker is scanned, so listings after it are
        // ignored. If the marker is absent, or sits at offset 0, the whole page is used.
        var directoryExits = html.IndexOf(">EXITS<", StringComparison.OrdinalIgnoreCase);
        var scope = directoryExits > 0 ? html[..directoryExits] : html;
        var discovered = new List<DiscoveredEmployer>();
        foreach (Match match in AnchorTagRegex().Matches(scope))
        {
            var attributes = match.Groups["attributes"].Value;
            var hrefMatch = HrefAttributeRegex().Match(attributes);
            var ariaMatch = AriaLabelAttributeRegex().Match(attributes);
            if (!hrefMatch.Success || !ariaMatch.Success) continue;
            var name = CleanHtml(ariaMatch.Groups["value"].Value);
            var url = WebUtility.HtmlDecode(hrefMatch.Groups["value"].Value).Trim();
            // Skips short names, relative or non-http(s) links, and links back to the directory
            // host or to the excluded social and hosting hosts. source.Url must be absolute here
            // too.
            if (name.Length < 2 || !Uri.TryCreate(url, UriKind.Absolute, out var website) || website.Scheme is not ("http" or "https") || IsDirectoryOrSocialHost(website.Host, new Uri(source.Url).Host)) continue;
            // Evidence is a fixed sentence because these anchors carry no description text.
            discovered.Add(new DiscoveredEmployer(name, website.ToString(), source.Name, $"Active portfolio company listed by {source.Name}.", source.BaseScore, DirectoryTags(source, "technology software")));
        }
        return discovered.GroupBy(employer => NormalizeName(employer.Name)).Where(group => group.Key.Length > 0).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Projects the full descriptor to its type and token, returning null when no provider URL is
    /// found.
    /// </summary>
    public static (string Type, string Token)? DetectAts(string html)
    {
        var descriptor = DetectAtsDescriptor(html);
        return descriptor is null ? null : (descriptor.Type, descriptor.Token);
    }

    /// <summary>
    /// Tries the subdomain-hosted pattern first, then the jazzhr/successfactors pattern, then the
    /// path-token providers. The first pattern that matches anywhere on the page wins, even if a
    /// later pattern's URL appears earlier in the page.
    /// </summary>
    public static AtsDescriptor? DetectAtsDescriptor(string html)
    {
        // Entities are decoded first so that encoded characters such as &amp; inside URLs are
        // matched as plain text.
        var text = WebUtility.HtmlDecode(html);
        var hostedMatch = HostedAtsUrlRegex().Match(text);
        if (hostedMatch.Success)
        {
            var host = hostedMatch.Groups["host"].Value.ToLowerInvariant();
            // For these providers, the token is the company subdomain, which also forms the start
            // of the host.
            var token = hostedMatch.Groups["token"].Value;
            var type = host.EndsWith(".breezy.hr", StringComparison.OrdinalIgnoreCase) ? "breezy"
                : host.EndsWith(".recruitee.com", StringComparison.OrdinalIgnoreCase) ? "recruitee"
                : host.EndsWith(".teamtailor.com", StringComparison.OrdinalIgnoreCase) ? "teamtailor"
                : "pinpoint";
            return new AtsDescriptor(type, token, host, "", hostedMatch.Value);
        }
        var unsupportedHostedMatch = UnsupportedHostedAtsUrlRegex().Match(text);
        if (unsupportedHostedMatch.Success)
        {
            var host = unsupportedHostedMatch.Groups["host"].Value.ToLowerInvariant();
            var type = host.Contains("applytojob.com", StringComparison.OrdinalIgnoreCase) || host.Contains("jazz.co", StringComparison.OrdinalIgnoreCase) ? "jazzhr" : "successfactors";
            var token = unsupportedHostedMatch.Groups["token"].Value.Trim('/');
            // When the URL ends right after the host's slash, the captured token is empty, so the
            // first dot-separated label of the host is used as the token instead.
            if (token.Length == 0) token = host.Split('.')[0];
            return new AtsDescriptor(type, token, host, "", unsupportedHostedMatch.Value);
        }
        var match = AtsUrlRegex().Match(text);
        if (!match.Success) return null;
        var providerHost = match.Groups["host"].Value.ToLowerInvariant();
        var providerToken = match.Groups["token"].Value.Trim('/');
        var providerType = providerHost.Contains("greenhouse", StringComparison.OrdinalIgnoreCase) ? "greenhouse"
            : providerHost.Contains("lever", StringComparison.OrdinalIgnoreCase) ? "lever"
            : providerHost.Contains("ashby", StringComparison.OrdinalIgnoreCase) ? "ashby"
            : providerHost.Contains("smartrecruiters", StringComparison.OrdinalIgnoreCase) ? "smartrecruiters"
            : providerHost.Contains("myworkdayjobs", StringComparison.OrdinalIgnoreCase) ? "workday"
            : providerHost.Contains("icims", StringComparison.OrdinalIgnoreCase) ? "icims"
            : providerHost.Contains("phenom", StringComparison.OrdinalIgnoreCase) ? "phenom"
            : providerHost.Contains("taleo", StringComparison.OrdinalIgnoreCase) ? "taleo"
            : "jobvite";
        // Only workday URLs are parsed further; other providers keep the regex token and an empty
        // site.
        if (providerType != "workday") return new AtsDescriptor(providerType, providerToken, providerHost, "", match.Value);
        // If the matched text does not parse as an absolute URI, the result falls back to the raw
        // regex token with an empty site.
        if (!Uri.TryCreate(match.Value, UriKind.Absolute, out var workdayUrl)) return new AtsDescriptor(providerType, providerToken, providerHost, "", match.Value);
        var pathParts = workdayUrl.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Skips a leading locale segment shaped like "en-US" (five characters with a hyphen at
        // index 2). So "/en-US/External/job/x" gives the site "External", and "/External/job/x"
        // gives the same site.
        var siteOffset = pathParts.Length > 0 && pathParts[0].Length == 5 && pathParts[0][2] == '-' ? 1 : 0;
        var site = siteOffset < pathParts.Length ? pathParts[siteOffset] : "";
        // The tenant comes from the first host label and replaces the regex token, which for
        // workday would be the locale or site segment.
        var tenant = workdayUrl.Host.Split('.')[0];
        return new AtsDescriptor("workday", tenant, workdayUrl.Host, site, workdayUrl.ToString());
    }

    /// <summary>
    /// Considers only links whose label mentions career or job, or whose URL mentions career or
    /// /jobs. Candidates are weighted, and the highest one is returned; on a tie, the earlier link
    /// wins because OrderByDescending is stable. Returns null when nothing qualifies.
    /// </summary>
    public static string? FindCareersUrl(string html, string baseUrl)
    {
        var candidates = new List<(int Score, string Url)>();
        foreach (Match match in LinkRegex().Matches(html))
        {
            var label = CleanHtml(match.Groups["label"].Value);
            var rawUrl = WebUtility.HtmlDecode(match.Groups["url"].Value);
            if (!label.Contains("career", StringComparison.OrdinalIgnoreCase) &&
                !label.Contains("job", StringComparison.OrdinalIgnoreCase) &&
                !rawUrl.Contains("career", StringComparison.OrdinalIgnoreCase) &&
                !rawUrl.Contains("/jobs", StringComparison.OrdinalIgnoreCase)) continue;
            // Relative links are resolved against baseUrl. Unlike FindExternalOrganizationUrl, a
            // non-absolute baseUrl makes the Uri constructor throw here instead of returning null.
            if (!Uri.TryCreate(new Uri(baseUrl), rawUrl, out var uri) || uri.Scheme is not ("http" or "https")) continue;
            var score = 0;
            // A label of exactly "Careers" also contains "career", so it gets 100 + 60. With an
            // href of "/careers" that adds 50, for 210 in total. A "Jobs" label linking to "/jobs"
            // scores 35 + 25 = 60.
            if (label.Equals("careers", StringComparison.OrdinalIgnoreCase)) score += 100;
            if (label.Contains("career", StringComparison.OrdinalIgnoreCase)) score += 60;
            if (rawUrl.Contains("/careers", StringComparison.OrdinalIgnoreCase)) score += 50;
            if (label.Contains("jobs", StringComparison.OrdinalIgnoreCase)) score += 35;
            if (rawUrl.Contains("/jobs", StringComparison.OrdinalIgnoreCase)) score += 25;
            // A URL containing "blog/careers" nets 50 - 50 = 0 from its URL alone, and an
            // integration link falls below an unlabelled plain match.
            if (rawUrl.Contains("integration", StringComparison.OrdinalIgnoreCase)) score -= 100;
            if (rawUrl.Contains("blog", StringComparison.OrdinalIgnoreCase)) score -= 50;
            candidates.Add((score, uri.ToString()));
        }
        return candidates.OrderByDescending(candidate => candidate.Score).Select(candidate => candidate.Url).FirstOrDefault();
    }

    public static string? FindExternalOrganizationUrl(string html, string baseUrl)
    {
        // Returns null instead of throwing when baseUrl is not an absolute URI.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)) return null;
        var candidates = new List<(int Score, string Url)>();
        foreach (Match match in LinkRegex().Matches(html))
        {
            var label = CleanHtml(match.Groups["label"].Value);
            var rawUrl = WebUtility.HtmlDecode(match.Groups["url"].Value);
            // Every link counts as a candidate unless it points back to the directory host or to
            // an excluded social or hosting host.
            if (!Uri.TryCreate(baseUri, rawUrl, out var uri) || uri.Scheme is not ("http" or "https") || IsDirectoryOrSocialHost(uri.Host, baseUri.Host)) continue;
            var score = 0;
            if (label.Contains("website", StringComparison.OrdinalIgnoreCase)) score += 100;
            if (label.Contains("visit", StringComparison.OrdinalIgnoreCase)) score += 60;
            // Rewards links whose visible text shows their own host name, such as a bare domain
            // used as the label.
            if (label.Contains(uri.Host, StringComparison.OrdinalIgnoreCase)) score += 50;
            // Root-path links score higher, and paths containing "job" score lower, so a homepage
            // beats a jobs page on the same host.
            if (uri.AbsolutePath is "/" or "") score += 25;
            if (uri.AbsolutePath.Contains("job", StringComparison.OrdinalIgnoreCase)) score -= 20;
            candidates.Add((score, uri.ToString()));
        }
        // Highest score wins, and ties keep page order; returns null when every link was filtered
        // out.
        return candidates.OrderByDescending(candidate => candidate.Score).Select(candidate => candidate.Url).FirstOrDefault();
    }

    /// <summary>
    /// Rejects the directory's own host and its subdomains, plus a fixed set of social and hosting
    /// hosts matched by substring. x.com is matched only exactly or as a subdomain suffix, because
    /// a substring test would also catch any host that merely ends in those letters.
    /// </summary>
    private static bool IsDirectoryOrSocialHost(string candidateHost, string directoryHost)
    {
        var candidate = candidateHost.ToLowerInvariant();
        var directory = directoryHost.ToLowerInvariant();
        return candidate.Equals(directory, StringComparison.OrdinalIgnoreCase) ||
               candidate.EndsWith("." + directory, StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("linkedin.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("twitter.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Equals("x.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.EndsWith(".x.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("facebook.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("instagram.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("youtube.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("squarespace.com", StringComparison.OrdinalIgnoreCase) ||
               candidate.Contains("typekit.net", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tags are replaced with spaces before decoding so that text in adjacent elements stays
    /// separated. For example, "&lt;b&gt;Acme&lt;/b&gt;&lt;br&gt;Labs &amp;amp; Co" becomes "Acme
    /// Labs &amp; Co". Entity-encoded tags survive as literal text because decoding happens after
    /// tag removal.
    /// </summary>
    private static string CleanHtml(string value) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(value, "<[^>]+>", " ")), "\\s+", " ").Trim();

    /// <summary>
    /// Name anchors are marked by either the itemprop url attribute or the mn-main-heading class.
    /// The match is lazy, ending at the first closing anchor.
    /// </summary>
    [GeneratedRegex("<a[^>]*(?:itemprop=\\\"url\\\"|class=\\\"mn-main-heading\\\")[^>]*>(?<name>.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex GrowthZoneNameRegex();

    /// <summary>
    /// The optional class or target group at the end does not restrict which anchors match; only
    /// the absolute href and the excluded words matter.
    /// </summary>
    [GeneratedRegex("<a[^>]*href=\\\"(?<url>https?://(?![^\\\"]*(?:acecga|tagonline))[^\\\"]+)\\\"[^>]*(?:class=\\\"card-link\\\"|target=\\\"_blank\\\")?", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ExternalWebsiteRegex();

    [GeneratedRegex("<a\\s+href=\\\"(?<url>/companies/[^\\\"]+/)\\\"[^>]*>\\s*</a>.*?<h3>(?<name>.*?)</h3>\\s*<p>(?<evidence>.*?)</p>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex BuildingVenturesCardRegex();

    /// <summary>
    /// Captures everything between "&lt;a" and the first "&gt;" so that href and aria-label can be
    /// read in any order.
    /// </summary>
    [GeneratedRegex("<a(?<attributes>[^>]*)>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex AnchorTagRegex();

    /// <summary>
    /// Only double-quoted attribute values are matched.
    /// </summary>
    [GeneratedRegex("href=\\\"(?<value>[^\\\"]+)\\\"", RegexOptions.IgnoreCase)]
    private static partial Regex HrefAttributeRegex();

    [GeneratedRegex("aria-label=\\\"(?<value>[^\\\"]+)\\\"", RegexOptions.IgnoreCase)]
    private static partial Regex AriaLabelAttributeRegex();

    [GeneratedRegex("https?://(?<host>(?<token>[a-z0-9-]+)\\.(?:breezy\\.hr|recruitee\\.com|teamtailor\\.com|pinpointhq\\.com))(?:/[^\\s\\\"']*)?", RegexOptions.IgnoreCase)]
    private static partial Regex HostedAtsUrlRegex();

    /// <summary>
    /// The token is the first path segment and may be empty.
    /// </summary>
    [GeneratedRegex("https?://(?<host>[^/\\s\\\"']*(?:applytojob\\.com|jazz\\.co|successfactors\\.(?:com|eu|cn)))/(?<token>[^/\\s\\\"'?#]*)(?:[^\\s\\\"']*)", RegexOptions.IgnoreCase)]
    private static partial Regex UnsupportedHostedAtsUrlRegex();

    /// <summary>
    /// The token is the first path segment after the provider host, stopping at a slash, quote,
    /// whitespace, query or fragment.
    /// </summary>
    [GeneratedRegex("https?://(?<host>(?:boards(?:-api)?|job-boards)\\.greenhouse\\.io|jobs\\.lever\\.co|(?:jobs|api)\\.ashbyhq\\.com|(?:jobs|careers|api)\\.smartrecruiters\\.com|[^/\\s\\\"']+\\.(?:myworkdayjobs\\.com|icims\\.com|phenompeople\\.com|taleo\\.net)|jobs\\.jobvite\\.com)/(?<token>[^/\\s\\\"'?#]+)(?:[^\\s\\\"']*)", RegexOptions.IgnoreCase)]
    private static partial Regex AtsUrlRegex();

    /// <summary>
    /// The href must be double-quoted, and the label runs lazily to the first closing anchor tag.
    /// </summary>
    [GeneratedRegex("<a[^>]+href=\\\"(?<url>[^\\\"]+)\\\"[^>]*>(?<label>.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex LinkRegex();
}
