/*
 * Finds bright spot seeds on an analysis grid and reports whether a set of pixels touches one.
 * Create box-averages the raw image onto the grid that ResolveScales picks. BuildPeaks then scores
 * each cell with the scale-normalized Hessian at one or two Gaussian scales and keeps 3×3 local
 * maxima above a noise threshold. Seeds found on a finer source-resolution grid are folded back
 * onto the analysis grid, and Accepts reads only the resulting byte mask.
 */
using CoreImageLoader;
using OpenCvSharp;
using System;
using System.Globalization;

namespace DORNEVIA.Seg;

/// <summary>Hessian spot seeds on the analysis grid, used to confirm adaptive spot support.</summary>
public sealed class HessianSpotFilter
{
    public const int DefaultStrength = 5;
    /// <summary>
    /// Spot scales in microns; ResolveScales divides them by the grid spacing to get sigmas in
    /// cells.
    /// </summary>
    public const double SmallScaleMicrons = 0.2526;
    public const double LargeScaleMicrons = 0.3368;
    /// <summary>
    /// Smallest sigma in cells that is ever used; any smaller value is clamped up to this.
    /// </summary>
    public const double MinimumStableSigma = 0.75;
    /// <summary>
    /// One byte per analysis-grid cell in row-major order, nonzero where a seed was kept.
    /// </summary>
    readonly byte[] seeds;
    public int Strength { get; }
    public static string StrengthToken(int strength) => "HESSIAN" + strength.ToString(CultureInfo.InvariantCulture);
    public static bool TryParseStrengthToken(string? token, out int strength)
    {
        // Set first, so every false return leaves the default strength in place.
        strength = DefaultStrength;
        var value = token?.Trim() ?? "";
        // After trimming, the token must start with HESSIAN in any case, and the rest must be
        // plain digits giving a positive value; NumberStyles.None rejects signs and spaces. '
        // hessian12 ' yields 12, while 'HESSIAN', 'HESSIAN-3' and 'HESSIAN0' fail.
        if (!value.StartsWith("HESSIAN", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(value.AsSpan(7), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
            parsed <= 0)
            return false;
        strength = parsed;
        return true;
    }

    public int Width { get; }
    public int Height { get; }
    public ScalePlan Plan { get; }

    HessianSpotFilter(byte[] seeds, int width, int height, ScalePlan plan, int strength)
    {
        this.seeds = seeds; Width = width; Height = height; Plan = plan; Strength = strength;
    }

    /// <summary>
    /// Chooses the grid the Hessian runs on and the per-axis sigmas in cells of that grid. Without
    /// calibration it keeps the analysis grid with sigmas 0.75 and 1 cell. With calibration it
    /// switches to source resolution when the small scale falls under MinimumStableSigma cells on
    /// either axis.
    /// </summary>
    public static ScalePlan ResolveScales(
        int sourceWidth, int sourceHeight, int gridWidth, int gridHeight,
        double pixelWidthMicrons = 0, double pixelHeightMicrons = 0)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0 || gridWidth <= 0 || gridHeight <= 0 ||
            gridWidth > sourceWidth || gridHeight > sourceHeight)
            throw new ArgumentOutOfRangeException(nameof(gridWidth), "Hessian requires a valid source and analysis grid.");
        if (!CropImageSettings.HasPixelCalibration(pixelWidthMicrons, pixelHeightMicrons))
            return new ScalePlan(gridWidth, gridHeight, MinimumStableSigma, MinimumStableSigma, 1, 1,
                false, false, false);

        // With 0.1 µm pixels, 2000 source columns and 500 grid columns, the spacing is 0.4 µm and
        // the small sigma is about 0.63 cells. That picks the source grid, where the small sigma
        // becomes 2.526 cells.
        var gridSpacingX = pixelWidthMicrons * sourceWidth / gridWidth;
        var gridSpacingY = pixelHeightMicrons * sourceHeight / gridHeight;
        // The 1e-9 slack keeps a ratio that lands on 0.75 from being counted as too small through
        // rounding.
        var useSource = SmallScaleMicrons / gridSpacingX < MinimumStableSigma - 1e-9 ||
                        SmallScaleMicrons / gridSpacingY < MinimumStableSigma - 1e-9;
        if (useSource)
        {
            gridSpacingX = pixelWidthMicrons;
            gridSpacingY = pixelHeightMicrons;
        }

        // The scale is still too small even at source resolution, so the sigmas below are clamped
        // to 0.75 and the plan records the limit.
        var resolutionLimited = SmallScaleMicrons / gridSpacingX < MinimumStableSigma - 1e-9 ||
                                SmallScaleMicrons / gridSpacingY < MinimumStableSigma - 1e-9;
        return new ScalePlan(useSource ? sourceWidth : gridWidth, useSource ? sourceHeight : gridHeight,
            Math.Max(MinimumStableSigma, SmallScaleMicrons / gridSpacingX),
            Math.Max(MinimumStableSigma, SmallScaleMicrons / gridSpacingY),
            Math.Max(MinimumStableSigma, LargeScaleMicrons / gridSpacingX),
            Math.Max(MinimumStableSigma, LargeScaleMicrons / gridSpacingY), true, useSource,
            resolutionLimited);
    }

    public static HessianSpotFilter? Create(
        ushort[] raw, int sourceWidth, int sourceHeight, int gridWidth, int gridHeight,
        double pixelWidthMicrons = 0, double pixelHeightMicrons = 0, int strength = DefaultStrength)
    {
        if (strength <= 0) throw new ArgumentOutOfRangeException(nameof(strength));
        var plan = ResolveScales(sourceWidth, sourceHeight, gridWidth, gridHeight, pixelWidthMicrons, pixelHeightMicrons);
        if (raw == null || raw.Length < (long)sourceWidth * sourceHeight)
            throw new ArgumentException("Hessian filtering requires the raw spot-channel image.", nameof(raw));

        // Cell edges come from integer division, so the cells tile the source exactly; 10 columns
        // on 4 cells give edges 0, 2, 5, 7 and 10. The plan is never larger than the source, so
        // each cell holds at least one pixel and the divisor is never zero.
        var intensity = new float[checked(plan.Width * plan.Height)];
        var x0 = new int[plan.Width];
        var x1 = new int[plan.Width];
        var y0 = new int[plan.Height];
        var y1 = new int[plan.Height];
        for (var x = 0; x < plan.Width; x++)
        { x0[x] = (int)((long)x * sourceWidth / plan.Width); x1[x] = (int)((long)(x + 1) * sourceWidth / plan.Width); }
        for (var y = 0; y < plan.Height; y++)
        { y0[y] = (int)((long)y * sourceHeight / plan.Height); y1[y] = (int)((long)(y + 1) * sourceHeight / plan.Height); }
        for (var gy = 0; gy < plan.Height; gy++)
        {
            var ys = y0[gy]; var ye = y1[gy];
            for (var gx = 0; gx < plan.Width; gx++)
            {
                var xs = x0[gx]; var xe = x1[gx];
                long sum = 0;
                for (var y = ys; y < ye; y++)
                for (var x = xs; x < xe; x++)
                    sum += raw[y * sourceWidth + x];
                intensity[gy * plan.Width + gx] = (float)sum / ((xe - xs) * (ye - ys));
            }
        }

        var gridPeaks = BuildPeaks(intensity, plan, strength);
        var final = gridPeaks;
        // Each source-resolution peak maps to the grid cell that holds its scaled position.
        // Several peaks landing in one cell leave a single seed.
        if (plan.Width != gridWidth || plan.Height != gridHeight)
        {
            final = new byte[checked(gridWidth * gridHeight)];
            for (var y = 0; y < plan.Height; y++)
            for (var x = 0; x < plan.Width; x++)
                if (gridPeaks[y * plan.Width + x] != 0)
                    final[(int)((long)y * gridHeight / plan.Height) * gridWidth +
                          (int)((long)x * gridWidth / plan.Width)] = 1;
        }
        return new HessianSpotFilter(final, gridWidth, gridHeight, plan, strength);
    }

    /// <summary>True when the adaptive support contains a Hessian seed. It never creates new support.</summary>
    public bool Accepts(ReadOnlySpan<int> pixels)
    {
        // Indices outside the mask, including negatives through the unsigned cast, are skipped.
        foreach (var pixel in pixels)
            if ((uint)pixel < (uint)seeds.Length && seeds[pixel] != 0) return true;
        return false;
    }

    /// <summary>
    /// Returns a 0/1 mask on the plan grid. A cell is marked when its best response over the scales
    /// exceeds strength times the noise estimate and no 3×3 neighbour is larger.
    /// </summary>
    static unsafe byte[] BuildPeaks(float[] grid, ScalePlan plan, int strength)
    {
        var width = plan.Width; var height = plan.Height; var count = grid.Length;
        // Starts at zero, so cells with no positive response at any scale can never reach the
        // threshold.
        var best = new float[count];
        float mad;
        // The grid array is pinned, and the Mat built on it is used only inside this block.
        fixed (float* ptr = grid)
        using (var image = Mat.FromPixelData(height, width, MatType.CV_32FC1, (IntPtr)ptr))
        {
            void AddScale(double sx, double sy)
            {
                var (xKernel, xFirst, xSecond) = Kernels(sx);
                var (yKernel, yFirst, ySecond) = Kernels(sy);
                fixed (float* xk = xKernel) fixed (float* xg = xFirst) fixed (float* xh = xSecond)
                fixed (float* yk = yKernel) fixed (float* yg = yFirst) fixed (float* yh = ySecond)
                using (var xKernelMat = Mat.FromPixelData(1, xKernel.Length, MatType.CV_32FC1, (IntPtr)xk))
                using (var xFirstMat = Mat.FromPixelData(1, xKernel.Length, MatType.CV_32FC1, (IntPtr)xg))
                using (var xSecondMat = Mat.FromPixelData(1, xKernel.Length, MatType.CV_32FC1, (IntPtr)xh))
                using (var yKernelMat = Mat.FromPixelData(1, yKernel.Length, MatType.CV_32FC1, (IntPtr)yk))
                using (var yFirstMat = Mat.FromPixelData(1, yKernel.Length, MatType.CV_32FC1, (IntPtr)yg))
                using (var ySecondMat = Mat.FromPixelData(1, yKernel.Length, MatType.CV_32FC1, (IntPtr)yh))
                using (var hxxMat = new Mat())
                using (var hyyMat = new Mat())
                using (var hxyMat = new Mat())
                {
                    // Gives the second derivative along x smoothed along y, the same for y, and
                    // first derivatives on both axes for the cross term. Reflect mirrors edge
                    // pixels instead of padding them with zeros.
                    Cv2.SepFilter2D(image, hxxMat, MatType.CV_32F, xSecondMat, yKernelMat, null, 0, BorderTypes.Reflect);
                    Cv2.SepFilter2D(image, hyyMat, MatType.CV_32F, xKernelMat, ySecondMat, null, 0, BorderTypes.Reflect);
                    Cv2.SepFilter2D(image, hxyMat, MatType.CV_32F, xFirstMat, yFirstMat, null, 0, BorderTypes.Reflect);
                    // Rows are addressed through their step, which can be wider than width floats.
                    var px = (byte*)hxxMat.DataPointer; var py = (byte*)hyyMat.DataPointer; var pxy = (byte*)hxyMat.DataPointer;
                    var sx2 = hxxMat.Step(); var sy2 = hyyMat.Step(); var sxy = hxyMat.Step();
                    for (var y1 = 0; y1 < height; y1++)
                    {
                        var rx = (float*)(px + y1 * sx2); var ry = (float*)(py + y1 * sy2); var rxy = (float*)(pxy + y1 * sxy);
                        var row = y1 * width;
                        for (var x = 0; x < width; x++)
                        {
                            var index = row + x;
                            // Multiplying by sigma squared (sigma x times sigma y for the cross
                            // term) normalizes for scale, so the two scales can be compared in one
                            // maximum.
                            var hxx = rx[x] * (float)(sx * sx);
                            var hyy = ry[x] * (float)(sy * sy);
                            var hxy = rxy[x] * (float)(sx * sy);
                            var a = (hxx - hyy) / 2;
                            // This is the larger Hessian eigenvalue. Its negation is positive only
                            // when both eigenvalues are negative, which is a bright peak; ridges
                            // give about zero.
                            var negativeEigen = (hxx + hyy) / 2 + (float)Math.Sqrt(a * a + hxy * hxy);
                            best[index] = Math.Max(best[index], -negativeEigen);
                        }
                    }
                }
            }

            AddScale(plan.SmallX, plan.SmallY);
            // Clamping can make both scales equal, and then the second pass is skipped.
            if (plan.LargeX != plan.SmallX || plan.LargeY != plan.SmallY) AddScale(plan.LargeX, plan.LargeY);
            using var inner = new Mat();
            // Noise comes from the residual of the image minus a 9×9 Gaussian blur. Its median
            // absolute deviation times 1.4826 estimates a standard deviation.
            Cv2.GaussianBlur(image, inner, new Size(9, 9), 1.0, 0, BorderTypes.Reflect);
            var residual = new float[count];
            var innerPtr = (byte*)inner.DataPointer;
            var innerStep = inner.Step();
            for (var y = 0; y < height; y++)
            {
                var row = (float*)(innerPtr + y * innerStep);
                for (var x = 0; x < width; x++) residual[y * width + x] = grid[y * width + x] - row[x];
            }
            // Median reorders residual in place, which is harmless because the next loop
            // overwrites every entry.
            var center = Median(residual);
            for (var i = 0; i < count; i++) residual[i] = Math.Abs(residual[i] - center);
            mad = 1.4826f * Median(residual);
        }

        var local = new byte[count];
        // The noise is floored at 1. At strength 5, a noise estimate of 0.4 requires a response
        // above 5, and one of 20 requires above 100.
        var required = strength * Math.Max(mad, 1);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var i = y * width + x;
            if (best[i] <= required) continue;
            // Ties with a neighbour still count, so a plateau can give several adjacent seeds. The
            // break leaves only the inner loop; the outer loop stops through local_peak.
            var local_peak = true;
            for (var yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1) && local_peak; yy++)
            for (var xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++)
                if (best[yy * width + xx] > best[i]) { local_peak = false; break; }
            if (local_peak) local[i] = 1;
        }
        return local;
    }

    static (float[] Kernel, float[] First, float[] Second) Kernels(double sigma)
    {
        if (!double.IsFinite(sigma) || sigma > 1024)
            throw new ArgumentOutOfRangeException(nameof(sigma), "Check the image pixel calibration for Hessian filtering.");
        // The kernel is cut at about four sigma; sigma 0.75 gives radius 3 and seven taps.
        var radius = (int)(4 * sigma + .5);
        var length = radius * 2 + 1;
        var kernel = new float[length];
        var first = new float[length];
        var second = new float[length];
        float sum = 0, deriv = 0;
        for (var i = 0; i < length; i++)
        {
            var x = i - radius;
            kernel[i] = (float)Math.Exp(-x * x / (2 * sigma * sigma));
            sum += kernel[i];
        }
        for (var i = 0; i < length; i++)
        {
            var x = i - radius;
            kernel[i] /= sum;
            first[i] = (float)(-x / (sigma * sigma)) * kernel[i];
            second[i] = (float)((x * x - sigma * sigma) / Math.Pow(sigma, 4)) * kernel[i];
            deriv += second[i];
        }
        // Subtracting the kernel's total times the Gaussian makes it sum to zero, so a flat image
        // gives no second-derivative response despite truncation.
        for (var i = 0; i < length; i++) second[i] -= deriv * kernel[i];
        return (kernel, first, second);
    }

    /// <summary>
    /// For even lengths the two middle values are averaged.
    /// </summary>
    static float Median(float[] values)
    {
        var middle = values.Length / 2;
        var median = Select(values, middle);
        return values.Length % 2 == 0 ? (median + Select(values, middle - 1)) / 2 : median;
    }

    /// <summary>
    /// Quickselect with Hoare partitioning, reordering a in place. Values between the crossed
    /// indices equal the pivot, so when k lands there a[k] is already final.
    /// </summary>
    static float Select(float[] a, int k)
    {
        var left = 0; var right = a.Length - 1;
        while (left < right)
        {
            var pivot = a[(left + right) / 2];
            int i = left, j = right;
            do
            {
                while (a[i] < pivot) i++;
                while (a[j] > pivot) j--;
                if (i <= j) { (a[i], a[j]) = (a[j], a[i]); i++; j--; }
            }
            while (i <= j);
            if (k <= j) right = j;
            else if (k >= i) left = i;
            else break;
        }
        return a[k];
    }

    /// <summary>
    /// Width and Height describe the grid the Hessian runs on, and the four sigmas are in cells of
    /// that grid.
    /// </summary>
    public readonly record struct ScalePlan(
        int Width, int Height, double SmallX, double SmallY, double LargeX, double LargeY,
        bool Calibrated, bool FullResolution, bool ResolutionLimited)
    {
        public string Description => !Calibrated
            ? "pixel fallback σ 0.75/1 on analysis grid (calibration unavailable)"
            : "physical scales 0.2526/0.3368 µm" + (FullResolution ? "; source resolution" : "") +
              (ResolutionLimited ? "; limited by pixel sampling" : "");
    }
}
