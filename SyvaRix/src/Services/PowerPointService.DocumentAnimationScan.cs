/*
 * Walks every open presentation, each of its slides and each main-sequence animation effect
 * through COM, and turns each effect into an AnimationLibraryPreset with ReadAnimationPreset.
 * Presets that share a Signature are merged into one entry that keeps a usage count and a few
 * sample sources. A time budget and limits on presentations, slides and effects bound the scan;
 * reaching any of them marks the state as truncated and keeps what was gathered. Failures are
 * counted at each level instead of stopping the scan, and the merged list is sorted so the most
 * reused presets come first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public AnimationDocumentLibraryState ScanDocumentAnimationLibrary()
    {
        var state = new AnimationDocumentLibraryState();
        if (!Connect(false))
        {
            state.Error = "未连接到当前 PowerPoint 演示文稿";
            return state;
        }
        var stopwatch = Stopwatch.StartNew();
        var grouped = new Dictionary<string, AnimationLibraryPreset>(StringComparer.Ordinal);
        try
        {
            dynamic presentations = Application!.Presentations;
            state.PresentationCount = Convert.ToInt32(presentations.Count, CultureInfo.InvariantCulture);
            // Only the first AnimationDocumentScanPresentationLimit presentations are visited, and
            // the overflow is flagged as truncation after the loop.
            var presentationLimit = Math.Min(state.PresentationCount, AnimationDocumentScanPresentationLimit);
            for (var presentationIndex = 1; presentationIndex <= presentationLimit; presentationIndex++)
            {
                // The budget test is repeated at each level, so a long scan stops at the next
                // presentation, slide or effect boundary; the effect-level test leaves out the
                // slide limit.
                if (stopwatch.ElapsedMilliseconds >= AnimationDocumentScanTimeBudgetMs || state.TotalEffects >= AnimationDocumentScanEffectLimit || state.SlideCount >= AnimationDocumentScanSlideLimit)
                {
                    state.Truncated = true;
                    break;
                }
                try
                {
                    dynamic presentation = presentations[presentationIndex];
                    var presentationName = ReadStringProperty(presentation, "Name", "演示文稿 " + presentationIndex);
                    dynamic slides = presentation.Slides;
                    var slideCount = Convert.ToInt32(slides.Count, CultureInfo.InvariantCulture);
                    state.ScannedPresentationCount++;
                    for (var slideIndex = 1; slideIndex <= slideCount; slideIndex++)
                    {
                        if (stopwatch.ElapsedMilliseconds >= AnimationDocumentScanTimeBudgetMs || state.TotalEffects >= AnimationDocumentScanEffectLimit || state.SlideCount >= AnimationDocumentScanSlideLimit)
                        {
                            state.Truncated = true;
                            break;
                        }
                        try
                        {
                            dynamic slide = slides[slideIndex];
                            // The slide is counted before its timeline is read, so a slide that
                            // then throws appears in both SlideCount and SkippedSlides.
                            state.SlideCount++;
                            dynamic sequence = slide.TimeLine.MainSequence;
                            var effectCount = Convert.ToInt32(sequence.Count, CultureInfo.InvariantCulture);
                            for (var effectIndex = 1; effectIndex <= effectCount; effectIndex++)
                            {
                                if (stopwatch.ElapsedMilliseconds >= AnimationDocumentScanTimeBudgetMs || state.TotalEffects >= AnimationDocumentScanEffectLimit)
                                {
                                    state.Truncated = true;
                                    break;
                                }
                                try
                                {
                                    dynamic effect = GetSequenceEffect(sequence, effectIndex);
                                    dynamic timing = effect.Timing;
                                    dynamic shape = effect.Shape;
                                    AnimationLibraryPreset preset = ReadAnimationPreset(effect, timing, shape, slideIndex, presentationName);
                                    // TotalEffects rises only after ReadAnimationPreset succeeds;
                                    // an effect that throws before this point counts as skipped
                                    // instead.
                                    state.TotalEffects++;
                                    if (!grouped.TryGetValue(preset.Signature, out AnimationLibraryPreset? existing))
                                    {
                                        // The first preset seen for a signature becomes the
                                        // group's entry as it is, carrying its own single source
                                        // location, presentation and object.
                                        grouped[preset.Signature] = preset;
                                    }
                                    else
                                    {
                                        existing.UsageCount++;
                                        // A freshly read preset is expected to carry one source
                                        // location and one source object at index 0, and these are
                                        // merged into the existing entry. Samples are capped at 8
                                        // locations, 5 presentations and 5 objects and are never
                                        // repeated, while UsageCount keeps counting past those
                                        // caps.
                                        var source = preset.SourceLocations[0];
                                        if (existing.SourceLocations.Count < 8 && !existing.SourceLocations.Contains(source))
                                        {
                                            existing.SourceLocations.Add(source);
                                        }
                                        if (existing.SourcePresentations.Count < 5 && !existing.SourcePresentations.Contains(presentationName))
                                        {
                                            existing.SourcePresentations.Add(presentationName);
                                        }
                                        if (existing.SourceObjects.Count < 5 && !existing.SourceObjects.Contains(preset.SourceObjects[0]))
                                        {
                                            existing.SourceObjects.Add(preset.SourceObjects[0]);
                                        }
                                    }
                                }
                                catch
                                {
                                    state.SkippedEffects++;
                                }
                            }
                        }
                        catch
                        {
                            state.SkippedSlides++;
                        }
                    }
                }
                catch
                {
                    state.SkippedPresentations++;
                }
            }
            if (state.PresentationCount > AnimationDocumentScanPresentationLimit)
            {
                state.Truncated = true;
            }
            foreach (var item in grouped.Values)
            {
                state.Items.Add(item);
            }
            // Sorted by highest UsageCount first, then by Category and then by Name, both compared
            // with the current culture. Example: a preset used 5 times precedes two presets used 3
            // times, and those two are ordered by category.
            state.Items.Sort((left, right) =>
            {
                var usage = right.UsageCount.CompareTo(left.UsageCount);
                if (usage != 0)
                {
                    return usage;
                }
                var category = string.Compare(left.Category, right.Category, StringComparison.CurrentCulture);
                return category != 0 ? category : string.Compare(left.Name, right.Name, StringComparison.CurrentCulture);
            });
            foreach (var item in state.Items)
            {
                if (item.UsageCount > 1)
                {
                    // Counts the groups whose signature occurred more than once.
                    state.DuplicateGroupCount++;
                }
            }
            state.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            state.Success = true;
            return state;
        }
        catch (Exception ex)
        {
            // A failure outside the per-item catches, such as reading the presentation collection,
            // ends the scan before Success is set, and the exception message is appended to the
            // error text.
            state.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            state.Error = "读取当前文档动画失败：" + ex.Message;
            return state;
        }
    }
}
