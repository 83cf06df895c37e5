/*
 * Maps each tile's differential height through a configurable profile curve. Water tiles use the
 * water profile, clamped between oceanDepth and 0. Land tiles use the land profile unclamped. Each
 * profile is a linear, smooth-ramp or saturated curve plus a constant bias.
 */
using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using static Riverheim.Util.ProfileUtility;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;

namespace Riverheim.World.Height;

[Producer(OUTPUT)]
[Fork(Pipelines.REGION)]
public class HeightShapingStage: IGeneratorStage<TileData<InertFloat>> {
  public const string OUTPUT = "Heights/ShapedHeights";

  [Config]
  public CommonConfig commonConfig;

  [LaneConfig]
  public Config config;

  [Serializable]
  public struct Config {
    public ProfileConfig land;
    public ProfileConfig water;
  }

  [Serializable]
  public struct ProfileConfig {
    public ProfileType type;
    public SmoothRamp.Config smoothRamp;
    public Saturated.Config saturated;
    public double bias;

    /// <summary>
    /// The bias is added after the curve; e.g. Linear with bias -2 maps 5 to 3.
    /// </summary>
    public double Evaluate(double input) {
      var output = bias;

      output += type switch {
        ProfileType.Linear => input,
        ProfileType.SmoothRamp => SmoothRamp.Profile(input, smoothRamp),
        ProfileType.Saturated => Saturated.Profile(input, saturated),
        _ => throw new ArgumentOutOfRangeException()
      };

      return output;
    }

    /// <summary>
    /// Removes the bias before inverting the curve, so for Linear, Inverse(Evaluate(x)) returns x.
    /// An unknown type throws, as in Evaluate.
    /// </summary>
    public double Inverse(double input) {
      return type switch {
        ProfileType.Linear => input - bias,
        ProfileType.SmoothRamp => SmoothRamp.Inverse(input - bias, smoothRamp),
        ProfileType.Saturated => Saturated.Inverse(input - bias, saturated),
        _ => throw new ArgumentOutOfRangeException()
      };
    }

    public enum ProfileType  {
      Linear,
      SmoothRamp,
      Saturated
    }
  }

  [Resource(Tiling.RESOURCE)]
  public Tiling tiling;

  [Resource(DifferentialHeightStage.OUTPUT)]
  public TileData<InertFloat> input;

  [Resource(FlagExtensionStage.OUTPUT)]
  public TileData<ExtendedTileFlags> flags;

  public TileData<InertFloat> Compute () {
    // The clamp keeps water heights at or below 0 and no deeper than oceanDepth.
    return tiling.CreateData<InertFloat>(tile => flags[tile].IsWater ?
        Rmath.Clamp(config.water.Evaluate(input[tile]), commonConfig.oceanDepth, 0) :
        config.land.Evaluate(input[tile])
    );
  }
} // HeightShapingStage
