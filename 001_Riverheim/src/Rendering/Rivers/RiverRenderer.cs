/*
 * Carves river channels into terrain height. The constructor builds two structures from the same
 * river array and indexes both by array position. The first is a polyline of per-vertex
 * RiverPointData per river, used to evaluate the cross-section at a spline position. The second is
 * a grid of tessellated segments, each carrying the bank radius at both ends. BlendRivers looks up
 * the grid cell for a position, finds the nearest in-range segments of each river there, and turns
 * them into a spline progress. It then evaluates the point data and blends a bank profile into the
 * height, updating slope and cliff by ref. Rivers are applied one after another, so each one
 * carves into the height already shaped by the previous ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Riverheim.Util;
using Riverheim.Util.Geometry;
using Riverheim.Util.Interpolation;
using static Riverheim.Util.ProfileUtility;
using Riverheim.Util.Splines;
using Riverheim.World.Rivers;

namespace Riverheim.Rendering.Rivers {
    public class RiverRenderer {
        [System.Serializable]
        public struct Config {
            public bool isEnabled;
            
            public double spatialIndexSpacing;
            /// <summary>
            /// Other segments closer than this to the nearest segment's distance add to the
            /// averaged spline progress. The value is also used as a divisor in ProcessRiver.
            /// </summary>
            public double sdfMergingRange;
            
            public WidthConfig width;
            public TesselationConfig tesselation;
            public ProfileConfig profile;

            /// <summary>
            /// Factor applied to the incoming cliff value in the part of the bank where the river
            /// fully replaces the terrain.
            /// </summary>
            public double cliffMultiplier;
        }
        
        [System.Serializable]
        public struct ProfileConfig {
            public double minDepth;
            public double maxBankHeight;
            public double lerpingMargin;
            public double bankSmoothness;
            public double noiseAmplitude;
            public double noiseKickInStart;
            public double noiseKickInEnd;
        }

        [System.Serializable]
        public struct WidthConfig {
            public double blendingPower;
            public double minWidth;
        }
        
        private readonly Config config;
        private readonly RiverSpatialIndex riverSpatialIndex;
        /// <summary>
        /// Keyed by the river's index in the constructor's array, the same id the spatial index
        /// stores, so `riverData[river.id]` finds the matching polyline.
        /// </summary>
        private readonly Dictionary<int, PolylineData<RiverPointData>> riverData;

        public RiverRenderer(double worldSize, Config config, River[] rivers) {
            this.config = config;
            
            // Both builders read the `config` field, so it is assigned first.
            riverData = BuildRiverData(rivers);
            riverSpatialIndex = BuildSpatialIndex(worldSize, rivers);
        }

        private Dictionary<int, PolylineData<RiverPointData>> BuildRiverData(River[] rivers) {
            Dictionary<int, PolylineData<RiverPointData>> allRiverData = new();

            for (int id = 0; id < rivers.Length; id++) {
                River river = rivers[id];

                // There is one entry per spline vertex (SegmentCount + 1), read from `river.data`
                // by index, so `river.data` must hold at least that many entries.
                RiverPointData[] riverData = new RiverPointData[river.spline.SegmentCount + 1];
                for (int i = 0; i < riverData.Length; i++) {
                    riverData[i] = MakeRiverPointData(river.data[i]);
                }

                allRiverData[id] = new PolylineData<RiverPointData>(
                    riverData,
                    RiverPointData.Lerp
                );
            }
            
            return allRiverData;
        }

        private RiverSpatialIndex BuildSpatialIndex(double worldSize, River[] rivers) {
            // The grid spans a square from -worldSize to +worldSize on both axes. Parts of
            // segments outside it are dropped in TryAdd.
            var builder = new RiverSpatialIndex.Builder(
                config.spatialIndexSpacing,
                BoundingBox.ZeroCentered(2 * worldSize * Rfloat2.One)
            );

            RiverTesselator tesselator = new RiverTesselator(config.tesselation);

            for (int id = 0; id < rivers.Length; id++) {
                // ToArray runs the lazy tessellation once, so both sides of the Zip see the same
                // vertices. Pairing each vertex with the next turns n vertices into n - 1
                // segments.
                var vertices = tesselator.GenerateVertices(rivers[id]).ToArray();
                var segments = vertices.Zip(
                    vertices.Skip(1),
                    MakeRiverSegment
                );
                
                foreach (var segment in segments) {
                    builder.Add(id, segment);
                }
            }

            return builder.Build();
        }

        private double RiverPointWidth(RiverVertexData vertexData) {
            // Blending raised to blendingPower picks a width between minWidth and the vertex
            // width, and the result is halved to give a distance from the centreline. For example,
            // blending 0.5, power 2, minWidth 4 and width 20 give 4 + 0.25·16 = 8, returned as 4.
            return 0.5 * Rmath.Lerp(
                Rmath.Pow(vertexData.blending, config.width.blendingPower),
                config.width.minWidth,
                vertexData.width
            );
        }

        private double RiverPointDepth(RiverVertexData vertexData) {
            // Depth moves linearly from minDepth to the vertex depth as blending goes from 0 to 1,
            // with no power applied.
            return Rmath.Lerp(
                vertexData.blending,
                config.profile.minDepth,
                vertexData.depth
            );
        }

        private RiverPointData MakeRiverPointData(RiverVertexData vertexData) {
            double width = RiverPointWidth(vertexData);
            double depth = RiverPointDepth(vertexData);

            return new RiverPointData {
                width = width,
                blending = vertexData.blending,
                profile = BiasedRational.Config.FromMetrics(width, depth, vertexData.steepness)
            };
        }

        private RiverSegment MakeRiverSegment(
            RiverTesselator.Vertex p1,
            RiverTesselator.Vertex p2
        ) {
            double width1 = RiverPointWidth(p1.data);
            double width2 = RiverPointWidth(p2.data);
            double depth1 = RiverPointDepth(p1.data);
            double depth2 = RiverPointDepth(p2.data);

            return new RiverSegment(
                p1.position,
                p2.position,
                p1.splinePos,
                p2.splinePos,
                RiverBankRange(width1, depth1, p1.data.steepness),
                RiverBankRange(width2, depth2, p2.data.steepness)
            );
        }

        /// <summary>
        /// Returns the distance from the centreline at which the bank profile reaches
        /// maxBankHeight. Segments use it as their hit radius, so points farther out are not carved
        /// by that segment.
        /// </summary>
        private double RiverBankRange(double width, double depth, double steepness) {
            double maxBank = config.profile.maxBankHeight;
            BiasedRational.Config profile = BiasedRational.Config.FromMetrics(
                width, depth, steepness
            );

            return BiasedRational.Inverse(maxBank, profile);
        }

        private bool ProcessRiver(
            Rfloat2 pos,
            RiverSpatialIndex.LocalRiver river,
            out double distanceTo,
            out PolylineProgress progress
        ) {
            var segments = river.segments;

            Span<double> sqrDistances = stackalloc double[segments.Length];
            Span<double> t = stackalloc double[segments.Length];
            
            // -1 means no segment has had the position within its radius yet.
            int closestIndex = -1;
            double closestDistance = double.MaxValue;

            for (int i = 0; i < segments.Length; i++) {
                double tmpT, distance;
                
                sqrDistances[i] = segments[i].SqrDistance(pos, out tmpT);
                // The radius is interpolated at the projection parameter; for example, r1 10, r2
                // 20 and t 0.5 allow up to 15.
                distance = Rmath.Lerp(tmpT, segments[i].r1, segments[i].r2);
                
                if (sqrDistances[i] > distance * distance) {
                    // Out-of-range segments are marked with MaxValue. Their distance then far
                    // exceeds the merging range, so the averaging loop skips them.
                    sqrDistances[i] = double.MaxValue;
                    continue;
                }
                
                if (sqrDistances[i] < closestDistance) {
                    closestIndex = i;
                    closestDistance = sqrDistances[i];
                }

                t[i] = tmpT;
            }

            // If the position lies inside no segment's radius, this river leaves the height
            // untouched.
            if (closestIndex == -1) {
                distanceTo = 0;
                progress = default;
            
                return false;
            }

            double splinePos = Rmath.Lerp(
                t[closestIndex],
                segments[closestIndex].splinePos1,
                segments[closestIndex].splinePos2
            );
            // The closest segment always contributes with weight 1, so the average below is never
            // divided by zero.
            double weight = 1;

            double minDist = Rmath.Sqrt(closestDistance);
            for (int i = 0; i < segments.Length; i++) {
                if (i == closestIndex) {
                    continue;
                }

                // The distance is measured relative to the nearest segment, so only segments
                // almost as close take part.
                double dist = Rmath.Sqrt(sqrDistances[i]) - minDist;
                if (dist > config.sdfMergingRange) continue;

                double tt = 1 - dist / config.sdfMergingRange;
                // The weight is a cubic falloff. With a merging range of 4, a segment 2 units
                // farther than the nearest weighs 0.5³ = 0.125, and one at the same distance
                // weighs 1.
                double w = tt * tt * tt;

                splinePos += Rmath.Lerp(
                    t[i],
                    segments[i].splinePos1,
                    segments[i].splinePos2
                ) * w;
                weight += w;
            }

            // The returned distance is the true nearest distance and is not averaged; only the
            // spline progress is averaged.
            distanceTo = minDist;
            // A weighted mean of the spline positions, so progress changes smoothly where the
            // nearest segment switches, such as at joints between segments.
            progress = splinePos / weight;

            return true;
        }

        public double BlendRivers(
            Rfloat2 pos,
            double height,
            double profileVariance,
            ref double slope,
            ref double cliff
        ) {
            // When rivers are disabled, height, slope and cliff all pass through unchanged.
            if (!config.isEnabled) {
                return height;
            }
            
            // Only the grid cell containing `pos` is consulted. Positions outside the grid get an
            // empty array and no carving.
            foreach (var river in riverSpatialIndex.Query(pos)) {
                double distanceTo;
                PolylineProgress progress;
                bool hit = ProcessRiver(
                    pos,
                    river,
                    out distanceTo,
                    out progress
                );

                if (hit) {
                    // Each hit river takes the output of the previous one as its input height.
                    height = BlendRiver(
                        height,
                        distanceTo,
                        riverData[river.id].Evaluate(progress),
                        profileVariance,
                        ref slope,
                        ref cliff
                    );
                }
            }

            return height;
        }

        private double BlendRiver(
            double height,
            double distance,
            RiverPointData data,
            double profileVariance,
            ref double slope,
            ref double cliff
        ) {
            // Noise displacement ramps in between width·kickInStart and width·kickInEnd from the
            // centreline. For example, with width 10 and kick-in 1..2, a distance of 15 gets half
            // of noiseAmplitude.
            double distanceMod = config.profile.noiseAmplitude *
                                 Rmath.InverseLerp(
                                     distance,
                                     data.width * config.profile.noiseKickInStart,
                                     data.width * config.profile.noiseKickInEnd
                                 );
            distance += distanceMod * profileVariance;

            // With blending 1 the bank is the pure profile; with blending 0 the profile sits on
            // top of the existing terrain height.
            double bankHeight = RiverBankProfile(distance, data) + (1 - data.blending) * height;

            // Smoothly takes the lower of bank and terrain. The weight `s1` is then reused to
            // blend the bank slope with the terrain slope and to scale the cliff blend.
            double min = SmoothMin.Cubic(bankHeight, height, config.profile.bankSmoothness, out double s1);

            double bankSlope = Rmath.Lerp(s1, RiverBankProfileDerivative(distance, data), slope);

            // u goes toward 1 as the bank rises through the last lerpingMargin below
            // maxBankHeight. For example, maxBank 10 and margin 2 give u = 0.5 at a bank height of
            // 9. At u = 1 the slope lerp returns the incoming slope, and the cliff lerp returns
            // the incoming cliff.
            double u = Rmath.InverseLerp(
                bankHeight,
                config.profile.maxBankHeight - config.profile.lerpingMargin,
                config.profile.maxBankHeight
            );

            slope = Rmath.Lerp(u, bankSlope, slope);
            // Where u·s1 is 0 the cliff becomes cliffMultiplier·cliff; where it is 1 the cliff is
            // left as it was.
            cliff = Rmath.Lerp(u * s1, config.cliffMultiplier * cliff, cliff);
            
            return Rmath.SmoothStep(u, min, height);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double RiverBankProfile(double distance, RiverPointData data) {
            return BiasedRational.Profile(distance, data.profile);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double RiverBankProfileDerivative(double distance, RiverPointData data) {
            return BiasedRational.Derivative(distance, data.profile);
        }
    }
}
