/*
 * Shared pieces of the tests: the one collection that every test calling Cli.RunAsync joins
 * (WatcherConfig.HomeDirOverride is process-wide), a temporary home folder and a runner that
 * captures both writers of one CLI call.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace JobWatcher.Tests;

[CollectionDefinition("Cli", DisableParallelization = true)]
public sealed class CliCollection;

public sealed class TempHome : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("jobwatcher-test-").FullName;

    public string DbPath => System.IO.Path.Combine(Dir, "jobwatcher.db");

    public string File(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>
    /// Writes config.json with the README's sample search profile, no delay between requests and
    /// whatever the test changes.
    /// </summary>
    public void WriteConfig(Action<WatcherConfig>? change = null)
    {
        var config = new WatcherConfig
        {
            DelayBetweenRequestsMs = 0,
            SearchProfile = new SearchProfileConfig
            {
                CandidateSummary = "Backend engineer with C#, .NET, PostgreSQL and Azure experience.",
                TargetRoles = ["software engineer", "backend engineer", "backend developer", ".NET developer"],
                PreferredTerms = ["C#", ".NET", "PostgreSQL", "Azure"],
                NegativeTitleTerms = ["intern", "manager", "sales"],
                PreferredLocations = ["Seattle"],
                IncompatibleRemoteTerms = ["EU only", "Europe only"]
            }
        };
        change?.Invoke(config);
        WatcherConfig.HomeDirOverride = Dir;
        try { config.Save(); }
        finally { WatcherConfig.HomeDirOverride = null; }
    }

    /// <summary>One CLI call against this home; returns the exit code and what each writer got.</summary>
    public async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        int code = await Cli.RunAsync([.. args, "--home", Dir], stdout, stderr);
        return (code, stdout.ToString(), stderr.ToString());
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
