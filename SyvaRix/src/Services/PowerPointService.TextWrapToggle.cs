/*
 * Toggles word wrap across the selected shapes, and also holds helpers that read clipboard text
 * and insert or paste plain text into a PowerPoint selection. The toggle first expands the
 * selection into shapes that have text frames, going into groups. The first candidate whose wrap
 * state can be read sets the target to the opposite of that state. Every candidate is then set to
 * the target, and the result records the selected, candidate, updated and failed counts.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public TextWrapToggleResult ToggleSelectedTextWrap()
    {
        var result = new TextWrapToggleResult();
        var selectedShapes = GetSelectedShapes();
        result.SelectedObjects = selectedShapes.Count;

        var candidates = new List<object>();
        bool? targetEnabled = null;
        foreach (var shape in selectedShapes)
        {
            CollectTextWrapCandidates(shape, candidates);
        }

        foreach (var candidate in candidates)
        {
            // If the first readable candidate wraps, every candidate is set not to wrap, even
            // those that already do not. Unreadable candidates before it are skipped.
            if (!targetEnabled.HasValue && TryReadWordWrap(candidate, out var enabled))
            {
                targetEnabled = !enabled;
                break;
            }
        }

        result.TextFrameObjects = candidates.Count;
        // If no wrap state can be read, nothing is changed and Enabled keeps its default value.
        if (!targetEnabled.HasValue)
        {
            return result;
        }

        result.Enabled = targetEnabled.Value;
        foreach (var candidate in candidates)
        {
            if (TrySetWordWrap(candidate, targetEnabled.Value))
            {
                result.UpdatedObjects++;
            }
            else
            {
                // A failed set is counted, and the remaining candidates are still tried.
                result.FailedObjects++;
            }
        }
        return result;
    }

    private static void CollectTextWrapCandidates(object shapeObject, List<object> candidates)
    {
        dynamic shape = shapeObject;
        // A group is never a candidate itself; only its members are, at any depth. If the member
        // list cannot be read, nothing is added.
        if (TryIsGroupShape(shapeObject))
        {
            try
            {
                dynamic groupItems = shape.GroupItems;
                int itemCount = Convert.ToInt32(groupItems.Count);
                for (int index = 1; index <= itemCount; index++)
                {
                    CollectTextWrapCandidates(groupItems.Item(index), candidates);
                }
            }
            catch
            {
            }
            return;
        }

        if (TryHasTextFrame(shapeObject))
        {
            candidates.Add(shapeObject);
        }
    }

    private static bool TryIsGroupShape(object shapeObject)
    {
        const int msoGroup = 6;
        dynamic shape = shapeObject;
        try
        {
            return Convert.ToInt32(shape.Type) == msoGroup;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadClipboardUnicodeText(out string text)
    {
        text = string.Empty;
        try
        {
            text = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
            // Empty clipboard text counts as a failure, the same as a read error.
            return !string.IsNullOrEmpty(text);
        }
        catch
        {
            text = string.Empty;
            return false;
        }
    }

    private static bool IsPowerPointTextSelection(dynamic selection)
    {
        const int ppSelectionText = 3;
        try
        {
            return Convert.ToInt32(selection.Type) == ppSelectionText;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryInsertTextIntoSelection(dynamic selection, string text)
    {
        // TextRange is tried first. TextRange2 is used if the assignment through TextRange throws.
        try
        {
            selection.TextRange.Text = text;
            return true;
        }
        catch
        {
        }

        try
        {
            selection.TextRange2.Text = text;
            return true;
        }
        catch
        {
        }

        return false;
    }

    private bool TryPastePlainTextInPowerPoint()
    {
        try
        {
            // If plain-text PasteSpecial throws, the PasteTextOnly command is run through
            // TryExecuteMso.
            Application.ActiveWindow.View.PasteSpecial(ppPasteText);
            return true;
        }
        catch
        {
        }

        return TryExecuteMso("PasteTextOnly");
    }
}
