// Stand-in account service: starts on 127.0.0.1 (the port given as the first argument, or a free one),
// prints its address and serves until it is stopped (Ctrl+C or kill). Put the address in the shell's
// settings.json as BralefenAccount.ApiBaseUrl.
namespace AccountServiceStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new AccountServer(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 0);
        Console.WriteLine(server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
