// Stand-in for the update server on 127.0.0.1: GET /downloads/<name> answers the file <name> of its folder
// as it is on disk (the manifest AlvoMexVersion.json, the installer AlvoMexSetup.exe or any file put
// there); anything else is 404.
using System.Net;
using StandIns;

namespace UpdateServerStandIn;

public sealed class UpdateFileServer : LoopbackHttpServer
{
    private const string DownloadsPath = "/downloads/";
    private readonly string _folder;

    public UpdateFileServer(string folder, int port = 0)
        : base(port)
    {
        _folder = Path.GetFullPath(folder);
    }

    protected override void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var name = path.StartsWith(DownloadsPath, StringComparison.Ordinal) ? Uri.UnescapeDataString(path.Substring(DownloadsPath.Length)) : string.Empty;
        var file = Path.Combine(_folder, name);
        if (context.Request.HttpMethod != "GET"
            || name.Length == 0
            || name != Path.GetFileName(name)
            || name is "." or ".."
            || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
        }
        else
        {
            var bytes = File.ReadAllBytes(file);
            context.Response.ContentType = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }
}
