/*
 * Accumulates elapsed milliseconds per update phase. Start closes the running phase and opens the
 * next; Snapshot and Stop charge the time since the last mark to the running phase; Write stores
 * the totals as JSON. All state changes happen under one lock, and a phase entered more than once
 * sums its intervals under the same name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ElleLix
{
    internal sealed class UpdatePhaseMeasurements
    {
        private readonly Func<long> milliseconds;
        private string phase;
        private long started;
        private readonly object sync = new object();
        private readonly Dictionary<string, long> completed = new Dictionary<string, long>();

        /// <summary>
        /// The default clock is a stopwatch started at construction, so times are relative to this
        /// object.
        /// </summary>
        internal UpdatePhaseMeasurements()
        {
            var timer = Stopwatch.StartNew();
            milliseconds = () => timer.ElapsedMilliseconds;
        }

        internal UpdatePhaseMeasurements(Func<long> clock)
        {
            milliseconds = clock;
        }

        internal void Start(UpdatePhase next)
        {
            // An undefined enum value is ignored and the current phase keeps running.
            if (!Enum.IsDefined(typeof(UpdatePhase), next)) return;
            lock (sync)
            {
                var now = milliseconds();
                Accumulate(now);
                phase = next.ToString();
                started = now;
            }
        }

        /// <summary>
        /// Adds now - started to the running phase and moves the mark; a clock that goes backwards
        /// adds 0. E.g. started 100, now 250 adds 150.
        /// </summary>
        private void Accumulate(long now)
        {
            if (phase == null) return;
            long total;
            completed.TryGetValue(phase, out total);
            completed[phase] = total + Math.Max(0, now - started);
            started = now;
        }

        /// <summary>
        /// Charges time up to now before copying, so the running phase keeps going and the copy
        /// doesn't change with later updates.
        /// </summary>
        internal Dictionary<string, long> Snapshot()
        {
            lock (sync)
            {
                Accumulate(milliseconds());
                return new Dictionary<string, long>(completed);
            }
        }

        /// <summary>
        /// After Stop, Snapshot adds nothing more until Start opens a new phase.
        /// </summary>
        internal void Stop()
        {
            lock (sync)
            {
                Accumulate(milliseconds());
                phase = null;
            }
        }

        /// <summary>
        /// Any failure while writing is swallowed so it doesn't throw to the caller; the Snapshot
        /// call also charges time to the running phase.
        /// </summary>
        internal void Write(string path, string outcome)
        {
            try
            {
                UpdateRecovery.DurableJson(path, new
                {
                    schemaVersion = 1,
                    phasesMilliseconds = Snapshot(),
                    outcome = outcome,
                    waitStrategy = "one-idle-install-wait",
                    complete = true
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
