/*
 * Works on the current shape selection. SwapObjects exchanges position and size between exactly
 * two shapes. UniformSize resizes every selected shape except the last to the last one's width,
 * height or both. UniformSize reports its outcome through a UniformSizeResult with counts and a
 * failure code instead of throwing, so callers can report partial results.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        public void SwapObjects()
        {
            var selected = GetSelectedShapes();
            // Any other count, including one or three, does nothing.
            if (selected.Count != 2)
            {
                return;
            }

            dynamic first = selected[0];
            dynamic second = selected[1];

            try
            {
                // All eight values are read before any is written, so the second shape receives
                // the first shape's original geometry.
                double firstLeft = first.Left;
                double firstTop = first.Top;
                double firstWidth = first.Width;
                double firstHeight = first.Height;

                double secondLeft = second.Left;
                double secondTop = second.Top;
                double secondWidth = second.Width;
                double secondHeight = second.Height;

                first.Left = secondLeft;
                first.Top = secondTop;
                first.Width = secondWidth;
                first.Height = secondHeight;

                second.Left = firstLeft;
                second.Top = firstTop;
                second.Width = firstWidth;
                second.Height = firstHeight;
            }
            catch
            {
            }
        }

        public UniformSizeResult UniformSize(string? mode)
        {
            var result = new UniformSizeResult();
            var selected = GetSelectedShapes();
            result.SelectedObjects = selected.Count;
            result.Mode = NormalizeUniformSizeMode(mode);
            result.HostVersion = ReadHostVersionForDiagnostics();
            if (selected.Count < 2)
            {
                result.FailureCode = "selection_insufficient";
                return result;
            }

            // The last shape in selection order is the reference. ReferenceIndex is recorded
            // 1-based, so with three shapes it is 3.
            dynamic reference = selected[selected.Count - 1];
            result.ReferenceIndex = selected.Count;
            double referenceWidth;
            double referenceHeight;
            try
            {
                referenceWidth = Convert.ToDouble(reference.Width);
                referenceHeight = Convert.ToDouble(reference.Height);
            }
            catch
            {
                result.FailureCode = "reference_size_unavailable";
                // Without a reference size, every other shape counts as failed.
                result.FailedObjects = selected.Count - 1;
                return result;
            }

            foreach (var item in selected.Take(selected.Count - 1))
            {
                // A shape that TryApplyUniformSize handled but that did not end at the reference
                // size still counts as updated, and is also counted as a dimension mismatch.
                if (TryApplyUniformSize(item, referenceWidth, referenceHeight, result.Mode, out bool aspectRatioUnlockedApplied, out bool sizeApplied))
                {
                    if (aspectRatioUnlockedApplied)
                    {
                        result.AspectRatioUnlockedObjects++;
                    }
                    if (!sizeApplied)
                    {
                        result.DimensionMismatchObjects++;
                    }
                    result.UpdatedObjects++;
                }
                else
                {
                    result.FailedObjects++;
                }
            }

            // If no shape was updated, the code is objects_not_resizable. If some were updated and
            // some failed, it is partial_failure. Otherwise FailureCode is not set here.
            if (result.UpdatedObjects == 0)
            {
                result.FailureCode = "objects_not_resizable";
            }
            else if (result.FailedObjects > 0)
            {
                result.FailureCode = "partial_failure";
            }

            return result;
        }

        /// <summary>
        /// Matching ignores case: "Width" gives "width" and "HEIGHT" gives "height". Null, empty or
        /// any other text gives "both".
        /// </summary>
        private static string NormalizeUniformSizeMode(string? mode)
        {
            if (string.Equals(mode, "width", StringComparison.OrdinalIgnoreCase))
            {
                return "width";
            }

            if (string.Equals(mode, "height", StringComparison.OrdinalIgnoreCase))
            {
                return "height";
            }

            return "both";
        }
    }
}
