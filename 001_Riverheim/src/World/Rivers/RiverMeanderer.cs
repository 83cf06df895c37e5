/*
 * Produces sideways offsets that make a river's path wave as it is traced step by step. Each call
 * returns a displacement along the tangent's normal for the current position. It then advances an
 * internal distance measured in river widths. Successive calls must therefore follow the river in
 * order, and each river needs its own instance.
 */
using System;
using Riverheim.Util;

namespace Riverheim.World.Rivers
{
    public class RiverMeanderer
    {
        [Serializable]
        public record Config
        {
            public double period;
            public double riverAmplitude;
            public double channelAmplitude;
        }

        private readonly Config config;
        private double totalDistance;
        
        public RiverMeanderer(Config config)
        {
            this.config    = config;
            totalDistance  = 0.0;
        }

        /// <summary>
        /// The offset uses the distance reached before this step, so the first call returns zero.
        /// Dividing the step by the width makes wider rivers meander over proportionally longer
        /// stretches.
        /// </summary>
        public Rfloat2 Displacement(
            double step, double width, Rfloat2 tangent)
        {
            var displacement = Normal(tangent) *
                               Displacement(totalDistance, width);
            totalDistance += step / width;
           
            return displacement;
        }

        /// <summary>
        /// Rotates the tangent 90° counter-clockwise to get the sideways axis.
        /// </summary>
        private static Rfloat2 Normal(Rfloat2 tangent) =>
            new Rfloat2(-tangent.y, tangent.x).Normalized;

        /// <summary>
        /// The asymmetric wave repeats every 2·period. For example, arg 0.5 gives (1 + 0) / 1.5 ≈
        /// 0.667·width.
        /// </summary>
        private double Displacement(double distance, double width)
        {
            var arg = distance / config.period;
            return width * (
                ( Rmath.Sin(    Math.PI   * arg) +
                 0.5 * Rmath.Sin(2 * Math.PI * arg)) / 1.5) ;
        }
    }
}
