/*
 * Picks the adapter for one configured source by its Type, ignoring case, and returns the postings
 * it read. Every fetch runs inside one domain session of the shared client, so an adapter that
 * makes several requests to the same host (several queries, a listing and its detail pages) leases
 * that host once. A type with no adapter throws NotSupportedException naming the type, which the
 * callers record as a failed source.
 */
namespace JobWatcher;

public static class SourceFetchers
{
    public static async Task<List<JobPosting>> FetchAsync(
        SourceConfig source, PoliteHttpClient http, SearchProfileConfig profile, SourceFetchContext? context = null)
    {
        using var session = http.BeginDomainSession($"Source poll: {source.Name}");
        return source.Type.ToLowerInvariant() switch
        {
            "himalayas" => await AggregatorFetchers.FetchHimalayasAsync(source, http),
            "remotive" => await AggregatorFetchers.FetchRemotiveAsync(source, http),
            "hnhiring" => await AggregatorFetchers.FetchHackerNewsHiringAsync(http),
            "greenhouse" => await BoardFetchers.FetchGreenhouseAsync(source, http),
            "lever" => await BoardFetchers.FetchLeverAsync(source, http),
            "ashby" => await BoardFetchers.FetchAshbyAsync(source, http),
            "workable" => await BoardFetchers.FetchWorkableAsync(source, http),
            "smartrecruiters" => await BoardFetchers.FetchSmartRecruitersAsync(source, http),
            "workday" => await BoardFetchers.FetchWorkdayAsync(source, http),
            "breezy" => await BoardFetchers.FetchBreezyAsync(source, http),
            "recruitee" => await BoardFetchers.FetchRecruiteeAsync(source, http),
            "icims" => await BoardFetchers.FetchIcimsAsync(source, http),
            "directemployers" => await BoardFetchers.FetchDirectEmployersAsync(source, http),
            // Without a context (probe) a fresh one applies: nothing detailed yet, the default budget.
            "ycjobs" => await YcJobsFetcher.FetchAsync(http, profile, context ?? new SourceFetchContext()),
            _ => throw new NotSupportedException($"Source type '{source.Type}' has no adapter.")
        };
    }
}
