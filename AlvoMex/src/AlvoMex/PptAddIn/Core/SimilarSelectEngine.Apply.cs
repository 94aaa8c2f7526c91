/*
 * Apply reads the active window's slide and current selection through late-bound COM, checks that
 * a usable reference is selected, and reads that reference's features for the requested mode. It
 * then snapshots the slide's shapes and either hands them to ApplyAuto or filters them by mode and
 * selects the matches. Each outcome is logged with its elapsed time, and the COM objects are
 * released in the finally block.
 */
using System;
using System.Collections.Generic;

namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class SimilarSelectEngine
    {
        public SimilarSelectResult Apply(string requestedMode, bool allowNonEditingTextReference = false)
        {
            // Compared against selection.Type; a text selection counts only when the caller sets
            // allowNonEditingTextReference.
            const int SelectionShapes = 2;
            const int SelectionText = 3;

            bool reachedMaximum = false;
            dynamic window = null;
            dynamic view = null;
            dynamic slide = null;
            dynamic selection = null;
            var timer = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                window = app.ActiveWindow;
                view = window.View;
                slide = view.Slide;
                selection = window.Selection;

                // A missing slide or selection yields an empty result rather than an exception.
                if (slide == null || selection == null)
                {
                    return Empty("请先选择一个参考对象");
                }

                int selectionType = Convert.ToInt32(selection.Type);
                bool textReferenceAllowed = allowNonEditingTextReference && selectionType == SelectionText;
                if (selectionType != SelectionShapes && !textReferenceAllowed)
                {
                    return Empty("请先选择一个参考对象");
                }

                var mode = NormalizeMode(requestedMode);
                var requestedFeatures = FeaturesForMode(mode);
                int slideId = Convert.ToInt32(slide.SlideID);
                var referenceFeature = ReadSelectedReference(selection, slideId, requestedFeatures);
                if (referenceFeature == null)
                {
                    return Empty("参考对象已失效");
                }

                // SnapshotSlide sets reachedMaximum, which then reaches both the result and the
                // log line.
                List<ShapeFeature> snapshot = SnapshotSlide(slide, referenceFeature, requestedFeatures, out reachedMaximum);
                SimilarSelectResult result;
                // Both "auto" and "smart" go through ApplyAuto; every other normalized mode uses
                // Filter.
                if (mode == "auto" || mode == "smart")
                {
                    result = ApplyAuto(slide, referenceFeature, snapshot, reachedMaximum);
                }
                else
                {
                    var matchedIds = Filter(referenceFeature, snapshot, mode);
                    // Passes whether more than one shape matched, so a lone match is
                    // distinguished.
                    result = Select(slide, matchedIds, mode, Label(mode), matchedIds.Count > 1, reachedMaximum);
                }

                AddInLog.Write(
                    "similar select completed. mode=" + mode +
                    " candidates=" + snapshot.Count +
                    " selected=" + result.Count +
                    " truncated=" + reachedMaximum +
                    " elapsedMs=" + timer.ElapsedMilliseconds);
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the caller receives an empty result.
                AddInLog.Write("similar select failed. error=" + ex.GetType().Name);
                return Empty("筛选失败");
            }
            finally
            {
                // Released in reverse order of acquisition; the variables start as null, so this
                // still runs when an early property read throws.
                ReleaseCom(selection);
                ReleaseCom(slide);
                ReleaseCom(view);
                ReleaseCom(window);
            }
        }
    }
}
