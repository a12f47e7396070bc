namespace JobWatcher;

/// <summary>
/// Closed-set location compatibility used by evaluation and strict operational reports.
/// </summary>
/// <remarks>
/// A missing value is treated as unknown compatibility.
/// </remarks>
public enum JobLocationCompatibility
{
    /// <summary>No corpus or source evidence determines location compatibility.</summary>
    Unknown = 0,

    /// <summary>The role is fully remote or is present in every required location.</summary>
    Compatible = 1,

    /// <summary>No required location is met by corpus/source evidence.</summary>
    Incompatible = 2
}
