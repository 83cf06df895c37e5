/*
 * Chooses which neighbouring tiles become the upstream inlets of a river tile. SelectConfiguration
 * builds one configuration for each pairing of the candidate tiles. RiverFillGuideLossCalculator
 * prices each configuration from its flow directions, returning a total loss and a per-inlet loss.
 * A temperature-controlled random draw then picks one configuration. The random draw is keyed by a
 * hash of the tile and its inlets, so the same inputs always give the same pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Rivers
{
    public class RiverFillGuide
    {
        [Serializable]
        public struct Config
        {
            public double temperature;
            public RiverFillGuideLossCalculator.Config loss;
        }

        /// <summary>
        /// This is one chosen inlet tile together with the loss it adds on top of its outlet's
        /// accumulated loss.
        /// </summary>
        public struct Continuation
        {
            public Tile tile;
            public double loss;
        }
        
        /// <summary>
        /// This is one candidate pairing of inlets, with its total loss and a random key id.
        /// </summary>
        private class Configuration
        {
            public int id;
            public double loss;
            public Couple<Continuation> inlets;
        }

        private readonly RandomIndexer random;
        private readonly Config config;
        private readonly RiverFillGuideLossCalculator lossGuide;
        
        public RiverFillGuide(RandomIndexer random, Config config)
        {
            this.random = random;
            this.config = config;

            lossGuide = new RiverFillGuideLossCalculator(config.loss);
        }
            
        public Couple<Continuation> SelectConfiguration(
            Tile tile,
            List<Tile> candidates,
            Tile outlet)
        {
            // With no free neighbours, the default Couple is returned and no random sample is
            // drawn.
            if (candidates.Count == 0) return default;
            
            var configurations = candidates
                .AllPairings()
                .Select(inlets => MakeConfiguration(tile, inlets, outlet));
                
            return RandomSelect(configurations).inlets;
        }

        private Configuration MakeConfiguration(
            Tile tile,
            Couple<Tile> inlets,
            Tile outlet)
        {
            // Both directions point upstream: from the outlet to this tile, and from this tile to
            // each inlet. A straight channel therefore gives equal directions and zero deflection
            // in the loss calculator.
            var outletDirection = TilingUtility.DirectionTo(outlet, tile);
            var inletDirections = inlets.Transform(
                inlet => TilingUtility.DirectionTo(tile, inlet));
            
            // inletLosses is filled in the same slot order as inlets. The Transform below pairs
            // inlet i with loss i.
            var loss = lossGuide.ConfigurationLoss(
                inletDirections, outletDirection, out var inletLosses);
            return new Configuration
            {
                id = ConfigurationId(tile, inlets), loss = loss,
                inlets = inlets.Transform(i => new Continuation
                    { tile = inlets[i], loss = inletLosses[i] })
            };
        }

        /// <summary>
        /// Absent inlet slots use -1. This keeps the halt, bend and fork configurations of the same
        /// tile on distinct hashed ids.
        /// </summary>
        private static int ConfigurationId(
            Tile origin, Couple<Tile> inlets)
        {
            int id1 = origin.Id;
            int id2 = inlets.Count > 0 ? inlets[0].Id : -1;
            int id3 = inlets.Count > 1 ? inlets[1].Id : -1;

            return (int) HashTools.IntHash32((uint) id1, id2, id3);
        }

        /// <summary>
        /// Each candidate gets a Gumbel sample centred on its negated loss, with the temperature as
        /// the scale, and the largest sample wins. Lower losses are therefore favoured, and a
        /// higher temperature lets costlier configurations win more often.
        /// </summary>
        private Configuration RandomSelect(IEnumerable<Configuration> candidates)
        {
            Configuration bestCandidate = null;
            double bestSample = double.MinValue;

            foreach (var candidate in candidates)
            {
                var sample = Distribution.Gumbel(
                    random.Single(
                        candidate.id), -candidate.loss, config.temperature);
        
                // The negated comparison also skips NaN samples. On ties, the earlier candidate is
                // kept.
                if (!(sample > bestSample)) continue;

                bestSample = sample;
                bestCandidate = candidate;
            }

            return bestCandidate;
        }
    }
}
