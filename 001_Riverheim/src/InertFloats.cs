/*
 * Wraps a single value and a pair as float-precision values that convert implicitly to and from
 * double and Rfloat2. Each conversion into a wrapper narrows to float, so a round trip can lose
 * precision.
 */
namespace Riverheim {
    public readonly struct InertFloat {
        private readonly float value;

        private InertFloat(float value) {
            this.value = value;
        }

        public static implicit operator double(InertFloat f) {
            return f.value;
        }

        public static implicit operator InertFloat(double f) {
            return new InertFloat((float)f);
        }

        public override string ToString() {
            return $"{value}";
        }
    }

    public readonly struct InertFloat2 {
        private readonly float x;
        private readonly float y;

        private InertFloat2(float x, float y) {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Rfloat2(InertFloat2 f2) {
            return new Rfloat2(f2.x, f2.y);
        }
        
        /// <summary>
        /// Narrows both components to float; converting back widens them into a new Rfloat2.
        /// </summary>
        public static implicit operator InertFloat2(Rfloat2 f2) {
            return new InertFloat2((float)f2.x, (float)f2.y);
        }
        
        public override string ToString() {
            return $"({x}, {y})";
        }
    }
}
