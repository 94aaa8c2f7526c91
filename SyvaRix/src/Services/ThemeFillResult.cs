/*
 * Reports a theme fill run. It records the slot key and a brightness-cycling flag, counts of
 * selected, updated and failed objects, and separate fill, line and text object counts.
 */
namespace SyvaRix.Services;

public sealed class ThemeFillResult
{
    public bool CycleBrightness { get; set; }

    public string SlotKey { get; set; } = string.Empty;

    public int SelectedObjects { get; set; }

    public int UpdatedObjects { get; set; }

    public int FailedObjects { get; set; }

    public int FillObjects { get; set; }

    public int LineObjects { get; set; }

    public int TextObjects { get; set; }
}
