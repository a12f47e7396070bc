namespace JobWatcher;

/// <summary>
/// How one scheduled cycle ended, for schedulers and supervisors (no process exit).
/// </summary>
public sealed record CycleOutcome(
    int ExitCode,
    DateTime StartedUtc,
    bool Skipped,
    RunResult? Result,
    string? ReportPath);
