/*
 * Weights by distance for DistanceWeightedInterpolator, their lengths given in tile spacings.
 * Each kernel carries its reach, beyond which it gives no weight.
 */
using System;

namespace Riverheim.Util.Interpolation {

public static class RadialKernels {

  public readonly struct Kernel {
    public readonly Func<double, double> weight;
    public readonly double reach;

    public Kernel (Func<double, double> weight, double reach) {
      this.weight = weight;
      this.reach = reach;
    }
  }

  [Serializable]
  public struct InverseDistanceConfig {
    public double power;
    /// In tile spacings.
    public double reach;
    /// Added to the powered distance, so that a sample on a tile center keeps a finite weight.
    public double epsilon;
  }

  [Serializable]
  public struct GaussianConfig {
    /// In tile spacings.
    public double sigma;
    /// In sigmas.
    public double reach;
  }

  /// 1 / ((d / spacing)^power + epsilon).
  public static Kernel InverseDistance (InverseDistanceConfig config, double spacing)
    => new Kernel(d => 1 / (Rmath.Pow(d / spacing, config.power) + config.epsilon), config.reach * spacing);

  /// exp(-d² / 2σ²).
  public static Kernel Gaussian (GaussianConfig config, double spacing) {
    double sigma = config.sigma * spacing;
    return new Kernel(d => Rmath.Exp(-d * d / (2 * sigma * sigma)), config.reach * sigma);
  }
}

}
