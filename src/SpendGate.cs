/*
 * guards paid calls with a daily dollar budget. Reserve sums today's logged costs from ApiCalls,
 * adds what unreleased reservations already hold, and then either throws or raises that held
 * amount before the call runs. DayStartUtc and NextResetUtc turn local midnight in the given zone
 * into UTC. The held total is the only shared state: a static double guarded by Sync, lowered only
 * when a returned reservation is disposed, so callers wrap the paid call in a using and record its
 * real cost through the ledger.
 */
using System.Threading;

namespace JobWatcher;

/// <summary>thrown when a <see cref="SpendGate"/> reservation would cross the daily budget.</summary>
    public sealed class SpendCapReachedException(string message, DateTime resetsUtc) : InvalidOperationException(message)
    {
        public DateTime ResetsUtc { get; } = resetsUtc;
    }

/// <summary>a read-only budget snapshot for the UI — what's left today, and when the day resets.</summary>
    public sealed record SpendGateStatus(double CapUsd, double SpentTodayUsd, double InFlightUsd, DateTime ResetsUtc)
    {
        /// <summary>no cap configured: every call goes through and nothing ever blocks.</summary>
        public bool Unlimited => CapUsd < 0;

        /// <summary>
        /// spent and in-flight both count against the cap, and the result is floored at zero; with
        /// cap 1.00, spent 0.90 and 0.20 in flight it gives 0, not -0.10.
        /// </summary>
        public double RemainingUsd => Unlimited ? double.PositiveInfinity : Math.Max(0, CapUsd - SpentTodayUsd - InFlightUsd);
    }

/// <summary>the cost governor: a shared daily budget that a paid call reserves against before it fires, so concurrent calls can't all pass the limit together. disposing the returned reservation releases its hold. all state lives in static members behind a process-local lock.</summary>
    public static class SpendGate
    {
        static readonly object Sync = new();
        /// <summary>
        /// dollars held by reservations not yet disposed; read and written only inside lock (Sync),
        /// and a reservation never disposed stays counted for the life of the process.
        /// </summary>
        static double _inFlightUsd;

        /// <summary>the instant the local day containing <paramref name="nowUtc" /> began, as UTC.</summary>
        public static DateTime DayStartUtc(DateTime nowUtc, TimeZoneInfo? zone = null)
        {
            zone ??= TimeZoneInfo.Local;
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
            // local.Date drops the time of day, so converting it back gives local midnight as UTC;
            // at UTC+2, 01:30 local (23:30 UTC the day before) yields 22:00 UTC of that previous
            // day.
            return TimeZoneInfo.ConvertTimeToUtc(local.Date, zone);
        }

        /// <summary>the instant the next day's budget opens.</summary>
        public static DateTime NextResetUtc(DateTime nowUtc, TimeZoneInfo? zone = null)
        {
            zone ??= TimeZoneInfo.Local;
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
            return TimeZoneInfo.ConvertTimeToUtc(local.Date.AddDays(1), zone);
        }

        /// <summary>snapshot of where the day stands — what's been logged so far plus what's reserved and not yet released.</summary>
        public static SpendGateStatus Status(WatcherDbContext db, double capUsd, DateTime nowUtc, TimeZoneInfo? zone = null)
        {
            DateTime dayStart = DayStartUtc(nowUtc, zone);
            // costs are pulled into memory and summed there; with no rows since dayStart the sum
            // is 0.
            double spent = db.ApiCalls.Where(c => c.CalledUtc >= dayStart).Select(c => c.CostUsd).ToList().Sum();
            lock (Sync)
                return new SpendGateStatus(capUsd, spent, _inFlightUsd, NextResetUtc(nowUtc, zone));
        }

        /// <summary>pre-flight against the daily budget: if <paramref name="estimatedUsd"/> would not fit in what's left (spent + in-flight + this), throws <see cref="SpendCapReachedException"/>; otherwise reserves and returns a disposable that releases the hold. <paramref name="capUsd"/> below zero, or a non-positive estimate, returns a no-op disposable without touching the ledger. <see cref="SpendLedger.Record"/> records what actually happened; the estimate only affects the gating of this one call.</summary>
        public static IDisposable Reserve(WatcherDbContext db, double capUsd, double estimatedUsd, string purpose, DateTime nowUtc, TimeZoneInfo? zone = null)
        {
            // a zero or negative estimate, or a negative cap, skips both the query and the lock,
            // so such calls are never blocked and never held.
            if (estimatedUsd <= 0 || capUsd < 0) return NoReservation.Instance;

            DateTime dayStart = DayStartUtc(nowUtc, zone);
            double spent = db.ApiCalls.Where(c => c.CalledUtc >= dayStart).Select(c => c.CostUsd).ToList().Sum();

            lock (Sync)
            {
                // the check is strict: cap 1.00, spent 0.90 and 0.05 held lets a 0.05 estimate
                // through (exactly 1.00) but throws for 0.10 (1.05).
                if (spent + _inFlightUsd + estimatedUsd > capUsd)
                {
                    DateTime resets = NextResetUtc(nowUtc, zone);
                    throw new SpendCapReachedException(
                        $"Daily API budget reached: ${spent + _inFlightUsd:0.000} of ${capUsd:0.00} used today; {purpose} needs up to ${estimatedUsd:0.000}. Resets at {resets.ToLocalTime():h:mm tt}.", resets);
                }
                // the hold is added under the same lock as the check, so two callers can't both
                // see the same room and both pass.
                _inFlightUsd += estimatedUsd;
            }
            return new Reservation(estimatedUsd);
        }

        sealed class Reservation(double amount) : IDisposable
        {
            double _amount = amount;
            int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 1) return; // double-dispose must not release twice
                // Math.Max keeps floating-point leftovers from pushing the held total below zero.
                lock (Sync) _inFlightUsd = Math.Max(0, _inFlightUsd - _amount);
            }
        }

        sealed class NoReservation : IDisposable
        {
            public static readonly NoReservation Instance = new();
            public void Dispose() { }
        }
    }
