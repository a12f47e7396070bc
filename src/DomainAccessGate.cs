/*
 * Enforces a per-domain cool-down. TryAcquire reduces the input to a host name, holds an exclusive
 * lock file beside the database, and reads that domain's next-allowed time from SQLite. If that
 * time is still in the future, it refuses. Otherwise it stores now plus the minimum interval and
 * grants the lease. The lock keeps this read-then-write step from interleaving across concurrent
 * runs.
 */

namespace JobWatcher;

public sealed record DomainLeaseDecision(bool Acquired, string Domain, DateTime NextAllowedUtc);

public sealed class DomainCooldownException(string domain, DateTime nextAllowedUtc)
    : Exception($"{domain} is cooling down until {nextAllowedUtc:yyyy-MM-dd HH:mm:ss} UTC")
{
    public string Domain { get; } = domain;
    public DateTime NextAllowedUtc { get; } = nextAllowedUtc;
}

public sealed class DomainAccessGate(string dbPath, TimeSpan minimumInterval)
{
    private readonly string _dbPath = dbPath;
    private readonly string _lockPath = dbPath + ".domain-access.lock";
    private readonly TimeSpan _minimumInterval = minimumInterval;

    public DomainLeaseDecision TryAcquire(string urlOrDomain, string operation, DateTime? nowUtc = null)
    {
        var domain = NormalizeDomain(urlOrDomain);
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();

        using var stream = AcquireLock();
        using var db = new WatcherDbContext(_dbPath);
        db.EnsureCreatedWithWal();

        var row = db.DomainAccessStates.SingleOrDefault(state => state.Domain == domain);
        // A missing row, a null time, or a time equal to now all count as free; a refusal returns
        // the stored time and leaves the row unchanged.
        if (row?.NextAllowedUtc is { } nextAllowedUtc && nextAllowedUtc > now)
            return new DomainLeaseDecision(false, domain, nextAllowedUtc);

        var next = now.Add(_minimumInterval);
        row ??= new DomainAccessState { Domain = domain };
        row.LastSessionUtc = now;
        row.NextAllowedUtc = next;
        row.LastOperation = operation;
        // A new row is detached until it is added, while a loaded row is already tracked, so only
        // inserts need Add.
        if (db.Entry(row).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            db.DomainAccessStates.Add(row);
        db.SaveChanges();
        return new DomainLeaseDecision(true, domain, next);
    }

    public static string NormalizeDomain(string urlOrDomain)
    {
        var text = urlOrDomain.Trim();
        // A bare name such as "example.com" is not an absolute URI, so it is retried with an https
        // scheme in front.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
            !Uri.TryCreate($"https://{text}", UriKind.Absolute, out uri))
            throw new ArgumentException($"'{urlOrDomain}' is not a valid URL or domain.", nameof(urlOrDomain));

        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    private FileStream AcquireLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
        // After 100 failed attempts 50 ms apart (about five seconds), the next IOException
        // propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // FileShare.None makes other opens fail while this stream lives, and disposing it
                // releases the lock.
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, bufferSize: 1);
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(50);
            }
        }
    }
}
