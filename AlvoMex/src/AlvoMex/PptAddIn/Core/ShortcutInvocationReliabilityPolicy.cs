using System;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Rules that keep shortcut invocation from acting on stale focus or hotkey state. Version is
    /// reported to the shell as ReliabilityPolicyVersion; the shell keeps older add-ins alive with
    /// its legacy keep-alive below version 4.
    /// </summary>
    internal static class ShortcutInvocationReliabilityPolicy
    {
        public const int Version = 4;

        /// <summary>
        /// A Command probe result must repeat this many times for one focus version before it is
        /// published, so a probe taken while focus is still moving is not trusted.
        /// </summary>
        public const int RequiredCommandFocusConfirmations = 2;

        /// <summary>
        /// A key that arrives this soon after its hotkey registration was retired still belongs to
        /// this add-in, because the key was pressed while the registration stood.
        /// </summary>
        public const int RetiredObjectHotKeyWindowMilliseconds = 250;

        /// <summary>
        /// Only the newest focus version may publish, and nothing publishes after disposal.
        /// </summary>
        public static bool CanPublishInputFocusState(int observedVersion, int currentVersion, bool disposed)
        {
            return !disposed && observedVersion == currentVersion;
        }

        /// <summary>
        /// Object focus confirmed explicitly by the caller needs no repeat; a probed Command result
        /// needs RequiredCommandFocusConfirmations results in a row.
        /// </summary>
        public static bool IsCommandFocusConfirmed(bool explicitObjectFocus, int confirmations)
        {
            return explicitObjectFocus || confirmations >= RequiredCommandFocusConfirmations;
        }

        /// <summary>
        /// A zero tick means nothing was retired. The unsigned subtraction keeps the elapsed time
        /// right across Environment.TickCount wraparound.
        /// </summary>
        public static bool IsRecentRetiredObjectHotKey(int retiredTick, int nowTick)
        {
            if (retiredTick == 0) return false;
            return unchecked((uint)(nowTick - retiredTick)) < (uint)RetiredObjectHotKeyWindowMilliseconds;
        }
    }
}
