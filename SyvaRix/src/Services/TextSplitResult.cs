/*
 * Tallies a text split run: objects selected, used as sources, created, deleted, skipped, locked
 * and failed. It also records the mode, host version and a failure code string.
 */
namespace SyvaRix.Services;

public sealed class TextSplitResult
{
    public int SelectedObjects { get; set; }

    public int SourceObjects { get; set; }

    public int CreatedObjects { get; set; }

    public int DeletedSourceObjects { get; set; }

    public int SkippedObjects { get; set; }

    public int LockedObjects { get; set; }

    public int FailedObjects { get; set; }

    public string Mode { get; set; } = string.Empty;

    public string HostVersion { get; set; } = string.Empty;

    public string FailureCode { get; set; } = string.Empty;
}
