/*
 * Counts selected, text-frame, updated and failed objects for a wrap toggle, along with an enabled
 * flag.
 */
namespace SyvaRix.Services;

public sealed class TextWrapToggleResult
{
    public int SelectedObjects { get; set; }

    public int TextFrameObjects { get; set; }

    public int UpdatedObjects { get; set; }

    public int FailedObjects { get; set; }

    public bool Enabled { get; set; }
}
