// Stand-in OCR service: starts on 127.0.0.1 (the port given as the first argument, or a free one; the
// tesseract languages as the second, default "eng"), prints its address and serves until it is stopped
// (Ctrl+C or kill). Put the address in the shell's settings.json as ImageTextExtract.ServiceUrl.
namespace BaiduOcrStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new OcrServer(
            args.Length > 0 && int.TryParse(args[0], out var port) ? port : 0,
            args.Length > 1 ? args[1] : "eng");
        Console.WriteLine(server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
