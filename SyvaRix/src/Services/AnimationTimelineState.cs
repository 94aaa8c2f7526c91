/*
 * Mutable snapshot of one slide's animation timeline. It holds slide identity, the selected
 * shapes, a revision string, the animation clipboard status and the effect rows, along with a
 * success flag and error text.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationTimelineState
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int SlideId { get; set; }

    public int SlideNumber { get; set; }

    public int SelectedShapeId { get; set; }

    public List<int> SelectedShapeIds { get; set; } = new();

    public string SlideName { get; set; } = string.Empty;

    public string SelectedShapeName { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 1.0 rather than zero, so an empty timeline still has a non-zero total length.
    /// </summary>
    public double TotalDuration { get; set; } = 1.0;

    public bool NativeTimelineAvailable { get; set; }

    public string Revision { get; set; } = string.Empty;

    public bool HasAnimationClipboard { get; set; }

    public string AnimationClipboardSource { get; set; } = string.Empty;

    public int AnimationClipboardEffectCount { get; set; }

    public bool AnimationClipboardTruncated { get; set; }

    public List<AnimationTimelineItem> Items { get; set; } = new();
}
