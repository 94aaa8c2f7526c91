/*
 * Shares one suspended-or-running flag between processes through a named manual-reset event in the
 * session-local namespace. Setting the event marks shortcuts as suspended, and resetting it
 * resumes them. The flag stays as set until someone changes it.
 */
using System;
using System.Threading;

namespace AlvoMex.Shortcuts
{
    public static class ShortcutSessionGate
    {
        private static readonly SessionStopSignal Signal =
            new SessionStopSignal("Local\\AlvoMex.UserStopped.v1");

        public static bool IsSuspended
        {
            get { return Signal.IsSuspended; }
        }

        public static void Suspend()
        {
            Signal.Suspend();
        }

        public static void Resume()
        {
            Signal.Resume();
        }
    }

    internal sealed class SessionStopSignal : IDisposable
    {
        private readonly EventWaitHandle signal;

        internal SessionStopSignal(string name)
        {
            // Opens the event if it already exists, otherwise creates it unsignaled, so a new
            // event starts as not suspended.
            signal = new EventWaitHandle(false, EventResetMode.ManualReset, name);
        }

        internal bool IsSuspended
        {
            // A zero timeout polls the event state without blocking the caller.
            get { return signal.WaitOne(0); }
        }

        internal void Suspend()
        {
            signal.Set();
        }

        internal void Resume()
        {
            signal.Reset();
        }

        public void Dispose()
        {
            signal.Dispose();
        }
    }
}
