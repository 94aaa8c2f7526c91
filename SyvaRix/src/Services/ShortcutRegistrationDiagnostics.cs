/*
 * Reads a registration snapshot out of a backend status JSON object as a timestamp and a map from
 * key data to error number. A missing or wrongly typed top-level field returns the shared
 * Unavailable instance, while a malformed binding entry is skipped without dropping the others.
 */
using System.Text.Json;

namespace SyvaRix.Services;

/// <summary>Backend-supplied snapshot from the most recent adapter startup or rebind attempt.</summary>
internal sealed record ShortcutRegistrationDiagnostics(
    string CheckedAtUtc,
    IReadOnlyDictionary<int, int> Results)
{
    /// <summary>
    /// Shared empty snapshot; its empty timestamp and empty results make Build treat results as not
    /// current.
    /// </summary>
    internal static readonly ShortcutRegistrationDiagnostics Unavailable = new(string.Empty, new Dictionary<int, int>());

    // Only the key data and Win32 error number of each binding are read.
    internal static ShortcutRegistrationDiagnostics Parse(JsonElement status)
    {
        if (!status.TryGetProperty("objectHotKeyDiagnostics", out JsonElement diagnostics) ||
            diagnostics.ValueKind != JsonValueKind.Object ||
            !diagnostics.TryGetProperty("checkedAtUtc", out JsonElement checkedAt) ||
            checkedAt.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParse(checkedAt.GetString(), out DateTimeOffset parsedCheckedAt) ||
            !diagnostics.TryGetProperty("bindings", out JsonElement bindings) ||
            bindings.ValueKind != JsonValueKind.Array)
        {
            return Unavailable;
        }

        Dictionary<int, int> results = new();
        foreach (JsonElement binding in bindings.EnumerateArray())
        {
            if (binding.ValueKind != JsonValueKind.Object ||
                !binding.TryGetProperty("keyData", out JsonElement keyDataElement) ||
                keyDataElement.ValueKind != JsonValueKind.Number ||
                !keyDataElement.TryGetInt32(out int keyData) ||
                !binding.TryGetProperty("errorCode", out JsonElement errorElement) ||
                errorElement.ValueKind != JsonValueKind.Number ||
                !errorElement.TryGetInt32(out int errorCode))
            {
                continue;
            }

            // The low 16 bits must be a key code from 1 to 255. For example, keyData 0x20041 gives
            // 0x41 and is stored under the full 0x20041, so Build's lookups by modified key can
            // match.
            int keyCode = keyData & 0xFFFF;
            if (keyCode is <= 0 or > 0xFF)
            {
                continue;
            }

            // A repeated keyData overwrites the earlier entry, so the last one wins.
            results[keyData] = errorCode;
        }

        // The time is normalized to UTC in round-trip "o" format before it is stored.
        return new ShortcutRegistrationDiagnostics(parsedCheckedAt.ToUniversalTime().ToString("o"), results);
    }
}
