/*
 * Helpers for a segmentation run. They prepare crop settings and padding budgets, record stage
 * failures once in the run's problem report, and describe fields and objects in readable form for
 * messages. They size field and timepoint concurrency from overrides, environment variables and
 * the CPU budget, and segment a field's timepoints in parallel while committing them in order.
 * They also manage the shared crop-write pipeline, build class-routed crop paths, clip threshold
 * tables, reset raft state between runs, resolve raft identifiers and copy pixel files into
 * managed arrays. Shared state lives in static members of the partial class, such as the padding
 * budgets, the pipeline, LastRunResults and CancellationPending.
 */
using CoreImageLoader;
using FIVE.VelveRia;
using FIVE;
using DORNEVIA.Utilities;
using Microsoft.VisualBasic.FileIO;
using OpenCvSharp;
using System;
using System.Globalization;
using System.Diagnostics;
using FIVE.FOVtoRaftID;
using System.Threading.Tasks;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Timers;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Intrinsics.Arm;
using static System.Runtime.Intrinsics.X86.Avx;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Security.Cryptography.X509Certificates;
using static System.Math;
using static System.Collections.Specialized.BitVector32;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Provides static methods used in segmenting and measuring objects in image wells.
    /// </summary>
    public static partial class Segmentation
    {
        /// <summary>
        /// Mutates both the settings and the static padding budgets, so it must run before any crop
        /// uses SingleSideBudget or DualSideBudget.
        /// </summary>
        private static void PrepareCropSettings(CropImageSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.SaveTypeExtension_NoDot))
                settings.SaveTypeExtension_NoDot = "jpeg"; // a run needs a crop format
            // The dual-side budget is 1.2 times the single-side budget, and each has its own cap.
            // A budget of 0.4 gives 0.4 and 0.48. A budget of 0.55 gives a single-side value of
            // 0.5 (capped) and a dual-side value of 0.6 (0.66 capped).
            SingleSideBudget = settings.Seg_Padding_Budget;
            DualSideBudget = settings.Seg_Padding_Budget * 1.2f;
            if (DualSideBudget > 0.6)
                DualSideBudget = 0.6f;
            if (SingleSideBudget > 0.5)
                SingleSideBudget = 0.5f;
        }

        /// <summary>
        /// Flags the exception so RecordRunFailure skips it if it reaches the run boundary again.
        /// </summary>
        private static void MarkRecorded(Exception ex)
        {
            try
            {
                ex.Data[RecordedFailureKey] = true;
            }
            catch (Exception)
            {
                // Some exception types use fixed data dictionaries.
            }
        }

        /// <summary>
        /// Records a stage failure that reached the run boundary. User cancellation is expected control
        /// flow rather than incomplete content. Failures already recorded and marked are not recorded again.
        /// </summary>
        private static bool RecordRunFailure(SegResults results, Exception ex)
        {
            // Cancellation is skipped only when the run was asked to stop; an
            // OperationCanceledException without a pending cancellation is still recorded as a
            // failure.
            if (!(CancellationPending && ex is OperationCanceledException) &&
                !ex.Data.Contains(RecordedFailureKey))
            {
                results.Problems.FieldStageFailed("the run", "run stopped", ex);
                MarkRecorded(ex);
            }
            // Returns false in every case, whether or not anything was recorded.
            return false;
        }

        /// <summary>
        /// Saves the run's problem report next to the other results and reports it as a warning.
        /// </summary>
        private static void ReportRunProblems(
            SegResults results, string runFolder, BackgroundWorker bw)
        {
            // A run with no problems writes no report and sends no warning.
            if (!results.Problems.Any)
                return;
            string reportPath;
            // A failed report write still produces the warning, with a message in place of the
            // report path, so an incomplete run is never reported silently.
            try
            {
                reportPath = results.Problems.WriteReport(runFolder);
            }
            catch (Exception ex)
            {
                ExceptionHelper.LogException("Writing the run's problem report", ex);
                reportPath = "the report could not be written; see the trace log";
            }
            ReportProgress(bw, 100, "WARNING: this run is incomplete: " + results.Problems.Summary +
                ". Details: " + reportPath);
        }

        /// <summary>
        /// True when this is a time-series frame whose source file is missing, checking
        /// <paramref name="xI"/> itself first and then each of its per-channel frames.
        /// </summary>
        private static bool TryFindMissingTimeSeriesFrame(
            XDCE_Image xI,
            INCELL_WV_Notes wvNotes,
            out XDCE_Image missing)
        {
            // A frame that is not part of a time series is never treated as missing. Without
            // display parameters, only xI itself is checked. Otherwise the first missing
            // per-channel frame found is returned.
            missing = null;
            if (xI == null || !xI.IsTimeSeries)
                return false;
            if (DrawingUtils.IsMissingTimeSeriesFrame(xI))
            {
                missing = xI;
                return true;
            }
            if (wvNotes?.DisplayParams == null)
                return false;
            foreach (XDCE_Image chan in DrawingUtils.PerChannelSet_PerWVP(
                xI, wvNotes.DisplayParams).Values)
            {
                if (chan != null && DrawingUtils.IsMissingTimeSeriesFrame(chan))
                {
                    missing = chan;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The channel number in the message is one-based (wavelength + 1), and the exception's
        /// FileName is the adjusted on-disk path that was expected.
        /// </summary>
        private static FileNotFoundException MissingFrameException(XDCE_Image missing)
        {
            return new FileNotFoundException(
                $"Channel {missing.wavelength + 1} frame '{missing.FileName}' at timepoint " +
                    $"{missing.TimeSeriesOrder} is listed in the metadata but is not on disk.",
                DrawingUtils.AdjustImagePath(missing));
        }

        /// <summary>
        /// The timepoint suffix appears only past the first timepoint, for example "P1 well B3 FOV
        /// 2 timepoint 3"; a null image gives "unknown field".
        /// </summary>
        private static string FieldContext(XDCE_Image image)
            => image != null
                ? $"{image.PlateID} well {image.WellLabel} FOV {image.FOV}" +
                    (image.TimeSeriesOrder > 1 ? $" timepoint {image.TimeSeriesOrder}" : "")
                : "unknown field";

        /// <summary>
        /// A null object leaves the object id empty rather than throwing.
        /// </summary>
        private static string ObjectContext(XDCE_Image image, string channel, SegObject obj)
            => $"{FieldContext(image)} channel {channel} object {obj?.ObjID}";

        // --- Field parallelism state -------------------------------------------
        private static int RequestedFieldsInFlight()
        {
            // An override below 1 falls back to the FIVE_FIELDS_IN_FLIGHT variable, and a value
            // below 1 there falls back to half the compute workers clamped to 1..8. For example,
            // 12 workers give 6, 20 workers give 8 and 1 worker gives 1. An explicit value is
            // capped at 16.
            int o = Volatile.Read(ref FieldsInFlightOverride);
            if (o < 1 && int.TryParse(
                Environment.GetEnvironmentVariable("FIVE_FIELDS_IN_FLIGHT"), out int e))
                o = e;
            if (o < 1)
                return Math.Clamp(CpuBudget.RecommendedComputeWorkers / 2, 1, 8);
            return Math.Min(o, 16);
        }

        internal static int RequestedTimepointsInFlight()
        {
            // Same precedence as the field count: override, then FIVE_TIMEPOINTS_IN_FLIGHT, then a
            // default from the compute workers. Explicit values are capped at 16.
            int o = Volatile.Read(ref TimepointsInFlightOverride);
            if (o < 1 && int.TryParse(
                Environment.GetEnvironmentVariable("FIVE_TIMEPOINTS_IN_FLIGHT"), out int e))
                o = e;
            if (o < 1)
                return TimepointsInFlightFor(CpuBudget.RecommendedComputeWorkers);
            return Math.Min(o, 16);
        }

        /// <summary>
        /// Half the workers, clamped to 4..16: 6 workers give 4, 12 give 6, and 40 give 16.
        /// </summary>
        internal static int TimepointsInFlightFor(int computeWorkers) =>
            Math.Clamp(computeWorkers / 2, 4, 16);

        /// <summary>
        /// Groups images by TimeSeriesOrder in ascending order. Within a timepoint they keep the
        /// order of field.Images, and a field with no images yields an empty list.
        /// </summary>
        private static List<List<XDCE_Image>> ImagesByTimepoint(XDCE_ImageGroup field)
        {
            SortedDictionary<int, List<XDCE_Image>> sorted = new SortedDictionary<int, List<XDCE_Image>>();
            foreach (XDCE_Image image in field.Images)
            {
                if (!sorted.TryGetValue(image.TimeSeriesOrder, out List<XDCE_Image> list))
                {
                    list = new List<XDCE_Image>();
                    sorted[image.TimeSeriesOrder] = list;
                }
                list.Add(image);
            }
            return new List<List<XDCE_Image>>(sorted.Values);
        }

        /// <summary>
        /// Paths come from AdjustImagePath, in the same order as the images.
        /// </summary>
        private static FileInfo[] FilesOf(List<XDCE_Image> images)
        {
            FileInfo[] files = new FileInfo[images.Count];
            for (int f = 0; f < images.Count; f++)
                files[f] = new FileInfo(DrawingUtils.AdjustImagePath(images[f]));
            return files;
        }

        private static List<FileInfo[]> FilesByTimepoint(List<List<XDCE_Image>> timepoints)
        {
            List<FileInfo[]> sets = new List<FileInfo[]>(timepoints.Count);
            foreach (List<XDCE_Image> images in timepoints)
                sets.Add(FilesOf(images));
            return sets;
        }

        /// <summary>The files in each timepoint other than its shared brightfield.</summary>
        private static Dictionary<int, FileInfo[]> OwnFilesByTimepoint(
            List<List<XDCE_Image>> timepoints, SharedFieldPixels shared)
        {
            // The key is the first image's TimeSeriesOrder, which every image in that group
            // shares. A timepoint whose images are all shared maps to an empty array, and with no
            // shared pixels every file is kept.
            Dictionary<int, FileInfo[]> own =
                new Dictionary<int, FileInfo[]>(timepoints.Count);
            foreach (List<XDCE_Image> images in timepoints)
            {
                List<FileInfo> files = new List<FileInfo>(images.Count);
                foreach (XDCE_Image image in images)
                {
                    string path = DrawingUtils.AdjustImagePath(image);
                    if (shared == null || !shared.IsShared(path))
                        files.Add(new FileInfo(path));
                }
                own[images[0].TimeSeriesOrder] = files.ToArray();
            }
            return own;
        }

        /// <summary>
        /// Flattens the first `timepoints` timepoints in ascending order; a count of zero or less
        /// returns an empty array.
        /// </summary>
        private static FileInfo[] FirstTimepointFiles(XDCE_ImageGroup field, int timepoints)
        {
            List<List<XDCE_Image>> sorted = ImagesByTimepoint(field);
            List<FileInfo> files = new List<FileInfo>();
            for (int t = 0; t < sorted.Count && t < timepoints; t++)
                files.AddRange(FilesOf(sorted[t]));
            return files.ToArray();
        }

        /// <summary>
        /// True as soon as any pass holds at least one object.
        /// </summary>
        private static bool HasMeasuredObjects(FieldCommitBuffer buffer)
        {
            foreach (FieldCommitBuffer.Pass pass in buffer.Passes)
            {
                if (pass.Objects.Length > 0) return true;
            }
            return false;
        }

        // Timepoints are segmented one at a time until one of them yields a measured object. The
        // remaining timepoints are then segmented by a bounded set of workers while the calling thread
        // commits their results strictly in order.
        internal static void SegmentTimepointsInFlight(
            List<XDCE_Image> timepoints,
            Func<XDCE_Image, FieldCommitBuffer> segment,
            FieldCommitBuffer fieldOutput,
            int inFlight)
        {
            // Sequential phase: each timepoint is committed before the next is segmented, and
            // cancellation is checked before each one.
            int index = 0;
            while (index < timepoints.Count)
            {
                if (CancellationPending) return;
                FieldCommitBuffer buffer = segment(timepoints[index++]);
                fieldOutput.Commit(buffer);
                // The buffer that first contains an object is committed before the loop ends, so
                // the parallel phase starts at the following index.
                if (HasMeasuredObjects(buffer)) break;
            }
            if (index >= timepoints.Count) return; // every timepoint has already been segmented

            // Sized to the full list so indices match timepoints; entries before `index` stay null
            // and are never read.
            TaskCompletionSource<FieldCommitBuffer>[] finished =
                new TaskCompletionSource<FieldCommitBuffer>[timepoints.Count];
            for (int t = index; t < finished.Length; t++)
            {
                // RunContinuationsAsynchronously keeps a completed result from running waiting
                // code on the worker that set it.
                finished[t] = new TaskCompletionSource<FieldCommitBuffer>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // Every task takes a slot before segmenting; the slot is released once its result has been
            // taken in order, so at most inFlight timepoints are segmenting or waiting to be committed.
            using SemaphoreSlim window = new SemaphoreSlim(inFlight);
            using CancellationTokenSource stop = new CancellationTokenSource();
            // Starts one below the first parallel index so that each worker's first
            // Interlocked.Increment claims `index` or later. Every timepoint is claimed by exactly
            // one worker.
            int nextIndex = index - 1;
            // With inFlight 4, 10 timepoints and index 3, seven timepoints remain, so 4 workers
            // start.
            Task[] workers = new Task[Math.Min(inFlight, timepoints.Count - index)];
            for (int w = 0; w < workers.Length; w++)
            {
                workers[w] = Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        int t = Interlocked.Increment(ref nextIndex);
                        if (t >= timepoints.Count) return;
                        FieldCommitBuffer buffer;
                        try
                        {
                            // The slot is taken after the index is claimed, and the stop token
                            // lets a worker blocked here leave once the consumer has finished.
                            window.Wait(stop.Token);
                            buffer = segment(timepoints[t]);
                        }
                        catch (OperationCanceledException) when (stop.IsCancellationRequested)
                        {
                            // A cut-short timepoint's masker process is killed with it. That is this
                            // race's designed end, not a fault in it; recording it here would fill
                            // the problem report with every timepoint the work was cut short of.
                            finished[t].TrySetCanceled();
                            return;
                        }
                        catch (Exception ex)
                        {
                            // StartNew would park this at the sequential await as though the work
                            // had been abandoned, and the run would finish with the timepoint merely
                            // absent. Record it here and release a null so that await sees nothing
                            // left to trust.
                            LastRunResults?.Problems.FieldStageFailed(
                                    $"{FieldContext(timepoints[t])} image {timepoints[t].FileName}: running segmentation for this timepoint",
                                    "the timepoint was not measured",
                                    ex);
                            // A null result tells the ordered consumer to stop committing at this
                            // timepoint.
                            finished[t].TrySetResult(null);
                            continue;
                        }
                        finished[t].TrySetResult(buffer);
                    }
                },
                CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
            }
            try
            {
                for (int t = index; t < timepoints.Count; t++)
                {
                    // Blocks until timepoint t is done, even when later timepoints finished first,
                    // which keeps commits in timeline order.
                    FieldCommitBuffer buffer = finished[t].Task.GetAwaiter().GetResult();
                    // The slot is released before the null check so a waiting worker is never left
                    // without one.
                    window.Release();
                    // A failed timepoint ends the field here; the finally block then stops workers
                    // still claiming later timepoints.
                    if (buffer == null) return;
                    fieldOutput.Commit(buffer);
                }
            }
            finally
            {
                // On an early exit, cut the remaining workers short.
                stop.Cancel();
                // A worker's own failure resurfaces here, where the run handles failures as usual,
                // rather than through an unobserved task.
                Task.WaitAll(workers);
            }
        }

        /// <summary>
        /// Returns a reason that prevents running fields concurrently, or null when nothing does.
        /// </summary>
        private static string FindFieldConcurrencyBlocker(
            CropImageSettings settings,
            INCELL_WV_Notes wvNotes,
            KeyValuePair<string, XDCE_ImageGroup>[] fields,
            bool rafts,
            bool neuralBatches,
            bool multipleTimepoints)
        {
            if (fields.Length < 3)
                return "the run has fewer than three fields";

            string sharedStateBlocker = FindSharedStateBlocker(
                settings, wvNotes, fields, rafts, neuralBatches, multipleTimepoints);
            if (sharedStateBlocker != null)
                return sharedStateBlocker;

            return null;
        }

        /// <summary>
        /// The checks run in order and the first match is returned. The per-field engine check is
        /// last because it visits every field.
        /// </summary>
        private static string FindSharedStateBlocker(
            CropImageSettings settings,
            INCELL_WV_Notes wvNotes,
            KeyValuePair<string, XDCE_ImageGroup>[] fields,
            bool rafts,
            bool neuralBatches,
            bool multipleTimepoints)
        {
            if (settings.OnlyForRegionAssignment)
                return "the run only assigns regions";
            if (rafts)
                return "raft runs are processed one field at a time";
            if (settings.RandomizeImageIntensity_Min < 1.0f)
                return "intensity randomization draws from one shared random sequence";
            if (neuralBatches)
                return "neural network objects are computed ahead in batches";
            if (multipleTimepoints)
                return "the plate has more than one timepoint";
            if (wvNotes.DisplayParams.List.Any(p => p.DI_Analysis))
                return "degeneration index analysis uses the legacy 8-bit threshold buffers";

            foreach (KeyValuePair<string, XDCE_ImageGroup> field in fields)
            {
                // Only the first image of each field decides which object engine that field uses.
                if (ResolveObjectEngine(settings, field.Value.Images[0]) ==
                    SegmentationObjectEngine.NeuralNetwork)
                    return "neural network objects are used";
            }
            return null;
        }

        private static ParallelOptions ResolveMeasureIntensitiesParallelOptions()
        {
            // -1 selects the shared unbounded options; any other override is used directly as the
            // maximum degree of parallelism.
            int requested = Volatile.Read(ref MeasureIntensitiesMaxDegreeOfParallelismOverride);
            return requested != -1
                ? new ParallelOptions { MaxDegreeOfParallelism = requested }
                : UnboundedMeasureIntensitiesOptions;
        }

        /// <summary>
        /// The shared crop-writing pipeline, created on first use and again after a drain.
        /// </summary>
        private static CropWritePipeline GetCropWritePipeline()
        {
            // The lock lets concurrent callers share one pipeline and creates a new one only after
            // DrainCropWritePipeline has cleared the field.
            lock (CropWritePipelineGate)
            {
                if (cropWritePipeline == null)
                    cropWritePipeline = new CropWritePipeline();
                return cropWritePipeline;
            }
        }

        /// <summary>
        /// Releases the crop-writing pipeline, disposing it so any still-queued crops are completed.
        /// </summary>
        private static void DrainCropWritePipeline()
        {
            // The pipeline is detached under the lock but disposed outside it, so callers needing
            // a new pipeline never wait on the drain.
            CropWritePipeline pipeline;
            lock (CropWritePipelineGate)
            {
                pipeline = cropWritePipeline;
                cropWritePipeline = null;
            }
            pipeline?.Dispose();
        }

        /// <summary>
        /// With "/out/cell_1.jpeg", class "Live" and confidence 0.25, the result is
        /// "/out/Live/cell_1_p_0.250.jpeg", or "/out/Live__cell_1_p_0.250.jpeg" in single-directory
        /// mode. A blank class goes to UnclassifiedFolder. The invariant culture keeps the decimal
        /// point independent of locale.
        /// </summary>
        private static string BuildClassRoutedPath(
            string originalPath,
            string className,
            float? confidence = null,
            bool useSingleDirectory = false)
        {
            string directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(originalPath);
            string extension = Path.GetExtension(originalPath);
            string safeClass = string.IsNullOrWhiteSpace(className) ? UnclassifiedFolder : SegmentationUtils.SanitizeDirName(className);
            string fileName = confidence.HasValue
                ? stem + "_p_" + confidence.Value.ToString("F3", CultureInfo.InvariantCulture) + extension
                : stem + extension;

            return useSingleDirectory
                ? Path.Combine(directory, safeClass + "__" + fileName)
                : Path.Combine(directory, safeClass, fileName);
        }

        /// <summary>
        /// Channel clipping needs Enabled plus at least one clip wavelength index of 0 or more;
        /// ONNX clipping counts on its own, even when Enabled is false.
        /// </summary>
        internal static bool HasClipping(wvDisplayParams wvParams)
        {
            ClippingConfig cc = wvParams?.ClipConfig;
            if (cc == null) return false;
            return (cc.Enabled && (cc.PositiveClip_WavelengthIndex >= 0 || cc.NegativeClip_WavelengthIndex >= 0))
                || cc.OnnxClip_Enabled;
        }

        /// <summary>
        /// ClipChannels draws onto a white three-channel image the size of sourceMat, and the
        /// result is used as the keep mask for the threshold table. onnxMask is passed by reference
        /// so the caller sees any mask ClipChannels produces.
        /// </summary>
        internal static void ApplyPostThresholdClipping(
            ThreshImage thresh,
            Mat sourceMat,
            wvDisplayParams wvParams,
            XDCE_ImageGroup well,
            XDCE_Image image,
            ref byte[] onnxMask,
            int bin)
        {
            if (thresh?.ThreshTable == null || sourceMat == null || sourceMat.Empty())
                return;
            if (well == null || image == null || !HasClipping(wvParams))
                return;

            using Mat fgBgr = new Mat(sourceMat.Rows, sourceMat.Cols, MatType.CV_8UC3, Scalar.All(255));
            DrawingUtils.ClipChannels(fgBgr, wvParams, well, image, ref onnxMask);
            // At a bin of 2 or more, the mask is resized by the bin factor before the table is
            // clipped; otherwise it is applied at sourceMat's size.
            if (bin >= 2)
            {
                using Mat fullRes = CoreLogicMath.ResizeGray8ByFactor(fgBgr, bin);
                CoreLogicMath.ClipThreshTableByKeepMask(thresh.ThreshTable, thresh.Width, thresh.Height, fullRes);
            }
            else
                CoreLogicMath.ClipThreshTableByKeepMask(thresh.ThreshTable, thresh.Width, thresh.Height, fgBgr);
        }

        /// <summary>
        /// Raft ID counters are reset even when there are no image parts.
        /// </summary>
        private static void ResetRunState(ConcurrentDictionary<string, XDCE_ImageGroup> imageParts)
        {
            SegObject.ResetRaftIdCounters();

            if (imageParts == null || imageParts.IsEmpty)
                return;

            // Clear the raft objects held by every well of the active plate, and by every image of this
            // run, so a run never starts from the previous run's raft inventory.
            Dictionary<string, XDCE_ImageGroup> fieldImages = imageParts.Values.FirstOrDefault()?
                .ParentFolder?.XDCE?.Wells;
            if (fieldImages != null)
            {
                foreach (XDCE_ImageGroup fieldGroup in fieldImages.Values)
                {
                    if (fieldGroup?.Images == null)
                        continue;
                    foreach (XDCE_Image fieldImage in fieldGroup.Images)
                        fieldImage?.Rafts?.Clear();
                }
            }

            foreach (XDCE_ImageGroup group in imageParts.Values)
            {
                if (group?.Images == null)
                    continue;

                foreach (XDCE_Image image in group.Images)
                    image?.Rafts?.Clear();
            }
        }

        /// <summary>
        /// Returns null when the well cannot be found or is not calibrated. Exceptions are returned
        /// through `failure` instead of being thrown, so null with a null failure means there is
        /// simply no calibration.
        /// </summary>
        private static CalibrationRafts GetRaftCalibration(XDCE_Image xI, out Exception failure)
        {
            failure = null;
            try
            {
                if (xI?.Parent?.Wells == null || string.IsNullOrWhiteSpace(xI.WellLabel))
                    return null;
                if (!xI.Parent.Wells.TryGetValue(xI.WellLabel, out XDCE_ImageGroup well))
                    return null;
                CalibrationRafts calibration = well.CalibrationRaftSettings;
                return calibration?.Calibrated == true ? calibration : null;
            }
            catch (Exception ex)
            {
                failure = ex;
                return null;
            }
        }

        /// <summary>
        /// True when <paramref name="raftId"/> has the form of a calibrated grid position: four
        /// characters, letter-digit-letter-digit (e.g. "A1A2").
        /// </summary>
        private static bool IsCalibratedRaftId(string raftId)
            => !string.IsNullOrWhiteSpace(raftId) && raftId.Length == 4 &&
                char.IsLetter(raftId[0]) && char.IsDigit(raftId[1]) &&
                char.IsLetter(raftId[2]) && char.IsDigit(raftId[3]);

        /// <summary>
        /// A null object uses only the fallback identifier. With calibration, only the grid lookup
        /// counts, and a failed or invalid lookup gives an empty string without trying any
        /// fallback. Without calibration, the object's own RaftID is used, then the fallback.
        /// </summary>
        private static string ResolveRaftIdForObject(XDCE_Image xI, SegObject obj, int binFactor, string fallbackRaftId,
            CalibrationRafts calibration)
        {
            if (obj == null)
                return IsCalibratedRaftId(fallbackRaftId) ? fallbackRaftId : string.Empty;

            // The calibrated grid is defined in microns for the well's plate; Center_X/Center_Y are
            // binned measurement-grid pixels.
            double centerX = obj.Center_X * binFactor;
            double centerY = obj.Center_Y * binFactor;

            if (calibration != null)
            {
                // Without a parent plate, the unbinned pixel coordinates are passed to the lookup
                // as they are.
                double plateX = centerX;
                double plateY = centerY;
                if (xI?.Parent != null)
                {
                    // Plate position is pixel times pixel size plus the image origin. For example,
                    // Center_X 100 at bin 2 is 200 px; with 0.65 µm pixels and PlateX_um 1000,
                    // that gives 1130 µm.
                    plateX = Math.FusedMultiplyAdd(centerX, xI.Parent.PixelWidth_in_um, xI.PlateX_um);
                    plateY = Math.FusedMultiplyAdd(centerY, xI.Parent.PixelHeight_in_um, xI.PlateY_um);
                }
                try
                {
                    ReturnRaft nearestRaft = calibration.FindRaftID_RR(plateX, plateY);
                    if (IsCalibratedRaftId(nearestRaft?.RaftID))
                        return nearestRaft.RaftID;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[ResolveRaftId] Calibrated lookup failed for {xI?.FileName}: {ex.Message}");
                }

                return string.Empty;
            }

            if (IsCalibratedRaftId(obj.RaftID)) return obj.RaftID;
            return IsCalibratedRaftId(fallbackRaftId) ? fallbackRaftId : string.Empty;
        }

        /// <summary>
        /// The exportable raft identifier an object takes in a run: the calibrated identifier when the run
        /// has a calibrated raft grid and the identifier is a valid grid position, otherwise empty.
        /// </summary>
        internal static string BuildExportRaftId(bool calibratedRaftGrid, string calibratedRaftId)
        {
            // Both conditions must hold; otherwise the export gets an empty identifier.
            if (!calibratedRaftGrid || !IsCalibratedRaftId(calibratedRaftId))
                return string.Empty;
            return calibratedRaftId;
        }

        /// <summary>
        /// Copies exactly pixelCount 16-bit values from the loaded unmanaged buffer; 2048×2048
        /// pixels is 8,388,608 bytes. The array can start uninitialized because the copy overwrites
        /// all of it.
        /// </summary>
        private static unsafe ushort[] SummonPixels(FileInfo fi, int pixelCount)
        {
            int byteCount = pixelCount * sizeof(ushort);
            ushort[] migratedPixels = GC.AllocateUninitializedArray<ushort>(pixelCount);
            HybridCache.UnmanagedArray unmanagedPixels = null;
            try
            {
                unmanagedPixels = CoreLogic.ProccessUnmanagedArray(fi);
                fixed (ushort* managed = migratedPixels)
                    Buffer.MemoryCopy(unmanagedPixels.Ptr, managed, byteCount, byteCount);
            }
            finally
            {
                // Keeps the unmanaged wrapper reachable until the raw-pointer copy is done, so it
                // cannot be finalized mid-copy, and disposes it even if loading or copying throws.
                GC.KeepAlive(unmanagedPixels);
                unmanagedPixels?.Dispose();
            }

            return migratedPixels;
        }
    }
}
