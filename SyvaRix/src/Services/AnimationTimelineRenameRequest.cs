/*
 * Request to give the shape with ShapeId a new name; Name defaults to empty.
 */
namespace SyvaRix.Services;

public sealed class AnimationTimelineRenameRequest
{
    public int ShapeId { get; set; }

    public string Name { get; set; } = string.Empty;
}
