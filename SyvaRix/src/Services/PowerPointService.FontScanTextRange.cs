/*
 * Records the fonts used in a text range. It reads the range-level Font first and then each
 * formatting run in turn, because text with mixed formatting can carry a different font in each
 * run.
 */
using System;
using System.Collections.Concurrent;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static void ScanTextRangeForFonts(dynamic textRange, FontUsageCollector fonts)
        {
            dynamic shapeFont = null;
            try { shapeFont = textRange.Font; AddFontNames(shapeFont, fonts); }
            catch { } finally { ReleaseComReference(shapeFont); }

            string text;
            // If the text can't be read, there is no way to bound the run loop, so the method
            // stops with only the range-level fonts recorded.
            try { text = Convert.ToString(textRange.Text) ?? string.Empty; }
            catch { return; }

            // A range cannot have more runs than characters, so text.Length bounds the loop. The
            // loop ends earlier when Runs returns an empty run or throws, which marks the end of
            // the runs. Empty text skips the loop entirely.
            for (int index = 1; index <= text.Length; index++)
            {
                dynamic runRange = null;
                dynamic runFont = null;
                try
                {
                    runRange = textRange.Runs(index, 1);
                    if (string.IsNullOrEmpty(Convert.ToString(runRange.Text))) break;
                    runFont = runRange.Font;
                    AddFontNames(runFont, fonts);
                }
                catch { break; }
                finally { ReleaseComReference(runFont); ReleaseComReference(runRange); }
            }
        }
    }
}
