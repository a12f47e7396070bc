/*
 * Loads an optional curated bundle of sources, employer directories, employers and ATS hints from
 * starter-pack.json in the home directory. Load falls back to an empty pack when the file is
 * absent. Parse flags every directory as built-in, and WatcherConfig keeps that flag when it
 * merges starter directories into the user's config.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JobWatcher;

/// <summary>A larger curated list, separate from default config creation.</summary>
public sealed class StarterPack
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public string Name { get; set; } = "";
    public List<SourceConfig> Sources { get; set; } = [];
    public List<EmployerDirectoryConfig> Directories { get; set; } = [];
    public List<DiscoveredEmployer> Employers { get; set; } = [];
    public List<EmployerAtsHint> AtsHints { get; set; } = [];

    [JsonIgnore] public static string DefaultPath => Path.Combine(WatcherConfig.HomeDir, "starter-pack.json");
    [JsonIgnore] public bool IsEmpty => Sources.Count == 0 && Directories.Count == 0 && Employers.Count == 0 && AtsHints.Count == 0;

    public static StarterPack Load(string? path = null)
    {
        path ??= DefaultPath;
        // No file means an empty pack, so IsEmpty is true and nothing gets merged.
        if (!File.Exists(path)) return new StarterPack();
        return Parse(File.ReadAllText(path));
    }

    public static StarterPack Parse(string json)
    {
        // A file holding only the JSON literal null yields an empty pack rather than null.
        var pack = JsonSerializer.Deserialize<StarterPack>(json, JsonOptions) ?? new StarterPack();
        // Mark directories that came from the shipped starter pack.
        foreach (var directory in pack.Directories) directory.IsBuiltInStarter = true;
        return pack;
    }
}
