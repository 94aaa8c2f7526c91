/*
 * Builds an AnimationLibraryPreset that describes one live effect on a slide, tagged with the
 * presentation, slide number and shape name it came from. Timing is normalized the same way as in
 * ReadAnimationEffectTemplate. The trigger defaults to page click before normalization, delay is
 * rounded, and duration is rounded with a 0.01 floor and 0.5 when unreadable.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using WF = System.Windows.Forms;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static AnimationLibraryPreset ReadAnimationPreset(dynamic effect, dynamic timing, dynamic shape, int slideNumber, string presentationName)
    {
        var effectType = ReadIntProperty(effect, "EffectType", 0);
        var trigger = NormalizeTimelineTrigger(ReadIntProperty(timing, "TriggerType", msoAnimTriggerOnPageClick));
        var delay = RoundTimelineSeconds(ReadDoubleProperty(timing, "TriggerDelayTime", 0d));
        var duration = Math.Max(0.01, RoundTimelineSeconds(ReadDoubleProperty(timing, "Duration", 0.5)));
        var exit = ReadIntProperty(effect, "Exit", 0) != 0;
        var direction = ReadAnimationDirection(effect);
        // The signature feeds the Id, so two effects with the same quantized settings get the same
        // "document-" Id regardless of slide or shape.
        var signature = AnimationPresetSignature(effectType, trigger, delay, duration, exit, direction);
        var effectName = AnimationEffectName(effectType);
        var name = ReadStringProperty(shape, "Name", "对象");
        // Each source list starts with a single entry and UsageCount starts at 1. The location
        // string joins the presentation name with the slide number.
        var preset = new AnimationLibraryPreset
        {
            Id = "document-" + signature,
            Signature = signature,
            Name = effectName + " · " + AnimationTriggerName(trigger),
            Description = AnimationEffectDescription(effectName, trigger, delay, duration, exit),
            Category = AnimationEffectCategory(effectType, exit),
            EffectType = effectType,
            Trigger = trigger,
            TriggerName = AnimationTriggerName(trigger),
            Delay = delay,
            Duration = duration,
            IsExit = exit,
            Direction = direction,
            UsageCount = 1,
            Source = "document",
            SourcePresentations = new List<string> { presentationName },
            SourceLocations = new List<string> { presentationName + " · 第 " + slideNumber + " 页" },
            SourceSlides = new List<int> { slideNumber }
        };
        var sourceObjects = new List<string>();
        sourceObjects.Add(name);
        preset.SourceObjects = sourceObjects;
        return preset;
    }
}
