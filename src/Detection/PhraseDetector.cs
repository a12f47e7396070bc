/*
 * Source-generated patterns that spot closure markers in a posting's address or page text, and
 * capture its validThrough value.
 */
using System.Text.RegularExpressions;

namespace JobWatcher.Detection;

public static partial class PhraseDetector
{
    /// <summary>
    /// Hyphens are optional, so jobnotfound and job-not-found both match.
    /// </summary>
    [GeneratedRegex(@"(?i)not_found=true|error=true|expired|job-?not-?found|position-?filled|no-?longer-?available")]
    internal static partial Regex ExpiredJobPatterns();

    [GeneratedRegex(@"(?i)no longer (?:accepting applications|available|open|posted)|position (?:has been|is) (?:filled|closed)|(?:this|the) (?:job|position|posting|role|vacancy) (?:has expired|is closed|has been closed|is no longer)|job (?:posting )?(?:has )?expired|job not found|page not found|could not be found|not accepting applications")]
    internal static partial Regex JobClosedPhrases();

    /// <summary>
    /// Group date holds the raw quoted text, unparsed, and this pattern is case-sensitive.
    /// </summary>
    [GeneratedRegex("\"validThrough\"\\s*:\\s*\"(?<date>[^\"]+)\"")]
    public static partial Regex ValidThroughExtractor();
}
