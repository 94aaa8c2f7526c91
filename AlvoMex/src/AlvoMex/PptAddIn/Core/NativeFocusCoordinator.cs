/*
 * Detects whether keyboard focus inside one PowerPoint process sits in a text-input control or in
 * a command surface, and reports the result as a focus state. BoundedInputProbe runs a probe
 * delegate on the thread pool and bounds how long callers wait. PowerPointInputFocusTracker
 * subscribes to native focus events for the process; each event, refresh request, or explicit
 * confirmation raises a shared focus version. Events and refresh requests publish Pending and
 * start one background worker, which settles, probes, and publishes Input, Command, or Pending.
 * Every publication passes through ShortcutInvocationReliabilityPolicy with the version it was
 * computed for, so a result that a newer focus change has overtaken can be held back.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using AlvoMex.PptAddIn.Native;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Shares one in-flight probe among callers that pass the same context version, so the delegate
    /// never runs twice at once.
    /// </summary>
    internal sealed class BoundedInputProbe
    {
        private readonly Func<bool> probe;
        private readonly int timeoutMs;
        private readonly object sync = new object();
        /// <summary>
        /// The request now running, or null when idle; it is read and replaced only under sync.
        /// </summary>
        private ProbeRequest activeRequest;

        internal BoundedInputProbe(Func<bool> probe, int timeoutMs)
        {
            this.probe = probe ?? throw new ArgumentNullException(nameof(probe));
            if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
            this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Joins the running request or starts a new one, then waits at most timeoutMs. A timeout
        /// returns Unavailable but does not cancel the worker, so a later caller with the same
        /// version can still pick up its result.
        /// </summary>
        internal InputProbeState Probe(int contextVersion)
        {
            ProbeRequest request;
            lock (sync)
            {
                request = activeRequest;
                // A probe for another context is still running, so this caller gets Unavailable at
                // once instead of a result for the wrong context.
                if (request != null && request.ContextVersion != contextVersion)
                {
                    return InputProbeState.Unavailable;
                }
                if (request == null)
                {
                    request = new ProbeRequest(contextVersion);
                    activeRequest = request;
                    ThreadPool.QueueUserWorkItem(_ => Run(request));
                }
            }

            // For example, with timeoutMs 80 and a probe taking 200 ms, this returns Unavailable
            // after 80 ms and the request stays active until the delegate finishes.
            return request.Completed.Wait(timeoutMs)
                ? request.Result
                : InputProbeState.Unavailable;
        }

        /// <summary>
        /// Runs on a pool thread. An exception from the delegate becomes Unavailable rather than
        /// being lost on that thread.
        /// </summary>
        private void Run(ProbeRequest request)
        {
            try { request.Result = probe() ? InputProbeState.Active : InputProbeState.Inactive; }
            catch { request.Result = InputProbeState.Unavailable; }
            finally
            {
                // Result is written before the event is set, so a waiter released by Wait reads
                // the final value. A caller that takes the lock between this Set and the clear
                // below reuses this finished result without a new probe.
                request.Completed.Set();
                // Clears only its own request, so a newer request is never dropped.
                lock (sync) { if (ReferenceEquals(activeRequest, request)) activeRequest = null; }
            }
        }

        private sealed class ProbeRequest
        {
            internal readonly int ContextVersion;
            internal readonly ManualResetEventSlim Completed = new ManualResetEventSlim(false);
            internal InputProbeState Result = InputProbeState.Unavailable;
            internal ProbeRequest(int contextVersion) { ContextVersion = contextVersion; }
        }
    }

    internal sealed class PowerPointInputFocusTracker : IDisposable
    {
        /// <summary>
        /// Pause before each probe, giving focus time to land on its final control after a change.
        /// </summary>
        private const int FocusSettleDelayMs = 12;
        private readonly uint processId;
        private readonly Action<PowerPointInputFocusState> inputStateChanged;
        private readonly object statePublishSync = new object();
        private IntPtr hook = IntPtr.Zero;
        private NativeMethods.WinEventDelegate winEventProc;
        /// <summary>
        /// Bumped by every focus event, refresh, confirmation, or invalidation. A worker compares
        /// it with the value it observed to detect that its work is stale.
        /// </summary>
        private int focusVersion;
        /// <summary>
        /// 1 while a probe worker is queued or running; swapped atomically so at most one worker
        /// exists.
        /// </summary>
        private int probeWorkerRunning;
        private int disposed;

        internal PowerPointInputFocusTracker(
            uint processId,
            Action<PowerPointInputFocusState> inputStateChanged)
        {
            this.processId = processId;
            this.inputStateChanged = inputStateChanged;
        }

        /// <summary>
        /// Hooks only focus events of processId, out of context. It returns false when disposed or
        /// when there is no process id, and repeated calls keep the first hook.
        /// </summary>
        internal bool Start()
        {
            if (Volatile.Read(ref disposed) != 0 || processId == 0) return false;
            if (hook != IntPtr.Zero) return true;
            // The delegate is kept in a field so the garbage collector cannot reclaim it while
            // native code still calls it.
            winEventProc = OnWinEvent;
            hook = NativeMethods.SetWinEventHook(NativeMethods.EVENT_OBJECT_FOCUS,
                NativeMethods.EVENT_OBJECT_FOCUS, IntPtr.Zero, winEventProc, processId, 0,
                NativeMethods.WINEVENT_OUTOFCONTEXT);
            return hook != IntPtr.Zero;
        }

        internal void RequestRefresh()
        {
            if (Volatile.Read(ref disposed) != 0 || processId == 0) return;
            BeginFocusProbe();
        }

        private void OnWinEvent(
            IntPtr winEventHook,
            uint eventType,
            IntPtr hWnd,
            int objectId,
            int childId,
            uint eventThread,
            uint eventTime)
        {
            if (eventType != NativeMethods.EVENT_OBJECT_FOCUS || Volatile.Read(ref disposed) != 0)
            {
                return;
            }
            BeginFocusProbe();
        }

        /// <summary>
        /// Raises the version first, so any result a running worker computes for an older version
        /// becomes stale. When the policy refuses to publish Pending, the method returns before a
        /// worker is queued.
        /// </summary>
        private void BeginFocusProbe()
        {
            int observedVersion = Interlocked.Increment(ref focusVersion);
            lock (statePublishSync)
            {
                if (!ShortcutInvocationReliabilityPolicy.CanPublishInputFocusState(
                        observedVersion, Volatile.Read(ref focusVersion), Volatile.Read(ref disposed) != 0))
                {
                    return;
                }
                inputStateChanged?.Invoke(PowerPointInputFocusState.Pending);
            }
            QueueProbeWorker();
        }

        private void QueueProbeWorker()
        {
            // A worker is already running; it sees the raised version and starts again, so no
            // second worker is queued.
            if (Interlocked.Exchange(ref probeWorkerRunning, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(_ => ProbeUntilCurrent());
        }

        /// <summary>
        /// The outer loop takes the latest version. The inner loop settles and probes until it gets
        /// a result or the version moves, in which case it starts again at the new version.
        /// </summary>
        private void ProbeUntilCurrent()
        {
            int observedVersion = 0;
            try
            {
                while (Volatile.Read(ref disposed) == 0)
                {
                    observedVersion = Volatile.Read(ref focusVersion);
                    int commandConfirmations = 0;
                    while (Volatile.Read(ref disposed) == 0 &&
                           observedVersion == Volatile.Read(ref focusVersion))
                    {
                        Thread.Sleep(FocusSettleDelayMs);
                        // The version moved during the sleep, so the focus this probe would look
                        // at is no longer the one observed.
                        if (observedVersion != Volatile.Read(ref focusVersion)) break;
                        InputProbeState state = ExternalHostInputDetector.ProbePowerPointUiInput(
                            NativeMethods.GetForegroundWindow(), processId, observedVersion);
                        if (state == InputProbeState.Active)
                        {
                            PublishIfCurrent(observedVersion, PowerPointInputFocusState.Input);
                            return;
                        }
                        // The state cannot be determined, so Pending is published instead of
                        // guessing between Input and Command.
                        if (state == InputProbeState.Unavailable)
                        {
                            PublishIfCurrent(observedVersion, PowerPointInputFocusState.Pending);
                            return;
                        }
                        // Inactive results are counted, and Command is published only once the
                        // policy accepts the count; until then the loop settles and probes again.
                        commandConfirmations++;
                        if (ShortcutInvocationReliabilityPolicy.IsCommandFocusConfirmed(
                                false, commandConfirmations))
                        {
                            PublishIfCurrent(observedVersion, PowerPointInputFocusState.Command);
                            return;
                        }
                    }
                }
            }
            catch
            {
                // Any failure leaves the state as Pending instead of the last published one.
                PublishIfCurrent(observedVersion, PowerPointInputFocusState.Pending);
                return;
            }
            finally
            {
                // The flag is cleared before the version check. For example, a worker finishing
                // version 5 while an event raises it to 6 sees the event's QueueProbeWorker do
                // nothing; here 5 differs from 6, so a fresh worker is queued.
                Interlocked.Exchange(ref probeWorkerRunning, 0);
                if (Volatile.Read(ref disposed) == 0 &&
                    observedVersion != Volatile.Read(ref focusVersion))
                {
                    QueueProbeWorker();
                }
            }
        }

        /// <summary>
        /// Publishes Command directly without probing. The raised version sends any running worker
        /// on to the new version, where it may later publish its own probed state.
        /// </summary>
        internal void ConfirmObjectFocus()
        {
            if (Volatile.Read(ref disposed) != 0) return;
            int observedVersion = Interlocked.Increment(ref focusVersion);
            lock (statePublishSync)
            {
                if (!ShortcutInvocationReliabilityPolicy.CanPublishInputFocusState(
                        observedVersion, Volatile.Read(ref focusVersion), Volatile.Read(ref disposed) != 0))
                {
                    return;
                }
                inputStateChanged?.Invoke(PowerPointInputFocusState.Command);
            }
        }

        /// <summary>
        /// Raises the version without publishing, so a running worker's pending result for the old
        /// version is held back and the worker starts again at the new one.
        /// </summary>
        internal void InvalidatePendingProbeForExplicitObjectExit()
        {
            if (Volatile.Read(ref disposed) != 0) return;
            Interlocked.Increment(ref focusVersion);
        }

        /// <summary>
        /// Returns whether the state was delivered. The check and the callback share one lock, so
        /// publications from different threads run one at a time and in the order they pass the
        /// check.
        /// </summary>
        private bool PublishIfCurrent(int observedVersion, PowerPointInputFocusState state)
        {
            lock (statePublishSync)
            {
                if (!ShortcutInvocationReliabilityPolicy.CanPublishInputFocusState(
                        observedVersion, Volatile.Read(ref focusVersion), Volatile.Read(ref disposed) != 0))
                {
                    return false;
                }
                inputStateChanged?.Invoke(state);
                return true;
            }
        }

        public void Dispose()
        {
            // Only the first call releases the hook. Workers end on their next read of disposed.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            IntPtr currentHook = hook;
            hook = IntPtr.Zero;
            if (currentHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWinEvent(currentHook);
            }
            winEventProc = null;
        }
    }
}
