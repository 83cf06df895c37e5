/*
 * Turns roughness statistics into flat, saddle, spine and valley scores. Each score is
 * Functions.Sigmoid of a linear combination of variance, steepness, signed laplacian and absolute
 * laplacian, with per-category coefficients.
 */
using System;
using Riverheim.Util;
using Riverheim.Util.Mathematics;

namespace Riverheim.World.Height;

public class RoughnessAnalyzer {
  [Serializable]
  public record LinearConfig {
    public double c;
    public double pVar;
    public double pGrad;
    public double pLapl;
    public double pAbsLapl;
  }

  [Serializable]
  public struct Config {
    public LinearConfig flat;
    public LinearConfig saddle;
    public LinearConfig spine;
    public LinearConfig valley;
  }

  private readonly Config config;

  public RoughnessAnalyzer (Config config) {
    this.config = config;
  }

  public double FlatScore (HeightUtility.Roughness roughness) {
    return LinearFit(roughness, config.flat);
  }

  public double SaddleScore (HeightUtility.Roughness roughness) {
    return LinearFit(roughness, config.saddle);
  }

  public double SpineScore (HeightUtility.Roughness roughness) {
    return LinearFit(roughness, config.spine);
  }

  public double ValleyScore (HeightUtility.Roughness roughness) {
    return LinearFit(roughness, config.valley);
  }

  private static double LinearFit(HeightUtility.Roughness roughness, LinearConfig cfg) {
    // A null category config scores 0 for every tile, whatever the roughness.
    if (cfg is null) return 0;

    // E.g. c = -1 and pGrad = 2 with steepness 1, and the other coefficients 0, give a sigmoid
    // input of 1.
    return Functions.Sigmoid(cfg.c
        + cfg.pVar*roughness.variance
        + cfg.pGrad*roughness.Steepness
        + cfg.pLapl*roughness.laplacian
        + cfg.pAbsLapl*Rmath.Abs(roughness.laplacian)
    , 1);
  }
} // RoughnessAnalyzer
