/*
 * Replaces the OCR text boxes for one source picture. It finds the slide by SlideID, or the active
 * slide when no positive id is given, and collects the existing OCR shapes for the source key. It
 * then adds one unfilled, borderless, non-wrapping text box per placement, tagged with source,
 * block, role and a shared batch id. Only after that does it delete the old boxes and move the new
 * ones toward the picture's z-order. An empty placement list only removes old boxes; an exception
 * deletes every box added in this call and marks all placements as failed.
 */
namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public PptOcrInsertResult InsertOcrTextBoxesForSource(PptOcrImageSource source, IReadOnlyList<PptOcrTextPlacement> placements)
    {
        var result = new PptOcrInsertResult { RequestedTextBlocks = placements?.Count ?? 0 };
        // Null placements return at once with zero counts; an empty list still reaches the cleanup
        // branch below.
        if (placements is null) return result;
        var inserted = new List<dynamic>();

        try
        {
            dynamic? presentation = FindPresentation(source.PresentationFullName, source.PresentationName);
            dynamic? slide = null;
            try
            {
                // A presentation that is not found leaves slide null through the null-conditional,
                // and a lookup that throws is swallowed the same way.
                slide = presentation?.Slides.FindBySlideID(source.SlideId);
            }
            catch
            {
            }
            // The active slide is used only when no positive SlideId was given; a positive id that
            // no longer resolves is reported as an error.
            if (slide == null && (source.SlideId <= 0))
            {
                slide = GetActiveSlide();
            }
            if (slide == null)
            {
                result.Error = "原图片所在页面已不存在";
                // Every placement counts as failed when the slide cannot be found.
                result.FailedTextBlocks = placements.Count;
                return result;
            }

            dynamic previousOcrShapes = FindOcrTextShapes(slide, source.SourceKey);
            // With an empty list, the old results are deleted and counted as replaced, and nothing
            // is inserted.
            if (placements.Count == 0)
            {
                foreach (dynamic shape in previousOcrShapes)
                {
                    if (TryDeleteShape(shape)) result.ReplacedTextBlocks++;
                }
                return result;
            }

            // One batch id, formatted without hyphens, tags every box created in this call.
            string batchId = Guid.NewGuid().ToString("N");
            for (int i = 0; i < placements.Count; i++)
            {
                PptOcrTextPlacement item = placements[i];
                // A single invalid placement throws, which sends control to the catch that deletes
                // everything inserted so far.
                if (string.IsNullOrWhiteSpace(item.Text) || item.Width <= 0 || item.Height <= 0)
                    throw new InvalidOperationException("识别文字位置无效");
                // Width and height have already been checked as positive; Math.Max still raises a
                // value such as 0.5 to 1.
                dynamic shape = slide.Shapes.AddTextbox(msoTextOrientationHorizontal, item.Left, item.Top, Math.Max(1, item.Width), Math.Max(1, item.Height));
                // Each shape is recorded right after it is created, so the rollback can remove it
                // even if a later step on it throws.
                inserted.Add(shape);
                shape.TextFrame.TextRange.Text = item.Text;
                // The name prefix carries the source ShapeId and the 1-based block number; for
                // example, ShapeId 7 at loop index 0 ends with _7_1 before UniqueShapeName adds
                // the time.
                try { shape.Name = UniqueShapeName(slide, $"图文提取_{source.ShapeId}_{i + 1}"); } catch { }
                try { shape.TextFrame.MarginLeft = 0f; } catch { }
                try { shape.TextFrame.MarginRight = 0f; } catch { }
                try { shape.TextFrame.MarginTop = 0f; } catch { }
                try { shape.TextFrame.MarginBottom = 0f; } catch { }
                try { shape.TextFrame.WordWrap = msoFalse; } catch { }
                try { shape.TextFrame.AutoSize = 0; } catch { }
                try { shape.TextFrame2.WordWrap = msoFalse; } catch { }
                try { shape.TextFrame2.AutoSize = 0; } catch { }
                try { shape.Fill.Visible = msoFalse; } catch { }
                try { shape.Line.Visible = msoFalse; } catch { }
                ApplyOcrFont(shape, item);
                FitOcrTextToBox(shape, item);
                try { shape.Rotation = item.Rotation; } catch { }
                try { shape.Tags.Add(OcrSourceTag, source.SourceKey); } catch { }
                try { shape.Tags.Add(OcrBlockTag, item.BlockIndex.ToString()); } catch { }
                try { shape.Tags.Add(OcrRoleTag, item.Role.ToString()); } catch { }
                try { shape.Tags.Add(OcrBatchTag, batchId); } catch { }
            }

            // 先添加所有新文字框，再一次性清理旧识别结果，避免失败时产生“半删半插”状态。
            foreach (dynamic shape in previousOcrShapes)
            {
                if (TryDeleteShape(shape)) result.ReplacedTextBlocks++;
            }

            // The target position is one above the source's ZOrderPosition and at least 1; for
            // example, ZOrderPosition 3 gives 4.
            int position = Math.Max(1, source.ZOrderPosition + 1);
            foreach (dynamic shape in inserted)
                MoveShapeNearOriginalZOrder(shape, position);
            result.InsertedTextBlocks = inserted.Count;
            return result;
        }
        catch (Exception ex)
        {
            // Only boxes from this call are removed; if the failure happened in the insert loop,
            // the earlier OCR shapes are still present, because deletion runs only after that
            // loop.
            foreach (dynamic shape in inserted)
                TryDeleteShape(shape);
            result.FailedTextBlocks = placements.Count;
            result.Error = FriendlyComError(ex);
            return result;
        }
    }
}
