/*
 * stores one ApiCall row per outgoing call and reads those rows back for totals. Record saves each
 * row at once, and LinkEvaluation attaches an evaluation id afterwards. Summarize groups rows by
 * provider and model. BackfillFromEvaluations creates rows for evaluations that no row points at;
 * the rows it adds carry JobEvaluationId, so running it again adds nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace JobWatcher;

/// <summary>one bucket of spend — a provider+model pair's call count and accumulated dollars.</summary>
    public sealed record SpendLine(string Provider, string ModelId, int Calls, double CostUsd);

    /// <summary>totals for the spend dialog: overall dollars plus how many calls were paid, free, or merely estimated.</summary>
    public sealed record SpendSummary(double TotalUsd, int PaidCalls, int FreeCalls, int EstimatedCalls, IReadOnlyList<SpendLine> ByModel);

/// <summary>the cost ledger: every call that leaves the machine gets a row with its cost.</summary>
    public static class SpendLedger
    {
        /// <summary>approximate per-request cost of Perplexity's web-search tool.</summary>
        public static readonly decimal PerplexitySearchUsdPerRequest = 0.005m;

        /// <summary>token-proportional estimate for a provider with a known per-million-token price sheet.</summary>
        public static double EstimateTokenCost(int promptTokens, int completionTokens, decimal inputPerMillion, decimal outputPerMillion) =>
            (double)(promptTokens / 1_000_000m * inputPerMillion + completionTokens / 1_000_000m * outputPerMillion);

        /// <summary>appends one call. assigns <see cref="ApiCall.CalledUtc"/> when unset.</summary>
        public static ApiCall Record(WatcherDbContext db, ApiCall call)
        {
            // default is DateTime.MinValue, so only an unset time is replaced; a time the caller
            // supplied, even a past one, is kept.
            if (call.CalledUtc == default) call.CalledUtc = DateTime.UtcNow;
            db.ApiCalls.Add(call);
            // saving at once makes the row count toward SpendGate's sums on the next Reserve or
            // Status.
            db.SaveChanges();
            return call;
        }

        /// <summary>re-links a call row to the evaluation it preceded, once the evaluation has an id to point at.</summary>
        public static void LinkEvaluation(WatcherDbContext db, int apiCallId, int jobEvaluationId)
        {
            ApiCall? call = db.ApiCalls.FirstOrDefault(c => c.Id == apiCallId);
            // an unknown id is ignored without error.
            if (call is null) return;
            call.JobEvaluationId = jobEvaluationId;
            db.SaveChanges();
        }

        /// <summary>totals for every call since <paramref name="sinceUtc"/>, grouped by provider + model.</summary>
        public static SpendSummary Summarize(WatcherDbContext db, DateTime sinceUtc)
        {
            // rows are only read, hence AsNoTracking; everything since sinceUtc is loaded and then
            // grouped in memory.
            List<ApiCall> calls = db.ApiCalls.AsNoTracking().Where(c => c.CalledUtc >= sinceUtc).ToList();
            // biggest spenders come first; when two pairs cost the same, the one with more calls
            // comes first.
            List<SpendLine> byModel = calls
                .GroupBy(c => new { c.Provider, c.ModelId })
                .Select(g => new SpendLine(g.Key.Provider, g.Key.ModelId, g.Count(), g.Sum(c => c.CostUsd)))
                .OrderByDescending(l => l.CostUsd).ThenByDescending(l => l.Calls)
                .ToList();
            // zero or negative cost counts as free; EstimatedCalls counts paid rows whose
            // CostSource is anything but reported, so backfilled rows land there.
            return new SpendSummary(
                TotalUsd: calls.Sum(c => c.CostUsd),
                PaidCalls: calls.Count(c => c.CostUsd > 0),
                FreeCalls: calls.Count(c => c.CostUsd <= 0),
                EstimatedCalls: calls.Count(c => c.CostUsd > 0 && c.CostSource != "reported"),
                ByModel: byModel);
        }

        /// <summary>adds a ledger row for every existing <see cref="JobEvaluation"/> that doesn't already have one pointing at it, priced with the model's current price (via <paramref name="priceFor"/>) and flagged <c>backfilled</c>; rows with no resolvable price backfill at $0. Returns the number added.</summary>
        public static int BackfillFromEvaluations(WatcherDbContext db, Func<string, (decimal InputPerMillion, decimal OutputPerMillion)?> priceFor)
        {
            // ids of evaluations that already have a ledger row, loaded once so the filter below
            // is a set lookup.
            HashSet<int> linked = db.ApiCalls.AsNoTracking().Where(c => c.JobEvaluationId != null).Select(c => c.JobEvaluationId!.Value).ToHashSet();
            // the projection loads only the columns the new rows need; the linked filter runs
            // after ToList, in memory.
            List<JobEvaluation> evals = db.JobEvaluations.AsNoTracking()
                .Select(e => new JobEvaluation { Id = e.Id, SourceName = e.SourceName, ExternalId = e.ExternalId, ModelId = e.ModelId, PromptTokens = e.PromptTokens, CompletionTokens = e.CompletionTokens, EvaluatedUtc = e.EvaluatedUtc })
                .ToList().Where(e => !linked.Contains(e.Id)).ToList();
            foreach (JobEvaluation e in evals)
            {
                // priceFor gets the full model id, prefix included; a null answer means no price,
                // and the row is then added at $0.
                var price = priceFor(e.ModelId);
                // EstimateTokenCost stays in decimal until its final cast: 2,000 prompt tokens at
                // 3 per million plus 500 completion tokens at 15 per million give 0.006 + 0.0075 =
                // 0.0135. CalledUtc takes the evaluation time, so backfilled spend lands on the
                // day it happened.
                db.ApiCalls.Add(new ApiCall
                {
                    CalledUtc = e.EvaluatedUtc, Provider = ProviderFromModelId(e.ModelId), ModelId = e.ModelId, Purpose = "evaluation",
                    Reference = $"{e.SourceName}/{e.ExternalId}", PromptTokens = e.PromptTokens, CompletionTokens = e.CompletionTokens,
                    CostUsd = price is null ? 0 : EstimateTokenCost(e.PromptTokens, e.CompletionTokens, price.Value.InputPerMillion, price.Value.OutputPerMillion),
                    CostSource = "backfilled", JobEvaluationId = e.Id,
                });
            }
            // one SaveChanges covers all added rows; with nothing to add the database is not
            // touched.
            if (evals.Count > 0) db.SaveChanges();
            return evals.Count;
        }

        public static string ProviderFromModelId(string modelId)
        {
            int doubled = modelId.IndexOf("::", StringComparison.Ordinal); // everything before the first doubled colon is the provider
            // the text before the first "::" is returned, so "x::y" gives "x"; an id with no "::",
            // or one that starts with it, gives an empty provider.
            return doubled > 0 ? modelId[..doubled] : "";
        }
    }
