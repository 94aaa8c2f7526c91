// Stand-in for the 演示无界 task pane's runtime program (DemoBoundlessOS.PptRuntime) on 127.0.0.1, written
// from the add-in's BoundlessRuntimeClient. It writes the session descriptor the client looks for,
// %TEMP%\DemoBoundlessOS.PptRuntime\session-<pid>-<port>.json (ProcessId, Port, and PreviewUrl, whose query
// carries the access token), and answers only requests whose X-Boundless-Token header holds that token:
// GET api/status; POST api/sync, whose fields are kept and reported back in the status; POST api/plan, which
// streams one JSON progress event a line, computed from the instruction and the reference files, then goes
// idle with its answer in the conversation; POST api/cancel; POST api/conversation/new; GET/POST
// api/testing/ui. It has no model, no window and no connection to PowerPoint: a plan changes no presentation.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using StandIns;

namespace BoundlessRuntimeStandIn;

public sealed class RuntimeServer : LoopbackHttpServer
{
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(500);
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _sync = new();
    private readonly string _token = Guid.NewGuid().ToString("N");
    private readonly JsonObject _synced = new();
    private readonly JsonObject _reference = new();
    private readonly List<JsonObject> _conversation = new();
    private CancellationTokenSource? _run;
    private DateTime _runStartedUtc;
    private string _phase = string.Empty;
    private bool _diagnosticWindowVisible;

    public RuntimeServer(int port = 0)
        : base(port)
    {
        var directory = Path.Combine(Path.GetTempPath(), "DemoBoundlessOS.PptRuntime");
        Directory.CreateDirectory(directory);
        var processId = Process.GetCurrentProcess().Id;
        port = new Uri(BaseUrl).Port;
        DescriptorPath = Path.Combine(directory, $"session-{processId}-{port}.json");
        var descriptor = new JsonObject { ["ProcessId"] = processId, ["Port"] = port, ["PreviewUrl"] = BaseUrl + "?token=" + _token };
        File.WriteAllText(DescriptorPath, descriptor.ToJsonString());
    }

    public string DescriptorPath { get; }

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(DescriptorPath);
    }

    protected override void Answer(HttpListenerContext context)
    {
        if (context.Request.Headers["X-Boundless-Token"] != _token)
        {
            Reply(context, 401, Error("token_invalid"));
            return;
        }
        JsonObject body;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            body = text.Trim().Length == 0 ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            Reply(context, 400, Error("invalid_request"));
            return;
        }
        switch (context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath)
        {
            case "POST /api/plan":
                Plan(context, body);
                return;
            case "GET /api/status":
                break;
            case "POST /api/sync":
                lock (_sync)
                {
                    Copy(body, _synced);
                }
                break;
            case "POST /api/cancel":
                lock (_sync)
                {
                    _run?.Cancel();
                }
                break;
            case "POST /api/conversation/new":
                lock (_sync)
                {
                    _conversation.Clear();
                    _reference.Clear();
                }
                break;
            case "POST /api/testing/ui":
                lock (_sync)
                {
                    _diagnosticWindowVisible = body["enabled"] is JsonValue enabled && enabled.TryGetValue<bool>(out var visible) && visible;
                }
                Reply(context, 200, UiState());
                return;
            case "GET /api/testing/ui":
                Reply(context, 200, UiState());
                return;
            default:
                Reply(context, 404, Error("not_found"));
                return;
        }
        Reply(context, 200, Status());
    }

    // One run at a time. Each event is written and flushed as it is made; a cancel (api/cancel, or the
    // client closing the stream) stops before the next one. The run's answer, or its cancellation, is
    // added to the conversation before the stream closes, so the status read after it is idle.
    private void Plan(HttpListenerContext context, JsonObject body)
    {
        var instruction = Text(body["instruction"]).Trim();
        var attachments = (body["attachments"] as JsonArray ?? new JsonArray()).Select(Text).Where(path => path.Length > 0).ToList();
        CancellationTokenSource? run = null;
        lock (_sync)
        {
            if (instruction.Length > 0 && _run == null)
            {
                _run = run = new CancellationTokenSource();
                _runStartedUtc = DateTime.UtcNow;
                _reference.Clear();
                _conversation.Add(Turn("你", instruction));
            }
        }
        if (run == null)
        {
            Reply(context, instruction.Length == 0 ? 400 : 409, Error(instruction.Length == 0 ? "instruction_empty" : "busy"));
            return;
        }
        context.Response.SendChunked = true;
        context.Response.ContentType = "application/x-ndjson; charset=utf-8";
        try
        {
            foreach (var progress in Progress(instruction, attachments))
            {
                lock (_sync)
                {
                    _phase = Text(progress["message"]);
                    Copy(progress, _reference, key => key.StartsWith("reference", StringComparison.Ordinal));
                    progress["seconds"] = Seconds();
                }
                var line = Encoding.UTF8.GetBytes(progress.ToJsonString(Readable) + "\n");
                context.Response.OutputStream.Write(line, 0, line.Length);
                context.Response.OutputStream.Flush();
                if (run.Token.WaitHandle.WaitOne(Step))
                {
                    break;
                }
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
        {
            run.Cancel();
        }
        lock (_sync)
        {
            _conversation.Add(Turn(string.Empty, run.IsCancellationRequested ? "已取消：后续步骤没有执行。" : Summary(instruction, attachments)));
            _run = null;
            _phase = string.Empty;
        }
        run.Dispose();
        context.Response.Close();
    }

    private static IEnumerable<JsonObject> Progress(string instruction, List<string> attachments)
    {
        if (attachments.Count == 0)
        {
            yield return Event("progress", "读取当前页");
        }
        for (var index = 0; index < attachments.Count; index++)
        {
            var progress = Event("progress", "读取参考文件 " + Path.GetFileName(attachments[index]));
            progress["referenceName"] = Path.GetFileName(attachments[index]);
            progress["referenceStage"] = "读取参考文件";
            progress["referencePageIndex"] = index + 1;
            progress["referencePageCount"] = attachments.Count;
            progress["referencePreviewPath"] = ImageExtensions.Contains(Path.GetExtension(attachments[index]).ToLowerInvariant()) ? attachments[index] : string.Empty;
            yield return progress;
        }
        yield return Event("progress", "分析指令：" + FirstLine(instruction));
        yield return Event("done", "完成：没有写入 PowerPoint");
    }

    private static string Summary(string instruction, List<string> attachments) =>
        $"已分析指令“{FirstLine(instruction)}”，读取了{(attachments.Count == 0 ? "当前页" : $" {attachments.Count} 个参考文件")}。此 Runtime 没有模型，没有修改演示文稿。";

    private JsonObject Status()
    {
        lock (_sync)
        {
            var busy = _run != null;
            var status = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
            Copy(_synced, status);
            Copy(_reference, status);
            status["busy"] = busy;
            status["canExecute"] = !busy;
            status["state"] = busy ? "执行中" : "就绪";
            status["activityPhase"] = busy ? _phase : string.Empty;
            status["activitySeconds"] = busy ? Seconds() : 0;
            status["conversationCount"] = _conversation.Count;
            status["conversation"] = new JsonArray(_conversation.Select(turn => turn.DeepClone()).ToArray());
            return status;
        }
    }

    private JsonObject UiState()
    {
        lock (_sync)
        {
            return new JsonObject
            {
                ["embeddedMode"] = true,
                ["diagnosticWindowVisible"] = _diagnosticWindowVisible,
                ["message"] = _diagnosticWindowVisible ? "此 Runtime 没有桌面诊断界面，只记下了开启状态" : string.Empty
            };
        }
    }

    private int Seconds() => (int)(DateTime.UtcNow - _runStartedUtc).TotalSeconds;

    private static void Copy(JsonObject from, JsonObject to, Func<string, bool>? keep = null)
    {
        foreach (var pair in from.Where(pair => keep == null || keep(pair.Key)))
        {
            to[pair.Key] = pair.Value?.DeepClone();
        }
    }

    private static string FirstLine(string text)
    {
        var line = text.Split('\r', '\n')[0].Trim();
        return line.Length <= 24 ? line : line.Substring(0, 23) + "…";
    }

    private static JsonObject Event(string type, string message) => new() { ["type"] = type, ["message"] = message };

    private static JsonObject Turn(string role, string message) => new() { ["role"] = role, ["message"] = message, ["createdAt"] = DateTime.Now.ToString("s") };

    private static JsonObject Error(string code) => new() { ["ok"] = false, ["error"] = code };

    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    private static void Reply(HttpListenerContext context, int status, JsonObject reply)
    {
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(Readable));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
