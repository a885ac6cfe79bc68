/*
 * Builds a KDTree over 200 random points and checks, for 200 random queries, that
 * FindNearestWithDistance returns the same Euclidean distance as a brute-force scan, to four
 * decimal places.
 */
using FIVE.Geometry;
using static FIVE.Generics;

namespace FIVE.Tests.PlateReaders;

public class KDTreeTests
{
    private sealed record Spot(float X, float Y) : ICoordinate
    {
        /// <summary>
        /// point is always null here, so the tree can only use X and Y.
        /// </summary>
        public Point? point => null;
    }

    [Fact]
    public void The_nearest_cell_is_the_true_nearest_for_every_query()
    {
        // The fixed seed 7 gives the same points and queries on every run.
        var random = new Random(7);
        var spots = Enumerable.Range(0, 200).Select(_ => new Spot(random.Next(1000), random.Next(1000))).ToList();
        var tree = new KDTree<Spot>(spots);
        for (int i = 0; i < 200; i++)
        {
            var query = new Spot(random.Next(1000), random.Next(1000));
            double best = spots.Min(s => Math.Sqrt(Math.Pow(s.X - query.X, 2) + Math.Pow(s.Y - query.Y, 2)));
            Assert.Equal(best, tree.FindNearestWithDistance(query).Distance, 4);
        }
    }
}
