/*
 * Renders a preview of a clipping configuration by drawing the same image twice through
 * DrawingUtils.CombinedBMAPMat, once with clipping off and once with the given config. It then
 * draws a clipping mask preview and turns the mask byte array filled in by those calls into a BGRA
 * bitmap. BuildPreview changes ClipConfig and UseClipping on the shared display parameters for the
 * two renders. Its finally block puts those settings back and disposes the intermediate OpenCV
 * mats. The mask goes through OnnxMaskToImageBuffer, then a vector fill, then a scalar loop for
 * mixed chunks and the tail.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace FIVE.RaftCal.Services
{
    /// <summary>
    /// Builds preview bitmaps for a clipping configuration.
    /// </summary>
    public sealed class ClippingConfigurationService(OnnxService onnx)
    {
        private readonly OnnxService _onnx = onnx;

        public ClippingPreviewResult BuildPreview(
            ClippingConfig config,
            XDCE_Image image,
            XDCE_ImageGroup well,
            wvDisplayParams displayParams)
        {
            // Saved so the finally block can restore the caller's clipping settings even if a
            // render throws, since both renders change the display parameters in place.
            ClippingConfig originalConfig = displayParams.ClipConfig;
            bool originalUseClipping = displayParams.UseClipping;
            Mat? unclipped = null;
            Mat? clipped = null;
            Mat? maskPreview = null;

            try
            {
                byte[]? ignored = null;
                // A new disabled config, not just UseClipping set to false, so the baseline render
                // ignores every clip setting; its mask output goes into a throwaway array.
                displayParams.ClipConfig = new ClippingConfig { Enabled = false };
                displayParams.UseClipping = false;
                unclipped = DrawingUtils.CombinedBMAPMat(
                    image,
                    displayParams,
                    ref ignored,
                    well,
                    1f,
                    displayParams.ColorCalcTypeStr,
                    true);

                // Starts null and is passed by ref, so the mask array from the clipped render is
                // carried into CreateClippingMaskPreview and then into OnnxMaskToImageBuffer.
                byte[]? onnxMask = null;
                displayParams.ClipConfig = config;
                displayParams.UseClipping = config.Enabled;
                clipped = DrawingUtils.CombinedBMAPMat(
                    image,
                    displayParams,
                    ref onnxMask,
                    well,
                    1f,
                    displayParams.ColorCalcTypeStr,
                    true);

                // Sized from the clipped render so the mask preview matches the bitmap it sits
                // beside.
                maskPreview = CreateClippingMaskPreview(clipped.Width, clipped.Height, displayParams, well, image, ref onnxMask);

                ImageBuffer? unclippedBuffer = SegmentationDIService.MatToImageBuffer(unclipped);
                ImageBuffer? clippedBuffer = SegmentationDIService.MatToImageBuffer(clipped);
                // If the clipped mat cannot be converted, the preview shows a copy of the
                // unclipped image instead of nothing.
                clippedBuffer ??= unclippedBuffer?.Clone();
                ImageBuffer? maskBuffer = SegmentationDIService.MatToImageBuffer(maskPreview);

                // Falls back to 64 by 64 when neither conversion gives a buffer, so the
                // placeholder still has a usable size.
                int width = clippedBuffer?.Width ?? unclippedBuffer?.Width ?? 64;
                int height = clippedBuffer?.Height ?? unclippedBuffer?.Height ?? 64;
                ImageBuffer onnxMaskBuffer = OnnxMaskToImageBuffer(onnxMask, width, height)
                    ?? ImageRenderer.CreatePlaceholder(width, height);

                return new ClippingPreviewResult(
                    unclippedBuffer,
                    clippedBuffer,
                    maskBuffer,
                    onnxMaskBuffer,
                    config?.PositiveClip_Expansion ?? 0,
                    config?.NegativeClip_Expansion ?? 0);
            }
            finally
            {
                displayParams.ClipConfig = originalConfig;
                displayParams.UseClipping = originalUseClipping;
                unclipped?.Dispose();
                clipped?.Dispose();
                maskPreview?.Dispose();
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a missing mask, a size that is not positive, or a
        /// mask with fewer than width times height bytes. Extra bytes are ignored: a 100-byte mask
        /// for 8 by 10 uses only the first 80.
        /// </summary>
        private static ImageBuffer? OnnxMaskToImageBuffer(byte[]? mask, int width, int height)
        {
            if (mask is null || mask.Length == 0 || width <= 0 || height <= 0)
            {
                return null;
            }

            if (mask.Length < width * height)
            {
                return null;
            }

            ImageBuffer buffer = ImageBuffer.Allocate(width, height, ImagePixelFormat.Bgra8888);
            // Checked so a width times height that overflows int throws instead of wrapping to a
            // wrong slice length.
            int pixelCount = checked(width * height);
            // Views each 4-byte BGRA pixel as one uint so a pixel is written in a single store; on
            // a little-endian machine 0xFF00FFFF lays out as B=255, G=255, R=0, A=255 and
            // 0xFF000000 as opaque black.
            Span<uint> pixels32 = MemoryMarshal.Cast<byte, uint>(buffer.Pixels.AsSpan());
            FillOnnxMaskPreviewPixels(mask.AsSpan(0, pixelCount), pixels32.Slice(0, pixelCount));
            return buffer;
        }

        private static void FillOnnxMaskPreviewPixels(ReadOnlySpan<byte> mask, Span<uint> pixels)
        {
            if (mask.Length == 0)
            {
                return;
            }

            int index = 0;
            // Whole chunks of Vector<byte>.Count bytes that are all 0 or all 255 are filled in one
            // call, and mixed chunks go to the scalar loop. With 70 bytes and a count of 32,
            // chunks start at 0 and 32, and bytes 64 to 69 are left for the tail call.
            if (Vector.IsHardwareAccelerated && mask.Length >= Vector<byte>.Count)
            {
                int count = Vector<byte>.Count;
                Vector<byte> zero = Vector<byte>.Zero;
                Vector<byte> opaque = new((byte)255);
                for (; index <= mask.Length - count; index += count)
                {
                    Vector<byte> maskVector = new(mask.Slice(index, count));
                    Span<uint> pixelSlice = pixels.Slice(index, count);
                    if (Vector.EqualsAll(maskVector, zero))
                    {
                        pixelSlice.Fill(0xFF000000u);
                    }
                    else if (Vector.EqualsAll(maskVector, opaque))
                    {
                        pixelSlice.Fill(0xFF00FFFFu);
                    }
                    else
                    {
                        WriteOnnxMaskPreviewPixelsScalar(mask.Slice(index, count), pixelSlice);
                    }
                }
            }

            // Handles what the vector loop left, or the whole mask when acceleration is off or the
            // mask is shorter than one vector.
            WriteOnnxMaskPreviewPixelsScalar(mask.Slice(index), pixels.Slice(index));
        }

        private static void WriteOnnxMaskPreviewPixelsScalar(ReadOnlySpan<byte> mask, Span<uint> pixels)
        {
            for (int i = 0; i < mask.Length; i++)
            {
                // Any nonzero byte counts as masked, so values like 1 or 128 look the same as 255.
                pixels[i] = mask[i] != 0 ? 0xFF00FFFFu : 0xFF000000u;
            }
        }

        private static Mat CreateClippingMaskPreview(
            int width,
            int height,
            wvDisplayParams displayParams,
            XDCE_ImageGroup well,
            XDCE_Image image,
            ref byte[]? onnxMask)
        {
            // Math.Max keeps the mat at least 1 by 1 for zero sizes. The white background shows
            // wherever ClipChannels draws nothing, and onnxMask is passed on by ref so that call
            // can fill or replace it.
            Mat preview = new(Math.Max(1, height), Math.Max(1, width), MatType.CV_8UC3, Scalar.White);
            DrawingUtils.ClipChannels(preview, displayParams, well, image, ref onnxMask);
            return preview;
        }
    }
}
