using System;
using System.Buffers;
using System.Diagnostics;
using FIVE.Geometry;
using DORNEVIA;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// ACF profile extraction for segmented objects.
    ///
    /// Pipeline (pooled buffers):
    ///   1. BuildMaskROI: scatter packed mask pixels into pre-allocated ROI buffer
    ///   2. ComputeACFSurface: FFT autocorrelation → ACF surface
    ///   3. RadialAverage: LUT gather + SIMD sum/div + serial fold → radial profile
    /// </summary>
    public sealed class ACFProfileExtractor
    {
        // Pre-computed lookup tables (allocated once, reused per object)
        private readonly int[] _shiftedToRawIndex;
        private readonly int[] _radialBinIndex;
        private readonly int[] _binPopulation;
        private readonly int[][] _binGatherIndices;

        /// <summary>
        /// PadSize is fixed at construction, and every surface buffer passed in must hold PadSize
        /// squared floats.
        /// </summary>
        public int PadSize { get; }
        public int RadialBins { get; }

        /// <summary>
        /// Construct with pre-computed LUTs. Call once per crop size.
        /// </summary>
        public ACFProfileExtractor(int cropWidth, int radialBins)
        {
            // At least one bin, so scale and the bin clamp stay valid.
            RadialBins = Math.Max(1, radialBins);
            PadSize = ChoosePadSize(cropWidth);
            int padLen = PadSize * PadSize;

            _shiftedToRawIndex = new int[padLen];
            _radialBinIndex = new int[padLen];
            _binPopulation = new int[RadialBins];
            _binGatherIndices = new int[RadialBins][];
            BuildRadialLookupTables();
        }

        /// <summary>
        /// Compute optimal DCT/DFT pad size for hardware-accelerated FFT.
        /// </summary>
        public static int ChoosePadSize(int cropWidth)
        {
            // Crops narrower than 32 are still padded to at least 32, so the radial tables keep
            // usable ring widths.
            cropWidth = Math.Max(32, cropWidth);
            // OpenCV's GetOptimalDFTSize returns a size that is a product of 2, 3 and 5
            return OpenCvSharp.Cv2.GetOptimalDFTSize(cropWidth);
        }

        /// <summary>
        /// Build the mask ROI and write its autocorrelation surface into the caller-owned buffer.
        /// </summary>
        public bool TryComputeMaskSurface(
            SegObject obj, int imgWidth, int imgHeight, int shift,
            float[] acfMaskSurface)
        {
            int padLen = PadSize * PadSize;
            var stopwatch = CoreImageLoader.AcfDiagnosticSession.Current;
            long t = stopwatch is null ? 0 : CoreImageLoader.AcfDiagnosticSession.Timestamp();

            // The caller owns this surface and passes it on to ComputeMaskProfileFromSurface and
            // ComputeCorrectedIntensityProfile. It must hold at least PadSize squared floats.
            if (acfMaskSurface == null || acfMaskSurface.Length < padLen)
            {
                throw new ArgumentException("acfMaskSurface is null or too small.", nameof(acfMaskSurface));
            }

            // Lease buffers from pool (avoids new float[] on every call)
            var roiMask = ArrayPool<float>.Shared.Rent(padLen);
            try
            {
                // Rented arrays may be longer than padLen and hold stale data from earlier
                // renters. Only the first padLen entries are used, so only those are cleared.
                Array.Clear(roiMask, 0, padLen);
                // Clears the caller's surface as well, so a false return leaves zeros in it rather
                // than the previous object's surface.
                Array.Clear(acfMaskSurface, 0, padLen);

                // Stage 1: Build ROI mask by scattering packed pixels into pre-allocated buffer
                if (!BuildMaskROI(obj, imgWidth, imgHeight, shift, roiMask))
                {
                    stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileROIBuild, t);
                    return false;
                }

                stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileROIBuild, t);

                // Stage 2: ACF of the ROI into the caller-owned ACF mask-surface slot.
                CoreImageLoader.CoreLogicMath.ComputeACFSurface(roiMask, acfMaskSurface, PadSize);

                return true;
            }
            finally
            {
                // Returned without clearing, because every use clears the first padLen entries
                // itself.
                ArrayPool<float>.Shared.Return(roiMask, clearArray: false);
            }
        }

        /// <summary>
        /// Normalize a caller-owned ACF mask surface and reduce it to a radial profile.
        /// </summary>
        public float[] ComputeMaskProfileFromSurface(ReadOnlySpan<float> acfMaskSurface)
        {
            int padLen = PadSize * PadSize;
            var stopwatch = CoreImageLoader.AcfDiagnosticSession.Current;
            if (acfMaskSurface.Length < padLen)
            {
                throw new ArgumentException("acfMaskSurface is too small.", nameof(acfMaskSurface));
            }

            var normalizedMask = ArrayPool<float>.Shared.Rent(padLen);
            try
            {
                long t = stopwatch is null ? 0 : CoreImageLoader.AcfDiagnosticSession.Timestamp();

                // Index 0 holds the zero-lag value, which is the mask's self-overlap. Dividing by
                // it makes the mask profile start near 1. An empty mask gives an all-zero profile.
                float dc = acfMaskSurface[0];
                if (MathF.Abs(dc) < 1e-12f)
                {
                    stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileMaskNormalize, t);
                    return new float[RadialBins];
                }
                float invDc = 1.0f / dc;

                for (int i = 0; i < padLen; i++)
                {
                    normalizedMask[i] = acfMaskSurface[i] * invDc;
                }

                stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileMaskNormalize, t);

                t = stopwatch is null ? 0 : CoreImageLoader.AcfDiagnosticSession.Timestamp();
                float[] maskProfile = CoreImageLoader.CoreLogicMath.RadialAverageFromGatherBins(
                    normalizedMask, _binGatherIndices, RadialBins);

                stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileMaskRadialReduce, t);
                return maskProfile;
            }
            finally
            {
                ArrayPool<float>.Shared.Return(normalizedMask, clearArray: false);
            }
        }

        /// <summary>
        /// Intensity ACF corrected by the mask ACF, normalized by zero-lag and reduced to a radial profile.
        /// Working buffers come from ArrayPool.
        /// </summary>
        public float[] ComputeCorrectedIntensityProfile(
            SegObject obj, nint imgPtr, int imgWidth, int imgHeight, int shift,
            ReadOnlySpan<float> acfMaskSurface)
        {
            int padLen = PadSize * PadSize;
            var stopwatch = CoreImageLoader.AcfDiagnosticSession.Current;
            long t = stopwatch is null ? 0 : CoreImageLoader.AcfDiagnosticSession.Timestamp();

            if (acfMaskSurface.Length < padLen)
            {
                throw new ArgumentException("acfMaskSurface is too small.", nameof(acfMaskSurface));
            }

            // Lease 3 buffers from pool (avoids allocation)
            var roiIntensity = ArrayPool<float>.Shared.Rent(padLen);
            var acfIntensitySurface = ArrayPool<float>.Shared.Rent(padLen);
            var correctedIntensity = ArrayPool<float>.Shared.Rent(padLen);

            try
            {
                // Clear the ROI buffers
                Array.Clear(roiIntensity, 0, padLen);
                Array.Clear(acfIntensitySurface, 0, padLen);
                Array.Clear(correctedIntensity, 0, padLen);

                // Stage 1: Build the intensity crop ROI into the rented buffer.
                if (!BuildIntensityROI(obj, imgPtr, imgWidth, imgHeight, shift, roiIntensity))
                {
                    stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileIntensityROIBuild, t);
                    // When the ROI cannot be built, an all-zero profile of RadialBins length is
                    // returned instead of null, so callers always get the same shape back.
                    return new float[RadialBins];
                }

                stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileIntensityROIBuild, t);

                // Stage 2: ACF of the intensity crop
                CoreImageLoader.CoreLogicMath.ComputeACFSurface(roiIntensity, acfIntensitySurface, PadSize);

                // Stage 3: Divide intensity ACF by mask ACF
                t = stopwatch is null ? 0 : CoreImageLoader.AcfDiagnosticSession.Timestamp();
                for (int i = 0; i < padLen; i++)
                {
                    float maskAcf = acfMaskSurface[i];
                    // Lags whose mask ACF is below 0.5 have less than about one overlapping mask
                    // pixel pair, so they are zeroed rather than divided. This keeps near-zero
                    // divisors from blowing up the corrected surface. It assumes the mask ACF is
                    // an unnormalized overlap count.
                    correctedIntensity[i] = maskAcf >= 0.5f
                        ? acfIntensitySurface[i] / maskAcf
                        : 0.0f;
                }

                // Normalize by zero-lag
                float dc = correctedIntensity[0];
                if (MathF.Abs(dc) < 1e-12f)
                {
                    stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileIntensityNormalize, t);
                    return new float[RadialBins];
                }
                float invDc = 1.0f / dc;
                for (int i = 0; i < padLen; i++) correctedIntensity[i] *= invDc;
                stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileIntensityNormalize, t);

                // Stage 4: Radial average (LUT gather -> SIMD sum/div -> serial fold)
                t = stopwatch is null ? 0 : CoreImageLoader.AcfDiagnosticSession.Timestamp();
                float[] intensityProfile = CoreImageLoader.CoreLogicMath.RadialAverageFromGatherBins(
                    correctedIntensity, _binGatherIndices, RadialBins);

                stopwatch?.Record(CoreImageLoader.AcfDiagnosticStage.ProfileIntensityRadial, t);

                return intensityProfile;
            }
            finally
            {
                // Return rented buffers
                ArrayPool<float>.Shared.Return(roiIntensity, clearArray: false);
                ArrayPool<float>.Shared.Return(acfIntensitySurface, clearArray: false);
                ArrayPool<float>.Shared.Return(correctedIntensity, clearArray: false);
            }
        }

        /// <summary>
        /// Collar polarity from ring-core EDT indices.
        /// </summary>
        public float ComputeCollarPolarity(
            SegObject obj, nint imgPtr, int imgWidth, int imgHeight, int shift,
            int[] collarIndices, int collarCount, int gridW, int gridH) =>
            ComputeCollarPolarity(obj, imgPtr, imgWidth, imgHeight, shift,
                collarIndices, collarCount, gridW, gridH, gridW, gridH);

        /// <summary>
        /// Collar polarity from ring-core EDT indices.
        /// gridW/gridH = EDT/shifted image dimensions.
        /// objectGridW/objectGridH = original object mask dimensions.
        /// </summary>
        public float ComputeCollarPolarity(
            SegObject obj, nint imgPtr, int imgWidth, int imgHeight, int shift,
            int[] collarIndices, int collarCount, int gridW, int gridH,
            int objectGridW, int objectGridH)
        {
            // The scale comes from the object mask grid, which can differ from the EDT grid
            // (gridW, gridH) used to index collarIndices.
            double scaleX = (double)imgWidth / Math.Max(1, objectGridW);
            double scaleY = (double)imgHeight / Math.Max(1, objectGridH);
            var c = obj.Centroid;
            // Maps a grid centroid to full-image pixel centres, using x * s + (s - 1) / 2. Example
            // with s 4: grid x 10 maps to 41.5, the centre of pixels 40 to 43.
            double imgCenterX = Math.FusedMultiplyAdd(c.X, scaleX, 0.5d * (scaleX - 1.0d));
            double imgCenterY = Math.FusedMultiplyAdd(c.Y, scaleY, 0.5d * (scaleY - 1.0d));

            return CoreImageLoader.CoreLogicMath.ComputeIndexedPolarity(
                imgPtr, imgWidth, imgHeight, shift,
                collarIndices, collarCount,
                gridW, gridH,
                imgCenterX, imgCenterY);
        }

        /// <summary>
        /// Mask polarity over the object's packed mask pixels, relative to its centroid
        /// scaled into full image coordinates.
        /// </summary>
        public float ComputeMaskPolarity(SegObject obj, nint imgPtr, int imgWidth, int imgHeight, int shift)
        {
            // The shifted grid is the image downsampled by 2^shift. Max(1, ...) keeps the scale
            // finite for images smaller than 2^shift.
            int grayW = Math.Max(1, imgWidth >> shift);
            int grayH = Math.Max(1, imgHeight >> shift);
            double scaleX = (double)imgWidth / grayW;
            double scaleY = (double)imgHeight / grayH;
            var c = obj.Centroid;
            double imgCenterX = Math.FusedMultiplyAdd(c.X, scaleX, 0.5d * (scaleX - 1.0d));
            double imgCenterY = Math.FusedMultiplyAdd(c.Y, scaleY, 0.5d * (scaleY - 1.0d));

            return CoreImageLoader.CoreLogicMath.ComputePackedMaskPolarity(
                imgPtr, imgWidth, imgHeight, shift, obj.FlatPixels, imgCenterX, imgCenterY);
        }

        // --- Private implementation ---

        private bool BuildMaskROI(SegObject obj, int imgWidth, int imgHeight,
            int shift, float[] roiMask)
        {
            if (!CoreImageLoader.CoreLogicMath.TryBuildMaskRoiFromPackedPixels(
                    obj.FlatPixels, ToRect2f(obj.Rect), imgWidth, imgHeight, shift, PadSize, roiMask))
            {
                var rect = obj.Rect;
                System.Diagnostics.Trace.WriteLine(
                    $"ACF skipped: object bbox {Math.Ceiling(rect.Width) + 1}x{Math.Ceiling(rect.Height) + 1} exceeds pad {PadSize}.");
                return false;
            }

            return true;
        }

        private bool BuildIntensityROI(
            SegObject obj, nint imgPtr, int imgWidth, int imgHeight,
            int shift, float[] roiIntensity)
        {
            if (!CoreImageLoader.CoreLogicMath.TryBuildIntensityRoiFromPackedPixels(
                    obj.FlatPixels, ToRect2f(obj.Rect), imgPtr, imgWidth, imgHeight, shift, PadSize, roiIntensity))
            {
                var rect = obj.Rect;
                System.Diagnostics.Trace.WriteLine(
                    $"ACF skipped: object bbox {Math.Ceiling(rect.Width) + 1}x{Math.Ceiling(rect.Height) + 1} exceeds pad {PadSize}.");
                return false;
            }

            return true;
        }

        private static OpenCvSharp.Rect2f ToRect2f(FIVE.Geometry.RectangleF rect)
        {
            return new OpenCvSharp.Rect2f(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Pre-compute radial bin index for every raw ACF index.
        /// Pixels farther than half the pad size from the center are skipped.
        /// </summary>
        private void BuildRadialLookupTables()
        {
            int size = PadSize;
            // c is the zero-lag position in the centred layout. For an odd PadSize it rounds down,
            // and the modulo mapping below still places it at raw index 0.
            int c = size >> 1;
            float maxR = c;
            float scale = RadialBins / maxR;

            // Bin populations must start at zero because they size the gather arrays below.
            Array.Clear(_binPopulation, 0, _binPopulation.Length);

            int rawIdx = 0;
            for (int y = 0; y < size; y++)
            {
                int dy = y - c;
                for (int x = 0; x < size; x++)
                {
                    int dx = x - c;
                    float r = MathF.Sqrt(dx * dx + dy * dy);

                    // Corner lags beyond the inscribed circle get bin -1 and are left out of every
                    // gather list, so each bin covers a full ring rather than a partial one.
                    if (r > maxR)
                    {
                        _radialBinIndex[rawIdx] = -1;
                    }
                    else
                    {
                        // Clamps r == maxR, which would otherwise index one past the last bin.
                        // Example with maxR 32 and 16 bins: scale is 0.5, so r 31.9 gives bin 15,
                        // and r 32 gives 16, clamped to 15.
                        int bin = Math.Min((int)(r * scale), RadialBins - 1);
                        _radialBinIndex[rawIdx] = bin;
                        _binPopulation[bin]++;
                    }
                    rawIdx++;
                }
            }

            for (int bin = 0; bin < RadialBins; bin++)
            {
                _binGatherIndices[bin] = new int[_binPopulation[bin]];
            }

            var binWriteIndices = new int[RadialBins];
            rawIdx = 0;
            // Second pass maps each centred-grid position to the unshifted FFT layout: subtracting c
            // modulo size undoes the quadrant swap, so zero lag lands at raw index 0. Example with
            // size 64, c 32: the centre (32,32) maps to (0,0), and (0,0) maps to (32,32).
            for (int y = 0; y < size; y++)
            {
                int sy = y - c;
                if (sy < 0) sy += size;
                for (int x = 0; x < size; x++)
                {
                    if (_radialBinIndex[rawIdx] < 0)
                    {
                        _shiftedToRawIndex[rawIdx] = -1;
                    }
                    else
                    {
                        int sx = x - c;
                        if (sx < 0) sx += size;
                        int shiftIdx = sy * size + sx;
                        _shiftedToRawIndex[rawIdx] = shiftIdx;

                        int bin = _radialBinIndex[rawIdx];
                        // Gather lists hold positions in the unshifted ACF surface, so the radial
                        // reduce reads the surface directly without fftshifting it first. Each
                        // list fills in raster order, and binWriteIndices ends equal to
                        // _binPopulation.
                        _binGatherIndices[bin][binWriteIndices[bin]++] = shiftIdx;
                    }
                    rawIdx++;
                }
            }
        }
    }
}
