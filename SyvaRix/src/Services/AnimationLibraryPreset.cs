/*
 * Mutable description of one reusable animation preset. It carries effect identity and timing, an
 * exit flag, a usage count, and the presentations, locations, slides and objects it was gathered
 * from.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed class AnimationLibraryPreset
{
    public string Id { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public int EffectType { get; set; }

    /// <summary>
    /// Trigger starts at 1 rather than 0.
    /// </summary>
    public int Trigger { get; set; } = 1;

    public string TriggerName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 0.5 rather than zero, so a preset built without timing still has a non-zero
    /// duration.
    /// </summary>
    public double Duration { get; set; } = 0.5;

    public double Delay { get; set; }

    public bool IsExit { get; set; }

    public int Direction { get; set; }

    /// <summary>
    /// Starts at 1 rather than 0, and the source lists below start empty rather than null.
    /// </summary>
    public int UsageCount { get; set; } = 1;

    public string Source { get; set; } = string.Empty;

    public List<string> SourcePresentations { get; set; } = new();

    public List<string> SourceLocations { get; set; } = new();

    public List<int> SourceSlides { get; set; } = new();

    public List<string> SourceObjects { get; set; } = new();

    public bool IsBuiltIn { get; set; }
}
