using System.IO.Pipes;
using System.Text;

namespace SyvaRix.Session;

/// <summary>Hands a launch request to the running session over its activation pipe.</summary>
internal static class ShellActivationClient
{
    public static bool TryActivate(SessionLaunchRequest request, int timeoutMilliseconds)
    {
        return Send(request.ToMessage(), timeoutMilliseconds).Contains("\"ok\":true");
    }

    /// <summary>Sends one line and returns the reply line, or "" when the session did not answer in time.</summary>
    internal static string Send(string message, int timeoutMilliseconds)
    {
        var deadline = Environment.TickCount64 + Math.Max(20, timeoutMilliseconds);
        try
        {
            using var client = new NamedPipeClientStream(".", ShellActivationServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            client.Connect(Math.Max(20, timeoutMilliseconds));
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            writer.WriteLine(message);
            var read = reader.ReadLineAsync();
            var remaining = (int)Math.Max(20, deadline - Environment.TickCount64);
            return read.Wait(remaining) ? read.Result ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
