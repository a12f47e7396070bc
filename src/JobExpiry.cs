/*
 * Decides whether a fetched posting is expired by running four checks in a fixed order, where the
 * first hit wins: a closed-job marker in the final URL's path or query, a redirect from a numbered
 * posting up to an ancestor path on the same host, a closed-posting phrase near the start of the
 * visible text, and a validThrough date in the raw markup that has passed. Only Classify is
 * public, and its helpers and generated regexes hold no state.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace JobWatcher;

/// <summary>
/// Decides whether a posting has been removed or closed, from the final
/// address the site redirected to, the visible page text and any
/// validThrough date in the page.
/// </summary>
public static partial class JobExpiry
{
    /// <summary>
    /// Only this many leading characters of the visible text are searched for closed phrases, so a
    /// matching phrase further down the page does not mark the posting expired.
    /// </summary>
    public const int PhraseWindowCharacters = 2000;

    public static ExpiryVerdict Classify(string requestedUrl, string finalUrl,
        string html, DateTime nowUtc)
    {
        // The URL checks run only when the final address parses as absolute. Otherwise
        // classification falls through to the page text.
        if (Uri.TryCreate(finalUrl, UriKind.Absolute, out var final))
        {
            var marker = ExpiredUrlMarker().Match(final.PathAndQuery);
            if (marker.Success)
                return new ExpiryVerdict(true,
                    $"the site redirected to a closed-job address ({marker.Value})");

            if (Uri.TryCreate(requestedUrl, UriKind.Absolute, out var requested) &&
                RedirectedToParent(requested, final))
                return new ExpiryVerdict(true,
                    $"the job link now redirects to {final.GetLeftPart(UriPartial.Path)}");
        }

        var text = VisibleText(html);
        var window = text.Length <= PhraseWindowCharacters ? text
            : text[..PhraseWindowCharacters];
        var phrase = ClosedPhrase().Match(window);
        if (phrase.Success)
            return new ExpiryVerdict(true, $"the page says \"{phrase.Value}\"");

        // validThrough is read from the raw markup, not the visible text, because VisibleText
        // strips script blocks and a value inside one would be lost. Unparseable dates are
        // skipped, and one passed date is enough.
        foreach (Match match in ValidThrough().Matches(html))
        {
            if (!DateTimeOffset.TryParse(match.Groups["date"].Value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var validThrough))
                continue;
            // A one-day grace applies. A date two days before nowUtc marks the posting expired,
            // but one only twelve hours earlier does not. A date without an offset is read as UTC.
            if (validThrough.UtcDateTime < nowUtc.AddDays(-1))
                return new ExpiryVerdict(true,
                    $"the posting's validThrough date {validThrough:yyyy-MM-dd} has passed");
        }
        return ExpiryVerdict.Open;
    }

    // Only named steps toward the parent, never an arbitrary slug change.
    private static bool RedirectedToParent(Uri requested, Uri final)
    {
        if (!requested.Host.Equals(final.Host, StringComparison.OrdinalIgnoreCase))
            return false;
        var from = requested.AbsolutePath.TrimEnd('/');
        var to = final.AbsolutePath.TrimEnd('/');
        if (from.Equals(to, StringComparison.OrdinalIgnoreCase))
            return false;

        // A child posting has a numeric id in its leaf segment.
        var leaf = from[(from.LastIndexOf('/') + 1)..];
        if (!leaf.Any(char.IsDigit))
            return false;
        // For example, /jobs/12345 redirected to /jobs or to the host root passes. /jobs/12345 to
        // /careers fails, and so does /jobs/senior-dev to /jobs, because its leaf has no digit.
        return to.Length == 0 ||
               from.StartsWith(to + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Script and style blocks are removed before other tags so their contents never survive as
    /// text. Entities are decoded after tag removal, then whitespace runs collapse to single
    /// spaces.
    /// </summary>
    private static string VisibleText(string html) =>
        WhiteSpace().Replace(WebUtility.HtmlDecode(
            Tag().Replace(
                ScriptOrStyle().Replace(html ?? "", " "), " ")), " ").Trim();

    [GeneratedRegex(
        @"(?i)not_found=true|error=true|expired|job-?not-?found|position-?filled|no-?longer-?available")]
    private static partial Regex ExpiredUrlMarker();

    [GeneratedRegex(
        @"(?i)no longer (?:accepting applications|available|open|posted)|position (?:has been|is) (?:filled|closed)|(?:this|the) (?:job|position|posting|role|vacancy) (?:has expired|is closed|has been closed|is no longer)|job (?:posting )?(?:has )?expired|job not found|page not found|could not be found|not accepting applications")]
    private static partial Regex ClosedPhrase();

    [GeneratedRegex("\"validThrough\"\\s*:\\s*\"(?<date>[^\"]+)\"")]
    private static partial Regex ValidThrough();

    [GeneratedRegex("(?is)<(script|style)\\b[^>]*>.*?</\\1\\s*>")]
    private static partial Regex ScriptOrStyle();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpace();
}
