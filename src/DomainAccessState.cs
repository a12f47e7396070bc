/*
 * Stores one row per host, unique by Domain: when it was last used, by which operation, and when
 * next allowed.
 */
namespace JobWatcher;

/// <summary>Per-host rate-limit state.</summary>
public sealed class DomainAccessState
{
    public int Id { get; set; }
    public required string Domain { get; set; }
    public DateTime? LastSessionUtc { get; set; }
    public DateTime? NextAllowedUtc { get; set; }
    /// <summary>
    /// Which operation last used the domain.
    /// </summary>
    public string LastOperation { get; set; } = "";
}
