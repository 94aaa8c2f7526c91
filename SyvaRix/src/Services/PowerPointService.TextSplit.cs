/*
 * Splits each selected text shape into separate text boxes, one per non-blank part extracted for
 * the chosen mode, and reports counts and a failure code in a TextSplitResult. For each shape it
 * checks for text and a confirmed lock, extracts parts, creates every child box, and deletes the
 * source only after all of them exist. If a creation or the source deletion fails, the children
 * made so far are deleted again and the shape is counted as failed. Children of a finished split
 * are moved toward the source's earlier z-order position, and at the end all of them are selected
 * together.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public TextSplitResult SplitSelectedTextBoxes(TextSplitMode mode)
        {
            var result = new TextSplitResult();
            var selectedShapes = GetSelectedShapes();
            result.SelectedObjects = selectedShapes.Count;
            // Holds the lowercased enum name, so Character becomes "character".
            result.Mode = mode.ToString().ToLowerInvariant();
            result.HostVersion = ReadHostVersionForDiagnostics();
            if (selectedShapes.Count == 0)
            {
                result.FailureCode = "selection_missing";
                return result;
            }

            dynamic slide = GetActiveSlide();
            if (slide == null)
            {
                // Without a slide, every selected shape is counted as failed and none is changed.
                result.FailedObjects = selectedShapes.Count;
                result.FailureCode = "active_slide_unavailable";
                return result;
            }

            var createdShapes = new List<object>();
            foreach (object source in selectedShapes)
            {
                try
                {
                    object shape = source;
                    if (!TryHasText(shape))
                    {
                        result.SkippedObjects++;
                        continue;
                    }
                    // A locked shape counts as both locked and failed. FailureCode is overwritten
                    // by each later failure, so it holds the most recent one.
                    if (IsConfirmedLocked(shape))
                    {
                        result.LockedObjects++;
                        result.FailedObjects++;
                        result.FailureCode = "object_locked";
                        continue;
                    }

                    result.SourceObjects++;
                    object range = ((dynamic)shape).TextFrame.TextRange;
                    // Blank and whitespace-only parts are dropped before counting, so they never
                    // produce empty boxes.
                    var parts = ExtractTextParts(range, mode)
                        .Where(part => !string.IsNullOrWhiteSpace(part.Text))
                        .ToList();
                    // Character mode splits even a single part, while other modes need two. For
                    // example, a shape yielding one non-blank part in a multi-part mode is skipped
                    // rather than replaced by one copy.
                    int minimumParts = mode == TextSplitMode.Character ? 1 : 2;
                    if (parts.Count < minimumParts)
                    {
                        result.SkippedObjects++;
                        continue;
                    }

                    // Read before any child is created or the source removed, since both change
                    // the slide's stacking order.
                    int? zPosition = TryGetZOrderPosition(shape);
                    var children = new List<object>();
                    for (int index = 0; index < parts.Count; index++)
                    {
                        dynamic child = CreateSplitTextBox(
                            slide,
                            shape,
                            range,
                            parts[index],
                            index,
                            mode);
                        if (child == null)
                        {
                            // One failed creation ends the loop, and the count check below then
                            // rolls back the partial set.
                            break;
                        }
                        children.Add(child);
                    }

                    if (children.Count != parts.Count)
                    {
                        foreach (object child in children)
                        {
                            TryDeleteShape(child);
                        }
                        result.FailedObjects++;
                        result.FailureCode = "create_failed";
                        continue;
                    }
                    // Deleting the source last means the text is never gone before all its
                    // replacements exist.
                    if (!TryDeleteShape(shape))
                    {
                        foreach (object child in children)
                        {
                            TryDeleteShape(child);
                        }
                        result.FailedObjects++;
                        result.FailureCode = "source_delete_failed";
                        continue;
                    }

                    foreach (object child in children)
                    {
                        MoveShapeNearOriginalZOrder(child, zPosition);
                    }
                    createdShapes.AddRange(children);
                    result.CreatedObjects += children.Count;
                    result.DeletedSourceObjects += 1;
                }
                catch
                {
                    // An exception affects only this shape; the loop continues with the next one.
                    result.FailedObjects++;
                    result.FailureCode = "operation_failed";
                }
            }

            // Only children of fully split sources are selected; the list may be empty.
            SelectShapes(createdShapes);
            // A summary code is set only when no per-shape failure was recorded. For example, if
            // every shape was skipped, the code becomes "no_splittable_text".
            if (result.CreatedObjects == 0 && string.IsNullOrWhiteSpace(result.FailureCode))
            {
                result.FailureCode = result.SkippedObjects > 0
                    ? "no_splittable_text"
                    : "no_changes";
            }
            else if (result.CreatedObjects > 0 && result.FailedObjects > 0)
            {
                // Mixed success replaces the specific last failure code with a general one.
                result.FailureCode = "partial_failure";
            }
            return result;
        }
    }
}
