/*
 * Checks CoreLogic.ArithmeticBlend on constant single-channel images whose BGR result covers a
 * vector block and a scalar tail. It covers saturation on add, clamping at zero on subtraction in
 * either order, and the average. It also checks that images of different sizes are refused.
 */
using CoreImageLoader;
using OpenCvSharp;

namespace FIVE.Tests.CoreImageLoader;

public class ArithmeticBlendTests
{
    private static byte[] Blend(byte source, byte blend, CoreLogic.ColorCalculationType type)
    {
        // 12 grey pixels are 36 BGR bytes: one 32-byte vector block and a scalar tail.
        using var a = new Mat(1, 12, MatType.CV_8UC1, new OpenCvSharp.Scalar(source));
        using var b = new Mat(1, 12, MatType.CV_8UC1, new OpenCvSharp.Scalar(blend));
        using var result = CoreLogic.ArithmeticBlend(a, b, type);
        result.GetArray(out Vec3b[] pixels);
        // Distinct collapses every BGR byte to one value when all pixels and channels agree,
        // including those in the scalar tail.
        return pixels.SelectMany(p => new[] { p.Item0, p.Item1, p.Item2 }).Distinct().ToArray();
    }

    [Fact]
    public void Adding_saturates_and_subtracting_stops_at_zero_in_both_orders()
    {
        Assert.Equal(new byte[] { 255 }, Blend(200, 100, CoreLogic.ColorCalculationType.Add));
        Assert.Equal(new byte[] { 0 }, Blend(100, 200, CoreLogic.ColorCalculationType.SubtractLeft));
        // SubtractRight gives 200 − 100 = 100, where SubtractLeft gives 100 − 200, clamped to 0.
        Assert.Equal(new byte[] { 100 }, Blend(100, 200, CoreLogic.ColorCalculationType.SubtractRight));
        // (3 + 4) / 2 = 3.5 is expected as 4.
        Assert.Equal(new byte[] { 4 }, Blend(3, 4, CoreLogic.ColorCalculationType.Average));
    }

    [Fact]
    public void Images_of_different_sizes_are_refused()
    {
        using var a = new Mat(2, 2, MatType.CV_8UC3);
        using var b = new Mat(2, 3, MatType.CV_8UC3);
        Assert.Throws<ArgumentException>(() => CoreLogic.ArithmeticBlend(a, b, CoreLogic.ColorCalculationType.Add));
    }
}
