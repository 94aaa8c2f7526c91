// Stand-in update server: serves the files of the folder given as the first argument on 127.0.0.1 (the
// port given as the second argument, or a free one), prints its address and serves until it is stopped
// (Ctrl+C or kill). Put the address in the shell's settings.json as UpdateServerUrl.
namespace UpdateServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: UpdateServerStandIn.exe <folder with AlvoMexVersion.json and AlvoMexSetup.exe> [port]");
            return 2;
        }
        using var server = new UpdateFileServer(args[0], args.Length > 1 && int.TryParse(args[1], out var port) ? port : 0);
        Console.WriteLine(server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
