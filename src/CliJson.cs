/*
 * Shared JSON settings and version lookup for the CLI's printed output; every artifact goes
 * through Serialize as indented camelCase text.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JobWatcher;

// Contract version of every JSON artifact the CLI prints.
public static class CliJson
{
    public const int SchemaVersion = 1;
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    public static string Serialize<T>(T value)
        => JsonSerializer.Serialize(value, Options);

    public static string Version
    {
        get
        {
            // Prefers the informational version, then the assembly version, then 0.0.0 when
            // neither is set.
            string? version = typeof(CliJson).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return version ?? (typeof(CliJson).Assembly.GetName().Version?.ToString() ?? "0.0.0");
        }
    }
}
