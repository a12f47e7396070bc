/*
 * Carries the counts from one rescoring pass: jobs scored, promoted and demoted.
 */
namespace JobWatcher;

public sealed record RuleScoreBackfillResult(int Scored, int Promoted, int Demoted);
