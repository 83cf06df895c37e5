/*
 * Produces a smooth signed distance to a field of random circles laid out over several octaves.
 * Each octave places one circle at every vertex of a rotated, skewed triangular lattice, and all
 * circle distances are combined with a smooth minimum. Octave i has lattice spacing period /
 * lacunarity^i and is rotated once more than the octave before it. Each circle's radius and blend
 * width scale the same way. Circles whose centres fail the indicator are skipped, and if none
 * contribute, Sample returns the VERY_FAR starting value.
 */
using System;
using Riverheim.Util.Mathematics;
using Riverheim.Util.Random.Primitives;

namespace Riverheim.Util.Random.Noise.Primitives {

public class BubbleNoise {

  private readonly uint seed;
  private readonly Indicator indicator;
  private readonly Config config;

  private const double VERY_FAR = 1e10;
  private const double SQRT3 = 1.732050807568877;
  private const double F2 = 0.3660254037844385;
  private const double G2 = 0.21132486540518716;

  /// <summary>
  /// For each octave, fwTransform maps a world position into lattice coordinates and bwTransform
  /// maps a lattice point back to world space. Each is the inverse of the other.
  /// </summary>
  private readonly Rfloat2X2[] fwTransform;
  private readonly Rfloat2X2[] bwTransform;

  public BubbleNoise (uint seed, Indicator indicator, Config config) {
    this.indicator = indicator;
    this.seed = seed;
    this.config = config;
    fwTransform = new Rfloat2X2[config.octaves];
    bwTransform = new Rfloat2X2[config.octaves];
    PrepareTransforms();
  }

  private void PrepareTransforms () {
    double sinr = Rmath.Sin(config.rotation * 0.017453292519943295);
    double cosr = Rmath.Cos(config.rotation * 0.017453292519943295);
    Rfloat2X2 rotCcw = new Rfloat2X2(cosr, -sinr, sinr, cosr);
    Rfloat2X2 rotCw = new Rfloat2X2(cosr, sinr, -sinr, cosr);

    for (int i = 0; i < config.octaves; i++) {
      fwTransform[i] = i == 0 ? (rotCcw / config.period) : (rotCcw * fwTransform[i-1] * config.lacunarity);
      bwTransform[i] = i == 0 ? (config.period * rotCw) : (bwTransform[i-1] * rotCw / config.lacunarity);
    }

    // skewFw is the identity plus F2 in every entry, and skewBw is the identity minus G2. With
    // these constants the two matrices are inverses, so fw and bw stay inverse after skewing.
    Rfloat2X2 skewFw = new Rfloat2X2(1.3660254037844384, F2, F2, 1.3660254037844384);
    Rfloat2X2 skewBw = new Rfloat2X2(0.7886751345948129, -G2, -G2, 0.7886751345948129);
    for (int i = 0; i < config.octaves; i++) {
      fwTransform[i] = skewFw * fwTransform[i];
      bwTransform[i] = bwTransform[i] * skewBw;
    }
  }

  public double Sample (Rfloat2 pos) {
    double distance = VERY_FAR;
    double scale = config.period;
    double lacunarityInv = 1.0 / config.lacunarity;

    for (int i = 0; i < config.octaves; i++) {
      AddOctave(pos, i, scale, ref distance);
      scale *= lacunarityInv;
    }

    return distance;
  }

  private void AddOctave (Rfloat2 pos, int octave, double scale, ref double distance) {
    Rfloat2 fwPos = fwTransform[octave] * pos;
    Rint2 a = fwPos.FloorToInt();
    // The skewed unit square splits along its diagonal into two triangles. Comparing the
    // fractional parts picks the remaining corner of the triangle containing the point, so each
    // octave checks only the circles at that triangle's three vertices.
    Rint2 loc = fwPos.x - a.x > fwPos.y - a.y ? new Rint2(a.x+1, a.y) : new Rint2(a.x, a.y+1);
    Rint2 d = new Rint2(a.x+1, a.y+1);

    AddCircle(pos, a, octave, scale, ref distance);
    AddCircle(pos, loc, octave, scale, ref distance);
    AddCircle(pos, d, octave, scale, ref distance);
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  private void AddCircle (Rfloat2 pos, Rint2 cell, int octave, double scale, ref double distance) {
    Rfloat2 circlePos = bwTransform[octave] * (Rfloat2) cell;
    if (!indicator(circlePos))
      return;

    // Adding the octave to the seed gives each octave its own set of hashes for the same cell
    // coordinates.
    uint hash = HashTools.IntHash32(seed + (uint) octave, cell.x, cell.y);
    double r = scale * config.radius * Rmath.Lerp(config.radiusVariability, 1.0, new RandomBox32(hash).Value);
    // The smoothing width shrinks with scale, so finer octaves blend over proportionally shorter
    // distances.
    distance = Smoothing.Min(distance, Rfloat2.Distance(pos, circlePos) - r, scale * config.smoothing);
  }


  /// <summary>
  /// octaves sets both transform array lengths and the number of octave passes in Sample.
  /// </summary>
  [Serializable]
  public struct Config {
    public double period;
    public int octaves;
    public double lacunarity;
    public double radius;
    public double radiusVariability;
    public double smoothing;
    public double rotation;
  }

  public delegate bool Indicator (Rfloat2 pos);
}

}
