/*
 * Scoring result whose Explanation joins drivers with semicolons, or gives a fixed message when
 * there are none.
 */
namespace JobWatcher;

public sealed record JobRuleScore(
    int Score,
    bool IsMatch,
    IReadOnlyList<string> Drivers)
{
    public string Explanation => Drivers.Count == 0
        ? "No configured signals matched."
        : string.Join("; ", Drivers);
}
