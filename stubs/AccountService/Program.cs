// Stand-in account service: starts on 127.0.0.1 (the port given as the first argument, or a free one),
// prints its address and serves until Enter is pressed. Put the address in the shell's settings.json
// as BralefenAccount.ApiBaseUrl.
namespace AccountServiceStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new AccountServer(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 0);
        Console.WriteLine(server.BaseUrl);
        Console.ReadLine();
    }
}
