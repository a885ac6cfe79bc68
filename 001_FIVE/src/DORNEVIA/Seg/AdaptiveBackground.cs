/*
 * Removes a slowly varying background from a 16-bit image and estimates the noise left behind. The
 * image is averaged down by 4 in each direction, and the background is found by a running minimum
 * followed by a running maximum, then a Gaussian blur. That background is bilinearly scaled back
 * to full size and subtracted per pixel, clamping at zero. The result feeds a histogram-based
 * median absolute deviation, which is returned as the noise level.
 */
namespace DORNEVIA.Seg;

// Wyznaczenie lokalnego tła obrazu PRZED progowaniem (metoda w stylu RollingBall na obrazie
// pomniejszonym 4x). Po odjęciu tła wszystkie obrazy mogą mieć ten sam stały próg, zamiast
// progu zależnego od jasności danego obrazu.
internal static unsafe class AdaptiveBackground
{
    private const int Factor = 4;                          // mean-reduce scale, independent of radius/size
    private const double SmoothingSigma = 2.0;
    /// <summary>
    /// Covers every possible ushort value, so a pixel value can index the histogram directly.
    /// </summary>
    private const int Levels = 65536;

    // Returns a new buffer (input untouched) and the noise-floor estimate (MAD).
    public static ushort[] Subtract(ushort* pixels, int width, int height, int radius, out int noiseLevels)
    {
        int sw = Math.Max(1, width / Factor), sh = Math.Max(1, height / Factor);
        var small = MeanReduce(pixels, width, height, sw, sh);
        // Converts the radius to the reduced grid, rounding to nearest with a minimum of 1; for
        // example radius 50 gives (50+2)/4 = 13, a 27-wide window.
        int p = Math.Max(1, (radius + (Factor / 2)) / Factor);
        // Minimum then maximum is a morphological opening, which removes bright features narrower
        // than the window and keeps the floor they sit on. The blur then softens the blocky
        // result.
        var background = Smooth(Slide(Slide(small, sw, sh, p, minimum: true), sw, sh, p, minimum: false), sw, sh);
        var x0 = new int[width]; var x1 = new int[width]; var tx = new float[width];
        for (int x = 0; x < width; x++)
        {
            // Maps a pixel centre onto the reduced grid; for example x=5 gives 5.5/4-0.5 = 0.875,
            // so x0=0, x1=1 and the weight is 0.875. Clamping holds the border pixels at the edge
            // sample.
            float sx = Math.Clamp((x + 0.5f) / Factor - 0.5f, 0f, sw - 1);
            x0[x] = (int)sx; x1[x] = Math.Min(x0[x] + 1, sw - 1); tx[x] = sx - x0[x];
        }
        // checked makes an overflowing width*height throw instead of allocating a wrong-sized
        // buffer.
        var result = new ushort[checked(width * height)];
        var src = (nint)pixels;
        fixed (ushort* res = result)
        {
            var dst = (nint)res;
            Parallel.For(0, height, y =>
            {
                float sy = Math.Clamp((y + 0.5f) / Factor - 0.5f, 0f, sh - 1);
                int y0 = (int)sy, y1 = Math.Min(y0 + 1, sh - 1); float ty = sy - y0;
                // Offsets are in bytes (2 per ushort) and are computed in nint, so large images do
                // not overflow int.
                var row = (ushort*)((nint)src + (nint)y * width * 2);
                var output = (ushort*)((nint)dst + (nint)y * width * 2);
                for (int x = 0; x < width; x++)
                {
                    float a = background[y0 * sw + x0[x]] * (1 - tx[x]) + background[y0 * sw + x1[x]] * tx[x];
                    float b = background[y1 * sw + x0[x]] * (1 - tx[x]) + background[y1 * sw + x1[x]] * tx[x];
                    // The interpolated background is rounded to the nearest integer, and negative
                    // differences clamp to 0 because the output is unsigned.
                    var value = row[x] - (int)(a * (1 - ty) + b * ty + 0.5f);
                    output[x] = (ushort)(value < 0 ? 0 : value);
                }
            });
        }
        noiseLevels = NoiseLevels(result);
        return result;
    }

    private static float[] MeanReduce(ushort* pixels, int width, int height, int sw, int sh)
    {
        var small = new float[sw * sh];
        var srcBase = (nint)pixels;
        Parallel.For(0, sh, sy =>
        {
            var src = (ushort*)srcBase;
            // The last block row, and the last block column below, stretch to the image edge so
            // leftover pixels are included. For example, width 10 gives blocks of x 0..3 and 4..9,
            // and the division uses the true block area.
            int y0 = sy * Factor, y1 = sy == sh - 1 ? height : y0 + Factor;
            for (int sx = 0; sx < sw; sx++)
            {
                int x0 = sx * Factor, x1 = sx == sw - 1 ? width : x0 + Factor;
                long total = 0;
                for (int y = y0; y < y1; y++)
                {
                    var row = (ushort*)((nint)src + (nint)y * width * 2);
                    for (int x = x0; x < x1; x++) total += row[x];
                }
                small[sy * sw + sx] = (float)total / ((y1 - y0) * (x1 - x0));
            }
        });
        return small;
    }

    // Running max (or min) across a (2*half+1) window; separable horizontal then vertical,
    // each as a parallel pass, since a square neighbourhood is just both in sequence.
    private static float[] Slide(float[] source, int w, int h, int half, bool minimum)
    {
        var rows = new float[source.Length];
        Parallel.For(0, h, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                // The window is clipped at the borders rather than padded, so edge pixels use only
                // the neighbours that exist.
                int x0 = Math.Max(0, x - half), x1 = Math.Min(w - 1, x + half);
                float best = source[row + x0];
                for (int i = x0 + 1; i <= x1; i++) { float value = source[row + i]; if (minimum ? value < best : value > best) best = value; }
                rows[row + x] = best;
            }
        });
        var result = new float[source.Length];
        Parallel.For(0, w, x =>
        {
            for (int y = 0; y < h; y++)
            {
                int y0 = Math.Max(0, y - half), y1 = Math.Min(h - 1, y + half);
                float best = rows[y0 * w + x];
                for (int i = y0 + 1; i <= y1; i++) { float value = rows[i * w + x]; if (minimum ? value < best : value > best) best = value; }
                result[y * w + x] = best;
            }
        });
        return result;
    }

    private static float[] Smooth(float[] source, int w, int h)
    {
        const int radius = 8;
        var kernel = new float[2 * radius + 1]; var sum = 0f;
        // A 17-tap Gaussian with sigma 2, normalised to sum 1 so the blur keeps the overall level.
        for (int i = 0; i < kernel.Length; i++) { double d = i - radius; kernel[i] = (float)Math.Exp(-0.5 * d * d / (SmoothingSigma * SmoothingSigma)); sum += kernel[i]; }
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
        var rows = new float[source.Length];
        Parallel.For(0, h, y =>
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                float sum = 0;
                for (int k = -radius; k <= radius; k++) sum += source[row + Reflect(x + k, w)] * kernel[k + radius];
                rows[row + x] = sum;
            }
        });
        var result = new float[source.Length];
        Parallel.For(0, w, x =>
        {
            for (int y = 0; y < h; y++)
            {
                float sum = 0;
                for (int k = -radius; k <= radius; k++) sum += rows[Reflect(y + k, h) * w + x] * kernel[k + radius];
                result[y * w + x] = sum;
            }
        });
        return result;
    }

    /// <summary>
    /// Mirrors out-of-range indices with the edge sample repeated (-1→0, -2→1, n→n-1), looping
    /// until the index is in range.
    /// </summary>
    private static int Reflect(int i, int n) { if (n == 1) return 0; while (i < 0 || i >= n) i = i < 0 ? -i - 1 : 2 * n - i - 1; return i; }

    private static int NoiseLevels(ushort[] pixels)
    {
        var histogram = new int[Levels];
        foreach (var v in pixels) histogram[v]++;
        // The median is the smallest value whose cumulative count reaches half of the pixels,
        // rounded up.
        var half = (pixels.Length + 1L) / 2;
        int median = 0; long cumulative = 0;
        for (int v = 0; v < Levels; v++) { cumulative += histogram[v]; if (cumulative >= half) { median = v; break; } }
        // Only values below three times the median are kept, so bright objects do not inflate the
        // spread. A median of 0 keeps only zeros, which makes the result 0.
        int trimHigh = median == 0 ? 0 : 3 * median - 1;
        var deviations = new int[Levels]; long trimmedTotal = 0;
        for (int v = 0; v <= trimHigh && v < Levels; v++)
        {
            if (histogram[v] == 0) continue;
            deviations[Math.Abs(v - median)] += histogram[v];
            trimmedTotal += histogram[v];
        }
        if (trimmedTotal == 0) return 0;
        var halfTrimmed = (trimmedTotal + 1) / 2;
        cumulative = 0;
        for (int d = 0; d < Levels; d++)
        {
            cumulative += deviations[d];
            // 1.4826 scales the MAD to a Gaussian standard deviation; for example d=4 gives 5.93,
            // which rounds to 6.
            if (cumulative >= halfTrimmed) return (int)Math.Round(1.4826 * d);
        }
        return 0;
    }
}
