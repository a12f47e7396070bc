/*
 * Turns posting content into readable plain text and recognises search-snippet placeholders by a
 * fixed, case-sensitive prefix. ToReadableText decodes entities first. Only when tag-like markup
 * remains does it strip scripts and styles, turn list items and block boundaries into bullets and
 * newlines, remove the remaining tags and tidy whitespace line by line.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace JobWatcher;

/// <summary>
/// Helpers for converting scraped posting content into readable text (some
/// providers return it as an HTML fragment) and for recognising search-snippet
/// placeholders.
/// </summary>
public static partial class JobText
{
    public const string SearchSnippetPrefix = "Perplexity search snippet:";

    /// <summary>
    /// True when the content is a search-result snippet rather than
    /// genuine posting details.
    /// </summary>
    public static bool IsSearchSnippet(string? content) =>
        content is not null && content.StartsWith(SearchSnippetPrefix,
            StringComparison.Ordinal);

    /// <summary>
    /// Converts posting content into readable text. Plain text is returned
    /// trimmed; HTML has scripts and styles removed, and block/list structure
    /// becomes newlines and bullets.
    /// </summary>
    public static string ToReadableText(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return "";
        // Decoding first lets entity-escaped HTML be detected as markup. Content without tags
        // passes through trimmed.
        var text = WebUtility.HtmlDecode(content);
        if (!TagRegex().IsMatch(text)) return text.Trim();

        text = ScriptOrStyleRegex().Replace(text, " ");
        // List items are handled before block breaks so each one gets a bullet. For example,
        // <ul><li>C#</li><li>SQL</li></ul> ends as "• C#", a blank line, then "• SQL".
        text = ListItemRegex().Replace(text, "\n• ");
        text = BlockBreakRegex().Replace(text, "\n");
        text = TagRegex().Replace(text, "");
        // Decode after tag removal so escaped markup cannot become tags.
        text = WebUtility.HtmlDecode(text);

        var lines = text.Replace("\r", "").Split('\n')
            .Select(line => SpaceRunRegex().Replace(line, " ").Trim());
        // Each line has its runs of spaces, tabs and no-break spaces collapsed and is trimmed.
        // Three or more newlines shrink to a single blank line.
        return BlankRunRegex().Replace(string.Join("\n", lines.ToArray()), "\n\n")
            .Trim();
    }

    /// <summary>
    /// The pattern requires a letter, slash or ! after &lt;, so text like "a &lt; b" is not taken
    /// as markup.
    /// </summary>
    [GeneratedRegex(@"<[a-zA-Z/!][^>]*>")]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"<(script|style)\b[^>]*>.*?</\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptOrStyleRegex();

    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItemRegex();

    [GeneratedRegex(@"<br\s*/?>|</(p|div|li|ul|ol|h[1-6]|tr|table|section|article)\s*>|<(p|div|h[1-6]|ul|ol|tr|table|section|article)\b[^>]*>",
        RegexOptions.IgnoreCase)]
    private static partial Regex BlockBreakRegex();

    [GeneratedRegex(@"[ \t\u00A0]+")]
    private static partial Regex SpaceRunRegex();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankRunRegex();
}
