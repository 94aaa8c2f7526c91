/*
 * Mutable result record for an animation library scan. It holds a success flag with error text,
 * counters for presentations, slides, effects, duplicate groups and skipped items, a truncation
 * flag, elapsed time and the collected presets.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationDocumentLibraryState
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int PresentationCount { get; set; }

    public int ScannedPresentationCount { get; set; }

    public int SlideCount { get; set; }

    public int TotalEffects { get; set; }

    public int DuplicateGroupCount { get; set; }

    public int SkippedPresentations { get; set; }

    public int SkippedSlides { get; set; }

    public int SkippedEffects { get; set; }

    public bool Truncated { get; set; }

    public long ElapsedMilliseconds { get; set; }

    /// <summary>
    /// Starts as an empty list, so a freshly constructed result reports no presets instead of null.
    /// </summary>
    public List<AnimationLibraryPreset> Items { get; set; } = new();
}
