/*
 * Resolves the helper executable's path, checks it against an identity stored in the per-user
 * registry, and either reaches a running instance through the "AlvoMex.Shell" named pipe or starts
 * a new process with matching command-line arguments. LaunchSurface writes a one-line JSON request
 * to the pipe first. It then looks for a process whose main-module path equals the resolved path,
 * and starts a process only when none is found. RecoverUnresponsiveShell kills such processes
 * before starting a replacement. Each start passes IsRegisteredShellLaunchAllowed, whose last
 * rejection is cached in lock-guarded static fields. Path resolution tries an environment
 * override, then a registry path, then folders derived from the assembly location.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using AlvoMex.Security;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Finds the helper, checks its registered hash and signer before every start, and talks to it
    /// over the local pipe "AlvoMex.Shell". All members are static, so the rejected-identity cache
    /// is shared by every caller in the process.
    /// </summary>
    internal static class ShellProcessLauncher
    {
        /// <summary>
        /// Process lookup uses ProcessName because GetProcessesByName takes the name without
        /// extension. ExecutableName is the file name that override paths and candidate paths must
        /// end with.
        /// </summary>
        private const string ProcessName = "SyvaRix";
        private const string ExecutableName = "SyvaRix.exe";
        /// <summary>
        /// FindInstallRoot searches for this folder name. The next two constants are the pair
        /// FindRepositoryRoot expects as ".../src/AlvoMex.PptAddIn".
        /// </summary>
        private const string AddInDirectoryName = "PptAddIn";
        private const string AddInProjectDirectoryName = "AlvoMex.PptAddIn";
        private const string SourceDirectoryName = "src";
        private const string ShellProjectDirectoryName = "SyvaRix";
        /// <summary>
        /// Build-output folder segment placed into each of the four repository candidates that
        /// CandidatePaths yields.
        /// </summary>
        private const string ShellTargetFramework = "net8.0-windows10.0.17763.0";
        /// <summary>
        /// Identity reads use only this key. Path reads fall back to AddInRegistryPath when this
        /// key has no string value.
        /// </summary>
        private const string RuntimeRegistryPath = @"Software\AlvoMex\Runtime";
        private const string AddInRegistryPath = @"Software\Microsoft\Office\PowerPoint\Addins\AlvoMex.PptAddIn";
        private const string ShellExecutablePathValueName = "ShellExecutablePath";
        private const string ShellExecutableSha256ValueName = "ShellExecutableSha256";
        private const string ShellSignerThumbprintValueName = "ShellSignerThumbprint";
        /// <summary>
        /// Both ancestor searches run depth 0 through 6 inclusive, so they examine the start
        /// directory plus up to six parents.
        /// </summary>
        private const int MaxLayoutAncestorDepth = 6;
        /// <summary>
        /// Flag passed to GetAncestor so it returns the root window of the foreground window rather
        /// than a child.
        /// </summary>
        private const uint GetAncestorRoot = 2;
        /// <summary>
        /// These limits apply to waiting for the reply line after the pipe connects. The connect
        /// itself uses the timeout the caller passes.
        /// </summary>
        private const int PingResponseTimeoutMilliseconds = 280;
        private const int ActivationResponseTimeoutMilliseconds = 520;
        /// <summary>
        /// RecoverySync serializes RecoverUnresponsiveShell calls only. LaunchSurface never takes
        /// it, so a launch can run during a recovery.
        /// </summary>
        private static readonly object RecoverySync = new object();
        private static readonly object RejectedIdentitySync = new object();
        /// <summary>
        /// Snapshot of the last rejected file and registered identity. A length of -1 and
        /// DateTime.MinValue mean the file was missing or unreadable when the snapshot was taken.
        /// All reads and writes happen under RejectedIdentitySync.
        /// </summary>
        private static string rejectedExecutablePath = string.Empty;
        private static long rejectedExecutableLength = -1L;
        private static DateTime rejectedExecutableLastWriteUtc = DateTime.MinValue;
        private static string rejectedRegisteredSha256 = string.Empty;
        private static string rejectedRegisteredSigner = string.Empty;
        /// <summary>
        /// Environment.TickCount at the last rejection. ShellWatchdogPolicy compares it with the
        /// current tick to decide whether the cached rejection is still reused.
        /// </summary>
        private static int rejectedIdentityTick;

        /// <summary>
        /// Sequential layout mirrors the two-int Win32 POINT that GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);

        /// <summary>
        /// A return of 0 means the call failed, and the code then treats the window as not
        /// belonging to this process.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>
        /// Returns the number of characters copied, or 0 on failure. Names longer than the capacity
        /// are truncated.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder className, int capacity);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        /// <summary>
        /// Escalates through pipe attempts before starting a process. For example, a "radial"
        /// request first tries a 35 ms connect. If a matching process exists, it tries 180 ms, then
        /// 1200 ms. Only when no matching process exists does it resolve and start one. The result
        /// is true only for an "ok":true reply or a successful start, and any exception is logged
        /// and returns false.
        /// </summary>
        public static bool LaunchSurface(string surface, string featureId)
        {
            try
            {
                // A blank surface becomes "settings", and " Radial " becomes "radial".
                var normalizedSurface = string.IsNullOrWhiteSpace(surface) ? "settings" : surface.Trim().ToLowerInvariant();
                var normalizedFeatureId = featureId ?? string.Empty;
                var foreground = GetForegroundWindow();
                // If the cursor position cannot be read, the anchor is (0,0).
                if (!GetCursorPos(out POINT pointer))
                {
                    pointer = default(POINT);
                }

                var pptPid = Process.GetCurrentProcess().Id;
                // This is zero unless the foreground window's root belongs to this process and has
                // the frame class that ResolvePowerPointOwnerWindow checks.
                var pptWindow = ResolvePowerPointOwnerWindow(foreground, pptPid);
                var request = BuildActivationMessage(
                    normalizedSurface,
                    normalizedFeatureId,
                    pptPid,
                    pptWindow.ToInt64(),
                    pointer.X,
                    pointer.Y);
                // Short-circuit order matters. The second, longer attempt runs only when a
                // matching process exists, so a missing process costs only the 35 ms connect.
                if (TryActivateShell(request, 35)
                    || (IsVerifiedShellProcessPresent()
                        && TryActivateShell(request, 180)))
                {
                    AddInLog.Write("shell session activated. surface=" + normalizedSurface);
                    return true;
                }

                // Reaching here with a matching process means the activation attempts failed. No
                // second process is started while one is present. Tray requests skip the 1200 ms
                // retry and report deferral instead.
                if (IsVerifiedShellProcessPresent())
                {
                    if (!string.Equals(normalizedSurface, "tray", StringComparison.OrdinalIgnoreCase))
                    {
                        if (TryActivateShell(request, 1200))
                        {
                            AddInLog.Write("shell session activated after busy retry. surface=" + normalizedSurface);
                            return true;
                        }

                        AddInLog.Write("shell activation deferred: verified process is starting or busy. surface=" + normalizedSurface);
                        return false;
                    }

                    AddInLog.Write("shell launch deferred: verified process is present but UI-unresponsive.");
                    return false;
                }

                // No process with a matching path was found, so a new one is started if an
                // executable can be located.
                var executablePath = ResolveExecutablePath();
                if (string.IsNullOrEmpty(executablePath))
                {
                    AddInLog.Write("shell launch skipped: executable not found.");
                    return false;
                }

                // StartShellProcess applies the registry identity gate before anything is
                // launched.
                return StartShellProcess(
                    executablePath,
                    normalizedSurface,
                    normalizedFeatureId,
                    pptPid,
                    pptWindow.ToInt64(),
                    pointer.X,
                    pointer.Y);
            }
            catch (Exception error)
            {
                AddInLog.Write("shell launch failed: " + error.GetType().Name + " " + error.Message);
                return false;
            }
        }

        public static bool ShowRadial()
        {
            return LaunchSurface("radial", string.Empty);
        }

        /// <summary>
        /// Sends the literal "ping" rather than JSON. timeoutMs limits only the connect (at least
        /// 20 ms), and the reply wait is fixed at PingResponseTimeoutMilliseconds.
        /// </summary>
        public static bool IsShellResponsive(int timeoutMs = 120)
        {
            return TryActivateShell("ping", timeoutMs);
        }

        /// <summary>
        /// Starts the shell with its tray surface when no verified shell process is running.
        /// Ribbon/command entries activate the exact surface on demand.
        /// </summary>
        public static bool EnsureShellRunning()
        {
            // A false result means either a matching process is already present or the tray launch
            // failed. Callers cannot tell these apart from the return value.
            if (IsVerifiedShellProcessPresent())
            {
                return false;
            }

            return LaunchSurface("tray", string.Empty);
        }

        /// <summary>
        /// Re-runs no signature or hash check. It reports only whether the cached rejection still
        /// applies to the current file and registry identity. It returns false when no executable
        /// resolves or the registry identity is incomplete.
        /// </summary>
        public static bool IsRuntimeIdentityRejected()
        {
            var executablePath = ResolveExecutablePath();
            if (string.IsNullOrEmpty(executablePath)
                || !TryReadRegisteredShellIdentity(out var registeredIdentity))
            {
                return false;
            }

            return CanReuseRejectedShellIdentity(
                executablePath,
                registeredIdentity,
                Environment.TickCount);
        }

        /// <summary>
        /// Replaces an unresponsive shell with a fresh instance showing the requested surface
        /// (the tray by default). The verified process is terminated before a single replacement starts.
        /// </summary>
        public static bool RecoverUnresponsiveShell(string surface, string featureId)
        {
            // Serializing recoveries keeps two concurrent calls from each killing and starting a
            // process.
            lock (RecoverySync)
            {
                try
                {
                    // The default surface here is "tray", unlike "settings" in LaunchSurface.
                    var normalizedSurface = string.IsNullOrWhiteSpace(surface) ? "tray" : surface.Trim().ToLowerInvariant();
                    var normalizedFeatureId = featureId ?? string.Empty;
                    var foreground = GetForegroundWindow();
                    if (!GetCursorPos(out POINT pointer))
                    {
                        pointer = default(POINT);
                    }

                    var pptPid = Process.GetCurrentProcess().Id;
                    var pptWindow = ResolvePowerPointOwnerWindow(foreground, pptPid);
                    var ownerWindow = pptWindow.ToInt64();
                    var request = BuildActivationMessage(
                        normalizedSurface,
                        normalizedFeatureId,
                        pptPid,
                        ownerWindow,
                        pointer.X,
                        pointer.Y);
                    // One 180 ms attempt. A shell that answers is left running, and the call
                    // reports success without killing anything.
                    if (TryActivateShell(request, 180))
                    {
                        AddInLog.Write("shell recovery skipped: UI recovered. surface=" + normalizedSurface);
                        return true;
                    }

                    var executablePath = ResolveExecutablePath();
                    if (string.IsNullOrEmpty(executablePath))
                    {
                        AddInLog.Write("shell recovery skipped: executable not found.");
                        return false;
                    }

                    // The gate runs before any process is killed, so a rejected executable never
                    // leads to killing the running instance without a replacement. An empty reason
                    // means a cached rejection was reused and was already logged.
                    if (!IsRegisteredShellLaunchAllowed(executablePath, out string identityFailureReason))
                    {
                        if (!string.IsNullOrEmpty(identityFailureReason))
                        {
                            AddInLog.Write("shell recovery blocked by runtime identity gate: " + identityFailureReason);
                        }

                        return false;
                    }

                    // The count is only logged. The presence check that follows decides whether a
                    // replacement may start.
                    var terminated = TerminateVerifiedShellProcesses(executablePath);
                    // A process that outlived the 2-second wait, or could not be killed, blocks
                    // the start so two instances never run together.
                    if (IsVerifiedShellProcessPresent())
                    {
                        AddInLog.Write("shell recovery blocked: verified process did not exit.");
                        return false;
                    }

                    AddInLog.Write("shell recovery starting replacement. terminated=" + terminated + " surface=" + normalizedSurface);
                    // StartShellProcess runs the gate a second time. Because the earlier success
                    // cleared the rejection cache, this is a full check again.
                    return StartShellProcess(
                        executablePath,
                        normalizedSurface,
                        normalizedFeatureId,
                        pptPid,
                        ownerWindow,
                        pointer.X,
                        pointer.Y);
                }
                catch (Exception error)
                {
                    AddInLog.Write("shell recovery failed. error=" + error.GetType().Name);
                    return false;
                }
            }
        }

        public static bool ShowThemePalette()
        {
            return LaunchSurface("command", "themePaletteToggle");
        }

        private static bool StartShellProcess(string executablePath, string surface, string featureId, int pptPid, long ownerWindow, int anchorX, int anchorY)
        {
            // An empty reason means a cached rejection was reused, so it is not logged again on
            // every attempt.
            if (!IsRegisteredShellLaunchAllowed(executablePath, out string identityFailureReason))
            {
                if (!string.IsNullOrEmpty(identityFailureReason))
                {
                    AddInLog.Write("shell launch blocked by runtime identity gate: " + identityFailureReason);
                }

                return false;
            }

            // UseShellExecute is false so the arguments go straight to the executable. The working
            // directory is the executable's own folder.
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = Path.GetDirectoryName(executablePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = BuildArguments(surface, featureId, pptPid, ownerWindow, anchorX, anchorY)
            };
            // Process.Start can return null without throwing, which is reported as a failed
            // launch.
            var process = Process.Start(startInfo);
            if (process == null)
            {
                AddInLog.Write("shell process start returned null. surface=" + surface);
                return false;
            }

            // Disposing releases only this process object. The started process keeps running, and
            // its exit is not awaited.
            process.Dispose();
            AddInLog.Write("shell launched on demand: " + executablePath + " surface=" + surface);
            return true;
        }

        /// <summary>
        /// Has three outcomes. An incomplete registry identity fails with a reason. A reusable
        /// cached rejection fails with an empty reason. Otherwise the full check runs: success
        /// clears the cache, and failure records the current file and identity so repeat attempts
        /// can skip the check.
        /// </summary>
        private static bool IsRegisteredShellLaunchAllowed(string executablePath, out string failureReason)
        {
            if (!TryReadRegisteredShellIdentity(out var registeredIdentity))
            {
                failureReason = "registered identity is incomplete";
                return false;
            }

            if (CanReuseRejectedShellIdentity(
                executablePath,
                registeredIdentity,
                Environment.TickCount))
            {
                failureReason = string.Empty;
                return false;
            }

            var allowed = TrustedExecutableLaunchGate.IsRegisteredExecutableAllowed(
                executablePath,
                registeredIdentity.ExecutablePath,
                registeredIdentity.Sha256,
                registeredIdentity.SignerThumbprint,
                ExecutableName,
                out failureReason);
            if (allowed)
            {
                ClearRejectedShellIdentity();
                return true;
            }

            RememberRejectedShellIdentity(
                executablePath,
                registeredIdentity,
                Environment.TickCount);
            return false;
        }

        /// <summary>
        /// Builds one match flag that requires all of the following: the same path
        /// (case-insensitive), the file still existing with the same length and last write time,
        /// and the same registered hash and signer. The flag goes to ShellWatchdogPolicy together
        /// with the rejection tick and the current tick. Replacing the file, say length 1000
        /// becoming 1024, breaks the match and forces a full check. Any exception yields false,
        /// which also forces one.
        /// </summary>
        private static bool CanReuseRejectedShellIdentity(
            string executablePath,
            ShellRuntimeIdentity registeredIdentity,
            int currentTick)
        {
            lock (RejectedIdentitySync)
            {
                try
                {
                    var file = new FileInfo(executablePath);
                    return ShellWatchdogPolicy.CanReuseRejectedRuntimeIdentity(
                        string.Equals(
                            rejectedExecutablePath,
                            executablePath,
                            StringComparison.OrdinalIgnoreCase)
                        && file.Exists
                        && file.Length == rejectedExecutableLength
                        && file.LastWriteTimeUtc == rejectedExecutableLastWriteUtc
                        && string.Equals(
                            rejectedRegisteredSha256,
                            registeredIdentity.Sha256,
                            StringComparison.OrdinalIgnoreCase)
                        && string.Equals(
                            rejectedRegisteredSigner,
                            registeredIdentity.SignerThumbprint,
                            StringComparison.OrdinalIgnoreCase),
                        rejectedIdentityTick,
                        currentTick);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A missing or unreadable file is stored as length -1. Because
        /// CanReuseRejectedShellIdentity also requires the file to exist, such a snapshot can never
        /// match later.
        /// </summary>
        private static void RememberRejectedShellIdentity(
            string executablePath,
            ShellRuntimeIdentity registeredIdentity,
            int rejectedTick)
        {
            lock (RejectedIdentitySync)
            {
                try
                {
                    var file = new FileInfo(executablePath);
                    rejectedExecutablePath = executablePath;
                    rejectedExecutableLength = file.Exists ? file.Length : -1L;
                    rejectedExecutableLastWriteUtc = file.Exists
                        ? file.LastWriteTimeUtc
                        : DateTime.MinValue;
                }
                catch
                {
                    rejectedExecutablePath = executablePath;
                    rejectedExecutableLength = -1L;
                    rejectedExecutableLastWriteUtc = DateTime.MinValue;
                }

                // The registered hash and signer are stored as read. The registered path value is
                // neither stored nor compared.
                rejectedRegisteredSha256 = registeredIdentity.Sha256;
                rejectedRegisteredSigner = registeredIdentity.SignerThumbprint;
                rejectedIdentityTick = rejectedTick;
            }
        }

        /// <summary>
        /// Called after a successful gate check, so the next start always runs the full identity
        /// check.
        /// </summary>
        private static void ClearRejectedShellIdentity()
        {
            lock (RejectedIdentitySync)
            {
                rejectedExecutablePath = string.Empty;
                rejectedExecutableLength = -1L;
                rejectedExecutableLastWriteUtc = DateTime.MinValue;
                rejectedRegisteredSha256 = string.Empty;
                rejectedRegisteredSigner = string.Empty;
                rejectedIdentityTick = 0;
            }
        }

        /// <summary>
        /// Forwards to the shared identity comparison with this helper's required file name added.
        /// It is not called anywhere in this file.
        /// </summary>
        internal static bool MatchesRegisteredShellIdentity(
            string executablePath,
            string registeredPath,
            string registeredSha256,
            string registeredSigner,
            string actualSha256,
            string actualSigner,
            string requiredSigner,
            out string failureReason)
        {
            return TrustedExecutableLaunchGate.MatchesRegisteredExecutableIdentity(
                executablePath,
                registeredPath,
                registeredSha256,
                registeredSigner,
                actualSha256,
                actualSigner,
                requiredSigner,
                ExecutableName,
                out failureReason);
        }

        /// <summary>
        /// Builds a fixed argument order. For surface "radial", pid 4242, window 0 and anchor
        /// (10,20) the result is --surface "radial" --host "powerpoint" --host-pid "4242" --ppt-pid
        /// "4242" --owner-hwnd "0" --anchor-x "10" --anchor-y "20". The process id appears under
        /// two names, and --feature is added only for a non-blank feature.
        /// </summary>
        private static string BuildArguments(string surface, string featureId, int pptPid, long ownerWindow, int anchorX, int anchorY)
        {
            var builder = new StringBuilder();
            AppendArgument(builder, "--surface", surface);
            if (!string.IsNullOrWhiteSpace(featureId))
            {
                AppendArgument(builder, "--feature", featureId);
            }

            AppendArgument(builder, "--host", "powerpoint");
            AppendArgument(builder, "--host-pid", pptPid.ToString());
            AppendArgument(builder, "--ppt-pid", pptPid.ToString());
            AppendArgument(builder, "--owner-hwnd", ownerWindow.ToString());
            AppendArgument(builder, "--anchor-x", anchorX.ToString());
            AppendArgument(builder, "--anchor-y", anchorY.ToString());
            return builder.ToString();
        }

        private static void AppendArgument(StringBuilder builder, string name, string value)
        {
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            // Every value is quoted, embedded double quotes become \", and a null value becomes
            // "".
            builder.Append(name).Append(' ').Append('"').Append((value ?? string.Empty).Replace("\"", "\\\"")).Append('"');
        }

        /// <summary>
        /// Hand-built JSON with no line breaks, so WriteLine in TryActivateShell sends it as
        /// exactly one line. String fields go through JsonEscape and numbers are written raw. Each
        /// call gets a fresh 32-hex-digit correlationId.
        /// </summary>
        private static string BuildActivationMessage(string surface, string featureId, int pptPid, long ownerWindow, int anchorX, int anchorY)
        {
            return "{"
                + "\"protocolVersion\":2,"
                + "\"type\":\"activate\","
                + "\"correlationId\":\"" + Guid.NewGuid().ToString("N") + "\","
                + "\"payload\":{"
                + "\"surface\":\"" + JsonEscape(surface) + "\","
                + "\"featureId\":\"" + JsonEscape(featureId) + "\","
                + "\"hostKind\":\"powerpoint\","
                + "\"hostProcessId\":" + pptPid + ","
                + "\"powerPointProcessId\":" + pptPid + ","
                + "\"ownerWindow\":" + ownerWindow + ","
                + "\"anchorX\":" + anchorX + ","
                + "\"anchorY\":" + anchorY
                + "}}";
        }

        private static string JsonEscape(string value)
        {
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again. For example, a"b\ becomes a\"b\\.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the top-level host frame only when it belongs to expectedProcessId and has class
        /// "PPTFrameClass". Otherwise it returns zero. For example, a foreground dialog from
        /// another process yields zero, and the helper then receives owner window 0.
        /// </summary>
        private static IntPtr ResolvePowerPointOwnerWindow(IntPtr candidate, int expectedProcessId)
        {
            if (candidate == IntPtr.Zero || expectedProcessId <= 0)
            {
                return IntPtr.Zero;
            }

            // GetAncestor can return zero. In that case the candidate itself is checked as the
            // top-level window.
            var topLevelWindow = GetAncestor(candidate, GetAncestorRoot);
            if (topLevelWindow == IntPtr.Zero)
            {
                topLevelWindow = candidate;
            }

            if (GetWindowThreadProcessId(topLevelWindow, out uint actualProcessId) == 0
                || (int)actualProcessId != expectedProcessId)
            {
                return IntPtr.Zero;
            }

            // A 64-character buffer is enough for the exact class-name comparison, since a
            // truncated longer name could not equal it.
            var className = new StringBuilder(64);
            if (GetClassName(topLevelWindow, className, className.Capacity) <= 0
                || !string.Equals(className.ToString(), "PPTFrameClass", StringComparison.OrdinalIgnoreCase))
            {
                return IntPtr.Zero;
            }

            return topLevelWindow;
        }

        /// <summary>
        /// Connects with a timeout of at least 20 ms, writes one request line and waits for one
        /// reply line. It succeeds only if the reply contains "ok":true, as a case-insensitive
        /// substring rather than parsed JSON, so "ok": true with a space would not count. A connect
        /// timeout, a wait timeout or any I/O error returns false.
        /// </summary>
        private static bool TryActivateShell(string request, int timeoutMs)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", "AlvoMex.Shell", PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    client.Connect(Math.Max(20, timeoutMs));
                    // Both reader and writer leave the pipe open, so only the outer using disposes
                    // it. The writer's encoding emits no byte-order mark ahead of the request
                    // line.
                    using (var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true))
                    using (var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true))
                    {
                        writer.AutoFlush = true;
                        writer.WriteLine(request);
                        var readTask = reader.ReadLineAsync();
                        var requestTimeout = request.Equals("ping", StringComparison.OrdinalIgnoreCase)
                            ? PingResponseTimeoutMilliseconds
                            : ActivationResponseTimeoutMilliseconds;
                        // On timeout the pending read is abandoned when the pipe is disposed.
                        // ObserveFault makes sure a later fault from that read is observed rather
                        // than left unobserved.
                        if (!readTask.Wait(requestTimeout))
                        {
                            ObserveFault(readTask);
                            return false;
                        }
                        var response = readTask.Result ?? string.Empty;
                        return response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The continuation runs only when the task faults, since both completion and cancellation
        /// are excluded. Reading Exception marks the fault as observed.
        /// </summary>
        private static void ObserveFault(Task<string> task)
        {
            task.ContinueWith(completed => { _ = completed.Exception; },
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Matches by process name first, then by main-module path against the resolved executable.
        /// Processes whose path cannot be read count as non-matching. Returns false when no
        /// executable resolves or enumeration throws.
        /// </summary>
        private static bool IsVerifiedShellProcessPresent()
        {
            var expectedPath = ResolveExecutablePath();
            if (string.IsNullOrEmpty(expectedPath))
            {
                return false;
            }

            try
            {
                foreach (var process in Process.GetProcessesByName(ProcessName))
                {
                    using (process)
                    {
                        if (ExecutablePathsMatch(expectedPath, TryGetProcessExecutablePath(process)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Kills only processes whose main-module path matches and counts those that exit within 2
        /// seconds. Errors for one process are logged and the loop continues with the next. A
        /// failure to enumerate returns 0.
        /// </summary>
        private static int TerminateVerifiedShellProcesses(string expectedExecutablePath)
        {
            var terminated = 0;
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(ProcessName);
            }
            catch
            {
                return 0;
            }

            foreach (var process in processes)
            {
                using (process)
                {
                    try
                    {
                        var actualPath = TryGetProcessExecutablePath(process);
                        if (!ExecutablePathsMatch(expectedExecutablePath, actualPath))
                        {
                            continue;
                        }

                        var processId = process.Id;
                        AddInLog.Write("shell recovery terminating verified process. pid=" + processId);
                        process.Kill();
                        if (process.WaitForExit(2000))
                        {
                            terminated += 1;
                        }
                        else
                        {
                            AddInLog.Write("shell recovery terminate timeout. pid=" + processId);
                        }
                    }
                    catch (Exception error)
                    {
                        AddInLog.Write("shell recovery terminate failed. error=" + error.GetType().Name);
                    }
                }
            }

            return terminated;
        }

        private static string TryGetProcessExecutablePath(Process process)
        {
            try
            {
                // MainModule can throw, for example on access denial or a 32/64-bit mismatch. The
                // caught exception turns into null, which never matches a path.
                return process == null || process.MainModule == null
                    ? null
                    : process.MainModule.FileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Both paths are expanded to full form and compared case-insensitively. For example,
        /// C:\A\..\B\f.exe matches c:\b\F.EXE. A blank or invalid path on either side gives false.
        /// </summary>
        internal static bool ExecutablePathsMatch(string expectedPath, string actualPath)
        {
            var normalizedExpected = NormalizePath(expectedPath);
            var normalizedActual = NormalizePath(actualPath);
            return !string.IsNullOrEmpty(normalizedExpected)
                && !string.IsNullOrEmpty(normalizedActual)
                && string.Equals(normalizedExpected, normalizedActual, StringComparison.OrdinalIgnoreCase);
        }

        private static string ResolveExecutablePath()
        {
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The environment and registry are read on every call, so changes apply on the next
            // resolution without a restart.
            var environmentPath = Environment.GetEnvironmentVariable("DEMO_BRALEFEN_SHELL_EXE");
            var registeredPath = ReadRegisteredExecutablePath();
            return ResolveRuntimeExecutablePath(assemblyDir, environmentPath, registeredPath, File.Exists);
        }

        /// <summary>
        /// Precedence is the environment override, then the registered path, then layout
        /// candidates. Each explicit path must be rooted, end in ExecutableName and exist. The
        /// existence check is passed in, so resolution depends on the file system only through
        /// fileExists.
        /// </summary>
        internal static string ResolveRuntimeExecutablePath(
            string startDirectory,
            string environmentOverride,
            string registeredPath,
            Func<string, bool> fileExists)
        {
            if (fileExists == null)
            {
                throw new ArgumentNullException(nameof(fileExists));
            }

            var explicitOverride = NormalizeExplicitOverride(environmentOverride);
            if (!string.IsNullOrEmpty(explicitOverride) && fileExists(explicitOverride))
            {
                return explicitOverride;
            }

            return ResolveExecutablePath(startDirectory, registeredPath, fileExists);
        }

        private static string ReadRegisteredExecutablePath()
        {
            // Uses the default registry view only, unlike the identity read, which tries three
            // views.
            return ReadRegistryString(RuntimeRegistryPath, ShellExecutablePathValueName)
                ?? ReadRegistryString(AddInRegistryPath, ShellExecutablePathValueName);
        }

        /// <summary>
        /// Returns null when the key or value is missing, when the value is not a string, or when
        /// opening the key throws.
        /// </summary>
        private static string ReadRegistryString(string subKeyPath, string valueName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(subKeyPath, false))
                {
                    return key == null ? null : key.GetValue(valueName) as string;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the default, 64-bit and 32-bit views in that order, and the first complete
        /// identity wins. The out value is default (all null) when none is complete.
        /// </summary>
        private static bool TryReadRegisteredShellIdentity(out ShellRuntimeIdentity identity)
        {
            foreach (var view in new[]
            {
                RegistryView.Default,
                RegistryView.Registry64,
                RegistryView.Registry32
            })
            {
                if (TryReadRegisteredShellIdentity(view, out identity))
                {
                    return true;
                }
            }

            identity = default(ShellRuntimeIdentity);
            return false;
        }

        /// <summary>
        /// The identity is filled even when incomplete, but false is returned so the caller moves
        /// on to the next view.
        /// </summary>
        private static bool TryReadRegisteredShellIdentity(RegistryView view, out ShellRuntimeIdentity identity)
        {
            identity = default(ShellRuntimeIdentity);
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                using (var key = baseKey.OpenSubKey(RuntimeRegistryPath, false))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    identity = new ShellRuntimeIdentity(
                        key.GetValue(ShellExecutablePathValueName) as string,
                        key.GetValue(ShellExecutableSha256ValueName) as string,
                        key.GetValue(ShellSignerThumbprintValueName) as string);
                    return identity.IsComplete;
                }
            }
            catch
            {
                identity = default(ShellRuntimeIdentity);
                return false;
            }
        }

        /// <summary>
        /// The configured path gets the same checks as the environment override: it must be rooted,
        /// carry the right file name and exist. If that fails, the first existing candidate is
        /// returned, or null when none exists.
        /// </summary>
        internal static string ResolveExecutablePath(
            string startDirectory,
            string configuredPath,
            Func<string, bool> fileExists)
        {
            if (fileExists == null)
            {
                throw new ArgumentNullException(nameof(fileExists));
            }

            var explicitPath = NormalizeExplicitOverride(configuredPath);
            if (!string.IsNullOrEmpty(explicitPath) && fileExists(explicitPath))
            {
                return explicitPath;
            }

            foreach (var candidate in CandidatePaths(startDirectory))
            {
                if (fileExists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// This is a lazy iterator, so ResolveExecutablePath stops at the first existing file and
        /// later candidates are never built. The install-root candidate comes first. Release builds
        /// are yielded before Debug builds, and x64 before plain. Two repository-level folders come
        /// last. For example, a start folder C:\X\PptAddIn gives C:\X\App\SyvaRix.exe first.
        /// </summary>
        internal static IEnumerable<string> CandidatePaths(string startDirectory)
        {
            // An unusable start directory yields nothing, so only explicit paths can resolve.
            var start = NormalizePath(startDirectory);
            if (string.IsNullOrEmpty(start))
            {
                yield break;
            }

            var startInfo = new DirectoryInfo(start);
            var installRoot = FindInstallRoot(startInfo);
            if (!string.IsNullOrEmpty(installRoot))
            {
                yield return ContainedPath(installRoot, "App", ExecutableName);
            }

            var repositoryRoot = FindRepositoryRoot(startInfo);
            if (string.IsNullOrEmpty(repositoryRoot))
            {
                yield break;
            }

            yield return ContainedPath(
                repositoryRoot,
                SourceDirectoryName,
                ShellProjectDirectoryName,
                "bin",
                "x64",
                "Release",
                ShellTargetFramework,
                ExecutableName);
            yield return ContainedPath(
                repositoryRoot,
                SourceDirectoryName,
                ShellProjectDirectoryName,
                "bin",
                "Release",
                ShellTargetFramework,
                ExecutableName);
            yield return ContainedPath(
                repositoryRoot,
                SourceDirectoryName,
                ShellProjectDirectoryName,
                "bin",
                "x64",
                "Debug",
                ShellTargetFramework,
                ExecutableName);
            yield return ContainedPath(
                repositoryRoot,
                SourceDirectoryName,
                ShellProjectDirectoryName,
                "bin",
                "Debug",
                ShellTargetFramework,
                ExecutableName);
            yield return ContainedPath(repositoryRoot, "SyvaRix", ExecutableName);
            yield return ContainedPath(repositoryRoot, "dist", "SyvaRix", ExecutableName);
        }

        /// <summary>
        /// Returns the parent of the nearest folder named PptAddIn (case-insensitive) within the
        /// depth limit. If that folder has no parent, it returns null without searching further.
        /// </summary>
        private static string FindInstallRoot(DirectoryInfo start)
        {
            var current = start;
            for (var depth = 0; depth <= MaxLayoutAncestorDepth && current != null; depth += 1)
            {
                if (string.Equals(current.Name, AddInDirectoryName, StringComparison.OrdinalIgnoreCase))
                {
                    return current.Parent == null ? null : current.Parent.FullName;
                }

                current = current.Parent;
            }

            return null;
        }

        /// <summary>
        /// For example, C:\r\src\AlvoMex.PptAddIn\bin\Debug gives C:\r. It gives null when src has
        /// no parent or no match occurs within the depth limit.
        /// </summary>
        private static string FindRepositoryRoot(DirectoryInfo start)
        {
            var current = start;
            for (var depth = 0; depth <= MaxLayoutAncestorDepth && current != null; depth += 1)
            {
                var parent = current.Parent;
                // The loop matches .../src/AlvoMex.PptAddIn and returns the directory above src.
                if (string.Equals(current.Name, AddInProjectDirectoryName, StringComparison.OrdinalIgnoreCase)
                    && parent != null
                    && string.Equals(parent.Name, SourceDirectoryName, StringComparison.OrdinalIgnoreCase)
                    && parent.Parent != null)
                {
                    return parent.Parent.FullName;
                }

                current = parent;
            }

            return null;
        }

        /// <summary>
        /// Relative paths are rejected rather than resolved against the current directory. For
        /// example, tools\SyvaRix.exe gives null, while C:\t\..\t\SyvaRix.exe becomes
        /// C:\t\SyvaRix.exe. Any other file name is rejected.
        /// </summary>
        private static string NormalizeExplicitOverride(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                return null;
            }

            var normalized = NormalizePath(path);
            if (string.IsNullOrEmpty(normalized)
                || !string.Equals(Path.GetFileName(normalized), ExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return normalized;
        }

        /// <summary>
        /// Invalid or over-long paths give null instead of throwing. Exception types outside the
        /// filter still propagate.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch (Exception error) when (
                error is ArgumentException
                || error is NotSupportedException
                || error is PathTooLongException)
            {
                return null;
            }
        }

        /// <summary>
        /// Joins the segments under the root, normalizes the result, and throws if it ends up
        /// outside the root. A separator is appended to the prefix so that C:\root2\f.exe is not
        /// accepted as lying under C:\root. The exception surfaces from the CandidatePaths
        /// enumeration.
        /// </summary>
        private static string ContainedPath(string root, params string[] segments)
        {
            var normalizedRoot = Path.GetFullPath(root);
            var allSegments = new string[segments.Length + 1];
            allSegments[0] = normalizedRoot;
            Array.Copy(segments, 0, allSegments, 1, segments.Length);
            var combined = Path.GetFullPath(Path.Combine(allSegments));
            var prefix = normalizedRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Shell executable candidate escaped its recognized layout root.");
            }

            return combined;
        }

        /// <summary>
        /// Holds the three registry strings. IsComplete requires all three to be non-blank, so a
        /// default instance, with all nulls, is incomplete.
        /// </summary>
        private struct ShellRuntimeIdentity
        {
            internal readonly string ExecutablePath;
            internal readonly string Sha256;
            internal readonly string SignerThumbprint;

            internal ShellRuntimeIdentity(
                string executablePath,
                string sha256,
                string signerThumbprint)
            {
                ExecutablePath = executablePath;
                Sha256 = sha256;
                SignerThumbprint = signerThumbprint;
            }

            internal bool IsComplete
            {
                get
                {
                    return !string.IsNullOrWhiteSpace(ExecutablePath)
                        && !string.IsNullOrWhiteSpace(Sha256)
                        && !string.IsNullOrWhiteSpace(SignerThumbprint);
                }
            }
        }

    }
}
