/*
 * Supplies the fixed colours shared by the user interface as static read-only properties, each
 * built again on every read. The base set covers canvas and surfaces, text inks, borders, brand
 * tones, status colours and shadows. A short group at the end gives alternate names that return
 * other members, so those names follow any change made to the members they point to.
 */
using System.Drawing;

namespace AlvoMex.Shared
{
    internal static class BraleFenPalette
    {
        /// <summary>
        /// Three-argument FromArgb gives a fully opaque colour from red, green and blue values.
        /// </summary>
        public static Color Canvas { get { return Color.FromArgb(242, 245, 251); } }
        public static Color Surface { get { return Color.White; } }
        public static Color SurfaceSubtle { get { return Color.FromArgb(232, 237, 246); } }
        public static Color SurfaceHover { get { return Color.FromArgb(247, 249, 255); } }
        public static Color SurfaceSelected { get { return Color.FromArgb(231, 234, 249); } }

        public static Color Ink { get { return Color.FromArgb(40, 52, 75); } }
        public static Color InkSecondary { get { return Color.FromArgb(89, 106, 133); } }
        public static Color InkTertiary { get { return Color.FromArgb(122, 136, 160); } }

        public static Color Border { get { return Color.FromArgb(220, 227, 240); } }
        public static Color BorderStrong { get { return Color.FromArgb(189, 201, 223); } }

        public static Color Brand { get { return Color.FromArgb(83, 104, 200); } }
        public static Color BrandHover { get { return Color.FromArgb(67, 86, 175); } }
        public static Color BrandSoft { get { return Color.FromArgb(195, 205, 241); } }
        public static Color BrandFog { get { return Color.FromArgb(238, 241, 252); } }
        /// <summary>
        /// The four-argument form puts alpha first: this is Brand's RGB made translucent with alpha
        /// 87.
        /// </summary>
        public static Color Focus { get { return Color.FromArgb(87, 83, 104, 200); } }

        public static Color Success { get { return Color.FromArgb(45, 140, 103); } }
        public static Color SuccessSoft { get { return Color.FromArgb(237, 248, 243); } }
        public static Color Warning { get { return Color.FromArgb(165, 106, 23); } }
        public static Color WarningSoft { get { return Color.FromArgb(255, 247, 232); } }
        public static Color Danger { get { return Color.FromArgb(196, 79, 100); } }
        public static Color DangerSoft { get { return Color.FromArgb(255, 241, 244); } }

        /// <summary>
        /// The first argument is alpha, so all three shadows are mostly transparent dark tints
        /// meant to be drawn over other content.
        /// </summary>
        public static Color ShadowControl { get { return Color.FromArgb(15, 35, 29, 49); } }
        public static Color ShadowPanel { get { return Color.FromArgb(17, 45, 35, 67); } }
        public static Color ShadowShell { get { return Color.FromArgb(33, 39, 30, 58); } }

        /// <summary>
        /// Alternate names that read other members instead of holding values of their own.
        /// </summary>
        public static Color Shadow { get { return ShadowPanel; } }
        public static Color Muted { get { return InkSecondary; } }
        public static Color Line { get { return Border; } }
        public static Color LineStrong { get { return BorderStrong; } }
        public static Color BrandDeep { get { return BrandHover; } }
    }
}
