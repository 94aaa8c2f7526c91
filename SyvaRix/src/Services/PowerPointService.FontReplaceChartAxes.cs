/*
 * Applies the body-font replacement to the tick labels and titles of every axis a chart exposes,
 * fetching each axis through COM, processing it, and releasing its references before moving on.
 * Failures are swallowed per axis, so one missing axis or title never stops the rest.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ProcessChartAxes(
        dynamic? chart,
        FontObjectScope scope,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        // Tries axis types 1 to 3, each with groups 1 and 2, for six combinations in all.
        for (var axisType = 1; axisType <= 3; axisType++)
        {
            for (var axisGroup = 1; axisGroup <= 2; axisGroup++)
            {
                dynamic? axis = null;
                dynamic? labels = null;
                dynamic? labelFont = null;
                try
                {
                    axis = chart!.Axes(axisType, axisGroup);
                    labels = axis.TickLabels;
                    labelFont = labels.Font;
                    ApplyPresentationFontsToFontObject(
                        labelFont,
                        PresentationTextRole.Body,
                        request,
                        protectedFonts,
                        result);
                    // Reached only when the font step succeeded, so failed axes are not counted.
                    IncrementObjectScope(scope, result);
                }
                catch
                {
                    // Charts can expose axis objects even when a specific axis/tick label is unavailable.
                }
                finally
                {
                    // The axis itself stays alive here because the title step below still needs
                    // it.
                    ReleaseComReference(labelFont);
                    ReleaseComReference(labels);
                }

                try
                {
                    // A HasTitle read that fails falls back to 0, so the title is skipped.
                    if (axis != null && ReadInt(() => axis.HasTitle, 0) != 0)
                    {
                        // The title range is passed as a lambda, so it is fetched inside the
                        // callee.
                        ProcessChartTextRange(
                            () => axis!.AxisTitle.Format.TextFrame2.TextRange,
                            scope,
                            PresentationTextRole.Body,
                            request,
                            protectedFonts,
                            result);
                    }
                }
                catch
                {
                    // Charts can report HasTitle but still have no accessible title text range.
                }
                finally
                {
                    // The axis is released last, after both the tick-label and title steps have
                    // used it.
                    ReleaseComReference(axis);
                }
            }
        }
    }
}
