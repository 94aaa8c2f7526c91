/*
 * Gathers font usage from PowerPoint text by walking COM objects down to a text range and passing
 * it to ScanTextRangeForFonts, releasing every reference it took in finally blocks. For a shape,
 * the classic TextFrame is tried first, and TextFrame2 is tried only when that path scanned
 * nothing or threw. COM errors are swallowed, so one failing shape or chart element does not stop
 * the wider font scan.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ScanChartTextRangeForFonts(Func<object> rangeFactory, FontUsageCollector fonts)
    {
        dynamic? range = null;
        try
        {
            // The factory runs inside the try, so a failure while fetching the range is swallowed
            // like a scan failure.
            range = rangeFactory();
            if (range != null)
            {
                ScanTextRangeForFonts(range, fonts);
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(range);
        }
    }

    private static void ScanTextShapeForFonts(dynamic shape, FontUsageCollector fonts)
    {
        bool hasTextFrameValue = false;
        dynamic? textFrame = null;
        try
        {
            if (shape.HasTextFrame != 0)
            {
                textFrame = shape.TextFrame;
                if (textFrame.HasText != 0)
                {
                    dynamic? range = null;
                    try
                    {
                        range = textFrame.TextRange;
                        ScanTextRangeForFonts(range, fonts);
                        // This is set only after the scan returns, so a scan that throws still
                        // falls through to TextFrame2.
                        hasTextFrameValue = true;
                    }
                    finally
                    {
                        ReleaseComReference(range);
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(textFrame);
        }

        if (hasTextFrameValue)
        {
            return;
        }

        dynamic? textFrame2 = null;
        try
        {
            textFrame2 = shape.TextFrame2;
            // Any nonzero value, such as Office's -1 for true, counts as having text.
            if (Convert.ToInt32(textFrame2.HasText) != 0)
            {
                dynamic? range = null;
                try
                {
                    range = textFrame2.TextRange;
                    ScanTextRangeForFonts(range, fonts);
                }
                finally
                {
                    ReleaseComReference(range);
                }
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(textFrame2);
        }
    }
}
