/*
 * Defines immutable result records for Bralefen service calls, plus an exception that carries an
 * error code string and an integer status code alongside its message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SyvaRix.Services;

internal sealed record BralefenLoginCodeResult(int ResendInSeconds, string PreviewCode, string Purpose);

internal sealed record BralefenAccountSyncResult(bool Ok, string Message);

internal sealed record BralefenBetaInviteResult(bool Ok, string Message, string Status, IReadOnlyList<string> Scopes);

internal sealed record BralefenBackgroundRemovalResult(byte[] Picture, int? RemainingToday);

internal sealed class BralefenApiException : InvalidOperationException
{
    public BralefenApiException(string errorCode, string message, int statusCode)
        : base(message)
    {
        // A null error code is stored as an empty string, so callers can read ErrorCode without a
        // null check.
        ErrorCode = errorCode ?? string.Empty;
        StatusCode = statusCode;
    }

    public string ErrorCode { get; }

    public int StatusCode { get; }
}
