using System;
using System.Collections.Generic;

namespace AlvoMex.Shared
{
    /// <summary>
    /// The modes the automatic similar selection tries, most specific first, and how it picks one.
    /// The broad modes (same type, same position pattern) are left out: they would win nearly every
    /// count and say little about the reference.
    /// </summary>
    internal static class SimilarSelectAutoModePolicy
    {
        private static readonly string[] Modes =
        {
            "sameStructure",
            "sameStyle",
            "sameFont",
            "sameSize",
            "sameColor"
        };

        public static IEnumerable<string> OrderedModes
        {
            get { return Modes; }
        }

        /// <summary>
        /// Each count includes the reference itself, so a mode wins only with more than one match.
        /// The highest count wins; a tie goes to the mode earlier in OrderedModes. Returns an empty
        /// string when no mode found anything beyond the reference.
        /// </summary>
        public static string ChooseMostFrequent(Dictionary<string, int> modeCounts)
        {
            string winner = string.Empty;
            int best = 1;
            if (modeCounts == null) return winner;
            foreach (string mode in Modes)
            {
                int count;
                if (modeCounts.TryGetValue(mode, out count) && count > best)
                {
                    best = count;
                    winner = mode;
                }
            }
            return winner;
        }
    }

    /// <summary>
    /// Bounds the work one similar selection may do on PowerPoint's UI thread.
    /// </summary>
    internal static class SimilarSelectWorkloadPolicy
    {
        public const int MaxSelectionCount = 500;
        public const int MaxScannedShapes = 2000;
        public const long MaxScanMilliseconds = 1500;
        public const int MaxGroupChildren = 64;

        public static int BoundSelectionCount(int count)
        {
            return Math.Max(0, Math.Min(count, MaxSelectionCount));
        }

        public static bool ShouldStopScanning(int scanned, long elapsedMilliseconds)
        {
            return scanned >= MaxScannedShapes || elapsedMilliseconds >= MaxScanMilliseconds;
        }

        public static int BoundGroupChildCount(int count)
        {
            return Math.Max(0, Math.Min(count, MaxGroupChildren));
        }
    }
}
