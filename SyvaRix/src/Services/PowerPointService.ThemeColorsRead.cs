/*
 * Reads the twelve theme colour slots of the active presentation into a dictionary of slot to RGB.
 * The colours come from the reference design's master, with the active slide preferred. Any
 * failure yields whatever slots were read so far, possibly none.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public Dictionary<int, int> GetThemeColors()
    {
        var colors = new Dictionary<int, int>();

        if (!Connect(false))
        {
            return colors;
        }

        dynamic? presentation = null;
        dynamic? slides = null;
        dynamic? referenceDesign = null;
        dynamic? master = null;
        dynamic? theme = null;
        dynamic? colorScheme = null;

        try
        {
            presentation = Application.ActivePresentation;
            slides = presentation.Slides;
            referenceDesign = GetThemeReferenceDesign(presentation, slides, preferActiveSlide: true);
            // Without a reference design, the presentation's own SlideMaster is used.
            master = referenceDesign is null ? presentation.SlideMaster : referenceDesign.SlideMaster;
            theme = master.Theme;
            colorScheme = theme.ThemeColorScheme;

            for (int i = 1; i <= 12; i++)
            {
                dynamic? color = null;
                try
                {
                    color = colorScheme.Colors(i);
                    // A slot that throws is simply absent from the result, so callers cannot
                    // assume all keys 1 to 12 exist.
                    colors[i] = Convert.ToInt32(color.RGB);
                }
                catch
                {
                }
                finally
                {
                    ReleaseComReference(color);
                }
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComReference(colorScheme);
            ReleaseComReference(theme);
            ReleaseComReference(master);
            ReleaseComReference(referenceDesign);
            ReleaseComReference(slides);
            ReleaseComReference(presentation);
        }

        return colors;
    }
}
