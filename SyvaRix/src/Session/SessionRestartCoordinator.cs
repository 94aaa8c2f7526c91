/*
 * Hands a running session over to a fresh process. TrySchedule builds the successor's arguments
 * with BuildArguments, which adds this process's id after PredecessorSwitch, and starts the same
 * executable. The successor detects that switch with IsRestartCompletionLaunch, and
 * WaitForPredecessor polls every 50 ms until that process exits or the timeout passes.
 */
using System.Diagnostics;
using AlvoMex.Presentation;

namespace SyvaRix.Session;

/// <summary>
/// Tray restart: the running session starts its successor with --restart-after &lt;own pid&gt; and
/// exits; the successor waits for that process to end before it takes the session over, and
/// greets the user with the "restarted" notification.
/// </summary>
internal static class SessionRestartCoordinator
{
    internal const string PredecessorSwitch = "--restart-after";
    // The predecessor's own fail-safe ends it 4 s after the restart was scheduled.
    internal const int PredecessorExitTimeoutMilliseconds = 6000;

    public static bool WaitForPredecessor(string[] args)
    {
        return WaitForPredecessor(args, PredecessorExitTimeoutMilliseconds);
    }

    internal static bool WaitForPredecessor(string[] args, int timeoutMilliseconds)
    {
        var predecessor = ReadPredecessor(args);
        // A missing or unparsable switch, or a pid equal to this process's own, counts as nothing
        // to wait for.
        if (predecessor <= 0 || predecessor == Environment.ProcessId)
        {
            return true;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process with that id is running. The
            // predecessor has then already exited, so the catch below returns true.
            using var process = Process.GetProcessById(predecessor);
            var watch = Stopwatch.StartNew();
            while (!process.HasExited && watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                Thread.Sleep(50);
            }
            var exited = process.HasExited;
            SessionDiagnostics.Write($"restart predecessor={predecessor} exited={exited}");
            // False only when the predecessor is still running after the timeout.
            return exited;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    public static bool IsRestartCompletionLaunch(string[] args)
    {
        return ReadPredecessor(args) > 0;
    }

    public static bool TrySchedule(SessionLaunchRequest request)
    {
        try
        {
            // Every argument is wrapped in double quotes, for example "--surface" "tray" …
            // "--restart-after" "1234".
            var arguments = string.Join(" ", BuildArguments(request, Environment.ProcessId).Select(Quote));
            using var successor = Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            });
            SessionDiagnostics.Write($"restart scheduled successorPid={successor?.Id ?? 0}");
            // Process.Start can return null; that case counts as a failure, just as an exception
            // does.
            return successor is not null;
        }
        catch (Exception exception)
        {
            SessionDiagnostics.Write($"restart failed exception={exception.GetType().Name}");
            return false;
        }
    }

    internal static string[] BuildArguments(SessionLaunchRequest request, int predecessorProcessId)
    {
        return
        [
            "--surface", "tray",
            "--host", PresentationHosts.ToProtocolValue(request.HostKind),
            "--host-pid", request.HostProcessId.ToString(),
            "--owner-hwnd", request.OwnerWindow.ToString(),
            PredecessorSwitch, predecessorProcessId.ToString()
        ];
    }

    private static int ReadPredecessor(string[] args)
    {
        var index = Array.FindIndex(args, arg => arg.Equals(PredecessorSwitch, StringComparison.OrdinalIgnoreCase));
        // Returns 0 when the switch is the last argument or its value is not an integer.
        return index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var processId)
            ? processId
            : 0;
    }

    private static string Quote(string argument)
    {
        return "\"" + argument + "\"";
    }
}
