/*
 * Replaces fonts in a chart shape's text: the title and legend when present, then the axes and
 * data labels, counting the chart as skipped if any step throws.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ProcessChartFonts(
        object shape,
        FontObjectScope scope,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        // Declared outside the try so the finally block can release the chart reference, even when
        // a later step throws.
        dynamic? chart = null;
        try
        {
            chart = ((dynamic)shape).Chart;
            // ReadInt falls back to 0, so an unreadable HasTitle counts as no title.
            if (ReadInt(() => chart.HasTitle, 0) != 0)
            {
                ProcessChartTextRange(
                    () => chart.ChartTitle.Format.TextFrame2.TextRange,
                    scope,
                    PresentationTextRole.Title,
                    request,
                    protectedFonts,
                    result);
            }

            if (ReadInt(() => chart.HasLegend, 0) != 0)
            {
                // Legend text uses the body role, not the title role.
                ProcessChartTextRange(
                    () => chart.Legend.Format.TextFrame2.TextRange,
                    scope,
                    PresentationTextRole.Body,
                    request,
                    protectedFonts,
                    result);
            }

            ProcessChartAxes(chart, scope, request, protectedFonts, result);
            ProcessChartDataLabels(chart, scope, request, protectedFonts, result);
        }
        catch
        {
            // One failure marks the whole chart as skipped, even if earlier parts were already
            // changed.
            result.SkippedObjects++;
        }
        finally
        {
            ReleaseComReference(chart);
        }
    }
}
