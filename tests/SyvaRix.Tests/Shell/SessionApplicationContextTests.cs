/*
 * Runs SyvaRix.exe under mono as a tray session bound to a POWERPNT process id, and drives it
 * through ShellActivationClient and the host's own pipe. Each test checks the results through ping
 * replies, the session.log under the XDG_DATA_HOME it gives the shell, or settings.json. The class
 * is in the pipe collection, so no other shell pipe server runs at the same time. Answers and
 * WaitFor poll every 200 ms for up to 20 s. Open activates a surface and returns the page folder
 * it creates. Every test kills its processes and deletes its temp folder in finally.
 */
using System.Diagnostics;
using System.Drawing;
using AlvoMex.Presentation;
using SyvaRix.Session;
using SyvaRix.Tests.AddIn;
using Xunit;

namespace SyvaRix.Tests.Shell;

// SyvaRix.exe in session mode on the stand-ins (its own process: it runs its own message loop).
[Collection(ShellActivationPipeTests.PipeCollection)]
public class SessionApplicationContextTests
{
    /// <summary>
    /// Checks that the shell keeps running and keeps answering after its host process ends.
    /// </summary>
    [Fact]
    public void The_shell_started_for_a_host_answers_its_pipe_and_stays_in_the_tray_when_powerpoint_ends()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvarix-session-" + Guid.NewGuid().ToString("N"));
        // The host's pid goes to --host-pid, which binds the new shell to that process.
        using var host = HostProcessTests.StartPowerPointStandIn(folder);
        var exe = Path.Combine(AppContext.BaseDirectory, "SyvaRix.exe");
        using var shell = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --surface tray --host powerpoint --host-pid {host.Id}") { UseShellExecute = false })!;
        try
        {
            // Answers polls because the shell needs time to start and open its pipe.
            Assert.True(Answers(), "the shell did not answer ping");

            host.Kill();
            host.WaitForExit();
            // Sleeping three exit-poll periods of the lifetime monitor gives the shell several
            // chances to notice that the host is gone.
            Thread.Sleep(3 * SessionLifetimeMonitor.PowerPointExitPollMilliseconds);
            Assert.False(shell.HasExited, "the shell ended with its host");
            Assert.True(Answers(), "the shell stopped answering after its host ended");
        }
        finally
        {
            // The shell is killed only if it is still running, because the test expects it to
            // outlive the host.
            if (!shell.HasExited)
            {
                shell.Kill();
            }
            // The recursive delete also removes the POWERPNT copy of sleep.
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
        // The host gets its deck and state files inside folder, so they go away with the final
        // delete.
        using var host = PowerPointHostRunTests.StartHost(Path.Combine(folder, "deck.json"), Path.Combine(folder, "state.json"));
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "SyvaRix.exe")}\" --surface tray --host powerpoint --host-pid {host.Id}") { UseShellExecute = false };
        // With XDG_DATA_HOME set to folder, the shell logs to folder/AlvoMex/Logs/session.log,
        // which the test reads below.
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using var shell = Process.Start(start)!;
        try
        {
            // The host's pipe name comes from the host kind and its pid, so it is separate from
            // the shell's pipe.
            var pipe = PresentationHosts.GetInstancePipeName(PresentationHostKind.PowerPoint, host.Id);
            // SendWhenListening waits for the host's pipe, and Answers then waits for the shell's,
            // so both processes are ready before the command.
            Assert.Contains("\"ok\":true", PowerPointHostRunTests.SendWhenListening(pipe, "ping"));
            Assert.True(Answers(), "the shell did not answer ping");

            // The command goes to the host's pipe, not the shell's. An ok reply only means the
            // host accepted it, so the radial opening is confirmed from the log.
            Assert.Contains("\"ok\":true", PowerPointHostRunTests.Send(pipe, "execute:ui.cursorRadialPanel"));
            var log = Path.Combine(folder, "AlvoMex", "Logs", "session.log");
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("state=Radial")), "the radial did not open");
        }
        finally
        {
            if (!shell.HasExited) shell.Kill();
            if (!host.HasExited) host.Kill();
            host.WaitForExit(5000);
            Directory.Delete(folder, true);
        }
    }

    // A start from elsewhere (no host pid) must not unbind the shell: the next activation from the host then rebinds it.
    [Fact]
    public void An_activation_without_a_host_pid_keeps_the_shell_bound_to_its_host()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvarix-bind-" + Guid.NewGuid().ToString("N"));
        using var host = HostProcessTests.StartPowerPointStandIn(folder);
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "SyvaRix.exe")}\" --surface tray --host powerpoint --host-pid {host.Id}") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using var shell = Process.Start(start)!;
        try
        {
            Assert.True(Answers(), "the shell did not answer ping");
            // The first activation carries host pid 0, as a start from elsewhere would. The second
            // carries the bound host's pid.
            Assert.True(ShellActivationClient.TryActivate(new SessionLaunchRequest("tray", string.Empty, 0, 0, Point.Empty), 5000));
            Assert.True(ShellActivationClient.TryActivate(new SessionLaunchRequest("tray", string.Empty, host.Id, 0, Point.Empty), 5000));

            var log = Path.Combine(folder, "AlvoMex", "Logs", "session.log");
            // Exactly two "activation source=pipe" lines are required, so both activations must
            // have reached the session.
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Count(line => line.Contains("activation source=pipe")) == 2), "the activations were not logged");
            // No line may contain "hostBinding=" after either activation.
            Assert.DoesNotContain("hostBinding=", File.ReadAllText(log));

            // A command for the host's pid, logged with executed=True, shows that the shell still
            // acts on the host's requests.
            Assert.True(ShellActivationClient.TryActivate(new SessionLaunchRequest("command", "shortcutPriorityRefresh", host.Id, 0, Point.Empty), 5000));
            Assert.True(WaitFor(() => File.ReadAllText(log).Contains("id=shortcutPriorityRefresh executed=True")), "the add-in's command was not executed");
        }
        finally
        {
            if (!shell.HasExited) shell.Kill();
            host.Kill();
            Directory.Delete(folder, true);
        }
    }

    // The settings window and the feature panels are hosts of their own; a save by the panels' host, made before the
    // settings changed, must keep what the settings window saved (as it must keep a sign-in made there).
    [Fact]
    public void A_save_by_the_feature_panels_host_keeps_what_the_settings_window_changed()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvarix-hosts-" + Guid.NewGuid().ToString("N"));
        using var host = HostProcessTests.StartPowerPointStandIn(folder);
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "SyvaRix.exe")}\" --surface tray --host powerpoint --host-pid {host.Id}") { UseShellExecute = false };
        // Config, data and WebView2 user data all point at folder. Settings land in
        // folder/SyvaRix/settings.json, and pages land under folder/FeaturePanels/Pages and
        // folder/Settings/Pages.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = folder;
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        start.EnvironmentVariables["DEMO_BRALEFEN_WEBVIEW2_USER_DATA_FOLDER"] = folder;
        using var shell = Process.Start(start)!;
        var settings = Path.Combine(folder, "SyvaRix", "settings.json");
        try
        {
            Assert.True(Answers(), "the shell did not answer ping");
            // The panel is opened first, so its host was set up before the settings change below.
            var panel = Open("feature", "font", host.Id, Path.Combine(folder, "FeaturePanels"));
            var settingsPage = Open("settings", string.Empty, host.Id, Path.Combine(folder, "Settings"));

            // A JSON file dropped in a page's inbox is delivered as a page message. The key is
            // sent in camelCase, and the saved file is checked for the PascalCase property.
            File.WriteAllText(Path.Combine(settingsPage, "inbox", "1.json"), "{\"type\":\"ui-setting\",\"key\":\"wheelSectorsAlwaysVisible\",\"value\":true}");
            Assert.True(WaitFor(() => File.Exists(settings) && File.ReadAllText(settings).Contains("\"WheelSectorsAlwaysVisible\":true")), "the settings window did not save");
            // The panel is activated again after the settings save, and before the panel makes its
            // own save.
            Open("feature", "font", host.Id, Path.Combine(folder, "FeaturePanels"));
            // The font-apply message makes the panels' host save protectedFonts, and "Calibri" in
            // the file confirms that save.
            File.WriteAllText(Path.Combine(panel, "inbox", "1.json"), "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\",\"protectedFonts\":[\"Calibri\"]}");
            Assert.True(WaitFor(() => File.ReadAllText(settings).Contains("\"Calibri\"")), "the panels' host did not save");

            // The settings window's change must still be in the file after the panels' save.
            Assert.Contains("\"WheelSectorsAlwaysVisible\":true", File.ReadAllText(settings));
        }
        finally
        {
            if (!shell.HasExited) shell.Kill();
            host.Kill();
            Directory.Delete(folder, true);
        }
    }

    // Activates the surface and returns the folder of the page it opened (the WebView2 stand-in's).
    private static string Open(string surface, string feature, int hostId, string userData)
    {
        // The anchor is Point.Empty and the owner window is 0. Only the surface, feature and host
        // pid vary between calls.
        Assert.True(ShellActivationClient.TryActivate(new SessionLaunchRequest(surface, feature, hostId, 0, Point.Empty), 5000), "activation refused: " + surface);
        var pages = Path.Combine(userData, "Pages");
        Assert.True(WaitFor(() => Directory.Exists(pages) && Directory.GetDirectories(pages).Length > 0), "no page for " + surface);
        // The first page folder is returned. Each surface has its own userData folder, so it
        // belongs to that surface.
        return Directory.GetDirectories(pages)[0];
    }

    private static bool WaitFor(Func<bool> done)
    {
        // All waits share a 20 s limit, polled every 200 ms.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(200);
        }
        // The condition is checked once more after the loop, so a condition that becomes true
        // right at the deadline still counts.
        return done();
    }

    private static bool Answers()
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            // Each ping has its own 500 ms timeout. A reply counts only if it contains "ok":true.
            if (ShellActivationClient.Send("ping", 500).Contains("\"ok\":true"))
            {
                return true;
            }
            Thread.Sleep(200);
        }
        return false;
    }
}
