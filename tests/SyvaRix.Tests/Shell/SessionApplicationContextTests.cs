using System.Diagnostics;
using AlvoMex.Presentation;
using SyvaRix.Session;
using SyvaRix.Tests.AddIn;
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

    // The PowerPoint stand-in announces its frame window to stubs/win32, so the add-in names it as the owner and
    // the shell finds it PowerPoint's frame in the foreground. The shell logs to its own XDG_DATA_HOME.
    [Fact]
    public void The_add_ins_radial_command_opens_the_radial_over_the_PowerPoint_stand_ins_window()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvarix-radial-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        using var host = PowerPointHostRunTests.StartHost(Path.Combine(folder, "deck.json"), Path.Combine(folder, "state.json"));
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "SyvaRix.exe")}\" --surface tray --host powerpoint --host-pid {host.Id}") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using var shell = Process.Start(start)!;
        try
        {
            var pipe = PresentationHosts.GetInstancePipeName(PresentationHostKind.PowerPoint, host.Id);
            Assert.Contains("\"ok\":true", PowerPointHostRunTests.SendWhenListening(pipe, "ping"));
            Assert.True(Answers(), "the shell did not answer ping");

            Assert.Contains("\"ok\":true", PowerPointHostRunTests.Send(pipe, "execute:ui.cursorRadialPanel"));
            var log = Path.Combine(folder, "AlvoMex", "Logs", "session.log");
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!(File.Exists(log) && File.ReadAllText(log).Contains("state=Radial")) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
            Assert.Contains("state=Radial", File.ReadAllText(log));
        }
        finally
        {
            if (!shell.HasExited) shell.Kill();
            if (!host.HasExited) host.Kill();
            host.WaitForExit(5000);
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
