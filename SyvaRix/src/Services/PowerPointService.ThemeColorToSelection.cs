/*
 * Applies a theme colour slot to what is selected in the active PowerPoint window, either as fill
 * or as text colour, and reports counts in a ThemeFillResult. Both paths map the slot key first
 * and return an empty result if it has no theme colour. They then check for a text selection,
 * which is handled as a single object, before walking the selected shapes. Any exception while
 * connecting or reading the selection returns the result with no counts.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.Json;
using System.Drawing.Imaging;
using QRCoder;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using NamePipe = System.IO.Pipes;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private ThemeFillResult ApplyThemeFillToSelectionCore(string slotKey, bool cycleBrightness, bool contextAware, float? explicitBrightness)
        {
            // The result echoes the slot key and the cycle flag even when nothing is applied, so
            // callers can still report on an unknown slot.
            ThemeFillResult result = new ThemeFillResult { SlotKey = slotKey, CycleBrightness = cycleBrightness };
            int? themeColor = MapThemeFillSlot(slotKey);
            if (!themeColor.HasValue)
            {
                return result;
            }

            List<dynamic> shapes;
            try
            {
                if (!Connect(false))
                {
                    return result;
                }

                dynamic selection = Application.ActiveWindow.Selection;
                // A text selection takes the text path only in context-aware mode; otherwise
                // control falls through to GetSelectedShapes and the fill path.
                if (contextAware && Convert.ToInt32(selection.Type) == ppSelectionText)
                {
                    // A text selection counts as one object whatever its length, and it is
                    // recorded as either updated or failed.
                    result.SelectedObjects = 1;
                    if (TryApplyThemeColorToTextSelection(selection, themeColor.Value, cycleBrightness, explicitBrightness))
                    {
                        result.UpdatedObjects = 1;
                        result.TextObjects = 1;
                    }
                    else
                    {
                        result.FailedObjects = 1;
                    }

                    return result;
                }
            }
            catch
            {
                return result;
            }

            shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            if (shapes.Count == 0)
            {
                return result;
            }

            foreach (dynamic shape in shapes)
            {
                // Each shape adds its own counts to the shared result, so groups and tables can
                // add more than one update per selected shape.
                ApplyThemeFillToShape(shape, themeColor.Value, cycleBrightness, contextAware, result, explicitBrightness);
            }

            return result;
        }

        public ThemeFillResult ApplyThemeTextColorToSelection(string slotKey)
        {
            // A fixed brightness of 0 is passed, so the text gets the base theme tone instead of
            // cycling.
            return ApplyThemeTextColorToSelectionCore(slotKey, brightness: 0f);
        }

        public ThemeFillResult ApplyThemeTextColorToneToSelection(string slotKey, float brightness)
        {
            // The tone is limited here by Clamp with bounds -1 and 1, and again inside
            // ResolveThemeBrightness.
            return ApplyThemeTextColorToSelectionCore(slotKey, Clamp(brightness, -1f, 1f));
        }

        private ThemeFillResult ApplyThemeTextColorToSelectionCore(string slotKey, float brightness)
        {
            ThemeFillResult result = new ThemeFillResult { SlotKey = slotKey };
            int? themeColor = MapThemeFillSlot(slotKey);
            if (!themeColor.HasValue)
            {
                return result;
            }

            List<dynamic> shapes;
            try
            {
                if (!Connect(false))
                {
                    return result;
                }

                dynamic selection = Application.ActiveWindow.Selection;
                // Unlike the fill path, this checks for a text selection without any context-aware
                // flag.
                if (Convert.ToInt32(selection.Type) == ppSelectionText)
                {
                    result.SelectedObjects = 1;
                    // Brightness is always explicit here, so the brightness cycle never runs for
                    // text colour.
                    if (TryApplyThemeColorToTextSelection(selection, themeColor.Value, cycleBrightness: false, explicitBrightness: brightness))
                    {
                        result.UpdatedObjects = 1;
                        result.TextObjects = 1;
                    }
                    else
                    {
                        result.FailedObjects = 1;
                    }

                    return result;
                }
            }
            catch
            {
                return result;
            }

            shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            // An empty selection leaves this loop idle and returns a result with SelectedObjects =
            // 0.
            foreach (dynamic shape in shapes)
            {
                ApplyThemeTextColorToShape(shape, themeColor.Value, brightness, result);
            }

            return result;
        }
    }
}
