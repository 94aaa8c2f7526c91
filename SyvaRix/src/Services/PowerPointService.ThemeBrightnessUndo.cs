/*
 * Holds the brightness helpers shared by the theme-colour appliers, plus thin wrappers over
 * PowerPoint's own undo and redo. The readers fall back to 0 when a colour has no readable
 * Brightness. ResolveThemeBrightness chooses between an explicit value, the next step of
 * ThemeBrightnessCycle found by nearest match, and a reset to 0. Undo and redo run the built-in
 * commands one at a time through the connected Application.
 */
using System;
using System.Drawing.Imaging;

namespace SyvaRix.Services;

/// <summary>
/// PowerPoint COM interop service.
/// </summary>
public sealed partial class PowerPointService
{
    /// <summary>
    /// Any COM failure, such as a colour that exposes no Brightness, reads as 0, so callers treat
    /// it as the untinted tone.
    /// </summary>
    private static float ReadColorBrightness(dynamic color)
    {
        try
        {
            return Convert.ToSingle(color.Brightness);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Determines whether the given COM shape is a group (MsoGroup = 6).
    /// </summary>
    private static bool IsGroupShape(dynamic shape)
    {
        try
        {
            return Convert.ToInt32(shape.Type) == msoGroup;
        }
        catch
        {
            return false;
        }
    }

    private static float ReadThemeBrightness(dynamic shape)
    {
        try
        {
            return Convert.ToSingle(shape.Fill.ForeColor.Brightness);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// An explicit value wins and goes through Clamp with bounds -1 and 1; otherwise cycling
    /// advances from the current tone, and no cycling resets to 0.
    /// </summary>
    private static float ResolveThemeBrightness(bool cycleBrightness, float currentBrightness, float? explicitBrightness)
    {
        if (explicitBrightness.HasValue)
        {
            return Clamp(explicitBrightness.Value, -1, 1);
        }

        return cycleBrightness ? NextThemeBrightness(currentBrightness) : 0;
    }

    private static float NextThemeBrightness(float currentBrightness)
    {
        var index = FindThemeBrightnessIndex(currentBrightness);
        // The modulo wraps the last entry in the cycle back to the first.
        return ThemeBrightnessCycle[(index + 1) % ThemeBrightnessCycle.Length];
    }

    /// <summary>
    /// Matches within 0.03 absorb float drift from COM, and the first entry in range wins. A
    /// brightness that matches no entry returns 0, so NextThemeBrightness then yields the entry
    /// after the first.
    /// </summary>
    private static int FindThemeBrightnessIndex(float brightness)
    {
        for (var i = 0; i < ThemeBrightnessCycle.Length; i++)
        {
            if (Math.Abs(brightness - ThemeBrightnessCycle[i]) < 0.03f)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>Creates a new undo group so subsequent Undo steps stay within PowerPoint.</summary>
    public bool StartNewUndoEntry()
    {
        try
        {
            if (!Connect(createIfMissing: false))
            {
                return false;
            }
            dynamic app = Application;
            app.StartNewUndoEntry();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Executes PowerPoint native Undo steps times. steps &gt; 0.</summary>
    public int ExecuteUndoSteps(int steps)
    {
        if (steps <= 0) return 0;
        try
        {
            if (!Connect(createIfMissing: false)) return 0;
        }
        catch { return 0; }
        var executed = 0;
        // Each step runs the built-in Undo command, and the first exception stops the loop. With
        // steps = 5 and a failure on the third call, the result is 2.
        for (var i = 0; i < steps; i++)
        {
            try
            {
                dynamic app = Application;
                app.CommandBars.ExecuteMso("Undo");
                executed++;
            }
            catch { break; }
        }
        return executed;
    }

    /// <summary>
    /// Mirrors ExecuteUndoSteps with the built-in Redo command and the same count that stops at the
    /// first failure.
    /// </summary>
    public int ExecuteRedoSteps(int steps)
    {
        if (steps <= 0) return 0;
        try
        {
            if (!Connect(createIfMissing: false)) return 0;
        }
        catch { return 0; }
        var executed = 0;
        for (var i = 0; i < steps; i++)
        {
            try
            {
                dynamic app = Application;
                app.CommandBars.ExecuteMso("Redo");
                executed++;
            }
            catch { break; }
        }
        return executed;
    }

    public bool HasEyedropperTargetSelection()
    {
        // Returns true as soon as any selected shape passes IsEyedropperTarget; an empty selection
        // yields false.
        foreach (var shape in GetSelectedShapes())
        {
            if (IsEyedropperTarget(shape))
            {
                return true;
            }
        }
        return false;
    }
}
