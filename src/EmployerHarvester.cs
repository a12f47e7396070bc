/*
 * Turns board links in stored matched postings into employer watch-list entries, then checks those
 * boards. HarvestMatches gathers every matched posting and passes it to FindBoards, which pulls
 * URLs out of the posting, runs each through the registry detector and Normalize, and keeps
 * supported boards once each. Register merges those boards into the Employers table, matching
 * first by board identity and then by normalized name, and saves once at the end.
 * ValidateDetectedAsync later takes due, unproven "ATS detected" employers in priority order and
 * hands each to EmployerDiscoveryService, logging the outcome. Key is the shared board identity
 * for all these steps.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace JobWatcher;

/// <summary>A job-board link spotted in a matched posting, with the rule score of that match.</summary>
public sealed record HarvestedBoard(string EmployerName, AtsDescriptor Ats, string EvidenceUrl, string FoundIn, int RuleScore);

/// <summary>
/// Scanned counts board links offered to Register, not postings read.
/// </summary>
public sealed record HarvestResult(int Scanned, int Added, int Attached);

/// <summary>
/// Registers employers from postings already in the database: board links in matched postings
/// and job-page URLs, both checked through the registry's ATS detector.
/// Detected boards are then validated by EmployerDiscoveryService.
/// </summary>
public static partial class EmployerHarvester
{
    // Grab-bag sources glue their own name onto the company names they carry.
    private static readonly string[] CompanySuffixes = [" (HN)", " (Himalayas)", " (Remotive)", " (YC)"];

    // URL segments after a board host that are not company tokens.
    private static readonly HashSet<string> NotATokens = new(StringComparer.OrdinalIgnoreCase) { "embed", "posting-api", "v0", "v1", "api", "jobs", "job", "careers", "search", "postings", "job_board" };

    /// <summary>Board links found in one posting's URL and content, in the order they appear.</summary>
    public static IReadOnlyList<HarvestedBoard> FindBoards(string sourceName, string url, string content, int ruleScore)
    {
        // The seen set only removes repeats within this one posting, so the same board found in
        // several postings reaches Register several times.
        var boards = new List<HarvestedBoard>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The posting URL goes first so a board it points to wins over links in the body, and the
        // newline keeps the regex from joining the two. Decoding entities turns an encoded
        // "&amp;for=" into "&for=", which the greenhouse rule in Normalize needs.
        var text = url + "\n" + WebUtility.HtmlDecode(content ?? "");
        foreach (Match match in UrlRegex().Matches(text))
        {
            // Strips any run of prose punctuation caught at the end of a link, so "…/acme)."
            // becomes "…/acme".
            var candidate = match.Value.TrimEnd('.', ',', ';', ')', ']', '\'');
            var ats = Normalize(EmployerRegistry.DetectAtsDescriptor(candidate), candidate);
            if (ats is null || !EmployerDiscoveryService.IsSupportedAts(ats.Type)) continue;
            // The first link for a board key is kept, so its URL becomes the evidence.
            if (!seen.Add(Key(ats))) continue;
            boards.Add(new HarvestedBoard(EmployerName(sourceName, ats), ats, candidate, sourceName, ruleScore));
        }
        return boards;
    }

    /// <summary>Registers discovered boards as employers with a detected board. Idempotent.</summary>
    public static HarvestResult Register(WatcherDbContext db, IReadOnlyCollection<HarvestedBoard> boards, DateTime nowUtc)
    {
        // All employers are loaded at once so lookups stay in memory. TryAdd keeps the first
        // employer for a board key, and the descriptor's Url is left empty because Key ignores it.
        var employers = db.Employers.ToList();
        var byBoard = new Dictionary<string, EmployerRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var employer in employers.Where(e => e.AtsType.Length > 0))
            byBoard.TryAdd(Key(new AtsDescriptor(employer.AtsType, employer.AtsToken, employer.AtsHost, employer.AtsSite, "")), employer);
        // This needs NormalizedName to be unique, because ToDictionary throws on a duplicate key.
        var byName = employers.ToDictionary(e => e.NormalizedName, StringComparer.Ordinal);

        int added = 0, attached = 0;
        // Highest score first: when several postings carry one board, the first creates the record
        // with that score as priority and the rest only refresh it. The result is that priority
        // equals the best score among those postings.
        foreach (var board in boards.OrderByDescending(b => b.RuleScore))
        {
            if (byBoard.TryGetValue(Key(board.Ats), out var existing))
            {
                // Refresh instead of re-adding: a deactivated employer stays deactivated.
                existing.LastDiscoveredUtc = nowUtc;
                continue;
            }
            var name = EmployerRegistry.NormalizeName(board.EmployerName);
            // A name shorter than two characters after normalization is skipped outright.
            if (name.Length < 2) continue;
            if (byName.TryGetValue(name, out var existingByName))
            {
                // Never overwrite a board the employer already proved: the posting's link may
                // be a partner or referral board.
                if (existingByName.AtsValidated || existingByName.SourceStatus == "Rejected") continue;
                ApplyBoard(existingByName, board, nowUtc);
                // Mapping the new key lets later links to the same board only refresh this
                // employer, not attach again.
                byBoard[Key(board.Ats)] = existingByName;
                attached++;
                continue;
            }
            // Scores are clamped to 0–100 before tiering. A score of 130 becomes priority 100 and
            // tier A, 60 gives B, and −5 gives 0 and C.
            var priority = Math.Clamp(board.RuleScore, 0, 100);
            var record = new EmployerRecord
            {
                Name = board.EmployerName,
                NormalizedName = name,
                FirstDiscoveredUtc = nowUtc,
                PriorityScore = priority,
                Tier = priority >= 75 ? "A" : priority >= 50 ? "B" : "C",
                Rationale = "Harvested from a matched job's link (" + board.FoundIn + ").",
                DirectorySources = "Harvested job links",
            };
            ApplyBoard(record, board, nowUtc);
            db.Employers.Add(record);
            byBoard[Key(board.Ats)] = record;
            byName[name] = record;
            added++;
        }
        // One save writes the new records and the refreshed or attached employers loaded above.
        db.SaveChanges();
        return new HarvestResult(boards.Count, added, attached);
    }

    /// <summary>
    /// Walks the matched postings already stored, registering every board link they carry.
    /// Free: zero tokens, zero requests.
    /// </summary>
    public static HarvestResult HarvestMatches(WatcherDbContext db, DateTime nowUtc)
    {
        var boards = new List<HarvestedBoard>();
        // Postings are materialized first, and each is scanned on its own.
        foreach (var posting in db.SeenPostings.Where(p => p.IsMatch).ToList())
            boards.AddRange(FindBoards(posting.SourceName, posting.Url, posting.Content, posting.RuleScore));
        return Register(db, boards, nowUtc);
    }

    /// <summary>Proves boards the registry already attached.</summary>
    public static async Task<int> ValidateDetectedAsync(WatcherConfig config, WatcherDbContext db, PoliteHttpClient http, TextWriter log, int maximum, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // The status and board filters run in the database. The supported-ATS and due-time checks
        // run in memory after ToList, because they call C# code. Due means NextPollUtc is unset or
        // already passed.
        var batch = db.Employers.Where(e => !e.AtsValidated && e.SourceStatus == "ATS detected" && e.AtsType != "").ToList()
            .Where(e => EmployerDiscoveryService.IsSupportedAts(e.AtsType) && (e.NextPollUtc is null || e.NextPollUtc <= now))
            .OrderByDescending(e => e.PriorityScore).ThenBy(e => e.FirstDiscoveredUtc)
            .Take(Math.Max(0, maximum)).ToList();
        var discovery = new EmployerDiscoveryService();
        int validated = 0;
        // Employers are validated one after another in the order of the batch, each awaited before
        // the next.
        foreach (var employer in batch)
        {
            var record = await discovery.ValidateOneAsync(employer.Id, config, db, http, cancellationToken);
            validated += record.AtsValidated ? 1 : 0;
            // A board that fails validation logs its LastError in place of a posting count.
            await log.WriteLineAsync(record.AtsValidated
                ? $"  Harvested board {record.Name} ({record.AtsType}/{record.AtsToken}): validated, {record.CurrentPostingCount} postings"
                : $"  Harvested board {record.Name} ({record.AtsType}/{record.AtsToken}): {record.LastError}");
        }
        return validated;
    }

    /// <summary>
    /// Marks the employer as having an unproven board: validation and polling are off and the
    /// status is "ATS detected", which is what ValidateDetectedAsync selects.
    /// </summary>
    private static void ApplyBoard(EmployerRecord employer, HarvestedBoard board, DateTime nowUtc)
    {
        employer.AtsType = board.Ats.Type;
        employer.AtsToken = board.Ats.Token;
        employer.AtsHost = board.Ats.Host;
        employer.AtsSite = board.Ats.Site;
        employer.AtsValidated = false;
        employer.PollEnabled = false;
        employer.SourceStatus = "ATS detected";
        employer.LastDiscoveredUtc = nowUtc;
        // An existing careers URL is never replaced.
        if (employer.CareersUrl.Length == 0) employer.CareersUrl = board.EvidenceUrl;
        var note = "Board link found in a matched posting from " + board.FoundIn + ": " + board.EvidenceUrl;
        // The newest note goes first. When the combined text passes 1800 characters the tail is
        // cut, so the oldest notes are lost first.
        var combined = employer.Evidence.Length == 0 ? note : note + "\n" + employer.Evidence;
        employer.Evidence = combined.Length > 1800 ? combined[..1800] : combined;
    }

    /// <summary>
    /// Greenhouse's hosted embed board scripts carry the actual tenant in ?for=.
    /// </summary>
    private static AtsDescriptor? Normalize(AtsDescriptor? ats, string url)
    {
        // Returns null to reject a link. A greenhouse embed link takes its token from the for=
        // parameter, so "…/embed/job_board/js?for=acme" gives token "acme", and without for= the
        // link is rejected.
        if (ats is null) return null;
        if (ats.Type == "greenhouse" && ats.Token.Equals("embed", StringComparison.OrdinalIgnoreCase))
        {
            var match = Regex.Match(url, "[?&]for=(?<t>[A-Za-z0-9_-]+)");
            return match.Success ? ats with { Token = match.Groups["t"].Value } : null;
        }
        if (ats.Type == "icims")
            return ats.Host.Length > 0 ? ats : null;
        if (ats.Type == "workday")
            return ats.Host.Length > 0 && ats.Site.Length > 0 ? ats : null;
        // Other types need a token of at least two characters that is not a path word such as
        // "jobs" or "api".
        return ats.Token.Length >= 2 && !NotATokens.Contains(ats.Token) ? ats : null;
    }

    /// <summary>
    /// Host-based types key on type, host and site; the rest key on type and token. The key is
    /// lowercased, so a token "Acme" gives "greenhouse|acme".
    /// </summary>
    private static string Key(AtsDescriptor ats) =>
        (ats.Type == "icims" || ats.Type == "workday" ? ats.Type + "|" + ats.Host + "|" + ats.Site : ats.Type + "|" + ats.Token).ToLowerInvariant();

    /// <summary>
    /// A readable name: a grab-bag source's own suffix is dropped from its name; otherwise the
    /// board host's first label or the token, with dashes and underscores as spaces and each
    /// word capitalized.
    /// </summary>
    private static string EmployerName(string sourceName, AtsDescriptor ats)
    {
        // A source name that ends in a grab-bag suffix already holds the company name, so "Acme
        // (HN)" gives "Acme" whatever the board.
        foreach (var suffix in CompanySuffixes)
            if (sourceName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return sourceName[..^suffix.Length].Trim();
        // For host-based boards the first host label is used with a leading "careers-" removed;
        // for others the token is URL-unescaped.
        var raw = ats.Type == "icims" || ats.Type == "workday"
            ? Regex.Replace(ats.Host.Split('.')[0], "^careers-", "", RegexOptions.IgnoreCase)
            : Uri.UnescapeDataString(ats.Token);
        var words = Regex.Replace(raw, "[-_]+", " ").Trim();
        // A token "big-data_co" becomes "Big Data Co". If the text was nothing but dashes or
        // underscores, the raw text is returned as it is.
        return words.Length == 0 ? raw : string.Join(' ', words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// A match ends at whitespace, a quote or an angle bracket, so a link in an href attribute
    /// stops at its closing quote.
    /// </summary>
    [GeneratedRegex("https?://[^\\s\"'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();
}
