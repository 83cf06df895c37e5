using System;
using Riverheim.Pipeline;
using Riverheim.Util;
using Riverheim.Util.Random;
using Riverheim.Util.Random.Noise;

namespace Riverheim.World {
public enum PolarProximityType {
	North,
	South,
	Any
}

// Signed distance to the polar belt edge: positive inside the belt of the given pole.
public delegate double PolarProximityMap(Rfloat2 pos, PolarProximityType type);

// Two circles of the given radius (wavy along the rim), North's centred at (0, -offset) and
// South's at (0, offset). Noise up to noiseAmplitude is added with weight 0 at the rim, in full
// from noiseAmplitude away from it.
[Serializable]
public struct PolarBeltConfig {
	public double offset;
	public double radius;
	public double noiseScale;
	public double noiseAmplitude;
}

[Producer(OUTPUT)]
public class PolarProximityStage : IGeneratorStage<PolarProximityMap> {
	public const string OUTPUT = "PolarProximity";

	[Random("PolarProximityMap")]
	public RandomDirectory random = null!;


	[Config]
	public PolarBeltConfig config;

	public PolarProximityMap Compute() {
		NoiseField noise = random.Noise2D(OUTPUT, config.noiseScale);

		return new PolarProximityMap((pos, type) => {
			double angle = Rmath.Atan2(pos.x, pos.y < 0 ? pos.y - config.offset : pos.y);
			double radius = config.radius + Rmath.Sin(angle * 20) * 100;

			double north = (pos + new Rfloat2(0, config.offset)).Length - radius;
			double south = (pos - new Rfloat2(0, config.offset)).Length - radius;

			double distance = type switch {
				PolarProximityType.North => north,
				PolarProximityType.South => south,
				PolarProximityType.Any => Rmath.Max(north, south),
				_ => throw new ArgumentOutOfRangeException()
			};

			double edgeLerp = distance / config.noiseAmplitude;
			return distance + Rmath.Clamp01(edgeLerp * edgeLerp) * config.noiseAmplitude * noise.Sample(pos);
		});
	}
}
}
