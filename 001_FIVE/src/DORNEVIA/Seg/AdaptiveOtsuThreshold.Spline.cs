namespace DORNEVIA.Seg;

public static partial class AdaptiveOtsuThreshold
{
    /// <summary>Thresholds a 16-bit buffer of at least <c>width × height</c> pixels; the lower bound is the options' own.</summary>
    public static unsafe byte[] Apply(ushort* pixels, int width, int height,
        AdaptiveOtsuOptions options, int binFactor, out AdaptiveOtsuDiagnostics diagnostics,
        Action<string, TimeSpan>? profiler = null)
        => ApplyCore(pixels, width, height, options, options.LowerBound, binFactor, out diagnostics, profiler);

    private sealed partial class Spline1D
    {
        /// <summary>
        /// The interpolating B-spline of the given order through the points <paramref name="x"/>,
        /// with end knots at <paramref name="lower"/> and <paramref name="upper"/> and interior
        /// knots placed as FITPACK does for s = 0 (at data points for odd orders, midway for even
        /// ones). Fit is the collocation matrix (row i, column j = B_j(x_i)); for each output
        /// coordinate r, OutStart[r] is its first coefficient and OutBasis[p * outputs + r] its
        /// order + 1 nonzero basis values.
        /// </summary>
        public static Spline1D Create(double[] x, int order, double lower, double upper, double[] outputs)
        {
            int m = x.Length, k = order, n = m + k + 1;
            var t = new double[n];
            for (var i = 0; i <= k; i++) { t[i] = lower; t[n - 1 - i] = upper; }
            for (var i = 0; i < m - k - 1; i++)
                t[k + 1 + i] = k % 2 == 1 ? x[i + (k + 1) / 2] : (x[i + k / 2] + x[i + k / 2 + 1]) / 2;
            var spline = new Spline1D
            {
                Order = k,
                Coefficients = m,
                Fit = new double[m * m],
                OutBasis = new double[(k + 1) * outputs.Length],
                OutStart = new int[outputs.Length],
            };
            Span<double> h = stackalloc double[k + 1];
            for (var i = 0; i < m; i++)
            {
                var arg = Clamp(x[i], t, k);
                var l = FindInterval(t, k, arg);
                Basis(t, k, arg, l, h);
                for (var j = 0; j <= k; j++) spline.Fit[i * m + l - k + j] = h[j];
            }
            for (var r = 0; r < outputs.Length; r++)
            {
                var arg = Clamp(outputs[r], t, k);
                var l = FindInterval(t, k, arg);
                Basis(t, k, arg, l, h);
                spline.OutStart[r] = l - k;
                for (var j = 0; j <= k; j++) spline.OutBasis[j * outputs.Length + r] = h[j];
            }
            return spline;
        }
    }
}
