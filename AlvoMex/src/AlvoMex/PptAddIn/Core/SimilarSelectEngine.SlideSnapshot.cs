/*
 * Picks a reference shape from the current PowerPoint selection and then lists the slide's shapes
 * of the same kind, using late-bound COM calls. ReadSelectedReference stores the chosen shape in
 * sampleSlideId and sampleShapeId. On a later call for the same slide, it selects that shape again
 * from a multi-shape selection instead of the first one. SnapshotSlide puts the reference first in
 * its list and appends matching shapes, stopping early when the workload policy says so. Each COM
 * object it fetches is released in a finally block.
 */
using AlvoMex.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace AlvoMex.PptAddIn.Core
{
    internal sealed partial class SimilarSelectEngine
    {
        private SimilarSelectEngine.ShapeFeature ReadSelectedReference(dynamic selection, int slideId, SimilarSelectEngine.ShapeReadFeatures readFeatures)
        {
            SimilarSelectEngine.ShapeFeature shape;
            dynamic shapeRange = null;
            dynamic item = null;
            try
            {
                shapeRange = selection.ShapeRange;
                int count = Convert.ToInt32(shapeRange.Count);
                if (count <= 0)
                {
                    return null;
                }
                // COM collections are 1-based, and item 1 is the fallback when the stored sample
                // is not found.
                int index = 1;
                if (sampleSlideId == slideId && sampleShapeId >= 0)
                {
                    // Only items up to the bound from BoundSelectionCount(count) are checked; if
                    // none has the stored Id, index stays 1.
                    for (int attempt = 1, limit = SimilarSelectWorkloadPolicy.BoundSelectionCount(count); attempt <= limit; attempt++)
                    {
                        dynamic candidate = null;
                        try
                        {
                            candidate = shapeRange.Item(attempt);
                            if (ReadInt(() => candidate.Id, -1) == sampleShapeId)
                            {
                                index = attempt;
                                break;
                            }
                        }
                        finally
                        {
                            // Each probed candidate is released, even the match, because the
                            // chosen item is fetched again below.
                            ReleaseCom(candidate);
                        }
                    }
                }
                item = shapeRange.Item(index);
                shape = SimilarSelectEngine.ShapeFeature.Read(item, readFeatures, null);
                // A shape with a negative Id or an empty name is rejected, and the stored sample
                // is left unchanged.
                if (shape.Id < 0 || string.IsNullOrEmpty(shape.Name))
                {
                    return null;
                }
                this.sampleSlideId = slideId;
                this.sampleShapeId = shape.Id;
                return shape;
            }
            catch
            {
            }
            finally
            {
                ReleaseCom(item);
                ReleaseCom(shapeRange);
            }
            // Any exception while reading the selection ends here with null.
            return null;
        }
        private static List<SimilarSelectEngine.ShapeFeature> SnapshotSlide(dynamic slide, SimilarSelectEngine.ShapeFeature reference, SimilarSelectEngine.ShapeReadFeatures readFeatures, out bool truncated)
        {
            // The reference is always at index 0, ahead of any matches.
            var result = new List<SimilarSelectEngine.ShapeFeature> { reference };
            dynamic shapes = null;
            truncated = false;
            try
            {
                shapes = slide.Shapes;
                int count = Convert.ToInt32(shapes.Count);
                int scanned = 0;
                var stopwatch = Stopwatch.StartNew();
                for (int i = 1; i <= count; i++)
                {
                    // Checked before each item using the count scanned so far and the elapsed
                    // milliseconds; truncated tells the caller the list may be incomplete.
                    if (SimilarSelectWorkloadPolicy.ShouldStopScanning(scanned, stopwatch.ElapsedMilliseconds))
                    {
                        truncated = true;
                        break;
                    }
                    dynamic shape = null;
                    try
                    {
                        shape = shapes.Item(i);
                        // Counts every item fetched, including the reference and shapes that are
                        // later filtered out or fail to read.
                        scanned++;
                        // The reference is already first in the list, so skipping it here prevents
                        // a duplicate.
                        if (ReadInt(() => shape.Id, -1) == reference.Id)
                        {
                            continue;
                        }
                        // The reference Kind is passed in while reading, but the match is still
                        // checked below with an ordinal comparison.
                        SimilarSelectEngine.ShapeFeature feature = SimilarSelectEngine.ShapeFeature.Read(shape, readFeatures, reference.Kind);
                        if (feature.Id >= 0
                            && !string.IsNullOrEmpty(feature.Name)
                            && string.Equals(feature.Kind, reference.Kind, StringComparison.Ordinal))
                        {
                            result.Add(feature);
                        }
                    }
                    catch
                    {
                        // One unreadable shape must not fail the entire pass.
                    }
                    finally
                    {
                        ReleaseCom(shape);
                    }
                }
            }
            finally
            {
                // If reading slide.Shapes or its Count throws, the exception leaves this method,
                // unlike failures on a single shape.
                ReleaseCom(shapes);
            }
            return result;
        }
    }
}
