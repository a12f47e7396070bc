using System.Text.RegularExpressions;

namespace JobWatcher.Detection;

/// <summary>
/// Extracts the target URL and label text from HTML anchor tags.
/// </summary>
internal static partial class UrlFilter
{
    [GeneratedRegex(@"<a[^>]+href=""(?<url>[^""]+)""[^>]*>(?<label>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex AnchorTagRegex();
}
