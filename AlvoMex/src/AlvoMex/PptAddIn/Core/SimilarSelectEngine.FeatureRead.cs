/*
 * Builds a ShapeFeature snapshot of one slide shape, reached through late-bound COM calls, for the
 * similar-select engine to compare. It reads identity, kind and geometry first. When a required
 * kind is given and the shape's kind differs, it stops there. Otherwise it reads only the feature
 * groups asked for in the flags, each in its own try block, so a failing COM call leaves that
 * group at its earlier values and the rest still run. Every COM sub-object it gets is released in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using AlvoMex.Shared;


namespace AlvoMex.PptAddIn.Core {
    internal sealed partial class SimilarSelectEngine {
        private sealed partial class ShapeFeature {
            public static ShapeFeature Read(dynamic shape, ShapeReadFeatures readFeatures, string requiredKind) {
                ShapeFeature feature = new ShapeFeature();
                feature.Id = ReadInt(delegate { return shape.Id; }, -1);
                feature.Name = ReadString(delegate { return shape.Name; });
                int nativeType = ReadInt(delegate { return shape.Type; }, 0);
                // The string fields start empty rather than null, so shapes whose groups are
                // skipped or fail still carry comparable values.
                feature.FontName = string.Empty;
                feature.StrokeDash = string.Empty;
                feature.Structure = string.Empty;
                dynamic textFrame = null;
                // The text frame is also probed for placeholders and unrecognised types even when
                // Text is not requested, because ReadKind below needs HasText to classify them.
                if ((HasFeature(readFeatures, ShapeReadFeatures.Text) || nativeType == TypePlaceholder || !IsKnownType(nativeType)) && ReadInt(delegate { return shape.HasTextFrame; }, 0) != 0) {
                    try {
                        // The frame is kept open in textFrame so the Text block can reuse it. It
                        // is released on the early return or after the Text block.
                        textFrame = shape.TextFrame;
                        feature.HasText = ReadInt(delegate { return textFrame.HasText; }, 0) != 0;
                    }
                    catch {
                    }
                }
                // Kind has to be known before the requiredKind filter below, so it cannot wait for
                // any optional group.
                feature.Kind = ReadKind(nativeType, feature.HasText);
                // AutoShapeType is read only for auto shapes; every other type gets 0.
                feature.NativeShapeType = nativeType == TypeAutoShape ? ReadInt(delegate { return shape.AutoShapeType; }, 0) : 0;
                feature.PlaceholderRole = 0;
                if (nativeType == TypePlaceholder) {
                    dynamic placeholderFormat = null;
                    try {
                        placeholderFormat = shape.PlaceholderFormat;
                        feature.PlaceholderRole = ReadInt(delegate { return placeholderFormat.Type; }, 0);
                    }
                    catch {
                    }
                    finally {
                        // This release runs whether or not the Type read succeeded.
                        ReleaseCom(placeholderFormat);
                    }
                }
                feature.Left = ReadDouble(delegate { return shape.Left; }, 0);
                feature.Top = ReadDouble(delegate { return shape.Top; }, 0);
                feature.Width = ReadDouble(delegate { return shape.Width; }, 0);
                feature.Height = ReadDouble(delegate { return shape.Height; }, 0);
                // On a kind mismatch the caller still gets id, name, kind, placeholder role and
                // bounds, but none of the optional groups. The open text frame is released first,
                // since the release at the end of the method is skipped.
                if (!string.IsNullOrEmpty(requiredKind) && !string.Equals(feature.Kind, requiredKind, StringComparison.Ordinal)) {
                    ReleaseCom(textFrame);
                    return feature;
                }
                if (HasFeature(readFeatures, ShapeReadFeatures.Fill)) {
                    dynamic fill = null;
                    dynamic fillColor = null;
                    try {
                        fill = shape.Fill;
                        // The fore colour is read only when the fill is visible, so an invisible
                        // fill leaves FillColor unset. Transparency is read in both cases.
                        if (ReadInt(delegate { return fill.Visible; }, 0) != 0) {
                            fillColor = fill.ForeColor;
                            feature.FillColor = ReadIntNullable(delegate { return fillColor.RGB; });
                        }
                        feature.FillTransparency = ReadDoubleNullable(delegate { return fill.Transparency; });
                    }
                    catch {
                    }
                    finally {
                        // Objects are released in reverse order of acquisition, child before
                        // parent.
                        ReleaseCom(fillColor);
                        ReleaseCom(fill);
                    }
                }
                if (HasFeature(readFeatures, ShapeReadFeatures.Stroke)) {
                    dynamic line = null;
                    dynamic lineColor = null;
                    try {
                        line = shape.Line;
                        feature.HasStroke = ReadInt(delegate { return line.Visible; }, 0) != 0;
                        // Colour, weight, dash and transparency are read only for a visible line.
                        // An invisible stroke keeps StrokeDash as the empty string set above.
                        if (feature.HasStroke) {
                            lineColor = line.ForeColor;
                            feature.StrokeColor = ReadIntNullable(delegate { return lineColor.RGB; });
                            feature.StrokeWidth = ReadDoubleNullable(delegate { return line.Weight; });
                            feature.StrokeDash = ReadString(delegate { return line.DashStyle; });
                            feature.StrokeTransparency = ReadDoubleNullable(delegate { return line.Transparency; });
                        }
                    }
                    catch {
                    }
                    finally {
                        ReleaseCom(lineColor);
                        ReleaseCom(line);
                    }
                }
                // Overall transparency comes from PictureFormat, so it is read only for pictures.
                if (HasFeature(readFeatures, ShapeReadFeatures.Opacity) && nativeType == TypePicture) {
                    dynamic pictureFormat = null;
                    try {
                        pictureFormat = shape.PictureFormat;
                        feature.OverallTransparency = ReadDoubleNullable(delegate { return pictureFormat.Transparency; });
                    }
                    catch {
                    }
                    finally {
                        ReleaseCom(pictureFormat);
                    }
                }
                if (HasFeature(readFeatures, ShapeReadFeatures.Radius) && nativeType == TypeAutoShape) {
                    dynamic adjustments = null;
                    try {
                        adjustments = shape.Adjustments;
                        double firstAdjustment = ReadDoubleNullable(delegate { return adjustments.Item(1); }) ?? 0;
                        // The radius is the first adjustment scaled by the shorter side. For
                        // example, a 200 by 100 shape with adjustment 0.1 gives 10. A zero or
                        // missing adjustment gives null.
                        feature.Radius = firstAdjustment > 0 ? Math.Min(feature.Width, feature.Height) * firstAdjustment : (double?)null;
                    }
                    catch {
                    }
                    finally {
                        ReleaseCom(adjustments);
                    }
                }
                if (HasFeature(readFeatures, ShapeReadFeatures.Text) && feature.HasText) {
                    dynamic textRange = null;
                    dynamic textCharacters = null;
                    dynamic textFont = null;
                    dynamic fontColor = null;
                    dynamic paragraphFormat = null;
                    try {
                        // Reuses the frame opened earlier. Otherwise it opens one here, for
                        // example when the earlier probe failed after HasText was set.
                        if (textFrame == null) {
                            textFrame = shape.TextFrame;
                        }
                        textRange = textFrame.TextRange;
                        // Font, colour, size and style come from the first character only, so
                        // mixed formatting is represented by its opening run. Alignment comes from
                        // the whole range's paragraph format.
                        textCharacters = textRange.Characters(1, 1);
                        textFont = textCharacters.Font;
                        fontColor = textFont.Color;
                        paragraphFormat = textRange.ParagraphFormat;
                        feature.TextColor = ReadIntNullable(delegate { return fontColor.RGB; });
                        feature.FontName = ReadString(delegate { return textFont.Name; });
                        feature.FontSize = ReadDouble(delegate { return textFont.Size; }, 0);
                        feature.FontBold = ReadInt(delegate { return textFont.Bold; }, 0) != 0;
                        feature.FontItalic = ReadInt(delegate { return textFont.Italic; }, 0) != 0;
                        feature.TextAlignment = ReadInt(delegate { return paragraphFormat.Alignment; }, 0);
                    }
                    catch {
                    }
                    finally {
                        ReleaseCom(paragraphFormat);
                        ReleaseCom(fontColor);
                        ReleaseCom(textFont);
                        ReleaseCom(textCharacters);
                        ReleaseCom(textRange);
                    }
                }
                // Released after the Text block and before Shadow, because no later group uses the
                // text frame.
                ReleaseCom(textFrame);
                if (HasFeature(readFeatures, ShapeReadFeatures.Shadow)) {
                    dynamic shadow = null;
                    dynamic shadowColor = null;
                    try {
                        shadow = shape.Shadow;
                        feature.HasShadow = ReadInt(delegate { return shadow.Visible; }, 0) != 0;
                        if (feature.HasShadow) {
                            shadowColor = shadow.ForeColor;
                            feature.ShadowColor = ReadIntNullable(delegate { return shadowColor.RGB; });
                            feature.ShadowBlur = ReadDoubleNullable(delegate { return shadow.Blur; });
                            // Only the horizontal offset is recorded as the shadow distance.
                            // OffsetY is not read.
                            feature.ShadowDistance = ReadDoubleNullable(delegate { return shadow.OffsetX; });
                        }
                    }
                    catch {
                    }
                    finally {
                        ReleaseCom(shadowColor);
                        ReleaseCom(shadow);
                    }
                }
                if (HasFeature(readFeatures, ShapeReadFeatures.Structure) && nativeType == TypeGroup) {
                    dynamic groupItems = null;
                    try {
                        groupItems = shape.GroupItems;
                        feature.ChildCount = ReadInt(delegate { return groupItems.Count; }, 0);
                        // Only up to the bound returned by the workload policy are inspected,
                        // which caps the COM calls made on large groups.
                        int childLimit = SimilarSelectWorkloadPolicy.BoundGroupChildCount(feature.ChildCount);
                        List<string> signatures = new List<string>();
                        for (int index = 1; index <= childLimit; index++) {
                            dynamic child = null;
                            try {
                                child = groupItems.Item(index);
                                // Each signature is kind:widthRatio x heightRatio, with each child
                                // size divided by the group size and rounded to two decimals. For
                                // example, a 50 by 40 child in a 200 by 80 group gives a width
                                // ratio of 0.25 and a height ratio of 0.5. Math.Max(1, ...) keeps
                                // a zero-size group from dividing by zero.
                                signatures.Add(ReadKind(ReadInt(delegate { return child.Type; }, 0), false) + ":" +
                                    Math.Round(ReadDouble(delegate { return child.Width; }, 0) / Math.Max(1, feature.Width), 2) + "x" +
                                    Math.Round(ReadDouble(delegate { return child.Height; }, 0) / Math.Max(1, feature.Height), 2));
                            }
                            finally {
                                // The inner try has no catch, so a failing child still gets
                                // released. The exception then goes to the outer catch, which
                                // leaves Structure empty while ChildCount stays set.
                                ReleaseCom(child);
                            }
                        }
                        if (childLimit < feature.ChildCount) {
                            // Children beyond the bound are summarised as one "+N" entry. For
                            // example, 25 children with a bound of 20 add "+5".
                            signatures.Add("+" + (feature.ChildCount - childLimit));
                        }
                        // The entries are joined with "|" in GroupItems order, so two groups
                        // compare equal only if their children line up in the same sequence.
                        feature.Structure = string.Join("|", signatures);
                    }
                    catch {
                    }
                    finally {
                        ReleaseCom(groupItems);
                    }
                }
                return feature;
            }
        }
    }
}
