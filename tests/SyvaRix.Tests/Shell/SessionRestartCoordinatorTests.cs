/*
 * Tests how a restarted session hands over to its successor. BuildArguments produces arguments
 * that parse back as a tray session for the same host and owner window, and that mark the launch
 * as a restart completion. WaitForPredecessor returns true at once when there is no predecessor
 * pid or no such process. It returns false when the timeout runs out while the predecessor lives,
 * and true once the predecessor exits, even when it is not a child.
 */
using System.Diagnostics;
using System.Drawing;
using AlvoMex.Presentation;
using SyvaRix.Session;
using Xunit;

namespace SyvaRix.Tests.Shell;

public class SessionRestartCoordinatorTests
{
    [Fact]
    public void The_successor_is_a_tray_session_for_the_same_host_that_waits_for_its_predecessor()
    {
        var request = new SessionLaunchRequest("radial", "font", 4242, 65540, new Point(10, 20));

        // 777 is the pid of the predecessor that the successor will wait for.
        var args = SessionRestartCoordinator.BuildArguments(request, 777);
        var successor = SessionLaunchRequest.Parse(args);

        // The radial surface of the request is not carried over, because the successor always
        // starts as a tray session.
        Assert.Equal("tray", successor.Surface);
        Assert.Equal(PresentationHostKind.PowerPoint, successor.HostKind);
        Assert.Equal(4242, successor.HostProcessId);
        Assert.Equal(65540L, successor.OwnerWindow);
        Assert.True(SessionRestartCoordinator.IsRestartCompletionLaunch(args));
        // Plain tray arguments without the restart marker are not a restart completion.
        Assert.False(SessionRestartCoordinator.IsRestartCompletionLaunch(["--surface", "tray"]));
    }

    [Theory]
    [InlineData("")]
    [InlineData("--restart-after 2147483000")]
    public void A_start_without_a_live_predecessor_goes_ahead_at_once(string commandLine)
    {
        // The empty row gives no arguments. The other gives a pid the test expects to be unused.
        var args = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var watch = Stopwatch.StartNew();

        Assert.True(SessionRestartCoordinator.WaitForPredecessor(args, 5000));
        // Taking less than 2000 ms shows the call did not wait out its 5000 ms timeout.
        Assert.True(watch.ElapsedMilliseconds < 2000);
    }

    [Fact]
    public void The_successor_starts_once_its_predecessor_has_exited_and_gives_up_while_it_lives()
    {
        using var predecessor = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false })!;
        var args = new[] { "--restart-after", predecessor.Id.ToString() };

        // sleep 1 is still alive after 100 ms, so the wait gives up and returns false.
        Assert.False(SessionRestartCoordinator.WaitForPredecessor(args, 100));
        // The process exits after about a second, well inside 5 s, so the second wait returns
        // true.
        Assert.True(SessionRestartCoordinator.WaitForPredecessor(args, 5000));
    }

    [Fact]
    public void The_successor_waits_for_a_predecessor_that_is_not_its_child()
    {
        // sh's sleep is not this process's child: a restarted session's predecessor is its parent, not its child.
        using var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 2 >/dev/null & echo $!; wait\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // The shell prints the pid of its background sleep with echo $!, and the first output line
        // is read as the predecessor.
        var predecessor = int.Parse(shell.StandardOutput.ReadLine()!);

        // The sleep 2 ends well within the 10 s timeout.
        Assert.True(SessionRestartCoordinator.WaitForPredecessor(["--restart-after", predecessor.ToString()], 10000));
        // GetProcessById throws ArgumentException once no process has that pid, which shows the
        // predecessor had really exited.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(predecessor));
    }
}
