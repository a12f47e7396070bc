/*
 * Runs one scheduled watcher cycle end to end under an exclusive lock file in the home directory.
 * After loading config and preparing the database and one shared HTTP client, it runs employer
 * research and, if enabled, harvested-board validation. Each of those two stages is guarded, so a
 * failure only logs and the cycle goes on; the main polling run is not guarded. Counts go to the
 * output and to runs.log. Only a run with new matches produces a report, optional model notes and
 * an optional email. The CycleOutcome tells callers whether the cycle was skipped, its exit code
 * and the report path.
 */
using System.Net.Mail;

namespace JobWatcher;

/// <summary>
/// One full watcher cycle (config → discovery → poll → LLM → report → email) for scheduled runs.
/// </summary>
public static class WatcherApplication
{
    /// <summary>Runs one cycle and returns its exit code.</summary>
    public static async Task<int> RunOnceAsync(TextWriter output)
        => (await RunCycleAsync(output)).ExitCode;

    public static async Task<CycleOutcome> RunCycleAsync(TextWriter output)
    {
        // Taken before the lock, so a skipped cycle still records when it was attempted.
        var startedUtc = DateTime.UtcNow;
        // The lock file lives in the home directory, so the directory must exist first.
        Directory.CreateDirectory(WatcherConfig.HomeDir);
        // The lock is held until this method returns. It covers config load (which may write a
        // first config), the run, the report and the email.
        await using var runLock = TryAcquireRunLock();
        // A concurrent cycle is not an error: the result is exit code 0 with Skipped set.
        if (runLock is null)
        {
            await output.WriteLineAsync("Another JobWatcher cycle is already running; this cycle was skipped.");
            return new CycleOutcome(CliExitCode.Ok, startedUtc, Skipped: true, Result: null, ReportPath: null);
        }
        var config = WatcherConfig.Load();

        using var db = new WatcherDbContext();
        db.EnsureCreatedWithWal();
        using var http = new PoliteHttpClient(config.UserAgent, config.DelayBetweenRequestsMs, config.DomainSessionIntervalMinutes);
        await output.WriteLineAsync($"JobWatcher run {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC");

        var discovery = new EmployerDiscoveryService();
        try
        {
            var research = await discovery.ResearchDueEmployersAsync(config, db, http, output, config.EmployerDiscovery.MaxEmployerResearchPerRun);
            if (research.Attempted > 0)
                await output.WriteLineAsync($"Employer queue: inspected {research.Attempted}; enriched {research.Enriched}; validated {research.Validated}; failures {research.Errors.Count}.");
        }
        catch (Exception ex)
        {
            await output.WriteLineAsync($"Employer research stage failed; continuing with validated boards ({ex.GetType().Name}: {ex.Message}).");
        }

        if (config.EmployerDiscovery.HarvestJobLinks)
        {
            try
            {
                var validated = await EmployerHarvester.ValidateDetectedAsync(config, db, http, output, config.EmployerDiscovery.MaxHarvestValidationsPerRun);
                if (validated > 0)
                    await output.WriteLineAsync($"Harvested boards validated this run: {validated}.");
            }
            catch (Exception ex)
            {
                await output.WriteLineAsync($"Harvested-board validation failed; continuing ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        // Not wrapped in try/catch, so an exception here ends the cycle and propagates to the
        // caller.
        var result = await WatcherRun.ExecuteAsync(config, db, http, output);
        await output.WriteLineAsync($"Funnel: {result.PostingsSeen} discovered -> {result.LeadsShortlisted} shortlisted -> {result.LeadsEnriched} enriched; {result.LeadsRejected} rejected. {result.NewPostings.Count} new retained jobs; {result.NewMatches.Count} new matches; {result.ReclassifiedMatches} recent stored jobs newly eligible.");
        File.AppendAllText(Path.Combine(WatcherConfig.HomeDir, "runs.log"),
            $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z ok={result.SourcesOk} failed={result.SourcesFailed} " +
            $"discovered={result.PostingsSeen} shortlisted={result.LeadsShortlisted} " +
            $"enriched={result.LeadsEnriched} rejected={result.LeadsRejected} new={result.NewPostings.Count} " +
            $"matches={result.NewMatches.Count}{Environment.NewLine}");

        // The code is 2 only when every attempted source failed. For example, ok=0 and failed=3
        // give 2, while ok=0 and failed=0, or ok=1 and failed=5, give 0.
        var exitCode = result.SourcesOk == 0 && result.SourcesFailed > 0 ? CliExitCode.SourcesFailed : CliExitCode.Ok;
        // No new matches means no report file, no model call and no email.
        if (result.NewMatches.Count == 0)
            return new CycleOutcome(exitCode, startedUtc, Skipped: false, Result: result, ReportPath: null);

        var report = WatcherRun.BuildReport(result, DateTime.UtcNow);

        // Optional local-LLM ranking, appended to the report if it is running.
        var notes = await WatcherRun.TryLlmEnrichAsync(config.Llm, config.SearchProfile, result.NewMatches, http, output);
        if (notes is not null) report += notes;

        Directory.CreateDirectory(WatcherConfig.ReportsDir);
        var reportPath = Path.Combine(WatcherConfig.ReportsDir, $"new-matches-{DateTime.UtcNow:yyyyMMdd-HHmm}.md");
        await File.WriteAllTextAsync(reportPath, report);
        await output.WriteLineAsync($"Report: {reportPath}");

        // Email the report only if SMTP is configured.
        if (config.Email.Enabled)
        {
            try
            {
                // SSL is always enabled and the app password is the credential; host and port come
                // from config.
                using var smtp = new SmtpClient(config.Email.SmtpHost, config.Email.SmtpPort)
                {
                    EnableSsl = true,
                    Credentials = new System.Net.NetworkCredential(config.Email.User, config.Email.AppPassword)
                };
                using var message = new MailMessage(config.Email.User, config.Email.To)
                {
                    Subject = $"JobWatcher: {result.NewMatches.Count} new match(es)",
                    Body = report
                };
                await smtp.SendMailAsync(message);
                await output.WriteLineAsync($"Emailed report to {config.Email.To}");
            }
            catch (Exception ex)
            {
                // Never lose the report just because email failed; it is already on disk.
                await output.WriteLineAsync($"Email failed (report still on disk): {ex.Message}");
            }
        }

        return new CycleOutcome(exitCode, startedUtc, Skipped: false, Result: result, ReportPath: reportPath);
    }

    /// <summary>
    /// FileShare.None makes the open fail with IOException while another handle holds the file. The
    /// file is never deleted; it is only unlocked when the stream is disposed.
    /// </summary>
    private static FileStream? TryAcquireRunLock()
    {
        var path = Path.Combine(WatcherConfig.HomeDir, "watcher-run.lock");
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
