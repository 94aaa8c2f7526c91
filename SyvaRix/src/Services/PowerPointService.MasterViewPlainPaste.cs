/*
 * Switches the active window into or out of slide master view, toggles the object format pane, and
 * pastes clipboard text without formatting. View switching first tries built-in commands run by
 * name through TryExecuteMso. If the command fails, it sets the window's ViewType, and the result
 * is confirmed by reading the view type of the window and of its active pane. Plain paste inserts
 * straight into a text selection when it can; otherwise it falls back to
 * TryPastePlainTextInPowerPoint.
 */
using System.Text.Json;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading.Channels;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Win32;
using QRCoder;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private bool SetMasterView(dynamic window, bool master)
        {
            try
            {
                if (master)
                {
                    // A successful command returns true without checking the view; if the command
                    // fails, the ViewType fallback below is used.
                    if (TryExecuteMso("ViewSlideMasterView")) return true;
                }
                else
                {
                    // Leaving master view when the window is not in it counts as already done.
                    if (!IsExpectedMasterViewState(window, true)) return true;
                    if (TryExecuteMso("MasterViewClose")) return true;
                }

                int viewType = master ? ppViewSlideMaster : ppViewNormal;
                // A rejected ViewType assignment is ignored; the state check that follows decides
                // the result.
                try { window.ViewType = viewType; } catch { }
                if (IsExpectedMasterViewState(window, master)) return true;
                return IsExpectedMasterViewState(window, master);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsExpectedMasterViewState(dynamic window, bool expectedMaster)
        {
            // The window counts as being in master view if either the window's view type or its
            // active pane's view type is a master view.
            dynamic isMaster = IsPowerPointMasterView(ReadPowerPointViewType(window))
                || IsPowerPointMasterView(ReadPowerPointActivePaneViewType(window));

            return isMaster == expectedMaster;
        }

        public bool ToggleObjectFormatPane()
        {
            try
            {
                if (!Connect(false)) return false;
                // If a visible format pane is closed, that is the toggle; otherwise the pane is
                // opened with the ObjectFormatDialog command.
                if (TryCloseVisibleObjectFormatPane()) return true;
                return TryExecuteMso("ObjectFormatDialog");
            }
            catch
            {
                return false;
            }
        }

        public PlainTextPasteResult PastePlainText()
        {
            string clipboardText;
            // HasText false tells the caller that no Unicode text was on the clipboard, which is
            // different from a paste that failed.
            if (!TryReadClipboardUnicodeText(out clipboardText))
            {
                return new PlainTextPasteResult { Success = false, HasText = false };
            }

            try
            {
                if (!Connect(false)) return new PlainTextPasteResult { Success = false, HasText = true };

                dynamic selection = Application.ActiveWindow.Selection;

                dynamic isTextSelection = IsPowerPointTextSelection(selection);
                // If the direct insert fails, the general plain-text paste is tried as well.
                if (isTextSelection && TryInsertTextIntoSelection(selection, clipboardText))
                {
                    return new PlainTextPasteResult { Success = true, HasText = true };
                }

                return new PlainTextPasteResult { Success = TryPastePlainTextInPowerPoint(), HasText = true };
            }
            catch
            {
                return new PlainTextPasteResult { Success = false, HasText = true };
            }
        }
    }
}
