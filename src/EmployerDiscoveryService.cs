/*
 * Runs the employer pipeline against the EF Core employer table. DiscoverAsync imports candidates
 * from the starter pack and configured directory pages and merges them into stored rows by
 * normalized name, scoring each one. It then validates the starter job-board hints, optionally
 * reranks employers with a chat-completions model, researches the websites of employers that are
 * due, and writes the Markdown and CSV reports. Website research goes through EnrichEmployerAsync,
 * which looks for a job-board descriptor and, for supported board types, fetches postings to mark
 * the employer validated and pollable. All state lives on tracked EmployerRecord rows, which are
 * saved after each employer so that a later failure keeps earlier work.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace JobWatcher;

/// <summary>
/// Holds no instance state. Every method works on the EmployerRecord entities tracked by the
/// WatcherDbContext passed in, and persists them with SaveChangesAsync.
/// </summary>
public sealed class EmployerDiscoveryService
{
    /// <summary>
    /// Board types that SourceFetchers can fetch. Matching ignores case, so a detected type in any
    /// casing counts as supported. A type outside this set is recorded as "Unsupported" instead of
    /// being fetched.
    /// </summary>
    private static readonly HashSet<string> SupportedAtsTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "greenhouse", "lever", "ashby", "smartrecruiters", "workday", "directemployers", "breezy", "recruitee", "icims"
    };

    public static bool IsSupportedAts(string atsType) => SupportedAtsTypes.Contains(atsType);

    /// <summary>
    /// Researches one employer by id. FirstAsync throws if the id does not exist. The employer is
    /// always saved and returned, and failures are recorded on the row rather than rethrown.
    /// </summary>
    public async Task<EmployerRecord> EnrichOneAsync(
        int employerId,
        WatcherConfig config,
        WatcherDbContext db,
        PoliteHttpClient http,
        CancellationToken cancellationToken = default)
    {
        var employer = await db.Employers.FirstAsync(e => e.Id == employerId, cancellationToken);
        // Without a website there is nothing to inspect, so the employer is only stamped and
        // marked "Unresearched".
        if (string.IsNullOrWhiteSpace(employer.WebsiteUrl))
        {
            employer.LastEnrichedUtc = DateTime.UtcNow;
            employer.SourceStatus = "Unresearched";
            employer.LastError = "Research deferred: no employer website URL is available yet.";
            await db.SaveChangesAsync(cancellationToken);
            return employer;
        }

        try
        {
            await EnrichEmployerAsync(employer, config, http, cancellationToken);
            employer.ConsecutiveFailures = 0;
            employer.LastError = "";
            employer.NextResearchUtc = null;
        }
        catch (DomainCooldownException cooldown)
        {
            employer.NextResearchUtc = cooldown.NextAllowedUtc;
            employer.LastError = $"Research deferred: {cooldown.Message}.";
        }
        catch (Exception ex)
        {
            employer.ConsecutiveFailures++;
            employer.LastError = DescribeFailure("Website/careers inspection", ex);
            employer.SourceStatus = "Failed";
        }

        // Stamped on every path that reaches here, so that IsResearchDue's backoff and 30-day
        // rules measure from this attempt.
        employer.LastEnrichedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return employer;
    }

    /// <summary>
    /// Researches up to maxEmployers due employers in priority order and saves after each one. It
    /// returns the queued count, which also counts deferred employers, plus the enriched and
    /// validated counts and the failure messages.
    /// </summary>
    public async Task<EmployerResearchResult> ResearchDueEmployersAsync(
        WatcherConfig config,
        WatcherDbContext db,
        PoliteHttpClient http,
        TextWriter log,
        int maxEmployers,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // Only the database-side filter runs as SQL. IsResearchDue and the ordering run in memory
        // on the loaded list.
        var dueCandidates = await db.Employers
            .Where(e => !e.AtsValidated && e.SourceStatus != "Rejected")
            .ToListAsync(cancellationToken);
        // Ordering: employers with a website come first, because false sorts before true. Next
        // come never-enriched employers, then the oldest enrichment, then higher PriorityScore,
        // then name. A negative maxEmployers becomes 0, which yields an empty queue.
        var queue = dueCandidates
            .Where(e => IsResearchDue(e, now))
            .OrderBy(e => string.IsNullOrWhiteSpace(e.WebsiteUrl))
            .ThenBy(e => e.LastEnrichedUtc.HasValue)
            .ThenBy(e => e.LastEnrichedUtc ?? DateTime.MinValue)
            .ThenByDescending(e => e.PriorityScore)
            .ThenBy(e => e.Name)
            .Take(Math.Max(0, maxEmployers))
            .ToList();

        var enriched = 0;
        var validated = 0;
        var errors = new List<string>();
        foreach (var employer in queue)
        {
            // Setting LastEnrichedUtc to now means this employer is not picked again until the
            // 30-day rule, or its failure backoff, allows it.
            if (string.IsNullOrWhiteSpace(employer.WebsiteUrl))
            {
                employer.SourceStatus = "Unresearched";
                employer.LastError = "Research deferred: no employer website URL was supplied by the directory.";
                employer.LastEnrichedUtc = now;
                await log.WriteLineAsync($"  {employer.Name}: deferred (no website URL)");
                await db.SaveChangesAsync(cancellationToken);
                continue;
            }

            try
            {
                // didEnrich is true whenever the website was inspected. didValidate is true only
                // when a supported board was fetched successfully.
                var (didEnrich, didValidate) = await EnrichEmployerAsync(employer, config, http, cancellationToken);
                if (didEnrich) enriched++;
                if (didValidate) validated++;
                employer.ConsecutiveFailures = 0;
                employer.NextResearchUtc = null;
                // This overwrites any message EnrichEmployerAsync left, so an unvalidated employer
                // always ends with one of these two summaries.
                if (!didValidate)
                    employer.LastError = employer.SourceStatus == "Unsupported"
                        ? $"ATS research stopped: {employer.AtsType} is detected but no connector is implemented."
                        : "ATS research completed: no supported structured job board was found on the website or careers page.";
                await log.WriteLineAsync(didValidate ? $"  {employer.Name}: validated {employer.AtsType} ({employer.CurrentPostingCount} jobs)" : $"  {employer.Name}: {employer.LastError}");
            }
            catch (DomainCooldownException cooldown)
            {
                employer.NextResearchUtc = cooldown.NextAllowedUtc;
                employer.LastError = $"Research deferred: {cooldown.Message}.";
                await log.WriteLineAsync($"  {employer.Name}: deferred ({cooldown.Message})");
                await db.SaveChangesAsync(cancellationToken);
                continue;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Each failure lengthens the retry delay that IsResearchDue computes from
                // ConsecutiveFailures.
                employer.ConsecutiveFailures++;
                employer.SourceStatus = "Failed";
                employer.LastError = DescribeFailure("Website/careers inspection", ex);
                errors.Add($"{employer.Name}: {employer.LastError}");
                await log.WriteLineAsync($"  {employer.Name}: FAILED ({employer.LastError})");
            }
            employer.LastEnrichedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
        }
        return new EmployerResearchResult(queue.Count, enriched, validated, errors);
    }

    /// <summary>
    /// Re-checks one employer's recorded board. If no board type or token is known, it falls back
    /// to full website research through EnrichOneAsync.
    /// </summary>
    public async Task<EmployerRecord> ValidateOneAsync(
        int employerId,
        WatcherConfig config,
        WatcherDbContext db,
        PoliteHttpClient http,
        CancellationToken cancellationToken = default)
    {
        var employer = await db.Employers.FirstAsync(e => e.Id == employerId, cancellationToken);
        if (string.IsNullOrWhiteSpace(employer.AtsType) || string.IsNullOrWhiteSpace(employer.AtsToken))
            return await EnrichOneAsync(employerId, config, db, http, cancellationToken);
        if (!SupportedAtsTypes.Contains(employer.AtsType))
        {
            employer.SourceStatus = "Unsupported";
            employer.LastError = $"{employer.AtsType} is detected but has no structured connector yet.";
            await db.SaveChangesAsync(cancellationToken);
            return employer;
        }

        employer.SourceStatus = "Validating";
        try
        {
            var postings = await SourceFetchers.FetchAsync(ToSourceConfig(employer), http, config.SearchProfile);
            ApplySuccessfulValidation(employer, postings, config);
        }
        catch (DomainCooldownException cooldown)
        {
            employer.NextPollUtc = cooldown.NextAllowedUtc;
            employer.LastError = $"Validation deferred: {cooldown.Message}.";
        }
        catch (Exception ex)
        {
            // A failed fetch removes the employer from polling until a later validation succeeds.
            employer.AtsValidated = false;
            employer.PollEnabled = false;
            employer.ConsecutiveFailures++;
            employer.SourceStatus = "Failed";
            employer.LastError = ex.Message;
        }
        employer.LastAtsProbeUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return employer;
    }

    /// <summary>
    /// Order matters here. Candidates are merged and saved before hint validation, LLM
    /// classification and website research, because those stages query the saved rows. Reports are
    /// written last, from the final state.
    /// </summary>
    public async Task<EmployerDiscoveryResult> DiscoverAsync(
        WatcherConfig config,
        WatcherDbContext db,
        PoliteHttpClient http,
        TextWriter log,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var errors = new List<string>();
        // When starter employers are disabled, an empty pack contributes no employers and no
        // hints.
        var starterPack = config.SearchProfile.IncludeBuiltInStarterEmployers ? StarterPack.Load() : new StarterPack();
        var discovered = starterPack.Employers.ToList();

        // Directories flagged as built-in starters are skipped unless starter employers are
        // enabled.
        foreach (var directory in config.EmployerDiscovery.Directories.Where(d =>
            d.Enabled && (config.SearchProfile.IncludeBuiltInStarterEmployers || !IsBuiltInStarterDirectory(d))))
        {
            try
            {
                var html = await http.GetStringAsync(directory.Url);
                // An unknown Kind throws, and the throw is caught below as a per-directory error.
                // A misconfigured directory is reported without stopping the others.
                IReadOnlyList<DiscoveredEmployer> parsed = directory.Kind.ToLowerInvariant() switch
                {
                    "growthzone" => EmployerRegistry.ParseGrowthZoneDirectory(html, directory),
                    "buildingventures" => EmployerRegistry.ParseBuildingVenturesDirectory(html, directory),
                    "labeledportfolio" => EmployerRegistry.ParseLabeledPortfolioDirectory(html, directory),
                    _ => throw new InvalidOperationException($"Unknown employer-directory kind '{directory.Kind}' for '{directory.Name}'.")
                };
                discovered.AddRange(parsed);
                await log.WriteLineAsync($"  {directory.Name}: imported {parsed.Count} employer candidates");
            }
            catch (DomainCooldownException cooldown)
            {
                await log.WriteLineAsync($"  {directory.Name}: deferred ({cooldown.Message})");
            }
            catch (Exception ex)
            {
                errors.Add($"{directory.Name}: {ex.Message}");
                await log.WriteLineAsync($"  {directory.Name}: FAILED ({ex.Message})");
            }
        }
        var employers = await db.Employers.ToListAsync(cancellationToken);
        // Validated employers are re-enabled for polling on every discovery run, even if something
        // disabled them earlier.
        foreach (var employer in employers.Where(e => e.AtsValidated))
            employer.PollEnabled = true;
        // Keyed by NormalizedName with ordinal comparison. ToDictionary throws if two stored rows
        // share a normalized name, so that name must stay unique in the table.
        var existing = employers.ToDictionary(e => e.NormalizedName, StringComparer.Ordinal);

        var added = 0;
        foreach (var candidate in discovered)
        {
            var normalized = EmployerRegistry.NormalizeName(candidate.Name);
            // Names that normalize to fewer than two characters are dropped as unusable.
            if (normalized.Length < 2) continue;
            var (score, tier, rationale) = EmployerRegistry.Score(candidate, config.SearchProfile);
            if (!existing.TryGetValue(normalized, out var record))
            {
                record = new EmployerRecord
                {
                    Name = candidate.Name,
                    NormalizedName = normalized,
                    FirstDiscoveredUtc = now,
                    PriorityScore = score,
                    Tier = tier,
                    Rationale = rationale,
                    SourceStatus = candidate.WebsiteUrl.Length > 0 ? "Website confirmed" : "Unresearched",
                    LocationEvidence = config.SearchProfile.PreferredLocations.Any(location =>
                        candidate.Source.Contains(location, StringComparison.OrdinalIgnoreCase) ||
                        candidate.Evidence.Contains(location, StringComparison.OrdinalIgnoreCase))
                        ? "Listed by a preferred-location source; office details need confirmation."
                        : "Employer candidate; location needs confirmation."
                };
                db.Employers.Add(record);
                // Adding the new record to the lookup makes later candidates with the same
                // normalized name, for example from another directory, merge into it instead of
                // creating a duplicate row.
                existing.Add(normalized, record);
                added++;
            }
            record.LastDiscoveredUtc = now;
            record.DirectorySources = MergeValues(record.DirectorySources, candidate.Source);
            record.Tags = MergeValues(record.Tags, candidate.Tags);
            // Keeps the longer evidence text, capped at 1800 characters.
            record.Evidence = PreferLonger(record.Evidence, candidate.Evidence, 1800);
            // An already stored website is never replaced by directory data. Only an empty one is
            // filled.
            if (record.WebsiteUrl.Length == 0 && candidate.WebsiteUrl.Length > 0)
            {
                record.WebsiteUrl = candidate.WebsiteUrl;
                if (!record.AtsValidated) record.SourceStatus = "Website confirmed";
            }
            // Before LLM classification, directory scoring may refresh the score and rationale.
            // After it, only a higher directory score does. Math.Max prevents the score from ever
            // dropping here, and the rationale changes only with the score it explains. Example: a
            // classified employer at 60 with a new score of 55 is unchanged, while a new score of
            // 80 sets PriorityScore to 80 and Tier to A.
            if (record.ClassificationModel.Length == 0 || score > record.PriorityScore)
            {
                record.PriorityScore = Math.Max(record.PriorityScore, score);
                record.Tier = record.PriorityScore >= 75 ? "A" : record.PriorityScore >= 50 ? "B" : "C";
                if (record.PriorityScore == score) record.Rationale = rationale;
            }
        }
        await db.SaveChangesAsync(cancellationToken);

        // Hints come from the starter pack, so they are validated only when starter employers are
        // included.
        var validated = config.SearchProfile.IncludeBuiltInStarterEmployers
            ? await ValidateKnownAtsHintsAsync(config, starterPack.AtsHints, db, http, log, errors, cancellationToken)
            : 0;
        var classified = 0;
        // An LLM error is recorded as a warning. Batches saved before the error keep their
        // classifications.
        if (config.EmployerDiscovery.ClassifyWithLocalLlm && config.EmployerDiscovery.MaxLlmClassificationsPerRun > 0)
        {
            try { classified = await ClassifyWithLocalLlmAsync(config, db, http, log, cancellationToken); }
            catch (Exception ex)
            {
                errors.Add($"Local LLM classification: {ex.Message}");
                await log.WriteLineAsync($"  Local LLM classification skipped: {ex.Message}");
            }
        }
        var researchResult = await ResearchDueEmployersAsync(
            config,
            db,
            http,
            log,
            config.EmployerDiscovery.MaxWebsiteEnrichmentsPerRun,
            cancellationToken);
        var enriched = researchResult.Enriched;
        validated += researchResult.Validated;
        errors.AddRange(researchResult.Errors);

        var employersForReport = await db.Employers.OrderByDescending(e => e.PriorityScore).ThenBy(e => e.Name).ToListAsync(cancellationToken);
        // Errors gathered from every stage appear in the Markdown report as warnings.
        var (registryPath, csvPath) = WriteReports(config, employersForReport, errors);
        return new EmployerDiscoveryResult(
            discovered.Count, added, classified, enriched, validated, employersForReport.Count,
            employersForReport.Count(e => e.Tier == "A"), employersForReport.Count(e => e.Tier == "B"), registryPath, csvPath, errors);
    }

    /// <summary>
    /// Tries each starter hint against the stored employer with the same normalized name and
    /// returns how many boards were newly validated. Hints without a matching employer are ignored.
    /// </summary>
    private static async Task<int> ValidateKnownAtsHintsAsync(
        WatcherConfig config,
        IReadOnlyList<EmployerAtsHint> atsHints,
        WatcherDbContext db,
        PoliteHttpClient http,
        TextWriter log,
        List<string> errors,
        CancellationToken cancellationToken)
    {
        var employers = await db.Employers.ToListAsync(cancellationToken);
        var byName = employers.ToDictionary(e => e.NormalizedName, StringComparer.Ordinal);
        var validated = 0;
        foreach (var hint in atsHints)
        {
            if (!byName.TryGetValue(EmployerRegistry.NormalizeName(hint.EmployerName), out var employer)) continue;
            // Two hint types have fixed public board URL patterns built from the token. Every
            // other type uses the hint's host as the careers URL.
            var knownCareersUrl = hint.AtsType switch
            {
                "greenhouse" => $"https://job-boards.greenhouse.io/{hint.AtsToken}",
                "ashby" => $"https://jobs.ashbyhq.com/{hint.AtsToken}",
                _ => $"https://{hint.Host}"
            };
            // An employer already validated with the same type and token only has its careers URL
            // and status refreshed. No fetch is made.
            if (employer.AtsValidated && employer.AtsType == hint.AtsType && employer.AtsToken == hint.AtsToken)
            {
                employer.CareersUrl = knownCareersUrl;
                employer.SourceStatus = "Active";
                continue;
            }
            try
            {
                var source = new SourceConfig
                {
                    Name = employer.Name,
                    Type = hint.AtsType,
                    Token = hint.AtsToken,
                    Host = hint.Host,
                    Site = hint.Site
                };
                // Any exception, including an empty or invalid token, leaves the employer's fields
                // unchanged and is reported below.
                var postings = await SourceFetchers.FetchAsync(source, http, config.SearchProfile);
                employer.AtsType = hint.AtsType;
                employer.AtsToken = hint.AtsToken;
                employer.AtsHost = hint.Host;
                employer.AtsSite = hint.Site;
                employer.AtsValidated = true;
                employer.PollEnabled = true;
                employer.SourceStatus = "Active";
                employer.CurrentPostingCount = postings.Count;
                employer.RelevantPostingCount = postings.Count(p => Matcher.IsMatch(p, config));
                employer.ConsecutiveFailures = 0;
                employer.CareersUrl = knownCareersUrl;
                employer.LastAtsProbeUtc = DateTime.UtcNow;
                employer.LastError = "";
                employer.Evidence = PreferLonger(
                    employer.Evidence,
                    $"Validated official {hint.AtsType} board with {postings.Count} current postings.",
                    1800);
                validated++;
                await log.WriteLineAsync($"  {employer.Name}: validated {hint.AtsType} board ({postings.Count} postings)");
            }
            catch (DomainCooldownException cooldown)
            {
                employer.NextPollUtc = cooldown.NextAllowedUtc;
                employer.LastError = $"ATS validation deferred: {cooldown.Message}.";
                await log.WriteLineAsync($"  {employer.Name}: deferred ({cooldown.Message})");
            }
            catch (Exception ex)
            {
                employer.LastError = ex.Message;
                errors.Add($"{employer.Name} ATS hint: {ex.Message}");
            }
        }
        await db.SaveChangesAsync(cancellationToken);
        return validated;
    }

    /// <summary>
    /// Sends unclassified employers scoring at least 35, highest first and capped at
    /// MaxLlmClassificationsPerRun, to a chat-completions endpoint in batches of 15. It returns the
    /// number of employers updated. Errors propagate to the caller.
    /// </summary>
    private static async Task<int> ClassifyWithLocalLlmAsync(
        WatcherConfig config,
        WatcherDbContext db,
        PoliteHttpClient http,
        TextWriter log,
        CancellationToken cancellationToken)
    {
        var queue = await db.Employers
            .Where(e => e.ClassificationModel == "" && e.PriorityScore >= 35)
            .OrderByDescending(e => e.PriorityScore)
            .Take(config.EmployerDiscovery.MaxLlmClassificationsPerRun)
            .ToListAsync(cancellationToken);
        var updated = 0;
        foreach (var batch in queue.Chunk(15))
        {
            // Evidence is cut to 500 characters to bound the prompt size per batch.
            var candidateJson = JsonSerializer.Serialize(batch.Select(e => new
            {
                e.Name,
                e.DirectorySources,
                e.Tags,
                Evidence = e.Evidence.Length > 500 ? e.Evidence[..500] : e.Evidence
            }));
            // The $$ raw string makes single braces literal, so the JSON example stays intact,
            // while {{...}} interpolates.
            var prompt = $$"""
Rank employers for this configurable job-search profile.

Candidate and desired direction:
{{config.SearchProfile.CandidateSummary}}

Target roles: {{string.Join(", ", config.SearchProfile.TargetRoles)}}
Preferred terms: {{string.Join(", ", config.SearchProfile.PreferredTerms)}}
Preferred locations: {{string.Join(", ", config.SearchProfile.PreferredLocations)}}

Return ONLY a JSON array. One object per company with exactly:
{"name":"same input name","score":0-100,"tier":"A|B|C","rationale":"short","tags":"comma separated"}.
A means very plausible, B means worth monitoring, C means unlikely. Do not infer a currently open job.

Companies:
{{candidateJson}}
""";
            // Temperature 0 and stream false request one deterministic, complete response.
            var requestBody = JsonSerializer.Serialize(new
            {
                model = config.Llm.Model,
                messages = new[] { new { role = "user", content = prompt } },
                stream = false,
                temperature = 0
            });
            var responseJson = await http.PostJsonAsync(
                config.Llm.Endpoint.TrimEnd('/') + "/chat/completions",
                requestBody,
                config.Llm.ApiKey.Length == 0 ? null : config.Llm.ApiKey);
            using var responseDoc = JsonDocument.Parse(responseJson);
            var content = responseDoc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
            // The array is taken from the first '[' to the last ']', so prose or code fences
            // around it are tolerated. Example: "Here: [ {...} ] done" parses "[ {...} ]".
            var start = content.IndexOf('[');
            var end = content.LastIndexOf(']');
            if (start < 0 || end <= start)
                throw new InvalidOperationException("Local LLM did not return a JSON array.");
            using var classifications = JsonDocument.Parse(content[start..(end + 1)]);
            // Replies are matched only against this batch, by normalized name. Unknown or missing
            // names are skipped and leave those employers unclassified for a later run.
            var byName = batch.ToDictionary(e => e.NormalizedName, StringComparer.Ordinal);
            foreach (var item in classifications.RootElement.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (!byName.TryGetValue(EmployerRegistry.NormalizeName(name), out var employer)) continue;
                // A missing or non-integer score keeps the current score. Out-of-range scores are
                // clamped, so 130 becomes 100 and Tier A.
                var score = item.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var parsed) ? Math.Clamp(parsed, 0, 100) : employer.PriorityScore;
                employer.PriorityScore = score;
                employer.Tier = score >= 75 ? "A" : score >= 50 ? "B" : "C";
                employer.Rationale = item.TryGetProperty("rationale", out var r) ? r.GetString() ?? employer.Rationale : employer.Rationale;
                employer.Tags = MergeValues(employer.Tags, item.TryGetProperty("tags", out var t) ? t.GetString() ?? "" : "");
                // Setting ClassificationModel removes the employer from later LLM queues and
                // limits the directory score overrides in DiscoverAsync.
                employer.ClassificationModel = config.Llm.Model;
                employer.LastClassifiedUtc = DateTime.UtcNow;
                updated++;
            }
            // Saved per batch, and the log shows the running total so far.
            await db.SaveChangesAsync(cancellationToken);
            await log.WriteLineAsync($"  Local LLM classified {updated}/{queue.Count} employers");
        }
        return updated;
    }

    /// <summary>
    /// Inspects the employer's website for a job board and validates it when the board type is
    /// supported. It returns whether inspection happened and whether validation succeeded.
    /// Exceptions, including DomainCooldownException, propagate to the caller, which records them.
    /// </summary>
    private static async Task<(bool enriched, bool validated)> EnrichEmployerAsync(
        EmployerRecord employer,
        WatcherConfig config,
        PoliteHttpClient http,
        CancellationToken cancellationToken)
    {
        // The domain session is disposed when the method exits, including on exceptions.
        using var session = http.BeginDomainSession($"Employer research: {employer.Name}");
        cancellationToken.ThrowIfCancellationRequested();
        employer.SourceStatus = "Website confirmed";
        var homepageHtml = await http.GetStringAsync(employer.WebsiteUrl);
        var descriptor = EmployerRegistry.DetectAtsDescriptor(homepageHtml);
        var careers = EmployerRegistry.FindCareersUrl(homepageHtml, employer.WebsiteUrl);
        // When nothing is found and the website is a directory company profile page, the external
        // organization link is followed. That link replaces WebsiteUrl and is inspected instead.
        if (descriptor is null && careers is null &&
            employer.WebsiteUrl.Contains("buildingventures.com/companies/", StringComparison.OrdinalIgnoreCase) &&
            EmployerRegistry.FindExternalOrganizationUrl(homepageHtml, employer.WebsiteUrl) is { } officialWebsite)
        {
            employer.WebsiteUrl = officialWebsite;
            homepageHtml = await http.GetStringAsync(officialWebsite);
            descriptor = EmployerRegistry.DetectAtsDescriptor(homepageHtml);
            careers = EmployerRegistry.FindCareersUrl(homepageHtml, officialWebsite);
        }
        if (careers is not null)
        {
            employer.CareersUrl = careers;
            employer.SourceStatus = "Careers found";
        }
        var careersHtml = "";
        // The careers page is fetched only when the homepage showed no descriptor. The careers URL
        // may come from this run or a previous one.
        if (descriptor is null && employer.CareersUrl.Length > 0)
        {
            careersHtml = await http.GetStringAsync(employer.CareersUrl);
            descriptor = EmployerRegistry.DetectAtsDescriptor(careersHtml);
        }
        if (descriptor is null)
        {
            // A marker for that hosted board in either page sets the type without a token. The
            // employer is not validated, so it stays eligible for research.
            if ((homepageHtml + careersHtml).Contains("myworkdayjobs.com", StringComparison.OrdinalIgnoreCase))
            {
                employer.AtsType = "workday";
                employer.SourceStatus = "ATS detected";
            }
            return (true, false);
        }

        employer.AtsType = descriptor.Type;
        employer.AtsToken = descriptor.Token;
        employer.AtsHost = descriptor.Host;
        employer.AtsSite = descriptor.Site;
        employer.SourceStatus = SupportedAtsTypes.Contains(employer.AtsType) ? "Validating" : "Unsupported";
        employer.LastAtsProbeUtc = DateTime.UtcNow;
        if (!SupportedAtsTypes.Contains(employer.AtsType))
        {
            // ResearchDueEmployersAsync replaces this message with its own summary.
            employer.LastError = $"{employer.AtsType} detected; connector not implemented yet.";
            return (true, false);
        }
        var postings = await SourceFetchers.FetchAsync(ToSourceConfig(employer), http, config.SearchProfile);
        ApplySuccessfulValidation(employer, postings, config);
        employer.Evidence = PreferLonger(employer.Evidence, $"Validated {employer.AtsType} board with {postings.Count} active postings.", 1800);
        return (true, true);
    }

    private static SourceConfig ToSourceConfig(EmployerRecord employer) => new()
    {
        Name = employer.Name,
        Type = employer.AtsType,
        Token = employer.AtsToken,
        Host = employer.AtsHost,
        Site = employer.AtsSite
    };

    /// <summary>
    /// Marks the employer validated and pollable, and clears the failure count, errors and both
    /// scheduling deferrals. A validated employer is then excluded from research queues.
    /// </summary>
    private static void ApplySuccessfulValidation(
        EmployerRecord employer,
        IReadOnlyCollection<JobPosting> postings,
        WatcherConfig config)
    {
        employer.AtsValidated = true;
        employer.PollEnabled = true;
        employer.SourceStatus = "Active";
        employer.CurrentPostingCount = postings.Count;
        employer.RelevantPostingCount = postings.Count(p => Matcher.IsMatch(p, config));
        employer.ConsecutiveFailures = 0;
        employer.LastError = "";
        employer.LastAtsProbeUtc = DateTime.UtcNow;
        employer.NextPollUtc = null;
        employer.NextResearchUtc = null;
    }

    /// <summary>
    /// Order of checks: an active NextResearchUtc always blocks. An "Unsupported" employer whose
    /// type is now supported is due immediately. A never-enriched employer is due. Failed employers
    /// wait 6 × 2^(failures−1) hours, with the exponent capped at 7 and the result at 720 hours.
    /// Everyone else waits 30 days.
    /// </summary>
    private static bool IsResearchDue(EmployerRecord employer, DateTime now)
    {
        if (employer.NextResearchUtc is { } nextAllowed && nextAllowed > now) return false;
        if (employer.SourceStatus == "Unsupported" && SupportedAtsTypes.Contains(employer.AtsType)) return true;
        if (employer.LastEnrichedUtc is null) return true;
        if (employer.ConsecutiveFailures > 0)
        {
            // Examples: 1 failure gives 6 hours, and 3 failures give 24 hours. With 8 failures the
            // exponent caps at 7, giving 768 hours, which the cap reduces to 720.
            var backoffHours = Math.Min(720, 6 * Math.Pow(2, Math.Min(employer.ConsecutiveFailures - 1, 7)));
            return employer.LastEnrichedUtc is { } retryAt && retryAt <= now.AddHours(-backoffHours);
        }
        return employer.LastEnrichedUtc is { } last && last <= now.AddDays(-30);
    }

    private static string DescribeFailure(string stage, Exception ex) =>
        $"{stage} failed ({ex.GetType().Name}): {ex.Message}";

    private static bool IsBuiltInStarterDirectory(EmployerDirectoryConfig directory) =>
        directory.IsBuiltInStarter;

    /// <summary>
    /// Writes both reports into WatcherConfig.ReportsDir, overwriting earlier files, and returns
    /// their paths. Only Tier A and B employers appear in Markdown. The CSV lists every employer in
    /// the given order.
    /// </summary>
    private static (string registryPath, string csvPath) WriteReports(
        WatcherConfig config,
        IReadOnlyList<EmployerRecord> employers,
        IReadOnlyList<string> errors)
    {
        Directory.CreateDirectory(WatcherConfig.ReportsDir);
        var registryPath = Path.Combine(WatcherConfig.ReportsDir, "employer-registry.md");
        var csvPath = Path.Combine(WatcherConfig.ReportsDir, "employer-registry.csv");

        var md = new StringBuilder();
        md.AppendLine($"# Employer registry — {config.SearchProfile.Name}");
        md.AppendLine();
        // Uses local time with its offset, unlike the UTC timestamps stored on records.
        md.AppendLine($"Generated {DateTime.Now:yyyy-MM-dd HH:mm zzz}. {employers.Count} employers: {employers.Count(e => e.Tier == "A")} Tier A, {employers.Count(e => e.Tier == "B")} Tier B.");
        md.AppendLine();
        md.AppendLine("| Tier | Score | Employer | Status | Jobs | ATS | Rationale |");
        md.AppendLine("|---|---:|---|---|---:|---|---|");
        foreach (var employer in employers.Where(e => e.Tier != "C"))
        {
            // The careers page is preferred as the link target, with the website as fallback. With
            // neither, the name is plain text.
            var link = employer.CareersUrl.Length > 0 ? employer.CareersUrl : employer.WebsiteUrl;
            var name = link.Length > 0 ? $"[{EscapeMd(employer.Name)}]({link})" : EscapeMd(employer.Name);
            var ats = employer.AtsValidated ? $"{employer.AtsType} ✓" : employer.AtsType;
            md.AppendLine($"| {employer.Tier} | {employer.PriorityScore} | {name} | {EscapeMd(employer.SourceStatus)} | {employer.CurrentPostingCount} | {EscapeMd(ats)} | {EscapeMd(employer.Rationale)} |");
        }
        if (errors.Count > 0)
        {
            md.AppendLine();
            md.AppendLine("## Discovery warnings");
            foreach (var error in errors) md.AppendLine($"- {error}");
        }
        File.WriteAllText(registryPath, md.ToString());

        // The header line ends with an explicit CRLF. Each data row is appended with AppendLine.
        var csv = new StringBuilder("Tier,Score,Employer,Status,Area,LocationEvidence,Website,Careers,ATS,Token,AtsHost,AtsSite,ATSValidated,PollEnabled,CurrentJobs,RelevantJobs,LastPoll,NextPoll,LastError,Sources,Tags,Rationale\r\n");
        foreach (var employer in employers)
        {
            // Every field passes through Csv, so commas and quotes inside values cannot shift the
            // columns.
            csv.AppendLine(string.Join(',', new[]
            {
                employer.Tier, employer.PriorityScore.ToString(), employer.Name, employer.SourceStatus,
                employer.Area, employer.LocationEvidence, employer.WebsiteUrl, employer.CareersUrl,
                employer.AtsType, employer.AtsToken, employer.AtsHost, employer.AtsSite,
                employer.AtsValidated.ToString(), employer.PollEnabled.ToString(),
                employer.CurrentPostingCount.ToString(), employer.RelevantPostingCount.ToString(),
                employer.LastPollUtc?.ToString("O") ?? "", employer.NextPollUtc?.ToString("O") ?? "",
                employer.LastError, employer.DirectorySources, employer.Tags, employer.Rationale
            }.Select(Csv)));
        }
        File.WriteAllText(csvPath, csv.ToString());
        return (registryPath, csvPath);
    }

    /// <summary>
    /// Unions two comma-separated lists. Entries are trimmed, empty entries are dropped, and
    /// duplicates are removed ignoring case while the first spelling is kept. Example: "A, b" with
    /// "B,c" gives "A, b, c", and two empty inputs give "".
    /// </summary>
    private static string MergeValues(string existing, string incoming)
    {
        IEnumerable<string> Split(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(", ", Split(existing + "," + incoming).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The longer text wins, ties keep existing, and the result is truncated to max characters.
    /// Example: existing text of 100 characters and incoming text of 2000 give the first 1800 of
    /// the incoming.
    /// </summary>
    private static string PreferLonger(string existing, string incoming, int max)
    {
        var value = incoming.Length > existing.Length ? incoming : existing;
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>
    /// Pipes are escaped and line breaks flattened so a value stays within one Markdown table cell.
    /// </summary>
    private static string EscapeMd(string value) => value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
    /// <summary>
    /// Every field is quoted, inner quotes are doubled, and line breaks become spaces so each
    /// record stays on one line.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
}
