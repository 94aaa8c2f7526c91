/*
 * Immutable record carrying one submission's parameters; only Prompt may be null, and Images is
 * read-only.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

internal sealed record DreaminaSubmitRequest(
    string Mode,
    string? Prompt,
    string Ratio,
    string Resolution,
    string Model,
    int GenerateNum,
    int Duration,
    IReadOnlyList<string> Images);
