using System.Collections.Generic;

namespace SyvaRix.Services;

/// <summary>
/// Snapshot of PowerPoint shape properties for Adaptive Touch.
/// </summary>
internal sealed record AdaptiveTouchObjectProperties(
    bool Available,
    string FillType,
    string FillColorHex,
    double FillTransparency,
    string GradientType,
    double GradientAngle,
    IReadOnlyList<AdaptiveTouchGradientStop> GradientStops,
    bool LineEnabled,
    string LineColorHex,
    double LineTransparency,
    double LineWeight,
    int LineDashStyle,
    int LineBeginArrowheadStyle,
    int LineEndArrowheadStyle,
    bool ShadowEnabled,
    string ShadowColorHex,
    double ShadowTransparency,
    double ShadowSize,
    double ShadowBlur,
    double ShadowAngle,
    double ShadowDistance,
    bool TextAvailable,
    string TextFillType,
    string TextFillColorHex,
    string TextGradientType,
    double TextGradientAngle,
    IReadOnlyList<AdaptiveTouchGradientStop> TextGradientStops,
    string FontColorHex,
    string FontName,
    double FontSize,
    double LineSpacing,
    double CharacterSpacing,
    double SpaceBefore,
    double SpaceAfter,
    int ZOrderPosition,
    int SlideShapeCount,
    bool FontBold = false,
    int ParagraphAlignment = 1);
