/*
 * Grows or shrinks a detected cell's nucleus and collar by offsets given in pixels, µm or percent
 * of an equivalent radius, and reads and checks those offsets from settings. ReadSettings parses
 * string values into the settings and ends with Validate. Build validates again with calibration
 * required, then paints the detected points into a byte buffer cropped to their padded bounding
 * box. It applies the nuclear offset and then the collar offset with separable rectangular erosion
 * or dilation, and returns nucleus and primary masks plus collar pixel indices. Workspace owns the
 * byte storage behind those buffers and caches the line kernels between calls.
 */
using System.Globalization;
using FIVE.Geometry;
using OpenCvSharp;
using Point = FIVE.Geometry.Point;
using Scalar = OpenCvSharp.Scalar;

namespace DORNEVIA.Seg;

public static class SegmentationMaskAdjustments
{
    public const string NucleusOffsetKey = "Seg_Nucleus_Offset";
    public const string NucleusUnitsKey = "Seg_Nucleus_Units";
    public const string CollarOffsetKey = "Seg_Collar_Offset";
    public const string CollarUnitsKey = "Seg_Collar_Units";

    /// <summary>
    /// A non-null Seg_Collar_Offset takes precedence over the integer Seg_Collar_Pixels.
    /// </summary>
    public static double CollarOffset(CropImageSettings settings)
        => settings.Seg_Collar_Offset ?? settings.Seg_Collar_Pixels;
    /// <summary>
    /// A collar held only in Seg_Collar_Pixels, with no nuclear offset, returns false here.
    /// </summary>
    public static bool RequiresAdjustedCompartments(CropImageSettings settings)
        => settings.Seg_Nucleus_Offset != 0d || settings.Seg_Collar_Offset != null;

    public static void ReadSettings(IReadOnlyDictionary<string, string> values, CropImageSettings settings)
    {
        // Missing keys preserve the original batch single-GUI behavior.
        if (values.TryGetValue(NucleusOffsetKey, out string? nucleusOffset))
            settings.Seg_Nucleus_Offset = ParseOffset(nucleusOffset);
        if (values.TryGetValue(NucleusUnitsKey, out string? nucleusUnits))
            settings.Seg_Nucleus_Units = NormalizeUnits(nucleusUnits);
        if (values.TryGetValue(CollarOffsetKey, out string? collarOffset))
        {
            // When the units key is missing, the units default to px rather than keeping the
            // current setting.
            string units = values.TryGetValue(CollarUnitsKey, out string? value)
                ? NormalizeUnits(value) : "px";
            // Legacy Collar_Pixels remains authoritative when the key is absent. Blank units stores Pixels.
            var parsed = string.IsNullOrWhiteSpace(collarOffset) ? settings.Seg_Collar_Pixels : ParseOffset(collarOffset);
            // Zero, or a whole-pixel amount that fits in an int, goes to the legacy integer field
            // and clears Seg_Collar_Offset. Anything else, such as 2.5 px or any µm or %
            // value, is stored in the nullable offset.
            if (parsed == 0d || (units == "px" && parsed == Math.Truncate(parsed) && parsed >= int.MinValue && parsed <= int.MaxValue))
            {
                // Zero in any unit lands here, so "0" with µm stores 0 pixels with µm units.
                settings.Seg_Collar_Pixels = (int)parsed;
                settings.Seg_Collar_Units = units;
            }
            else
            {
                settings.Seg_Collar_Offset = parsed;
                settings.Seg_Collar_Units = units;
            }
        }
        // Calibration is not required at this stage, so a µm offset is accepted here and only
        // rejected later by Build on an uncalibrated image.
        Validate(settings);
    }

    /// <summary>
    /// Blank text means no adjustment. Invariant culture makes "1.5" parse the same under every
    /// locale, and the finite check rejects the NaN and infinity values that TryParse accepts.
    /// </summary>
    static double ParseOffset(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0d;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double amount) ||
            !double.IsFinite(amount))
            throw new ArgumentException("Mask adjustment must be a finite number.");
        return amount;
    }

    /// <summary>
    /// Several spellings collapse to the three canonical strings, so later comparisons against
    /// "px", "µm" and "%" can be exact; anything else throws.
    /// </summary>
    public static string NormalizeUnits(string? units) => (units?.Trim()) switch
    {
        "Pixels" or "px" or "" or null => "px",
        "um" or "μm" or "µm" or "Microns" => "µm",
        "%" or "Percentage" => "%",
        _ => throw new ArgumentException("Mask adjustment units must be Pixels, µm or %.")
    };

    public static void Validate(CropImageSettings settings, double pixelWidth = 0d,
        double pixelHeight = 0d, bool requireCalibration = false)
    {
        // Units are normalised first, so a bad units string throws here too. The calibration test
        // applies only to a nonzero µm amount, and only when requireCalibration is set.
        void Check(double amount, string? units, string region)
        {
            if (!double.IsFinite(amount))
                throw new ArgumentException($"{region} adjustment must be a finite number.");
            units = NormalizeUnits(units);
            if (requireCalibration && amount != 0d && units == "µm" &&
                !CropImageSettings.HasPixelCalibration(pixelWidth, pixelHeight))
                throw new ArgumentException(
                    $"{region} adjustment in µm requires valid image pixel calibration. Choose Pixels or %.");
        }
        Check(settings.Seg_Nucleus_Offset, settings.Seg_Nucleus_Units, "Nucleus");
        Check(CollarOffset(settings), settings.Seg_Collar_Units, "Collar");
    }

    /// <summary>
    /// Collar holds flat indices y * width + x into the full image, not into the cropped buffer.
    /// </summary>
    internal sealed record Masks(SegObject Nucleus, SegObject Primary, int[] Collar);

    /// <summary>
    /// Returns per-axis radii in buffer pixels and drops the sign, which the caller turns into
    /// erode or dilate. Percent is taken of the radius of a circle with the given area: 10 % of
    /// area 314 gives 0.1 × sqrt(314/π) ≈ 1. A µm amount is divided by pixel size times scale on
    /// each axis, so 2 µm with pixelWidth 0.5 and scaleX 1 gives 4.
    /// </summary>
    internal static (int X, int Y) ResolveRadius(double amount, string? units, int area, int width,
        int height, double scaleX, double scaleY, double pixelWidth, double pixelHeight)
    {
        units = NormalizeUnits(units);
        double x = Math.Abs(amount), y = x;
        if (units == "%")
            x = y = x / 100d * Math.Sqrt(area / Math.PI);
        else if (units == "µm" && amount != 0d)
        {
            if (!CropImageSettings.HasPixelCalibration(pixelWidth, pixelHeight))
                throw new ArgumentException("Mask adjustment in µm requires valid image pixel calibration.");
            x /= pixelWidth * scaleX;
            y /= pixelHeight * scaleY;
        }
        // Use only a finite radius; at most the full ROI extent is scanned.
        return ((int)Math.Round(Math.Min(x, width), MidpointRounding.AwayFromZero),
            (int)Math.Round(Math.Min(y, height), MidpointRounding.AwayFromZero));
    }

    internal static unsafe Masks Build(SegObject detected, int width, int height, CropImageSettings settings,
        double scaleX, double scaleY, double pixelWidth, double pixelHeight, Workspace? workspace = null)
    {
        // Calibration is required here, so a µm offset on an image without pixel size throws
        // before any buffer work.
        Validate(settings, pixelWidth, pixelHeight, true);
        // An empty detection returns the same object as both nucleus and primary, with no collar.
        if (detected.Count == 0)
            return new(detected, detected, []);

        // A percent nuclear offset uses the detected pixel count as its area.
        var nuclearRadius = ResolveRadius(settings.Seg_Nucleus_Offset, settings.Seg_Nucleus_Units,
            detected.Count, width, height, scaleX, scaleY, pixelWidth, pixelHeight);
        var collarOffset = CollarOffset(settings);

        // Only operate on the cells' combined bounding box padded by the kernel so that the workspace
        // buffer is proportional to the object rather than the full field of view.
        int minX = width, minY = height, maxX = 0, maxY = 0;
        foreach (Point point in detected.AsSpan())
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }
        // Only growth needs padding, because erosion never sets pixels outside the original box.
        if (settings.Seg_Nucleus_Offset > 0d)
        {
            minX = Math.Max(0, minX - nuclearRadius.X);
            minY = Math.Max(0, minY - nuclearRadius.Y);
            maxX = Math.Min(width - 1, maxX + nuclearRadius.X);
            maxY = Math.Min(height - 1, maxY + nuclearRadius.Y);
        }
        if (collarOffset > 0d)
        {
            // The adjusted nucleus does not exist yet, so the percent base is estimated: the
            // padded box area when the nucleus grows, otherwise the detected count. This radius
            // only pads the box; the real collar radius is recomputed from nucleusCount below.
            int baseline = settings.Seg_Nucleus_Offset > 0d
                ? checked((maxX - minX + 1) * (maxY - minY + 1)) : detected.Count;
            var radius = ResolveRadius(collarOffset, settings.Seg_Collar_Units, baseline, width, height,
                scaleX, scaleY, pixelWidth, pixelHeight);
            minX = Math.Max(0, minX - radius.X);
            minY = Math.Max(0, minY - radius.Y);
            maxX = Math.Min(width - 1, maxX + radius.X);
            maxY = Math.Min(height - 1, maxY + radius.Y);
        }

        int w = maxX - minX + 1, h = maxY - minY + 1;
        int length = checked(w * h);
        // A workspace is created and disposed locally only when the caller passes none; a caller's
        // workspace stays open for reuse.
        var local = workspace is null ? new Workspace() : null;
        workspace ??= local!;
        try
        {
            // One buffer holds three equal w × h planes: the detected pixels, the nucleus result
            // and the collar result.
            workspace.EnsureCapacity(checked(length * 3));
            using var detectedMat = workspace.View(0, w, h);
            using var eroded = workspace.View(length, w, h);
            using var adjusted = workspace.View(length * 2, w, h);
            var detectedData = new Span<byte>((void*)detectedMat.Data, length);
            detectedData.Clear();
            // Points are shifted into crop coordinates, and every object pixel is set to 255.
            foreach (Point point in detected.AsSpan())
                detectedData[(point.Y - minY) * w + point.X - minX] = 255;
            // A radius that rounds to zero on both axes skips morphology and reuses the detected
            // buffer and count.
            var nuclearCritical = nuclearRadius is (0, 0);
            Mat highResolution = nuclearCritical ? detectedMat : eroded;
            // A negative nuclear offset erodes and a positive one dilates; Offset returns the
            // nonzero count of the result.
            int nucleusCount = nuclearCritical
                ? detected.Count
                : workspace.Offset(detectedMat, eroded, nuclearRadius,
                    settings.Seg_Nucleus_Offset < 0d);
            // The collar radius is resolved against the adjusted nucleus area, so a percent collar
            // scales with the grown or shrunk nucleus.
            var collarRadius = ResolveRadius(collarOffset, settings.Seg_Collar_Units, nucleusCount, width, height,
                scaleX, scaleY, pixelWidth, pixelHeight);
            var collarCritical = collarRadius is (0, 0);
            Mat primaryCritical = collarCritical ? highResolution : adjusted;
            int primaryCount = collarCritical ? nucleusCount
                : workspace.Offset(highResolution, adjusted, collarRadius, collarOffset < 0d);
            var highResolutionData = new ReadOnlySpan<byte>((void*)highResolution.Data, length);
            var primaryData = new ReadOnlySpan<byte>((void*)primaryCritical.Data, length);
            // Passthrough adjustments reuse the detected object.
            SegObject nucleus = nuclearCritical ? detected
                : ToMask(highResolutionData, nucleusCount, minX, minY, w, h);
            // The primary mask is built separately only for an inward collar with a nonzero
            // radius. Otherwise it reuses the nucleus, and any outward collar is reported only
            // through the collar indices.
            SegObject primaryMask = collarOffset >= 0d | collarCritical ? nucleus
                : ToMask(primaryData, primaryCount, minX, minY, w, h);

            // One mask contains the other, because dilation only adds pixels and erosion only
            // removes them, so the collar size is the count difference. A nucleus of 100 and a
            // primary of 140 give 40.
            var collar = new int[Math.Abs(primaryCount - nucleusCount)];
            int collarCount = 0;
            // When the nucleus is untouched, a shrinking collar can only remove detected pixels,
            // so walking the point list replaces a full box scan.
            if (collarOffset < 0d && nuclearCritical)
            {
                foreach (Point point in detected.AsSpan())
                {
                    if (primaryData[(point.Y - minY) * w + point.X - minX] == 0)
                        collar[collarCount++] = point.Y * width + point.X;
                }
            }
            else if (collar.Length != 0)
            {
                // Any pixel that differs between the nucleus and primary buffers belongs to the
                // collar, translated back to full-image coordinates.
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        int index = yy * w + xx;
                        if (highResolutionData[index] != primaryData[index])
                            collar[collarCount++] = (yy + minY) * width + xx + minX;
                    }
                }
            }
            return new(nucleus, primaryMask, collar);
        }
        finally { local?.Dispose(); }
    }

    /// <summary>
    /// Collects nonzero pixels in row-major order, so count must equal the buffer's nonzero count.
    /// A pixel is flagged authored when it lies on the crop edge or has a zero 4-neighbour. The
    /// edge tests come first, so the neighbour reads never leave the buffer.
    /// </summary>
    static SegObject ToMask(ReadOnlySpan<byte> data, int count, int left, int top, int w, int h)
    {
        var points = new Point[count];
        var authored = new bool[count];
        int n = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int index = y * w + x;
                if (data[index] == 0) continue;
                points[n] = new(x + left, y + top);
                authored[n++] = x == 0 || y == 0 || x == w - 1 || y == h - 1 ||
                    data[index - 1] == 0 || data[index + 1] == 0 || data[index - w] == 0 || data[index + w] == 0;
            }
        SegObject mask = new();
        mask.CreateFromPoints(points, authored);
        return mask;
    }

    /// <summary>
    /// Views returned by View alias _storage, so they must be taken after EnsureCapacity, as Build
    /// does. Kernels are cached by radius and direction.
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        readonly Mat _storage = new();
        readonly Dictionary<(int Radius, bool Vertical), Mat> _kernels = [];
        int _capacity;

        internal void EnsureCapacity(int length)
        {
            if (length <= _capacity) return;
            // Keep large images efficient while reaching the buffer's checked allocation limit.
            _capacity = Math.Max(length, _capacity <= int.MaxValue / 2
                ? Math.Max(1024, _capacity * 2) : length);
            _storage.Create(1, _capacity, MatType.CV_8UC1);
        }

        /// <summary>
        /// The header wraps the storage pointer without copying, so writes through it change the
        /// shared buffer.
        /// </summary>
        internal Mat View(int offset, int width, int height) => Mat.FromPixelData(height, width,
            MatType.CV_8UC1, IntPtr.Add(_storage.Data, offset));

        internal int Offset(Mat input, Mat output, (int X, int Y) radius, bool contract)
        {
            Apply(input, output, radius.X, radius.Y, contract);
            int count = Cv2.CountNonZero(output);
            // When the full erosion empties the object, a binary search scales both radii by
            // middle/full to find the largest fraction that still leaves pixels. Radius (6,4)
            // first tries (3,2). Step zero copies the input, so a non-empty input never ends
            // empty.
            if (contract && count == 0)
            {
                int low = 0, high = Math.Max(radius.X, radius.Y), full = high;
                while (low + 1 < high)
                {
                    int middle = low + (high - low) / 2;
                    // The long product keeps radius times middle from overflowing an int.
                    Apply(input, output, (int)((long)radius.X * middle / full),
                        (int)((long)radius.Y * middle / full), true);
                    if (Cv2.CountNonZero(output) > 0) low = middle;
                    else high = middle;
                }
                Apply(input, output, (int)((long)radius.X * low / full), (int)((long)radius.Y * low / full), true);
                count = Cv2.CountNonZero(output);
            }
            return count;
        }

        // One horizontal and one vertical pass is equivalent to a rectangular radius in both axes.
        void Apply(Mat input, Mat output, int x, int y, bool contract)
        {
            if (x == 0 && y == 0) { input.CopyTo(output); return; }
            // The cache is cleared once it holds more than 30 kernels, which bounds how many Mats
            // it keeps alive.
            if (_kernels.Count > 30) ClearKernels();
            Mat current = input;
            // The horizontal pass writes to output, and the vertical pass then reads from output
            // when both run, or from input when only it runs.
            if (x > 0) { Morph(input, output, Kernel(x, false), contract); current = output; }
            if (y > 0) Morph(current, output, Kernel(y, true), contract);
        }
        Mat Kernel(int radius, bool vertical)
        {
            if (_kernels.TryGetValue((radius, vertical), out Mat? kernel)) return kernel;
            int length = checked(2 * radius + 1);
            kernel = Cv2.GetStructuringElement(MorphShapes.Rect,
                vertical ? new(1, length) : new(length, 1));
            _kernels.Add((radius, vertical), kernel);
            return kernel;
        }
        static void Morph(Mat input, Mat output, Mat kernel, bool contract)
        {
            // A constant zero border makes pixels beyond the buffer count as background, so
            // objects touching the image edge erode from that edge.
            if (contract) Cv2.Erode(input, output, kernel, default, 1, BorderTypes.Constant, Scalar.All(0));
            else Cv2.Dilate(input, output, kernel, default, 1, BorderTypes.Constant, Scalar.All(0));
        }
        void ClearKernels()
        {
            foreach (Mat kernel in _kernels.Values) kernel.Dispose();
            _kernels.Clear();
        }
        /// <summary>
        /// Disposes the cached kernels and the storage; views taken earlier must not be used after
        /// this.
        /// </summary>
        public void Dispose() { ClearKernels(); _storage.Dispose(); }
    }
}
