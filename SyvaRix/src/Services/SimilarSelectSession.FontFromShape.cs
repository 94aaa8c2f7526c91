/*
 * Builds a font description for a shape by reading the formatting of the first character of its
 * text through late-bound calls, with a shared empty result for shapes without text.
 */
namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private sealed partial class FontModel
    {
        /// <summary>
        /// Shared sentinel, so callers can spot "no text" by comparing references.
        /// </summary>
        public static readonly FontModel None = new();
        public string Name { get; init; } = string.Empty;

        public static FontModel FromShape(dynamic shape)
        {
            try
            {
                // The || short-circuits, so TextFrame is only read once HasTextFrame is nonzero.
                if (shape.HasTextFrame == 0 || shape.TextFrame.HasText == 0) return None;
                dynamic range = shape.TextFrame.TextRange;
                // Only the first character is sampled, so text with mixed formatting reports its
                // first run's font.
                dynamic font = range.Characters(1, 1).Font;
                return new()
                {
                    HasText = true,
                    Name = ReadString(() => font.Name),
                    Size = ReadDouble(() => font.Size, 0d),
                    Bold = ReadInt(() => font.Bold, 0) != 0,
                    Italic = ReadInt(() => font.Italic, 0) != 0,
                    Color = ReadNullableInt(() => font.Color.RGB),
                    LineSpacing = ReadNullableDouble(() => range.ParagraphFormat.SpaceWithin),
                    CharacterSpacing = ReadNullableDouble(() => font.Spacing),
                    Alignment = ReadInt(() => range.ParagraphFormat.Alignment, 0)
                };
            }
            catch
            {
                // Any failure, including one inside the property reads, gives the same result as a
                // shape with no text.
                return None;
            }
        }
    }
}
