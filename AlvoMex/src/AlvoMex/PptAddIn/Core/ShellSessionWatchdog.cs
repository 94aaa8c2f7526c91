/*
 * Polls the helper's health on a timer and escalates repeated failures into a recovery or a
 * restart, through four delegates the caller supplies. The timer is created stopped, and Start
 * arms it once at the policy interval. Each tick runs Probe on a timer thread, and an interlocked
 * flag skips a tick while the previous one is still running. A healthy probe or an active
 * suppression resets the failure count. Otherwise the count and the last recovery or restart tick
 * go to ShellWatchdogPolicy, which is asked about recovery before restart. Dispose stops and
 * releases the timer exactly once.
 */
using System;
using System.Threading;
using Timer = System.Threading.Timer;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed class ShellSessionWatchdog : IDisposable
    {
        private readonly Func<bool> probe;
        private readonly Func<bool> restart;
        private readonly Func<bool> recover;
        private readonly Func<bool> restartSuppressed;
        private readonly Timer timer;
        /// <summary>
        /// Number of failed probes since the last healthy or suppressed probe. It is updated only
        /// through Interlocked.
        /// </summary>
        private int consecutiveFailures;
        /// <summary>
        /// Both ticks are Environment.TickCount values. A successful recovery also stamps
        /// previousRestartTick, so ShouldAttemptRestart measures from that recovery.
        /// </summary>
        private int previousRestartTick;
        private int previousRecoveryTick;
        /// <summary>
        /// These are 0/1 flags, stored as int so Interlocked.Exchange can flip them atomically.
        /// </summary>
        private int probeRunning;
        private int started;
        private int disposed;

        public ShellSessionWatchdog(
            Func<bool> probe, Func<bool> restart, Func<bool> recover, Func<bool> restartSuppressed)
        {
            if (probe == null)
            {
                throw new ArgumentNullException(nameof(probe));
            }

            if (restart == null)
            {
                throw new ArgumentNullException(nameof(restart));
            }

            if (recover == null)
            {
                throw new ArgumentNullException(nameof(recover));
            }

            if (restartSuppressed == null)
            {
                throw new ArgumentNullException(nameof(restartSuppressed));
            }

            this.probe = probe;
            this.restart = restart;
            this.recover = recover;
            this.restartSuppressed = restartSuppressed;
            // Infinite due time and period mean no callback fires until Start calls Change.
            timer = new Timer(_ => Probe(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            // A call after Dispose, or any second call, does nothing, so the interval is set once.
            if (Volatile.Read(ref disposed) != 0 || Interlocked.Exchange(ref started, 1) != 0)
            {
                return;
            }

            timer.Change(ShellWatchdogPolicy.ProbeIntervalMilliseconds, ShellWatchdogPolicy.ProbeIntervalMilliseconds);
            AddInLog.Write(
                "shell watchdog started. policy=" + ShellWatchdogPolicy.Version
                + " intervalMs=" + ShellWatchdogPolicy.ProbeIntervalMilliseconds
                + " failureThreshold=" + ShellWatchdogPolicy.ConsecutiveFailureThreshold);
        }

        internal void Probe()
        {
            // A tick arriving while a probe is still running returns immediately instead of
            // running a second probe.
            if (Volatile.Read(ref disposed) != 0
                || Interlocked.Exchange(ref probeRunning, 1) != 0)
            {
                return;
            }

            try
            {
                if (probe())
                {
                    var recoveredAfter = Interlocked.Exchange(ref consecutiveFailures, 0);
                    if (recoveredAfter >= ShellWatchdogPolicy.ConsecutiveFailureThreshold)
                    {
                        AddInLog.Write("shell watchdog healthy after failures=" + recoveredAfter);
                    }

                    return;
                }

                // Suppression clears the count, so failures seen while suppressed never add up
                // toward a restart.
                if (restartSuppressed())
                {
                    Interlocked.Exchange(ref consecutiveFailures, 0);
                    return;
                }

                var failures = Interlocked.Increment(ref consecutiveFailures);
                var tick = Environment.TickCount;
                if (ShellWatchdogPolicy.ShouldAttemptRecovery(
                    failures,
                    Volatile.Read(ref previousRecoveryTick),
                    tick))
                {
                    // The tick is stamped before recover runs, so the policy's spacing also
                    // applies after a recovery that returned false or threw.
                    Volatile.Write(ref previousRecoveryTick, tick);
                    var recovered = false;
                    try
                    {
                        recovered = recover();
                    }
                    catch (Exception error)
                    {
                        AddInLog.Write("shell watchdog recovery failed. error=" + error.GetType().Name);
                    }

                    if (recovered)
                    {
                        Volatile.Write(ref previousRestartTick, tick);
                    }

                    AddInLog.Write(
                        "shell watchdog recovery requested. failures=" + failures
                        + " recovered=" + recovered);
                    return;
                }

                if (!ShellWatchdogPolicy.ShouldAttemptRestart(
                    failures,
                    Volatile.Read(ref previousRestartTick),
                    tick))
                {
                    return;
                }

                // As with recovery, the restart tick is recorded before the call, so a throwing
                // restart still counts as an attempt.
                Volatile.Write(ref previousRestartTick, tick);
                var launched = false;
                try
                {
                    launched = restart();
                }
                catch (Exception error)
                {
                    AddInLog.Write("shell watchdog restart failed. error=" + error.GetType().Name);
                }

                AddInLog.Write("shell watchdog restart requested. failures=" + failures + " launched=" + launched);
            }
            catch (Exception error)
            {
                AddInLog.Write("shell watchdog probe failed. error=" + error.GetType().Name);
            }
            finally
            {
                // Cleared in finally so that an exception in a delegate cannot block every later
                // probe.
                Interlocked.Exchange(ref probeRunning, 0);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            try
            {
                // Change can throw ObjectDisposedException if the timer was already disposed. That
                // case is ignored so Dispose still finishes and logs.
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }

            timer.Dispose();
            AddInLog.Write("shell watchdog stopped.");
        }
    }

}
