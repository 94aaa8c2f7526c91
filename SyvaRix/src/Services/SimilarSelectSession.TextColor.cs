/*
 * Reads a shape's text color as a nullable integer through late-bound dynamic calls.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;

#nullable enable

namespace SyvaRix.Services
{
    public sealed partial class SimilarSelectSession
    {
        private sealed partial class FeatureModel
        {
            private static int? ReadTextColor(dynamic shape)
            {
                // Only the first character's color is read; a missing text frame, empty text or
                // any exception gives null.
                try { return shape.HasTextFrame == 0 || shape.TextFrame.HasText == 0 ? null : (int?)Convert.ToInt32(shape.TextFrame.TextRange.Characters(1, 1).Font.Color.RGB); } catch { return null; }
            }
        }
    }
}
