using System.Diagnostics;
using SyvaRix.Session;
using Xunit;

namespace SyvaRix.Tests.Shell;

// SyvaRix.exe in session mode on the stand-ins (its own process: it runs its own message loop).
[Collection(ShellActivationPipeTests.PipeCollection)]
public class SessionApplicationContextTests
{
    [Fact]
    public void The_shell_started_for_a_host_answers_its_pipe_and_stays_in_the_tray_when_powerpoint_ends()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvarix-session-" + Guid.NewGuid().ToString("N"));
        using var host = HostProcessTests.StartPowerPointStandIn(folder);
        var exe = Path.Combine(AppContext.BaseDirectory, "SyvaRix.exe");
        using var shell = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --surface tray --host powerpoint --host-pid {host.Id}") { UseShellExecute = false })!;
        try
        {
            Assert.True(Answers(), "the shell did not answer ping");

            host.Kill();
            host.WaitForExit();
            Thread.Sleep(3 * SessionLifetimeMonitor.PowerPointExitPollMilliseconds);
            Assert.False(shell.HasExited, "the shell ended with its host");
            Assert.True(Answers(), "the shell stopped answering after its host ended");
        }
        finally
        {
            if (!shell.HasExited)
            {
                shell.Kill();
            }
            Directory.Delete(folder, true);
        }
    }

    private static bool Answers()
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            if (ShellActivationClient.Send("ping", 500).Contains("\"ok\":true"))
            {
                return true;
            }
            Thread.Sleep(200);
        }
        return false;
    }
}
