/*
 * Runs SessionLifetimeMonitor and its private process-tree lookup against real child processes
 * started as sleep. The first test checks that the monitor reports the child's exit only after the
 * child is killed. The second calls IsProcessDescendantOf by reflection in both directions.
 */
using System.Diagnostics;
using System.Reflection;
using SyvaRix.Session;
using Xunit;

namespace SyvaRix.Tests.Win32;

// Run with stubs/win32 on LD_LIBRARY_PATH (README): the monitor's hook and Toolhelp calls reach it.
public class SessionLifetimeMonitorTests
{
    [Fact]
    public void A_live_host_is_not_reported_exited_until_its_process_ends()
    {
        using var host = StartChild();
        var exited = new TaskCompletionSource<int>();
        var previous = SynchronizationContext.Current;
        // A plain SynchronizationContext posts its work to the thread pool, so a callback sent
        // through the current context can still complete the TaskCompletionSource while this
        // thread blocks in Wait.
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        try
        {
            using var monitor = new SessionLifetimeMonitor(host.Id, () => { }, processId => exited.TrySetResult(processId));
            monitor.Start();

            // Three poll intervals pass with the child alive, and no exit may be reported in that
            // time.
            Assert.False(exited.Task.Wait(3 * SessionLifetimeMonitor.PowerPointExitPollMilliseconds));

            host.Kill();
            host.WaitForExit();
            // After the kill, up to ten intervals are allowed for the exit callback, which must
            // carry the host's process id.
            Assert.True(exited.Task.Wait(10 * SessionLifetimeMonitor.PowerPointExitPollMilliseconds));
            Assert.Equal(host.Id, exited.Task.Result);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [Fact]
    public void The_process_tree_from_the_toolhelp_snapshot_makes_a_child_a_descendant_of_the_shell()
    {
        var isDescendant = typeof(SessionLifetimeMonitor).GetMethod("IsProcessDescendantOf", BindingFlags.NonPublic | BindingFlags.Static);
        var shellProcessId = Process.GetCurrentProcess().Id;
        using var child = StartChild();
        try
        {
            // The argument order is candidate, then ancestor: the child descends from the test
            // process, but not the reverse.
            Assert.True((bool)isDescendant.Invoke(null, new object[] { child.Id, shellProcessId }));
            Assert.False((bool)isDescendant.Invoke(null, new object[] { shellProcessId, child.Id }));
        }
        finally
        {
            child.Kill();
            child.WaitForExit();
        }
    }

    /// <summary>
    /// sleep 30 stays alive long enough for the checks made while it runs, and each caller kills it
    /// itself.
    /// </summary>
    private static Process StartChild()
    {
        return Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
    }
}
