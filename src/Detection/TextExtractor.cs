/*
 * Patterns that strip script and style blocks and tags, and collapse whitespace.
 */
using System.Text.RegularExpressions;

namespace JobWatcher.Detection;

public static partial class TextExtractor
{
    /// <summary>
    /// The backreference ends each block only at its matching closing tag.
    /// </summary>
    [GeneratedRegex(@"(?is)<(script|style)\b[^>]*>.*?</\1\s*>")]
    internal static partial Regex ScriptStyleBlock();

    [GeneratedRegex(@"<[^>]+>")]
    internal static partial Regex HtmlTag();

    [GeneratedRegex(@"\s+")]
    internal static partial Regex Whitespace();
}
