/*
 * Counts selected objects and text-box objects, and flags whether the selection was updated or
 * cleared.
 */
namespace SyvaRix.Services;

public sealed class TextBoxSelectionFilterResult
{
    public int SelectedObjects { get; set; }

    public int TextBoxObjects { get; set; }

    public bool SelectionUpdated { get; set; }

    public bool SelectionCleared { get; set; }
}
