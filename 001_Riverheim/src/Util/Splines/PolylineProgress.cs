/*
 * Represents a position along a whole polyline or spline as a single fraction, and converts
 * between that fraction and a segment index with a local t.
 */
using static Riverheim.Util.Rmath;

namespace Riverheim.Util.Splines {
    public readonly struct PolylineProgress {
        private readonly double progress;

        private PolylineProgress(double progress) {
            // Passed through Clamp01 so the stored fraction stays in the unit range that
            // SegmentIndex works with.
            this.progress = Clamp01(progress);
        }

        /// <summary>
        /// Example: 4 segments, index 2 and local progress 0.5 give (2 + 0.5) / 4 = 0.625.
        /// </summary>
        public PolylineProgress(int segmentCount, int segmentIndex, double segmentProgress) : this((segmentIndex + segmentProgress) / segmentCount) {}

        public int SegmentIndex(int segmentCount, out double segmentProgress) {
            var tmp = progress * segmentCount;
            var segmentIndex = FloorToInt(tmp);
            // Progress 1 with 4 segments gives tmp 4 and index 4, one past the last segment, so it
            // is folded back to index 3 with t = 1.
            if (segmentIndex == segmentCount) {
                // edge case, force into previous segment
                segmentProgress = 1;
                segmentIndex = segmentCount - 1;
            } else {
                segmentProgress = Clamp01(tmp - segmentIndex);
            }
            return segmentIndex;
        }

        public static implicit operator PolylineProgress(double progress) => new(progress);
        public static implicit operator double(PolylineProgress progress) => progress.progress;
    }
}
