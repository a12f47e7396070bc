namespace JobWatcher;

/// <summary>
/// Process exit codes for the JobWatcher CLI.
/// </summary>
public static class CliExitCode
{
    /// <summary>Success. For read commands this includes the valid-empty outcome (0 jobs matched).</summary>
    public const int Ok = 0;

    /// <summary>Unexpected failure — an exception escaped a command handler.</summary>
    public const int Error = 1;

    /// <summary>
    /// <c>run</c> completed but some sources failed, and no source succeeded.
    /// </summary>
    public const int SourcesFailed = 2;

    /// <summary>Invalid usage (unknown command, missing required argument, bad flag value).</summary>
    public const int Usage = 64;
}
