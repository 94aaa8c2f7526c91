/*
 * Lists the kinds ReadKind assigns, and summarizes a group shape's children as a count and a
 * signature that SameStructure compares.
 */
using Microsoft.CSharp.RuntimeBinder;

namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    /// <summary>
    /// ToDescriptor casts this by number to SimilarShapeFamily, so member order carries meaning.
    /// </summary>
    private enum ObjectKind
    {
        Text,
        Shape,
        Image,
        Svg,
        Line,
        Group,
        Table,
        Chart,
        Placeholder
    }

    private sealed class StructureModel
    {
        public static readonly StructureModel Empty = new();
        public string Signature { get; init; } = string.Empty;
        public int ChildCount { get; init; }

        public static StructureModel FromShape(dynamic shape)
        {
            try
            {
                // Only groups get a signature; every other shape, and any read that throws, gives
                // the shared Empty.
                if (ReadInt(() => shape.Type, 0) != MsoGroup)
                {
                    return Empty;
                }

                dynamic items = shape.GroupItems;
                List<string> tokens = [];
                int count = Convert.ToInt32(items.Count);
                for (int i = 1; i <= count; i++)
                {
                    dynamic child = items.Item(i);
                    // Each token is the child's kind with its width and height as fractions of the
                    // group's, rounded to 2 places. Example: a text child 50 by 40 in a 200 by 80
                    // group gives Text:0.25x0.5. The divisor is kept at least 1.
                    tokens.Add($"{FeatureModel.ReadKind(child)}:{Math.Round(ReadDouble(() => child.Width, 0) / Math.Max(1, ReadDouble(() => shape.Width, 1)), 2)}x{Math.Round(ReadDouble(() => child.Height, 0) / Math.Max(1, ReadDouble(() => shape.Height, 1)), 2)}");
                }

                return new StructureModel
                {
                    ChildCount = count,
                    Signature = string.Join("|", tokens)
                };
            }
            catch
            {
                return Empty;
            }
        }
    }

    private sealed partial class ShadowModel
    {
    }
}
