/*
 * Extension methods that walk a Spline by a fixed or an adjustable distance. Both feed Spline.Walk
 * from a StepEmitter, an endless step source whose first value is 0 and whose later values read
 * the emitter's current step. The walk therefore starts at progress 0 and stops only at the end of
 * the spline.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Splines {
    public static class SplineWalk {
        public class StepEmitter : IEnumerable<double> {
            private double step;

            public StepEmitter(double step) {
                this.step = step;
            }

            public void SetStep(double value) => step = value;

            private struct Enumerator : IEnumerator<double> {
                private readonly StepEmitter emitter;
                private int count;

                public Enumerator(StepEmitter emitter) {
                    this.emitter = emitter;
                    count = -1;
                }

                public void Dispose() {}

                public bool MoveNext() {
                    count++;
                    // Never reports an end, so iteration stops only when the consumer stops
                    // pulling, as Spline.Walk does past the last segment.
                    return true;
                }

                public void Reset() => count = -1;

                /// <summary>
                /// The step is read each time Current is accessed, not when the enumerator is
                /// created, so a SetStep call affects the next value pulled.
                /// </summary>
                public double Current => count <= 0 ? 0 : emitter.step;
                object IEnumerator.Current => Current;
            }

            public IEnumerator<double> GetEnumerator() => new Enumerator(this);

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public static IEnumerable<PolylineProgress> Walk(this Spline spline, double step) =>
            spline.Walk(new StepEmitter(step));

        // Prefer Walk(double step) when only there is only one step amount
        // This enumerable joins step updates with the positions
        public static IEnumerable<(PolylineProgress, StepEmitter)> Walk(this Spline spline) {
            var generator = new StepEmitter(0);
            // Every tuple carries the same emitter. Because Select and Spline.Walk are lazy,
            // calling SetStep after receiving a position sets the distance to the following one.
            return spline.Walk(generator).Select(pos => (pos, generator));
        }
    }
}
