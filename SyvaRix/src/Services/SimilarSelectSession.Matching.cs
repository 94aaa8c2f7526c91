/*
 * Decides which shapes on the active slide count as similar to the stored sample under a chosen
 * mode. FindMatches reads the sample's features once, then each slide shape's, and keeps the
 * shapes that Matches accepts. Matches sends each mode to its own test. These tests are built from
 * shared helpers: RelativeDiff and CloseAbsolute for numbers, ColorDistance for colours, and
 * tiered scores that AddScore folds into weighted averages. Smart mode instead hands both feature
 * sets, as descriptors, to SimilarSelectSimilarityPolicy.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AlvoMex.Shared;

namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private List<object> FindMatches(SimilarSelectMode mode)
    {
        List<object> matches = [];
        try
        {
            dynamic slide = _ppt.GetActiveSlide();
            object? sample = _sample;
            if (slide == null || sample == null)
            {
                // No active slide or no sample gives an empty list rather than an error.
                return matches;
            }

            FeatureModel referenceFeature = FeatureModel.FromShape(sample);
            dynamic shapes = slide.Shapes;
            for (int index = 1; index <= Convert.ToInt32(shapes.Count); index++)
            {
                object shape = shapes.Item(index);
                if (Matches(referenceFeature, FeatureModel.FromShape(shape), mode))
                    matches.Add(shape);
            }
        }
        catch
        {
        }

        // Any exception ends the walk, but the shapes accepted before it are still returned.
        return matches;
    }

    private static bool Matches(FeatureModel reference, FeatureModel target, SimilarSelectMode mode)
    {
        // An equal key wins before any mode test, so shapes with the sample's key are taken
        // whatever the mode.
        if (string.Equals(reference.Key, target.Key, StringComparison.Ordinal))
            return true;

        // Every mode but SameType first needs the same kind, and SameType makes that its whole
        // test below; an enum value not listed gives false.
        if (mode != SimilarSelectMode.SameType && reference.Kind != target.Kind)
            return false;
        // Example for SameWidth: widths 100 and 102 give 2/102 ≈ 0.020, within 0.025, so they
        // match; 100 and 103 give 0.029 and do not. SameRadius needs the full 1.0, so the 0.6 tier
        // is not enough.
        return mode switch
        {
            SimilarSelectMode.Smart => SmartScore(reference, target) >= 0.660,
            SimilarSelectMode.SameType => reference.Kind == target.Kind,
            SimilarSelectMode.SameStyle => SameStyle(reference, target),
            SimilarSelectMode.SameColor => SameColor(reference, target),
            SimilarSelectMode.SameSize => SameSize(reference, target),
            SimilarSelectMode.SameWidth => RelativeDiff(reference.Width, target.Width) <= 0.025,
            SimilarSelectMode.SameHeight => RelativeDiff(reference.Height, target.Height) <= 0.025,
            SimilarSelectMode.SameRadius => CompareRadius(reference, target) >= 1.0,
            SimilarSelectMode.SameStroke => SameStroke(reference, target),
            SimilarSelectMode.SameShadow => SameShadow(reference, target),
            SimilarSelectMode.SameOpacity => SameOpacity(reference, target),
            SimilarSelectMode.SameFont => SameFont(reference, target),
            SimilarSelectMode.SameTextLevel => SameTextLevel(reference, target),
            SimilarSelectMode.SamePositionPattern => SamePositionPattern(reference, target),
            SimilarSelectMode.SameStructure => SameStructure(reference, target),
            _ => false
        };
    }

    private static double SmartScore(FeatureModel reference, FeatureModel target)
    {
        SimilarityDecision decision = SimilarSelectSimilarityPolicy.Evaluate(reference.ToDescriptor(), target.ToDescriptor());
        return decision.IsMatch ? decision.Score : 0;
    }

    private static double StyleScore(FeatureModel reference, FeatureModel target)
    {
        double score = 0;
        double weight = 0;
        AddScore(ref score, ref weight, ColorScore(reference.FillColor, target.FillColor), 1.0);
        AddScore(ref score, ref weight, ColorScore(reference.StrokeColor, target.StrokeColor), 0.8);
        AddScore(ref score, ref weight, CloseRatioScore(reference.StrokeWidth, target.StrokeWidth, closeTolerance: 0.12, looseTolerance: 0.30), 0.7);
        AddScore(ref score, ref weight, CompareRadius(reference, target), 0.8);
        AddScore(ref score, ref weight, SameShadow(reference, target) ? 1 : 0, 0.7);
        AddScore(ref score, ref weight, SameOpacity(reference, target) ? 1 : 0, 0.6);
        AddScore(ref score, ref weight, FontScore(reference.Font, target.Font), 1.0);
        return weight <= 0 ? 0 : score / weight;
    }

    /// <summary>
    /// Each value is clamped to 0..1, and the weight is added even when the value is 0. A feature
    /// missing on either side (scored 0) therefore lowers the average instead of being left out.
    /// Callers divide score by weight to get a result in 0..1.
    /// </summary>
    private static void AddScore(ref double score, ref double weight, double value, double itemWeight)
    {
        score += Math.Clamp(value, 0, 1) * itemWeight;
        weight += itemWeight;
    }

    /// <summary>
    /// One close channel is enough: fills far apart but text colours within distance 28 still
    /// match.
    /// </summary>
    private static bool SameColor(FeatureModel reference, FeatureModel target)
    {
        return SameColorChannel(reference.FillColor, target.FillColor, tolerance: 28) ||
               SameColorChannel(reference.TextColor, target.TextColor, tolerance: 28) ||
               SameColorChannel(reference.StrokeColor, target.StrokeColor, tolerance: 28);
    }

    private static bool SameColorChannel(int? a, int? b, double tolerance)
    {
        return a.HasValue && b.HasValue && ColorClose(a.Value, b.Value, tolerance);
    }

    /// <summary>
    /// Each group of checks runs when either shape has that feature, and then both must agree. A
    /// fill on only one side fails, because SameColorChannel needs both values.
    /// </summary>
    private static bool SameStyle(FeatureModel reference, FeatureModel target)
    {
        if (reference.FillColor.HasValue || target.FillColor.HasValue)
        {
            if (!SameColorChannel(reference.FillColor, target.FillColor, tolerance: 20))
                return false;
            if (!CloseAbsolute(reference.FillTransparency, target.FillTransparency, tolerance: 0.06))
                return false;
        }

        if (reference.HasStroke != target.HasStroke)
            return false;
        if (reference.HasStroke)
        {
            // A width score of at least 0.8 means the close tier, widths within 12%; the 0.6 tier
            // for 12–30% fails.
            if (!SameColorChannel(reference.StrokeColor, target.StrokeColor, tolerance: 20) ||
                CloseRatioScore(reference.StrokeWidth, target.StrokeWidth, closeTolerance: 0.12, looseTolerance: 0.30) < 0.8)
                return false;
        }

        // If either shape has a radius, both need one, and CompareRadius must give 1.0: a
        // difference within 2 or within 5%.
        if ((reference.Radius.HasValue || target.Radius.HasValue) && CompareRadius(reference, target) < 1.0)
            return false;

        if (reference.Font.HasText || target.Font.HasText)
        {
            if (!(reference.Font.HasText && target.Font.HasText))
                return false;
            // Font sizes must be within 6%: 18 and 19 give 1/19 ≈ 0.053 and pass, while 18 and 20
            // give 0.1 and fail. Names are compared without case.
            if (!string.Equals(reference.Font.Name, target.Font.Name, StringComparison.OrdinalIgnoreCase) ||
                RelativeDiff(reference.Font.Size, target.Font.Size) > 0.06 ||
                reference.Font.Bold != target.Font.Bold ||
                reference.Font.Italic != target.Font.Italic)
                return false;
        }

        // The sample must have at least one of fill, stroke, radius or text, so two shapes with
        // none of them are not the same style.
        return reference.FillColor.HasValue || reference.HasStroke || reference.Radius.HasValue || reference.Font.HasText;
    }

    /// <summary>
    /// Width and height must each be within 5%, and AspectRatio within 3%; all three are required.
    /// </summary>
    private static bool SameSize(FeatureModel reference, FeatureModel target)
    {
        bool widthClose = RelativeDiff(reference.Width, target.Width) <= 0.05;
        bool heightClose = RelativeDiff(reference.Height, target.Height) <= 0.05;
        bool ratioClose = RelativeDiff(reference.AspectRatio, target.AspectRatio) <= 0.03;
        return widthClose && heightClose && ratioClose;
    }

    /// <summary>
    /// Gives 1.0 when the radii differ by at most 2 or by at most 5% of the larger, 0.6 up to 15%,
    /// else 0; 0 when either is missing. Example: 40 and 43 differ by 3, and 3/43 ≈ 0.07 gives 0.6;
    /// 10 and 13 give 3/13 ≈ 0.23, so 0.
    /// </summary>
    private static double CompareRadius(FeatureModel reference, FeatureModel target)
    {
        if (!reference.Radius.HasValue || !target.Radius.HasValue)
            return 0;

        double difference = Math.Abs(reference.Radius.Value - target.Radius.Value);
        double maximum = Math.Max(reference.Radius.Value, target.Radius.Value);
        if (difference <= 2.0)
            return 1.0;
        if (maximum <= 0.01)
            return difference <= 0.01 ? 1.0 : 0;

        double ratio = difference / maximum;
        if (ratio <= 0.05)
            return 1.0;
        return ratio <= 0.15 ? 0.6 : 0;
    }

    /// <summary>
    /// Two shapes without stroke match, and one with and one without do not. Otherwise they need
    /// colour distance within 28, width within 12%, both transparencies present and within 0.08,
    /// and identical dash text.
    /// </summary>
    private static bool SameStroke(FeatureModel reference, FeatureModel target)
    {
        if (!reference.HasStroke || !target.HasStroke)
            return reference.HasStroke == target.HasStroke;
        return ColorScore(reference.StrokeColor, target.StrokeColor) >= 0.85 &&
               CloseRatioScore(reference.StrokeWidth, target.StrokeWidth, closeTolerance: 0.12, looseTolerance: 0.30) >= 0.8 &&
               CloseAbsolute(reference.StrokeTransparency, target.StrokeTransparency, tolerance: 0.08) &&
               string.Equals(reference.StrokeDash, target.StrokeDash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Presence works as in SameStroke. Visible shadows need the same type and a colour score of at
    /// least 0.82, which given the tiers means distance within 28. Blur, distance, angle and
    /// transparency must be present on both sides, within 4, 3, 8 and 0.12.
    /// </summary>
    private static bool SameShadow(FeatureModel reference, FeatureModel target)
    {
        if (!reference.Shadow.HasShadow || !target.Shadow.HasShadow)
            return reference.Shadow.HasShadow == target.Shadow.HasShadow;
        return reference.Shadow.Type == target.Shadow.Type &&
               ColorScore(reference.Shadow.Color, target.Shadow.Color) >= 0.82 &&
               CloseAbsolute(reference.Shadow.Transparency, target.Shadow.Transparency, tolerance: 0.12) &&
               CloseAbsolute(reference.Shadow.Blur, target.Shadow.Blur, tolerance: 4) &&
               CloseAbsolute(reference.Shadow.Distance, target.Shadow.Distance, tolerance: 3) &&
               CloseAbsolute(reference.Shadow.Angle, target.Shadow.Angle, tolerance: 8);
    }

    /// <summary>
    /// All three transparencies must be present on both sides. FromShape reads fill and stroke
    /// transparency only when the matching colour is present, so a shape without a fill or stroke
    /// colour gives null here.
    /// </summary>
    private static bool SameOpacity(FeatureModel reference, FeatureModel target)
    {
        return CloseAbsolute(reference.FillTransparency, target.FillTransparency, tolerance: 0.08) &&
               CloseAbsolute(reference.StrokeTransparency, target.StrokeTransparency, tolerance: 0.08) &&
               CloseAbsolute(reference.OverallTransparency, target.OverallTransparency, tolerance: 0.08);
    }

    /// <summary>
    /// The weights total 4.7, so a different font name alone scores 3.7/4.7 ≈ 0.787 and passes. A
    /// different name and bold together score 3.2/4.7 ≈ 0.68 and fail.
    /// </summary>
    private static bool SameFont(FeatureModel reference, FeatureModel target)
    {
        return FontScore(reference.Font, target.Font) >= 0.78;
    }

    /// <summary>
    /// Both shapes need text, sizes within 8%, equal bold and text colours within distance 28. They
    /// must also share a column or a row, or have tops within 12% of the larger top.
    /// </summary>
    private static bool SameTextLevel(FeatureModel reference, FeatureModel target)
    {
        if (!reference.Font.HasText || !target.Font.HasText)
            return false;
        return CloseRatio(reference.Font.Size, target.Font.Size, tolerance: 0.08) &&
               reference.Font.Bold == target.Font.Bold &&
               ColorScore(reference.TextColor, target.TextColor) >= 0.82 &&
               (SameColumn(reference, target) || SameRow(reference, target) || CloseRatio(reference.Top, target.Top, tolerance: 0.12));
    }

    /// <summary>
    /// Any one alignment is enough: a shared row or column, or left, right, top, bottom or either
    /// centre within PositionTolerance.
    /// </summary>
    private static bool SamePositionPattern(FeatureModel reference, FeatureModel target)
    {
        return SameRow(reference, target) ||
               SameColumn(reference, target) ||
               CloseAbsolute(reference.Left, target.Left, tolerance: PositionTolerance) ||
               CloseAbsolute(reference.Right, target.Right, tolerance: PositionTolerance) ||
               CloseAbsolute(reference.Top, target.Top, tolerance: PositionTolerance) ||
               CloseAbsolute(reference.Bottom, target.Bottom, tolerance: PositionTolerance) ||
               CloseAbsolute(reference.CenterX, target.CenterX, tolerance: PositionTolerance) ||
               CloseAbsolute(reference.CenterY, target.CenterY, tolerance: PositionTolerance);
    }

    /// <summary>
    /// Groups compare by child count and the child signature from StructureModel; other kinds need
    /// both SameSize and SameStyle.
    /// </summary>
    private static bool SameStructure(FeatureModel reference, FeatureModel target)
    {
        if (reference.Kind != target.Kind)
            return false;
        if (reference.Kind == ObjectKind.Group)
            return reference.Structure.ChildCount == target.Structure.ChildCount && reference.Structure.Signature == target.Structure.Signature;
        return SameSize(reference, target) && SameStyle(reference, target);
    }

    /// <summary>
    /// The weights are name 1.0, size 1.0, bold 0.5, italic 0.3, colour 0.8, line spacing 0.4,
    /// character spacing 0.4 and alignment 0.3. Without text on both sides the score is 0.
    /// </summary>
    private static double FontScore(FontModel reference, FontModel target)
    {
        if (!reference.HasText || !target.HasText)
            return 0;
        double score = 0;
        double weight = 0;
        AddScore(ref score, ref weight, string.Equals(reference.Name, target.Name, StringComparison.OrdinalIgnoreCase) ? 1 : 0, 1.0);
        AddScore(ref score, ref weight, CloseRatioScore(reference.Size, target.Size, closeTolerance: 0.08, looseTolerance: 0.18), 1.0);
        AddScore(ref score, ref weight, reference.Bold == target.Bold ? 1 : 0, 0.5);
        AddScore(ref score, ref weight, reference.Italic == target.Italic ? 1 : 0, 0.3);
        AddScore(ref score, ref weight, ColorScore(reference.Color, target.Color), 0.8);
        AddScore(ref score, ref weight, CloseAbsolute(reference.LineSpacing, target.LineSpacing, tolerance: 2) ? 1 : 0, 0.4);
        AddScore(ref score, ref weight, CloseAbsolute(reference.CharacterSpacing, target.CharacterSpacing, tolerance: 1) ? 1 : 0, 0.4);
        AddScore(ref score, ref weight, reference.Alignment == target.Alignment ? 1 : 0, 0.3);
        return weight <= 0 ? 0 : score / weight;
    }

    /// <summary>
    /// Tiers by distance: up to 10 gives 1.0, up to 28 gives 0.85, up to 55 gives 0.55, and beyond
    /// that 0. A missing colour gives 0.
    /// </summary>
    private static double ColorScore(int? a, int? b)
    {
        if (!a.HasValue || !b.HasValue)
            return 0;
        double distance = ColorDistance(a.Value, b.Value);
        if (distance <= 10)
            return 1.0;
        if (distance <= 28)
            return 0.85;
        return distance <= 55 ? 0.55 : 0;
    }

    private static bool ColorClose(int a, int b, double tolerance)
    {
        return ColorDistance(a, b) <= tolerance;
    }

    /// <summary>
    /// The int is split into three bytes, lowest first, and the Euclidean distance is taken.
    /// Example: channels each off by 10 give √300 ≈ 17.3, which is ColorScore's 0.85 tier.
    /// </summary>
    private static double ColorDistance(int a, int b)
    {
        int ar = a & 0xFF, ag = (a >> 8) & 0xFF, ab = (a >> 16) & 0xFF;
        int br = b & 0xFF, bg = (b >> 8) & 0xFF, bb = (b >> 16) & 0xFF;
        return Math.Sqrt(Math.Pow(ar - br, 2) + Math.Pow(ag - bg, 2) + Math.Pow(ab - bb, 2));
    }

    /// <summary>
    /// Centres must be within 20% of the smaller height, never less than 3: heights 40 and 60 allow
    /// 8, and heights 10 and 12 allow 3.
    /// </summary>
    private static bool SameRow(FeatureModel a, FeatureModel b)
    {
        return CloseAbsolute(a.CenterY, b.CenterY, Math.Max(3.0, Math.Min(a.Height, b.Height) * 0.20));
    }

    private static bool SameColumn(FeatureModel a, FeatureModel b)
    {
        return CloseAbsolute(a.CenterX, b.CenterX, Math.Max(3.0, Math.Min(a.Width, b.Width) * 0.20));
    }

    private static bool CloseAbsolute(double? a, double? b, double tolerance)
    {
        return a.HasValue && b.HasValue && Math.Abs(a.Value - b.Value) <= tolerance;
    }

    private static bool CloseRatio(double a, double b, double tolerance)
    {
        return RelativeDiff(a, b) <= tolerance;
    }

    /// <summary>
    /// A relative difference up to closeTolerance scores 1.0, up to looseTolerance 0.6, and beyond
    /// that 0; missing values score 0.
    /// </summary>
    private static double CloseRatioScore(double? a, double? b, double closeTolerance, double looseTolerance)
    {
        if (!a.HasValue || !b.HasValue)
            return 0;
        double diff = RelativeDiff(a.Value, b.Value);
        if (diff <= closeTolerance)
            return 1.0;
        return diff <= looseTolerance ? 0.6 : 0;
    }

    /// <summary>
    /// The difference is divided by the larger magnitude, so 100 and 95 give 0.05. When both values
    /// are within 0.001 of zero, it returns the plain difference, so two zeros give 0 without
    /// dividing by zero.
    /// </summary>
    private static double RelativeDiff(double a, double b)
    {
        double maximum = Math.Max(Math.Abs(a), Math.Abs(b));
        if (maximum <= 0.001)
            return Math.Abs(a - b);
        return Math.Abs(a - b) / maximum;
    }
}
