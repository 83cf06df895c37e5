/*
 * Builds the default settings for world generation and rendering as literal object graphs. Three
 * public methods hand out complete trees: Config for the world, RenderingConfig for rendering and
 * CommonConfig for shared scalars. Config pulls its landmass, river, height, biome and splat
 * sections from private getters, and most sections carry separate main, northPole and southPole
 * variants. Every getter and method builds new objects on each call, and no static field holds
 * state, so no call order is required and one call's result is never reused by the next. River
 * settings start from one base struct, which each region copies and adjusts with with-expressions.
 */
using static Riverheim.Util.Rmath;
using Riverheim.Rendering;
using Riverheim.Rendering.Rivers;
using Riverheim.Util;
using Riverheim.Util.Interpolation;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Tilings.Processing;
using Riverheim.World;
using Riverheim.World.Biomes;
using Riverheim.World.Biomes.Competitive;
using Riverheim.World.Height;
using Riverheim.World.Height.Mountains;
using Riverheim.World.Landmass;
using Riverheim.World.Rivers;
using Riverheim.World.Splats;


namespace Riverheim.Configuration;

/// <summary>
/// Static holder with no fields of its own. All values live in expression-bodied getters and
/// methods, so nothing here depends on initialization order or needs locking. Regions are expressed
/// by filling the main, northPole and southPole members of each section. When a pole variant leaves
/// a member unset, that member keeps its config type's own default. For example, northPole
/// flatlands sets only octaves = 1 inside noiseFractal, while main also sets type, lacunarity, gain
/// and smoothing. Editing one region's literal never changes another region, except in rivers,
/// where several fields are copied from the shared base.
/// </summary>
internal static class DefaultConfig
{
    /// <summary>
    /// Builds a new biome configuration on each read. Its sections come in this order: conditional
    /// placement, per-biome affinity curves, competitive scoring and placement, replacement scoring
    /// and replacement, then postprocessing. Every curve lists its points in ascending x order, and
    /// each tuple such as (180, 100) converts implicitly to Rpoint2. The main placement weights add
    /// up to 1000 (69.5 + 5.5 + 261 + 0 + 76 + 283 + 305), which matches the single weight of 1000
    /// for deepNorth and for ashlands at the poles. Mistglade and lavaplain have no placement
    /// entry; they appear only under replacement, sourced from Mistlands at rate 0.03 and from
    /// Ashlands at rate 0.45.
    /// </summary>
    private static Riverheim.World.Biomes.BiomeConfig Biomes => new()
    {
        conditionalPlacement = new()
        {
            main = new()
            {
                mountainCriterion = ConditionalBiomePlacementStage.Config.MountainCriterion.Scoring,
                oceanDepth = -20,
                oceanCoastalProximity = 130,
                mountainScoreThreshold = 0.85,
                mountainScore = new()
                {
                    headroom = 10,
                    kSpine = -15,
                    kValley = 10,
                    kSaddle = -10,
                    kHeight = 0.5,
                    kOvershoot = 3,
                },
                mountainScoreTemp = 10,
            },
            southPole = new()
            {
                oceanDepth = -20,
                oceanCoastalProximity = 130,
            },
            northPole = new()
            {
                oceanDepth = -20,
                oceanCoastalProximity = 130,
            },
        },
        affinity = new()
        {
            main = new()
            {
                meadows = new()
                {
                    travelDistance = new(new Rpoint2[]
                    {
                        (180, 100),
                        (250, 50),
                        (500, 0),
                    }),
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, 0),
                        (0.5, -40),
                    }),
                    riverDistance = new(new Rpoint2[]
                    {
                        (0, 5),
                        (140, 0),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (30, 0),
                        (40, -10),
                    }),
                    roughness = new(new Rpoint2[]
                    {
                        (0, 0),
                        (1, -5),
                    }),
                },
                marsh = new()
                {
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, -30),
                        (0.05, 0),
                        (0.5, -40),
                    }),
                    coastalDistance = new(new Rpoint2[]
                    {
                        (0, -80),
                        (140, -40),
                        (200, 0),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (-10, -100),
                        (2, 0),
                        (8, 0),
                        (40, -100),
                    }),
                    roughness = new(new Rpoint2[]
                    {
                        (0, 0),
                        (1, -20),
                    }),
                    riverSourceBias = 5,
                },
                forest = new()
                {
                    bias = -10,
                },
                forestLowlands = new()
                {
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, -40),
                        (0.07, 0),
                        (0.12, 0),
                        (0.25, -100),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (0, 10),
                        (10, -10),
                    }),
                    riverDistance = new(new Rpoint2[]
                    {
                        (0, 5),
                        (140, 0),
                    }),
                    coastalDistance = new(new Rpoint2[]
                    {
                        (0, 8),
                        (140, 0),
                    }),
                },
                swamp = new()
                {
                    bias = 8,
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, -1000),
                        (0.18, -100),
                        (0.2, 0),
                        (0.58, 0),
                        (0.6, -100),
                    }),
                    coastalDistance = new(new Rpoint2[]
                    {
                        (0, -90),
                        (300, 0),
                    }),
                    lakeDistance = new(new Rpoint2[]
                    {
                        (0, -80),
                        (230, 0),
                    }),
                    riverDistance = new(new Rpoint2[]
                    {
                        (0, -90),
                        (150, -50),
                        (230, 10),
                        (400, 0),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (8, 40),
                        (18, 0),
                        (60, -100),
                    }),
                    roughness = new(new Rpoint2[]
                    {
                        (0, 0),
                        (0.5, -20),
                    }),
                },
                plains = new()
                {
                    bias = 5,
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, -1000),
                        (0.27, -100),
                        (0.29, 0),
                        (0.66, 0),
                        (0.68, -40),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (30, 0),
                        (40, -5),
                    }),
                },
                mistlands = new()
                {
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, -1000),
                        (0.55, -100),
                        (0.6, 0),
                    }),
                    coastalDistance = new(new Rpoint2[]
                    {
                        (0, 5),
                        (200, 0),
                    }),
                    angle = new(new Rpoint2[]
                    {
                        (-90, 15),
                        (0, -15),
                        (90, 15),
                    }),
                },
                mistglade = new()
                {
                    coastalDistance = new(new Rpoint2[]
                    {
                        (0, 10),
                        (200, 0),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (-40, -100),
                        (0, 0),
                        (12, 0),
                        (100, -100),
                    }),
                    riverDistance = new(new Rpoint2[]
                    {
                        (0, 15),
                        (200, 0),
                    }),
                },
            },
            southPole = new()
            {
                lavaplain = new()
                {
                    noise = new()
                    {
                        scale = 500,
                        magnitude = 5,
                    },
                    coastalDistance = new(new Rpoint2[]
                    {
                        (0, -50),
                        (120, -12),
                        (300, 0),
                    }),
                    height = new(new Rpoint2[]
                    {
                        (0, -100),
                        (6, -10),
                        (10, 0),
                    }),
                    relativeTravelDistance = new(new Rpoint2[]
                    {
                        (0, -1000),
                        (0.85, 0),
                        (1.15, 20),
                    }),
                    radialDistance = new(new Rpoint2[]
                    {
                        (0, -1000),
                        (0.85, 0),
                        (1, 20),
                    }),
                    angle = new(new Rpoint2[]
                    {
                        (-45, 0),
                        (-20, 40),
                        (20, 40),
                        (45, 0),
                    }),
                },
            },
        },
        competitiveScoring = new()
        {
            main = new CompetitiveBiomeScoreStage.Config
            {
                normalization = new BiomeAffinityNormalization.Config
                {
                    temperature = 20,
                    multiplier = 100,
                },
                randomness = 5,
                originSpacing = 200,
            },
            northPole = new CompetitiveBiomeScoreStage.Config
            {
                normalization = new BiomeAffinityNormalization.Config
                {
                    temperature = 20,
                    multiplier = 100,
                },
                randomness = 5,
                originSpacing = 200,
            },
            southPole = new CompetitiveBiomeScoreStage.Config
            {
                normalization = new BiomeAffinityNormalization.Config
                {
                    temperature = 20,
                    multiplier = 100,
                },
                randomness = 5,
                originSpacing = 200,
            }
        },
        competitivePlacement = new()
        {
            main = new CompetitiveBiomePlacementStage.Config
            {
                limit = 0.95,
                overfillNeighborBonus = 0.5,
                selectionMethod = CompetitiveBiomePlacementStage.Config.SelectionMethod.Proportional,
                biomes = new()
                {
                    meadows = new()
                    {
                        weight = 69.5,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.1,
                            targetPatchSize = 200,
                        }
                    },
                    marsh = new()
                    {
                        weight = 5.5,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.5,
                            targetPatchSize = 65,
                        }
                    },
                    forest = new()
                    {
                        weight = 261,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.05,
                            targetPatchSize = 230,
                        }
                    },
                    forestLowlands = new()
                    {
                        weight = 0,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.5,
                            targetPatchSize = 120,
                        }
                    },
                    swamp = new()
                    {
                        weight = 76,
                        scoring = new()
                        {
                            cohesionBonusAdd = 6.5,
                            cohesionBonusMul = 1.5,
                            targetPatchSize = 570,
                            patchSizeTemp = 0.1,
                        }
                    },
                    plains = new()
                    {
                        weight = 283,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.1,
                            targetPatchSize = 650,
                        }
                    },
                    mistlands = new()
                    {
                        weight = 305,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.1,
                            targetPatchSize = 210,
                        }
                    },
                },
            },
            northPole = new()
            {
                limit = 0.95,
                selectionMethod = CompetitiveBiomePlacementStage.Config.SelectionMethod.Proportional,
                biomes = new()
                {
                    deepNorth = new()
                    {
                        weight = 1000,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.1,
                            targetPatchSize = 500,
                        }
                    },
                },
            },
            southPole = new()
            {
                limit = 0.95,
                selectionMethod = CompetitiveBiomePlacementStage.Config.SelectionMethod.Proportional,
                biomes = new()
                {
                    ashlands = new()
                    {
                        weight = 1000,
                        scoring = new()
                        {
                            cohesionBonusMul = 0.1,
                            targetPatchSize = 500,
                        }
                    },
                },
            }
        },
        replacementScoring = new()
        {
            main = new()
            {
                affinity = new()
                {
                    mistglade = new()
                    {
                        boundaryProximity = new(new Rpoint2[]
                        {
                            (50, -100),
                            (200, 0),
                        }),
                        patchRadius = new(new Rpoint2[]
                        {
                            (250, -100),
                            (500, 0),
                        }),
                    },
                },
                normalization = new()
                {
                    temperature = 20,
                    multiplier = 100,
                },
                originSpacing = 270,
                randomness = 1,
            },
            southPole = new()
            {
                affinity = new()
                {
                    lavaplain = new()
                    {
                        patchRadius = new(new Rpoint2[]
                        {
                            (500, -50),
                            (3500, 0),
                        }),
                    },
                },
                normalization = new()
                {
                    temperature = 20,
                    multiplier = 100,
                },
                originSpacing = 270,
                randomness = 1,
            },
        },
        replacement = new()
        {
            main = new()
            {
                biomes = new()
                {
                    mistglade = new()
                    {
                        source = Biome.Mistlands,
                        rate = 0.03,
                        placement = new()
                        {
                            cohesionBonusAdd = 30,
                            targetPatchSize = 117,
                        }
                    },
                },
            },
            southPole = new()
            {
                biomes = new()
                {
                    lavaplain = new()
                    {
                        source = Biome.Ashlands,
                        rate = 0.45,
                        placement = new()
                        {
                            cohesionBonusMul = 0.25,
                            targetPatchSize = 300,
                        }
                    },
                },
            },
        },
        postprocessing = new()
        {
            main = new BiomePostprocessingConfig
            {
                meadowsShapingOffset = 2,
                meadowsShapingIntensity = 0.75,
                meadowsForestShapingIntensity = 0.25,
                meadowsForestThreshold = 0.475,
                forestLowlandsShapingOffset = 2,
                forestLowlandsShapingIntensity = 1.25,
                marshUnderwaterLerpingRangeMin = -15,
                marshUnderwaterLerpingRangeMax = -2,
                marshBaseHeight = -0.25,
                swampUnderwaterLerpingRangeMin = -15,
                swampUnderwaterLerpingRangeMax = -2,
                swampBaseHeight = -0.25,
                plainsShapingIntensity = 0.5,
                plainsShapingOffset = 1.3,
                plainSmoothingHeightThreshold = 0,
                plainSmoothingRange = 0,
            },
            southPole = new BiomePostprocessingConfig
            {
                ashlandsHeightCeiling = 19,
                ashlandsHeightSmoothing = 3,
            },
        },
    };

    /// <summary>
    /// Builds height settings on each read. In roughness analysis, spine and valley differ only in
    /// the sign of pLapl (-30 versus 30), and saddle alone uses pAbsLapl. In every shaping profile,
    /// only the sub-object named by type is filled: SmoothRamp entries set smoothRamp and Saturated
    /// entries set saturated. Switching a profile's type therefore also needs its matching block.
    /// Likewise, the NormDiff river incline sets diffPower, while the GeoMean variants leave it
    /// out. The water shaping limit of -40 in main and northPole equals CommonConfig's oceanDepth;
    /// southPole uses -25. The boundary fault is 20 in main and northPole but 1 at the south pole.
    /// </summary>
    private static Riverheim.World.Height.HeightConfig Height => new()
    {
        roughnessAnalysis = new()
        {
            flat = new()
            {
                c = 4,
                pVar = -15,
            },
            saddle = new()
            {
                c = -3,
                pVar = 50,
                pGrad = -8,
                pAbsLapl = -70,
            },
            spine = new()
            {
                c = -5,
                pVar = 12,
                pGrad = -3,
                pLapl = -30,
            },
            valley = new()
            {
                c = -5,
                pVar = 12,
                pGrad = -3,
                pLapl = 30,
            },
        },
        flatlands = new()
        {
            main = new FlatlandsStage.Config
            {
                noiseScale = 1200,
                noiseFractal = new()
                {
                    type = NoiseField.FractalConfig.FractalType.Min,
                    octaves = 3,
                    lacunarity = 1.2,
                    gain = 0.8,
                    smoothing = 0.0f,
                },
                warp = new()
                {
                    frequency = 5,
                    intensity = 0.2,
                },
                noiseThreshold = 0.275,
            },
            northPole = new FlatlandsStage.Config
            {
                noiseScale = 1100,
                noiseFractal = new()
                {
                    octaves = 1,
                },
                warp = new()
                {
                    frequency = 5,
                    intensity = 0.4,
                },
                noiseThreshold = 0.45,
            }
        },
        lakes = new()
        {
            main = new LakeStage.Config
            {
                budget = 0.0055,
                affinity = new()
                {
                    noiseScale = 600,
                    kNoise = 1,
                    kFlatland = 0.35,
                    kCuriosity = 0.8,
                },
                minCoastalProximity = 200,
                expansionNoiseScale = 250,
                expansionVariability = 0.7,
                expansion = 50,
            },
            northPole = new LakeStage.Config
            {
                budget = 0.007,
                affinity = new()
                {
                    noiseScale = 600,
                    kNoise = 1,
                    kFlatland = 0.35,
                    kCuriosity = 0.8,
                },
                minCoastalProximity = 200,
                expansionNoiseScale = 250,
                expansionVariability = 0.7,
                expansion = 50,
            }
        },
        boundary = new()
        {
            main = new DifferentialHeightBoundaryStage.Config
            {
                startingArea = 40,
                fault = 20,
                river = new()
                {
                    fromA = 50,
                    fromB = 8,
                    toA = 3,
                    toB = 30,
                },
                coastalBonus = -0.7,
                coastalNoiseScale = 720,
                coastalLandHeight = new()
                {
                    From = new()
                    {
                        min = 0.475,
                        max = 0.75,
                    },
                    To = new()
                    {
                        min = 0,
                        max = 38,
                    },
                },
                coastalWaterDepth = new()
                {
                    From = new()
                    {
                        min = 0.5,
                        max = 0.85,
                    },
                    To = new()
                    {
                        min = 0,
                        max = -25,
                    },
                },
                riverDeltaDepth = -10,
            },
            northPole = new()
            {
                fault = 20,
                river = new()
                {
                    fromA = 50,
                    fromB = 8,
                    toA = 3,
                    toB = 30,
                },
                coastalBonus = -0.5,
            },
            southPole = new()
            {
                fault = 1,
                coastalBonus = -0.7,
                coastalNoiseScale = 1000,
                coastalLandHeight = new()
                {
                    From = new()
                    {
                        min = 0.7,
                        max = 0.8,
                    },
                    To = new()
                    {
                        min = 0,
                        max = 16,
                    },
                },
            }},
        incline = new()
        {
            main = new DifferentialHeightStage.Config
            {
                startingAreaBonus = -0.35,
                land = new()
                {
                    mult = 1.06,
                    relativeNoiseScale = 300,
                    relativeNoisePower = 0.1,
                    absoluteNoiseScale = 200,
                    absoluteNoiseMagnitude = 0.2,
                    rivers = new()
                    {
                        method = DifferentialInclineCalculator.RiverConfig.Method.NormDiff,
                        scale = 200,
                        meanPower = 2.4,
                        diffPower = 0.275,
                    },
                    flats = new()
                    {
                        noiseScale = 1800,
                        threshold = 0,
                        multiplier = 0.17,
                    },
                    wind = new()
                    {
                        noiseScale = 2500,
                        noiseCurve = new()
                        {
                            new() { x = 0.5, y = 0 },
                            new() { x = .6, y = .4 },
                            new() { x = .8, y = .4 },
                            new() { x = .9, y = .6 },
                        },
                    },
                    penalties = new()
                    {
                        partition = 3,
                        barrierScale = 500,
                        barrierMargin = 0.13,
                        barrierPenalty = 2.2,
                        flatlandPenalty = 0.5,
                        riverConnection = -0.65,
                        riverAdjacency = -0.21,
                        riverAdjacencyCap = 1.4,
                    },
                },
                water = new()
                {
                    mult = 2,
                    relativeNoiseScale = 300,
                    relativeNoisePower = 0.5,
                    penalties = new()
                    {
                        barrierScale = 500,
                        barrierMargin = 0.15,
                        barrierPenalty = 1,
                    },
                },
            },
            southPole = new()
            {
                land = new()
                {
                    mult = 0.7,
                    rivers = new()
                    {
                        method = DifferentialInclineCalculator.RiverConfig.Method.GeoMean,
                        scale = 300,
                        meanPower = 2,
                    },
                    flats = new()
                    {
                        noiseScale = 400,
                        threshold = 0.38,
                        multiplier = 0.2,
                    },
                    wind = new()
                    {
                        radialStrength = -0.75,
                    },
                    penalties = new()
                    {
                        partition = 2,
                        barrierScale = 600,
                        barrierMargin = 0.3,
                        barrierPenalty = 1,
                    },
                },
                water = new()
                {
                    mult = 2,
                    absoluteNoiseScale = 300,
                    absoluteNoiseMagnitude = 0.8,
                    penalties = new()
                    {
                        barrierScale = 500,
                        barrierMargin = 0.15,
                        barrierPenalty = 1,
                    },
                },
            },
            northPole = new()
            {
                land = new()
                {
                    mult = 0.6,
                    relativeNoiseScale = 500,
                    relativeNoisePower = 1.2,
                    wind = new()
                    {
                        noiseScale = 2500,
                        noiseCurve = new()
                        {
                            new() { x = 0, y = .4 },
                            new() { x = .8, y = .75 },
                        },
                    },
                    rivers = new()
                    {
                        method = DifferentialInclineCalculator.RiverConfig.Method.GeoMean,
                        scale = 200,
                        meanPower = 3.4,
                    },
                    penalties = new()
                    {
                        barrierScale = 300,
                        barrierMargin = 0.3,
                        barrierPenalty = 1,
                    },
                },
                water = new()
                {
                    mult = 2,
                    relativeNoiseScale = 300,
                    relativeNoisePower = 0.5,
                    penalties = new()
                    {
                        barrierScale = 500,
                        barrierMargin = 0.15,
                        barrierPenalty = 1,
                    },
                },
            }},
        shaping = new()
        {
            main = new HeightShapingStage.Config
            {
                land = new()
                {
                    type = HeightShapingStage.ProfileConfig.ProfileType.SmoothRamp,
                    smoothRamp = new()
                    {
                        slope = 1.0,
                        reach = 35,
                        power = 2,
                    },
                    bias = 3.5,
                },
                water = new()
                {
                    type = HeightShapingStage.ProfileConfig.ProfileType.Saturated,
                    saturated = new()
                    {
                        pow = 2.8,
                        limit = -40,
                        reach = 140,
                    },
                },
            },
            southPole = new()
            {
                land = new()
                {
                    type = HeightShapingStage.ProfileConfig.ProfileType.Saturated,
                    saturated = new()
                    {
                        pow = 1.2,
                        limit = 50,
                        reach = 70,
                    },
                },
                water = new()
                {
                    type = HeightShapingStage.ProfileConfig.ProfileType.Saturated,
                    saturated = new()
                    {
                        pow = 1.0,
                        limit = -25,
                        reach = 140,
                    },
                }
            },
            northPole = new()
            {
                land = new()
                {
                    type = HeightShapingStage.ProfileConfig.ProfileType.SmoothRamp,
                    smoothRamp = new()
                    {
                        slope = 1.0,
                        reach = 10,
                        power = 3,
                    },
                },
                water = new()
                {
                    type = HeightShapingStage.ProfileConfig.ProfileType.Saturated,
                    saturated = new()
                    {
                        pow = 1.15,
                        limit = -40,
                        reach = 240,
                    },
                }
            }},
        mountainEdgeProximity = new()
        {
            main = new MountainEdgeProximityStage.Config
            {
                trim = 20,
                trimNoiseMagnitude = 25,
                trimNoiseScale = 250,
            },
        },
        mountainQuality = new()
        {
            main = new MountainQualityStage.Config
            {
                partitionScoring = new()
                {
                    trimmed = -50,
                    area = 0.02,
                    span = 0.02,
                    neighbors = 7,
                },
                heightScoringMultiplier = 0.15,
                localScoreMultiplier = 1,
                roughnessScoring = new()
                {
                    flatnessScale = 5,
                    peakinessMidpoint = 0.75,
                    peakinessStrength = 4,
                    kFlatness = -10,
                    kPeakiness = 0,
                    kSaddle = -30,
                },
                distanceScoreMultiplier = -0.001,
                temperature = 4,
                useNewScore = true,
                localScoring = new()
                {
                    k0 = -27,
                    kFlat = -4,
                    kSpine = -2,
                    kValley = 3,
                    kSaddle = -4,
                    kHeight = 0.15,
                },
            },
        },
        settlement = new()
        {
            main = new HeightSettlementStage.Config
            {
                hydraulicErosionRate = 0.12,
                mountainCutdownRatio = 0.88,
                mountainMinPatchSize = 180,
                erosionTemperature = 10,
                settlementTemperature = 0.3,
                hydraulicErosion = new DropletErosionSimulator.Config
                {
                    bedrockLevel = 8,
                    sedimentCapacity = 25,
                    erosionRate = 0.1,
                    evaporationRate = 0.02,
                    slopePower = 1.5,
                },
                impactErosion = new ImpactErosionSimulator.Config
                {
                    rate = 15,
                    reach = 320,
                },
                polarTrenchWidth = 220,
            },
            northPole = new()
            {
                hydraulicErosionRate = 0.6,
                erosionTemperature = 10,
                hydraulicErosion = new DropletErosionSimulator.Config
                {
                    bedrockLevel = 8,
                    sedimentCapacity = 25,
                    erosionRate = 0.1,
                    evaporationRate = 0.02,
                    slopePower = 1.5,
                },
                polarTrenchWidth = 220,
            },
            southPole = new()
            {
                polarTrenchWidth = 220,
            }},
    };

    /// <summary>
    /// Builds landmass settings on each read, in four sections: restrictions, painter,
    /// postprocessing and partition merging. Only the main restrictions carry the swirl and harbor
    /// shapes. Reach is 100000 in main and northPole but 8500 at the south pole. Polar gap widths
    /// are 120 for main, 350 for southPole and 80 for northPole. Postprocessing sets
    /// smallIslandSizeThreshold only for the poles (180 south, 220 north), and northPole uses a
    /// coastal trim distance of 60 instead of 85. Partition merging is identical in all three
    /// regions, so a change meant for every region has to be repeated three times. Every
    /// featureWarp uses period 700 and intensity 0.35.
    /// </summary>
    private static Riverheim.World.Landmass.LandmassConfig Landmass => new()
    {
        restrictions = new()
        {
            main = new()
            {
                worldEdgeWidth = 100,
                polarGapWidth = 120,
                reach = 100000,
                swirl = new()
                {
                    rays = 8,
                    exponent = 1.4,
                    startRadius = 5800f,
                    noiseScale = 2000f,
                    noiseOffset = 0.54,
                    toleranceMult = 0.017,
                },
                harbor = new()
                {
                    offset = 150,
                    radius = 1700,
                    circularity = 0.045,
                },
                featureWarp = new()
                {
                    period = 700,
                    intensity = 0.35,
                },
            },
            southPole = new()
            {
                worldEdgeWidth = 100,
                polarGapWidth = 350,
                reach = 8500f,
                featureWarp = new()
                {
                    period = 700,
                    intensity = 0.35,
                },
            },
            northPole = new()
            {
                worldEdgeWidth = 100,
                polarGapWidth = 80,
                reach = 100000,
                featureWarp = new()
                {
                    period = 700,
                    intensity = 0.35,
                },
            }},
        painter = new()
        {
            main = new()
            {
                temperature = 1,
                layerWarp = new()
                {
                    frequency = 1,
                    intensity = 0.64,
                },
                layerPainter = new LayerPainter.Config
                {
                    distanceWeighting = 0.5,
                    cohesionWeighting = 0.4,
                    layers = new()
                    {
                        new()
                        {
                            // First of the six main painter layers. Budgets run 0.05, 0.065, 0.08,
                            // 0.11, 0.12 and 0.2, which sum to 0.625. Greediness rises from 0.2 to
                            // 0.9 across the list and variance falls from 0.3 to 0.1, so later
                            // layers get larger budgets and higher greediness. Each new() bundles
                            // its own budget, greediness and variance, so moving an entry in the
                            // list moves all three values together. The main region weights
                            // distance at 0.5 and cohesion at 0.4.
                            budget = 0.05,
                            greediness = 0.2,
                            variance = 0.3
                        },
                        new()
                        {
                            budget = 0.065,
                            greediness = 0.4,
                            variance = 0.3
                        },
                        new()
                        {
                            budget = 0.08,
                            greediness = 0.5,
                            variance = 0.3
                        },
                        new()
                        {
                            budget = 0.11,
                            greediness = 0.6,
                            variance = 0.25
                        },
                        new()
                        {
                            budget = 0.12,
                            greediness = 0.8,
                            variance = 0.2
                        },
                        new()
                        {
                            budget = 0.2,
                            greediness = 0.9,
                            variance = 0.1
                        },
                    },
                },
            },
            southPole = new()
            {
                temperature = 1,
                layerWarp = new()
                {
                    frequency = 1,
                    intensity = 0.64,
                },
                layerPainter = new LayerPainter.Config
                {
                    distanceWeighting = 0.1,
                    cohesionWeighting = 2.0,
                    layers = new()
                    {
                        new()
                        {
                            // First of four southPole layers. This layer and the next both have
                            // budget 0, greediness 1 and variance 0. The remaining budgets are
                            // 0.04 and 0.32, so the total comes to 0.36. Every southPole layer
                            // uses greediness 1, unlike main and northPole, where greediness
                            // climbs from layer to layer. This region also weights cohesion at 2.0
                            // against distance at 0.1, whereas main uses 0.4 for cohesion and 0.5
                            // for distance.
                            budget = 0,
                            greediness = 1,
                            variance = 0
                        },
                        new()
                        {
                            budget = 0,
                            greediness = 1,
                            variance = 0
                        },
                        new()
                        {
                            budget = 0.04,
                            greediness = 1,
                            variance = 0.1
                        },
                        new()
                        {
                            budget = 0.32,
                            greediness = 1,
                            variance = 0.2
                        },
                    },
                },
            },
            northPole = new()
            {
                temperature = 1,
                layerWarp = new()
                {
                    frequency = 1,
                    intensity = 0.64,
                },
                layerPainter = new LayerPainter.Config
                {
                    distanceWeighting = 1.0f,
                    cohesionWeighting = 4.0f,
                    layers = new()
                    {
                        new()
                        {
                            // First of four northPole layers. Budgets run 0.08, 0.15, 0.2 and
                            // 0.37, summing to 0.8, the largest total of the three regions (main
                            // 0.625, southPole 0.36). Greediness climbs 0.2, 0.4, 0.5, 0.55, and
                            // variance stays at 0.3 until the last layer drops it to 0.2. This
                            // region's distance and cohesion weightings of 1.0 and 4.0 are written
                            // as float literals, while the other regions use double literals; both
                            // values are exactly representable, so the assigned numbers match
                            // either form.
                            budget = 0.08,
                            greediness = 0.2,
                            variance = 0.3
                        },
                        new()
                        {
                            budget = 0.15,
                            greediness = 0.4,
                            variance = 0.3
                        },
                        new()
                        {
                            budget = 0.2,
                            greediness = 0.5,
                            variance = 0.3
                        },
                        new()
                        {
                            budget = 0.37,
                            greediness = 0.55,
                            variance = 0.2
                        },
                    },
                },
            }},
        postprocessing = new()
        {
            main = new()
            {
                coastalTrimNoiseScale = 200,
                coastalTrimDistance = 85,
                coastalTrimVariance = 0.32,
                effectiveSpawnRadius = 280,
            },
            southPole = new()
            {
                coastalTrimNoiseScale = 200,
                coastalTrimDistance = 85,
                coastalTrimVariance = 0.32,
                effectiveSpawnRadius = 280,
                smallIslandSizeThreshold = 180,
            },
            northPole = new()
            {
                coastalTrimNoiseScale = 200,
                coastalTrimDistance = 60,
                coastalTrimVariance = 0.32,
                effectiveSpawnRadius = 280,
                smallIslandSizeThreshold = 220,
            }},
        partitionMerging = new()
        {
            main = new()
            {
                coastAffinity = 0,
                neighborAffinity = 1.0,
                mergeThreshold = 0.25,
                sizeAffinity = new()
                {
                    fromA = 300,
                    fromB = 800,
                    toA = 0.5,
                    toB = 0,
                },
                borderLengthAffinity = new()
                {
                    fromA = 700,
                    fromB = 1400,
                    toA = 0,
                    toB = 1,
                },
            },
            southPole = new()
            {
                coastAffinity = 0,
                neighborAffinity = 1.0,
                mergeThreshold = 0.25,
                sizeAffinity = new()
                {
                    fromA = 300,
                    fromB = 800,
                    toA = 0.5,
                    toB = 0,
                },
                borderLengthAffinity = new()
                {
                    fromA = 700,
                    fromB = 1400,
                    toA = 0,
                    toB = 1,
                },
            },
            northPole = new()
            {
                coastAffinity = 0,
                neighborAffinity = 1.0,
                mergeThreshold = 0.25,
                sizeAffinity = new()
                {
                    fromA = 300,
                    fromB = 800,
                    toA = 0.5,
                    toB = 0,
                },
                borderLengthAffinity = new()
                {
                    fromA = 700,
                    fromB = 1400,
                    toA = 0,
                    toB = 1,
                },
            }},
    };

    /// <summary>
    /// Public entry that builds a new rendering configuration on each call. It covers heightmap
    /// sampling, then renderer settings for rivers, per-biome terrain, world-edge shaping, cliffs,
    /// splats, profile noise and clutter. The heightmap method selects Barycentric; the
    /// distance-weighted, inverse-distance and gaussian blocks sit alongside it as separate
    /// settings. Ashlands and lavaplain carry identical lava blocks written out twice, so editing
    /// one leaves the other unchanged. Mistlands and mistglade both set slopeToFertilityRemap with
    /// min 0.75 above max 0.35. River tesselation bounds steps between 0.5 and 30 with a step ratio
    /// of 0.75. Shaping uses a world edge width of 20 and an offworld depth of -430.
    /// </summary>
    public static RenderingConfig RenderingConfig() => new()
    {
        heightmap = new()
        {
            resolution = 8,
            method = HeightMapBuilder.Config.Method.Barycentric,
            distanceWeighted = new()
            {
                truncation = DistanceWeightedInterpolator.Config.Truncation.SmoothStep,
            },
            inverseDistance = new()
            {
                power = 1.70,
                reach = 1.00,
                epsilon = 0.00,
            },
            gaussian = new()
            {
                sigma = 0.48,
                reach = 4,
            },
            warpIntensity = 0.4,
        },
        renderer = new()
        {
            interpolationMethod = BicubicInterpolator.Method.BSpline,
            biomeWarp = new()
            {
                frequency = 2.5,
                intensity = 0.25,
            },
            rivers = new RiverRenderer.Config
            {
                isEnabled = true,
                spatialIndexSpacing = 30,
                sdfMergingRange = 15,
                width = new()
                {
                    blendingPower = 0.8,
                    minWidth = 2.5,
                },
                tesselation = new()
                {
                    minStep = 0.5,
                    maxStep = 30,
                    stepRatio = 0.75,
                },
                profile = new()
                {
                    minDepth = 0.75,
                    maxBankHeight = 80,
                    lerpingMargin = 30,
                    bankSmoothness = 3,
                    noiseAmplitude = 8,
                    noiseKickInStart = 0.2,
                    noiseKickInEnd = 1.2,
                },
                cliffMultiplier = 1.0,
            },
            biomes = new BiomeRenderer.Config
            {
                isEnabled = true,
                coarse = new()
                {
                    coarse1 = 100,
                    coarse2 = 50,
                    fine1 = 20,
                    fine2 = 10,
                },
                ocean = new()
                {
                    clutter = new()
                    {
                        amplitude = 0,
                        ubiquity = 0.5,
                        gain = 0.3,
                        clamping = 0.8,
                        offset = 0.7,
                    },
                    fertility = 1,
                },
                meadows = new()
                {
                    coarseMagnitude = 10,
                    cliffDensityThreshold = 0.475,
                    cliffDensityMargin = 0.023,
                    cliffMaxHeight = 4,
                    cliffNoiseScale = 40,
                    cliffNoiseMargin = 0.07,
                    cliffHeightStartRange = new()
                    {
                        min = 1.5,
                        max = 8,
                    },
                    clutter = new()
                    {
                        amplitude = 3,
                        ubiquity = 0.5,
                        gain = 0.6,
                        clamping = 0.4,
                        offset = -0.4,
                        bias = 0.24,
                    },
                },
                marsh = new()
                {
                    clutter = new()
                    {
                        amplitude = 3,
                        ubiquity = 0.58,
                        gain = 0.4,
                        clamping = 0,
                        offset = 0,
                        bias = 0.15,
                    },
                    fertility = 1,
                },
                forest = new()
                {
                    coarseAmplitude = 25,
                    clutter = new()
                    {
                        amplitude = 2.8,
                        ubiquity = 0.65,
                        gain = 0.75,
                        clamping = 0.125,
                        offset = -0.125,
                        bias = 0.38,
                    },
                    fertility = 1,
                },
                forestLowlands = new()
                {
                    coarseAmplitude = 42,
                    clutter = new()
                    {
                        amplitude = 2.8,
                        ubiquity = 0.65,
                        gain = 0.75,
                        clamping = 0.125,
                        offset = -0.125,
                        bias = 0.38,
                    },
                    fertility = 1,
                },
                swamp = new()
                {
                    coarseMagnitude = 7.5,
                    coarseScale1 = 25,
                    coarseScale2 = 12.5,
                    pathVerticalCutoff = 0.95,
                    pathBandWidth = 30,
                    pathBandDepth = -14.75,
                    pathNoiseScale = 200,
                    pathNoiseIntensity = 0.6,
                    pathWarp = new()
                    {
                        frequency = 2,
                        intensity = 0.15,
                    },
                    pathBlendingStrength = 0.5,
                    clutter = new()
                    {
                        amplitude = 1.6,
                        ubiquity = 0.7,
                        gain = 0.85,
                        clamping = 0.4,
                        offset = 0.3,
                        bias = 0.22,
                    },
                },
                mountain = new()
                {
                    coarseAmplitude = 20,
                    clutter = new()
                    {
                        amplitude = 3.2,
                        ubiquity = 0.55,
                        gain = 0.9,
                        clamping = 0.0,
                        offset = 0.0,
                        bias = 0.31,
                    },
                    fertility = 1,
                },
                plains = new()
                {
                    coarseAmplitude = 14,
                    clutter = new()
                    {
                        amplitude = 3.5,
                        ubiquity = 0.45,
                        gain = 0.5,
                        clamping = 0.3,
                        offset = -0.35,
                        bias = 0.14,
                    },
                    fertility = 1,
                },
                mistlands = new()
                {
                    coarseMagnitude = 130,
                    coarse = new()
                    {
                        coarse1 = 75,
                        coarse2 = 37,
                        fine1 = 48,
                        fine2 = 30,
                        offset = -0.035,
                    },
                    pow = 1.5,
                    bias = -8,
                    hillClutter = new()
                    {
                        amplitude = 5,
                        ubiquity = 1.0,
                        gain = 0.9,
                        clamping = 0.0,
                        offset = 0.0,
                    },
                    valleyClutter = new()
                    {
                        amplitude = 1.8,
                        ubiquity = 0.5,
                        gain = 0.5,
                        clamping = 0.5,
                        offset = 0.5,
                        bias = 0.45,
                    },
                    slopeToFertilityRemap = new()
                    {
                        min = 0.75,
                        max = 0.35,
                    },
                    terracingMult = 0.25,
                },
                mistglade = new()
                {
                    courseScale = 50,
                    coarseMagnitude = 3,
                    slabScale = 40,
                    slabHeight = 2,
                    slabFractal = new()
                    {
                        type = NoiseField.FractalConfig.FractalType.Min,
                        octaves = 3,
                        lacunarity = 1.15,
                        gain = 0.9,
                        smoothing = 0.1,
                    },
                    slabHeightRemap = new()
                    {
                        min = 0.33,
                        max = 0.38,
                    },
                    slabCrackScale = 25,
                    slabCrackDepth = 1,
                    slopeToFertilityRemap = new()
                    {
                        min = 0.75,
                        max = 0.35,
                    },
                    clutter = new()
                    {
                        amplitude = 1.8,
                        ubiquity = 0.55,
                        gain = 0.5,
                        clamping = 0.5,
                        offset = -0.5,
                        bias = 0.33,
                    },
                    slabClutter = new()
                    {
                        amplitude = 2,
                        ubiquity = 1.0,
                        gain = 0.8,
                        clamping = 0.2,
                        offset = 0.0,
                        bias = 0.5,
                    },
                },
                ashlands = new()
                {
                    noiseScale = 400,
                    warp = new()
                    {
                        frequency = 4,
                        intensity = 0.25,
                    },
                    noiseThreshold = 0.93,
                    noiseBandWidth = 0.035,
                    noisePower = 4,
                    heightRange = new()
                    {
                        min = 9,
                        max = 12,
                    },
                    lava = new()
                    {
                        transitionNoiseScale = 12.5,
                        transitionFractal = new()
                        {
                            octaves = 3,
                            lacunarity = 2,
                            gain = 0.5,
                        },
                        transitionMultiplier = 2f,
                        transitionPower = 4,
                        depressionNoiseScale = 20f,
                        depressionNoisePower = 2f,
                        minDepression = 4,
                        maxDepression = 11,
                        minHeightClamp = 2,
                        lavaStart = 0.5,
                    },
                    clutter = new()
                    {
                        amplitude = 3,
                        ubiquity = 0.5,
                        gain = 0.7,
                        clamping = 0.95,
                        offset = -0.5,
                        bias = 0.34,
                    },
                },
                lavaplain = new()
                {
                    lavaGradScale = 90,
                    lavaGradFractal = new()
                    {
                        octaves = 3,
                        lacunarity = 2,
                        gain = 0.5,
                    },
                    lavaGradRemapMin = 0.75,
                    lavaGradRemapMax = 1.0,
                    lavaGradPower = 3,
                    lavaGradHeightRemap = new()
                    {
                        fromA = 3,
                        fromB = 12,
                        toA = 0.5,
                        toB = 1,
                    },
                    lava = new()
                    {
                        transitionNoiseScale = 12.5,
                        transitionFractal = new()
                        {
                            octaves = 3,
                            lacunarity = 2,
                            gain = 0.5,
                        },
                        transitionMultiplier = 2f,
                        transitionPower = 4,
                        depressionNoiseScale = 20f,
                        depressionNoisePower = 2f,
                        minDepression = 4,
                        maxDepression = 11,
                        minHeightClamp = 2,
                        lavaStart = 0.5,
                    },
                    clutter = new()
                    {
                        amplitude = 3,
                        ubiquity = 0.5,
                        gain = 0.7,
                        clamping = 0.95,
                        offset = -0.5,
                        bias = 0.34,
                    },
                    threshold = 0.8,
                    customLava = new()
                    {
                        bubble = new()
                        {
                            period = 15,
                            octaves = 3,
                            lacunarity = 1.4,
                            radius = 0.6,
                            radiusVariability = 0.4,
                            rotation = 12,
                            smoothing = 0.1,
                        },
                        wigglePeriod = 3,
                        wiggleMagnitude = 1.5,
                        depression = 3.2,
                        transition = new()
                        {
                            min = 3.5,
                            max = -3.5,
                        },
                        weirdness = 20,
                        lavaAmp = 1,
                    },
                },
                deepNorth = new()
                {
                    coarseMagnitude = 13,
                    clutter = new()
                    {
                        amplitude = 2.5,
                        ubiquity = 0.5,
                        gain = 0.6,
                        bias = 0.14,
                    },
                    snowScale = 100,
                    snowBase = 0.422,
                    snowVariability = 0.3,
                    snowFractal = new()
                    {
                        octaves = 3,
                        lacunarity = 2,
                        gain = 0.5,
                    },
                },
            },
            shaping = new()
            {
                terracingStep = 2,
                worldEdgeWidth = 20,
                offworldDepth = -430,
            },
            cliffs = new()
            {
                isEnabled = true,
                ramping = new()
                {
                    slope = 1,
                    reach = 0.8,
                    power = 4,
                },
                gradientMagnitude = 5,
                terracing = new()
                {
                    height = 30,
                    variability = 1.05,
                    varianceFrequency = 1.5,
                    slopeFalloff = 0.6,
                    offsetNoiseScale = 50,
                    offsetNoiseMagnitude = 30,
                },
            },
            splats = new()
            {
                isEnabled = true,
                smaxBlendRange = 4,
                sminBlendRange = 2,
                warp = new()
                {
                    period = 70,
                    intensity = 0.25,
                },
                rangeOvershoot = 10,
                plateaus = new()
                {
                    noiseAmplitude = 8,
                    profile = new()
                    {
                        slope = -8,
                        scale = 200,
                    },
                },
                crags = new()
                {
                    profile = new()
                    {
                        slope = -2.5,
                        scale = 2,
                    },
                    profileVariability = 4,
                    terraceVariability = 0.3,
                },
                ponds = new()
                {
                    blendRange = 20,
                    contourVarianceRange = 20,
                },
            },
            profileNoise = new()
            {
                featureSize = 20,
                fractal = new()
                {
                    type = NoiseField.FractalConfig.FractalType.Max,
                    octaves = 3,
                    lacunarity = 2.3,
                    gain = 0.75,
                    smoothing = 0.1,
                },
                bias = -0.5,
            },
            clutter = new()
            {
                isEnabled = true,
                envelopeScale = 90,
                envelopeFractal = new()
                {
                    gain = 0.6,
                    lacunarity = 2.5,
                    octaves = 3,
                },
                featureSize = 12,
                octaves = 3,
                lacunarity = 1.8,
                envelopeTransitionWindow = 0.2,
                envelopeOctaveOffset = -0.04,
                smoothingRange = 0.15,
                ultrafineScale = 2.4,
                ultrafineAmplitude = 0.1,
            },
        },
    };

    // config fields with a tendency to be more aligned across different regions than not
    private struct RegionlessRiverConfig
    {
        /// <summary>
        /// Copied unchanged by Rivers into main, southPole and northPole, so an edit here applies
        /// to every region. BaseRivers sets spawn radii from 300 to 1500, a noise scale of 1050,
        /// variability 1.9, basin contribution 0.7 and a minimum of 0.05.
        /// </summary>
        public PrecipitationConfig precipitation;
        /// <summary>
        /// BaseRivers sets density to 0, but Rivers replaces it with 0.25 in all three regions
        /// through with-expressions. Changing density here therefore does not reach the assembled
        /// config. The other two values, minCoastality 0.8 and minLandNeighbors 2, pass through to
        /// every region.
        /// </summary>
        public RiverOriginFinder.Config origins;
        /// <summary>
        /// Shared unchanged by all regions. It holds a top-level temperature of 0.35 and a
        /// maxOriginRandomLoss of 8. It also holds a guide with its own temperature of 1 and a set
        /// of loss weights, in which forkImbalanceLoss (-0.2) is the only negative entry.
        /// </summary>
        public RiverFillStage.Config floodfill;
        /// <summary>
        /// Shared unchanged by all regions. BaseRivers gives it scale 140, power 0.4 and offset -6.
        /// </summary>
        public RiverWidthConfig width;
        /// <summary>
        /// The base keeps pruneAll false, minStrahler 2, minWidth 14.5 and maxWidthDiff 2.2. Rivers
        /// turns pruneAll on for southPole and raises minStrahler to 4 for northPole. Main takes
        /// the base values through an empty with-expression.
        /// </summary>
        public RiverPruneStage.Config prune;
        /// <summary>
        /// Shared unchanged by all regions. Blank lines in BaseRivers split its settings into
        /// groups by prefix. The source group sets lengths from 150 to 800. The proximity group
        /// scans over 240, uses ratios from 2.5 to 5.0 and applies a 1.5 multiplier across
        /// different basins. The angle group sets limits from 30 to 100 degrees. A final smoothing
        /// range of 180 follows.
        /// </summary>
        public RiverCuriosityConfig curiosities;
        /// <summary>
        /// BaseRivers stores width 0 here. Rivers, however, builds each region's channel config
        /// directly, with widths of 40 for main, 30 for southPole and 50 for northPole. Channel
        /// width for a region is therefore changed there.
        /// </summary>
        public ChannelStage.Config channels;
        /// <summary>
        /// Shared unchanged by all regions. By name, widthToDepth pairs fromA 70 and fromB 16.5
        /// with toA 10 and toB 2.5. heightToSteepness pairs 3 and 20 with 2.3 and 3.5. Ocean width
        /// is multiplied by 1.5, and the deep-sea extension is 120.
        /// </summary>
        public RiverPolylineIndexBuilder.Config polylineIndex;
        /// <summary>
        /// The base has a period of 3.4 and both amplitudes at 0. Rivers sets main to 1.1 for
        /// rivers and 0.75 for channels, and northPole to 1 and 0.4. SouthPole uses an empty
        /// with-expression and so keeps both amplitudes at 0.
        /// </summary>
        public RiverMeanderer.Config meander;
        /// <summary>
        /// The base uses a Hermite spline initially and a BSpline after resampling at rate 1.4,
        /// with a width variation scale of 250 and width variability of 0.25. Only southPole
        /// changes a value, raising widthVariability to 0.6.
        /// </summary>
        public RiverSplineBuilder.Config splines;
    }

    /// <summary>
    /// Builds a new base struct from literals on every read, so each read yields equal values and
    /// no read sees changes from an earlier one. Sections that Rivers passes straight through reach
    /// all three regions exactly as written here. Origin density, pruning, meander amplitudes and
    /// southPole spline width variability are overridden per region in Rivers. Channel width is set
    /// there directly.
    /// </summary>
    private static RegionlessRiverConfig BaseRivers => new()
    {
        precipitation = new()
        {
            noiseScale = 1050,
            variability = 1.9,
            spawnMinRadius = 300,
            spawnMaxRadius = 1500,
            basinContribution = 0.7,
            minimum = 0.05,
        },
        origins = new()
        {
            density = 0,
            minCoastality = 0.8,
            minLandNeighbors = 2,
        },
        floodfill = new()
        {
            temperature = 0.35,
            maxOriginRandomLoss = 8,
            guide = new()
            {
                temperature = 1,
                loss = new()
                {
                    energyPenaltyPow = 2,
                    aestheticPenaltySteepness = 5,
                    haltConfigurationLoss = 7f,
                    bendConfigurationLoss = 2.5f,
                    bendDeflectionLoss = 0.5f,
                    bendAestheticLoss = 0.35,
                    forkDeflectionLoss = 1f,
                    forkImbalanceLoss = -0.2,
                    forkAestheticLoss = 0.5f,
                    energyMult = 0.05,
                    continuationLoss = 0.1,
                },
            },
        },
        width = new()
        {
            scale = 140,
            power = 0.4,
            offset = -6,
        },
        prune = new()
        {
            pruneAll = false,
            minStrahler = 2,
            minWidth = 14.5,
            maxWidthDiff = 2.2,
        },
        curiosities = new()
        {
            sourceMult = 0.1,
            sourceMinLength = 150,
            sourceMaxLength = 800,

            proximityMult = 1,
            proximityScanRange = 240,
            proximityDifferentBasinsMultiplier = 1.5,
            proximityMinRatio = 2.5,
            proximityMaxRatio = 5.0,

            angleMult = 1,
            angleMinDegrees = 30,
            angleMaxDegrees = 100,
            angleNormWidth = 30,

            smoothingRange = 180,
        },
        channels = new()
        {
            width = 0,
        },
        polylineIndex = new()
        {
            deepSeaExtension = 120,
            oceanWidthMult = 1.5,
            sourceMaxWidth = 10,
            maxWidthChangePerMeter = 0.04,
            widthToDepth = new()
            {
                fromA = 70,
                fromB = 16.5,
                toA = 10f,
                toB = 2.5f,
            },
            heightToSteepness = new()
            {
                fromA = 3,
                fromB = 20,
                toA = 2.3,
                toB = 3.5,
            },
        },
        meander = new()
        {
            period = 3.4,
            riverAmplitude = 0,
            channelAmplitude = 0,
        },
        splines = new()
        {
            resamplingRate = 1.4,
            widthVariationScale = 250,
            widthVariability = 0.25,
            meanderCurvatureMultiplier = 20,
            initialSplineType = RiverSplineBuilder.Config.SplineType.Hermite,
            resampledSplineType = RiverSplineBuilder.Config.SplineType.BSpline,
        },
    };

    /// <summary>
    /// Expands the regionless base into the per-region RiverConfig. Every section gets a main,
    /// southPole and northPole entry. Sections with no regional difference reuse the base field
    /// directly; the rest use with-expressions, which copy the base value and change only the
    /// listed members. An empty with-expression, as for main prune or northPole splines, still
    /// yields a copy equal to the base. The language allows with-expressions only on records,
    /// structs and anonymous types, and the copy never modifies the base field it came from.
    /// </summary>
    private static RiverConfig Rivers
    {
        // Has no backing field, so every read reruns the whole construction, including one read of
        // BaseRivers. Config reads this property once per call.
        get
        {
            // Every r.x access below reads from this single local copy. Without it, each of the 27
            // field accesses would rebuild the whole base struct.
            var r = BaseRivers;

            // A region left out of a section's initializer does not receive the base value. To add
            // a river section, first add the field to RegionlessRiverConfig and BaseRivers, then
            // map it here for main, southPole and northPole.
            return new()
            {
                precipitation = new()
                {
                    main = r.precipitation,
                    southPole = r.precipitation,
                    northPole = r.precipitation,
                },
                origins = new()
                {
                    main = r.origins with
                    {
                        density = 0.25,
                    },
                    southPole = r.origins with
                    {
                        density = 0.25,
                    },
                    northPole = r.origins with
                    {
                        density = 0.25,
                    }},
                floodfill = new()
                {
                    main = r.floodfill,
                    southPole = r.floodfill,
                    northPole = r.floodfill,
                },
                width = new()
                {
                    main = r.width,
                    southPole = r.width,
                    northPole = r.width,
                },
                prune = new()
                {
                    main = r.prune with
                    {
                    },
                    southPole = r.prune with
                    {
                        pruneAll = true,
                    },
                    northPole = r.prune with
                    {
                        minStrahler = 4,
                    }},
                curiosities = new()
                {
                    main = r.curiosities,
                    southPole = r.curiosities,
                    northPole = r.curiosities,
                },
                channels = new()
                {
                    main = new()
                    {
                        width = 40,
                    },
                    southPole = new()
                    {
                        width = 30,
                    },
                    northPole = new()
                    {
                        width = 50,
                    }},
                polylineIndex = new()
                {
                    main = r.polylineIndex,
                    southPole = r.polylineIndex,
                    northPole = r.polylineIndex,
                },
                meander = new()
                {
                    main = r.meander with
                    {
                        riverAmplitude = 1.1,
                        channelAmplitude = 0.75,
                    },
                    southPole = r.meander with
                    {
                    },
                    northPole = r.meander with
                    {
                        riverAmplitude = 1,
                        channelAmplitude = 0.4,
                    }},
                splines = new()
                {
                    main = r.splines with
                    {
                    },
                    southPole = r.splines with
                    {
                        widthVariability = 0.6,
                    },
                    northPole = r.splines with
                    {
                    }},
            };
        }
    }

    /// <summary>
    /// Builds splat settings on each read. Plateaus are defined for main and southPole, and
    /// river-source splats for main only. Main plateaus define mountain peaks, coastal cliffs and
    /// hills; southPole defines only coastal cliffs, with sizes of 30 to 50 instead of 23 to 28.
    /// Each gradientClamping fills the fields that go with its mode: Asymptotic entries set
    /// midpoint and pow, and the Linear entry sets rate. Bulge is given as x and y for peaks and
    /// hills but as min and max for coastal cliffs. Height affinities of type Both set lower and
    /// upper bounds; the LowerBound pond river-length affinity sets only lowerBound.
    /// </summary>
    private static Riverheim.World.Splats.SplatConfig Splats => new()
    {
        plateaus = new()
        {
            main = new()
            {
                spawnNoiseScale = 700,

                mountainPeaks = new()
                {
                    spawnRate = 0.4,
                    minHeightDiff = 4,
                    size = new()
                    {
                        min = 55,
                        max = 70,
                    },
                    gradientClamping = new()
                    {
                        mode = ClampingConfig.Mode.Asymptotic,
                        min = 0.3,
                        max = 0.9,
                        midpoint = 0.35,
                        pow = 2,
                    },
                    bulge = new()
                    {
                        x = 0.01,
                        y = 0,
                    },
                    cragThreshold = 1f,
                    cragHeight = new()
                    {
                        min = 32,
                        max = 45,
                    },
                    cragRadius = 4,
                    cragTerrace = 0,
                    allowedBiomes = new()
                    {
                        mountain = true,
                    },
                },

                coastalCliffs = new()
                {
                    spawnRate = 0.45,
                    neighborHeight = 0.30,
                    minHeight = 19,
                    maxHeight = 48,
                    size = new()
                    {
                        min = 23,
                        max = 28,
                    },
                    gradientClamping = new()
                    {
                        mode = ClampingConfig.Mode.Asymptotic,
                        min = 0,
                        max = 0.65,
                        midpoint = 0.6,
                        pow = 2,
                    },
                    bulge = new()
                    {
                        min = -0.002,
                        max = 0.002,
                    },
                },

                hills = new()
                {
                    spawnRate = 0.6,
                    minHeightDiff = 5,
                    size = new()
                    {
                        min = 25,
                        max = 40,
                    },
                    maxLength = 35,
                    gradientClamping = new()
                    {
                        mode = ClampingConfig.Mode.Linear,
                        min = 0.2,
                        max = 0.35,
                        rate = 1,
                    },
                    bulge = new()
                    {
                        x = 0.0025,
                        y = -0.0025,
                    },
                    allowedBiomes = new()
                    {
                        meadows = true,
                        forest = true,
                        plains = true,
                    },
                },
            },
            southPole = new()
            {
                spawnNoiseScale = 700,
                coastalCliffs = new()
                {
                    spawnRate = 0.5,
                    minHeight = 19,
                    maxHeight = 48,
                    size = new()
                    {
                        min = 30,
                        max = 50,
                    },
                    gradientClamping = new()
                    {
                        mode = ClampingConfig.Mode.Asymptotic,
                        min = 0,
                        max = 0.65,
                        midpoint = 0.6,
                        pow = 2,
                    },
                    bulge = new()
                    {
                        min = -0.002,
                        max = 0.002,
                    },
                },
            },
        },
        riverSourceSplats = new()
        {
            main = new()
            {
                allowedBiomes = new()
                {
                    meadows = true,
                    forest = true,
                    forestLowlands = true,
                    swamp = true,
                    plains = true,
                    mistlands = true,
                    mistglade = true,
                },
                crags = new()
                {
                    frequency = 0.65,
                    height = new()
                    {
                        type = RiverSourceSplatStage.SpawnFeatureAffinityConfig.AffinityType.Both,
                        lowerBound = Range.From(0, 6),
                        upperBound = Range.From(12, 25),
                    },
                    random = new()
                    {
                        height = new()
                        {
                            min = 14,
                            max = 32,
                        },
                        radius = new()
                        {
                            min = 2,
                            max = 3,
                        },
                        terrace = new()
                        {
                            min = 0.14,
                            max = 0.16,
                        },
                    },
                },
                ponds = new()
                {
                    frequency = 0.6,
                    height = new()
                    {
                        type = RiverSourceSplatStage.SpawnFeatureAffinityConfig.AffinityType.Both,
                        lowerBound = Range.From(0.5, 4),
                        upperBound = Range.From(6.5, 10),
                    },
                    riverLength = new()
                    {
                        type = RiverSourceSplatStage.SpawnFeatureAffinityConfig.AffinityType.LowerBound,
                        lowerBound = Range.From(200, 350),
                    },
                    stepback = 20,
                    random = new()
                    {
                        height = new()
                        {
                            min = -0.7,
                            max = -0.5,
                        },
                        radius = new()
                        {
                            min = 9,
                            max = 14,
                        },
                    },
                },
            }
        },
    };

    /// <summary>
    /// Public entry that builds the shared scalar settings on each call. A world size of 10500 with
    /// a tile spacing of 60 gives 175 spacings across, and the starting area radius of 870 equals
    /// 14.5 spacings. The ocean depth of -40 equals the water shaping limit used by main and
    /// northPole in Height. The mountain height of 50 equals the southPole land shaping limit.
    /// Nothing here links these values, so editing one leaves the others unchanged.
    /// </summary>
    public static CommonConfig CommonConfig() => new()
    {
        worldSize = 10500,
        tileSpacing = 60f,
        mountainHeight = 50,
        oceanDepth = -40,
        startingAreaRadius = 870
    };

    /// <summary>
    /// Public entry that assembles the full world configuration on each call. Tiling, polar, travel
    /// and forestation are written inline. Landmass, rivers, height, biomes and splats come from
    /// the private getters, each read once, so every call returns a new object graph. Main travel
    /// sets normalize, with costs of 1 for land, 1.5 for river, 0.85 for ocean and 5 for embarking.
    /// NorthPole sets only landCost; southPole uses unit costs, an embark cost of 3 and a 256-ray
    /// frontier. Forestation river bonuses appear only in main: plains gets +0.25 within proximity
    /// 0 to 100 and height 0 to 12, and meadows gets -0.14 within proximity 0 to 50.
    /// </summary>
    public static Riverheim.World.WorldConfig Config() => new()
    {
        tiling = new()
        {
            lodLevels = 5,
            lodScale = 2f,
        },
        polar = new()
        {
            offset = 4000f,
            radius = 12000f,
            noiseScale = 500f,
            noiseAmplitude = 400f,
        },
        travel = new()
        {
            main = new TravelDistanceStage.Config
            {
                normalize = true,
                landCost = 1,
                riverCost = 1.50,
                oceanCost = 0.85,
                embarkCost = 5,
            },
            northPole = new TravelDistanceStage.Config
            {
                landCost = 1,
            },
            southPole = new TravelDistanceStage.Config
            {
                landCost = 1,
                riverCost = 1,
                oceanCost = 1,
                embarkCost = 3,
                frontier = new()
                {
                    rays = 256,
                    maxSteps = 15,
                    stepRate = 0.9,
                    noiseScale = 250f,
                    noiseMagnitude = 0.025,
                }
            }},
        landmass = Landmass,
        rivers = Rivers,
        height = Height,
        biomes = Biomes,
        splats = Splats,
        forestation = new()
        {
            main = new()
            {
                noiseScale = 250,
                noiseFractal = new()
                {
                    octaves = 4,
                    lacunarity = 1.6,
                    gain = 0.7,
                },
                marshBonus = 0.2,
                plainsRiverBonus = 0.25,
                plainsRiverBonusProximityRange = new()
                {
                    min = 00,
                    max = 100,
                },
                plainsRiverBonusHeightRange = new()
                {
                    min = 0,
                    max = 12,
                },
                meadowsRiverBonus = -0.14,
                meadowsRiverBonusProximityRange = new()
                {
                    min = 00,
                    max = 50,
                },
            },
            northPole = new()
            {
                noiseScale = 250,
                noiseFractal = new()
                {
                    octaves = 4,
                    lacunarity = 1.6,
                    gain = 0.7,
                },
            },
            southPole = new()
            {
                noiseScale = 250,
                noiseFractal = new()
                {
                    octaves = 4,
                    lacunarity = 1.6,
                    gain = 0.7,
                },
            }},
    };
}
