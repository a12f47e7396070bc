/*
 * Tests whether a term appears in text as a whole term, building one regex per trimmed term and
 * caching it. Contains always ignores case. ContainsCased matches exact case only when the term
 * has an uppercase letter, and otherwise defers to Contains. Every regex is culture-invariant with
 * a one-second timeout.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace JobWatcher;

/// <summary>Case-insensitive whole-term matching with an allowance for simple plural variants.</summary>
public static class TermMatch
{
    public const int ShortTermLength = 5;

    /// <summary>
    /// Keyed case-insensitively, so "api" and "API" share one regex.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static bool Contains(string text, string term)
    {
        if (string.IsNullOrWhiteSpace(term) || string.IsNullOrEmpty(text)) return false;
        var trimmed = term.Trim();
        return Cache.GetOrAdd(trimmed, Build).IsMatch(text);
    }

    public static bool ContainsCased(string text, string term)
    {
        if (string.IsNullOrWhiteSpace(term) || string.IsNullOrEmpty(text)) return false;
        var trimmed = term.Trim();
        if (!trimmed.Any(char.IsUpper)) return Contains(text, trimmed);

        return CasedCache
            .GetOrAdd(trimmed, t => Build(t, RegexOptions.None))
            .IsMatch(text);
    }

    private static readonly ConcurrentDictionary<string, Regex> CasedCache =
        new(StringComparer.Ordinal);

    private static Regex Build(string term) => Build(term, RegexOptions.IgnoreCase);

    /// <summary>Regex options passed explicitly so the shared cache key need not encode case sensitivity.</summary>
    private static Regex Build(string term, RegexOptions caseOption)
    {
        // Only short terms tolerate plural/inflection forms; otherwise unrelated words can match by prefix.
        var suffix = term.Length <= ShortTermLength ? @"(?:e?s)?(?![\p{L}\p{N}])" : "";
        var prefix = char.IsLetterOrDigit(term[0]) ? @"(?<![\p{L}\p{N}])" : "";
        // For "API" (three letters) the pattern is a leading boundary, then API, then an optional
        // "s" or "es", then a trailing boundary, so "APIs" matches and "RAPID" does not. The term
        // "engineer" gets no trailing check, so it also matches inside "engineering". A short term
        // ending in a symbol, such as "C#", gets the trailing boundary without the plural.
        var trailing = char.IsLetterOrDigit(term[^1])
            ? suffix
            : term.Length <= ShortTermLength ? @"(?![\p{L}\p{N}])" : "";
        return new Regex(
            prefix + Regex.Escape(term) + trailing,
            caseOption | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
    }
}
