/*
 * Replaces the OCR text boxes tied to one source picture on a slide with a fresh set built from
 * the given placements. It finds the presentation and slide, then adds, styles and tags one text
 * box per placement. Next it deletes the boxes found earlier for that source and moves the new
 * ones to the z-order just above the picture. Any failure removes the boxes added so far and is
 * reported through the result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public PptOcrInsertResult InsertOcrTextBoxesForSource(PptOcrImageSource source, IReadOnlyList<PptOcrTextPlacement> placements)
        {
            // A null placement list gives zero requested blocks and returns with no error set.
            var result = new PptOcrInsertResult { RequestedTextBlocks = placements == null ? 0 : placements.Count };
            if (placements == null)
            {
                return result;
            }

            var inserted = new List<dynamic>();
            try
            {
                dynamic presentation = FindPresentation(source.PresentationFullName, source.PresentationName);
                dynamic slide = null;
                try
                {
                    // A lookup that throws is swallowed, so slide stays null and the checks below
                    // decide what happens.
                    slide = presentation == null ? null : presentation.Slides.FindBySlideID(source.SlideId);
                }
                catch
                {
                }

                // Falls back to the active slide only when no positive slide id was recorded. A
                // positive id that no longer resolves is treated as a missing page.
                if (slide == null && source.SlideId <= 0)
                {
                    slide = GetActiveSlide();
                }

                if (slide == null)
                {
                    result.Error = "原图片所在页面已不存在";
                    result.FailedTextBlocks = placements.Count;
                    return result;
                }

                // Old boxes are gathered first but deleted only after every insert succeeds, so a
                // failed batch leaves the previous boxes on the slide.
                dynamic old = FindOcrTextShapes(slide, source.SourceKey);
                // An empty list means clear: old boxes are deleted and counted as replaced, and
                // nothing is inserted.
                if (placements.Count == 0)
                {
                    foreach (var oldShape in old)
                    {
                        if (TryDeleteShape(oldShape))
                        {
                            result.ReplacedTextBlocks++;
                        }
                    }
                    return result;
                }

                // One batch value per call, shared by every box added in it.
                Guid batch = Guid.NewGuid();
                string batchTag = batch.ToString("N");
                for (int i = 0; i < placements.Count; i++)
                {
                    PptOcrTextPlacement placement = placements[i];
                    // One invalid placement aborts the whole call through the catch block, so no
                    // partial batch is kept.
                    if (string.IsNullOrWhiteSpace(placement.Text) || placement.Width <= 0 || placement.Height <= 0)
                    {
                        throw new System.InvalidOperationException("识别文字位置无效");
                    }

                    // The box is recorded at once so rollback can remove it even if setting its
                    // text or styling fails.
                    dynamic textbox = slide.Shapes.AddTextbox(msoTextOrientationHorizontal, placement.Left, placement.Top, Math.Max(1, placement.Width), Math.Max(1, placement.Height));
                    inserted.Add(textbox);
                    textbox.TextFrame.TextRange.Text = placement.Text;
                    // Each styling step is guarded on its own, so a property the host rejects does
                    // not abort the batch.
                    try { textbox.Name = UniqueShapeName(slide, "图文提取_" + source.ShapeId + "_" + (i + 1)); } catch { }
                    try { textbox.TextFrame.MarginLeft = 0; } catch { }
                    try { textbox.TextFrame.MarginRight = 0; } catch { }
                    try { textbox.TextFrame.MarginTop = 0; } catch { }
                    try { textbox.TextFrame.MarginBottom = 0; } catch { }
                    try { textbox.TextFrame.WordWrap = msoFalse; } catch { }
                    try { textbox.TextFrame.AutoSize = 0; } catch { }
                    try { textbox.TextFrame2.WordWrap = msoFalse; } catch { }
                    try { textbox.TextFrame2.AutoSize = 0; } catch { }
                    try { textbox.Fill.Visible = msoFalse; } catch { }
                    try { textbox.Line.Visible = msoFalse; } catch { }
                    // These two calls are not guarded, so an exception from either rolls back the
                    // whole batch.
                    ApplyOcrFont(textbox, placement);
                    FitOcrTextToBox(textbox, placement);
                    try { textbox.Rotation = placement.Rotation; } catch { }
                    try { textbox.Tags.Add(OcrSourceTag, source.SourceKey); } catch { }
                    try { textbox.Tags.Add(OcrBlockTag, placement.BlockIndex.ToString()); } catch { }
                    try { textbox.Tags.Add(OcrRoleTag, placement.Role.ToString()); } catch { }
                    try { textbox.Tags.Add(OcrBatchTag, batchTag); } catch { }
                }

                foreach (var oldShape in old)
                {
                    if (TryDeleteShape(oldShape))
                    {
                        result.ReplacedTextBlocks++;
                    }
                }

                // Example: a picture at z-order 5 gives 6, placing the boxes right above it; a
                // position of 0 or less clamps to 1.
                int zOrder = Math.Max(1, source.ZOrderPosition + 1);
                foreach (var item in inserted)
                {
                    RestoreZOrder(item, zOrder);
                }

                result.InsertedTextBlocks = inserted.Count;
                return result;
            }
            catch (Exception ex)
            {
                // Only boxes added in this call are removed. The failure count is every requested
                // block, even ones inserted before the error.
                foreach (var item in inserted)
                {
                    TryDeleteShape(item);
                }
                result.FailedTextBlocks = placements.Count;
                result.Error = FriendlyComError(ex);
                return result;
            }
        }
    }
}
