/*
 * Decides, from a count of consecutive failed probes and millisecond tick values, whether a
 * watchdog may restart, attempt a heavier recovery, or reuse a runtime identity it rejected
 * earlier. A stored tick of zero means the event has not happened yet. Elapsed time is the
 * unsigned difference of two ticks, so it stays correct when the tick counter wraps from positive
 * to negative.
 */
using System;

namespace AlvoMex.PptAddIn.Core
{
    internal static class ShellWatchdogPolicy
    {
        public const int Version = 4;
        public const int ProbeIntervalMilliseconds = 1000;
        public const int ConsecutiveFailureThreshold = 6;
        public const int RestartCooldownMilliseconds = 15000;
        public const int UnresponsiveRecoveryThreshold = 30;
        public const int RecoveryCooldownMilliseconds = 120000;

        public const int RejectedRuntimeIdentityCooldownMilliseconds = 10 * 60 * 1000;

        public static bool CanReuseRejectedRuntimeIdentity(
            bool identityUnchanged,
            int previousRejectedTick,
            int currentTick)
        {
            if (!identityUnchanged || previousRejectedTick == 0) return false;
            // Example: a previous tick of int.MaxValue - 499 and a current tick of int.MinValue +
            // 500 give an unsigned difference of 1000, which is under the ten-minute cooldown, so
            // reuse is allowed.
            return unchecked((uint)(currentTick - previousRejectedTick))
                < unchecked((uint)RejectedRuntimeIdentityCooldownMilliseconds);
        }

        public static bool ShouldAttemptRestart(int consecutiveFailures, int previousRestartTick, int currentTick)
        {
            if (consecutiveFailures < ConsecutiveFailureThreshold) return false;
            if (previousRestartTick == 0) return true;
            return unchecked((uint)(currentTick - previousRestartTick))
                >= unchecked((uint)RestartCooldownMilliseconds);
        }

        public static bool ShouldAttemptRecovery(int consecutiveFailures, int previousRecoveryTick, int currentTick)
        {
            if (consecutiveFailures < UnresponsiveRecoveryThreshold) return false;
            if (previousRecoveryTick == 0) return true;
            return unchecked((uint)(currentTick - previousRecoveryTick))
                >= unchecked((uint)RecoveryCooldownMilliseconds);
        }
    }
}
