/*
 * Parses the command line, dispatches to one handler per command and turns every outcome into a
 * process exit code. RunAsync first strips the global --json and --home flags. It stores --home in
 * the shared WatcherConfig.HomeDirOverride, so every later path lookup during the call sees it,
 * and clears it in finally. With --json, machine output goes to stdout and human progress to
 * stderr; without it, both go to stdout. Argument mistakes surface as UsageException and map to
 * 64, any other exception to 1, and both are reported through FailAsync.
 */
namespace JobWatcher;

public static class Cli
{
    /// <summary>
    /// Printed by help and appended to every usage error; the exit codes listed here are the ones
    /// the handlers below return.
    /// </summary>
    public const string Usage = """
        Usage: jobwatcher <command> [options]

        Commands:
          run                   Poll due sources once, record new postings, report new matches (default)
          matches               List stored matching jobs (newest first)
                                  --days <n>       only jobs first seen in the last n days (default 7)
                                  --all            no date limit
                                  --min-score <n>  only jobs with rule score >= n (default 0)
                                  --limit <n>      at most n jobs (default 200)
          probe                 Fetch every enabled source once and print counts; stores no postings
          init                  Write a default config.json (also happens automatically on first use)
          discover-employers    Refresh the employer registry [--no-llm] [--no-enrichment]
          set-llm-host <ip>     Point the optional local Ollama endpoint at <ip>
          paths                 Print where config, database and reports live
          version               Print the version
          help                  Print this text

        Options (any command):
          --json                Write the result as JSON on stdout; progress goes to stderr
          --home <dir>          Keep every file in <dir> (overrides JOBWATCHER_HOME; default ~/JobWatcher)

        Exit codes: 0 ok, 1 error, 2 source failures (run: all failed; probe: any failed), 64 usage error.
        Docs: https://docs.example/jobwatcher-cli/
        """;

    public static async Task<int> RunAsync(string[] args, TextWriter stdout, TextWriter stderr)
    {
        // Checked up front over the raw args, so even a failure during argument parsing is
        // reported as JSON when --json appears anywhere.
        bool json = args.Contains("--json", StringComparer.OrdinalIgnoreCase);
        try
        {
            List<string> words = [];
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Equals("--json", StringComparison.OrdinalIgnoreCase)) continue;
                // --home consumes the next argument whatever it looks like; when --home is the
                // last argument, parsing stops with a usage error.
                if (a.Equals("--home", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length) throw new UsageException("--home needs a directory.");
                    WatcherConfig.HomeDirOverride = args[++i];
                    continue;
                }
                words.Add(a);
            }
            // The command word is matched lowercased and may sit anywhere among the global flags;
            // with no word at all the command is run.
            string command = words.Count > 0 ? words[0].ToLowerInvariant() : "run";
            List<string> rest = words.Skip(1).ToList();
            TextWriter log = json ? stderr : stdout;

            switch (command)
            {
                case "run":
                    ExpectNoOptions(rest);
                    return await RunCommandAsync(json, stdout, log);
                case "matches":
                    return await MatchesCommandAsync(rest, json, stdout);
                case "probe":
                    ExpectNoOptions(rest);
                    return await ProbeCommandAsync(json, stdout, log);
                case "init":
                    ExpectNoOptions(rest);
                    return InitCommand(json, stdout);
                case "discover-employers":
                    return await DiscoverEmployersCommandAsync(rest, log);
                case "set-llm-host":
                    // Exactly one argument is required. The returned message goes to the log
                    // writer, so with --json it lands on stderr and stdout stays empty.
                    if (rest.Count != 1) throw new UsageException("set-llm-host needs exactly one IP address.");
                    await log.WriteLineAsync(await LocalLlmEndpointUpdater.UpdateAsync(rest[0]));
                    return CliExitCode.Ok;
                case "paths":
                    ExpectNoOptions(rest);
                    return PathsCommand(json, stdout);
                case "version":
                // --version and the help spellings are recognized only as the command word, after
                // the global flags are removed.
                case "--version":
                    ExpectNoOptions(rest);
                    VersionJson info = CliEnvironment.VersionInfo();
                    await stdout.WriteLineAsync(json ? CliJson.Serialize(info) : $"jobwatcher {info.Version} ({info.Runtime}; {info.Os})");
                    return CliExitCode.Ok;
                case "help":
                case "--help":
                case "-h":
                case "/?":
                    await stdout.WriteLineAsync(Usage);
                    return CliExitCode.Ok;
                default:
                    // Quotes the word as typed, not lowercased.
                    throw new UsageException("Unknown command '" + words[0] + "'.");
            }
        }
        catch (UsageException error)
        {
            return await FailAsync(CliExitCode.Usage, error.Message + Environment.NewLine + Environment.NewLine + Usage, json, stdout, stderr);
        }
        catch (Exception error)
        {
            return await FailAsync(CliExitCode.Error, error.GetType().Name + ": " + error.Message, json, stdout, stderr);
        }
        finally
        {
            // Resetting the static override keeps a later RunAsync call in the same process from
            // inheriting this call's --home.
            WatcherConfig.HomeDirOverride = null;
        }
    }

    /// <summary>
    /// The full message always goes to stderr. The JSON error object keeps only its first line, so
    /// a usage error reports its one-line reason without the usage text.
    /// </summary>
    private static async Task<int> FailAsync(int code, string message, bool json, TextWriter stdout, TextWriter stderr)
    {
        await stderr.WriteLineAsync(message);
        if (json)
            await stdout.WriteLineAsync(CliJson.Serialize(new ErrorJson(CliJson.SchemaVersion, code, message.Split(Environment.NewLine)[0])));
        return code;
    }

    private static void ExpectNoOptions(List<string> options)
    {
        if (options.Count > 0) throw new UsageException("Unexpected argument '" + options[0] + "'.");
    }

    /// <summary>
    /// The cycle writes its own progress to log; the exit code comes from CycleOutcome unchanged.
    /// </summary>
    private static async Task<int> RunCommandAsync(bool json, TextWriter stdout, TextWriter log)
    {
        CycleOutcome outcome = await WatcherApplication.RunCycleAsync(log);
        if (json)
            await stdout.WriteLineAsync(CliJson.Serialize(RunJson.From(outcome)));
        return outcome.ExitCode;
    }

    private static async Task<int> MatchesCommandAsync(List<string> options, bool json, TextWriter stdout)
    {
        // Defaults match the usage text: seven days, any score, at most 200 rows.
        int days = 7, minScore = 0, limit = 200;
        bool all = false;
        for (int i = 0; i < options.Count; i++)
        {
            switch (options[i].ToLowerInvariant())
            {
                case "--all": all = true; break;
                // ++i makes each option consume its value. E.g. "--days 3 --limit 10" sets days 3
                // and limit 10. A --days at the very end fails because the index equals the count.
                case "--days": days = PositiveInt(options, ++i, "--days"); break;
                case "--min-score": minScore = PositiveInt(options, ++i, "--min-score", allowZero: true); break;
                case "--limit": limit = PositiveInt(options, ++i, "--limit"); break;
                default: throw new UsageException("Unknown matches option '" + options[i] + "'.");
            }
        }
        // --all wins over --days in any order, because days is read only when all is false.
        DateTime? sinceUtc = all ? null : DateTime.UtcNow.AddDays(-days);
        List<SeenPosting> matches = [];
        // Without a database file the command reports no matches instead of creating an empty
        // database.
        if (File.Exists(WatcherConfig.DbPath))
        {
            await using var db = new WatcherDbContext();
            db.EnsureCreatedWithWal();
            matches = await MatchQuery.LoadAsync(db, sinceUtc, minScore, limit);
        }
        if (json)
        {
            await stdout.WriteLineAsync(CliJson.Serialize(new MatchesJson(CliJson.SchemaVersion, sinceUtc, matches.Count,
                matches.Select(JobJson.From).ToList())));
            return CliExitCode.Ok;
        }
        // The heading wording depends on --all. Each job then prints its score right-aligned in
        // three columns, the first-seen date, the title and any location, with the URL on an
        // indented second line.
        await stdout.WriteLineAsync(matches.Count == 0
            ? "No matching jobs" + (all ? "." : $" first seen in the last {days} day(s).")
            : $"{matches.Count} matching job(s)" + (all ? ":" : $" first seen in the last {days} day(s):"));
        foreach (SeenPosting match in matches)
            await stdout.WriteLineAsync($"{match.RuleScore,3}  {match.FirstSeenUtc:yyyy-MM-dd}  {match.Title}" +
                (match.Location.Length > 0 ? " | " + match.Location : "") + Environment.NewLine +
                "                 " + match.Url);
        return CliExitCode.Ok;
    }

    /// <summary>
    /// A value must be at least 1, or at least 0 with allowZero. A missing, non-numeric or
    /// out-of-range value throws a usage error naming the option.
    /// </summary>
    private static int PositiveInt(List<string> options, int index, string name, bool allowZero = false)
    {
        if (index >= options.Count || !int.TryParse(options[index], out int value) || value < (allowZero ? 0 : 1))
            throw new UsageException(name + " needs a " + (allowZero ? "non-negative" : "positive") + " whole number.");
        return value;
    }

    private static async Task<int> ProbeCommandAsync(bool json, TextWriter stdout, TextWriter log)
    {
        WatcherConfig config = WatcherConfig.Load();
        // One client serves all sources, so its per-request delay and per-domain interval apply
        // across the whole probe.
        using var http = new PoliteHttpClient(config.UserAgent, config.DelayBetweenRequestsMs, config.DomainSessionIntervalMinutes);
        var results = new List<ProbeSourceJson>();
        // Disabled sources are skipped. Each enabled source is fetched inside its own try, so a
        // failure is recorded and the rest still run; no posting is stored.
        foreach (SourceConfig source in config.Sources.Where(s => s.Enabled))
        {
            try
            {
                List<JobPosting> postings = await SourceFetchers.FetchAsync(source, http, config.SearchProfile);
                results.Add(new ProbeSourceJson(source.Name, source.Type, source.Token, true, postings.Count, null,
                    postings.Take(3).Select(p => p.Title).ToList()));
                await log.WriteLineAsync($"[OK]   {source.Name} ({source.Type}/{source.Token}): {postings.Count} postings");
                foreach (JobPosting p in postings.Take(3)) await log.WriteLineAsync("       - " + p.Title + " | " + p.Location);
            }
            catch (Exception ex)
            {
                results.Add(new ProbeSourceJson(source.Name, source.Type, source.Token, false, 0, ex.Message, []));
                await log.WriteLineAsync($"[FAIL] {source.Name} ({source.Type}/{source.Token}): {ex.Message}");
                await log.WriteLineAsync("       If 404: the board token is wrong. Find it in the company careers page URL");
                await log.WriteLineAsync("       (boards.greenhouse.io/<token>, jobs.lever.co/<token>, jobs.ashbyhq.com/<token>).");
            }
        }
        // The exit code is 2 when at least one source failed and 0 otherwise.
        int failed = results.Count(r => !r.Ok);
        await log.WriteLineAsync(failed == 0 ? "All sources OK." : $"{failed} source(s) failed - fix tokens or set enabled:false.");
        if (json)
            await stdout.WriteLineAsync(CliJson.Serialize(new ProbeJson(CliJson.SchemaVersion, failed, results)));
        return failed == 0 ? CliExitCode.Ok : CliExitCode.SourcesFailed;
    }

    private static int InitCommand(bool json, TextWriter stdout)
    {
        // An existing config is never overwritten; only the printed message differs.
        bool existed = File.Exists(WatcherConfig.ConfigPath);
        if (!existed) WatcherConfig.CreateDefault().Save();
        // JSON mode prints the resolved paths object instead of the prose hints.
        if (json)
        {
            stdout.WriteLine(CliJson.Serialize(CliEnvironment.Paths()));
            return CliExitCode.Ok;
        }
        stdout.WriteLine(existed ? "Config already exists: " + WatcherConfig.ConfigPath : "Wrote default config: " + WatcherConfig.ConfigPath);
        stdout.WriteLine("Fill in searchProfile (targetRoles, preferredTerms, ...) and add sources, run 'jobwatcher probe'");
        stdout.WriteLine("to check them, then schedule 'jobwatcher run'. See https://docs.example/jobwatcher-cli/");
        return CliExitCode.Ok;
    }

    private static async Task<int> DiscoverEmployersCommandAsync(List<string> options, TextWriter log)
    {
        WatcherConfig config = WatcherConfig.Load();
        foreach (string o in options)
        {
            // These flags set the per-run caps to zero on the config loaded here in memory; the
            // config file itself is not saved.
            if (o.Equals("--no-llm", StringComparison.OrdinalIgnoreCase)) config.EmployerDiscovery.MaxLlmClassificationsPerRun = 0;
            else if (o.Equals("--no-enrichment", StringComparison.OrdinalIgnoreCase)) config.EmployerDiscovery.MaxWebsiteEnrichmentsPerRun = 0;
            else throw new UsageException("Unknown discover-employers option '" + o + "'.");
        }
        await using var db = new WatcherDbContext();
        db.EnsureCreatedWithWal();
        using var http = new PoliteHttpClient(config.UserAgent, config.DelayBetweenRequestsMs, config.DomainSessionIntervalMinutes);
        var discovery = new EmployerDiscoveryService();
        // The same database context and client are handed to discovery, which also writes its
        // progress to log.
        EmployerDiscoveryResult result = await discovery.DiscoverAsync(config, db, http, log);
        await log.WriteLineAsync($"Employer discovery: {result.Total} total; {result.Added} added; {result.TierA} Tier A; {result.TierB} Tier B; {result.ValidatedAtsBoards} ATS boards validated.");
        await log.WriteLineAsync("Report: " + result.MarkdownReportPath);
        // Returns 2 only when errors occurred and nothing was added; errors alongside at least one
        // addition still return 0.
        return result.Errors.Count > 0 && result.Added == 0 ? CliExitCode.SourcesFailed : CliExitCode.Ok;
    }

    private static int PathsCommand(bool json, TextWriter stdout)
    {
        PathsJson p = CliEnvironment.Paths();
        if (json)
        {
            stdout.WriteLine(CliJson.Serialize(p));
            return CliExitCode.Ok;
        }
        stdout.WriteLine($"home        {p.Home}  ({p.HomeSource})");
        stdout.WriteLine("config      " + p.Config);
        stdout.WriteLine("database    " + p.Database);
        stdout.WriteLine("reports     " + p.Reports);
        stdout.WriteLine("runs log    " + p.RunsLog);
        stdout.WriteLine("starter     " + p.StarterPack);
        return CliExitCode.Ok;
    }

    /// <summary>
    /// Marks argument mistakes; RunAsync maps it to exit code 64 and appends the usage text.
    /// </summary>
    private sealed class UsageException(string message) : Exception(message);
}
