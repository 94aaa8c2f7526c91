/*
 * Start runs StartListener, which does the following in order: finds the page folder, picks an
 * address, probes for a free port, binds HttpListener and builds the URL, the QR code and the
 * command scheduler. It then runs ServeAsync on the thread pool. Each accepted request gets its
 * own AnswerAsync task, which routes it to command handling, state or file serving. Request tasks
 * share _devices and _revision. A newly seen device bumps the revision and calls _stateChanged.
 * GetClientState takes a snapshot that counts recently seen devices. A failed start leaves Running
 * false with a status message, so a later Start tries again.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using QRCoder;

namespace SyvaRix.Services;

// The phone side of the adaptive touch keyboard: an HTTP listener on the machine's LAN address (and on
// loopback) that serves the touch keyboard page and the files beside it, takes the commands the page posts
// to api/command through AdaptiveTouchLanCommandScheduler to the execute delegate, and answers api/state
// with the state last published. Its address comes back with a QR code image of it for the phone to scan.
internal sealed class AdaptiveTouchLanService : IDisposable
{
    private const string PageFile = "adaptive-touch-keyboard.html";
    /// <summary>
    /// A device counts as connected while its last request is less than ten seconds old. A request
    /// after a longer gap counts as a new connection in NoteDevice.
    /// </summary>
    private static readonly TimeSpan DeviceTimeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private readonly Func<string, double, double, string, Task<string>> _execute;
    private readonly Action _stateChanged;
    private readonly IPAddress? _address;
    /// <summary>
    /// Last request time per remote address. Request tasks write to it concurrently. Entries are
    /// never removed; they only age out of the count.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, DateTime> _devices = new();
    private HttpListener? _listener;
    private AdaptiveTouchLanCommandScheduler? _scheduler;
    private string _pageFolder = string.Empty;
    private string _status = string.Empty;
    private string _url = string.Empty;
    private string _qrDataUrl = string.Empty;
    /// <summary>
    /// Bumped when a start is attempted and when a device connects or reconnects. Request tasks
    /// change it, so it is always read and written with Interlocked.
    /// </summary>
    private long _revision;

    // address: the address the phone is given; by default the machine's LAN address.
    public AdaptiveTouchLanService(Func<string, double, double, string, Task<string>> execute, Action stateChanged, IPAddress? address = null)
    {
        _execute = execute;
        _stateChanged = stateChanged;
        _address = address;
    }

    public bool Running { get; private set; }

    public AdaptiveTouchKeyboardState? LastPublishedState { get; private set; }

    public AdaptiveTouchLanClientState Start()
    {
        // A second Start while running does not rebind. It only signals a change and returns the
        // current state.
        if (!Running)
        {
            StartListener();
            // The revision moves even when starting failed, so a new status text also counts as a
            // change.
            Interlocked.Increment(ref _revision);
        }
        _stateChanged();
        return GetClientState();
    }

    public AdaptiveTouchLanClientState GetClientState()
    {
        // Example: devices last seen 3 s and 12 s ago count as 1.
        int devices = _devices.Values.Count(seen => DateTime.UtcNow - seen < DeviceTimeout);
        return new AdaptiveTouchLanClientState(Running, _pageFolder.Length > 0, _status, _url, _qrDataUrl, devices, 0, false, Interlocked.Read(ref _revision));
    }

    /// <summary>
    /// Only stores the reference. api/state serializes whatever was published last, or JSON null
    /// before the first publish.
    /// </summary>
    public void PublishState(AdaptiveTouchKeyboardState state) => LastPublishedState = state;

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync in ServeAsync throw, which ends its
    /// loop. The scheduler's asynchronous disposal is started but not awaited.
    /// </summary>
    public void Dispose()
    {
        Running = false;
        try { _listener?.Close(); } catch { }
        _ = _scheduler?.DisposeAsync().AsTask();
    }

    private void StartListener()
    {
        // Looks for the page beside the executable first, then three directories above it. The
        // first folder that contains the page file wins.
        _pageFolder = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "FigmaUi", "ppt-plugin"),
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Assets", "FigmaUi", "ppt-plugin")
            }
            .FirstOrDefault(folder => File.Exists(Path.Combine(folder, PageFile))) ?? string.Empty;
        if (_pageFolder.Length == 0)
        {
            _status = "手机页面不可用：当前构建不含局域网页面";
            return;
        }
        IPAddress? address = _address ?? FindLanAddress();
        if (address is null)
        {
            _status = "未找到局域网地址，请连接 Wi-Fi 或有线网络";
            return;
        }
        int port;
        try
        {
            // Port 0 lets the system choose a free port. The probe is stopped at once so
            // HttpListener can bind that number.
            var probe = new TcpListener(IPAddress.Any, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            // Distinct keeps the same prefix from being added twice when the given address is
            // loopback itself.
            foreach (IPAddress bound in new[] { address, IPAddress.Loopback }.Distinct())
            {
                listener.Prefixes.Add($"http://{bound}:{port}/");
            }
            listener.Start();
            _listener = listener;
        }
        catch (Exception ex) when (ex is HttpListenerException or SocketException)
        {
            _status = "局域网服务启动失败：" + ex.Message;
            return;
        }
        // The URL given to the phone uses only the chosen address, not loopback.
        _url = $"http://{address}:{port}/";
        // The QR code holds the URL as a PNG data URL, at error-correction level M with 8 pixels
        // per module.
        _qrDataUrl = "data:image/png;base64," + Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(_url, QRCodeGenerator.ECCLevel.M, 8));
        // The scheduler unpacks each command into the delegate's four arguments: name, two numeric
        // values and text.
        _scheduler = new AdaptiveTouchLanCommandScheduler(command => _execute(command.Command, command.Value, command.Value2, command.Text));
        _status = "手机扫码或在浏览器打开 " + _url;
        // Set only after every step above has succeeded.
        Running = true;
        _ = Task.Run(() => ServeAsync(_listener));
    }

    // The IPv4 address of a working network interface, one with a gateway first.
    private static IPAddress? FindLanAddress()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up
                && network.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
            .Select(network => network.GetIPProperties())
            .OrderByDescending(properties => properties.GatewayAddresses.Any(gateway => !gateway.Address.Equals(IPAddress.Any)))
            .SelectMany(properties => properties.UnicastAddresses.Select(unicast => unicast.Address))
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(address)
                && !address.ToString().StartsWith("169.254.", StringComparison.Ordinal));
    }

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Closing the listener, as Dispose does, surfaces here and ends the loop.
                return;
            }
            // Each request gets its own task, so a slow command does not hold up accepting further
            // requests.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            // Every request, whatever its path, counts as a sign of life from that device.
            NoteDevice(context.Request.RemoteEndPoint.Address);
            string path = context.Request.Url.AbsolutePath;
            // Only POST reaches the command handler. A GET to /api/command falls through to file
            // serving, where "api/command" has a directory part and gets 404.
            if (path == "/api/command" && context.Request.HttpMethod == "POST")
            {
                await AnswerCommandAsync(context).ConfigureAwait(false);
            }
            else if (path == "/api/state")
            {
                Reply(context, 200, "application/json", JsonSerializer.Serialize(LastPublishedState, WebJson));
            }
            else
            {
                // "/" maps to the page. Any other path loses its leading slash and is unescaped,
                // so /my%20page.js becomes "my page.js".
                AnswerFile(context, path == "/" ? PageFile : Uri.UnescapeDataString(path.Substring(1)));
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
            // On a broken connection the response is aborted, and a failure of the abort itself is
            // ignored.
            try { context.Response.Abort(); } catch { }
        }
    }

    private async Task AnswerCommandAsync(HttpListenerContext context)
    {
        AdaptiveTouchLanCommand? command;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            // The body is read as UTF-8 and parsed with web defaults, so camelCase property names
            // match case-insensitively. An empty body also throws JsonException.
            command = JsonSerializer.Deserialize<AdaptiveTouchLanCommand>(await reader.ReadToEndAsync().ConfigureAwait(false), WebJson);
        }
        catch (JsonException)
        {
            command = null;
        }
        // An empty body, malformed JSON, a JSON null or a missing command name all end in 400.
        if (string.IsNullOrEmpty(command?.Command))
        {
            Reply(context, 400, "application/json", JsonSerializer.Serialize(new { ok = false, error = "命令无效" }, WebJson));
            return;
        }
        // Text and Phase become empty strings when absent, so the scheduler and the execute
        // delegate do not get null for them from here.
        command = command with { Text = command.Text ?? string.Empty, Phase = command.Phase ?? string.Empty };
        try
        {
            string message = string.Empty;
            // Coalescible update commands are queued and answered at once with an empty message,
            // before they have run. Every other command waits for its ordered execution and
            // returns that command's message.
            if (AdaptiveTouchLanCommandScheduler.IsCoalescibleUpdateCommand(command.Command))
            {
                _scheduler!.EnqueueUpdate(command);
            }
            else
            {
                message = await _scheduler!.ExecuteOrderedAsync(command).ConfigureAwait(false);
            }
            Reply(context, 200, "application/json", JsonSerializer.Serialize(new { ok = true, message }, WebJson));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            // A scheduler that throws InvalidOperationException or is already disposed is answered
            // with 503 and a busy message.
            Reply(context, 503, "application/json", JsonSerializer.Serialize(new { ok = false, error = "PowerPoint 正忙，请稍后重试" }, WebJson));
        }
    }

    // The page and the files beside it that it loads; nothing from other folders.
    private void AnswerFile(HttpListenerContext context, string name)
    {
        string file = Path.Combine(_pageFolder, name);
        // The name must be a bare file name. A name with a directory part, such as
        // ../settings.json or sub/a.js, differs from its GetFileName and gets 404, as does an
        // empty name or a file that does not exist.
        if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(file))
        {
            Reply(context, 404, "text/plain; charset=utf-8", "Not found");
            return;
        }
        // Any extension not listed is sent as application/octet-stream.
        string type = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
        Reply(context, 200, type, File.ReadAllBytes(file));
    }

    private void NoteDevice(IPAddress address)
    {
        DateTime now = DateTime.UtcNow;
        // Only a device not seen within the timeout raises the revision and calls _stateChanged.
        // Later requests just refresh its time. The callback runs on the request's thread-pool
        // task.
        bool connected = _devices.TryGetValue(address, out DateTime seen) && now - seen < DeviceTimeout;
        _devices[address] = now;
        if (!connected)
        {
            Interlocked.Increment(ref _revision);
            _stateChanged();
        }
    }

    private static void Reply(HttpListenerContext context, int status, string contentType, string body) =>
        Reply(context, status, contentType, Encoding.UTF8.GetBytes(body));

    /// <summary>
    /// Every response is marked no-store, so the page and the state are fetched fresh each time.
    /// The length is set before the body is written, and Close ends the response.
    /// </summary>
    private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
