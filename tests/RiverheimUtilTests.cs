using System.Linq;
using Riverheim;
using Riverheim.Util.Random.Primitives;
using Riverheim.Util.Splines;
using Riverheim.Util.Tilings;
using Xunit;

public class RiverheimUtilTests
{
    [Fact]
    public void MainTilingCoversTheDiscWithOneTilePerPosition()
    {
        // as WorldVerticesCalculator and MainTilingStage build the main tiling
        const double radius = 1000, spacing = 60;
        var points = new PoissonDiscSampler(new RandomSequence(7), radius, spacing / System.Math.Sqrt(2))
            .GetPoints().Where(p => p.SqrLength < radius * radius).Select(p => (InertFloat2)p).ToArray();
        var tiling = new BarycentricDualTilingBuilder(points, spacing).Build();

        Assert.InRange(tiling.Count, points.Length / 2, points.Length - 1);
        Assert.All(tiling.Tiles, tile => Assert.True(tile.Area > 0));
        Assert.All(tiling.Tiles, tile => Assert.Equal(tile, tiling.GetTile(tile.Center)));
        Assert.InRange(tiling.Tiles.Sum(tile => tile.Area), 0.6 * System.Math.PI * radius * radius, System.Math.PI * radius * radius);
        Assert.Null(tiling.GetTile(new Rfloat2(2 * radius, 0)));
    }

    [Fact]
    public void HermiteRiverSplineKeepsItsDirectionAtTheMouth()
    {
        var points = new[] { new Rfloat2(0, 0), new Rfloat2(10, 0), new Rfloat2(20, 5) };
        var spline = new Spline(new HermiteSplineImpl(points, Tangents.FiniteDifference(points, 0.5, 0.5)));

        Assert.False(spline.EvaluateTangent(1.0).IsNegligible);
    }
}
