/*
 * Public entry points that drive PowerPoint UI state through late-bound COM. The zoom, slide-size
 * and drawing-tool methods call Connect without creating an instance, so they act only on an
 * application that is already running. When that fails they return false or a 960 by 540 size.
 * ExecuteNativeDrawingTool maps a tool name to candidate ribbon command ids, tries the per-tool
 * cached id first and caches whichever id succeeds. SelectTextBoxesFromSelection narrows the
 * current selection to text box shapes, and both theme fill methods forward to
 * ApplyThemeFillToSelectionCore.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public bool TryRestoreViewZoom(int windowHandle, int zoom)
    {
        // A zero handle or a non-positive zoom is rejected before any COM call.
        if (windowHandle == 0 || zoom <= 0)
        {
            return false;
        }

        try
        {
            if (!Connect(createIfMissing: false))
            {
                return false;
            }

            dynamic windows = Application.Windows;
            int count = Convert.ToInt32(windows.Count);
            // Windows is 1-based; the loop stops at the first window whose HWND equals the
            // requested handle.
            for (int index = 1; index <= count; index++)
            {
                dynamic window = windows[index];
                if (!Convert.ToInt32(window.HWND).Equals(windowHandle))
                {
                    continue;
                }

                // The requested zoom is passed through Clamp with bounds 10 and 400 before it is
                // assigned.
                window.View.Zoom = Clamp(zoom, 10, 400);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    public (double Width, double Height) GetSlideSize()
    {
        try
        {
            if (!Connect(createIfMissing: false))
            {
                // 960 by 540 is returned whenever the real size cannot be read, so callers always
                // receive a usable size.
                return (960, 540);
            }

            dynamic presentation = Application.ActivePresentation;
            return ((double)presentation.PageSetup.SlideWidth, (double)presentation.PageSetup.SlideHeight);
        }
        catch
        {
        }

        return (960, 540);
    }

    public bool ExecuteNativeDrawingTool(string tool)
    {
        if (!Connect(createIfMissing: false))
        {
            return false;
        }

        // The eyedropper tools run only when the matching target check passes; otherwise false is
        // returned and no command is tried.
        if ((string.Equals(tool, "eyedropper", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tool, "fillEyedropper", StringComparison.OrdinalIgnoreCase))
            && !HasEyedropperTargetSelection())
        {
            return false;
        }

        if (string.Equals(tool, "textEyedropper", StringComparison.OrdinalIgnoreCase)
            && !HasTextEyedropperTargetSelection())
        {
            return false;
        }

        // The switch matches names exactly, unlike the case-insensitive checks above. Any other
        // name gives an empty list, so only a cached command could still run for it.
        string[] commandIds = tool switch
        {
            "rectangle" => ["ShapeRectangle", "Rectangle", "ShapesRectangle"],
            "oval" => ["ShapeOval", "Oval", "ShapesOval"],
            "line" => ["ShapeStraightConnector", "ShapeLine", "Line", "ShapesLine"],
            "arrowLine" => ["ShapeStraightConnectorArrow", "ShapeLineArrow", "LineArrow", "ShapesLineArrow"],
            "textBox" => ["TextBoxInsertHorizontal", "TextBoxInsert", "ShapeTextBox", "TextBox"],
            "eyedropper" => ["EyedropperFill", "EyedropperOutline", "EyedropperFillText", "EyedropperRecolor", "Eyedropper"],
            "fillEyedropper" => ["EyedropperFill", "EyedropperRecolor", "Eyedropper"],
            "textEyedropper" => ["EyedropperFillText", "Eyedropper"],
            _ => []
        };

        if (TryGetCachedNativeToolCommand(tool, out string cachedCommand))
        {
            if (TryExecuteMso(cachedCommand))
            {
                return true;
            }

            // A cached id that fails is removed before the scan, so it is not tried first on later
            // calls.
            ClearCachedNativeToolCommand(tool, cachedCommand);
        }

        foreach (string commandId in commandIds)
        {
            // The cached id already tried above is skipped here, compared without regard to case.
            if (string.Equals(commandId, cachedCommand, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryExecuteMso(commandId))
            {
                // The first id that works is remembered for this tool.
                CacheNativeToolCommand(tool, commandId);
                return true;
            }
        }

        return false;
    }

    public TextBoxSelectionFilterResult SelectTextBoxesFromSelection()
    {
        var result = new TextBoxSelectionFilterResult();
        var selectedShapes = GetSelectedShapes();
        // SelectedObjects counts every selected shape; TextBoxObjects counts only those that
        // IsTextBoxShape accepts.
        result.SelectedObjects = selectedShapes.Count;
        if (selectedShapes.Count == 0)
        {
            return result;
        }

        var textBoxes = selectedShapes.Where(IsTextBoxShape).ToList();
        result.TextBoxObjects = textBoxes.Count;
        if (textBoxes.Count > 0)
        {
            result.SelectionUpdated = TrySelectShapes(textBoxes);
            return result;
        }

        // When no selected shape is a text box, the selection is cleared, and SelectionUpdated
        // mirrors whether clearing worked.
        result.SelectionCleared = ClearShapeSelection();
        result.SelectionUpdated = result.SelectionCleared;
        return result;
    }

    private static bool IsTextBoxShape(dynamic shape)
    {
        try
        {
            // Any COM failure while reading Type counts as "not a text box".
            return Convert.ToInt32(shape.Type) == msoTextBox;
        }
        catch
        {
            return false;
        }
    }

    public ThemeFillResult ApplyThemeFillToSelection(string slotKey, bool cycleBrightness, bool contextAware = false)
    {
        return ApplyThemeFillToSelectionCore(slotKey, cycleBrightness, contextAware, null);
    }

    public ThemeFillResult ApplyThemeFillToneToSelection(string slotKey, float brightness, bool contextAware = false)
    {
        // The tone variant never cycles brightness and passes brightness through Clamp with bounds
        // -1 and 1; the other variant passes null in that position.
        return ApplyThemeFillToSelectionCore(slotKey, false, contextAware, Clamp(brightness, -1f, 1f));
    }
}
