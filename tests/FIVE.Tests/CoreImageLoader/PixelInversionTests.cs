/*
 * Checks in-place inversion on a 16-bit buffer, where 0x1234 becomes 0xFFFF - 0x1234 = 0xEDCB, and
 * on a byte buffer three bytes longer than the parallel threshold, so the bytes past the threshold
 * are covered too.
 */
using CoreImageLoader;

namespace FIVE.Tests.CoreImageLoader;

public class PixelInversionTests
{
    [Fact]
    public void Inverting_a_16bit_image_maps_black_to_white_and_back()
    {
        var pixels = new ushort[] { 0, 0xFFFF, 0x1234 };
        PixelInversion.InvertInPlace(pixels.AsSpan());
        Assert.Equal(new ushort[] { 0xFFFF, 0, 0xEDCB }, pixels);
    }

    [Fact]
    public void A_buffer_over_the_parallel_threshold_is_inverted_whole()
    {
        var pixels = new byte[(int)PixelInversion.ParallelThresholdBytes + 3];
        pixels[^1] = 0xFF;
        PixelInversion.InvertInPlace(pixels.AsSpan());
        Assert.All(pixels[..^1], b => Assert.Equal(0xFF, b));
        Assert.Equal(0, pixels[^1]);
    }
}
