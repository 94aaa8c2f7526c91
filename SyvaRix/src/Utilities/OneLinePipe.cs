using System.IO.Pipes;
using System.Text;

namespace SyvaRix.Utilities;

/// <summary>
/// The request form of the shell's and the add-in's pipes: connect, write one UTF-8 line, read one
/// reply line. Returns "" when the server is absent or does not answer within the timeout.
/// </summary>
internal static class OneLinePipe
{
    public static string Exchange(string pipeName, string line, int timeoutMilliseconds)
    {
        var timeout = Math.Max(20, timeoutMilliseconds);
        var deadline = Environment.TickCount64 + timeout;
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            client.Connect(timeout);
            using var reader = new StreamReader(client, Encoding.UTF8, false, 4096, true);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            writer.WriteLine(line);
            var read = reader.ReadLineAsync();
            return read.Wait((int)Math.Max(20, deadline - Environment.TickCount64)) ? read.Result ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
