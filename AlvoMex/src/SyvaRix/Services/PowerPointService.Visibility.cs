/*
 * Changes which shapes are visible on the active PowerPoint slide, and provides helpers for
 * stacking order and the clipboard. Each shape is handled on its own, and its success or failure
 * is counted in a VisibilityResult, so one bad shape does not stop the rest. The static helpers
 * retry a bounded number of times.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NativeClipboard = System.Windows.Forms.Clipboard;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Sends the shape back one step per pass until its ZOrderPosition is at or below
        /// originalZ. For example, moving from 7 to 5 takes two passes. A null originalZ does
        /// nothing.
        /// </summary>
        private static void MoveShapeNearOriginalZOrder(dynamic shape, int? originalZ)
        {
            if (originalZ == null)
            {
                return;
            }

            // The number of passes is capped by AnimationTimelineLayerShapeLimit, and any COM
            // error ends the loop with the shape left where it got to.
            for (var attempt = 0; attempt < AnimationTimelineLayerShapeLimit; attempt++)
            {
                try
                {
                    var current = Convert.ToInt32(shape.ZOrderPosition);
                    if (current <= originalZ.Value)
                    {
                        break;
                    }

                    shape.ZOrder(msoSendBackward);
                }
                catch
                {
                    break;
                }
            }
        }

        private static void SetClipboardImageWithRetry(Image image)
        {
            Exception lastError = null;
            // Makes six tries, 60 ms apart, and rethrows the last exception if every try fails.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    using (var copy = new Bitmap(image))
                    {
                        // Passing true keeps the data on the clipboard after this process exits,
                        // so disposing the copy is fine and the caller's image is never handed
                        // over.
                        NativeClipboard.SetDataObject(copy, true);
                    }
                    return;
                }
                catch (Exception error)
                {
                    lastError = error;
                    Thread.Sleep(60);
                }
            }

            if (lastError != null)
            {
                throw lastError;
            }
        }

        public VisibilityResult HideSelection()
        {
            var result = new VisibilityResult { Mode = "hide" };
            var shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            // With nothing selected, the result of ShowHiddenOnCurrentSlide is returned instead of
            // this one.
            if (shapes.Count == 0)
            {
                return ShowHiddenOnCurrentSlide();
            }

            foreach (dynamic shape in shapes)
            {
                try
                {
                    shape.Visible = false;
                    result.UpdatedObjects++;
                }
                catch
                {
                    result.FailedObjects++;
                }
            }

            return result;
        }

        public VisibilityResult ShowAllOnCurrentSlide()
        {
            var result = new VisibilityResult { Mode = "showAll" };
            try
            {
                dynamic slide = GetActiveSlide();
                if (slide == null)
                {
                    return result;
                }

                dynamic shapes = slide.Shapes;
                result.TotalObjects = Convert.ToInt32(shapes.Count);
                // Shape indexes are 1-based, and a failing shape is counted without stopping the
                // loop. An error outside the loop is swallowed, and the partial counts are
                // returned.
                for (var index = 1; index <= shapes.Count; index++)
                {
                    try
                    {
                        shapes.Item(index).Visible = true;
                        result.UpdatedObjects++;
                    }
                    catch
                    {
                        result.FailedObjects++;
                    }
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
