/*
 * Runs one watcher cycle and supports its output. It first re-scores stored postings for the
 * active profile and picks due sources: enabled configured sources from their poll state, plus a
 * bounded batch of validated employer boards. Each due source is fetched and its postings are
 * scored and staged. Then every source or employer gets a new schedule: a regular interval after
 * success, a backoff after failure, or the cooldown time when deferred. Fetched postings are
 * merged into stored rows by source and external id, and the run log and all tracked changes are
 * saved at once before optional job-link harvesting. The Markdown report and optional model fit
 * notes are built from the returned result.
 */
using System.Text;

namespace JobWatcher;

/// <summary>The poll-fetch-dedupe-notify engine behind '<c>jobwatcher run</c>'. Separated from the console
/// surface so alternate frontends drive exactly the same behavior.</summary>
public static class WatcherRun
{
    /// <summary>Runs one full watcher cycle</summary>
    /// <remarks>fetch every due source → threshold-classify → diff against stored state → record new matches.
    /// Notifications are delivered separately so frontends can choose presentation and destinations.</remarks>
    public static async Task<RunResult> ExecuteAsync(
        WatcherConfig config, WatcherDbContext db, PoliteHttpClient http, TextWriter log)
    {
        // Funnel counters accumulate across all due sources and become both the run log row and
        // the returned result.
        List<string> errors = [];
        List<JobPosting> fetched = [];
        int sourcesOk = 0;
        int sourcesFailed = 0;
        int leadsDiscovered = 0;
        int leadsShortlisted = 0;
        int leadsEnriched = 0;
        int leadsRejected = 0;
        // One timestamp drives every due check and every schedule written during fetching, so all
        // sources in a cycle see the same "now".
        DateTime pollNow = DateTime.UtcNow;

        // Stored jobs are re-scored before fetching; its promoted count is reported as
        // reclassified matches, separate from new matches.
        RuleScoreBackfillResult backfill = RuleScoreBackfill.Apply(config, db);
        int reclassifiedMatches = backfill.Promoted;
        // Every row scored in this cycle is stamped with this hash of the active search profile.
        string profileHash = RuleScoreBackfill.ProfileHash(config.SearchProfile);
        if (backfill.Scored > 0)
        {
            log.WriteLine($"  Re-scored {backfill.Scored} stored jobs for the active profile " +
                $"({backfill.Promoted} promoted, {backfill.Demoted} demoted).");
        }

        // Loaded once and reused: for the YC detail set below and as the seed of the identity map
        // used when merging fetched postings.
        List<SeenPosting> storedPostings = db.SeenPostings.ToList();
        // A YC row counts as already detailed when it is Enriched or holds at least 700 characters
        // of content; these ids are handed to YC fetches below.
        HashSet<string> detailedYcIds = storedPostings
            .Where(posting => posting.SourceName.EndsWith(" (YC)", StringComparison.OrdinalIgnoreCase) &&
                (posting.LeadStage == JobLeadStage.Enriched || posting.Content.Length >= 700))
            .Select(posting => posting.ExternalId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Poll states are matched to configured sources case-insensitively by name.
        Dictionary<string, SourcePollState> staticStates = db.SourcePollStates.ToList()
            .ToDictionary(s => s.SourceName, StringComparer.OrdinalIgnoreCase);
        List<SourceConfig> dueSources = [];
        foreach (SourceConfig source in config.Sources.Where(s => s.Enabled))
        {
            // A source with no stored state gets a fresh row with no next poll time, so it is due
            // on its first cycle.
            if (!staticStates.TryGetValue(source.Name, out SourcePollState? state))
            {
                state = new SourcePollState { SourceName = source.Name };
                db.SourcePollStates.Add(state);
                staticStates.Add(source.Name, state);
            }
            if (state.NextPollUtc is null || state.NextPollUtc <= pollNow)
            {
                dueSources.Add(source);
            }
        }

        // Validated employer boards are polled in deterministic bounded batches:
        // the most delayed employers run first and the candidate list is never shuffled.
        List<EmployerRecord> validatedEmployers = db.Employers
            .Where(e => e.AtsValidated && e.AtsToken != "").ToList();
        foreach (EmployerRecord employer in validatedEmployers)
        {
            // Every validated employer with a token is marked poll-enabled, whether or not it
            // falls into this run's batch; the flag is saved with the cycle.
            employer.PollEnabled = true;
        }
        // Only the highest-priority due employers are taken, up to the configured maximum and at
        // least one.
        List<EmployerRecord> dueEmployers = SelectDueEmployerBatch(
            validatedEmployers, pollNow, config.EmployerDiscovery.MaxEmployerPollsPerRun).ToList();
        Dictionary<string, EmployerRecord> employerBySource =
            dueEmployers.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        foreach (SourceConfig employerSource in dueEmployers.Select(e => new SourceConfig
        {
            Name = e.Name, Type = e.AtsType, Token = e.AtsToken, Host = e.AtsHost, Site = e.AtsSite,
            Enabled = true, Note = "Validated employer-registry source"
        }).ToList())
        {
            // An employer board is skipped when a configured due source already has the same type
            // and token, so the same board is not fetched twice in one cycle.
            if (!dueSources.Any(s => s.Type.Equals(employerSource.Type, StringComparison.OrdinalIgnoreCase) &&
                s.Token.Equals(employerSource.Token, StringComparison.OrdinalIgnoreCase)))
            {
                dueSources.Add(employerSource);
            }
        }

        foreach (SourceConfig source in dueSources)
        {
            try
            {
                SourceFetchContext fetchContext = new()
                {
                    // Only YC rows that already hold a detailed description are passed on, and only
                    // YC sources get a detail-request budget.
                    DetailedExternalIds = source.Type.Equals("ycjobs", StringComparison.OrdinalIgnoreCase)
                        ? detailedYcIds : [],
                    MaximumDetailRequests = source.Type.Equals("ycjobs", StringComparison.OrdinalIgnoreCase)
                        ? 5 : 0
                };
                // Each source is fetched in turn; an exception here is handled per source, so one
                // failing source never stops the others.
                List<JobPosting> postings = await SourceFetchers.FetchAsync(source, http,
                    config.SearchProfile, fetchContext);
                foreach (JobPosting candidate in postings)
                {
                    // Sources may already score rows while parsing. Preserve that score instead of
                    // deriving a new one.
                    if (candidate.PreliminaryScore == 0)
                    {
                        // A score of 0 is read as "not scored by the source", so only those rows
                        // get a locally computed score.
                        candidate.PreliminaryScore = LeadQualification.Score(candidate, config.SearchProfile);
                    }
                    // Only Discovered rows scoring 42 or more advance: to Enriched when the
                    // posting already has rich content, otherwise to Shortlisted.
                    if (candidate.PreliminaryScore >= 42 && candidate.LeadStage == JobLeadStage.Discovered)
                    {
                        candidate.LeadStage = LeadQualification.HasRichContent(candidate)
                            ? JobLeadStage.Enriched
                            : JobLeadStage.Shortlisted;
                    }
                }

                // Fetchers that report pipeline counts in the context supply the whole funnel,
                // including rejections; otherwise the counts come from the returned postings and
                // rejected is 0.
                int discovered = fetchContext.PipelineAware ? fetchContext.Discovered : postings.Count;
                int shortlisted = fetchContext.PipelineAware ? fetchContext.Shortlisted
                    : postings.Count(posting => posting.LeadStage is JobLeadStage.Shortlisted or JobLeadStage.Enriched);
                int enriched = fetchContext.PipelineAware ? fetchContext.Enriched
                    : postings.Count(posting => posting.LeadStage == JobLeadStage.Enriched);
                int rejected = fetchContext.PipelineAware ? fetchContext.Rejected : 0;
                leadsDiscovered += discovered;
                leadsShortlisted += shortlisted;
                leadsEnriched += enriched;
                leadsRejected += rejected;

                // YC postings still at Discovered are counted above but dropped here, so only
                // staged YC leads reach storage.
                if (source.Type.Equals("ycjobs", StringComparison.OrdinalIgnoreCase))
                {
                    postings = postings
                        .Where(posting => posting.LeadStage != JobLeadStage.Discovered)
                        .ToList();
                }

                fetched.AddRange(postings);
                sourcesOk++;
                log.WriteLine($"  {source.Name}: {discovered} discovered -> {shortlisted} shortlisted" +
                    $" -> {enriched} enriched; {rejected} rejected; {postings.Count} retained");

                // An employer batch entry takes precedence over a same-named static state, so only
                // one schedule is updated per source.
                if (employerBySource.TryGetValue(source.Name, out EmployerRecord? dueEmployer))
                {
                    dueEmployer.CurrentPostingCount = discovered;
                    // Relevant count uses only retained postings that match the profile; it drives
                    // the shorter high-value interval in NextSuccessfulPoll.
                    dueEmployer.RelevantPostingCount = postings.Count(p => Matcher.IsMatch(p, config));
                    dueEmployer.LastPollUtc = pollNow;
                    dueEmployer.ConsecutiveFailures = 0;
                    dueEmployer.SourceStatus = "Active";
                    dueEmployer.LastError = "";
                    dueEmployer.NextPollUtc = NextSuccessfulPoll(dueEmployer, config, pollNow);
                }
                else if (staticStates.TryGetValue(source.Name, out SourcePollState? staticState))
                {
                    staticState.LastPollUtc = pollNow;
                    int interval = source.PollIntervalMinutes > 0
                        ? source.PollIntervalMinutes : config.StaticSourcePollIntervalMinutes;
                    // The source's own interval is used when positive, else the config default,
                    // with 30 minutes as the floor: an interval of 10 gives 30.
                    staticState.NextPollUtc = pollNow.AddMinutes(Math.Max(30, interval));
                    staticState.ConsecutiveFailures = 0;
                    staticState.LastError = "";
                }
            }
            catch (DomainCooldownException cooldown)
            {
                // A cooldown is neither a success nor a failure: no counter, failure count or
                // error text changes, only the next poll time.
                log.WriteLine($"  {source.Name}: deferred ({cooldown.Message})");
                if (employerBySource.TryGetValue(source.Name, out EmployerRecord? cooldownEmployer))
                {
                    // Skipping is not evidence that the employer board is gone; preserve its error state.
                    cooldownEmployer.NextPollUtc = cooldown.NextAllowedUtc;
                }
                else if (staticStates.TryGetValue(source.Name, out SourcePollState? cooldownState))
                {
                    cooldownState.NextPollUtc = cooldown.NextAllowedUtc;
                }
            }
            catch (Exception ex)
            {
                sourcesFailed++;
                // This message is recorded in three places: the returned errors (prefixed with the
                // source name), the log, and the stored last error.
                string message = "ATS/source poll failed (" + ex.GetType().Name + "): " + ex.Message;
                errors.Add(source.Name + ": " + message);
                log.WriteLine($"  {source.Name}: FAILED ({message})");
                if (employerBySource.TryGetValue(source.Name, out EmployerRecord? failedEmployer))
                {
                    failedEmployer.LastPollUtc = pollNow;
                    failedEmployer.ConsecutiveFailures++;
                    failedEmployer.SourceStatus = "Failed";
                    failedEmployer.LastError = message;
                    // Failing boards are rechecked quickly at first so a migration/outage clears fast, but
                    // never same-run; bounded exponential backoff prevents one dead host monopolizing a batch.
                    double hours = Math.Min(168, 6.0 * Math.Pow(2, Math.Min(failedEmployer.ConsecutiveFailures - 1, 5)));
                    // Worked values: 1 failure gives 6 h, 2 give 12 h, 3 give 24 h, 6 or more give
                    // 192 h capped to 168 h.
                    failedEmployer.NextPollUtc = pollNow.AddHours(hours);
                }
                else if (staticStates.TryGetValue(source.Name, out SourcePollState? failedState))
                {
                    failedState.LastPollUtc = pollNow;
                    failedState.ConsecutiveFailures++;
                    failedState.LastError = message;
                    // Static backoff doubles from 2 h at the first failure; the exponent stops at
                    // 6, so the delay is at most 64 h.
                    double hours = Math.Min(168, Math.Pow(2, Math.Min(failedState.ConsecutiveFailures, 6)));
                    failedState.NextPollUtc = pollNow.AddHours(hours);
                }
            }
        }

        // Identity is exact source, not title or URL: aggregators can legitimately repeat listings.
        Dictionary<string, SeenPosting> knownBySource = storedPostings.ToDictionary(
            p => p.SourceName + "\u001F" + p.ExternalId);
        List<SeenPosting> newPostings = [];
        List<SeenPosting> newMatches = [];
        // Merge timestamps are taken after all fetching, so first-seen and content-updated times
        // can be later than the poll time.
        DateTime now = DateTime.UtcNow;
        int contentBackfilled = 0;

        foreach (JobPosting posting in fetched)
        {
            string key = posting.SourceName + "\u001F" + posting.ExternalId;
            // Known postings are updated in place and never re-added; only a change from non-match
            // to match puts one into the new matches.
            if (knownBySource.TryGetValue(key, out SeenPosting? existing))
            {
                // A fetch without a rich description never replaces an earlier rich one: the stored
                // content, stage and the higher preliminary score are kept instead.
                bool richExisting = LeadQualification.HasRichContent(existing.Content);
                // Example: stored rich content, and the new fetch has only a short summary.
                // Content and stage are copied back from storage. The score becomes the higher of
                // the two.
                if (richExisting && !LeadQualification.HasRichContent(posting))
                {
                    posting.Content = existing.Content;
                    posting.LeadStage = existing.LeadStage;
                    posting.PreliminaryScore = Math.Max(posting.PreliminaryScore, existing.PreliminaryScore);
                }
                // Content is replaced only when the fetch has non-blank content that differs, and
                // each such update counts toward the preserved-descriptions log line.
                if (!string.IsNullOrWhiteSpace(posting.Content) && !string.Equals(existing.Content, posting.Content, StringComparison.Ordinal))
                {
                    existing.Content = posting.Content;
                    existing.ContentUpdatedUtc = now;
                    contentBackfilled++;
                }
                // Blank fetched fields never erase stored values; non-blank ones overwrite them.
                if (!string.IsNullOrWhiteSpace(posting.Url)) existing.Url = posting.Url;
                if (!string.IsNullOrWhiteSpace(posting.Title)) existing.Title = posting.Title;
                if (!string.IsNullOrWhiteSpace(posting.Location)) existing.Location = posting.Location;
                if (posting.PostedUtc is not null) existing.PostedUtc = posting.PostedUtc;
                if (posting.EnrichmentAttempted) existing.EnrichmentAttempts++;
                existing.LeadStage = posting.LeadStage;
                existing.PreliminaryScore = posting.PreliminaryScore;
                JobRuleScore score = Matcher.Score(posting, config);
                existing.RuleScore = score.Score;
                existing.RuleScoreExplanation = score.Explanation;
                existing.RuleScoreProfileHash = profileHash;
                // A posting is a match when the rule score says so or lead qualification promotes
                // it for evaluation using the accumulated enrichment attempts; a row can also lose
                // its match flag here.
                bool matches = score.IsMatch || LeadQualification.ShouldPromoteForEvaluation(
                    posting, existing.EnrichmentAttempts, config.SearchProfile);
                if (matches && !existing.IsMatch) newMatches.Add(existing);
                existing.IsMatch = matches;
                continue;
            }

            JobRuleScore newScore = Matcher.Score(posting, config);
            // A new posting starts with one enrichment attempt if this fetch already tried to
            // enrich it.
            int initialAttempts = posting.EnrichmentAttempted ? 1 : 0;
            bool isNewMatch = newScore.IsMatch || LeadQualification.ShouldPromoteForEvaluation(
                posting, initialAttempts, config.SearchProfile);
            SeenPosting seen = new()
            {
                SourceName = posting.SourceName,
                ExternalId = posting.ExternalId,
                Title = posting.Title,
                Location = posting.Location,
                Url = posting.Url,
                PostedUtc = posting.PostedUtc,
                FirstSeenUtc = now,
                IsMatch = isNewMatch,
                RuleScore = newScore.Score,
                RuleScoreExplanation = newScore.Explanation,
                RuleScoreProfileHash = profileHash,
                Content = posting.Content,
                ContentUpdatedUtc = !string.IsNullOrWhiteSpace(posting.Content) ? now : null,
                LeadStage = posting.LeadStage,
                PreliminaryScore = posting.PreliminaryScore,
                EnrichmentAttempts = initialAttempts
            };
            // Registering the new row right away means a repeat of the same key later in this
            // fetch updates it through the known branch instead of inserting it twice.
            knownBySource[key] = seen;
            newPostings.Add(seen);
            if (isNewMatch) newMatches.Add(seen);
        }

        db.SeenPostings.AddRange(newPostings);
        db.RunLogs.Add(new RunLog
        {
            RanUtc = now,
            SourcesOk = sourcesOk,
            SourcesFailed = sourcesFailed,
            PostingsSeen = leadsDiscovered,
            NewPostings = newPostings.Count,
            NewMatches = newMatches.Count,
            // Columnar diagnostics: one row carries the complete lead-funnel counts of the cycle.
            LeadsShortlisted = leadsShortlisted,
            LeadsEnriched = leadsEnriched,
            LeadsRejected = leadsRejected,
            FunnelVersion = 1
        });
        // This single save commits everything tracked in the cycle: poll states, employer
        // schedules, updated and new postings, and the run log.
        await db.SaveChangesAsync();
        if (contentBackfilled > 0)
        {
            log.WriteLine($"  Preserved descriptions for {contentBackfilled} existing postings.");
        }

        // Harvesting after the run log commit is deliberate: employer expansion can never replace or mask
        // the canonical posting pipeline result.
        if (config.EmployerDiscovery.HarvestJobLinks)
        {
            // Harvesting runs only when enabled and only after the save, using the merge
            // timestamp.
            HarvestResult harvest = EmployerHarvester.HarvestMatches(db, now);
            if (harvest.Added + harvest.Attached > 0)
            {
                log.WriteLine($"  Harvested job boards from matched postings: " +
                    $"{harvest.Added} new employers, {harvest.Attached} existing employers given a board " +
                    $"({harvest.Scanned} board links seen).");
            }
        }

        return new RunResult(sourcesOk, sourcesFailed, leadsDiscovered, newPostings,
            newMatches, reclassifiedMatches, leadsShortlisted, leadsEnriched, leadsRejected, errors);
    }

    /// <summary>Deterministically chooses which validated employer boards are due and in what priority.</summary>
    /// <remarks>Order is deterministic: earliest scheduled poll first, then oldest last poll,
    /// then name—never random. The max count bounds cost without hiding due work indefinitely.</remarks>
    public static IReadOnlyList<EmployerRecord> SelectDueEmployerBatch(
        IEnumerable<EmployerRecord> employers, DateTime now, int maximum) =>
        employers.Where(e => e.AtsValidated && e.AtsToken.Length > 0 && (e.NextPollUtc is null || e.NextPollUtc <= now))
            .OrderBy(e => e.NextPollUtc ?? DateTime.MinValue)
            .ThenBy(e => e.LastPollUtc ?? DateTime.MinValue)
            .ThenBy(e => e.Name).Take(Math.Max(1, maximum)).ToList();

    /// <summary>
    /// Next poll after a successful employer fetch, checked in order: 0 postings waits 7 days. A
    /// feed at or above the large-feed threshold waits at least 6 h, even when it has relevant
    /// postings. A feed with relevant postings waits at least 1 h. Any other feed waits at least 2
    /// h. Configured hours below these floors are raised to them.
    /// </summary>
    private static DateTime NextSuccessfulPoll(EmployerRecord employer, WatcherConfig config, DateTime now)
    {
        if (employer.CurrentPostingCount == 0) return now.AddDays(7);
        if (employer.CurrentPostingCount >= config.EmployerDiscovery.LargeFeedPostingThreshold)
            return now.AddHours(Math.Max(6, config.EmployerDiscovery.LargeFeedPollIntervalHours));
        if (employer.RelevantPostingCount > 0)
            return now.AddHours(Math.Max(1, config.EmployerDiscovery.HighValuePollIntervalHours));
        return now.AddHours(Math.Max(2, config.EmployerDiscovery.EmployerPollIntervalHours));
    }

    /// <summary>Builds a human-readable Markdown report of one run's new matches and errors.</summary>
    public static string BuildReport(RunResult result, DateTime nowUtc)
    {
        StringBuilder sb = new();
        // Times are formatted from the given UTC value; the caller supplies it, so the header need
        // not match the run's own timestamps.
        sb.AppendLine($"# JobWatcher — new matches ({nowUtc:yyyy-MM-dd HH:mm} UTC)");
        sb.AppendLine();
        sb.AppendLine($"Sources: {result.SourcesOk} ok, {result.SourcesFailed} failed. " +
            $"Postings scanned: {result.PostingsSeen}. New (never seen before): {result.NewPostings.Count}. " +
            $"**New matches: {result.NewMatches.Count}**. " +
            $"Recent stored jobs newly eligible: {result.ReclassifiedMatches}.");
        // The funnel line reuses the scanned-postings count as its discovered figure.
        sb.AppendLine($"Lead funnel: {result.PostingsSeen} discovered -> {result.LeadsShortlisted} shortlisted " +
            $"-> {result.LeadsEnriched} enriched; {result.LeadsRejected} rejected by source prefilters.");
        sb.AppendLine();
        // Matches are grouped by ordering on source name only; order within a source follows the
        // result list.
        foreach (SeenPosting m in result.NewMatches.OrderBy(m => m.SourceName))
        {
            sb.AppendLine($"## {m.Title}");
            sb.AppendLine($"- Source: {m.SourceName}");
            // Location and posted date lines are omitted when empty or absent; the apply line is
            // always written.
            if (m.Location.Length > 0) sb.AppendLine($"- Location: {m.Location}");
            if (m.PostedUtc is not null) sb.AppendLine($"- Posted: {m.PostedUtc:yyyy-MM-dd}");
            sb.AppendLine($"- Apply: {m.Url}");
            sb.AppendLine();
        }
        // The errors section appears only when at least one source failed.
        if (result.Errors.Count > 0)
        {
            sb.AppendLine("## Source errors");
            foreach (string e in result.Errors) sb.AppendLine($"- {e}");
        }
        return sb.ToString();
    }

    /// <summary>Cheap optional LLM pass: one-line fit notes per new matching posting</summary>
    /// <remarks>Advisory only — thresholds remain the decision mechanism, so a failed or evasive model
    /// call never blocks a notification.</remarks>
    public static async Task<string?> TryLlmEnrichAsync(
        LlmConfig llm,
        SearchProfileConfig searchProfile,
        List<SeenPosting> matches,
        PoliteHttpClient http,
        TextWriter log)
    {
        // Nothing is sent when the model is disabled or there are no matches; null tells the
        // caller to append nothing.
        if (!llm.Enabled || matches.Count == 0) return null;
        try
        {
            StringBuilder list = new();
            foreach (SeenPosting m in matches)
            {
                // All matches go into one prompt, one line each, so the whole list costs a single
                // request.
                list.AppendLine($"- {m.Title} ({m.SourceName}, {m.Location}) {m.Url}");
            }
            string prompt =
                $"You are helping a candidate triage job alerts. Candidate and desired direction: {searchProfile.CandidateSummary} " +
                $"Location requirement: {searchProfile.LocationRequirement} " +
                "For each posting below, one line: fit score 1-5 and a short reason.\n\n" + list;
            // A chat-completions request body with streaming off, so the reply arrives as one JSON
            // document.
            string payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                model = llm.Model,
                messages = new[] { new { role = "user", content = prompt } },
                stream = false
            });
            // A trailing slash on the endpoint is trimmed before the path is added; an empty API
            // key is passed as null.
            string json = await http.PostJsonAsync(
                llm.Endpoint.TrimEnd('/') + "/chat/completions", payload,
                llm.ApiKey.Length > 0 ? llm.ApiKey : null);
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            // Only the first choice is read; a missing property or empty choices array throws and
            // is caught below.
            string? content = doc.RootElement.GetProperty("choices")[0].GetProperty("message")
                .GetProperty("content").GetString();
            // The notes are returned as a Markdown section ready to append after the report; a
            // null content yields null.
            return content is null ? null : "\n---\n\n## LLM fit notes (advisory, non-deterministic)\n\n" + content + "\n";
        }
        catch (Exception ex)
        {
            // Any failure, whether HTTP, JSON or shape, is logged and turned into null, so
            // enrichment never fails the run.
            log.WriteLine("  LLM enrichment skipped: " + ex.Message);
            return null;
        }
    }
}
