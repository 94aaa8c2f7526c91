using System.IO.Pipes;
using System.Text;

namespace SyvaRix.Session;

/// <summary>
/// The shell's activation pipe: one UTF-8 line in, one line out per connection. "ping" is answered
/// on the pipe thread; activations are parsed, offered to the realtime handler on the pipe thread,
/// else posted to the session's UI thread, and answered with "ok":true once accepted.
/// </summary>
internal sealed class ShellActivationServer : IDisposable
{
    internal const string PipeName = "AlvoMex.Shell";
    private const int RequestReadTimeoutMilliseconds = 1000;

    private readonly Action<SessionLaunchRequest> _activate;
    private readonly Func<SessionLaunchRequest, bool> _tryRealtime;
    private readonly SynchronizationContext _uiContext;
    private readonly CancellationTokenSource _stopping = new();
    private Thread? _thread;

    public ShellActivationServer(Action<SessionLaunchRequest> activate, Func<SessionLaunchRequest, bool> tryRealtime)
    {
        _activate = activate;
        _tryRealtime = tryRealtime;
        _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    }

    public void Start()
    {
        if (_thread is not null)
        {
            return;
        }
        // The first instance exists before Start returns, so a client that connects at once finds it.
        var listening = CreatePipe();
        _thread = new Thread(() => Serve(listening)) { IsBackground = true, Name = "ShellActivationServer" };
        _thread.Start();
    }

    private static NamedPipeServerStream CreatePipe()
    {
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    private void Serve(NamedPipeServerStream listening)
    {
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                listening.WaitForConnection();
                var connected = listening;
                // The next instance listens while this connection is served.
                listening = CreatePipe();
                using (connected)
                {
                    if (!_stopping.IsCancellationRequested)
                    {
                        Answer(connected);
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                SessionDiagnostics.Write($"activationPipe=failed exception={exception.GetType().Name}");
                if (!listening.IsConnected && _stopping.Token.WaitHandle.WaitOne(100))
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        listening.Dispose();
    }

    private void Answer(NamedPipeServerStream pipe)
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        var read = reader.ReadLineAsync();
        if (read.Wait(RequestReadTimeoutMilliseconds, _stopping.Token))
        {
            writer.WriteLine(HandleRequest(read.Result?.Trim() ?? string.Empty));
        }
    }

    private string HandleRequest(string message)
    {
        if (message.Equals("ping", StringComparison.OrdinalIgnoreCase))
        {
            return "{\"ok\":true,\"service\":\"" + PipeName + "\",\"pid\":" + Environment.ProcessId + "}";
        }

        if (!SessionLaunchRequest.TryParseMessage(message, out var request, out var error))
        {
            SessionDiagnostics.Write($"activationPipe=rejected error={error}");
            return "{\"ok\":false,\"error\":\"" + error + "\"}";
        }

        if (!_tryRealtime(request))
        {
            _uiContext.Post(_ => _activate(request), null);
        }
        return "{\"ok\":true}";
    }

    public void Dispose()
    {
        if (_stopping.IsCancellationRequested)
        {
            return;
        }
        _stopping.Cancel();
        // The listener is blocked in WaitForConnection; one connection lets it see the stop.
        ShellActivationClient.Send(string.Empty, 100);
        _thread?.Join(500);
    }
}
