/*
 * Finds shapes on a slide that resemble a reference shape and selects them in PowerPoint.
 * ApplyAuto runs Filter once for each mode in the shared ordered-mode list and records each mode's
 * match list and count. The shared policy then names a winning mode from those counts. Filter asks
 * Matches, which sends each mode to a predicate comparing ShapeFeature fields within fixed
 * tolerances. Select turns the chosen features into a shape range by name, selects it, and
 * releases the COM objects it obtained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class SimilarSelectEngine
    {
        /// <summary>
        /// When the policy names no winner, only the reference is selected, under the "smart" mode
        /// with found set to false. Otherwise the winning mode's stored list is selected with found
        /// set to true.
        /// </summary>
        private SimilarSelectResult ApplyAuto(dynamic slide, ShapeFeature reference, List<ShapeFeature> features, bool scanTruncated)
        {
            // Both maps are keyed by the mode strings from the policy and use ordinal comparison,
            // so a key must match a mode exactly.
            Dictionary<string, List<ShapeFeature>> modeMatches = new Dictionary<string, List<ShapeFeature>>(StringComparer.Ordinal);
            Dictionary<string, int> modeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string mode in AlvoMex.Shared.SimilarSelectAutoModePolicy.OrderedModes)
            {
                List<ShapeFeature> matches = Filter(reference, features, mode);
                modeMatches[mode] = matches;
                modeCounts[mode] = matches.Count;
            }
            // A non-empty winner is used directly as a key into modeMatches, so it has to be one
            // of the modes filtered above.
            var winner = AlvoMex.Shared.SimilarSelectAutoModePolicy.ChooseMostFrequent(modeCounts);
            return string.IsNullOrEmpty(winner)
                ? Select(slide, new List<ShapeFeature> { reference }, "smart", "智能相似", false, scanTruncated)
                : Select(slide, modeMatches[winner], winner, Label(winner), true, scanTruncated);
        }

        private static List<ShapeFeature> Filter(ShapeFeature reference, List<ShapeFeature> features, string mode)
        {
            // The Id test keeps any feature with the reference's Id in every mode's result,
            // whatever Matches says, so that feature adds to each mode's count.
            return features.Where(candidate => candidate.Id == reference.Id || Matches(reference, candidate, mode)).ToList();
        }

        private static bool Matches(ShapeFeature reference, ShapeFeature candidate, string mode)
        {
            // sameType is handled before the Kind check because SameNativeType does its own Kind
            // comparison. Every other mode needs equal Kind, and an unknown mode matches nothing.
            if (mode == "sameType") return SameNativeType(reference, candidate);
            if (reference.Kind != candidate.Kind) return false;
            switch (mode)
            {
                case "sameSize":
                    return RelativeDiff(reference.Width, candidate.Width) <= .035 && RelativeDiff(reference.Height, candidate.Height) <= .035;
                case "sameWidth":
                    return RelativeDiff(reference.Width, candidate.Width) <= .025;
                case "sameHeight":
                    return RelativeDiff(reference.Height, candidate.Height) <= .025;
                case "sameColor":
                    return SameChannelColor(reference, candidate);
                case "sameRadius":
                    return SameNullable(reference.Radius, candidate.Radius, 2, .06);
                case "sameStroke":
                    // Two shapes without a stroke match. When both have one, they also need close
                    // color, width and transparency and an identical dash string.
                    return reference.HasStroke == candidate.HasStroke && (!reference.HasStroke || (ColorClose(reference.StrokeColor, candidate.StrokeColor, 20) && SameNullable(reference.StrokeWidth, candidate.StrokeWidth, .35, .12) && Close(reference.StrokeTransparency, candidate.StrokeTransparency, .06) && string.Equals(reference.StrokeDash, candidate.StrokeDash, StringComparison.Ordinal)));
                case "sameShadow":
                    // As with strokes, shapes without a shadow match each other. Shadowed ones
                    // need close color, blur within 3 and distance within 2.5.
                    return reference.HasShadow == candidate.HasShadow && (!reference.HasShadow || (ColorClose(reference.ShadowColor, candidate.ShadowColor, 24) && Close(reference.ShadowBlur, candidate.ShadowBlur, 3) && Close(reference.ShadowDistance, candidate.ShadowDistance, 2.5)));
                case "sameOpacity":
                    // All three transparencies must be within .06, so a shape only matches on
                    // opacity if fill, stroke and overall values all agree.
                    return Close(reference.FillTransparency, candidate.FillTransparency, .06) && Close(reference.StrokeTransparency, candidate.StrokeTransparency, .06) && Close(reference.OverallTransparency, candidate.OverallTransparency, .06);
                case "sameFont":
                    return SameFont(reference, candidate, false);
                case "sameTextLevel":
                    return SameFont(reference, candidate, true);
                case "samePositionPattern":
                    return SamePosition(reference, candidate);
                case "sameStructure":
                    return SameStructure(reference, candidate);
                case "sameStyle":
                    return SameStyle(reference, candidate);
                default:
                    return false;
            }
        }

        private static bool SameNativeType(ShapeFeature reference, ShapeFeature candidate)
        {
            if (!string.Equals(reference.Kind, candidate.Kind, StringComparison.Ordinal)) return false;
            // A nonzero native type on either side decides the result on its own. Placeholder role
            // is compared only when both types are zero.
            if (reference.NativeShapeType != 0 || candidate.NativeShapeType != 0)
                return reference.NativeShapeType == candidate.NativeShapeType;
            return (reference.PlaceholderRole == 0 && candidate.PlaceholderRole == 0) ||
                   reference.PlaceholderRole == candidate.PlaceholderRole;
        }

        private static bool SameChannelColor(ShapeFeature a, ShapeFeature b)
        {
            // Any single channel being close is enough, so a shape matching only by text color
            // still counts as the same color.
            return ColorClose(a.FillColor, b.FillColor, 20) || ColorClose(a.TextColor, b.TextColor, 20) || ColorClose(a.StrokeColor, b.StrokeColor, 20);
        }

        private static bool SameStyle(ShapeFeature a, ShapeFeature b)
        {
            // Fill is compared only when at least one shape has a fill color, and then both color
            // and transparency must be close.
            if ((a.FillColor.HasValue || b.FillColor.HasValue) && (!ColorClose(a.FillColor, b.FillColor, 20) || !Close(a.FillTransparency, b.FillTransparency, .06))) return false;
            if (a.HasStroke != b.HasStroke) return false;
            if (a.HasStroke && (!ColorClose(a.StrokeColor, b.StrokeColor, 20) || !SameNullable(a.StrokeWidth, b.StrokeWidth, .35, .12))) return false;
            if ((a.Radius.HasValue || b.Radius.HasValue) && !SameNullable(a.Radius, b.Radius, 2, .08)) return false;
            // When either shape has text, both must have it, with the same font name ignoring
            // case, size within .06, and equal bold and italic flags.
            if (a.HasText || b.HasText)
            {
                if (!a.HasText || !b.HasText) return false;
                if (!string.Equals(a.FontName, b.FontName, StringComparison.OrdinalIgnoreCase) || RelativeDiff(a.FontSize, b.FontSize) > .06 ||
                    a.FontBold != b.FontBold || a.FontItalic != b.FontItalic) return false;
            }
            // Even when every check passes, the result is false if the reference has no fill,
            // stroke, radius or text. Shapes with none of these are not called the same style.
            return a.FillColor.HasValue || a.HasStroke || a.Radius.HasValue || a.HasText;
        }

        private static bool SameFont(ShapeFeature a, ShapeFeature b, bool requireLevel)
        {
            if (!a.HasText || !b.HasText) return false;
            // The text level uses a tighter size tolerance (.05) than the plain font mode (.08).
            bool sameStyle = string.Equals(a.FontName, b.FontName, StringComparison.OrdinalIgnoreCase) &&
                             RelativeDiff(a.FontSize, b.FontSize) <= (requireLevel ? .05 : .08) &&
                             a.FontBold == b.FontBold && ColorClose(a.TextColor, b.TextColor, 22);
            if (!sameStyle) return false;
            if (!requireLevel) return true;
            // For the text level, the shapes must also agree on italic and line up by row, by
            // column, or by top edges within the row tolerance.
            return a.FontItalic == b.FontItalic && (SameRow(a, b) || SameColumn(a, b) || Math.Abs(a.Top - b.Top) <= Math.Max(3, Math.Min(a.Height, b.Height) * .2));
        }

        private static bool SamePosition(ShapeFeature a, ShapeFeature b)
        {
            // One alignment is enough: centers sharing a row or column, or left, top, right or
            // bottom edges within 3 units.
            return SameRow(a, b) || SameColumn(a, b) || Math.Abs(a.Left - b.Left) <= 3 || Math.Abs(a.Top - b.Top) <= 3 ||
                   Math.Abs(a.Left + a.Width - (b.Left + b.Width)) <= 3 || Math.Abs(a.Top + a.Height - (b.Top + b.Height)) <= 3;
        }

        private static bool SameStructure(ShapeFeature a, ShapeFeature b)
        {
            if (a.Kind != b.Kind) return false;
            // Groups are compared only by child count and an exact Structure string. Other kinds
            // need width and height within .05 plus SameStyle.
            if (a.Kind == "group") return a.ChildCount == b.ChildCount && string.Equals(a.Structure, b.Structure, StringComparison.Ordinal);
            return RelativeDiff(a.Width, b.Width) <= .05 && RelativeDiff(a.Height, b.Height) <= .05 && SameStyle(a, b);
        }

        private static bool SameRow(ShapeFeature a, ShapeFeature b)
        {
            // The tolerance is a fifth of the smaller height but never below 3. Heights 40 and 10
            // give max(3, 2) = 3, and heights 40 and 50 give 8.
            double rowTol = Math.Max(3, Math.Min(a.Height, b.Height) * .2);
            return Math.Abs((a.Top + a.Height / 2) - (b.Top + b.Height / 2)) <= rowTol;
        }

        private static bool SameColumn(ShapeFeature a, ShapeFeature b)
        {
            double columnTol = Math.Max(3, Math.Min(a.Width, b.Width) * .2);
            return Math.Abs((a.Left + a.Width / 2) - (b.Left + b.Width / 2)) <= columnTol;
        }

        private static SimilarSelectResult Select(dynamic slide, List<ShapeFeature> matches, string mode, string label, bool found, bool scanTruncated)
        {
            // An empty list returns before any COM object is fetched.
            if (matches.Count == 0) return Empty("没有匹配对象");
            dynamic shapes = null, range = null;
            try
            {
                // The policy may cap the count. Only the first selectionCount matches, in feature
                // order, are selected, and the label then reports the cap.
                int selectionCount = AlvoMex.Shared.SimilarSelectWorkloadPolicy.BoundSelectionCount(matches.Count);
                bool selectionTruncated = selectionCount < matches.Count;
                object[] names = matches.Take(selectionCount).Select(item => (object)item.Name).ToArray();
                shapes = slide.Shapes;
                range = shapes.Range(names);
                range.Select();
                string description = label;
                if (scanTruncated) description += "（页面复杂，已限时筛选）";
                if (selectionTruncated) description += "（已限制为前" + selectionCount.ToString() + "个）";
                // Count is the number actually selected, not the total number of matches.
                return new SimilarSelectResult { Success = true, FoundSimilar = found, Count = selectionCount, Mode = mode, Label = description };
            }
            catch { return Empty("无法更新选区"); }
            finally
            {
                // These calls also run after a failure. The range is released before the Shapes
                // collection it came from.
                ReleaseCom(range);
                ReleaseCom(shapes);
            }
        }
    }
}
