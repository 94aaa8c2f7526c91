/*
 * Replaces fonts across the whole active presentation in one pass. The request is validated,
 * PowerPoint is connected and an undo entry is opened. A protected-font set, the slide size and
 * one shared result then go through the slide, design, notes/handout and theme steps in that
 * order, each adding its counts to the result. The presentation reference is released on every
 * path.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Max is applied before Min, so if minimum exceeds maximum the result is maximum, e.g.
    /// Clamp(5, 10, 3) gives 3.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum) => Math.Min(maximum, Math.Max(minimum, value));

    private static float Clamp(float value, float minimum, float maximum) => Math.Min(maximum, Math.Max(minimum, value));

    private static double Clamp(double value, double minimum, double maximum) => Math.Min(maximum, Math.Max(minimum, value));

    private static bool ContainsOrdinalIgnoreCase(string source, string value) => source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public PresentationFontReplaceResult ApplyThemeFontsToPresentation(PresentationFontReplaceRequest request)
    {
        var result = new PresentationFontReplaceResult();
        // Returns before connecting, leaving Success at its default.
        if (request == null || !request.HasUsableTargets())
        {
            result.Error = "请先选择中文和英文的标题、正文字体";
            return result;
        }

        dynamic presentation = null;
        try
        {
            if (!Connect(false))
            {
                result.Error = "未连接到当前 PowerPoint 演示文稿";
                return result;
            }

            presentation = Application.ActivePresentation;
            // A failed undo entry is ignored so replacement still proceeds.
            try { Application.StartNewUndoEntry(); } catch { }

            // Blank names are dropped and the rest trimmed, so " Arial" and "arial" are one entry.
            var protectedFonts = new HashSet<string>(
                request.ProtectedFonts.Where(font => !string.IsNullOrWhiteSpace(font)).Select(font => font.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var slideWidth = ReadDouble(() => presentation.PageSetup.SlideWidth, 960);
            var slideHeight = ReadDouble(() => presentation.PageSetup.SlideHeight, 540);

            ProcessPresentationSlides(presentation, request, protectedFonts, slideWidth, slideHeight, result);
            ProcessPresentationDesigns(presentation, request, protectedFonts, slideWidth, slideHeight, result);
            ProcessPresentationNotesAndHandoutMasters(presentation, request, protectedFonts, slideWidth, slideHeight, result);
            UpdatePresentationThemeFonts(presentation, request, result);

            // Partial failure still counts as success when anything changed, e.g. 3 failed objects
            // with 5 replaced runs gives true.
            result.Success = result.FailedObjects == 0 || result.ReplacedRuns > 0 || result.ThemeBoundRuns > 0 || result.UpdatedThemeSlots > 0;
        }
        catch
        {
            // Counts from steps that finished before the exception stay in the result.
            result.Error = "整份演示文稿字体替换失败";
            result.FailedObjects++;
        }
        finally
        {
            ReleaseComReference(presentation);
        }

        return result;
    }
}
