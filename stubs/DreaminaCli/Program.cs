// Stand-in for the Dreamina (即梦) command-line tool that the shell's DreaminaCliService
// (SyvaRix/src/Services/DreaminaCliService.cs) runs, started through the script `dreamina` beside this
// file. Its argument syntax is the service's, one command a run:
//   dreamina version                              {"version":"…"}
//   dreamina login                                {"verification_uri":"…","user_code":"…","device_code":"…","interval":<s>,"expires_in":<s>}
//   dreamina login --device-code <code>           {"status":"pending"|"authorized"|"expired"}
//   dreamina credit                               {"credit":<n>,"vip_level":"…"}
//   dreamina submit --prompt <text> [--mode <m>] [--ratio <w:h>] [--resolution <r>] [--model <name>]
//                   [--count <n>] [--duration <s>] [--image <file>]…      {"submit_id":"…"}
//   dreamina query --submit-id <id> --output <folder>
//                                                 {"status":"queued"|"running"|"succeeded"|"failed","files":["…"],"error":"…"}
// Each answer is one JSON object on stdout; a failure exits non-zero with its message on stderr (exit
// code 2: not logged in).
// The stand-in's own parts: `dreamina approve <user code>` is the verification page's step (the user
// confirms the code shown); the login and the tasks are kept in $XDG_DATA_HOME/DreaminaStandIn
// (~/.local/share under Mono); a login starts with 100 credits and each picture costs one; a task runs on
// its first query and is drawn on the next: per requested picture the prompt's text on a plain background
// whose colour comes from the prompt, in the requested ratio, its long side 1024 px per "k" of the
// resolution.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace DreaminaCliStandIn;

public static class Program
{
    private const int StartingCredit = 100;
    private const int LoginSeconds = 600;
    private static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DreaminaStandIn");
    private static readonly string AccountPath = Path.Combine(Home, "account.json");

    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            Directory.CreateDirectory(Path.Combine(Home, "tasks"));
            var options = ReadOptions(args.Skip(1).ToArray());
            var answer = (args.FirstOrDefault() ?? string.Empty) switch
            {
                "version" => new JsonObject { ["version"] = typeof(Program).Assembly.GetName().Version!.ToString(3) },
                "login" => options.ContainsKey("device-code") ? PollLogin(Option(options, "device-code")) : StartLogin(),
                "approve" => Approve(args.ElementAtOrDefault(1) ?? string.Empty),
                "credit" => Credit(),
                "submit" => Submit(options),
                "query" => Query(Option(options, "submit-id"), Option(options, "output")),
                var other => throw new CliException(1, "unknown command: " + other)
            };
            Console.Out.Write(answer.ToJsonString() + "\n");
            return 0;
        }
        catch (CliException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return exception.ExitCode;
        }
    }

    private static JsonObject StartLogin()
    {
        var account = Load(AccountPath);
        var random = new Random();
        var userCode = new string(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray()).Insert(4, "-");
        var deviceCode = Guid.NewGuid().ToString("N");
        account["pending"] = new JsonObject
        {
            ["device_code"] = deviceCode,
            ["user_code"] = userCode,
            ["expires_utc"] = DateTime.UtcNow.AddSeconds(LoginSeconds).ToString("o"),
            ["approved"] = false
        };
        Save(AccountPath, account);
        var page = Path.Combine(Home, "verify.txt");
        File.WriteAllText(page, "Dreamina stand-in: confirm the code shown with `dreamina approve <user code>`.\n");
        // In the OAuth device flow these fields follow, verification_uri is the service's web
        // page; here it is a file: URI to the local note written just above.
        return new JsonObject
        {
            ["verification_uri"] = new Uri(page).AbsoluteUri,
            ["user_code"] = userCode,
            ["device_code"] = deviceCode,
            ["interval"] = 1,
            ["expires_in"] = LoginSeconds
        };
    }

    private static JsonObject Approve(string userCode)
    {
        var account = Load(AccountPath);
        if (account["pending"] is not JsonObject pending || !string.Equals((string?)pending["user_code"], userCode.Trim(), StringComparison.OrdinalIgnoreCase) || Expired(pending))
        {
            throw new CliException(1, "unknown or expired user code");
        }
        pending["approved"] = true;
        Save(AccountPath, account);
        return new JsonObject { ["approved"] = true };
    }

    private static JsonObject PollLogin(string deviceCode)
    {
        var account = Load(AccountPath);
        var status = account["pending"] is not JsonObject pending || (string?)pending["device_code"] != deviceCode || Expired(pending)
            ? "expired"
            : (bool)pending["approved"]! ? "authorized" : "pending";
        if (status == "authorized")
        {
            account.Remove("pending");
            account["logged_in"] = true;
            account["credit"] ??= StartingCredit;
            Save(AccountPath, account);
        }
        return new JsonObject { ["status"] = status };
    }

    private static JsonObject Credit()
    {
        var account = RequireLogin();
        return new JsonObject { ["credit"] = (int)account["credit"]!, ["vip_level"] = "free" };
    }

    private static JsonObject Submit(Dictionary<string, List<string>> options)
    {
        var account = RequireLogin();
        var prompt = Option(options, "prompt").Trim();
        var images = options.TryGetValue("image", out var list) ? list : [];
        if (prompt.Length == 0 && images.Count == 0)
        {
            throw new CliException(1, "a prompt or an image is required");
        }
        if (images.FirstOrDefault(image => !File.Exists(image)) is { } missing)
        {
            throw new CliException(1, "image not found: " + missing);
        }
        var ratio = Option(options, "ratio", "1:1");
        if (!TryParseRatio(ratio, out _, out _))
        {
            throw new CliException(1, "ratio must be <width>:<height>");
        }
        if (!int.TryParse(Option(options, "count", "1"), out var count) || count < 1)
        {
            throw new CliException(1, "count must be a positive number");
        }
        var credit = (int)account["credit"]!;
        if (credit < count)
        {
            throw new CliException(1, "insufficient credit: " + credit + " left, " + count + " needed");
        }
        account["credit"] = credit - count;
        Save(AccountPath, account);
        var id = Guid.NewGuid().ToString("N").Substring(0, 16);
        Save(TaskPath(id), new JsonObject
        {
            ["submit_id"] = id,
            ["prompt"] = prompt,
            ["ratio"] = ratio,
            ["resolution"] = Option(options, "resolution"),
            ["count"] = count,
            ["queries"] = 0
        });
        return new JsonObject { ["submit_id"] = id };
    }

    private static JsonObject Query(string id, string output)
    {
        RequireLogin();
        if (id.Length == 0 || !File.Exists(TaskPath(id)))
        {
            throw new CliException(1, "unknown submit id: " + id);
        }
        var task = Load(TaskPath(id));
        var queries = (int)task["queries"]! + 1;
        task["queries"] = queries;
        if (queries >= 2 && task["files"] is null)
        {
            try
            {
                task["files"] = new JsonArray(Draw(task, output).Select(file => (JsonNode)file).ToArray());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or ExternalException)
            {
                task["error"] = exception.Message;
            }
        }
        Save(TaskPath(id), task);
        return new JsonObject
        {
            ["status"] = task["error"] is not null ? "failed" : task["files"] is not null ? "succeeded" : "running",
            ["files"] = task["files"]?.DeepClone() ?? new JsonArray(),
            ["error"] = (string?)task["error"] ?? string.Empty
        };
    }

    // One picture per requested count: the prompt on a background coloured from it, "i/n" in a corner.
    private static string[] Draw(JsonObject task, string output)
    {
        Directory.CreateDirectory(output);
        TryParseRatio((string)task["ratio"]!, out var ratioWidth, out var ratioHeight);
        var resolution = (string)task["resolution"]!;
        var longSide = 1024 * (resolution.EndsWith("k", StringComparison.OrdinalIgnoreCase) && int.TryParse(resolution.TrimEnd('k', 'K'), out var k) && k is > 0 and <= 4 ? k : 1);
        var width = ratioWidth >= ratioHeight ? longSide : longSide * ratioWidth / ratioHeight;
        var height = ratioWidth >= ratioHeight ? longSide * ratioHeight / ratioWidth : longSide;
        var prompt = (string)task["prompt"]!;
        var count = (int)task["count"]!;
        var hash = prompt.Aggregate(17, (sum, c) => unchecked(sum * 31 + c));
        var background = Color.FromArgb(160 + (hash & 0x3F), 160 + ((hash >> 6) & 0x3F), 160 + ((hash >> 12) & 0x3F));
        var files = new string[count];
        for (var index = 0; index < count; index++)
        {
            using var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, height / 14f), GraphicsUnit.Pixel))
            using (var small = new Font(FontFamily.GenericSansSerif, Math.Max(8, height / 28f), GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.Clear(background);
                graphics.DrawString(prompt, font, Brushes.Black, new RectangleF(width * 0.08f, height * 0.08f, width * 0.84f, height * 0.84f), format);
                graphics.DrawString($"{index + 1}/{count}", small, Brushes.Black, width * 0.02f, height * 0.02f);
            }
            files[index] = Path.Combine(output, $"{task["submit_id"]}-{index + 1}.png");
            bitmap.Save(files[index], ImageFormat.Png);
        }
        return files;
    }

    private static JsonObject RequireLogin()
    {
        var account = Load(AccountPath);
        return account["logged_in"] is JsonNode loggedIn && (bool)loggedIn ? account : throw new CliException(2, "not logged in");
    }

    private static bool Expired(JsonObject pending) => DateTime.Parse((string)pending["expires_utc"]!, null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow;

    private static bool TryParseRatio(string ratio, out int width, out int height)
    {
        var parts = ratio.Split(':');
        width = height = 1;
        return parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height) && width > 0 && height > 0;
    }

    private static string TaskPath(string id) => Path.Combine(Home, "tasks", id + ".json");

    private static JsonObject Load(string path) => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();

    private static void Save(string path, JsonObject value) => File.WriteAllText(path, value.ToJsonString());

    // "--name value" pairs after the command; a name may repeat (--image).
    private static Dictionary<string, List<string>> ReadOptions(string[] args)
    {
        var options = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }
            var name = args[index].Substring(2);
            if (!options.TryGetValue(name, out var values))
            {
                options[name] = values = [];
            }
            values.Add(args[index + 1]);
        }
        return options;
    }

    private static string Option(Dictionary<string, List<string>> options, string name, string fallback = "") =>
        options.TryGetValue(name, out var values) && values.Count > 0 && values[0].Length > 0 ? values[0] : fallback;

    private sealed class CliException(int exitCode, string message) : Exception(message)
    {
        public int ExitCode { get; } = exitCode;
    }
}
