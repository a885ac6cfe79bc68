/*
 * Turns a channel image into a binned foreground map, a byte grid with its width and height, using
 * a 16-bit thresholding path or a legacy 8-bit path. The public and internal entry points differ
 * in two ways: whether the caller supplies the 16-bit adjusted image, and whether the nuclear or
 * the spot minimum-above value is used. All of them end in the second private core, which picks
 * the path. The rest of the partial class forwards dense and neural settings checks to
 * SegmentationUtils, builds classifier display and sidecar names, and reports progress through a
 * shared weak reference to a BackgroundWorker that is dropped once the worker is unusable.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using CoreImageLoader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using Microsoft.Extensions.Caching.Memory;
using OpenCvSharp;

namespace DORNEVIA.Seg
{
    public static partial class Segmentation
    {
        /// <summary>
        /// Nuclear variant: builds the 16-bit adjusted image itself and uses the channel's
        /// BgMinAbove, which settings may override.
        /// </summary>
        public static byte[] BuildChannelForegroundMap(
            CropImageSettings settings,
            XDCE_Image image,
            wvDisplayParam displayParameter,
            ChannelThreshold channel,
            int bin,
            Mat adjusted8Fallback,
            out int width,
            out int height)
        {
            return BuildChannelForegroundMapCore(
                settings,
                image,
                displayParameter,
                channel,
                bin,
                adjusted8Fallback,
                true,
                out width,
                out height);
        }

        /// <summary>
        /// Spot variant: same pipeline, but it uses EffectiveSpotMinAbove and never applies the
        /// BgMinAbove override.
        /// </summary>
        public static byte[] BuildSpotChannelForegroundMap(
            CropImageSettings settings,
            XDCE_Image image,
            wvDisplayParam displayParameter,
            ChannelThreshold channel,
            int bin,
            Mat adjusted8Fallback,
            out int width,
            out int height)
        {
            return BuildChannelForegroundMapCore(
                settings,
                image,
                displayParameter,
                channel,
                bin,
                adjusted8Fallback,
                false,
                out width,
                out height);
        }

        /// <summary>
        /// Builds the 16-bit adjusted image from the display levels and then delegates. That image
        /// lives only for this call, and the using declaration disposes it after the inner core
        /// returns.
        /// </summary>
        private static byte[] BuildChannelForegroundMapCore(
            CropImageSettings settings,
            XDCE_Image image,
            wvDisplayParam displayParameter,
            ChannelThreshold channel,
            int bin,
            Mat adjusted8Fallback,
            bool useNuclearMinAbove,
            out int width,
            out int height)
        {
            if (displayParameter == null) throw new ArgumentNullException(nameof(displayParameter));
            ResolveDisplayLevelPoints(displayParameter, out var highPoint, out var lowPoint);

            // When the legacy flag is set, no 16-bit image is made and the inner core falls
            // through to the 8-bit path. Null settings count as not legacy, so the 16-bit image is
            // built.
            using var adjusted16 = settings?.Legacy8BitThresholding == true
                ? null
                : DrawingUtils.GetAdjustedImageGray16Mat(
                    image as XDCE_Image,
                    highPoint,
                    lowPoint);

            return BuildChannelForegroundMapCore(
                settings,
                image,
                displayParameter,
                channel,
                bin,
                adjusted16,
                adjusted8Fallback,
                useNuclearMinAbove,
                out width,
                out height);
        }

        /// <summary>
        /// Overload for callers that already hold a 16-bit adjusted image. This method never
        /// disposes it, so the caller still owns it.
        /// </summary>
        internal static byte[] BuildChannelForegroundMap(
            CropImageSettings settings,
            XDCE_Image image,
            wvDisplayParam displayParameter,
            ChannelThreshold channel,
            int bin,
            Mat adjusted16Source,
            Mat adjusted8Fallback,
            out int width,
            out int height)
        {
            return BuildChannelForegroundMapCore(
                settings,
                image,
                displayParameter,
                channel,
                bin,
                adjusted16Source,
                adjusted8Fallback,
                true,
                out width,
                out height);
        }

        internal static byte[] BuildSpotChannelForegroundMap(
            CropImageSettings settings,
            XDCE_Image image,
            wvDisplayParam displayParameter,
            ChannelThreshold channel,
            int bin,
            Mat adjusted16Source,
            Mat adjusted8Fallback,
            out int width,
            out int height)
        {
            return BuildChannelForegroundMapCore(
                settings,
                image,
                displayParameter,
                channel,
                bin,
                adjusted16Source,
                adjusted8Fallback,
                false,
                out width,
                out height);
        }

        /// <summary>
        /// Chooses the path: 16-bit when legacy thresholding is off and a non-empty 16-bit source
        /// exists, otherwise 8-bit from adjusted8Fallback or from a freshly adjusted image. The
        /// width and height outs are the binned size of whichever image was thresholded.
        /// </summary>
        private static byte[] BuildChannelForegroundMapCore(
            CropImageSettings settings,
            XDCE_Image image,
            wvDisplayParam displayParameter,
            ChannelThreshold channel,
            int bin,
            Mat adjusted16Source,
            Mat adjusted8Fallback,
            bool useNuclearMinAbove,
            out int width,
            out int height)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            if (displayParameter == null) throw new ArgumentNullException(nameof(displayParameter));
            if (channel == null) throw new ArgumentNullException(nameof(channel));

            // Bin is a downscale factor, and values below 1 are clamped, so 0 or -3 becomes 1 and
            // the image keeps its full size.
            int safeBin = Math.Max(1, bin);
            float minAbove = useNuclearMinAbove ? channel.BgMinAbove : channel.EffectiveSpotMinAbove;
            // The override can only replace the nuclear minimum, so spot maps always keep
            // EffectiveSpotMinAbove.
            if (useNuclearMinAbove) ApplyBgMinAboveOverride(settings, ref minAbove);
            ResolveDisplayLevelPoints(displayParameter, out var highPoint, out var lowPoint);
            if (settings?.Legacy8BitThresholding != true
                && adjusted16Source != null
                && !adjusted16Source.Empty())
            {
                // The resized copy is disposed when this branch returns, after
                // BuildForegroundMap16 has produced its array.
                using var resized16 = CoreLogicMath.ResizeGray16ByFactor(adjusted16Source, safeBin);
                width = resized16.Width;
                height = resized16.Height;
                return CoreLogicMath.BuildForegroundMap16(
                    resized16,
                    channel.BgRadius,
                    minAbove,
                    channel.Thresh,
                    channel.BgUse,
                    channel.Thresh,
                    channel.MaxThresh,
                    true,
                    true,
                    (byte[])null);
            }

            // A null or empty fallback makes this method adjust the 8-bit image itself from the
            // display levels. This is also the route when the legacy flag is set, even if a 16-bit
            // source was passed.
            bool usingFallback8Display = adjusted8Fallback == null || adjusted8Fallback.Empty();
            var adjusted8 = usingFallback8Display
                ? DrawingUtils.GetAdjustedImageMat(image, highPoint, lowPoint, (wvDisplayParam)null, true)
                : null;
            try
            {
                using var resized8 = CoreLogicMath.ResizeGray8ByFactor(
                    usingFallback8Display ? adjusted8 : adjusted8Fallback,
                    safeBin);
                width = resized8.Width;
                height = resized8.Height;
                // The 8-bit builder takes an integer minimum, so the cast truncates the float, for
                // example 2.7 becomes 2.
                return CoreLogicMath.BuildForegroundMap(
                    CoreLogicMath.MatToByteGrid(resized8),
                    width,
                    height,
                    channel.BgRadius,
                    (int)minAbove,
                    channel.Thresh,
                    channel.BgUse,
                    channel.Thresh,
                    channel.MaxThresh);
            }
            finally
            {
                // Only the image created here is disposed. adjusted8 stays null when the caller's
                // fallback was used, so the caller's Mat is left alone.
                adjusted8?.Dispose();
            }
        }

        /// <summary>
        /// The answer depends only on the legacy flag: it is true unless the flag is explicitly
        /// true, and null settings give true.
        /// </summary>
        internal static bool CanUse16BitNuclearThreshold(
            CropImageSettings settings,
            wvDisplayParams displayParams)
        {
            return settings?.Legacy8BitThresholding != true;
        }

        /// <summary>
        /// This method and the ones after it up to IsValidNeuralObjectFovScope pass their arguments
        /// straight to SegmentationUtils and add no logic of their own.
        /// </summary>
        public static bool TryNormalizeDenseDeltaOverride(string value, out string normalized)
        {
            return SegmentationUtils.TryNormalizeDenseDeltaOverride(value, out normalized);
        }

        public static string NormalizeDenseDeltaOverrideOrDefault(string value)
        {
            return SegmentationUtils.NormalizeDenseDeltaOverrideOrDefault(value);
        }

        public static bool TryNormalizeDenseBackgroundCorrectionOverride(
            string value,
            out string normalized)
        {
            return SegmentationUtils.TryNormalizeDenseBackgroundCorrectionOverride(
                value,
                out normalized);
        }

        public static string NormalizeDenseBackgroundCorrectionOverrideOrDefault(
            string value)
        {
            return SegmentationUtils
                .NormalizeDenseBackgroundCorrectionOverrideOrDefault(value);
        }

        public static int ResolveDenseNucleiBackgroundCorrectionPercent(
            CropImageSettings settings)
        {
            return SegmentationUtils.ResolveDenseNucleiBackgroundCorrectionPercent(
                settings);
        }

        public static int ResolveDenseNucleiEdgeDelta(
            CropImageSettings settings,
            int bgMinAbove)
        {
            return SegmentationUtils.ResolveDenseNucleiEdgeDelta(settings, bgMinAbove);
        }

        public static int ResolveDenseNucleiCoreDelta(
            CropImageSettings settings,
            int edgeDelta)
        {
            return SegmentationUtils.ResolveDenseNucleiCoreDelta(settings, edgeDelta);
        }

        public static bool ShouldUseDenseNuclei(
            CropImageSettings settings,
            XDCE_Image image)
        {
            return SegmentationUtils.ShouldUseDenseNuclei(settings, image);
        }

        public static bool ShouldUseNeuralObjects(
            CropImageSettings settings,
            XDCE_Image image)
        {
            return SegmentationUtils.ShouldUseNeuralObjects(settings, image);
        }

        public static SegmentationObjectEngine ResolveObjectEngine(
            CropImageSettings settings,
            XDCE_Image image)
        {
            return SegmentationUtils.ResolveObjectEngine(settings, image);
        }

        public static bool IsValidDenseWellScope(string scope)
        {
            return SegmentationUtils.IsValidDenseWellScope(scope);
        }

        public static bool IsValidDenseFovScope(string scope)
        {
            return SegmentationUtils.IsValidDenseFovScope(scope);
        }

        public static bool IsValidNeuralObjectWellScope(string scope)
        {
            return SegmentationUtils.IsValidNeuralObjectWellScope(scope);
        }

        public static bool IsValidNeuralObjectFovScope(string scope)
        {
            return SegmentationUtils.IsValidNeuralObjectFovScope(scope);
        }

        /// <summary>
        /// A blank path gives an empty string. Otherwise the trimmed path is reduced to its file
        /// name without extension, so " models/nuc.onnx " gives "nuc".
        /// </summary>
        private static string ClassifierDisplayName(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath)) return "";
            var fileName = Path.GetFileNameWithoutExtension(modelPath.Trim());
            // If the path has no file-name part, for example one ending in a separator, the
            // trimmed path itself is returned.
            return string.IsNullOrWhiteSpace(fileName) ? modelPath.Trim() : fileName;
        }

        /// <summary>
        /// A blank value becomes "ClassifierMetadata". Each character in the platform's invalid
        /// file-name set is replaced by '_', so the length is unchanged and "a/b" becomes "a_b".
        /// </summary>
        private static string SanitizeClassifierSidecarName(string value)
        {
            var name = string.IsNullOrWhiteSpace(value) ? "ClassifierMetadata" : value.Trim();
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        }

        // ------------------------------------------------------------------
        //  Progress / cancellation helpers
        // ------------------------------------------------------------------

        public static bool CancellationPending
        {
            // Reads as true only when the shared weak reference is set, its worker is still alive,
            // and that worker has a pending cancellation. A null or collected reference gives
            // false.
            get
            {
                return BWWorkerRef?.TryGetTarget(out BackgroundWorker bw) == true
                       && bw.CancellationPending;
            }
        }

        /// <summary>
        /// Ambient overload: reports through the shared worker when one is alive and not
        /// cancelling, and otherwise does nothing.
        /// </summary>
        public static void ReportProgress(int pct, string msg)
        {
            if (BWWorkerRef?.TryGetTarget(out BackgroundWorker bw) == true
                && !bw.CancellationPending)
            {
                ReportProgress(bw, pct, msg);
            }
        }

        /// <summary>
        /// Drops reports silently for a null or cancelling worker, so callers need no guard of
        /// their own.
        /// </summary>
        public static void ReportProgress(BackgroundWorker bw, int pct, object userState = null)
        {
            if (bw == null || bw.CancellationPending) return;
            try
            {
                // BackgroundWorker.ReportProgress throws InvalidOperationException when the worker
                // was not set to report progress. That case falls into the last catch below and is
                // only traced.
                bw.ReportProgress(pct, userState);
            }
            catch (System.ComponentModel.InvalidAsynchronousStateException ex)
            {
                // The progress target is gone: stop using the dead worker for
                // ambient Segmentation progress messages.
                RetireProgressWorker(bw, ex);
            }
            catch (ObjectDisposedException ex)
            {
                // ObjectDisposedException is a subclass of InvalidOperationException, so this
                // catch has to come before the general one, or disposed workers would never be
                // retired.
                RetireProgressWorker(bw, ex);
            }
            catch (InvalidOperationException ex)
            {
                // Non-fatal progress race; log it and keep the caller moving.
                Trace.WriteLine("[Progress] ReportProgress ignored: " + ex.Message);
            }
        }

        /// <summary>
        /// Always traces the reason. The shared reference is cleared only if it still points at
        /// this worker, so a newer worker registered in the meantime keeps receiving progress.
        /// </summary>
        private static void RetireProgressWorker(BackgroundWorker bw, Exception ex)
        {
            if (BWWorkerRef?.TryGetTarget(out var currentWorker) == true && ReferenceEquals(currentWorker, bw))
            {
                BWWorkerRef = null;
            }

            Trace.WriteLine("[Progress] UI progress target is no longer available; suppressing future reports. " + ex.Message);
        }

        /// <summary>
        /// Same identity check as RetireProgressWorker but with no trace output. A null worker, or
        /// one that is no longer the registered one, leaves the reference untouched.
        /// </summary>
        private static void ClearProgressWorker(BackgroundWorker bw)
        {
            if (bw != null && BWWorkerRef?.TryGetTarget(out var currentWorker) == true && ReferenceEquals(currentWorker, bw))
            {
                BWWorkerRef = null;
            }
        }

    }

}
