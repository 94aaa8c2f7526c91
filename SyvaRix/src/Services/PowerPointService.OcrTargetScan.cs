/*
 * Builds the list of OCR image targets in the active presentation for a given scope.
 * SelectedPictures takes the current selection on the active slide, AllSlides walks every slide
 * from GetAllSlides, and any other scope uses GetSelectedSlidesForOcr. Each shape that passes
 * IsOcrImageCandidate goes through AddOcrTarget with one shared key set, so a shape is listed once
 * even if it is reached twice. Targets is assigned only after the whole scan finishes; a failure
 * leaves it at its default and sets Error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptOcrScanResult ScanOcrTargets(OcrScope scope)
    {
        var result = new PptOcrScanResult { Scope = scope };
        try
        {
            if (!Connect(false)) { result.Error = "未连接到 PowerPoint"; return result; }
            dynamic app = Application;
            if (app == null) { result.Error = "未连接到 PowerPoint"; return result; }
            dynamic presentation = app.ActivePresentation;
            if (presentation == null) { result.Error = "未找到活动文稿"; return result; }

            // An unreadable name or path falls back to an empty string, and both values are copied
            // into every target.
            var presentationName = TryReadString(() => Convert.ToString(presentation.Name));
            var presentationPath = TryReadString(() => Convert.ToString(presentation.FullName));
            var targets = new List<PptOcrTarget>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            if (scope == OcrScope.SelectedPictures)
            {
                // A missing active slide ends the scan before the selection is read.
                dynamic slide = GetActiveSlide();
                if (slide == null)
                {
                    result.Error = "未找到当前页";
                    return result;
                }

                // Every selected shape is attributed to the active slide.
                foreach (dynamic shape in GetSelectedShapes())
                {
                    if (!IsOcrImageCandidate(shape)) continue;
                    AddOcrTarget(targets, seen, presentationPath, presentationName, slide, shape);
                }
            }
            else
                {
                    dynamic slideCollection = scope == OcrScope.AllSlides ? GetAllSlides(presentation) : GetSelectedSlidesForOcr();
                    foreach (dynamic slide in slideCollection)
                    {
                        dynamic shapes = slide.Shapes;
                        int count = Convert.ToInt32(shapes.Count);
                        // Only the top-level entries of each slide's 1-based Shapes collection are
                        // visited here.
                        for (int i = 1; i <= count; i++)
                        {
                            dynamic shape = shapes.Item(i);
                            if (!IsOcrImageCandidate(shape)) continue;
                            AddOcrTarget(targets, seen, presentationPath, presentationName, slide, shape);
                        }
                    }
                }

            result.Targets = targets;
        }
        catch (Exception ex)
        {
            // One COM error anywhere stops the whole scan, including targets already found,
            // because Targets is never assigned.
            result.Error = FriendlyComError(ex);
        }
        return result;
    }
}
