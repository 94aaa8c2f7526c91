/*
 * Data shapes for a layer pane that lists the shapes of one slide. The pane state holds slide
 * identity, shape count, a truncation flag, a revision string, elapsed time and one entry per
 * shape. There are also requests to reorder or batch-rename shapes by ID, and a mutation result
 * that carries a pane state.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationTimelineLayerPaneState
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int SlideId { get; set; }

    public int SlideNumber { get; set; }

    public string SlideName { get; set; } = string.Empty;

    public int TotalShapeCount { get; set; }

    public bool Truncated { get; set; }

    public string Revision { get; set; } = string.Empty;

    public int ElapsedMilliseconds { get; set; }

    public List<AnimationTimelineLayerItem> Items { get; set; } = new();
}

public sealed class AnimationTimelineLayerItem
{
    public int ShapeId { get; set; }

    public string Name { get; set; } = string.Empty;

    public int ShapeType { get; set; }

    public string ShapeTypeName { get; set; } = string.Empty;

    public int ZOrderPosition { get; set; }

    public bool HasAnimation { get; set; }

    public int AnimationCount { get; set; }

    public bool Selected { get; set; }
}

public sealed class AnimationTimelineLayerReorderRequest
{
    public string Mode { get; set; } = string.Empty;

    public List<int> ShapeIds { get; set; } = new();
}

public sealed class AnimationTimelineLayerBatchRenameRequest
{
    public List<int> ShapeIds { get; set; } = new();

    public string BaseName { get; set; } = string.Empty;

    /// <summary>
    /// StartNumber starts at 1 and Digits at 2 unless the caller sets them.
    /// </summary>
    public int StartNumber { get; set; } = 1;

    public int Digits { get; set; } = 2;
}

public sealed class AnimationTimelineLayerMutationResult
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a default instance, so a result built without assigning State still exposes a
    /// non-null state.
    /// </summary>
    public AnimationTimelineLayerPaneState State { get; set; } = new();
}
