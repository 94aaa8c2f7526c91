// Stand-in for Baidu's OCR service on 127.0.0.1: POST rest/2.0/ocr/v1/general with a form field "image"
// (the picture, base64) is answered as Baidu answers it: log_id and words_result, one entry per text
// line with its words, its box in pixels and its mean confidence. The recognition is tesseract's
// (Debian's tesseract-ocr; the languages are tesseract's names, e.g. "eng" or "chi_sim+eng").
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using StandIns;
using System.Web;

namespace BaiduOcrStandIn;

public sealed class OcrServer : LoopbackHttpServer
{
    private readonly string _languages;
    private long _logId;

    public OcrServer(int port = 0, string languages = "eng")
        : base(port)
    {
        _languages = languages;
    }

    protected override void Answer(HttpListenerContext context)
    {
        var logId = Interlocked.Increment(ref _logId);
        JsonObject reply;
        // The access_token query parameter is never read, so any token, or none, is accepted here.
        // Baidu answers a request without a valid token with an error.
        if (context.Request.HttpMethod != "POST" || context.Request.Url!.AbsolutePath != "/rest/2.0/ocr/v1/general")
        {
            reply = Error(logId, 3, "Unsupported openapi method");
        }
        else
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var image = HttpUtility.ParseQueryString(reader.ReadToEnd())["image"];
            // Only the image field is read. Baidu also accepts a url field in its place, which
            // this stub answers as a missing image.
            reply = string.IsNullOrEmpty(image) ? Error(logId, 216101, "param image not exist") : Recognize(logId, image!);
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private JsonObject Recognize(long logId, string image)
    {
        var path = Path.Combine(Path.GetTempPath(), "baidu-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            File.WriteAllBytes(path, Convert.FromBase64String(image));
            var start = new ProcessStartInfo("tesseract", $"\"{path}\" stdout -l {_languages} tsv")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(start)!;
            var tsv = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                return Error(logId, 216201, "image format error");
            }
            var lines = ReadLines(tsv);
            return new JsonObject
            {
                ["log_id"] = logId,
                ["words_result_num"] = lines.Count,
                ["words_result"] = new JsonArray(lines.ToArray())
            };
        }
        catch (FormatException)
        {
            return Error(logId, 216201, "image format error");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return Error(logId, 282000, "internal error: tesseract is not installed");
        }
        finally
        {
            File.Delete(path);
        }
    }

    // tesseract's TSV has one row per word (level 5) with block, paragraph and line numbers; the words of
    // a line become one entry, boxed by the union of their boxes.
    private static List<JsonNode> ReadLines(string tsv)
    {
        var words = tsv.Split('\n')
            .Skip(1)
            .Select(row => row.TrimEnd('\r').Split('\t'))
            .Where(cells => cells.Length >= 12 && cells[0] == "5" && cells[11].Trim().Length > 0)
            .Select(cells => (Line: cells[2] + "." + cells[3] + "." + cells[4],
                Left: Int(cells[6]), Top: Int(cells[7]), Width: Int(cells[8]), Height: Int(cells[9]),
                Confidence: double.Parse(cells[10], CultureInfo.InvariantCulture), Text: cells[11].Trim()));
        return words
            .GroupBy(word => word.Line)
            .Select(line =>
            {
                var left = line.Min(word => word.Left);
                var top = line.Min(word => word.Top);
                return (JsonNode)new JsonObject
                {
                    ["words"] = string.Join(" ", line.Select(word => word.Text)),
                    ["location"] = new JsonObject
                    {
                        ["left"] = left,
                        ["top"] = top,
                        ["width"] = line.Max(word => word.Left + word.Width) - left,
                        ["height"] = line.Max(word => word.Top + word.Height) - top
                    },
                    ["probability"] = new JsonObject { ["average"] = Math.Round(line.Average(word => word.Confidence) / 100, 4) }
                };
            })
            .ToList();
    }

    private static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);

    private static JsonObject Error(long logId, int code, string message) => new()
    {
        ["log_id"] = logId,
        ["error_code"] = code,
        ["error_msg"] = message
    };
}
