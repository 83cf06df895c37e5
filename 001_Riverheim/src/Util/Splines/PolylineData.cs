/*
 * Holds one value per polyline vertex and interpolates between neighbouring values with a
 * caller-supplied function. Evaluate maps a progress to a segment index and a local t. The
 * extension methods pair each vertex or segment of a Polyline with the matching entries by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util.Geometry;

namespace Riverheim.Util.Splines {
    public class PolylineData<T> {
        /// <summary>
        /// Called with the segment's local t and the values at its start and end vertices.
        /// </summary>
        public delegate T Interpolator(double t, T lhs, T rhs);

        private readonly T[] data;
        private readonly Interpolator interpolator;

        public PolylineData(ICollection<T> data, Interpolator interpolator) {
            this.data = data.ToArray();
            this.interpolator = interpolator;
        }

        public int Count => data.Length;

        public T this[int index] => data[index];

        public T Evaluate(PolylineProgress progress) {
            // Count values form Count − 1 segments. For example, progress 0.625 with 5 values
            // gives segment 2 at t 0.5, which interpolates data[2] and data[3].
            var index = progress.SegmentIndex(data.Length - 1, out var t);
            return interpolator(t, data[index], data[index+1]);
        }

        /// <summary>
        /// Maps every value into a new array at once; the supplied interpolator replaces the
        /// current one.
        /// </summary>
        public PolylineData<V> Transform<V>(Func<T, V> transform, PolylineData<V>.Interpolator interpolator) =>
            new(data.Select(transform).ToArray(), interpolator);
    }

    public static class PolylineDataExtension {
        public static IEnumerable<(Rfloat2, T)> Vertices<T>(this Polyline polyline, PolylineData<T> data) {
            var i = 0;
            foreach (var v in polyline.Vertices) yield return (v, data[i++]);
        }

        public static IEnumerable<(Segment, T, T)> Segments<T>(this Polyline polyline, PolylineData<T> data) {
            var i = 0;
            foreach (var s in polyline.Segments) {
                // Segment i reads entries i and i + 1, so data needs one more entry than there are
                // segments.
                yield return (s, data[i], data[i+1]);
                i++;
            }
        }
    }
}
