/*
 * Holds a font's text-formatting values as init-only properties, set only at creation; nullable
 * members can record a value as absent.
 */
namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private sealed partial class FeatureModel { }
    private sealed partial class FontModel
    {
        public bool HasText { get; init; }
        public double Size { get; init; }
        public bool Bold { get; init; }
        public bool Italic { get; init; }
        /// <summary>
        /// Null stays distinct from every integer color value.
        /// </summary>
        public int? Color { get; init; }
        public double? LineSpacing { get; init; }
        public double? CharacterSpacing { get; init; }
        public int Alignment { get; init; }
    }
}
