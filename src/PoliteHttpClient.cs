/*
 * Sends source requests for the watcher through one shared HttpClient, with each hop following a
 * fixed order: lease the domain, wait out the spacing delay, then send. Every public GET or source
 * POST runs inside a domain session. A top-level call opens a session and re-enters itself, and
 * nested calls reuse the open session, so each domain is leased from the gate at most once per
 * session. Redirects are followed by hand so every hop passes the same lease and delay. A 429 or
 * 5xx reply gets one retry after 30 seconds. PostJsonAsync stands apart and uses its own client.
 */
using System.Net;
using System.Text;

namespace JobWatcher;

/// <summary>
/// Shared HTTP client that self-throttles source requests by a configured minimum
/// delay and leases each visited domain through a domain access gate, so the
/// watcher's feed and source polls never exceed a gentle, fixed request rate.
/// </summary>
public sealed class PoliteHttpClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly int _delayMs;
    private readonly DomainAccessGate _domainGate;
    /// <summary>
    /// Lets the very first request go out without waiting.
    /// </summary>
    private bool _firstRequestDone;
    /// <summary>
    /// The nesting count for BeginDomainSession. Requests only proceed when it is above zero, and
    /// the domain set and operation label are reset when it drops back to zero.
    /// </summary>
    private int _sessionDepth;
    /// <summary>
    /// Holds the domains already leased in the current session; it is null whenever no session is
    /// open.
    /// </summary>
    private HashSet<string>? _sessionDomains;
    private string _sessionOperation = "HTTP request";

    /// <param name="userAgent">Identifies the watcher to the supplier.</param>
    /// <param name="delayBetweenRequestsMs">
    /// Minimum wall-clock gap enforced between consecutive source requests from this
    /// client, regardless of which source originated them.
    /// </param>
    public PoliteHttpClient(
        string userAgent,
        int delayBetweenRequestsMs,
        int domainSessionIntervalMinutes = 60,
        string? dbPath = null)
    {
        // HTTP redirects (e.g. 301/302) are not followed automatically by the
        // handler; they are followed manually below so every hop passes the
        // domain gate and the request throttle.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        // Every shared request advertises JSON as the accepted response type, on top of any
        // per-call headers.
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _delayMs = delayBetweenRequestsMs;
        // An interval below one minute, such as 0, is raised to one minute.
        _domainGate = new DomainAccessGate(dbPath ?? WatcherConfig.DbPath,
            TimeSpan.FromMinutes(Math.Max(1, domainSessionIntervalMinutes)));
    }

    public Task<string> GetStringAsync(string url) => GetStringAsync(url, null);

    public async Task<string> GetStringAsync(string url, IReadOnlyDictionary<string, string>? headers)
    {
        // Opens a session labeled with this request and calls itself again. The inner call sees a
        // depth above zero and does the work, and the session closes once it returns.
        if (_sessionDepth == 0)
        {
            using var _ = BeginDomainSession("GET " + url);
            return await GetStringAsync(url, headers);
        }
        using var response = await SendGetFollowingRedirectsAsync(url, headers);
        // A 429 or any 5xx gets exactly one retry after a fixed 30-second pause. The retry goes
        // through the same redirect, lease and delay path, and a second failure throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
        {
            response.Dispose();
            await Task.Delay(TimeSpan.FromSeconds(30));
            using var retry = await SendGetFollowingRedirectsAsync(url, headers);
            retry.EnsureSuccessStatusCode();
            return await retry.Content.ReadAsStringAsync();
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<string> PostSourceJsonAsync(string url, string jsonBody)
    {
        // Works like GetStringAsync: opens a session when none is open and re-enters itself, then
        // retries once after 30 seconds on 429 or 5xx.
        if (_sessionDepth == 0)
        {
            using var _ = BeginDomainSession("POST " + url);
            return await PostSourceJsonAsync(url, jsonBody);
        }
        using var response = await SendPostFollowingRedirectsAsync(url, jsonBody);
        if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
        {
            response.Dispose();
            await Task.Delay(TimeSpan.FromSeconds(30));
            using var retry = await SendPostFollowingRedirectsAsync(url, jsonBody);
            retry.EnsureSuccessStatusCode();
            return await retry.Content.ReadAsStringAsync();
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Posts JSON with an optional bearer token on a separate client and returns
    /// the raw response body, bypassing the shared client's default headers,
    /// throttle and domain gate.
    /// </summary>
    public async Task<string> PostJsonAsync(string url, string jsonBody, string? bearerToken = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(bearerToken))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

        // LLM API calls can legitimately take longer than the shared
        // 30-second HTTP-poll timeout, so a separate client with a longer
        // timeout is used for just this call rather than raising the shared
        // one's timeout across every source.
        using var llmClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        // The request is sent without the shared client's User-Agent, Accept header, delay or
        // domain lease.
        using var response = await llmClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Only the outermost call starts a fresh domain set and sets the operation label; nested calls
    /// keep the outer label and only increase the depth.
    /// </summary>
    public IDisposable BeginDomainSession(string operation)
    {
        if (_sessionDepth == 0)
        {
            _sessionDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _sessionOperation = operation;
        }
        _sessionDepth++;
        return new DomainSession(this);
    }

    private void EnsureDomainLease(string url)
    {
        var domain = DomainAccessGate.NormalizeDomain(url);
        // A domain leased earlier in this session is reused without asking the gate again, so one
        // operation can make several requests to the same site.
        if (_sessionDomains!.Contains(domain)) return;
        var decision = _domainGate.TryAcquire(domain, _sessionOperation);
        // When the gate refuses, the request fails with DomainCooldownException, which carries the
        // domain and the next allowed time, before any wait or send.
        if (!decision.Acquired)
            throw new DomainCooldownException(decision.Domain, decision.NextAllowedUtc);
        _sessionDomains.Add(domain);
    }

    private sealed class DomainSession(PoliteHttpClient owner) : IDisposable
    {
        private PoliteHttpClient? _owner = owner;
        /// <summary>
        /// The exchange clears the owner on the first Dispose, so disposing the same session twice
        /// lowers the depth only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndDomainSession();
    }
    private void EndDomainSession()
    {
        if (--_sessionDepth > 0) return;
        _sessionDomains = null;
        _sessionOperation = "HTTP request";
    }

    /// <summary>
    /// Sends a GET request manually following HTTP 301/302/303/307/308 redirects
    /// (up to 10 hops) rather than relying on the underlying handler's
    /// AllowAutoRedirect, so the caller can see every redirect hop.
    /// Returns the final (non-redirect) response.
    /// </summary>
    private async Task<HttpResponseMessage> SendGetFollowingRedirectsAsync(string url, IReadOnlyDictionary<string, string>? headers = null)
    {
        var current = new Uri(url);
        // Runs at most 11 requests, so up to 10 redirects are followed; if the 11th response is
        // still a redirect, the loop ends and throws.
        for (int redirect = 0; redirect <= 10; redirect++)
        {
            // Each hop leases its own domain, so a redirect to another host needs that host's
            // lease within the same session.
            EnsureDomainLease(current.ToString());
            await WaitForTurnAsync();
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            if (headers is not null)
            {
                foreach (var (key, value) in headers)
                {
                    // Per-call headers are attached to every hop, and an earlier value on the
                    // request for the same name is replaced rather than doubled.
                    request.Headers.Remove(key);
                    request.Headers.TryAddWithoutValidation(key, value);
                }
            }
            var response = await _http.SendAsync(request);
            // A redirect status without a Location header is returned to the caller as it is.
            if (!IsRedirect(response) || response.Headers.Location is null)
                return response;

            // Resolve relative Location headers against the request URI.
            var next = response.Headers.Location.IsAbsoluteUri
                ? response.Headers.Location
                : new Uri(current, response.Headers.Location);
            // Intermediate redirect responses are disposed here; only the final response goes back
            // to the caller.
            response.Dispose();
            current = next;
        }
        throw new HttpRequestException("More than 10 redirects were returned.");
    }

    private async Task<HttpResponseMessage> SendPostFollowingRedirectsAsync(string url, string jsonBody)
    {
        var current = new Uri(url);
        bool post = true;
        for (int redirect = 0; redirect <= 10; redirect++)
        {
            EnsureDomainLease(current.ToString());
            await WaitForTurnAsync();
            using var request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, current);
            if (post)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            var response = await _http.SendAsync(request);
            if (!IsRedirect(response) || response.Headers.Location is null)
                return response;

            // Resolve relative Location headers against the request URI.
            var next = response.Headers.Location.IsAbsoluteUri
                ? response.Headers.Location
                : new Uri(current, response.Headers.Location);
            var statusCode = (int)response.StatusCode;
            response.Dispose();
            current = next;

            // A 301, 302 or 303 switches to a body-less GET for every later hop, while 307 and 308
            // resend the POST with the same JSON body.
            if (statusCode is 301 or 302 or 303)
                post = false; // Redirect converts POST to GET
        }
        throw new HttpRequestException("More than 10 redirects were returned.");
    }

    private static bool IsRedirect(HttpResponseMessage response) =>
        (int)response.StatusCode is 301 or 302 or 303 or 307 or 308;

    /// <summary>
    /// Blocks until at least <see cref="_delayMs"/> has passed since the
    /// previous request from this client (GetStringAsync or
    /// PostSourceJsonAsync), so every call to this method waits its turn rather
    /// than firing back-to-back.
    /// </summary>
    private async Task WaitForTurnAsync()
    {
        // After the first request, every hop waits the full delay regardless of how much time has
        // already passed. For example, with 2000 ms, a request that redirects twice waits 4
        // seconds on its redirect hops alone. A delay of zero or less disables the spacing.
        if (_firstRequestDone && _delayMs > 0)
            await Task.Delay(_delayMs);
        _firstRequestDone = true;
    }

}
