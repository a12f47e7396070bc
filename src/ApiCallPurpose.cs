namespace JobWatcher;

/// <summary>
/// Known values for <see cref="ApiCallLog.Purpose"/>.
/// </summary>
public static class ApiCallPurpose
{
    /// <summary>The locked deterministic evaluation profile and replicates.</summary>
    public const string Evaluation = "evaluation";

    /// <summary>Diagnostic autonomous discovery. Unlike Evaluation it may intentionally change on every
    /// run, so its quality and cost must never be confused with the fixed matched comparison.</summary>
    public const string Discovery = "discovery";
}

/// <summary>
/// Whether the recorded dollar amount came from provider usage or a documented token estimate.
/// </summary>
public static class ApiCostSource
{
    /// <summary>Cost produced by the provider response or provider trace.</summary>
    public const string Reported = "reported";

    /// <summary>Cost computed locally from tokens and a price table.</summary>
    public const string Estimated = "estimated";

    /// <summary>Cost imported for rows written before exact reporting was captured.</summary>
    public const string Backfilled = "backfilled";
}
