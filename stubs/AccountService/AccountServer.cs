// Stand-in for the account service (sign-in by e-mail code, session, entitlement, beta invitations,
// logout, diagnostics upload) on 127.0.0.1. It keeps its users and sessions in memory. The code a
// sign-in needs is returned as previewCode, which the shell shows only for a loopback service.
// Every account is on the free tier, and no invitation code is accepted: beta access is never granted.
// Background removal (/v1/background-removal, the picture as base64 PNG in "image") answers the cut-out
// (BackgroundCutout) and the free tier's remaining removals today, and refuses past its daily quota.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using StandIns;

namespace AccountServiceStandIn;

public sealed class AccountServer : LoopbackHttpServer
{
    private readonly object _sync = new();
    private readonly Dictionary<string, string> _pendingCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Day, int Used)> _removals = new(StringComparer.OrdinalIgnoreCase);

    public AccountServer(int port = 0)
        : base(port)
    {
    }

    public int DiagnosticsReceived { get; private set; }

    protected override void Answer(HttpListenerContext context)
    {
        JsonObject reply;
        var status = 200;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? new JsonObject();
            var bearer = (context.Request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty).Trim();
            reply = Route(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body, bearer, ref status);
        }
        catch (JsonException)
        {
            status = 400;
            reply = Error("invalid_request", "请求格式不正确");
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private JsonObject Route(string method, string path, JsonObject body, string bearer, ref int status)
    {
        if (method != "POST")
        {
            status = 405;
            return Error("method_not_allowed", "只接受 POST");
        }
        lock (_sync)
        {
            switch (path)
            {
                case "/site/api/auth/code/send":
                    return SendCode(Text(body, "email"), ref status);
                case "/site/api/auth/code/verify":
                    return VerifyCode(Text(body, "email"), Text(body, "code"), ref status);
            }
            if (!_sessions.TryGetValue(bearer, out var email))
            {
                status = 401;
                return Error("session_invalid", "登录已失效，请重新登录");
            }
            switch (path)
            {
                case "/site/api/auth/session":
                    return Session(email, bearer, false);
                case "/v1/entitlements/resolve":
                    return new JsonObject { ["ok"] = true, ["tier"] = "free", ["status"] = "free", ["betaAccess"] = NoBetaAccess() };
                case "/site/api/beta-access/redeem":
                    status = 400;
                    return Error("beta_invite_invalid", "内测邀请码无效或已被使用");
                case "/site/api/auth/logout":
                    _sessions.Remove(bearer);
                    return new JsonObject { ["ok"] = true };
                case "/site/api/bralefen/operation-diagnostics":
                    DiagnosticsReceived += (body["events"] as JsonArray)?.Count ?? 0;
                    return new JsonObject { ["ok"] = true };
                case "/v1/background-removal":
                    return RemoveBackground(email, body, ref status);
            }
        }
        status = 404;
        return Error("not_found", "接口不存在");
    }

    private JsonObject SendCode(string email, ref int status)
    {
        if (!email.Contains('@'))
        {
            status = 400;
            return Error("invalid_email", "请输入正确的邮箱地址");
        }
        var code = RandomDigits(6);
        _pendingCodes[email] = code;
        return new JsonObject
        {
            ["ok"] = true,
            ["purpose"] = _users.Contains(email) ? "login" : "register",
            ["resendInSeconds"] = 60,
            ["previewCode"] = code
        };
    }

    private JsonObject VerifyCode(string email, string code, ref int status)
    {
        if (!_pendingCodes.TryGetValue(email, out var expected) || expected != code)
        {
            status = 400;
            return Error("code_invalid", "验证码错误或已过期");
        }
        _pendingCodes.Remove(email);
        var isNewUser = _users.Add(email);
        var token = RandomDigits(32);
        _sessions[token] = email;
        return Session(email, token, isNewUser);
    }

    private JsonObject RemoveBackground(string email, JsonObject body, ref int status)
    {
        const int freeDailyQuota = 3;
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var used = _removals.TryGetValue(email, out var removals) && removals.Day == day ? removals.Used : 0;
        if (used >= freeDailyQuota)
        {
            status = 429;
            return Error("background_removal_quota_exceeded", "今日扣图次数已用完");
        }
        byte[] cutout;
        try
        {
            cutout = BackgroundCutout.Cut(Convert.FromBase64String(body["image"]?.GetValue<string>() ?? string.Empty));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidOperationException)
        {
            status = 400;
            return Error("invalid_image", "图片无法读取");
        }
        _removals[email] = (day, used + 1);
        return new JsonObject { ["ok"] = true, ["image"] = Convert.ToBase64String(cutout), ["remainingToday"] = freeDailyQuota - used - 1 };
    }

    private static JsonObject Session(string email, string token, bool isNewUser) => new()
    {
        ["ok"] = true,
        ["email"] = email,
        ["sessionToken"] = token,
        ["isNewUser"] = isNewUser,
        ["user"] = new JsonObject { ["email"] = email, ["username"] = email.Split('@')[0], ["accountId"] = "acct-" + email }
    };

    private static JsonObject NoBetaAccess() => new() { ["status"] = "none", ["scopes"] = new JsonArray(), ["message"] = "当前账号没有内测资格" };

    private static JsonObject Error(string code, string message) => new() { ["ok"] = false, ["error"] = code, ["message"] = message };

    private static string Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim().ToLowerInvariant() : string.Empty;

    private static string RandomDigits(int count)
    {
        var bytes = new byte[count];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }
        return new string(bytes.Select(value => (char)('0' + (value % 10))).ToArray());
    }
}
