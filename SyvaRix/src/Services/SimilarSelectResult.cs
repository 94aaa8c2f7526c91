/*
 * Carries the result of a similar-item selection.
 */
#nullable enable

namespace SyvaRix.Services;

public sealed record SimilarSelectResult(
    SimilarSelectMode Mode,
    int Count,
    bool FoundSimilar);
