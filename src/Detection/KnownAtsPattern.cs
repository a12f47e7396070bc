using System.Text.RegularExpressions;

namespace JobWatcher.Detection;

/// <summary>
/// Patterns that recognise job posting URLs on known applicant tracking systems and capture their host and token.
/// </summary>
internal static partial class KnownAtsPattern
{
    [GeneratedRegex(@"https?://(?<host>[^/\s""']*(?:applytojob\.com|jazz\.co|successfactors\.(?:com|eu|cn)))/(?<token>[^/\s""'?#]*)(?:[^\s""']*)", RegexOptions.IgnoreCase)]
    private static partial Regex RecruitingPlatformUrlRegex();

    [GeneratedRegex(@"https?://(?<host>(?:boards(?:-api)?|job-boards)\.greenhouse\.io|jobs\.lever\.co|(?:jobs|api)\.ashbyhq\.com|(?:jobs|careers|api)\.smartrecruiters\.com|[^/\s""']+\.(?:myworkdayjobs\.com|icims\.com|phenompeople\.com|taleo\.net)|jobs\.jobvite\.com)/(?<token>[^/\s""'?#]+)(?:[^\s""']*)", RegexOptions.IgnoreCase)]
    private static partial Regex JobBoardUrlRegex();
}
