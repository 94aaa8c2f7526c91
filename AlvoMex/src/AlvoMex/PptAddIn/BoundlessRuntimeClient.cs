/*
 * Connects a PowerPoint add-in to a separately running local runtime process over HTTP,
 * discovering it through JSON session descriptor files in the temp directory and launching it when
 * none is usable. EnsureConnectedAsync is the gate every public call passes through: it reuses the
 * cached session while its process is alive, otherwise scans descriptors newest first, probes each
 * candidate's status endpoint with the token from its preview URL, and adopts the first that
 * answers. Launch attempts are throttled and blocked for an executable that failed the identity
 * gate until that file changes. The remaining types are JSON shapes exchanged with the runtime.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using AlvoMex.PptAddIn.Core;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// Holds one connection at a time: client and session are set together on a successful probe
    /// and cleared together by Disconnect.
    /// </summary>
    internal sealed class BoundlessRuntimeClient : IDisposable
    {
        /// <summary>
        /// One serializer instance serves every request and response; properties are matched by
        /// name, so fields absent from the runtime's JSON keep their defaults.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Null whenever no session is adopted; when set, its base address and token header belong
        /// to the descriptor in session.
        /// </summary>
        private HttpClient client;
        private BoundlessSessionDescriptor session;
        /// <summary>
        /// Starts at MinValue so the very first launch request is never throttled.
        /// </summary>
        private DateTime lastLaunchAttemptUtc = DateTime.MinValue;
        /// <summary>
        /// Last message written by LogOnce, used to suppress consecutive repeats.
        /// </summary>
        private string lastDiagnostic;
        /// <summary>
        /// Path, size and write time of the last executable the identity gate refused; together
        /// they let a refused file be skipped until it is replaced or modified.
        /// </summary>
        private string rejectedExecutable;
        private long rejectedExecutableLength;
        private DateTime rejectedExecutableLastWriteUtc = DateTime.MinValue;

        /// <summary>
        /// Returns true only with a live, probed session; a false result means a launch may have
        /// been requested, so callers typically retry later rather than wait here.
        /// </summary>
        public async Task<bool> EnsureConnectedAsync()
        {
            // Fast path checks only that the recorded process still exists, not that its HTTP
            // endpoint answers; endpoint failures surface in the callers instead.
            if (session != null && client != null && IsProcessAlive(session.ProcessId))
            {
                return true;
            }
            // Clears any stale client before rediscovery so a dead session is never reused.
            Disconnect();
            string directory = Path.Combine(Path.GetTempPath(), "DemoBoundlessOS.PptRuntime");
            string[] sessionPaths = GetSessionDescriptorPaths(directory);
            if (sessionPaths.Length == 0)
            {
                LogOnce("boundless runtime session descriptor missing; launch requested.");
                TryLaunchRuntime();
                return false;
            }
            // Descriptors arrive newest first, so the most recently written live runtime wins when
            // several exist.
            foreach (string sessionPath in sessionPaths)
            {
                BoundlessSessionDescriptor candidate;
                try
                {
                    string descriptorText = await ReadAllTextAsync(sessionPath).ConfigureAwait(false);
                    candidate = json.Deserialize<BoundlessSessionDescriptor>(descriptorText);
                    // Invalid or dead candidates are skipped silently; only read or parse
                    // exceptions are logged.
                    if (candidate == null || candidate.ProcessId <= 0 || candidate.Port <= 0 ||
                        string.IsNullOrWhiteSpace(candidate.PreviewUrl) || !IsProcessAlive(candidate.ProcessId))
                    {
                        continue;
                    }
                }
                catch (Exception error)
                {
                    LogOnce("boundless runtime descriptor unreadable. path=" + sessionPath +
                        " error=" + error.GetType().Name);
                    continue;
                }

                HttpClient nextClient = null;
                try
                {
                    Uri previewUri = new Uri(candidate.PreviewUrl);
                    // The access token travels in the preview URL's query string and is resent as
                    // a header on every request; a descriptor without one is unusable.
                    string token = HttpUtility.ParseQueryString(previewUri.Query)["token"];
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        continue;
                    }
                    // The long timeout covers the streamed plan request; the connection always
                    // targets loopback, using only the descriptor's port.
                    nextClient = new HttpClient
                    {
                        BaseAddress = new Uri("http://127.0.0.1:" + candidate.Port.ToString() + "/"),
                        Timeout = TimeSpan.FromMinutes(12)
                    };
                    nextClient.DefaultRequestHeaders.Add("X-Boundless-Token", token);
                    // The probe has its own three second cancellation so a hung candidate does not
                    // consume the twelve minute client timeout.
                    using (CancellationTokenSource probeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    using (HttpResponseMessage response = await nextClient.GetAsync("api/status", probeTimeout.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            continue;
                        }
                    }
                    session = candidate;
                    client = nextClient;
                    // Ownership moves to the field here; nulling the local keeps the finally block
                    // from disposing the adopted client. Every continue or exception before this
                    // point runs the finally block, which disposes the rejected client.
                    nextClient = null;
                    LogOnce("boundless runtime connected. pid=" + candidate.ProcessId.ToString() +
                        " port=" + candidate.Port.ToString() + " descriptor=" + sessionPath);
                    return true;
                }
                catch (Exception error)
                {
                    LogOnce("boundless runtime candidate rejected. pid=" + candidate.ProcessId.ToString() +
                        " port=" + candidate.Port.ToString() + " error=" + error.GetType().Name);
                }
                finally
                {
                    if (nextClient != null)
                    {
                        nextClient.Dispose();
                    }
                }
            }
            // Reached when descriptors exist but none is alive, parseable, tokenized and
            // answering.
            LogOnce("no healthy boundless runtime descriptor found; launch requested.");
            TryLaunchRuntime();
            return false;
        }

        /// <summary>
        /// Returns session*.json files ordered by last write time, newest first; a missing
        /// directory or any enumeration error yields an empty array, which the caller treats as
        /// needing a launch.
        /// </summary>
        private static string[] GetSessionDescriptorPaths(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    return new string[0];
                }
                return Directory.GetFiles(directory, "session*.json", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                    .ToArray();
            }
            catch (Exception error)
            {
                AddInLog.Write("boundless runtime descriptor enumeration failed. error=" + error.GetType().Name);
                return new string[0];
            }
        }

        /// <summary>
        /// Treats non-positive ids, exited processes and any lookup failure (such as an id no
        /// longer in use) as dead.
        /// </summary>
        private static bool IsProcessAlive(int processId)
        {
            if (processId <= 0)
            {
                return false;
            }
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Suppresses only back-to-back duplicates: the sequence A, A, B, A writes A, B, A. This
        /// keeps repeated polling from flooding the log with the same failure.
        /// </summary>
        private void LogOnce(string message)
        {
            if (string.Equals(lastDiagnostic, message, StringComparison.Ordinal))
            {
                return;
            }
            lastDiagnostic = message;
            AddInLog.Write(message);
        }

        /// <summary>
        /// Any failure here drops the session, so the next call rediscovers descriptors instead of
        /// retrying a broken client.
        /// </summary>
        public async Task<BoundlessRuntimeStatus> GetStatusAsync()
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return null;
            try
            {
                string text = await client.GetStringAsync("api/status").ConfigureAwait(false);
                return json.Deserialize<BoundlessRuntimeStatus>(text);
            }
            catch
            {
                Disconnect();
                return null;
            }
        }

        /// <summary>
        /// Unlike GetStatusAsync, an HTTP or parse failure propagates to the caller and the session
        /// is kept.
        /// </summary>
        public async Task<BoundlessRuntimeStatus> SyncAsync()
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return null;
            using (StringContent body = JsonContent("{}"))
            using (HttpResponseMessage response = await client.PostAsync("api/sync", body).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return json.Deserialize<BoundlessRuntimeStatus>(text);
            }
        }

        /// <summary>
        /// Streams newline-delimited JSON progress events from the plan request, then polls status
        /// until the runtime reports idle. Throws if not connected, if the connection drops while
        /// polling, or on timeout.
        /// </summary>
        public async Task<BoundlessRuntimeStatus> RunInstructionAsync(string instruction, string[] attachments,
            Action<BoundlessStreamEvent> onProgress, CancellationToken cancellationToken)
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false))
            {
                throw new InvalidOperationException("演示无界 Runtime 尚未启动。");
            }
            string payload = json.Serialize(new { instruction = instruction, attachments = attachments ?? new string[0] });
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/plan"))
            {
                request.Content = JsonContent(payload);
                // ResponseHeadersRead lets events be handled as each line arrives rather than
                // after the whole body is buffered.
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            // Cancellation is checked once per line, so a quiet stream is only
                            // interrupted through the token passed to SendAsync and the read.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (line.Length == 0) continue;
                            BoundlessStreamEvent progress = json.Deserialize<BoundlessStreamEvent>(line);
                            if (progress != null && onProgress != null) onProgress(progress);
                        }
                    }
                }
            }

            // With 500 ms between polls, 1440 attempts allow about twelve minutes of waiting,
            // matching the client timeout.
            for (int attempt = 0; attempt < 1440; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // GetStatusAsync disconnects on failure and returns null, which ends the wait with
                // an exception.
                BoundlessRuntimeStatus status = await GetStatusAsync().ConfigureAwait(false);
                if (status == null) throw new InvalidOperationException("Runtime 连接已中断。");
                if (onProgress != null)
                {
                    // Each poll is reported as a synthetic status event so the caller sees
                    // progress after the stream has closed; the message falls back to State when
                    // no activity phase is set.
                    onProgress(new BoundlessStreamEvent
                    {
                        Type = "status",
                        Message = string.IsNullOrWhiteSpace(status.ActivityPhase) ? status.State : status.ActivityPhase,
                        Phase = status.ActivityPhase,
                        Seconds = status.ActivitySeconds,
                        ReferenceName = status.ReferenceName,
                        ReferenceStage = status.ReferenceStage,
                        ReferencePageIndex = status.ReferencePageIndex,
                        ReferencePageCount = status.ReferencePageCount,
                        ReferencePreviewPath = status.ReferencePreviewPath,
                        Conversation = status.Conversation
                    });
                }
                // Requires at least three polls: an idle status on attempts 0 and 1 still waits,
                // so the earliest return is after two 500 ms delays. This avoids treating the
                // state just before work starts as finished.
                if (!status.Busy && attempt >= 2) return status;
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }
            throw new TimeoutException("后台写入等待超时。");
        }

        /// <summary>
        /// Silently does nothing when no runtime can be connected; an HTTP error status throws.
        /// </summary>
        public async Task CancelAsync()
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return;
            using (StringContent body = JsonContent("{}"))
            using (HttpResponseMessage response = await client.PostAsync("api/cancel", body).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Returns false both when not connected and when the runtime rejects the request.
        /// </summary>
        public async Task<bool> StartNewConversationAsync()
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return false;
            using (StringContent body = JsonContent("{}"))
            using (HttpResponseMessage response = await client.PostAsync("api/conversation/new", body).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Works only with the already adopted client and never triggers discovery or launch. The
        /// field is copied so both posts use the same instance.
        /// </summary>
        public async Task RevokeExperimentalAccessAsync(CancellationToken cancellationToken)
        {
            HttpClient activeClient = client;
            if (activeClient == null) return;
            // Cancel and UI disable are sent concurrently; neither can fail this task because
            // PostBestEffortAsync swallows every exception.
            Task cancel = PostBestEffortAsync(activeClient, "api/cancel", "{}", cancellationToken);
            Task revokeAccess = PostBestEffortAsync(activeClient, "api/testing/ui", "{\"enabled\":false}", cancellationToken);
            await Task.WhenAll(cancel, revokeAccess).ConfigureAwait(false);
        }

        /// <summary>
        /// The bare catch also absorbs cancellation and HTTP error statuses, so the returned task
        /// always completes successfully.
        /// </summary>
        private static async Task PostBestEffortAsync(HttpClient activeClient, string path, string jsonText,
            CancellationToken cancellationToken)
        {
            try
            {
                using (StringContent body = JsonContent(jsonText))
                using (HttpResponseMessage response = await activeClient.PostAsync(path, body, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Failures return null but, unlike GetStatusAsync, leave the session in place.
        /// </summary>
        public async Task<BoundlessRuntimeUiState> GetRuntimeUiStateAsync()
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false)) return null;
            try
            {
                string text = await client.GetStringAsync("api/testing/ui").ConfigureAwait(false);
                return json.Deserialize<BoundlessRuntimeUiState>(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts to the same endpoint that RevokeExperimentalAccessAsync uses with enabled set to
        /// false, and returns the state the runtime reports after the change.
        /// </summary>
        public async Task<BoundlessRuntimeUiState> SetDiagnosticWindowAsync(bool enabled)
        {
            if (!await EnsureConnectedAsync().ConfigureAwait(false))
            {
                throw new InvalidOperationException("演示无界 Runtime 尚未启动。");
            }
            string payload = json.Serialize(new { enabled = enabled });
            using (StringContent body = JsonContent(payload))
            using (HttpResponseMessage response = await client.PostAsync("api/testing/ui", body).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return json.Deserialize<BoundlessRuntimeUiState>(text);
            }
        }

        private static StringContent JsonContent(string jsonText)
        {
            return new StringContent(jsonText, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Opens with read, write and delete sharing so a descriptor the runtime is rewriting or
        /// removing can still be read; a half-written file fails to deserialize and is skipped by
        /// the caller.
        /// </summary>
        private static async Task<string> ReadAllTextAsync(string path)
        {
            const int bufferSize = 4096;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                CoOperativeFileShare, bufferSize, true))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                // The reader honors a byte order mark and otherwise decodes as UTF-8.
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        private const FileShare CoOperativeFileShare =
            FileShare.ReadWrite | FileShare.Delete;

        /// <summary>
        /// Only disposes the HTTP client; the runtime process keeps running.
        /// </summary>
        private void Disconnect()
        {
            if (client != null) client.Dispose();
            client = null;
            session = null;
        }

        /// <summary>
        /// Best effort and fire-and-forget: nothing waits for the process to write its descriptor,
        /// so success shows up only on a later EnsureConnectedAsync.
        /// </summary>
        private void TryLaunchRuntime()
        {
            // Throttle to one attempt per eight seconds. The timestamp is stamped before the
            // executable search, so a missing or refused executable also uses up the window.
            if (DateTime.UtcNow - lastLaunchAttemptUtc < TimeSpan.FromSeconds(8)) return;
            lastLaunchAttemptUtc = DateTime.UtcNow;
            string executable = FindRuntimeExecutable();
            if (executable == null) return;
            // A refused file with the same path, size and write time is not rechecked, and nothing
            // is logged again.
            if (IsUnchangedRejectedExecutable(executable))
            {
                return;
            }
            string gateReason;
            // Launch proceeds only when this gate accepts the file; a refusal is remembered so
            // later attempts skip it cheaply.
            if (!TrustedExecutableLaunchGate.IsPinnedCertumExecutable(executable, out gateReason))
            {
                RememberRejectedExecutable(executable);
                LogOnce("boundless runtime launch blocked by identity gate. executable=" + executable +
                    " reason=" + gateReason);
                return;
            }
            // Passing the gate clears any earlier refusal so a later failure is recorded fresh.
            ClearRejectedExecutable();
            try
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "--standalone-ui",
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                // The using only releases this add-in's handle to the started process; the runtime
                // keeps running independently.
                using (Process.Start(info))
                {
                }
                AddInLog.Write("boundless runtime launch started. executable=" + executable);
            }
            catch (Exception error)
            {
                AddInLog.Write("boundless runtime launch failed. error=" + error);
            }
        }

        /// <summary>
        /// Compares paths case-insensitively; any file system error counts as changed, so the gate
        /// runs again.
        /// </summary>
        private bool IsUnchangedRejectedExecutable(string path)
        {
            try
            {
                if (!string.Equals(rejectedExecutable, path, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                FileInfo info = new FileInfo(path);
                return info.Exists &&
                    info.Length == rejectedExecutableLength &&
                    info.LastWriteTimeUtc == rejectedExecutableLastWriteUtc;
            }
            catch
            {
                return false;
            }
        }

        private void RememberRejectedExecutable(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                rejectedExecutable = path;
                // A missing file is recorded with length -1, and IsUnchangedRejectedExecutable
                // then returns false because it requires the file to exist.
                rejectedExecutableLength = info.Exists ? info.Length : -1;
                rejectedExecutableLastWriteUtc = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            }
            catch
            {
                rejectedExecutable = path;
                rejectedExecutableLength = -1;
                rejectedExecutableLastWriteUtc = DateTime.MinValue;
            }
        }

        private void ClearRejectedExecutable()
        {
            rejectedExecutable = null;
            rejectedExecutableLength = 0;
            rejectedExecutableLastWriteUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Searches fixed locations in priority order (the add-in base directory, its
        /// BoundlessRuntime subfolder, then the per-user local app data folder), preferring the
        /// plain exe name over the App variant at each location.
        /// </summary>
        private static string FindRuntimeExecutable()
        {
            string[] directCandidates =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DemoBoundlessOS.PptRuntime.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DemoBoundlessOS.PptRuntime.App.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoundlessRuntime",
                    "DemoBoundlessOS.PptRuntime.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoundlessRuntime",
                    "DemoBoundlessOS.PptRuntime.App.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AlvoMex", "BoundlessRuntime", "DemoBoundlessOS.PptRuntime.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AlvoMex", "BoundlessRuntime", "DemoBoundlessOS.PptRuntime.App.exe")
            };
            foreach (string path in directCandidates)
            {
                if (File.Exists(path)) return path;
            }
            // Fallback walks the base directory and up to seven ancestors looking for a Release
            // build output tree; returns null when nothing is found, which makes TryLaunchRuntime
            // give up.
            DirectoryInfo current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            for (int depth = 0; depth < 8 && current != null; depth++, current = current.Parent)
            {
                string candidate = Path.Combine(current.FullName,
                    "DemoBoundlessOS.PptRuntime", "src", "DemoBoundlessOS.PptRuntime.App", "bin", "Release",
                    "net8.0-windows10.0.17763.0", "DemoBoundlessOS.PptRuntime.exe");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Releases the HTTP client only; it neither stops the runtime nor sends cancel.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Shape of a session*.json file; EnsureConnectedAsync requires a positive ProcessId and Port
    /// and a PreviewUrl with a token query parameter.
    /// </summary>
    internal sealed class BoundlessSessionDescriptor
    {
        public int ProcessId { get; set; }
        public int Port { get; set; }
        public string PreviewUrl { get; set; }
    }

    /// <summary>
    /// Status returned by the status and sync endpoints; Busy drives the completion wait in
    /// RunInstructionAsync, and SlideIndex and SlideCount stay null when the runtime omits them.
    /// </summary>
    internal sealed class BoundlessRuntimeStatus
    {
        public bool Connected { get; set; }
        public string Presentation { get; set; }
        public int? SlideIndex { get; set; }
        public int? SlideCount { get; set; }
        public bool CodexReady { get; set; }
        public bool Busy { get; set; }
        public bool CanExecute { get; set; }
        public string State { get; set; }
        public string ActivityPhase { get; set; }
        public int ActivitySeconds { get; set; }
        public string ActiveProvider { get; set; }
        public int ConversationCount { get; set; }
        public string ReferenceName { get; set; }
        public string ReferenceStage { get; set; }
        public int ReferencePageIndex { get; set; }
        public int ReferencePageCount { get; set; }
        public string ReferencePreviewPath { get; set; }
        public BoundlessConversationTurn[] Conversation { get; set; }
    }

    /// <summary>
    /// Used both for events parsed from the plan stream and for the synthetic events built from
    /// status polls, which set Type to "status".
    /// </summary>
    internal sealed class BoundlessStreamEvent
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public string Phase { get; set; }
        public int Seconds { get; set; }
        public string ReferenceName { get; set; }
        public string ReferenceStage { get; set; }
        public int ReferencePageIndex { get; set; }
        public int ReferencePageCount { get; set; }
        public string ReferencePreviewPath { get; set; }
        public BoundlessConversationTurn[] Conversation { get; set; }
    }

    /// <summary>
    /// CreatedAt is kept as the runtime's text and is not parsed.
    /// </summary>
    internal sealed class BoundlessConversationTurn
    {
        public string Role { get; set; }
        public string Message { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// Response of the testing UI endpoint, returned by both the getter and
    /// SetDiagnosticWindowAsync.
    /// </summary>
    internal sealed class BoundlessRuntimeUiState
    {
        public bool EmbeddedMode { get; set; }
        public bool DiagnosticWindowVisible { get; set; }
        public string Message { get; set; }
    }
}
