/*
 * Blends point-like terrain features (crags, plateaus, ponds) into a height value. The constructor
 * turns each Splat into a shape object and stores it in a frozen spatial hash grid, keyed by its
 * bounding box moved to the splat position. BlendSplats warps the query point and visits nearby
 * candidates in turn. It combines each one's height with the running height by that splat's blend
 * mode, and blends slope and cliff with the same weight.
 */
using System;
using Riverheim.Rendering.Splats;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Interpolation;
using static Riverheim.Util.ProfileUtility;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;
using Riverheim.World.Splats;

namespace Riverheim.Rendering
{
    public class SplatRenderer
    {
        private readonly SplatConfig config;
        private readonly double lowerBound;

        /// <summary>
        /// The grid is built once in the constructor and only queried afterwards.
        /// </summary>
        private readonly FrozenSpatialHashGrid<SplatObject> spatialIndex;
        private readonly VectorNoiseField warpNoise;


        public SplatRenderer(RandomDirectory random, SplatConfig config, double spacingHint, double lowerBound,
            Splat[] splats)
        {
            this.config = config;
            this.lowerBound = lowerBound;

            warpNoise = random.WarpNoise("SplatWarp", config.warp);

            var indexBuilder = new FrozenSpatialHashGrid<SplatObject>.Builder(spacingHint);
            foreach (var splat in splats) AddSplat(indexBuilder, splat);

            spatialIndex = indexBuilder.Build();
        }


        private void AddSplat(FrozenSpatialHashGrid<SplatObject>.Builder indexBuilder, Splat splat)
        {
            // Any Splat subtype other than the three handled here throws, so construction fails
            // for the whole array.
            ISplat splatObject = splat switch
            {
                Crag crag => MakeCragSplatObject(crag),
                Plateau plateau => MakePlateauSplatObject(plateau),
                Pond pond => MakePondSplatObject(pond),
                _ => throw new ArgumentOutOfRangeException(nameof(splat), splat, null)
            };

            // The bounding box comes from the shape's own coordinates and is moved by splat.pos,
            // matching the SplatObject that carries the same position.
            indexBuilder.Add(new SplatObject(splatObject, splat.pos, splat.height),
                splatObject.Bbox.Translate(splat.pos));
        }

        private CliffSplat MakePlateauSplatObject(Plateau plateau)
        {
            // The variable part is capped at half the radius, and fixed plus variable always
            // equals the radius. With noiseAmplitude 3, radius 4 gives fixed 2 and variable 2,
            // while radius 10 gives fixed 7 and variable 3.
            var flatRange = Rmath.Min(config.plateaus.noiseAmplitude, plateau.radius / 2.0);

            // The final argument is the vertical range. Inverted plateaus reach up to the tallest
            // neighbour plus overshoot, e.g. neighbour 30, height 20, overshoot 5 gives 15. Others
            // reach down past lowerBound, e.g. lowerBound -50, height 20, overshoot 5 gives -75.
            return new CliffSplat(new CliffSplat.Config
            {
                fixedFlatRange = plateau.radius - flatRange,
                variableFlatRange = flatRange,
                skirt = plateau.inverted
                    ? config.plateaus.profile.Inverted
                    : config.plateaus.profile,
                incline = plateau.incline,
                bulgeDirection = plateau.bulgeDirection,
                bulgeMagnitude = plateau.bulgeMagnitude,
                inverted = plateau.inverted
            }, DistanceFunctions.SegmentSdf(plateau.p1, plateau.p2, out var bbox), bbox,
                plateau.inverted
                    ? (Rmath.Max(0, plateau.maxNeighborHeight - plateau.height) + config.rangeOvershoot)
                    : (lowerBound - plateau.height - config.rangeOvershoot));
        }

        /// <summary>
        /// The profile scale is multiplied by crag.radius so the profile shape stretches with crag
        /// size, and the range reaches below lowerBound like non-inverted plateaus.
        /// </summary>
        private CragSplat MakeCragSplatObject(Crag crag)
        {
            return new CragSplat(new CragSplat.Config
            {
                radius = crag.radius,
                terrace = crag.terrace,
                radiusVariability = config.crags.profileVariability,
                terraceVariability = config.crags.terraceVariability,
                cliffiness = crag.cliffiness,
                profile = new Rational.Config
                {
                    slope = config.crags.profile.slope,
                    scale = config.crags.profile.scale * crag.radius
                }
            }, lowerBound - crag.height - config.rangeOvershoot);
        }

        /// <summary>
        /// The pond disk is centred at the origin; the splat position is applied only through the
        /// translated bbox and SplatObject.
        /// </summary>
        private FlatSplat MakePondSplatObject(Pond pond)
        {
            return new FlatSplat(new FlatSplat.Config
            {
                blendRange = config.ponds.blendRange,
                contourVarianceRange = config.ponds.contourVarianceRange
            }, DistanceFunctions.DiskSdf(Rfloat2.Zero, pond.radius, out var bbox), bbox);
        }

        /// <summary>
        /// When splats are disabled, the height is returned as is and slope and cliff are left
        /// untouched.
        /// </summary>
        public double BlendSplats(Rfloat2 pos, double height, double profileVariance, ref double slope,
            ref double cliff)
        {
            if (!config.isEnabled)
            {
                return height;
            }

            // The warped position is used both for the grid lookup and for rendering each splat.
            pos += warpNoise.Sample(pos);

            // Splats are applied one after another to the running height, so each acts on the
            // result of those before it and the visiting order affects overlaps.
            foreach (var splat in spatialIndex.ApproximateQuery(pos))
            {
                // For SMax and SMin the splat's own blend is overwritten by the smooth operator's
                // output; only Mix uses the blend that Render returned.
                var splatHeight = splat.Render(pos, profileVariance, out var splatGradient, out var blend);
                switch (splat.BlendMode)
                {
                    case ISplat.SplatBlendMode.SMax:
                        height =
                            SmoothMax.Cubic(height, splatHeight, config.smaxBlendRange,
                                out blend);
                        break;
                    case ISplat.SplatBlendMode.SMin:
                        height = SmoothMin.Cubic(height, splatHeight, config.sminBlendRange,
                            out blend);
                        break;
                    case ISplat.SplatBlendMode.Mix:
                        height = Rmath.Lerp(blend, height, splatHeight);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Slope and cliff use whatever blend the chosen mode produced, so they follow the
                // splat in the same proportion as the height.
                slope = Rmath.Lerp(blend, slope, Rmath.Abs(splatGradient));
                cliff = Rmath.Lerp(blend, cliff, splat.Cliff);
            }

            return height;
        }
    }
}
