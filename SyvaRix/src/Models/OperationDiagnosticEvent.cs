/*
 * Carries the tags and counters of one operation's diagnostic report, and Normalize bounds them.
 * Each string is trimmed, cut to a per-field length, and replaced by an empty string if any
 * character falls outside ASCII letters, digits, underscore, hyphen and dot. Each number is
 * clamped to a fixed range.
 */
namespace SyvaRix.Models;

public sealed class OperationDiagnosticEvent
{
    public string Operation { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string FailureCode { get; set; } = string.Empty;
    public string Host { get; set; } = "powerpoint";
    public string HostVersion { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string BridgeMode { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    public int SelectedObjects { get; set; }
    public int UpdatedObjects { get; set; }
    public int CreatedObjects { get; set; }
    public int FailedObjects { get; set; }

    /// <summary>
    /// Example: a DurationMs of -5 becomes 0 and 250000 becomes 180000. Host keeps its default
    /// value because it already passes the character check.
    /// </summary>
    internal void Normalize()
    {
        Operation = NormalizeToken(Operation, 80);
        Outcome = NormalizeToken(Outcome, 32);
        FailureCode = NormalizeToken(FailureCode, 80);
        Host = NormalizeToken(Host, 32);
        HostVersion = NormalizeToken(HostVersion, 32);
        ClientVersion = NormalizeToken(ClientVersion, 64);
        BridgeMode = NormalizeToken(BridgeMode, 32);
        DurationMs = Math.Clamp(DurationMs, 0, 180000);
        SelectedObjects = Math.Clamp(SelectedObjects, 0, 10000);
        UpdatedObjects = Math.Clamp(UpdatedObjects, 0, 10000);
        CreatedObjects = Math.Clamp(CreatedObjects, 0, 10000);
        FailedObjects = Math.Clamp(FailedObjects, 0, 10000);
    }

    private static string NormalizeToken(string value, int maximumLength)
    {
        // Null counts as empty. Truncation happens before the character check, so a valid
        // 100-character Operation keeps its first 80 characters. A value such as "save slide" is
        // dropped whole because of the space rather than having the space stripped.
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length > maximumLength) normalized = normalized[..maximumLength];
        return normalized.All(character =>
            character is >= 'a' and <= 'z' ||
            character is >= 'A' and <= 'Z' ||
            character is >= '0' and <= '9' ||
            character is '_' or '-' or '.') ? normalized : string.Empty;
    }
}
