/*
 * Splits each selected text shape into separate text boxes, one per non-blank part of its text,
 * and removes the source. Each shape is checked for text and lock state, then its parts are
 * extracted and all new boxes are created. The original is deleted only once every box exists, and
 * any partial result is removed again. Counters record each outcome, and the created boxes become
 * the new selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public TextSplitResult SplitSelectedTextBoxes(TextSplitMode mode)
        {
            var result = new TextSplitResult();
            var shapes = GetSelectedShapes();
            result.SelectedObjects = shapes.Count;
            if (shapes.Count == 0)
            {
                return result;
            }

            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                // Nothing can be created without a slide, so every selected shape counts as
                // failed.
                result.FailedObjects = shapes.Count;
                return result;
            }

            var createdShapes = new List<object>();
            foreach (var shape in shapes)
            {
                try
                {
                    if (!TryHasText(shape))
                    {
                        result.SkippedObjects++;
                        continue;
                    }

                    if (TryIsLocked(shape))
                    {
                        result.FailedObjects++;
                        continue;
                    }

                    result.SourceObjects++;
                    object textRange = ((dynamic)shape).TextFrame.TextRange;
                    var parts = ExtractTextParts(textRange, mode)
                        .Where(part => !string.IsNullOrWhiteSpace(part.Text))
                        .ToList();
                    // Character mode needs one part and other modes need two, so a text with a
                    // single non-blank part is skipped, not replaced.
                    if (parts.Count < (mode == TextSplitMode.Character ? 1 : 2))
                    {
                        result.SkippedObjects++;
                        continue;
                    }

                    // Read before deletion so the new boxes can be placed near the source's
                    // stacking position.
                    var originalZOrder = TryGetZOrderPosition(shape);
                    var newShapes = new List<object>();
                    for (var index = 0; index < parts.Count; index++)
                    {
                        dynamic created = CreateSplitTextBox(slide, shape, textRange, parts[index], index, mode);
                        if (created == null)
                        {
                            break;
                        }

                        newShapes.Add(created);
                    }

                    // A null creation ends the loop early, so a count mismatch means creation was
                    // partial; the boxes made are deleted and the source is kept.
                    if (newShapes.Count != parts.Count)
                    {
                        foreach (var item in newShapes)
                        {
                            TryDeleteShape(item);
                        }
                        result.FailedObjects++;
                        continue;
                    }
                    // If the source cannot be deleted, the new boxes are removed so the text does
                    // not appear twice.
                    if (!TryDeleteShape(shape))
                    {
                        foreach (var item in newShapes)
                        {
                            TryDeleteShape(item);
                        }
                        result.FailedObjects++;
                        continue;
                    }

                    foreach (var newShape in newShapes)
                    {
                        MoveShapeNearOriginalZOrder(newShape, originalZOrder);
                    }

                    createdShapes.AddRange(newShapes);
                    result.CreatedObjects += newShapes.Count;
                    result.DeletedSourceObjects += 1;
                }
                catch
                {
                    // An exception counts only this shape as failed, and the loop continues with
                    // the next one.
                    result.FailedObjects++;
                }
            }

            // Only boxes from fully completed splits are selected.
            SelectShapes(createdShapes);
            return result;
        }
    }
}
