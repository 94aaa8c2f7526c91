/*
 * Two result shapes for timeline edits: one carries an updated timeline state, the other a message
 * and a refresh delay.
 */
namespace SyvaRix.Services;

public sealed class AnimationTimelineMutationResult
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public AnimationTimelineState State { get; set; } = new();
}

public sealed class AnimationTimelineCommandResult
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 600 milliseconds.
    /// </summary>
    public int RefreshAfterMilliseconds { get; set; } = 600;
}
