/*
 * Reads flagged postings for the matches view in one no-tracking query. It filters on the match
 * flag and the score floor, adds an optional first-seen cut, sorts newest first and caps the row
 * count.
 */
using Microsoft.EntityFrameworkCore;

namespace JobWatcher;

/// <summary>
/// Shared `matches` read path: flagged postings at or above a score floor,
/// newest first, bounded.
/// </summary>
public static class MatchQuery
{
    /// <summary>
    /// Flagged postings, newest first then best score, bounded by
    /// <paramref name="limit"/>. <paramref name="sinceUtc"/> is the optional
    /// first-seen cut; <paramref name="minimumScore"/> the score floor.
    /// </summary>
    public static async Task<List<SeenPosting>> LoadAsync(
        WatcherDbContext db,
        DateTime? sinceUtc,
        int minimumScore,
        int limit,
        CancellationToken cancellationToken = default)
    {
        var query = db.SeenPostings
            .AsNoTracking()
            .Where(p => p.IsMatch && p.RuleScore >= minimumScore);

        // A null cut skips the date filter, so every flagged posting at or above the floor
        // qualifies.
        if (sinceUtc.HasValue)
        {
            query = query.Where(p => p.FirstSeenUtc >= sinceUtc.Value);
        }

        // Postings seen at the same moment are ordered by higher score. Take runs after sorting,
        // so the cap keeps the newest rows, and a limit of zero returns an empty list.
        return await query
            .OrderByDescending(p => p.FirstSeenUtc)
            .ThenByDescending(p => p.RuleScore)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }
}
