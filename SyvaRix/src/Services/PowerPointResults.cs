namespace SyvaRix.Services;

// Results of the PowerPointService jobs, as the shell, the bridge and the add-in's RPC read them.
public sealed class PowerPointConnectionReport
{
    private readonly List<PowerPointConnectionStep> _steps = new();

    public int PowerPointProcessCount { get; set; }

    public bool PowerPointProcessFound { get; set; }

    public bool PowerPointForeground { get; set; }

    public IntPtr WindowHandle { get; set; }

    public bool VisibleWindowFound { get; set; }

    public bool ComConnected { get; set; }

    public bool Repaired { get; set; }

    public bool ActiveWindowReady { get; set; }

    public bool SelectionReady { get; set; }

    public bool Connected { get; set; }

    public string Summary { get; set; } = string.Empty;

    public string[] Recommendations { get; set; } = Array.Empty<string>();

    public IReadOnlyList<PowerPointConnectionStep> Steps => _steps;

    public void AddStep(bool ok, string title, string hint)
    {
        _steps.Add(new PowerPointConnectionStep(ok, title, hint));
    }
}

public sealed record PowerPointConnectionStep(bool Ok, string Title, string Hint);

public sealed class ThemeApplyResult
{
    public int UpdatedSlots { get; set; }

    public int UpdatedMasters { get; set; }

    public int ReassignedSlides { get; set; }

    public int DeletedMasters { get; set; }

    public int ReplacedObjects { get; set; }

    public int SkippedObjects { get; set; }

    public int ConflictingMappings { get; set; }
}

public sealed class UniformSizeResult
{
    public int SelectedObjects { get; set; }

    public int ReferenceIndex { get; set; }

    public int UpdatedObjects { get; set; }

    public int FailedObjects { get; set; }

    public int AspectRatioUnlockedObjects { get; set; }

    public int DimensionMismatchObjects { get; set; }

    public string Mode { get; set; } = string.Empty;

    public string HostVersion { get; set; } = string.Empty;

    public string FailureCode { get; set; } = string.Empty;
}

public sealed class CropExtraResult
{
    public int SelectedObjects { get; set; }

    public int InsideObjects { get; set; }

    public int OutOfBoundsObjects { get; set; }

    public int DeletedOutsideObjects { get; set; }

    public int CroppedObjects { get; set; }

    public int FailedObjects { get; set; }
}

public sealed class VisibilityResult
{
    public string Mode { get; set; } = string.Empty;

    public int SelectedObjects { get; set; }

    public int TotalObjects { get; set; }

    public int UpdatedObjects { get; set; }

    public int FailedObjects { get; set; }
}

public sealed class SlideSnapshotResult
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }
}

public sealed class OriginalPictureClipboardResult
{
    public bool Success { get; set; }

    public string? Error { get; set; } = string.Empty;

    public int SelectedObjects { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public string Source { get; set; } = string.Empty;

    public string Format { get; set; } = string.Empty;
}

public sealed class OriginalPicturePayload
{
    public byte[] Bytes { get; set; } = Array.Empty<byte>();

    public string Extension { get; set; } = string.Empty;
}
