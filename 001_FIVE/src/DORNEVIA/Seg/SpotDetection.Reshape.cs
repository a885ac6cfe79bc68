/*
 * Finds difference-of-Gaussians peaks in an image once, then splits labelled components that
 * contain two or more of them. Create blurs the image at sigma and 1.6·sigma and subtracts the
 * two. It keeps local maxima above a robust noise threshold and thins them greedily, strongest
 * first, so no accepted peak lies in another's 5x5 neighbourhood. Split reads the stored peak set
 * and strengths. It assigns each pixel of a multi-peak component to its nearest peak, emitting one
 * child per peak, and copies every other component unchanged into a freshly rented buffer.
 */
using CoreImageLoader;
using static CoreImageLoader.CoreLogicMath;
using FIVE.VelveRia;
using OpenCvSharp;

namespace DORNEVIA.Seg;

/// <summary>Restricted peak splitting for locally isolated puncta masks.</summary>
public sealed class SpotPeakSplitter
{
    /// <summary>
    /// Row-major pixel indices of accepted peaks, in the coordinates of the image given to Create.
    /// </summary>
    private readonly HashSet<int> _peaks;
    /// <summary>
    /// DoG response at each accepted peak; it orders the peaks within a component in Split.
    /// </summary>
    private readonly Dictionary<int, float> _strength;

    public int Width { get; }
    public int Height { get; }
    public int PeakCount => _peaks.Count;

    private SpotPeakSplitter(int width, int height, HashSet<int> peaks, Dictionary<int, float> strength)
    { Width = width; Height = height; _peaks = peaks; _strength = strength; }

    public bool IsPeak(int pixel) => _peaks.Contains(pixel);

    public static unsafe SpotPeakSplitter Create(ushort[] pixels, int width, int height, double sigma, double noiseMultiplier)
    {
        int pixelCount = checked(width * height);
        using var counts = new Mat(height, width, MatType.CV_32FC1);
        var data = (float*)counts.DataPointer;
        for (int i = 0; i < pixelCount; i++) data[i] = pixels[i];
        using var narrow = new Mat(); using var broad = new Mat();
        Cv2.GaussianBlur(counts, narrow, new Size(), sigma, sigma, BorderTypes.Reflect);
        Cv2.GaussianBlur(counts, broad, new Size(), 1.6 * sigma, 1.6 * sigma, BorderTypes.Reflect);
        using var response = new Mat();
        // Narrow minus broad blur is a band-pass response that favours blobs near sigma in size
        // and cancels flat background.
        Cv2.Subtract(narrow, broad, response);
        var values = (float*)response.DataPointer;
        var sample = new float[pixelCount];
        for (int i = 0; i < pixelCount; i++) sample[i] = values[i];
        // The threshold is noiseMultiplier robust standard deviations (1.4826 times the median
        // absolute deviation), at least 1; MAD 2 with multiplier 5 gives 14.8.
        double threshold = Math.Max(1d, noiseMultiplier * 1.4826 * RawSpotDetection.MedianAbsoluteDeviation(sample));
        using var dilated = new Mat(); using var element = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
        Cv2.Dilate(response, dilated, element, new Point(-1, -1), 1, BorderTypes.Replicate);
        var dOut = (float*)dilated.DataPointer;
        // Candidates are the local maxima of the difference-of-Gaussians response.
        var candidates = new List<(float Value, int Pixel)>();
        for (int i = 0; i < pixelCount; i++)
        {
            float v = values[i];
            // Equality with the 5x5 dilation marks a neighbourhood maximum; plateaus yield several
            // candidates, which the thinning below reduces.
            if (v > threshold && v >= dOut[i]) candidates.Add((v, i));
        }
        // Sorting strongest first, then by lowest index, makes thinning deterministic and keeps
        // the stronger of two close maxima.
        candidates.Sort((a, b) => { int c = b.Value.CompareTo(a.Value); return c != 0 ? c : a.Pixel.CompareTo(b.Pixel); });
        var peaks = new HashSet<int>();
        var strength = new Dictionary<int, float>();
        foreach (var (value, pixel) in candidates)
        {
            int x = pixel % width, y = pixel / width;
            bool redundant = false;
            // A candidate is dropped when an already accepted peak lies within two pixels in both
            // x and y.
            for (int dy = -2; dy <= 2 && !redundant; dy++)
            {
                int yy = y + dy; if ((uint)yy >= (uint)height) continue;
                for (int dx = -2; dx <= 2; dx++)
                {
                    int xx = x + dx; if ((uint)xx >= (uint)width || !peaks.Contains(yy * width + xx)) continue;
                    redundant = true; break;
                }
            }
            if (redundant) continue;
            peaks.Add(pixel); strength[pixel] = value;
        }
        return new SpotPeakSplitter(width, height, peaks, strength);
    }

    /// <summary>
    /// Splits only components that contain two or more peaks; each pixel goes to its nearest peak
    /// by Euclidean distance.
    /// </summary>
    public ComponentLabelResult Split(ComponentLabelResult labels)
    {
        // When there is nothing to split, the same object comes back and its buffer stays with the
        // caller.
        if (labels == null || labels.ComponentCount == 0 || _peaks.Count == 0) return labels!;
        int count = labels.ComponentCount;
        var childPeaks = new List<int>?[count];
        bool any = false;
        for (int c = 0; c < count; c++)
        {
            for (int j = labels.ComponentStart[c]; j < labels.ComponentStart[c + 1]; j++)
                if (_peaks.Contains(labels.PixelIndices[j]))
                    (childPeaks[c] ??= new List<int>()).Add(labels.PixelIndices[j]);
            // Only lists with two or more peaks are sorted, strongest first and then by lowest
            // index.
            if (childPeaks[c] == null || childPeaks[c]!.Count == 1) continue;
            childPeaks[c]!.Sort((a, b) => { int c2 = _strength[b].CompareTo(_strength[a]); return c2 != 0 ? c2 : a.CompareTo(b); });
            any = true;
        }
        if (!any) return labels;
        // Uses the last start offset when PixelCount is zero, so the rented buffer matches the
        // pixels in use.
        int oldPixels = labels.PixelCount > 0 ? labels.PixelCount : labels.ComponentStart[count];
        var pixels = System.Buffers.ArrayPool<int>.Shared.Rent(Math.Max(1, oldPixels));
        var starts = new List<int>(count + 8); var cx = new List<double>(count + 8); var cy = new List<double>(count + 8);
        var right = new List<int>(count + 8); var down = new List<int>(count + 8); int pos = 0;
        var owner = new Dictionary<int, int>();
        for (int c = 0; c < count; c++)
        {
            int a = labels.ComponentStart[c], b = labels.ComponentStart[c + 1]; var peaks = childPeaks[c];
            if (peaks == null || peaks.Count < 2)
            {   // Components with fewer than two peaks are copied unchanged.
                starts.Add(pos); Array.Copy(labels.PixelIndices, a, pixels, pos, b - a); pos += b - a;
                cx.Add(labels.CentroidX[c]); cy.Add(labels.CentroidY[c]);
                right.Add(labels.RightAdjacentPairs?[c] ?? 0); down.Add(labels.DownAdjacentPairs?[c] ?? 0); continue;
            }
            owner.Clear(); var countsByChild = new int[peaks.Count];
            for (int j = a; j < b; j++)
            {
                int p = labels.PixelIndices[j], x = p % Width, y = p / Width, best = 0; long bestD = long.MaxValue;
                for (int k = 0; k < peaks.Count; k++)
                {
                    long dx = x - peaks[k] % Width, dy = y - peaks[k] / Width, d = dx * dx + dy * dy;
                    // Strict < gives ties to the earlier, stronger peak: pixel (4,0) between peaks
                    // at (2,0) and (6,0) has squared distance 4 to both and goes to the first.
                    if (d < bestD) { bestD = d; best = k; }
                }
                owner[p] = best; countsByChild[best]++;
            }
            // Children are emitted in peak-strength order and empty ones are skipped, so
            // ComponentCount can grow while no centroid divides by zero.
            for (int k = 0; k < peaks.Count; k++)
            {
                if (countsByChild[k] == 0) continue;
                starts.Add(pos); long sx = 0, sy = 0; int rp = 0, dp = 0;
                for (int j = a; j < b; j++)
                {
                    int p = labels.PixelIndices[j];
                    if (owner[p] != k) continue;
                    pixels[pos++] = p; int x = p % Width; sx += x; sy += p / Width;
                    // Pairs count only neighbours owned by the same child; owner holds just this
                    // component's pixels.
                    if (x + 1 < Width && owner.TryGetValue(p + 1, out int r) && r == k) rp++;
                    if (owner.TryGetValue(p + Width, out int d) && d == k) dp++;
                }
                cx.Add((double)sx / countsByChild[k]); cy.Add((double)sy / countsByChild[k]);
                right.Add(rp); down.Add(dp);
            }
        }
        int total = starts.Count; var start = new int[total + 1];
        for (int i = 0; i < total; i++) start[i] = starts[i]; start[total] = pos;
        // The input buffer is returned only on the splitting path; after this the caller must not
        // use the input labels.
        if (labels.PixelIndices != null) System.Buffers.ArrayPool<int>.Shared.Return(labels.PixelIndices);
        return new ComponentLabelResult
        {
            PixelIndices = pixels,
            PixelCount = pos,
            ComponentCount = total,
            ComponentStart = start,
            CentroidX = cx.ToArray(),
            CentroidY = cy.ToArray(),
            RightAdjacentPairs = right.ToArray(),
            DownAdjacentPairs = down.ToArray()
        };
    }
}
