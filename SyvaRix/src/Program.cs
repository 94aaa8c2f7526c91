/*
 * Process entry point that handles an emergency shortcut stop, installs logging and diagnostics,
 * and waits for any restarting predecessor before launching. Preview mode runs `MainForm`
 * directly. Otherwise a named mutex keeps one session: a later launch forwards its request to the
 * running session and takes over only if the mutex is handed off. Startup-probe mode uses a
 * per-process mutex and temp data folder and leaves shortcuts alone. `Log` appends timestamped
 * lines to a startup log and never throws.
 */
using AlvoMex.Shortcuts;
using System.Text.Json;
using System.Net.WebSockets;
using System.Threading.Channels;
using SyvaRix;
using SyvaRix.Services;
using SyvaRix.Session;

namespace SyvaRix;

internal sealed class DreaminaTaskEntry
{
}

internal sealed class DreaminaGenerationJob
{
}

internal static class Program
{
    /// <summary>
    /// WinForms requires the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // The stop switch suspends shortcuts and exits before any UI, diagnostics or mutex
            // setup.
            if (args.Contains("--stop-shortcuts", StringComparer.OrdinalIgnoreCase))
            {
                ShortcutSessionGate.Suspend();
                Log("user requested emergency shortcut stop");
                return;
            }
            // Runs first, before any form exists.
            WebViewFirstFrameTransparencyPolicy.Apply();
            SessionDiagnostics.Write(
                $"process=start pid={Environment.ProcessId} thread={Environment.CurrentManagedThreadId}");
            SessionDiagnostics.Write(
                "webView firstFrameBackground=transparent source=environment");
            // Handlers are registered before the predecessor wait, so failures during startup are
            // still logged.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                SessionDiagnostics.Write(
                    $"process=exit pid={Environment.ProcessId} exitCode={Environment.ExitCode}");
            // HResults are written as eight uppercase hex digits.
            Application.ThreadException += (_, e) =>
            {
                Log("thread exception", e.Exception);
                SessionDiagnostics.Write(
                    $"process=thread_exception exception={e.Exception.GetType().Name} hresult=0x{e.Exception.HResult:X8}");
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // `ExceptionObject` need not be an `Exception`, so the other branch logs it via
                // its string form.
                if (e.ExceptionObject is Exception exception)
                {
                    Log("unhandled exception", exception);
                    SessionDiagnostics.Write(
                        $"process=unhandled_exception exception={exception.GetType().Name} hresult=0x{exception.HResult:X8} terminating={e.IsTerminating}");
                }
                else
                {
                    Log($"unhandled exception: {e.ExceptionObject}");
                    SessionDiagnostics.Write(
                        $"process=unhandled_exception terminating={e.IsTerminating}");
                }
            };
            // If waiting for a restarting predecessor fails, this process exits before any session
            // work.
            if (!SessionRestartCoordinator.WaitForPredecessor(args))
            {
                Log("restart successor aborted before session startup");
                return;
            }
            // Shortcuts resume only for a real session, never in preview or probe modes.
            var preview = args.Contains("--preview", StringComparer.OrdinalIgnoreCase);
            var startupProbe = args.Contains("--startup-probe", StringComparer.OrdinalIgnoreCase)
                || args.Contains("--composition-probe", StringComparer.OrdinalIgnoreCase);
            if (!preview && !startupProbe)
            {
                ShortcutSessionGate.Resume();
            }
            // Each probe stores its data in its own folder under the temp path, named by process
            // ID, and publishes the path through an environment variable before any form is
            // created.
            if (startupProbe)
            {
                var probeDataFolder = Path.Combine(
                    Path.GetTempPath(),
                    "AlvoMex",
                    "StartupProbe",
                    Environment.ProcessId.ToString());
                Environment.SetEnvironmentVariable(
                    "DEMO_BRALEFEN_WEBVIEW2_USER_DATA_FOLDER",
                    probeDataFolder);
            }
            // Must run before the first form is constructed.
            ApplicationConfiguration.Initialize();
            if (preview)
            {
                Log("starting preview mode");
                Application.Run(new MainForm(previewMode: true));
            }
            else
            {
                var request = SessionLaunchRequest.Parse(args);
                // `Local\` scopes the name to the current logon session. The probe name includes
                // the process ID, so probes never contend with a real session or with each other.
                var mutexName = startupProbe
                    ? "Local\\SyvaRix.StartupProbe." + Environment.ProcessId.ToString()
                    : "Local\\SyvaRix.Session";
                // Passing `true` asks for ownership at creation; `ownsMutex` reports whether it
                // was granted.
                using var mutex = new Mutex(true, mutexName, out var ownsMutex);
                try
                {
                    // Another session holds the mutex, so the request is forwarded to it with a
                    // 450 ms timeout; if it answers, this process exits.
                    if (!ownsMutex)
                    {
                        Log("activating existing session: " + request.Surface + "/" + request.FeatureId);
                        if (ShellActivationClient.TryActivate(request, timeoutMilliseconds: 450))
                        {
                            return;
                        }
                        Log("existing session did not answer; waiting for mutex handoff");
                        try
                        {
                            // Waits up to 1200 ms for the holder to release the mutex. An
                            // abandoned mutex means the holder ended without releasing, and
                            // ownership passes to this thread.
                            ownsMutex = mutex.WaitOne(1200);
                        }
                        catch (AbandonedMutexException)
                        {
                            ownsMutex = true;
                        }
                        // Still not owned, so one more 650 ms activation is tried and the process
                        // exits whatever the result.
                        if (!ownsMutex)
                        {
                            Log("existing session still owns mutex; retrying activation");
                            ShellActivationClient.TryActivate(request, timeoutMilliseconds: 650);
                            return;
                        }
                        Log("previous session exited; taking over on-demand session");
                    }
                    Log("starting on-demand session: " + request.Surface + "/" + request.FeatureId);
                    // The shortcut runtime is initialised only for real sessions, using the host
                    // kind and process ID from the request.
                    if (!startupProbe)
                    {
                        SyvaRix.Services.ShortcutRuntimeBootstrapper.InitializeAndReload(
                            request.HostKind,
                            request.HostProcessId);
                    }
                    Application.Run(new SessionApplicationContext(
                        request,
                        startupProbe: startupProbe));
                    // Keeps the mutex reachable until the message loop has ended.
                    GC.KeepAlive(mutex);
                }
                finally
                {
                    // Releases only if owned. `ApplicationException` from `ReleaseMutex` is
                    // ignored, and `using` still disposes the handle.
                    if (ownsMutex)
                    {
                        try
                        {
                            mutex.ReleaseMutex();
                        }
                        catch (ApplicationException)
                        {
                        }
                    }
                }
            }
            Log("message loop exited");
        }
        catch (Exception exception)
        {
            Log("fatal startup exception", exception);
            SessionDiagnostics.Write(
                $"process=fatal exception={exception.GetType().Name} hresult=0x{exception.HResult:X8}");
            throw;
        }
    }

    /// <summary>
    /// Writes to `startup.log` under the roaming ApplicationData folder in a `SyvaRix` directory,
    /// creating it on each call. Entries use local time to the millisecond, and an exception's full
    /// text goes on the following lines.
    /// </summary>
    private static void Log(string message, Exception? exception = null)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SyvaRix");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "startup.log");
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            if (exception is not null)
            {
                entry += Environment.NewLine + exception;
            }
            File.AppendAllText(path, entry + Environment.NewLine);
        }
        catch
        {
            // Logging must never crash the plugin.
        }
    }
}
