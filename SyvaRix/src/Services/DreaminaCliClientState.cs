/*
 * Holds an immutable snapshot of the Dreamina command-line client: install and busy flags, paths,
 * status, the last submission with its output or error, device-login codes, credits and file
 * lists. The extra properties are init-only, so an object initializer or a with expression can set
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace SyvaRix.Services;

internal sealed record DreaminaCliClientState(
    bool Installed,
    bool Busy,
    string ExecutablePath,
    string OutputDirectory,
    string Status,
    string Version,
    string LastSubmitId,
    string LastOutput,
    string LastError,
    string LoginVerificationUri,
    string LoginUserCode,
    string LoginDeviceCode,
    string CreditSummary,
    IReadOnlyList<string> RecentFiles,
    IReadOnlyList<string> InputImages,
    string LastResultImage)
{
    public bool ConnectionChecked { get; init; }
    public bool Connected { get; init; }
    public bool Authorized { get; init; }
    /// <summary>
    /// VipLevel, Tasks and InputSourceLabel default to empty values rather than null when a creator
    /// leaves them out.
    /// </summary>
    public string VipLevel { get; init; } = string.Empty;
    public IReadOnlyList<DreaminaTaskClientState> Tasks { get; init; } = Array.Empty<DreaminaTaskClientState>();
    public string InputSourceLabel { get; init; } = string.Empty;
}
