/*
 * Picks one item with probability proportional to its weight: it draws a point in [0, total) and
 * walks the items, subtracting each weight until the point falls inside one. Integer weights come
 * from IItem, and the third overload takes fractional weights from a function.
 */
using Riverheim.Util.Random.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Util.Random
{
    public static class WeightedRand
    {
        public interface IItem
        {
            uint Weight { get; }
        }

        public static T Sample<T>(RandomBox32 random, ICollection<T> items) where T: IItem
        {
            uint sum = 0;
            foreach (var x in items)
                sum += x.Weight;

            return Sample(random, items, sum);
        }

        /// <summary>
        /// sum must equal the total of the items' weights. E.g. weights 2, 3, 5 with draw 4: 4 is
        /// not below 2, leaving 2, and the second item is returned since 3 &gt; 2. Zero-weight
        /// items are never chosen.
        /// </summary>
        public static T Sample<T>(RandomBox32 random, IEnumerable<T> items, uint sum) where T : IItem
        {
            var rand = (uint)random.Range((int)sum);
            foreach (var x in items)
            {
                if (x.Weight > rand)
                    return x;
                rand -= x.Weight;
            }
            // Reached when the items run out before the draw is used up, as with an empty
            // collection.
            throw new KeyNotFoundException("attempt to sample random value from an empty set!");
        }

        /// <summary>Sample collection of items using a weighting function. Unrounded fractional weights are supported.</summary>
        public static T Sample<T>(RandomBox32 random, IList<T> items, Func<T, double> weightFunc)
        {
            if (items.Count == 0)
                throw new KeyNotFoundException("attempt to sample random value from an empty set!");

            // Weights are evaluated once and cached, so weightFunc runs once per item.
            var weights = items.Select(weightFunc).ToArray();
            var targetWeight = random.Range(weights.Sum());

            for (var i = 0; i < items.Count; i++)
            {
                var w = weights[i];
                if (w > targetWeight)
                    return items[i];
                targetWeight -= w;
            }

            // Returns the last item if floating-point rounding leaves the target at or past the
            // summed weights.
            return items[items.Count - 1];
        }
    }
}
