using System.Diagnostics;
using AlvoMex.Presentation;
using Xunit;

namespace SyvaRix.Tests.Shell;

// The session's lifetime follows its host: SyvaRix.Utilities.Win32.IsPresentationProcessAlive reads the process name
// (Mono takes it from the executable's own file, so the stand-in is a copy of sleep named POWERPNT).
public class HostProcessTests
{
    [Fact]
    public void Only_a_running_process_with_the_hosts_name_is_a_live_presentation_host()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvarix-host-" + Guid.NewGuid().ToString("N"));
        using var host = StartPowerPointStandIn(folder);
        using var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            Assert.True(SyvaRix.Utilities.Win32.IsPresentationProcessAlive(host.Id, PresentationHostKind.PowerPoint));
            Assert.False(SyvaRix.Utilities.Win32.IsPresentationProcessAlive(other.Id, PresentationHostKind.PowerPoint));
            Assert.False(SyvaRix.Utilities.Win32.IsPresentationProcessAlive(0, PresentationHostKind.PowerPoint));

            host.Kill();
            host.WaitForExit();
            Assert.False(SyvaRix.Utilities.Win32.IsPresentationProcessAlive(host.Id, PresentationHostKind.PowerPoint));
        }
        finally
        {
            other.Kill();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>A process named POWERPNT (a copy of sleep) living 30 s.</summary>
    internal static Process StartPowerPointStandIn(string folder)
    {
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, "POWERPNT");
        Process.Start("cp", $"/bin/sleep \"{copy}\"")!.WaitForExit();
        var process = Process.Start(new ProcessStartInfo(copy, "30") { UseShellExecute = false })!;
        // The child bears its new name only once it has exec'd the copy.
        for (var i = 0; i < 100 && ReadComm(process.Id) != "POWERPNT"; i++) Thread.Sleep(20);
        return process;
    }

    private static string ReadComm(int pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/comm").Trim(); } catch (IOException) { return string.Empty; }
    }
}
