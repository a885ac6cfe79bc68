/*
 * Builds intensity histograms and renders them as PNG charts. The on-screen image buffer is read
 * as 8-bit values into 256 counts, which serve as both exact and display bins. A source FOV file
 * is decoded to 16-bit gray, counted into 65,536 exact bins and folded into 512 display bins.
 * CreateSnapshot takes its statistics from the exact counts, while RenderChartPng draws only the
 * display bins plus the precomputed text. Nothing is shared between calls, since every method
 * works only on its arguments.
 */
using FIVE.VelveRia;
using CoreImageLoader;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using System.IO;

namespace FIVE.RaftCal.Services;

public static class HistogramPreviewService
{
    /// <summary>
    /// 65,536 raw values over 512 bins gives 128 values per bin, which is the bin width passed to
    /// CreateSnapshot for 16-bit histograms.
    /// </summary>
    private const int SixteenBitDisplayBins = 512;
    private const int ChartWidth = 1000;
    private const int ChartHeight = 620;

    /// <summary>
    /// Each pixel is reduced to one byte by ReadDisplayIntensity. The same array is passed as both
    /// exact and display counts because 256 bins need no aggregation.
    /// </summary>
    public static HistogramSnapshot CreatePictureBoxHistogram(ImageBuffer buffer, string label)
    {
        if (buffer == null || buffer.Width <= 0 || buffer.Height <= 0)
        {
            throw new ArgumentException("The PictureBox image is empty.", nameof(buffer));
        }

        var counts = new long[256];
        for (var y = 0; y < buffer.Height; y++)
        {
            for (var x = 0; x < buffer.Width; x++)
            {
                counts[ReadDisplayIntensity(buffer, x, y)]++;
            }
        }

        var cleanLabel = string.IsNullOrWhiteSpace(label) ? "Locked_View" : label;
        return CreateSnapshot(
            "PictureBox Histogram - " + cleanLabel,
            "Locked zoom view; displayed 8-bit intensity; labels and overlays excluded",
            SanitizeFileName("PictureBox_Histogram_" + cleanLabel) + ".png",
            8,
            255,
            1,
            counts,
            counts);
    }

    /// <summary>
    /// The path is resolved and checked before the task starts, so a missing file throws to the
    /// caller directly rather than through the returned task. Decoding and counting run on the
    /// thread pool, and the token is checked before decoding and again while counting rows.
    /// </summary>
    public static Task<HistogramSnapshot> CreateSourceFovHistogramAsync(
        XDCE_Image image,
        string? label,
        CancellationToken token = default)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        var sourcePath = HistogramExportService.ResolveSourceImagePath(image);
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new FileNotFoundException("The original source FOV could not be found.", image.FileName);
        }

        return Task.Run<HistogramSnapshot>(() =>
        {
            token.ThrowIfCancellationRequested();
            // The decoded Mat is disposed when the lambda returns, after the counts have been
            // copied into managed arrays.
            using var source = global::CoreImageLoader.CoreLogic.DecodeToGray16(new FileInfo(sourcePath));
            if (source.Empty() || source.Width <= 0 || source.Height <= 0)
            {
                throw new InvalidDataException("The original source FOV did not decode into a valid 16-bit image.");
            }

            var exactCounts = ComputeGray16Counts(source, token);
            var displayCounts = AggregateCounts(exactCounts, SixteenBitDisplayBins);
            var cleanLabel = string.IsNullOrWhiteSpace(label)
                ? Path.GetFileNameWithoutExtension(sourcePath)
                : label;

            return CreateSnapshot(
                "FOV Histogram - " + cleanLabel,
                "Original source FOV; raw 16-bit grayscale values",
                SanitizeFileName("FOV_Histogram_" + cleanLabel) + ".png",
                16,
                65535,
                128,
                exactCounts,
                displayCounts);
        }, token);
    }

    /// <summary>
    /// Skips file decoding and counts the given samples directly. After that it follows the same
    /// aggregation and snapshot path as the real FOV histogram, with a fixed file name.
    /// </summary>
    internal static HistogramSnapshot CreateSourceFovHistogramForTest(
        ReadOnlySpan<ushort> values,
        string label = "Test")
    {
        var exactCounts = new long[65536];
        for (var i = 0; i < values.Length; i++)
        {
            exactCounts[values[i]]++;
        }

        var displayCounts = AggregateCounts(exactCounts, SixteenBitDisplayBins);
        return CreateSnapshot(
            "FOV Histogram - " + label,
            "Original source FOV; raw 16-bit grayscale values",
            "FOV_Histogram_Test.png",
            16,
            65535,
            128,
            exactCounts,
            displayCounts);
    }

    /// <summary>
    /// The plot area is 886 by 397 pixels. Bars are scaled against the tallest display bin,
    /// linearly or as log10(count+1) / log10(max+1).
    /// </summary>
    public static byte[] RenderChartPng(HistogramSnapshot snapshot, bool logarithmicCounts)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var image = new Mat(new Size(ChartWidth, ChartHeight), MatType.CV_8UC3, new Scalar(67, 61, 55));

        const int left = 88;
        const int right = 974;
        const int top = 135;
        const int bottom = 532;
        const int width = right - left;
        const int height = bottom - top;
        var textColor = new Scalar(238, 242, 245);
        var mutedColor = new Scalar(196, 204, 213);
        var gridColor = new Scalar(108, 98, 89);
        var barColor = new Scalar(255, 184, 90);

        PutText(image, snapshot.Title, 26, 37, 0.78, textColor, 2);
        PutText(image, snapshot.Subtitle, 27, 67, 0.50, mutedColor, 1);
        PutText(image, snapshot.StatisticsText, 27, 99, 0.48, textColor, 1);
        PutText(image, logarithmicCounts ? "Pixel count (logarithmic)" : "Pixel count (linear)", 88, 124, 0.45, mutedColor, 1);

        // The largest display bin sets the top of the y scale, so the tallest bar always reaches
        // the top gridline.
        long maxCount = 0;
        for (var i = 0; i < snapshot.DisplayBins.Length; i++)
        {
            maxCount = Math.Max(maxCount, snapshot.DisplayBins[i]);
        }

        for (var tick = 0; tick <= 4; tick++)
        {
            var fraction = tick / 4.0;
            var y = bottom - (int)Math.Round(fraction * height);
            Cv2.Line(image, new Point(left, y), new Point(right, y), gridColor, 1, LineTypes.AntiAlias);
            // The log label inverts the bar mapping. With maxCount 999 the middle gridline
            // (fraction 0.5) reads 1000^0.5 - 1 ≈ 31.
            var value = logarithmicCounts
                ? (long)Math.Round(Math.Pow(maxCount + 1d, fraction) - 1d)
                : (long)Math.Round(maxCount * fraction);
            var label = CompactCount(value);
            // Labels are right-aligned against the axis at roughly 8 pixels per character, and
            // never start left of x = 4.
            PutText(image, label, Math.Max(4, left - 12 - (label.Length * 8)), y + 5, 0.40, mutedColor, 1);
        }

        var bins = snapshot.DisplayBins.Length;
        // With every bin zero, both denominators are 0 (log10(1) = 0). In that case no bars are
        // drawn, which avoids dividing by zero.
        var denominator = logarithmicCounts ? Math.Log10(maxCount + 1d) : maxCount;
        if (denominator > 0d)
        {
            for (var i = 0; i < bins; i++)
            {
                var count = snapshot.DisplayBins[i];
                if (count <= 0)
                {
                    continue;
                }

                var fraction = logarithmicCounts ? Math.Log10(count + 1d) / denominator : count / denominator;
                // Floor and ceiling make neighbouring bars meet without gaps. With 512 bins over
                // 886 pixels, bin 0 spans x 88 to 89.
                var barLeft = left + (int)Math.Floor(i * width / (double)bins);
                var barRight = left + (int)Math.Ceiling((i + 1) * width / (double)bins) - 1;
                // A non-empty bin is always at least 1 pixel tall, so tiny counts stay visible
                // next to large ones.
                var barTop = bottom - Math.Max(1, (int)Math.Round(fraction * height));
                Cv2.Rectangle(image, new Point(barLeft, barTop), new Point(Math.Max(barLeft, barRight), bottom - 1), barColor, -1);
            }
        }

        Cv2.Rectangle(image, new Point(left, top), new Point(right, bottom), mutedColor, 1, LineTypes.AntiAlias);
        for (var tick = 0; tick <= 8; tick++)
        {
            var x = left + (int)Math.Round(tick * width / 8.0);
            Cv2.Line(image, new Point(x, bottom), new Point(x, bottom + 6), mutedColor);
            // Nine ticks sit at eighths of the source maximum. For 8-bit, tick 1 gives
            // round(31.875) = 32.
            var value = (int)Math.Round(tick * snapshot.SourceMaximum / 8.0);
            var label = value.ToString("N0");
            // The label is roughly centred under the tick and clamped so it stays inside the
            // 1000-pixel canvas.
            var xLabel = Math.Clamp(x - (label.Length * 5), 2, ChartWidth - (label.Length * 10) - 2);
            PutText(image, label, xLabel, bottom + 27, 0.40, mutedColor, 1);
        }

        var xAxisLabel = snapshot.BitDepth == 8
            ? "Displayed intensity (0-255)"
            : "Raw source intensity (0-65,535)";
        PutText(image, xAxisLabel, 388, 591, 0.50, textColor, 1);
        PutText(image, snapshot.BinningText, 27, 604, 0.43, mutedColor, 1);

        if (!Cv2.ImEncode(".png", image, out var encoded))
        {
            throw new InvalidOperationException("The histogram chart could not be encoded as PNG.");
        }

        return encoded;
    }

    /// <summary>
    /// Rows are addressed through Step, so padded rows are read correctly. The checked cast throws
    /// if the stride exceeds int. Cancellation is polled every 64 rows to keep the inner loop
    /// cheap.
    /// </summary>
    private static unsafe long[] ComputeGray16Counts(Mat source, CancellationToken token)
    {
        if (source.Type() != MatType.CV_16UC1)
        {
            throw new ArgumentException("A single-channel 16-bit image is required.", nameof(source));
        }

        var counts = new long[65536];
        byte* dataPointer = source.DataPointer;
        var step = checked((int)source.Step());
        for (var y = 0; y < source.Height; y++)
        {
            if ((y & 63) == 0)
            {
                token.ThrowIfCancellationRequested();
            }

            var row = (ushort*)(dataPointer + (y * step));
            for (var x = 0; x < source.Width; x++)
            {
                counts[row[x]]++;
            }
        }

        return counts;
    }

    /// <summary>
    /// Each exact value goes to bin value * outputBinCount / length, computed in long. For 65,536
    /// values into 512 bins, value 200 gives 102,400 / 65,536 = 1.
    /// </summary>
    private static long[] AggregateCounts(long[] exactCounts, int outputBinCount)
    {
        var aggregated = new long[outputBinCount];
        for (var value = 0; value < exactCounts.Length; value++)
        {
            var bin = (int)((long)value * outputBinCount / exactCounts.Length);
            if (bin >= outputBinCount)
            {
                bin = outputBinCount - 1;
            }

            aggregated[bin] += exactCounts[value];
        }

        return aggregated;
    }

    /// <summary>
    /// Minimum and maximum are the first and last values with a nonzero count. The mean is the
    /// count-weighted sum divided by the total. An empty histogram yields zeros for every
    /// statistic.
    /// </summary>
    private static HistogramSnapshot CreateSnapshot(
        string title,
        string subtitle,
        string suggestedFileName,
        int bitDepth,
        int sourceMaximum,
        int displayBinWidth,
        long[] exactCounts,
        long[] displayCounts)
    {
        long total = 0;
        double sum = 0;
        var minimum = 0;
        var maximum = 0;
        var hasValue = false;
        for (var i = 0; i < exactCounts.Length; i++)
        {
            var count = exactCounts[i];
            if (count <= 0)
            {
                continue;
            }

            if (!hasValue)
            {
                minimum = i;
                hasValue = true;
            }

            maximum = i;
            total += count;
            sum += (double)i * count;
        }

        var p01 = FindPercentile(exactCounts, total, 0.01);
        var median = FindPercentile(exactCounts, total, 0.50);
        var p99 = FindPercentile(exactCounts, total, 0.99);

        return new HistogramSnapshot(
            title,
            subtitle,
            suggestedFileName,
            bitDepth,
            sourceMaximum,
            displayBinWidth,
            displayCounts,
            total,
            minimum,
            p01,
            median,
            p99,
            maximum,
            total > 0 ? sum / total : 0d);
    }

    /// <summary>
    /// Nearest-rank percentile: returns the first value whose cumulative count reaches ceil(total *
    /// percentile), with a target of at least 1. For total 10 and 0.01 the target is 1, so p01
    /// equals the minimum.
    /// </summary>
    private static int FindPercentile(long[] counts, long total, double percentile)
    {
        if (total <= 0)
        {
            return 0;
        }

        var target = Math.Max(1L, (long)Math.Ceiling(total * percentile));
        long cumulative = 0;
        for (var i = 0; i < counts.Length; i++)
        {
            cumulative += counts[i];
            if (cumulative >= target)
            {
                return i;
            }
        }

        return counts.Length - 1;
    }

    /// <summary>
    /// The byte offset uses the buffer's stride and bytes per pixel. Gray16 keeps the second byte
    /// of each sample, which is the high byte for little-endian storage. Colour formats take the
    /// brightest of the first three channels and ignore alpha. Unknown formats count as 0.
    /// </summary>
    private static byte ReadDisplayIntensity(ImageBuffer buffer, int x, int y)
    {
        var bpp = buffer.BytesPerPixel;
        var index = checked(y * buffer.Stride + x * bpp);
        var pixels = buffer.Pixels;
        return buffer.Format switch
        {
            ImagePixelFormat.Gray8 => pixels[index],
            ImagePixelFormat.Gray16 => pixels[index + 1],
            ImagePixelFormat.Bgr888 => Math.Max(pixels[index], Math.Max(pixels[index + 1], pixels[index + 2])),
            ImagePixelFormat.Rgb888 => Math.Max(pixels[index], Math.Max(pixels[index + 1], pixels[index + 2])),
            ImagePixelFormat.Bgra8888 => Math.Max(pixels[index], Math.Max(pixels[index + 1], pixels[index + 2])),
            ImagePixelFormat.Rgba8888 => Math.Max(pixels[index], Math.Max(pixels[index + 1], pixels[index + 2])),
            _ => (byte)0
        };
    }

    private static void PutText(
        Mat image,
        string value,
        int x,
        int y,
        double scale,
        Scalar color,
        int thickness)
    {
        Cv2.PutText(
            image,
            AsciiOnly(value),
            new Point(x, y),
            HersheyFonts.HersheySimplex,
            scale,
            color,
            thickness,
            LineTypes.AntiAlias);
    }

    /// <summary>
    /// Every character outside printable ASCII (0x20 to 0x7E) becomes a space. This keeps the
    /// length unchanged, so the per-character width estimates used for label placement still hold.
    /// </summary>
    private static string AsciiOnly(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] < 0x20 || chars[i] > 0x7E)
            {
                chars[i] = ' ';
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Values of 1,000 and up are scaled with at most one decimal, so 1,500 becomes "1.5K" and
    /// 1,234,567 becomes "1.2M". Smaller counts print as plain integers.
    /// </summary>
    private static string CompactCount(long count)
    {
        if (count >= 1_000_000_000L)
        {
            return (count / 1_000_000_000d).ToString("0.#") + "B";
        }

        if (count >= 1_000_000L)
        {
            return (count / 1_000_000d).ToString("0.#") + "M";
        }

        if (count >= 1_000L)
        {
            return (count / 1_000d).ToString("0.#") + "K";
        }

        return count.ToString();
    }

    /// <summary>
    /// Every character that Path.GetInvalidFileNameChars reports for the current platform is
    /// replaced with '_'. For example, "FOV/A1" becomes "FOV_A1".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            for (var j = 0; j < invalid.Length; j++)
            {
                if (chars[i] == invalid[j])
                {
                    chars[i] = '_';
                    break;
                }
            }
        }

        return new string(chars);
    }
}
