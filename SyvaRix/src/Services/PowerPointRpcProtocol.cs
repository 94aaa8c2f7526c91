/*
 * Builds JSON request envelopes for a presentation host process and checks reply envelopes before
 * reading a typed result. A request carries the protocol version, a message type that depends on
 * host kind, a correlation id, and a payload with host kind, process id, operation and arguments.
 * A reply is accepted only if it echoes the same version, matching response type, correlation id,
 * host kind and process id.
 */
using System;
using System.Text.Json;
using AlvoMex.Presentation;

namespace SyvaRix.Services;

internal static class PowerPointRpcProtocol
{
    internal const int ProtocolVersion = 2;

    internal static string CreateRequest(
        string operation,
        string correlationId,
        object? arguments,
        PresentationHostKind hostKind,
        int hostProcessId)
    {
        var protocolHost = PresentationHosts.ToProtocolValue(hostKind);
        return JsonSerializer.Serialize(new
        {
            protocolVersion = ProtocolVersion,
            type = hostKind == PresentationHostKind.PowerPoint ? "powerPointRequest" : "presentationRequest",
            correlationId,
            payload = new { hostKind = protocolHost, hostProcessId, operation, arguments }
        });
    }

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    internal static bool TryReadResult<T>(
        string json,
        string correlationId,
        PresentationHostKind expectedHostKind,
        int expectedProcessId,
        out T? result,
        out string error)
    {
        result = default;
        error = string.Empty;

        // Blank input returns false with error left empty, unlike an identity mismatch.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var envelope = document.RootElement;
            var expectedType = expectedHostKind == PresentationHostKind.PowerPoint
                ? "powerPointResponse"
                : "presentationResponse";
            // A non-positive expectedProcessId rejects every reply; a non-numeric protocolVersion
            // throws and ends in the catch instead.
            if (!envelope.TryGetProperty("protocolVersion", out var protocolVersion)
                || protocolVersion.GetInt32() != ProtocolVersion
                || !envelope.TryGetProperty("type", out var expectedTypeElement)
                || !string.Equals(expectedTypeElement.GetString(), expectedType, StringComparison.Ordinal)
                || !envelope.TryGetProperty("correlationId", out var expectedCorrelationElement)
                || !string.Equals(expectedCorrelationElement.GetString(), correlationId, StringComparison.Ordinal)
                || !envelope.TryGetProperty("hostKind", out var hostElement)
                || hostElement.ValueKind != JsonValueKind.String
                || !string.Equals(
                    hostElement.GetString(),
                    PresentationHosts.ToProtocolValue(expectedHostKind),
                    StringComparison.Ordinal)
                || !envelope.TryGetProperty("processId", out var processElement)
                || !processElement.TryGetInt32(out var actualProcessId)
                || expectedProcessId <= 0
                || actualProcessId != expectedProcessId
                || !envelope.TryGetProperty("payload", out var payload))
            {
                error = "host_identity_mismatch";
                return false;
            }

            // Error is read before checking success, so a failed call still passes the host's
            // message back.
            error = payload.TryGetProperty("error", out var errorElement)
            ? errorElement.GetString() ?? string.Empty
            : string.Empty;
            if (!payload.TryGetProperty("success", out var success) || !success.GetBoolean())
            {
                return false;
            }

            // A successful reply without a result, or with null, returns true with result left at
            // default.
            if (!payload.TryGetProperty("result", out var resultElement)
            || resultElement.ValueKind == JsonValueKind.Undefined
            || resultElement.ValueKind == JsonValueKind.Null)
            {
                return true;
            }

            result = JsonSerializer.Deserialize<T>(resultElement.GetRawText(), ReadOptions);
            return true;
        }
        catch
        {
            // Malformed JSON or a property of the wrong kind, such as a non-boolean success, ends
            // here; error keeps whatever was set before the throw.
            return false;
        }
    }
}
