using FIVE.VelveRia.TimeRegions;

namespace FIVE.Tests.PlateReaders;

public class TimeRegionGeometryTests
{
    [Fact]
    public void A_rectangle_covers_the_pixels_whose_centres_lie_inside_it_clipped_to_the_image()
    {
        // Box 2..5 x 1..3 in a 6 x 4 image with a padded row stride of 8.
        var box = TimeRegionGeometry.CreateShape(TimeRegionShape.Rectangle, 0, 2, 1, 3, 2);
        var offsets = TimeRegionGeometry.CollectPixelOffsets(TimeRegionShape.Rectangle, box, 6, 4, 8);
        Assert.Equal(new[] { 10, 11, 12, 18, 19, 20 }, offsets);

        // A box running past the right edge keeps only in-image columns.
        var wide = TimeRegionGeometry.CreateShape(TimeRegionShape.Rectangle, 0, 4, 0, 10, 1);
        Assert.Equal(new[] { 4, 5 }, TimeRegionGeometry.CollectPixelOffsets(TimeRegionShape.Rectangle, wide, 6, 4, 6));
    }

    [Fact]
    public void A_circle_and_its_collar_split_the_pixels_between_region_and_band()
    {
        var circle = TimeRegionGeometry.CreateShape(TimeRegionShape.Circle, 0, 10, 10, 20, 20);
        const int size = 40;
        var inner = TimeRegionGeometry.CollectPixelOffsets(TimeRegionShape.Circle, circle, size, size, size);
        // Area of a radius-10 disc, to within the pixel grid.
        Assert.InRange(inner.Length, 300, 330);
        Assert.All(inner, o => Assert.True(Math.Pow(o % size + 0.5 - 20, 2) + Math.Pow(o / size + 0.5 - 20, 2) <= 100.0001));

        var occupied = new bool[size * size];
        foreach (int o in inner) occupied[o] = true;
        // 20 percent grows the radius to 12; the band excludes the region itself.
        var band = TimeRegionCollar.CollectPixelOffsets(TimeRegionShape.Circle, circle, 20, size, size, occupied);
        Assert.InRange(band.Length, 130, 145);
        Assert.DoesNotContain(band, o => occupied[o]);
        // A line has no inside, so it gets no band.
        Assert.Empty(TimeRegionCollar.CollectPixelOffsets(TimeRegionShape.Line, circle, 20, size, size, occupied));
    }

    [Fact]
    public void Vertices_picked_on_a_larger_image_are_scaled_per_axis_onto_the_shown_one()
    {
        var region = new TimeRegion
        {
            Shape = TimeRegionShape.Polygon,
            Vertices = { new(400, 200), new(800, 200), new(800, 600) },
            ImageWidth = 2000,
            ImageHeight = 1000,
        };
        Assert.Equal(new TimeRegionPoint[] { new(100, 100), new(200, 100), new(200, 300) }, region.VerticesFor(500, 500));
        Assert.Same(region.Vertices, region.VerticesFor(2000, 1000));
    }

    [Fact]
    public void Drift_samples_keep_the_last_timepoint_and_small_regions_still_match()
    {
        Assert.Equal(new[] { 1, 5, 9, 10 }, TimeRegionDrift.SampleTimepoints(Enumerable.Range(1, 10).ToList(), 4));
        Assert.Equal(new[] { 1, 2, 3 }, TimeRegionDrift.SampleTimepoints(new[] { 1, 2, 3 }, 0));

        var box = new TimeRegion { Shape = TimeRegionShape.Rectangle, Vertices = TimeRegionGeometry.CreateShape(TimeRegionShape.Rectangle, 0, 0, 0, 20, 10) };
        var options = new TimeRegionDriftOptions();
        // Half the shorter side is 5, and three quarters of it is raised to the 6 pixel floor.
        Assert.Equal(6, TimeRegionDrift.MatchDistance(box, options));
        var circle = new TimeRegion { Shape = TimeRegionShape.Circle, Vertices = TimeRegionGeometry.CreateShape(TimeRegionShape.Circle, 0, 0, 0, 40, 40) };
        Assert.Equal(15, TimeRegionDrift.MatchDistance(circle, options));
        Assert.Equal(new TimeRegionPoint(20, 20), TimeRegionDrift.ReferenceCenter(circle));
        options.MatchDistancePixels = 3;
        Assert.Equal(3, TimeRegionDrift.MatchDistance(circle, options));
    }
}
