/*
 * Immutable record describing one task's settings, Phase and Status, source details, result
 * images, UTC creation time and whether cancellation is allowed.
 */
using System;
using System.Collections.Generic;

namespace SyvaRix.Services;

internal sealed record DreaminaTaskClientState(
    string Id,
    string Title,
    string Prompt,
    string Mode,
    string Phase,
    string Status,
    string SourceLabel,
    int SourceCount,
    string Ratio,
    string Model,
    string Resolution,
    int GenerateNum,
    string? ResultImage,
    IReadOnlyList<string> ResultImages,
    DateTime CreatedAtUtc,
    bool CanCancel);
