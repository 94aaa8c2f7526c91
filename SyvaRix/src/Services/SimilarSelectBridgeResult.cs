/*
 * Immutable value record for a similar-select outcome, with three flags, a count and two text
 * fields.
 */
namespace SyvaRix.Services;

internal sealed record SimilarSelectBridgeResult(
    bool Available,
    bool Success,
    bool FoundSimilar,
    int Count,
    string Mode,
    string Label)
{
    /// <summary>
    /// Shared default instance: every flag false, the count zero and both strings empty.
    /// </summary>
    public static readonly SimilarSelectBridgeResult Unavailable = new(false, false, false, 0, string.Empty, string.Empty);
}
