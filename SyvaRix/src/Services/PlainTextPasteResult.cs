/*
 * Reports success for a plain-text paste and whether text was present.
 */
namespace SyvaRix.Services;

public sealed class PlainTextPasteResult
{
    public bool Success { get; set; }

    public bool HasText { get; set; }
}
