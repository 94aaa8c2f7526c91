// Stand-in task-pane runtime: starts on 127.0.0.1 (the port given as the first argument, or a free one),
// writes its session descriptor, prints its address and the descriptor's path, and serves until Enter is
// pressed (then it removes the descriptor) or, started without console input, until it is stopped.
namespace BoundlessRuntimeStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new RuntimeServer(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 0);
        Console.WriteLine(server.BaseUrl);
        Console.WriteLine(server.DescriptorPath);
        if (Console.ReadLine() == null)
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
