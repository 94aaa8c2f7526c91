/*
 * Toggles bold or sets paragraph alignment on the selected text through late-bound calls,
 * returning a status message.
 */
using System;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

namespace SyvaRix.Services
{
    internal sealed partial class AdaptiveTouchKeyboardService
    {
        private string ToggleBold()
        {
            dynamic? selectedRange = GetSelectedTextRange();
            dynamic font = selectedRange.Font;
            // Any Bold value other than MsoTrue, such as a mixed selection, becomes bold; only
            // fully bold text is cleared to 0.
            font.Bold = Convert.ToInt32(font.Bold) == MsoTrue ? 0 : MsoTrue;
            // Reads Bold back so the message matches the state actually applied.
            if (Convert.ToInt32(font.Bold) == MsoTrue)
            {
                return "已加粗";
            }

            return "已取消加粗";
        }

        private string SetTextAlignment(int alignment, string message)
        {
            dynamic? range = GetSelectedTextRange();
            dynamic paragraphFormat = range.ParagraphFormat;
            // The alignment value is passed through unchecked.
            paragraphFormat.Alignment = alignment;
            return message;
        }
    }
}
