/*
 * Defines immutable result objects that report whether a text-spacing or shape-style adjustment
 * was applied, to how many shapes, and with what value and unit. Each result is built only through
 * its Applied or NotApplied factory, which sets Changed. The text-spacing result derives its unit
 * and label from the mode, while the shape-style result takes both from the caller.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
}

public sealed class TextSpacingAdjustmentResult
{
    private TextSpacingAdjustmentResult(TextSpacingMode mode, bool changed, int shapeCount, double value)
    {
        Mode = mode;
        Changed = changed;
        ShapeCount = shapeCount;
        Value = value;
    }

    public TextSpacingMode Mode { get; }

    public bool Changed { get; }

    public int ShapeCount { get; }

    public double Value { get; }

    /// <summary>
    /// Line spacing is a multiplier; every other mode is in points.
    /// </summary>
    public string Unit => Mode == TextSpacingMode.Line ? "×" : "pt";

    /// <summary>
    /// Modes other than the three listed fall back to the generic text-spacing label.
    /// </summary>
    public string Label => Mode switch
    {
        TextSpacingMode.Character => "字间距",
        TextSpacingMode.Line => "行间距",
        TextSpacingMode.ParagraphAfter => "段后间距",
        _ => "文本间距"
    };

    public static TextSpacingAdjustmentResult Applied(TextSpacingMode mode, int shapeCount, double value)
    {
        return new TextSpacingAdjustmentResult(mode, true, shapeCount, value);
    }

    /// <summary>
    /// Value is forced to 0, so check Changed before reading it; ShapeCount is still carried.
    /// </summary>
    public static TextSpacingAdjustmentResult NotApplied(TextSpacingMode mode, int shapeCount)
    {
        return new TextSpacingAdjustmentResult(mode, false, shapeCount, 0);
    }
}

public sealed class ShapeStyleAdjustmentResult
{
    private ShapeStyleAdjustmentResult(string label, bool changed, int shapeCount, double value, string unit)
    {
        Label = label;
        Changed = changed;
        ShapeCount = shapeCount;
        Value = value;
        Unit = unit;
    }

    public string Label { get; }

    public bool Changed { get; }

    public int ShapeCount { get; }

    public double Value { get; }

    public string Unit { get; }

    public static ShapeStyleAdjustmentResult Applied(string label, int shapeCount, double value, string unit)
    {
        return new ShapeStyleAdjustmentResult(label, true, shapeCount, value, unit);
    }

    /// <summary>
    /// Value is 0 here too, but Unit is still kept.
    /// </summary>
    public static ShapeStyleAdjustmentResult NotApplied(string label, int shapeCount, string unit)
    {
        return new ShapeStyleAdjustmentResult(label, false, shapeCount, 0, unit);
    }
}

public sealed class MouseWheelHookService : IDisposable
{
    public event Func<int, Point, bool>? Wheel;

    public event Action<Point>? LeftButtonDown;

    public event Action<Point>? MouseMoved;

    public event Func<int, bool, Point, bool>? XButtonChanged;

    public bool IsRunning => false;

    public bool MouseMoveTrackingEnabled
    {
        get;
        set;
    }

    public void Start()
    {
    }

    public void Stop()
    {
        // Stop only resets the tracking flag; Start does not set it again.
        MouseMoveTrackingEnabled = false;
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Positional record, so instances with equal index, role and density compare equal.
/// </summary>
internal sealed record OcrBlockStyle(int BlockIndex, OcrTextRole Role, double StrokeDensity);
