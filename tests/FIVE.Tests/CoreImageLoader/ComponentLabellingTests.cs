using CoreImageLoader;

namespace FIVE.Tests.CoreImageLoader;

public class ComponentLabellingTests
{
    private static (int[] Pixels, int Count) ForegroundIndices(byte[] map)
    {
        var indices = Enumerable.Range(0, map.Length).Where(i => map[i] != 0).ToArray();
        return (indices, indices.Length);
    }

    [Fact]
    public void Diagonal_neighbours_join_and_components_outside_the_area_range_are_dropped()
    {
        const int w = 6, h = 4;
        var map = new byte[w * h];
        map[0 * w + 0] = 1; map[1 * w + 1] = 1; map[2 * w + 0] = 1; // one component by diagonals
        map[0 * w + 4] = 1;                                       // single pixel
        map[3 * w + 3] = 1; map[3 * w + 4] = 1;                   // two in a row
        var (pixels, count) = ForegroundIndices(map);

        var result = CoreLogicMath.LabelFilteredComponents(map, pixels, count, w, h, minArea: 2, maxArea: 2);

        Assert.Equal(1, result.ComponentCount);
        Assert.Equal(2, result.PixelCount);
        Assert.Equal(3.5, result.CentroidX[0]);
        Assert.Equal(3.0, result.CentroidY[0]);
        Assert.Equal(1, result.RightAdjacentPairs[0]);

        result = CoreLogicMath.LabelFilteredComponents(map, pixels, count, w, h, minArea: 3, maxArea: 0);
        Assert.Equal(1, result.ComponentCount);
        Assert.Equal(new[] { 0, 7, 12 }, result.PixelIndices.Take(result.PixelCount).Order());
    }

    [Fact]
    public void A_row_end_does_not_join_the_next_row_start_on_a_sparse_grid()
    {
        // A wide grid with few pixels takes the hashed path, where flat indices run on from one
        // row into the next.
        const int w = 1000, h = 1000;
        var map = new byte[w * h];
        int rowEnd = 10 * w + (w - 1);
        map[rowEnd] = 1;
        map[rowEnd + 1] = 1;            // (0, 11)
        map[rowEnd + w] = 1;            // (999, 11): joins (999, 10)
        map[900 * w + 500] = 1;         // spreads the box past the dense-table limit
        var (pixels, count) = ForegroundIndices(map);

        var result = CoreLogicMath.LabelFilteredComponents(map, pixels, count, w, h, minArea: 1, maxArea: 0);

        // Components come in order of their first pixel: {(999,10), (999,11)}, {(0,11)}, {(500,900)}.
        Assert.Equal(3, result.ComponentCount);
        Assert.Equal(new[] { 0, 2, 3, 4 }, result.ComponentStart);
    }
}
