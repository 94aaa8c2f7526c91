/*
 * Reads a shape's fill and line colors through late-bound dynamic access, each as an int taken
 * from its RGB value.
 */
namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private sealed partial class FeatureModel
    {
        private static int? ReadFillColor(object shape)
        {
            // A Visible of zero or any thrown exception gives null, so a hidden part and an
            // unreadable one look alike.
            try { return ((dynamic)shape).Fill.Visible == 0 ? null : Convert.ToInt32(((dynamic)shape).Fill.ForeColor.RGB); } catch { return null; }
        }

        private static int? ReadStrokeColor(object shape)
        {
            try { return ((dynamic)shape).Line.Visible == 0 ? null : Convert.ToInt32(((dynamic)shape).Line.ForeColor.RGB); } catch { return null; }
        }
    }
}
