/*
 * Result records summarizing employer discovery and research runs: counts, report file paths and
 * collected error messages.
 */
namespace JobWatcher;

public sealed record EmployerDiscoveryResult(
    int Imported,
    int Added,
    int Classified,
    int Enriched,
    int ValidatedAtsBoards,
    int Total,
    int TierA,
    int TierB,
    string MarkdownReportPath,
    string CsvReportPath,
    IReadOnlyList<string> Errors);

public sealed record EmployerResearchResult(
    int Attempted,
    int Enriched,
    int Validated,
    IReadOnlyList<string> Errors);
