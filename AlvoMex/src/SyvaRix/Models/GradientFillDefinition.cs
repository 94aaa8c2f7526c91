/*
 * Describes a gradient fill as a type string (default "linear"), an angle (default 90) and a
 * read-only list of color stops, each pairing a color with a position and opacity.
 */
using System.Drawing;

namespace SyvaRix.Models
{
    public sealed class GradientFillDefinition
    {
        public string Type { get; set; } = "linear";
        public int Angle { get; set; } = 90;
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated without a null check
        /// unless a caller assigns null.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<GradientColorStop> Stops { get; set; } = System.Array.Empty<GradientColorStop>();
    }

    public sealed class GradientColorStop
    {
        /// <summary>
        /// Leaves Color at its default value and Position and Opacity at zero until the properties
        /// are set.
        /// </summary>
        public GradientColorStop()
        {
        }

        public GradientColorStop(Color color, float position, float opacity)
        {
            Color = color;
            Position = position;
            Opacity = opacity;
        }

        public Color Color { get; set; }
        public float Position { get; set; }
        public float Opacity { get; set; }
    }
}
