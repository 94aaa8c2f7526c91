/*
 * Adds one effect built from an AnimationEffectTemplate to a sequence, and lists the shapes
 * selected in the active window for CopySelectedAnimations' fallback path.
 */
using System.Globalization;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void AddAnimationEffect(dynamic sequence, dynamic shape, AnimationEffectTemplate template, int? preferredIndex = null)
    {
        dynamic effect;
        try
        {
            // First tries AddEffect with the preferred sequence position, then without the index,
            // then with only the shape and effect type. Whichever call succeeds first supplies the
            // effect.
            effect = preferredIndex.HasValue
                ? sequence.AddEffect(shape, template.EffectType, 0, NormalizeTimelineTrigger(template.Trigger), preferredIndex.Value)
                : sequence.AddEffect(shape, template.EffectType, 0, NormalizeTimelineTrigger(template.Trigger));
        }
        catch
        {
            try { effect = sequence.AddEffect(shape, template.EffectType, 0, NormalizeTimelineTrigger(template.Trigger)); }
            catch { effect = sequence.AddEffect(shape, template.EffectType); }
        }

        dynamic timing = effect.Timing;
        // Trigger, delay and duration are written after creation because the shortest fallback
        // call passes no trigger. Delay goes through ClampTimelineSeconds with bounds -60 and 600,
        // and duration with bounds 0.01 and 600.
        timing.TriggerType = NormalizeTimelineTrigger(template.Trigger);
        timing.TriggerDelayTime = ClampTimelineSeconds(template.Delay, -60, 600);
        timing.Duration = ClampTimelineSeconds(template.Duration, 0.01, 600);
        // Exit and direction are best-effort, so a failure leaves whatever the add call produced.
        try { effect.Exit = template.IsExit ? msoTrue : msoFalse; } catch { }
        if (template.Direction != 0)
        {
            try { effect.EffectParameters.Direction = template.Direction; } catch { }
        }
    }

    private List<object> ReadSelectedAnimationShapes()
    {
        var result = new List<object>();
        try
        {
            dynamic selection = Application.ActiveWindow.Selection;
            dynamic shapeRange;
            // Falls back to ChildShapeRange when reading ShapeRange throws.
            try { shapeRange = selection.ShapeRange; }
            catch { shapeRange = selection.ChildShapeRange; }
            // The collection is 1-based and capped at the batch selection limit. An exception
            // partway through returns the shapes gathered so far.
            int count = Math.Min(Convert.ToInt32(shapeRange.Count, CultureInfo.InvariantCulture), AnimationTimelineBatchSelectionLimit);
            for (int index = 1; index <= count; index++) result.Add(shapeRange[index]);
        }
        catch { }
        return result;
    }
}
