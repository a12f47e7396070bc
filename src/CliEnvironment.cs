/*
 * Builds the snapshots printed by the paths and version commands, each stamped with schema version
 * 1. Paths reads every location from WatcherConfig, puts the runs log under the home directory,
 * and reports which source chose that home. VersionInfo pairs the build version with the running
 * framework and OS descriptions.
 */
using System.Runtime.InteropServices;

namespace JobWatcher;

/// <summary>
/// Shared CLI snapshots for `paths --json` and `version --json`.
/// </summary>
public static class CliEnvironment
{
    /// <summary>
    /// Where the home directory came from — `--home` (the home directory
    /// override), else the JOBWATCHER_HOME env var, else the computed default.
    /// </summary>
    public static string HomeSource
    {
        get
        {
            // The command-line override wins even when the environment variable is also set, and a
            // whitespace-only value counts as unset in both checks.
            if (!string.IsNullOrWhiteSpace(WatcherConfig.HomeDirOverride))
            {
                return "--home";
            }
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("JOBWATCHER_HOME")))
            {
                return "JOBWATCHER_HOME";
            }
            // Neither the override nor the environment variable is set, so the home path comes
            // from the computed default.
            return "default";
        }
    }

    /// <summary>
    /// The state layout as reported by `jobwatcher paths --json`: where the
    /// watcher's config, database, reports, log and pack live. Paths are
    /// resolved through <see cref="WatcherConfig"/>.
    /// </summary>
    public static PathsJson Paths() => new(
        SchemaVersion: CliJson.SchemaVersion,
        Home: WatcherConfig.HomeDir,
        HomeSource: HomeSource,
        Config: WatcherConfig.ConfigPath,
        Database: WatcherConfig.DbPath,
        Reports: WatcherConfig.ReportsDir,
        RunsLog: Path.Combine(WatcherConfig.HomeDir, "runs.log"),
        StarterPack: StarterPack.DefaultPath);

    /// <summary>
    /// Build version + runtime as reported by `jobwatcher version --json`.
    /// </summary>
    public static VersionJson VersionInfo() => new(
        SchemaVersion: CliJson.SchemaVersion,
        Version: CliJson.Version,
        Runtime: RuntimeInformation.FrameworkDescription,
        Os: RuntimeInformation.OSDescription);
}
