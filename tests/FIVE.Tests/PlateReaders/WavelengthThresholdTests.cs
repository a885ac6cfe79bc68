using FIVE.VelveRia;

namespace FIVE.Tests.PlateReaders;

public sealed class WavelengthThresholdTests
{
    // TimeRegionMasks.FindPlate's workers share one wvDisplayParam per wavelength: none of them may read the
    // threshold before Threshold_Raw is parsed (a field segmented at 0 loses all its objects).
    [Fact]
    public void Threads_reading_a_fresh_wavelengths_threshold_at_once_all_get_the_parsed_value()
    {
        for (int round = 0; round < 500; round++)
        {
            var param = new wvDisplayParam { Threshold_Raw = "90" };
            using var start = new Barrier(8);
            var read = new float[8];
            Parallel.For(0, 8, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
            {
                start.SignalAndWait();
                read[i] = param.Threshold;
            });
            Assert.All(read, t => Assert.Equal(90f, t));
        }
    }
}
