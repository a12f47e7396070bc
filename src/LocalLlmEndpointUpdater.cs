/*
 * Repoints the watcher's language-model settings at a server on the given IP address, along with
 * matching endpoint rows in a companion helper's SQLite database. It probes the server's model
 * list, picks a model and saves the watcher config. It then rewrites only those rows that still
 * hold the previous base URL and reports what changed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JobWatcher;

/// <summary>
/// Updates JobWatcher and LlmHelper to use the same local Ollama endpoint.
/// </summary>
public static class LocalLlmEndpointUpdater
{
    public static async Task<string> UpdateAsync(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress, out var address))
            throw new ArgumentException(
                $"'{ipAddress}' is not a valid IP address.", nameof(ipAddress));

        // An IPv6 address goes in brackets, as a URL host requires.
        var baseUrl = address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"http://[{address}]:11434" : $"http://{ipAddress}:11434";
        var modelNames = new List<string>();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var doc = JsonDocument.Parse(
                await http.GetStringAsync($"{baseUrl}/api/tags"));
            if (doc.RootElement.TryGetProperty("models", out var models))
            {
                // Entries with no name, or an empty name, are skipped.
                modelNames.AddRange(models.EnumerateArray()
                    .Select(m => m.TryGetProperty("name", out var name)
                        ? name.GetString() ?? "" : "")
                    .Where(name => name.Length > 0));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException)
        {
            // The shared config still gets a sensible default if the endpoint is
            // momentarily unavailable during setup.
        }

        // Preference order is an exact gpt-oss:20b, then gemma4:26b, then the first name not
        // containing "embed". If none applies, gemma4:26b is used even when nothing was
        // discovered.
        var model = modelNames.FirstOrDefault(m =>
            m.Equals("gpt-oss:20b", StringComparison.OrdinalIgnoreCase)) ??
            modelNames.FirstOrDefault(m =>
                m.Equals("gemma4:26b", StringComparison.OrdinalIgnoreCase)) ??
            modelNames.FirstOrDefault(m => !m.Contains("embed",
                StringComparison.OrdinalIgnoreCase)) ?? "gemma4:26b";

        var config = WatcherConfig.Load();
        // This value is read before the endpoint is overwritten, because the database update
        // matches rows on it.
        var oldBaseUrl = OllamaBase(config.Llm.Endpoint);
        config.Llm.Endpoint = $"{baseUrl}/v1";
        config.Llm.Model = model;
        config.Save();

        var appData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        var dbPath = Path.Combine(appData, "LlmHelper", "LlmHelper.db");
        // When the database file does not exist the method returns early, and the config saved
        // above stays changed.
        if (!File.Exists(dbPath))
            return $"Updated JobWatcher config; LlmHelper database not found at {dbPath}.";

        using var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // With no discovered models ModelsCsv is left untouched, so a failed probe does not wipe
        // the stored list. The list is written newline-separated.
        command.CommandText = modelNames.Count == 0
            ? """
            UPDATE LocalLlmEndpoints
            SET BaseUrl = $baseUrl
            WHERE rtrim(lower(BaseUrl), '/') = $oldBaseUrl;
            """
            : """
            UPDATE LocalLlmEndpoints
            SET BaseUrl = $baseUrl, ModelsCsv = $models
            WHERE rtrim(lower(BaseUrl), '/') = $oldBaseUrl;
            """;
        command.Parameters.AddWithValue("$baseUrl", baseUrl);
        command.Parameters.AddWithValue("$oldBaseUrl", oldBaseUrl);
        command.Parameters.AddWithValue("$models", string.Join('\n', modelNames));
        var rows = command.ExecuteNonQuery();

        return $"Updated JobWatcher config and {rows} LlmHelper endpoint row(s) that used {oldBaseUrl} to {baseUrl}; " +
            $"selected model {model}; discovered {modelNames.Count} model(s).";
    }

    private static string OllamaBase(string endpoint)
    {
        var value = endpoint.Trim().TrimEnd('/');
        if (value.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            value = value[..^3];
        return value.ToLowerInvariant();
    }
}
