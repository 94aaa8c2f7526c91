/*
 * Runs a named-pipe command server on a background thread. Each connection carries one text line,
 * which is answered with one JSON line and then closed. Requests are matched by exact text or
 * prefix, ignoring case. They are sent to delegates supplied by the host for shortcuts, modules,
 * scaling, material insertion, the cursor radial panel and text-editing state. Most commands are
 * refused while the host reports a paused state, and delegate exceptions become error replies
 * instead of ending the loop. Start creates the worker once. Dispose cancels the loop, connects a
 * throwaway client to release a blocked wait, and briefly waits for the thread to finish.
 */
using System.IO.Pipes;
using System.Text;

namespace SyvaRix.Services
{
    internal sealed class ShellShortcutBridgeServer : IDisposable
    {
        /// <summary>
        /// Clients must connect to this exact name. Dispose also uses it to connect to its own
        /// server and wake it.
        /// </summary>
        public const string PipeName = "AlvoMex.Shell.LegacyShortcutBridge";

        private readonly Func<string, bool> _executeShortcut;
        private readonly Func<bool> _toggleCursorRadialPanel;
        private readonly Func<string, bool, string, bool> _executeModule;
        private readonly Func<int, bool> _scaleWheel;
        private readonly Func<bool> _scaleEnter;
        private readonly Func<bool> _scaleLeave;
        private readonly Func<string, bool> _insertMaterial;
        private readonly Func<bool> _isPowerPointToolContextActive;
        private readonly Action<TextEditingState> _updateTextEditingState;
        private readonly Func<bool> _isPaused;
        /// <summary>
        /// Signals the loop in Run to stop. It is checked between connections and cancelled first
        /// in Dispose.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Null until Start runs. A second Start call sees it set and does nothing.
        /// </summary>
        private Thread? _worker;

        public ShellShortcutBridgeServer(
            Func<string, bool> executeShortcut,
            Func<bool>? toggleCursorRadialPanel = null,
            Func<string, bool, string, bool>? executeModule = null,
            Func<int, bool>? scaleWheel = null,
            Func<bool>? scaleEnter = null,
            Func<bool>? scaleLeave = null,
            Func<string, bool>? insertMaterial = null,
            Func<bool>? isPowerPointToolContextActive = null,
            Action<TextEditingState>? updateTextEditingState = null,
            Func<bool>? isPaused = null)
        {
            _executeShortcut = executeShortcut;
            // Defaults are set here so HandleRequest can call every delegate without null checks.
            _toggleCursorRadialPanel = toggleCursorRadialPanel ?? (() => false);
            _executeModule = executeModule ?? ((_, _, _) => false);
            _scaleWheel = scaleWheel ?? (_ => false);
            _scaleEnter = scaleEnter ?? (() => false);
            _scaleLeave = scaleLeave ?? (() => false);
            _insertMaterial = insertMaterial ?? (_ => false);
            _isPowerPointToolContextActive = isPowerPointToolContextActive ?? (() => false);
            _updateTextEditingState = updateTextEditingState ?? (_ => { });
            // Without a pause callback the server never reports "plugin_paused".
            _isPaused = isPaused ?? (() => false);
        }

        public void Start()
        {
            if (_worker is not null)
            {
                return;
            }

            // A background thread, so it does not keep the process alive if Dispose is never
            // called.
            _worker = new Thread(Run)
            {
                IsBackground = true,
                Name = "AlvoMex.ShellShortcutBridge"
            };
            _worker.Start();
        }

        private void Run()
        {
            // Cancellation is only checked between connections. A loop blocked in
            // WaitForConnection needs the wake-up client from Dispose to get back here.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // A new server instance for each request, disposed at the end of the
                    // iteration. Each connection therefore handles exactly one request line and
                    // one response.
                    using var pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: 4,
                        PipeTransmissionMode.Message,
                        PipeOptions.None);
                    pipe.WaitForConnection();
                    // Reader and writer leave the stream open because the pipe's own using
                    // disposes it. Being declared after the pipe, they are disposed before it.
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                    // UTF-8 without a byte-order mark, with AutoFlush, so the reply reaches the
                    // client as soon as WriteLine returns.
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
                    {
                        AutoFlush = true
                    };
                    // A client that disconnects without sending anything gives null, which becomes
                    // "" and is answered "unknown_command". This is what happens to the wake-up
                    // connection from Dispose.
                    var request = reader.ReadLine() ?? string.Empty;
                    writer.WriteLine(HandleRequest(request));
                }
                catch
                {
                    // Any failure in creating, connecting, reading or writing is swallowed. The 80
                    // ms pause before retrying stops a tight loop when the pipe cannot be created,
                    // and is skipped once cancellation has started so shutdown is not delayed.
                    if (!_cts.IsCancellationRequested)
                    {
                        Thread.Sleep(80);
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. Replies are hand-written JSON
        /// strings with "ok", plus an "error" code on failure.
        /// </summary>
        private string HandleRequest(string request)
        {
            if (string.Equals(request, "ping", StringComparison.OrdinalIgnoreCase))
            {
                return "{\"ok\":true,\"service\":\"AlvoMex.Shell\",\"version\":1}";
            }

            if (string.Equals(request, "powerPointContext:active", StringComparison.OrdinalIgnoreCase))
            {
                return _isPowerPointToolContextActive() ? "{\"ok\":true,\"active\":true}" : "{\"ok\":true,\"active\":false}";
            }

            // Not subject to the pause check, so state updates still arrive while paused. Any
            // value other than "editing" or "notEditing", such as "textEditingState:foo", becomes
            // Unknown.
            if (request.StartsWith("textEditingState:", StringComparison.OrdinalIgnoreCase))
            {
                var rawState = request["textEditingState:".Length..].Trim();
                var textState = rawState.Equals("editing", StringComparison.OrdinalIgnoreCase)
                    ? TextEditingState.Editing
                    : rawState.Equals("notEditing", StringComparison.OrdinalIgnoreCase)
                        ? TextEditingState.NotEditing
                        : TextEditingState.Unknown;
                try
                {
                    _updateTextEditingState(textState);
                    return "{\"ok\":true}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"text_editing_state_failed\"}";
                }
            }

            // "toggle" and "show" both call the same toggle delegate. No separate show action is
            // taken.
            if (string.Equals(request, "cursorRadial:toggle", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(request, "cursorRadial:show", StringComparison.OrdinalIgnoreCase))
            {
                if (_isPaused())
                {
                    return "{\"ok\":false,\"error\":\"plugin_paused\"}";
                }
                try
                {
                    var accepted = _toggleCursorRadialPanel();
                    return accepted ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"cursor_radial_rejected\"}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"cursor_radial_failed\"}";
                }
            }

            // The pause check comes before parsing, so a paused server replies "plugin_paused"
            // even to a malformed module request.
            if (request.StartsWith("module:", StringComparison.OrdinalIgnoreCase))
            {
                if (_isPaused())
                {
                    return "{\"ok\":false,\"error\":\"plugin_paused\"}";
                }

                // Splits into at most three trimmed parts. "module:notes|1|right" gives id
                // "notes", visible true and side "right". "module:notes" gives visible false and
                // side "left". With "a|1|b|c", the side is "b|c".
                var parts = request["module:".Length..].Split('|', 3, StringSplitOptions.TrimEntries);
                var moduleId = parts.ElementAtOrDefault(0) ?? string.Empty;
                // Only the literal "1" means visible. "true", "yes" or a missing field all mean
                // false.
                var visible = string.Equals(parts.ElementAtOrDefault(1), "1", StringComparison.OrdinalIgnoreCase);
                var side = parts.ElementAtOrDefault(2) ?? "left";
                if (string.IsNullOrWhiteSpace(moduleId))
                {
                    return "{\"ok\":false,\"error\":\"empty_module\"}";
                }

                try
                {
                    var accepted = _executeModule(moduleId, visible, side);
                    return accepted ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"module_rejected\"}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"module_failed\"}";
                }
            }

            if (string.Equals(request, "scaleEnter", StringComparison.OrdinalIgnoreCase))
            {
                if (_isPaused())
                {
                    return "{\"ok\":false,\"error\":\"plugin_paused\"}";
                }

                try
                {
                    var accepted = _scaleEnter();
                    return accepted ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"scale_enter_rejected\"}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"scale_enter_failed\"}";
                }
            }

            // Unlike scaleEnter, this is not blocked while paused, so a scale mode that is still
            // open can always be left.
            if (string.Equals(request, "scaleLeave", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var accepted = _scaleLeave();
                    return accepted ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"scale_leave_rejected\"}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"scale_leave_failed\"}";
                }
            }

            if (request.StartsWith("scale:", StringComparison.OrdinalIgnoreCase))
            {
                if (_isPaused())
                {
                    return "{\"ok\":false,\"error\":\"plugin_paused\"}";
                }

                // "scale:+5" and "scale:-3" are accepted. "scale:0", an empty value or non-numeric
                // text give "invalid_scale_direction".
                if (!int.TryParse(request["scale:".Length..].Trim(), out var direction) || direction == 0)
                {
                    return "{\"ok\":false,\"error\":\"invalid_scale_direction\"}";
                }

                try
                {
                    // Only the sign is passed on, so the wheel callback always receives +1 or -1,
                    // whatever the magnitude: "scale:-3" becomes -1.
                    var accepted = _scaleWheel(Math.Sign(direction));
                    return accepted ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"scale_rejected\"}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"scale_failed\"}";
                }
            }

            if (request.StartsWith("material:", StringComparison.OrdinalIgnoreCase))
            {
                if (_isPaused())
                {
                    return "{\"ok\":false,\"error\":\"plugin_paused\"}";
                }

                try
                {
                    var encoded = request["material:".Length..].Trim();
                    // The payload is Base64 of UTF-8 text. Invalid Base64 throws here and is
                    // reported as "material_failed", not "empty_material".
                    var text = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return "{\"ok\":false,\"error\":\"empty_material\"}";
                    }
                    return _insertMaterial(text)
                        ? "{\"ok\":true}"
                        : "{\"ok\":false,\"error\":\"material_rejected\"}";
                }
                catch
                {
                    return "{\"ok\":false,\"error\":\"material_failed\"}";
                }
            }

            // Reached only when no earlier command matched. Anything without the "shortcut:"
            // prefix is unknown.
            if (!request.StartsWith("shortcut:", StringComparison.OrdinalIgnoreCase))
            {
                return "{\"ok\":false,\"error\":\"unknown_command\"}";
            }

            var shortcutId = request["shortcut:".Length..].Trim();
            // Here the empty check comes before the pause check, so "shortcut:" with nothing after
            // it gives "empty_shortcut" even while paused.
            if (string.IsNullOrWhiteSpace(shortcutId))
            {
                return "{\"ok\":false,\"error\":\"empty_shortcut\"}";
            }
            if (_isPaused())
            {
                return "{\"ok\":false,\"error\":\"plugin_paused\"}";
            }

            try
            {
                var accepted = _executeShortcut(shortcutId);
                return accepted ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"shortcut_rejected\"}";
            }
            catch
            {
                return "{\"ok\":false,\"error\":\"shortcut_failed\"}";
            }
        }

        /// <summary>
        /// Cancel first so the loop exits after it wakes. The brief client connection releases a
        /// WaitForConnection that would otherwise block forever. The short timeouts keep Dispose
        /// from hanging if no server is listening.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            try
            {
                using var wake = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                wake.Connect(20);
            }
            catch
            {
            }

            if (_worker is not null && _worker.IsAlive)
            {
                try
                {
                    // Waits at most 120 ms. If the worker is still running afterward, Dispose
                    // continues anyway and disposes the token source.
                    _worker.Join(120);
                }
                catch
                {
                }
            }

            _cts.Dispose();
        }
    }
}
