/*
 * Defines the shape of config.json and loads it from a home directory chosen by override, then
 * environment variable, then user profile. Load creates a default file on first run and
 * deserializes it case-insensitively. It turns profile matching off when the file has no
 * searchProfile section. It then merges the built-in sources and, when the search profile allows
 * it, the starter pack's sources and directories. Merging only appends entries missing by name (or
 * by URL for directories), so edits to existing rows survive. The merged catalog stays in memory;
 * only Save writes the file.
 */
using System.Text.Json.Serialization;

namespace JobWatcher;

/// <summary>One source entry from config.json.</summary>
public sealed class SourceConfig
{
    /// <summary>
    /// Also the identity used to decide whether a built-in source is already present. Matching
    /// ignores case, so renaming a built-in source causes it to be added again on the next Load.
    /// </summary>
    public required string Name { get; set; }
    public required string Type { get; set; }   // remotive | greenhouse | lever | ashby | workable | smartrecruiters | workday | ycjobs
    public string Token { get; set; } = "";     // greenhouse / lever / ashby board token
    public string Host { get; set; } = "";      // workday: e.g. "globant" (globant.wd3.myworkdayjobs.com)
    public string Site { get; set; } = "";      // workday: e.g. "Globant"
    public string Query { get; set; } = "";     // multi-query sources: semicolon-separated keywords
    public string Location { get; set; } = "";  // multi-query sources: location / country code
    public int MaximumAgeDays { get; set; } = 7; // provider-side date filter — freshness lives in the SOURCE, so no run has to re-enrich stale jobs
    public string ApiKeyEnvironmentVariable { get; set; } = "";  // paid API source only: never store keys in config.json
    public string UserAgentEnvironmentVariable { get; set; } = "";
    /// <summary>
    /// Disabling a built-in source keeps its row, so the merge will not re-add it; deleting a
    /// built-in row brings it back on the next Load.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool IncludeRemote { get; set; }      // Workday: include remote postings (off by default, a local job search)
    public int PollIntervalMinutes { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>SMTP settings for sending the report. Leave disabled unless needed.</summary>
public sealed class EmailConfig
{
    /// <summary>
    /// When true, the worker sends each report over SMTP with SSL always on; send failures are
    /// logged and the report stays on disk.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public string SmtpHost { get; set; } = "smtp.gmail.com";
    public int SmtpPort { get; set; } = 587;
    /// <summary>
    /// Also used as the SMTP login and as the From address of the message.
    /// </summary>
    public string User { get; set; } = "";        // your sending address
    public string AppPassword { get; set; } = ""; // an app password, NOT your normal password
    public string To { get; set; } = "";          // where reports get sent
}

/// <summary>
/// Passed to the optional ranking step whose notes are appended to a report; the default endpoint
/// is an HTTP loopback address.
/// </summary>
public sealed class LlmConfig
{
    /// <summary>Off by default. Enable only after reviewing the resume/prompt exposure and budget.</summary>
    public bool Enabled { get; set; }
    public string Endpoint { get; set; } = "http://127.0.0.1:11434/v1";
    public string Model { get; set; } = "";
    public string ApiKey { get; set; } = "";
}

/// <summary>
/// Limits for the employer discovery stages. The worker passes MaxEmployerResearchPerRun and
/// MaxHarvestValidationsPerRun as per-run caps, and uses HarvestJobLinks to switch the validation
/// stage on or off.
/// </summary>
public sealed class EmployerDiscoveryConfig
{
    public bool Enabled { get; set; } = true;
    public int DirectoryRefreshDays { get; set; } = 30;
    public int MaxWebsiteEnrichmentsPerRun { get; set; } = 12;
    public int MaxLlmClassificationsPerRun { get; set; } = 60;
    public int MinimumPollingScore { get; set; } = 55;
    public int MaxEmployerPollsPerRun { get; set; } = 4;
    /// <summary>Per-employer probes, boards, and harvests combined — the wall-clock budget across 200+ employers.</summary>
    public int MaxEmployerResearchPerRun { get; set; } = 4;
    /// <summary>Extract company job-page links from unclassified employer sites (host->provider needs 3 board URLs).</summary>
    public bool HarvestJobLinks { get; set; } = true;
    /// <summary>Harvested boards are unvetted (and any regex-matching href counts); cap fetches for validation.</summary>
    public int MaxHarvestValidationsPerRun { get; set; } = 3;
    public int HighValuePollIntervalHours { get; set; } = 2;
    public int EmployerPollIntervalHours { get; set; } = 4;
    public int LargeFeedPollIntervalHours { get; set; } = 12;
    public int LargeFeedPostingThreshold { get; set; } = 500;
    public bool ClassifyWithLocalLlm { get; set; } = true;
    /// <summary>
    /// Starter-pack directories are merged into this list by AddDirectoryIfMissing.
    /// </summary>
    public List<EmployerDirectoryConfig> Directories { get; set; } = [];
}

/// <summary>One employer-discovery website and how to find employer homepage/careers URLs.</summary>
public sealed class EmployerDirectoryConfig
{
    /// <summary>
    /// Name and Url both identify a directory when merging: a starter entry that matches either one
    /// is not added again.
    /// </summary>
    public required string Name { get; set; }
    public required string Url { get; set; }
    public string Kind { get; set; } = "growthzone";
    public int BaseScore { get; set; } = 45;
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Filled from a matching starter entry only while blank, so tags the user set are kept.
    /// </summary>
    public string Tags { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>True when this row came from the shipped starter-pack directory list.</summary>
    public bool IsBuiltInStarter { get; set; }
}

/// <summary>What config.json looks like.</summary>
public sealed class WatcherConfig
{
    /// <summary>
    /// Read only when HomeDirOverride is unset or blank.
    /// </summary>
    public const string HomeEnvironmentVariable = "JOBWATCHER_HOME";

    /// <summary>Runtime/test override for the durable home directory.</summary>
    [JsonIgnore]
    public static string? HomeDirOverride { get; set; }

    /// <summary>Durable local state root. Tests use JOBWATCHER_HOME or HomeDirOverride.</summary>
    [JsonIgnore]
    public static string HomeDir
    {
        // Resolved on every access in the order override, environment variable, then a JobWatcher
        // folder under the user profile. Relative values are made absolute against the current
        // directory. Config, database, reports, lock file and starter pack all derive from it, so
        // changing the override redirects all of them.
        get
        {
            if (!string.IsNullOrWhiteSpace(HomeDirOverride)) return Path.GetFullPath(HomeDirOverride);
            var configured = Environment.GetEnvironmentVariable(HomeEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
            var root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(root, "JobWatcher");
        }
    }

    [JsonIgnore] public static string ConfigPath => Path.Combine(HomeDir, "config.json");
    [JsonIgnore] public static string DbPath => Path.Combine(HomeDir, "jobwatcher.db");
    [JsonIgnore] public static string ReportsDir => Path.Combine(HomeDir, "reports");
    /// <summary>
    /// Sent by the shared HTTP client that the worker builds from this config.
    /// </summary>
    public string UserAgent { get; set; } = "JobWatcher/1.0 (personal job-alert tool for a single user; low volume)";
    public int DelayBetweenRequestsMs { get; set; } = 2000;        // polite pause between hits to any site
    public int DomainSessionIntervalMinutes { get; set; } = 60;    // max session restart rate per provider domain
    public int StaticSourcePollIntervalMinutes { get; set; } = 60; // remote APIs / recurring feeds
    public int DesktopPollingIntervalMinutes { get; set; } = 60;
    public int RecentBackfillDays { get; set; } = 14;
    public double DailyApiSpendCapUsd { get; set; } = 1.00;
    public List<string> Include { get; set; } = [];                // broad lead inclusion; evaluation decides fit
    public List<string> RequireAlso { get; set; } = [];            // strict seniority/tech constraints
    public List<string> Exclude { get; set; } = [];                // hard deal-breakers (onsite-only, release-mode...)
    public List<SourceConfig> Sources { get; set; } = [];
    public EmailConfig Email { get; set; } = new();
    public LlmConfig Llm { get; set; } = new();
    public EmployerDiscoveryConfig EmployerDiscovery { get; set; } = new();
    public SearchProfileConfig SearchProfile { get; set; } = new();

    public static WatcherConfig Load()
    {
        if (!File.Exists(ConfigPath)) CreateDefault().Save();  // first run: drop in a working starter config
        var raw = File.ReadAllText(ConfigPath);
        using var root = System.Text.Json.JsonDocument.Parse(raw);
        // TryGetProperty is case-sensitive, so this looks for the exact camel-case key that Save
        // writes.
        var hadSearchProfile = root.RootElement.TryGetProperty("searchProfile", out _);
        // A file containing only JSON null throws rather than yielding defaults.
        var cfg = System.Text.Json.JsonSerializer.Deserialize<WatcherConfig>(raw, JsonOpts)
                  ?? throw new InvalidOperationException($"Config at {ConfigPath} deserialized to null.");
        if (!hadSearchProfile)
            cfg.SearchProfile = new SearchProfileConfig { UseProfileMatching = false };
        // Keep the built-in catalog current for installs whose config.json was captured before newer sources
        // existed; missing entries are appended without overwriting existing user configuration.
        cfg.EnsureBuiltInCatalog();
        return cfg;
    }

    public void Save()
    {
        Directory.CreateDirectory(HomeDir);
        // Writes camelCase with indentation and replaces the whole file.
        File.WriteAllText(ConfigPath, System.Text.Json.JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>
    /// A bare instance with empty source and keyword lists and default nested settings; Load adds
    /// the built-in sources, not this method.
    /// </summary>
    public static WatcherConfig CreateDefault() => new();

    /// <summary>
    /// Adds missing built-in API sources without overwriting existing configuration.
    /// Later one-off sources can then be edited in config.json and remain intact.
    /// </summary>
    private void EnsureBuiltInCatalog()
    {
        // The query joins at most the first four target roles with semicolons; for example, roles
        // A, B, C, D, E give "A;B;C;D".
        AddSourceIfMissing(new SourceConfig
        {
            Name = "Himalayas Remote Jobs",
            Type = "himalayas",
            Query = string.Join(";", SearchProfile.TargetRoles.Take(4)),
            Location = "US",
            Enabled = true,
            PollIntervalMinutes = 1440,
            Note = "Free Himalayas search API (himalayas.app/api); data refreshes daily. Query = semicolon-separated keywords (empty: software engineer). Terms: link back to Himalayas and credit it as the source."
        });
        AddSourceIfMissing(new SourceConfig
        {
            Name = "Remotive Software Jobs",
            Type = "remotive",
            Query = "software-dev",
            Enabled = true,
            PollIntervalMinutes = 360,
            Note = "Free Remotive API: max 4 calls a day, listings delayed 24h. Terms: link back to Remotive and credit it as the source."
        });
        AddSourceIfMissing(new SourceConfig
        {
            Name = "Hacker News Who Is Hiring",
            Type = "hnhiring",
            Enabled = true,
            PollIntervalMinutes = 720,
            Note = "Newest monthly 'Ask HN: Who is hiring?' thread via the public Algolia HN API (two requests per poll)."
        });
        AddSourceIfMissing(new SourceConfig
        {
            Name = "Y Combinator Remote Software Jobs",
            Type = "ycjobs",
            Enabled = true,
            PollIntervalMinutes = 360,
            Note = "One public YC remote-software listing page per poll; individual job pages are not crawled."
        });

        // The built-in API sources above are always merged; the starter pack is read from disk
        // only when this flag is set.
        if (!SearchProfile.IncludeBuiltInStarterEmployers) return;

        var pack = StarterPack.Load();
        foreach (var source in pack.Sources)
            AddSourceIfMissing(source);
        foreach (var directory in pack.Directories)
            AddDirectoryIfMissing(directory);
    }

    private void AddSourceIfMissing(SourceConfig source)
    {
        if (!Sources.Any(existing =>
                existing.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase)))
            Sources.Add(source);
    }

    /// <summary>Add a starter directory by Name or Url; if a custom row already exists, mark it starter-owned.</summary>
    private void AddDirectoryIfMissing(EmployerDirectoryConfig directory)
    {
        // The first row matching by Name or by Url wins.
        var existing = EmployerDiscovery.Directories.FirstOrDefault(row =>
            row.Name.Equals(directory.Name, StringComparison.OrdinalIgnoreCase) ||
            row.Url.Equals(directory.Url, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            EmployerDiscovery.Directories.Add(directory);
            return;
        }

        // The existing row keeps its URL, kind, score and enabled state; only empty tags are
        // filled in.
        if (string.IsNullOrWhiteSpace(existing.Tags))
            existing.Tags = directory.Tags;
        // OR-assignment only ever sets the flag, so a row once marked starter-owned stays marked.
        existing.IsBuiltInStarter |= directory.IsBuiltInStarter;
    }

    /// <summary>
    /// Same camelCase, case-insensitive settings as StarterPack.JsonOptions.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
}
