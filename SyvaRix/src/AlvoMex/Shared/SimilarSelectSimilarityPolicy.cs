/*
 * Scores how alike two shape descriptors are. Evaluate first rejects pairs with different
 * families, different placeholder roles or different group structures. It then takes a weighted
 * average of item scores, each clamped to 0..1, and calls the result a match at 0.66 or above.
 * Closeness, ColorCloseness and RelativeDiff turn raw differences into those item scores.
 */
using System;

namespace AlvoMex.Shared
{
    internal readonly struct SimilarityDecision
    {
        public SimilarityDecision(bool isMatch, double score)
        {
            IsMatch = isMatch;
            Score = score;
        }

        public bool IsMatch { get; }
        public double Score { get; }
    }

    /// <summary>
    /// Smart similarity: shapes of one family score 0..1 on size, proportion, fill, stroke,
    /// corner radius and text; they match at <see cref="MatchThreshold"/> or above. Other families,
    /// different placeholder roles or different group structures never match.
    /// </summary>
    internal static class SimilarSelectSimilarityPolicy
    {
        public const double MatchThreshold = 0.66;

        public static SimilarityDecision Evaluate(SimilarShapeDescriptor reference, SimilarShapeDescriptor candidate)
        {
            if (reference.Family != candidate.Family
                || reference.PlaceholderRole > 0 && candidate.PlaceholderRole > 0 && reference.PlaceholderRole != candidate.PlaceholderRole
                || reference.Family == SimilarShapeFamily.Group && reference.StructureSignature != candidate.StructureSignature)
            {
                return new SimilarityDecision(false, 0);
            }

            // The five shape items weigh 3.8 in total, or 4.8 when either shape has text, in which
            // case a text mismatch adds 0 at weight 1.
            double score = 0;
            double weight = 0;
            // Widths 100 and 110 give 10/110 ≈ 0.091 and equal heights give 0, averaging 0.045, so
            // the closeness is 1 − 0.045/0.25 ≈ 0.82.
            Add(ref score, ref weight, 1.0, Closeness((RelativeDiff(reference.Width, candidate.Width) + RelativeDiff(reference.Height, candidate.Height)) / 2, 0.25));
            Add(ref score, ref weight, 0.8, Closeness(RelativeDiff(Aspect(reference), Aspect(candidate)), 0.15));
            Add(ref score, ref weight, 1.0, ColorCloseness(reference.FillColor, candidate.FillColor));
            Add(ref score, ref weight, 0.6, reference.HasStroke != candidate.HasStroke ? 0 : reference.HasStroke ? ColorCloseness(reference.StrokeColor, candidate.StrokeColor) : 1);
            // When either radius is missing, two missing radii score 1 and a single missing one
            // scores 0.
            Add(ref score, ref weight, 0.4, !reference.Radius.HasValue || !candidate.Radius.HasValue
                ? reference.Radius.HasValue == candidate.Radius.HasValue ? 1 : 0
                : Closeness(RelativeDiff(reference.Radius.Value, candidate.Radius.Value), 0.2));
            if (reference.HasText || candidate.HasText)
            {
                // Up to 0.4 for the same font name ignoring case, 0.4 scaled by font size
                // closeness, and 0.2 for the same bold state.
                Add(ref score, ref weight, 1.0, reference.HasText != candidate.HasText ? 0 :
                    (string.Equals(reference.FontName, candidate.FontName, StringComparison.OrdinalIgnoreCase) ? 0.4 : 0) +
                    0.4 * Closeness(RelativeDiff(reference.FontSize, candidate.FontSize), 0.2) +
                    (reference.FontBold == candidate.FontBold ? 0.2 : 0));
            }

            double total = weight <= 0 ? 0 : score / weight;
            return new SimilarityDecision(total >= MatchThreshold, total);
        }

        private static void Add(ref double score, ref double weight, double itemWeight, double value)
        {
            score += Math.Max(0, Math.Min(1, value)) * itemWeight;
            weight += itemWeight;
        }

        // 1 for equal values, falling to 0 at the given relative difference.
        private static double Closeness(double difference, double limit)
        {
            // A difference of 0.1 with a limit of 0.25 gives 0.6.
            return 1 - Math.Min(1, difference / limit);
        }

        private static double ColorCloseness(int? a, int? b)
        {
            // Two missing colors count as equal and one missing as fully different. Channel
            // differences of 30, 40 and 0 give a distance of 50 and a closeness of 1 − 50/60 ≈
            // 0.17.
            if (!a.HasValue || !b.HasValue) return a.HasValue == b.HasValue ? 1 : 0;
            int dr = (a.Value & 0xFF) - (b.Value & 0xFF);
            int dg = ((a.Value >> 8) & 0xFF) - ((b.Value >> 8) & 0xFF);
            int db = ((a.Value >> 16) & 0xFF) - ((b.Value >> 16) & 0xFF);
            return Closeness(Math.Sqrt(dr * dr + dg * dg + db * db), 60);
        }

        private static double Aspect(SimilarShapeDescriptor shape)
        {
            // A height at or below 0.01 uses the width itself instead of dividing by it.
            return shape.Height <= 0.01 ? shape.Width : shape.Width / shape.Height;
        }

        private static double RelativeDiff(double a, double b)
        {
            double maximum = Math.Max(Math.Abs(a), Math.Abs(b));
            // The difference is taken relative to the larger magnitude, and when both values are
            // within 0.001 of zero the absolute difference is used instead.
            return maximum <= 0.001 ? Math.Abs(a - b) : Math.Abs(a - b) / maximum;
        }
    }
}
