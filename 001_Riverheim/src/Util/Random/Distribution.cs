/*
 * Turns one RandomBox32 draw into a sample from a logistic or Gumbel distribution by inverse
 * transform: the uniform value is kept away from 0 and 1, then passed through that distribution's
 * inverse CDF.
 */
using Riverheim.Util.Random.Primitives;
using static Riverheim.Util.Rmath;

namespace Riverheim.Util.Random
{
    public static class Distribution
    {
        /// <summary>
        /// Keeps the uniform draw strictly inside (0,1), so neither q nor 1 - q reaches zero inside
        /// a logarithm.
        /// </summary>
        private const double CLAMPING = 0.0000001;

        /// <see cref="https://en.wikipedia.org/wiki/Logistic_distribution">Wikipedia Logistic distribution</see>
        public static double Logistic(this RandomBox32 box, double mean, double temperature)
        {
            var q = box.Range(CLAMPING, 1 - CLAMPING);
            return mean + temperature * Log(q / (1 - q));
        }

        /// <see cref="https://en.wikipedia.org/wiki/Gumbel_distribution">Wikipedia Gumbel distribution</see>
        public static double Gumbel(this RandomBox32 box, double mean, double temperature)
        {
            var p = box.Range(CLAMPING, 1 - CLAMPING);
            return mean - temperature * Log(-Log(p));
        }
    }
}
