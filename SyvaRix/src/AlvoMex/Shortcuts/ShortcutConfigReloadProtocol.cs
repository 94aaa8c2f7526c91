/*
 * Answers a shortcut configuration reload request by pulling fields out of the request text with
 * regular expressions and returning a JSON response string. Checks run in a fixed order: protocol
 * version, message type, shortcut schema version, and then the caller's reload delegate. The first
 * failure decides the error code and whether a restart is required. The correlation id is read
 * before any check, so every response echoes it.
 */
using System;
using System.Text.RegularExpressions;

namespace AlvoMex.Shortcuts
{
    public static class ShortcutConfigReloadProtocol
    {
        public const int ProtocolVersion = 2;

        public static string Handle(string request, Func<bool> reload)
        {
            // Only letters, digits, "_", "." and "-" are captured, so the id can be placed in the
            // response without escaping. Any other id comes back empty.
            string correlationId = ReadJsonString(request, "correlationId");
            // A missing or unparsable number reads as -1, which never equals the version, so it is
            // reported as a version mismatch.
            if (ReadJsonInt(request, "protocolVersion") != ProtocolVersion)
                return Response(false, correlationId, "protocol_version_mismatch", true);
            if (!string.Equals(ReadJsonString(request, "type"), "shortcutConfigReload", StringComparison.Ordinal))
                return Response(false, correlationId, "unknown_message_type", false);
            if (ReadJsonInt(request, "schemaVersion") != ShortcutSharedConfigStore.CurrentSchemaVersion)
                return Response(false, correlationId, "shortcut_schema_mismatch", true);

            bool success = false;
            // A null delegate, a false result and an exception all count as failure.
            try { success = reload != null && reload(); } catch { }
            if (!success)
                return Response(false, correlationId, "shortcut_config_unavailable", true);

            return Response(true, correlationId, string.Empty, false);
        }

        private static int ReadJsonInt(string json, string property)
        {
            if (string.IsNullOrEmpty(json))
                return -1;

            // Matches the first occurrence of the quoted property name anywhere in the text,
            // including inside nested objects.
            Match match = Regex.Match(
                json,
                "\\\"" + Regex.Escape(property) + "\\\"\\s*:\\s*(-?\\d+)");

            int value;
            return match.Success && int.TryParse(match.Groups[1].Value, out value)
                ? value
                : -1;
        }

        private static string ReadJsonString(string json, string property)
        {
            if (string.IsNullOrEmpty(json))
                return string.Empty;

            Match match = Regex.Match(
                json,
                "\\\"" + Regex.Escape(property) + "\\\"\\s*:\\s*\\\"([A-Za-z0-9_.-]*)\\\"");

            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        private static string Response(
            bool ok,
            string correlationId,
            string error,
            bool restartRequired)
        {
            // ok is written both inside the payload and at the top level. The error values are
            // fixed literals, and the correlation id is limited to safe characters, so no escaping
            // is done here.
            return "{\"protocolVersion\":" + ProtocolVersion +
                ",\"type\":\"response\"" +
                ",\"correlationId\":\"" + correlationId + "\"" +
                ",\"payload\":{" +
                "\"ok\":" + (ok ? "true" : "false") +
                ",\"error\":\"" + error + "\"" +
                ",\"restartRequired\":" + (restartRequired ? "true" : "false") +
                "},\"ok\":" + (ok ? "true" : "false") + "}";
        }
    }
}
