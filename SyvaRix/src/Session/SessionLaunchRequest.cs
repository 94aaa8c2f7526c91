/*
 * Builds, serializes and parses the request that opens a UI surface for a presentation host, and
 * writes size-capped session logs. A request comes either from "--key value" command-line
 * arguments through Parse or from a JSON "activate" message through TryParseMessage. ToMessage
 * produces that same JSON shape. Both parse paths finish in Normalize, so callers get a lowercase
 * known surface, a trimmed feature id and a non-empty anchor. PowerPoint is the only host either
 * path accepts.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AlvoMex.Presentation;

namespace SyvaRix.Session;

/// <summary>
/// Messages go to a BoundedBackgroundLog built with WriteBatch as its sink, and WriteBatch does the
/// file I/O.
/// </summary>
internal static class SessionDiagnostics
{
    public static void Write(string message)
    {
        Writer.Write(message);
    }

    private static readonly AlvoMex.Diagnostics.BoundedBackgroundLog Writer =
        new(WriteBatch, true, 256);

    private static void WriteBatch(string batch)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlvoMex", "Logs");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "session.log");
        // The size check runs before the append, so session.log can pass 2 MiB by one batch before
        // it is rotated.
        if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
        {
            var previous = Path.Combine(directory, "session.previous.log");
            // Rotation overwrites session.previous.log, so only one older file is kept, and the
            // batch then starts a fresh session.log.
            File.Move(path, previous, true);
        }

        File.AppendAllText(path, batch);
    }

    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
}

internal sealed record SessionLaunchRequest(string Surface, string FeatureId, int PowerPointProcessId, long OwnerWindow, Point Anchor)
{
    public const int ProtocolVersion = 2;

    public PresentationHostKind HostKind { get; init; } = PresentationHostKind.PowerPoint;

    /// <summary>
    /// This is an alias of the positional PowerPointProcessId, so both names always carry the same
    /// value.
    /// </summary>
    public int HostProcessId => PowerPointProcessId;

    public int UiProcessId { get; init; }

    public static SessionLaunchRequest Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length; index++)
        {
            var token = args[index];
            // Only a "--key" followed by a non-flag token is a pair. For ["--feature",
            // "--surface", "radial"], "--feature" is skipped and surface becomes "radial". A
            // trailing flag and stray values are ignored.
            if (!token.StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // The "--" prefix is stripped from the key, and the pre-increment consumes the value
            // so the loop does not read it as a token. A repeated key keeps its last value.
            values[token[2..]] = args[++index];
        }

        var surface = Value(values, "surface", "settings");
        var featureId = Value(values, "feature", string.Empty);
        // ParseHost throws for any host other than PowerPoint, so unlike TryParseMessage this path
        // can fail with an exception.
        var hostKind = ParseHost(Value(values, "host", "powerpoint"));
        // "host-pid" takes precedence over "ppt-pid". Text that fails to parse leaves the number
        // at 0.
        _ = int.TryParse(Value(values, "host-pid", Value(values, "ppt-pid", "0")), out var pid);
        _ = long.TryParse(Value(values, "owner-hwnd", "0"), out var hwnd);
        _ = int.TryParse(Value(values, "ui-pid", "0"), out var uiPid);
        // A missing anchor defaults to the current cursor position, formatted as text and parsed
        // back.
        _ = int.TryParse(Value(values, "anchor-x", Cursor.Position.X.ToString()), out var x);
        _ = int.TryParse(Value(values, "anchor-y", Cursor.Position.Y.ToString()), out var y);
        return Normalize(new SessionLaunchRequest(surface, featureId, pid, hwnd, new Point(x, y))
        {
            HostKind = hostKind,
            UiProcessId = Math.Max(0, uiPid)
        });
    }

    public string ToMessage()
    {
        // Each call generates a new requestId, so serializing the same request twice yields
        // different messages.
        return JsonSerializer.Serialize(new
        {
            protocolVersion = ProtocolVersion,
            type = "activate",
            requestId = Guid.NewGuid().ToString("N"),
            payload = new
            {
                surface = Surface,
                featureId = FeatureId,
                hostKind = PresentationHosts.ToProtocolValue(HostKind),
                hostProcessId = HostProcessId,
                powerPointProcessId = PowerPointProcessId,
                ownerWindow = OwnerWindow,
                uiProcessId = UiProcessId,
                anchorX = Anchor.X,
                anchorY = Anchor.Y
            }
        });
    }

    public static bool TryParseMessage(string message, out SessionLaunchRequest request, out string error)
    {
        // A radial request at the cursor is preset so the out value is set on every path. Both
        // cursorRadial commands return it as is, without Normalize.
        request = new SessionLaunchRequest("radial", string.Empty, 0, 0, Cursor.Position);
        error = string.Empty;
        if (message.Equals("cursorRadial:toggle", StringComparison.OrdinalIgnoreCase) ||
            message.Equals("cursorRadial:show", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            // A protocolVersion that is not an integer makes GetInt32 throw, which the catch below
            // reports as "invalid_json" rather than "unsupported_protocol".
            if (!root.TryGetProperty("protocolVersion", out var version) || version.GetInt32() != ProtocolVersion)
            {
                error = "unsupported_protocol";
                return false;
            }

            if (!root.TryGetProperty("type", out var type) || !string.Equals(type.GetString(), "activate", StringComparison.OrdinalIgnoreCase) ||
                !root.TryGetProperty("payload", out var payload))
            {
                error = "invalid_message";
                return false;
            }

            // A missing or non-string hostKind counts as "powerpoint".
            if (!TryParseSupportedHost(Text(payload, "hostKind", "powerpoint"), out var hostKind))
            {
                error = "unsupported_host";
                return false;
            }

            var hostProcessId = Number(payload, "hostProcessId");
            // The older powerPointProcessId field is read when hostProcessId is absent, not an
            // int, or not positive.
            if (hostProcessId <= 0)
            {
                hostProcessId = Number(payload, "powerPointProcessId");
            }
            request = Normalize(new SessionLaunchRequest(
                Text(payload, "surface", "settings"),
                Text(payload, "featureId", string.Empty),
                hostProcessId,
                LongNumber(payload, "ownerWindow"),
                new Point(Number(payload, "anchorX"), Number(payload, "anchorY")))
            {
                HostKind = hostKind,
                UiProcessId = Math.Max(0, Number(payload, "uiProcessId"))
            });
            return true;
        }
        catch
        {
            error = "invalid_json";
            return false;
        }
    }

    /// <summary>
    /// Example: " Radial " becomes "radial", while "menu" becomes "settings". An anchor of exactly
    /// (0,0) is treated as unset and replaced by the cursor, and an Unknown host becomes
    /// PowerPoint.
    /// </summary>
    private static SessionLaunchRequest Normalize(SessionLaunchRequest request)
    {
        var surface = request.Surface.Trim().ToLowerInvariant();
        if (surface is not ("tray" or "radial" or "settings" or "feature" or "material" or "command"))
        {
            surface = "settings";
        }

        var anchor = request.Anchor == Point.Empty ? Cursor.Position : request.Anchor;
        var host = request.HostKind == PresentationHostKind.Unknown ? PresentationHostKind.PowerPoint : request.HostKind;
        return request with
        {
            Surface = surface,
            FeatureId = request.FeatureId.Trim(),
            Anchor = anchor,
            HostKind = host
        };
    }

    private static string Value(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        // Whitespace-only values count as missing and get the fallback.
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    private static PresentationHostKind ParseHost(string value)
    {
        return TryParseSupportedHost(value, out var host)
            ? host
            : throw new ArgumentException("Unsupported presentation host: " + value, nameof(value));
    }

    private static bool TryParseSupportedHost(string value, out PresentationHostKind hostKind)
    {
        // A parse failure or any host other than PowerPoint yields Unknown and false.
        var parsed = PresentationHosts.TryParse(value, out var host) && host == PresentationHostKind.PowerPoint ? host : PresentationHostKind.Unknown;
        hostKind = parsed;
        return parsed == PresentationHostKind.PowerPoint;
    }

    private static string Text(JsonElement element, string name, string fallback)
    {
        // A property of another JSON kind, such as a number, falls back just as a missing one
        // does.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    }

    private static int Number(JsonElement element, string name)
    {
        // Non-integer values or values outside the int range read as 0, and Number's callers treat
        // 0 as unset.
        return element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;
    }

    private static long LongNumber(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;
    }
}
