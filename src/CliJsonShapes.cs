using System.Text.Json.Serialization;

namespace JobWatcher;

// ============================================================
// Machine-readable `--json` response shapes (schema_version 1).
// ============================================================

/// <summary>Probe result per source, for `jobwatcher probe --json`.</summary>
public sealed record ProbeSourceJson(
    string Name,
    string Type,
    string Token,
    bool Ok,
    int Postings,
    string? Error,
    IReadOnlyList<string> SampleTitles);

/// <summary>
/// Response shape for `jobwatcher probe --json`. <see cref="Failed"/> counts
/// the sources whose fetch did not succeed.
/// </summary>
public sealed record ProbeJson(
    [property: JsonPropertyOrder(0)] int SchemaVersion,
    [property: JsonPropertyOrder(1)] int Failed,
    [property: JsonPropertyOrder(2)] IReadOnlyList<ProbeSourceJson> Sources);

/// <summary>
/// Response shape for `jobwatcher paths --json` — where the watcher state,
/// config, database, reports, and run log live.
/// </summary>
public sealed record PathsJson(
    int SchemaVersion,
    string Home,
    string HomeSource,
    string Config,
    string Database,
    string Reports,
    string RunsLog,
    string StarterPack);

/// <summary>Response shape for `jobwatcher version --json`.</summary>
public sealed record VersionJson(
    int SchemaVersion,
    string Version,
    string Runtime,
    string Os);

/// <summary>Error envelope for any failing --json command.</summary>
public sealed record ErrorJson(int SchemaVersion, int ExitCode, string Error);
