/*
 * Scores a river tile's inlet configuration from angles between flow directions. A configuration
 * is a halt with no inlets, a bend with one inlet, or a fork with two. Each shape returns a total
 * loss for the configuration and a per-inlet continuation loss through an out parameter. Two
 * shared penalty curves are tuned by Config. The energy penalty grows with the size of the turn.
 * The aesthetic penalty is a clamped linear ramp around an angle threshold.
 */
using System;
using Riverheim.Util;

namespace Riverheim.World.Rivers
{
    public class RiverFillGuideLossCalculator
    {
        [Serializable]
        public struct Config
        {
            public double energyPenaltyPow;
            public double aestheticPenaltySteepness;

            public double haltConfigurationLoss;
            public double bendConfigurationLoss;
            public double bendDeflectionLoss;
            public double bendAestheticLoss;
            public double forkDeflectionLoss;
            public double forkImbalanceLoss;
            public double forkAestheticLoss;
            
            public double energyMult;
            public double continuationLoss;
        }

        private readonly Config config;

        public RiverFillGuideLossCalculator(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// The inlet count selects the shape. A Couple holding more than two inlets throws.
        /// </summary>
        public double ConfigurationLoss(
            Couple<Direction> inlets,
            Direction outlet,
            out Couple<double> inletLosses)
        {
            return inlets.Count switch
            {
                0 => HaltLoss(out inletLosses),
                1 => BendLoss(inlets[0], outlet, out inletLosses),
                2 => ForkLoss(inlets[0], inlets[1], outlet, out inletLosses),
                _ => throw new IndexOutOfRangeException()
            };
        }

        private double HaltLoss(out Couple<double> losses)
        {
            losses = default;
            return config.haltConfigurationLoss;
        }

        /// <summary>
        /// Example with energyPenaltyPow 2 and an angle difference of π/4: EnergyPenalty gives
        /// (0.5)² = 0.25, which is multiplied by bendDeflectionLoss. The 2π/3 threshold adds
        /// aesthetic loss only for sharp bends, or for angles within 1/steepness below the
        /// threshold.
        /// </summary>
        private double BendLoss(
            Direction inlet,
            Direction outlet,
            out Couple<double> losses)
        {
            var deflectionLoss =
                config.bendDeflectionLoss * EnergyPenalty(inlet - outlet);
            var aestheticLoss =
                config.bendAestheticLoss * AestheticPenalty(inlet - outlet, Math.PI * 2 / 3);

            // The inlet continues with the aesthetic loss and continuationLoss. It does not carry
            // the bend's fixed or deflection terms.
            losses = new Couple<double>(aestheticLoss + config.continuationLoss);
                
            return config.bendConfigurationLoss + deflectionLoss + aestheticLoss;
        }

        private double ForkLoss(
            Direction inlet1, Direction inlet2, Direction outlet,
            out Couple<double> losses)
        {
            var deflection1 = outlet - inlet1;
            var deflection2 = outlet - inlet2;

            var energyPenalty1 = EnergyPenalty(deflection1);
            var energyPenalty2 = EnergyPenalty(deflection2);

            // Each inlet is weighted by the other inlet's penalty, so the straighter inlet counts
            // more. For example, penalties 0.25 and 0.75 give weights 0.75 and 0.25.
            var weight1 =       energyPenalty2 / (energyPenalty1 + energyPenalty2);
            var weight2 =       energyPenalty1 / (energyPenalty1 + energyPenalty2);

            // Imbalance is 0 for equal weights and 1 when one weight is 1. With weights 0.75 and
            // 0.25 it is 1 - 4·0.1875 = 0.25.
            var imbalanceLoss = ImbalanceLoss(Imbalance(weight1, weight2), config.forkImbalanceLoss);
            
            // The weighted sum of the inlet vectors gives the combined incoming direction. Its
            // angle from the outlet is the fork's overall deflection.
            var resultant = outlet - new Direction(
                weight1 * inlet1.ToVector() + weight2 * inlet2.ToVector());
            var deflectionLoss =
                config.forkDeflectionLoss * EnergyPenalty(resultant);
            
            var aestheticLoss1 = AestheticPenalty(deflection1, Math.PI / 2);
            var aestheticLoss2 = AestheticPenalty(deflection2, Math.PI / 2);
            var aestheticLoss  =
                config.forkAestheticLoss * (aestheticLoss1 + aestheticLoss2);

            // Branch losses use the unscaled aesthetic penalty, unlike the
            // forkAestheticLoss-scaled total. EnergyLoss makes a weaker branch costlier: weight
            // 0.25 adds about 1.386·energyMult.
            var forkLoss1 = aestheticLoss1 + EnergyLoss(weight1) + config.continuationLoss;
            var forkLoss2 = aestheticLoss2 + EnergyLoss(weight2) + config.continuationLoss;
            
            losses = new Couple<double>(forkLoss1, forkLoss2);

            return imbalanceLoss + deflectionLoss + aestheticLoss;
        }

        /// <summary>
        /// Maps a turn angle to 2|angle|/π raised to a power. An angle of 0 gives 0 and π/2 gives
        /// 1.
        /// </summary>
        private double EnergyPenalty(double angle)
        {
            return Rmath.Pow(
                2 * Rmath.Abs(angle) / Math.PI,
                config.energyPenaltyPow);
        }

        private double EnergyLoss(double weight)
        {
            return -config.energyMult * Rmath.Log(weight);
        }

        /// <summary>
        /// The result is 1 exactly at the threshold. It rises linearly above the threshold and is
        /// clamped to 0 once the angle is 1/steepness below it.
        /// </summary>
        private double AestheticPenalty(double angle, double threshold)
        {
            return Rmath.Max(0.0,
                config.aestheticPenaltySteepness
                    * (Rmath.Abs(angle) - threshold)
                + 1.0);
        }
        
        private static double Imbalance(double w1, double w2)
        {
            return 1 - 4 * w1 * w2;
        }

        /// <summary>
        /// A positive multiplier penalises imbalance. A negative one penalises balance instead: it
        /// charges |multiplier|·(1 - imbalance).
        /// </summary>
        private static double ImbalanceLoss(double imbalance, double multiplier)
        {
            return Rmath.Abs(multiplier)
                * (multiplier > 0 ? imbalance : 1 - imbalance);
        }
    }
}
