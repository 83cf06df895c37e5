/*
 * Checks Riverheim's utility code on its own: a tiling built from Poisson disc points in a disc,
 * exponentials near the ends of the double range, direction averaging across the angle wrap, noise
 * arithmetic and Voronoi cells, and a Hermite spline's tangent at its last point.
 */
using System;
using System.Linq;
using Riverheim;
using Riverheim.Util;
using Riverheim.Util.Random.Noise;
using Riverheim.Util.Random.Noise.Primitives;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Splines;
using Riverheim.Util.Tilings;
using Riverheim.Util.Tilings.Containers;
using Xunit;

public class RiverheimUtilTests
{
    [Fact]
    public void MainTilingCoversTheDiscWithOneTilePerPosition()
    {
        // as WorldVerticesCalculator and MainTilingStage build the main tiling
        const double radius = 1000, spacing = 60;
        // The sampler's spacing is 60 / √2 ≈ 42.4, and only points strictly inside the radius-1000
        // disc are kept.
        var points = new PoissonDiscSampler(new RandomSequence(7), radius, spacing / System.Math.Sqrt(2))
            .GetPoints().Where(p => p.SqrLength < radius * radius).Select(p => (InertFloat2)p).ToArray();
        var tiling = new BarycentricDualTilingBuilder(points, spacing).Build();

        // There must be at least half as many tiles as points but fewer tiles than points.
        Assert.InRange(tiling.Count, points.Length / 2, points.Length - 1);
        Assert.All(tiling.Tiles, tile => Assert.True(tile.Area > 0));
        Assert.All(tiling.Tiles, tile => Assert.Equal(tile, tiling.GetTile(tile.Center)));
        // The tiles must cover between 60% and all of the disc's area, π × 1000² ≈ 3.14 million.
        Assert.InRange(tiling.Tiles.Sum(tile => tile.Area), 0.6 * System.Math.PI * radius * radius, System.Math.PI * radius * radius);
        Assert.Null(tiling.GetTile(new Rfloat2(2 * radius, 0)));

        var list = TileList.Of(tiling.GetTile(1), tiling.GetTile(2));
        Assert.Equal(tiling.GetTile(2), list.Find(tile => tile.Id == 2));
        Assert.Null(list.Find(tile => tile.Id == 0));
    }

    [Fact]
    public void MathNoiseAndDirectionsKeepTheirValuesAtTheEdges()
    {
        // e^709.5 is close to the largest finite double, and e^-720 is subnormal with fewer
        // significant bits, hence only six places there.
        Assert.Equal(1, Rmath.Exp(709.5) / Math.Exp(709.5), 9);
        Assert.Equal(1, Rmath.Exp(-720) / Math.Exp(-720), 6);

        // A plain mean of 3 and -3 would be 0; read as radians they meet across ±π, and the
        // average must stay there, above 3 in size.
        Assert.True(Math.Abs(Direction.Average(new Direction(3), new Direction(-3)).Angle) > 3);

        var noise = NoiseField.Create(7, new NoiseField.Config { type = NoiseField.Config.Type.Gradient, frequency = 0.01, amplitude = 1 }) + 2;
        var pos = new Rfloat2(123, 456);
        Assert.Equal(-noise.Sample(pos), (-noise).Sample(pos), 12);
        Assert.Equal(2, (noise * 0 + 2).Sample(pos));

        var feature = VoronoiNoise.ClosestCellPosition(7, 10.3, 4.8);
        // At the closest cell's own feature point the simple Voronoi sample is zero.
        Assert.Equal(0, VoronoiNoise.SampleSimple(7, feature.x, feature.y), 9);
    }

    [Fact]
    public void HermiteRiverSplineKeepsItsDirectionAtTheMouth()
    {
        var points = new[] { new Rfloat2(0, 0), new Rfloat2(10, 0), new Rfloat2(20, 5) };
        var spline = new Spline(new HermiteSplineImpl(points, Tangents.FiniteDifference(points, 0.5, 0.5)));

        // At parameter 1.0, the last point, the tangent must not collapse to nothing.
        Assert.False(spline.EvaluateTangent(1.0).IsNegligible);
    }
}
