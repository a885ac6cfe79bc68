/*
 * Runs the per-field stages of segmentation and commits their output. PrecomputeNeuralObjectBatch
 * runs neural object detection over chosen fields through a bounded producer and consumer
 * pipeline. PrefetchAndClip loads a field's files into the cache and stores one ONNX mask per
 * timepoint in a shared dictionary. Segmentation_Parts reads those masks and removes each one
 * after the last DI channel of its timepoint has used it. Segmentation_Parts segments each
 * wavelength's images and then computes degeneration indexes per timepoint, buffering everything
 * in a FieldCommitBuffer. CommitField later writes that buffer to the results and crop writer, and
 * then disposes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using FIVE.VelveRia;
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;
using System.Runtime.InteropServices;
using CoreImageLoader;
using Point = System.Drawing.Point;
using DORNEVIA.Utilities;
using VelveRia;

namespace DORNEVIA.Seg
{
    public static partial class Segmentation
    {
        /// <summary>
        /// Gathers the neural-object images of every listed field into one work list and loads the
        /// manifest once. It then runs one producer task and consumerCount consumers, with the
        /// calling thread acting as one of the consumers. It returns without doing anything when
        /// results or fovIndices is null, when no indices are given, or when the fields yield no
        /// images.
        /// </summary>
        internal static void PrecomputeNeuralObjectBatch(
            IReadOnlyList<KeyValuePair<string, XDCE_ImageGroup>> orderedFovs,
            IReadOnlyList<int> fovIndices,
            CropImageSettings settings,
            INCELL_WV_Notes wvNotes,
            ConcurrentDictionary<XDCE_Image, NeuralObjectSegmentation.Result> results)
        {
            if (results == null || fovIndices == null || fovIndices.Count == 0)
                return;

            var workItems = new List<XDCE_Image>();
            for (int f = 0; f < fovIndices.Count; f++)
            {
                // Each entry of fovIndices is a position in orderedFovs, and the images of every
                // field are appended in index order.
                var imgs = GetNeuralObjectImages(orderedFovs[fovIndices[f]].Value, settings, wvNotes);
                for (int i = 0; i < imgs.Count; i++)
                    workItems.Add(imgs[i]);
            }
            if (workItems.Count == 0)
                return;

            // One manifest is shared by every consumer through the pipeline object.
            var manifest = YoloOnnxRunner.LoadManifest(settings.Seg_Object_Detection_Metadata);

            // Consumers are capped by both the item count and the runner's session limit. The
            // queue holds at most 2 prepared inputs. Example: 5 items with a limit of 4 gives 4
            // consumers, a capacity of 2 and 6 slots.
            int consumerCount = Math.Min(workItems.Count, YoloOnnxRunner.MaximumParallelSessions);
            int queueCapacity = Math.Min(workItems.Count, 2);
            // This collection is bounded, so the producer blocks once queueCapacity prepared
            // inputs are waiting.
            using var prepared = new BlockingCollection<PreparedNeuralBatchItem>(queueCapacity);
            // One slot covers an input from the start of its preparation until a consumer finishes
            // with it, so at most consumerCount + queueCapacity inputs exist at once.
            using var preparationSlots = new SemaphoreSlim(
                consumerCount + queueCapacity,
                consumerCount + queueCapacity);
            // The pipeline consumer count is raised to at least 1, so a session limit of 0 still
            // leaves one consumer. That consumer is the calling thread.
            var pipeline = new NeuralBatchPipeline
            {
                prepared = prepared,
                settings = settings,
                results = results,
                preparationSlots = preparationSlots,
                workItems = workItems,
                consumerCount = Math.Max(1, consumerCount),
                manifest = manifest
            };

            var producer = Task.Run(pipeline.ProducePrepared);
            // The array is one smaller than consumerCount because the current thread runs the last
            // consumer itself. Example: 4 consumers gives 3 tasks plus the caller.
            var consumers = new Task[Math.Max(0, consumerCount - 1)];
            for (int i = 0; i < consumers.Length; i++)
                consumers[i] = Task.Run(pipeline.ConsumePrepared);
            pipeline.ConsumePrepared();
            // The producer is joined before the other consumers. GetResult rethrows a producer
            // exception directly, while WaitAll wraps consumer exceptions in an
            // AggregateException. Both joins finish before the using declarations dispose the
            // queue and the semaphore.
            producer.GetAwaiter().GetResult();
            Task.WaitAll(consumers);
        }

        /// <summary>
        /// Returns one FileInfo per image, in the group's image order, built from the adjusted
        /// path. The cache load and release helpers both use this list, so they name the same
        /// files.
        /// </summary>
        private static FileInfo[] GetFOVFiles(KeyValuePair<string, XDCE_ImageGroup> kvp)
        {
            var infos = new FileInfo[kvp.Value.Images.Count];
            int i = 0;
            foreach (var image in kvp.Value.Images)
            {
                var path = DrawingUtils.AdjustImagePath(image);
                infos[i++] = new FileInfo(path);
            }
            return infos;
        }

        /// <summary>Loads every file of a field's image group into the cache.</summary>
        private static void LoadFOVIntoCache(KeyValuePair<string, XDCE_ImageGroup> kvp, HybridCache c)
            => c.Prefetch(GetFOVFiles(kvp));

        private static void ReleaseFOVFromCache(
            KeyValuePair<string, XDCE_ImageGroup> kvp, HybridCache cache)
            => cache.Release(GetFOVFiles(kvp));

        /// <summary>
        /// Starts one task per field in the range, with the end clamped to the array length.
        /// Example: length 10, startIndex 8 and count 5 gives end 10 and 2 tasks. A start at or
        /// past the end returns an already completed task.
        /// </summary>
        private static Task PrefetchRangeParallel(
            KeyValuePair<string, XDCE_ImageGroup>[] array,
            int startIndex, int count, HybridCache cache)
        {
            int end = Math.Min(startIndex + count, array.Length);
            if (startIndex >= end)
                return Task.CompletedTask;

            var tasks = new Task[end - startIndex];
            for (int i = startIndex; i < end; i++)
            {
                // The item is copied into a per-iteration local so each lambda captures its own
                // field and not the shared loop variable i.
                var kvp = array[i];
                tasks[i - startIndex] = Task.Run(() => LoadFOVIntoCache(kvp, cache));
            }
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Region-only mode. It segments the images of the first tracing's wavelength in timepoint
        /// order and adds each de-overlapped region to that image's rafts.
        /// </summary>
        private static void AssignRegions(XDCE_ImageGroup imgs, CropImageSettings settings, INCELL_WV_Notes wvNotes)
        {
            int binFactor = settings.SegDI_BinFactor;

            // With no tracing configured, no regions are assigned.
            var wvParam = wvNotes.DisplayParams.Tracings.FirstOrDefault();
            if (wvParam == null) return;

            var selectedWvImages = imgs.Images
                .Where(t => t.wavelength == wvParam.wvIdx)
                .OrderBy(t => t.TimeSeriesOrder)
                .ToList();
            // If no image has the tracing's wavelength, the field's first image is used instead.
            // An empty group stays empty and nothing runs.
            if (selectedWvImages.Count == 0 && imgs.Images.Count > 0)
                selectedWvImages.Add(imgs.Images[0]);

            foreach (var xI in selectedWvImages)
            {
                var basicResults = BasicSegmentatioResults.BasicSegmentation(settings, wvNotes.DisplayParams,
                    xI, imgs, ImgQueue, binFactor, false, false, false, true, false, true, true);

                if (basicResults == null)
                {
                    Trace.WriteLine($"[AssignRegions] No regions found for {xI.WellField} T{xI.TimeSeriesOrder:D3} WV{xI.wavelength}.");
                    continue;
                }
                var ctx = new SegObject.RaftContext(xI, settings.CropSize, binFactor);
                // Regions are added concurrently, and all of them share one RaftContext and the
                // same xI.Rafts.
                Parallel.ForEach(basicResults.DeOverlap, region =>
                {
                    region.AddasRaftInfo(xI.Rafts, xI, ctx);
                });
            }
        }

        /// <summary>
        /// The key holds well, FOV and timepoint but no wavelength, so every wavelength of a
        /// timepoint maps to the same mask entry. A null well label becomes an empty string.
        /// </summary>
        internal static OnnxMaskKey OnnxCacheKey(XDCE_Image img)
            => new OnnxMaskKey(img.WellLabel ?? "", img.FOV, img.TimeSeriesOrder);

        /// <summary>
        /// Prefetches a field's TIFFs and pre-runs the ONNX mask once per timepoint, storing
        /// each mask, keyed by well/FOV/timepoint, for the DI-analysis consumer.
        /// </summary>
        public static void PrefetchAndClip(KeyValuePair<string, XDCE_ImageGroup> kvp,
            HybridCache cache, INCELL_WV_Notes wvNotes,
            ConcurrentDictionary<OnnxMaskKey, byte[]> onnxMaskCache,
            bool usePooledOnnxSession = false)
        {
            // The files are loaded into the cache before any mask is computed.
            LoadFOVIntoCache(kvp, cache);

            var clipConfig = wvNotes.DisplayParams.ClipConfig;
            // Keeps the first image of each timepoint group, sorted by timepoint. Example: T1 wv0,
            // T1 wv1 and T2 wv0 give T1 wv0 and T2 wv0.
            var selectedImages = kvp.Value.Images
                .GroupBy(t => t.TimeSeriesOrder)
                .Select(g => g.First())
                .OrderBy(t => t.TimeSeriesOrder)
                .ToList();
            if (selectedImages.Count == 0)
                selectedImages.Add(kvp.Value.Images[0]);

            // A pooled session is rented once for all timepoints of the field. The finally block
            // returns it even if a mask run throws. Without pooling, null is passed and
            // TryRunOnnxMask gets no session.
            InferenceSession prewarmSession = null;
            try
            {
                if (usePooledOnnxSession)
                {
                    prewarmSession = SimpleOnnxRunner.RentMaskSession(
                        clipConfig.OnnxClip_ModelPath, clipConfig.OnnxClip_MetaPath);
                }
                foreach (var img in selectedImages)
                {
                    byte[] mask = DrawingUtils.TryRunOnnxMask(
                        kvp.Value, img, wvNotes.DisplayParams, clipConfig, 0f,
                        CoreLogic.Template_Width, CoreLogic.Template_Height, prewarmSession);
                    // A null mask is not stored. The DI stage of Segmentation_Parts then finds no
                    // entry and computes the mask itself.
                    if (mask != null)
                        onnxMaskCache[OnnxCacheKey(img)] = mask;
                }
            }
            finally
            {
                if (prewarmSession != null)
                    SimpleOnnxRunner.ReturnMaskSession(prewarmSession);
            }
        }

        /// <summary>
        /// True only for primitives, enums, string, decimal, DateTime and Guid.
        /// </summary>
        private static bool IsSimpleType(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) ||
            type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);

        /// <summary>
        /// Segments one field. It first runs one pass per tracing wavelength over that wavelength's
        /// images, then one degeneration-index pass per timepoint for each DI-enabled channel. All
        /// output goes into fieldOutput. Any exception is caught and reported as a field stage
        /// failure, unless it is a cancellation while a cancel is pending. A cancellation check
        /// causes an early return, which leaves fieldOutput holding only the passes finished so
        /// far.
        /// </summary>
        private static void Segmentation_Parts(KeyValuePair<string, XDCE_ImageGroup> raftOrWell, SegResults Results,
            FieldCommitBuffer fieldOutput,
            INCELL_WV_Notes wvNotes, bool rafts = false, CropImageSettings settings = null,
            ConcurrentDictionary<OnnxMaskKey, byte[]> onnxMaskCache = null,
            ConcurrentDictionary<XDCE_Image, NeuralObjectSegmentation.Result> neuralObjectResults = null,
            TimelapseFieldPlan timelapse = null)
        {
            try
            {
                if (CancellationPending)
                    return;
                // Fault-injection seam for regression tests.
                FaultInjectionForTests?.Invoke("field", raftOrWell.Value?.Images?.FirstOrDefault(), null);
                var Imgs = raftOrWell.Value;
                // In region-only mode no segmentation, DI or output buffering happens.
                if (settings.OnlyForRegionAssignment)
                {
                    AssignRegions(Imgs, settings, wvNotes);
                    return;
                }

                // wvNotes is passed by ref, so the WellRun built below receives the notes as they
                // stand after SetAbbreviations.
                if (!wvNotes.HasAllAbbreviations)
                    FlushManager.SetAbbreviations(ref wvNotes);

                var well = new WellRun
                {
                    settings = settings,
                    neuralObjectResults = neuralObjectResults,
                    Results = Results,
                    wvNotes = wvNotes,
                    rafts = rafts,
                    raftOrWell = raftOrWell,
                    onnxMaskCache = onnxMaskCache,
                    timelapse = timelapse
                };
                // Each thread that touches extractorLocal gets its own extractor from
                // well.CreateExtractor. The extractors are disposed with the ThreadLocal when the
                // method exits.
                using var extractorLocal = new ThreadLocal<ACFProfileExtractor>(well.CreateExtractor);

                SharedFieldPixels sharedPixels = null;

                // Time-series fields group their TIFFs by timepoint; the per-wavelength
                // image sets are resolved separately below.
                List<List<XDCE_Image>> timepoints = null;
                Dictionary<int, FileInfo[]> ownFilesByTimepoint = null;
                Dictionary<int, int> positionByTimepoint = null;
                // Time-lapse fields share pixels across all of their files. Per-timepoint file
                // maps are built only in streaming mode. positionByTimepoint maps each group's
                // TimeSeriesOrder to its list position. Example: groups with orders 3, 5 and 7
                // give 3→0, 5→1 and 7→2.
                if (timelapse != null)
                {
                    var allFiles = new List<string>(Imgs.Images.Count);
                    foreach (var img in Imgs.Images)
                        allFiles.Add(DrawingUtils.AdjustImagePath(img));
                    sharedPixels = SharedFieldPixels.For(allFiles);
                    if (timelapse.Stream)
                    {
                        timepoints = ImagesByTimepoint(Imgs);
                        ownFilesByTimepoint = OwnFilesByTimepoint(timepoints, sharedPixels);
                        positionByTimepoint = new Dictionary<int, int>(timepoints.Count);
                        for (int tp = 0; tp < timepoints.Count; tp++)
                            positionByTimepoint[timepoints[tp][0].TimeSeriesOrder] = tp;
                    }
                }
                // A prefetcher exists only for streamed fields with more than one timepoint. The
                // using block below accepts a null prefetcher.
                var prefetcher = timepoints != null && timepoints.Count > 1
                    ? new TimepointPrefetcher(
                        FilesByTimepoint(timepoints), timelapse.Cache,
                        timelapse.PrefetchTimepoints, timelapse.PrefetchReaders)
                    : null;
                var field = new FieldRun
                {
                    Imgs = Imgs,
                    extractorLocal = extractorLocal,
                    sharedPixels = sharedPixels,
                    ownFilesByTimepoint = ownFilesByTimepoint,
                    positionByTimepoint = positionByTimepoint,
                    prefetcher = prefetcher,
                    Well = well
                };
                // The note predicates are turned into delegates once and reused for each DI entry
                // below.
                field.ZeroBasedNoteMatch = field.IsZeroBasedNote;
                field.OneBasedNoteMatch = field.IsOneBasedNote;
                using (prefetcher)
                {
                foreach (var wvParam in wvNotes.DisplayParams.Tracings)
                {
                    if (CancellationPending)
                        return;
                    var channel = new ChannelRun { wvParam = wvParam, idx = wvParam.wvIdx, Field = field };
                    // The zero-based note of this wavelength, else a one-based one. First throws if
                    // neither exists, and the outer catch reports that.
                    channel.note = wvNotes.List.FirstOrDefault(channel.IsZeroBasedNote) ??
                                   wvNotes.List.First(channel.IsOneBasedNote);
                    // Resolve this wavelength's TIFF layers, ordered by timepoint so the pass is stable.
                    var wvImages = Imgs.Images
                        .Where(channel.IsChannelImage)
                        .OrderBy(t => t.TimeSeriesOrder)
                        .ToList();
                    // If no image matches the channel, the field's first image is segmented for
                    // it, so the channel still produces a pass.
                    if (wvImages.Count == 0 && Imgs.Images.Count > 0)
                        wvImages.Add(Imgs.Images[0]);

                    // ownFilesByTimepoint is only set when timelapse is non-null and streaming, so
                    // timelapse can be dereferenced here. The in-flight path is taken only with
                    // more than one timepoint in flight and more than one image. Otherwise images
                    // run one at a time, with PassCompleted raised after each one.
                    if (ownFilesByTimepoint != null && timelapse.TimepointsInFlight > 1
                        && wvImages.Count > 1)
                    {
                        SegmentTimepointsInFlight(
                            wvImages, channel.Segment, fieldOutput,
                            timelapse.TimepointsInFlight);
                    }
                    else
                    {
                        foreach (var image in wvImages)
                        {
                            if (CancellationPending)
                                return;
                            channel.SegmentInto(image, fieldOutput);
                            fieldOutput.PassCompleted?.Invoke(fieldOutput);
                        }
                    }
                }

                // The DI stage runs after every tracing pass, once per distinct timepoint in
                // ascending order.
                var activeDiChannels = wvNotes.DisplayParams.List
                    .Where(x => x.DI_Analysis).ToList();
                bool onnxClipEnabled = wvNotes.DisplayParams.ClipConfig.OnnxClip_Enabled;
                var distinctTimepoints = Imgs.Images
                    .Select(t => t.TimeSeriesOrder)
                    .Distinct()
                    .OrderBy(o => o)
                    .ToList();
                // With no images, the placeholder timepoint 1 finds no images below and is
                // skipped, so no DI runs.
                if (distinctTimepoints.Count == 0)
                    distinctTimepoints.Add(1);
                foreach (var tpOrder in distinctTimepoints)
                {
                    if (CancellationPending)
                        return;

                    // Seed once per timepoint (the raft-coordinate image is
                    // wavelength-invariant); DI analysis applies the mask to
                    // the wavelength-matched file.
                    byte[] seedMask = null;
                    // Sorting by wavelength fixes the list used for the positional fallback below.
                    var wvImages = Imgs.Images
                        .Where(t => t.TimeSeriesOrder == tpOrder)
                        .OrderBy(t => t.wavelength)
                        .ToList();
                    if (wvImages.Count == 0)
                        continue;

                    // A seed mask is needed only when ONNX clipping is on and at least one DI
                    // channel is active. The first DI channel supplies the seed image.
                    if (onnxClipEnabled && activeDiChannels.Count > 0)
                    {
                        // Seed on the raft-coordinate image, reusing a prefetched mask when present.
                        var seedParam = activeDiChannels[0];
                        // An image with the channel's wavelength is preferred. Otherwise wvIdx is
                        // used as a position in the sorted list. Example: wvIdx 2 with wavelengths
                        // 0, 1 and 3 selects the wavelength 3 image.
                        var seedImg = wvImages.FirstOrDefault(t =>
                            t.wavelength == seedParam.wvIdx &&
                            t.TimeSeriesOrder == tpOrder) ??
                                      (seedParam.wvIdx >= 0 && seedParam.wvIdx < wvImages.Count
                                          ? wvImages[(int)seedParam.wvIdx]
                                          : null);
                        // Because the key has no wavelength, a mask prefetched from any wavelength
                        // of this timepoint is reused here.
                        if (seedImg != null && onnxMaskCache != null)
                            onnxMaskCache.TryGetValue(OnnxCacheKey(seedImg), out seedMask);
                        // The mask is computed at the seed image's own size, and m0 is disposed
                        // when this block ends.
                        if (seedImg != null && seedMask == null)
                        {
                            using var m0 = DrawingUtils.GetAdjustedImageMat(seedImg, seedParam.Brightness, null, true, false);
                            seedMask = DrawingUtils.TryRunOnnxMask(
                                Imgs, seedImg, wvNotes.DisplayParams, wvNotes.DisplayParams.ClipConfig,
                                nonAlgorithmicBrightness: 0f,
                                outputWidth: m0.Width, outputHeight: m0.Height);
                        }
                    }

                    // activeIndex counts the DI channels handled so far at this timepoint, so the
                    // last one can drop the cached seed.
                    int activeCount = activeDiChannels.Count;
                    int activeIndex = 0;
                    foreach (var diParam in activeDiChannels)
                    {
                        if (CancellationPending)
                            return;

                        activeIndex++;

                        // Uses the same wavelength match and positional fallback as the seed
                        // image.
                        var xI = wvImages.FirstOrDefault(t =>
                                 t.wavelength == diParam.wvIdx &&
                                 t.TimeSeriesOrder == tpOrder) ??
                             (diParam.wvIdx >= 0 && diParam.wvIdx < wvImages.Count
                                 ? wvImages[(int)diParam.wvIdx]
                                 : null);
                        if (xI == null)
                        {
                            Trace.WriteLine(
                                $"[Segmentation DI] Skipping timepoint {tpOrder}: no image for wavelength {diParam.wvIdx}.");
                            continue;
                        }

                        // Skip the DI pass for a missing TIFF in a time-series well: with
                        // no file a zeroed placeholder would surface as a clipped empty
                        // aperture, so the timepoint is reported and left without DI rows
                        // (the other timepoints still compute).
                        if (xI.IsTimeSeries && DrawingUtils.IsMissingTimeSeriesFrame(xI))
                        {
                            Results.Problems.FieldStageFailed(FieldContext(xI),
                                "degeneration index (skipped at this timepoint)",
                                MissingFrameException(xI));
                            continue;
                        }

                        // probeMat belongs to this iteration and is disposed on the cancellation
                        // returns and after its entry is buffered.
                        var probeMat = DrawingUtils.GetAdjustedImageMat(xI, diParam.Brightness, null, true, false);
                        if (CancellationPending)
                        {
                            probeMat.Dispose();
                            return;
                        }

                        // ClipChannels may return a replacement Mat and may set seedMask through
                        // ref, and a new seed is then kept for the later channels of this
                        // timepoint. Clipping here is skipped when ClipPostThresh is set.
                        if (!(settings?.ClipPostThresh ?? false))
                            probeMat = DrawingUtils.ClipChannels(
                                probeMat,
                                wvNotes.DisplayParams, Imgs, xI, ref seedMask);
                        var resultsDI = BasicSegmentatioResults.DegenerationIndex(settings, diParam, xI,
                            probeMat, null, settings.ResolveDiBinFactor(),
                            false, false, false, true, wvNotes.DisplayParams, Imgs, seedMask, settings.DI_Save_Images);
                        if (CancellationPending)
                        {
                            probeMat.Dispose();
                            return;
                        }

                        // field.xI is set before the note predicates are evaluated for this entry.
                        field.xI = xI;
                        string diImageExtension = settings.ResolveDiImageExtension();
                        byte[] diImage = null;
                        // The preview is encoded to bytes and its Mat is disposed and cleared, so
                        // the buffered result holds no native image. The path is DI_Images under
                        // TextDataFolder, named after the source file. Example: A1_f1.tif with
                        // .png gives DI_Images/A1_f1.png.
                        if (resultsDI.FragmentPreviewMat != null)
                        {
                            Cv2.ImEncode(diImageExtension, resultsDI.FragmentPreviewMat, out diImage);
                            resultsDI.FragmentPreviewMat.Dispose();
                            resultsDI.FragmentPreviewMat = null;
                        }
                        // The channel name comes from the zero-based note, else the one-based
                        // note, else null.
                        fieldOutput.AddDegenerationIndex(
                            new FieldCommitBuffer.DegenerationIndexEntry(
                                xI,
                                wvNotes.List.FirstOrDefault(field.ZeroBasedNoteMatch)?.ToString()
                                ?? wvNotes.List.FirstOrDefault(field.OneBasedNoteMatch)?.ToString(),
                                resultsDI,
                                diImage == null ? null : Path.Combine(TextDataFolder, "DI_Images", Path.GetFileNameWithoutExtension(xI.FileName) + diImageExtension),
                                diImage));
                        probeMat.Dispose();

                        // Seed used for this timepoint is no longer needed once the DI pass
                        // for every selected channel has consumed it.
                        if (activeIndex == activeCount)
                            onnxMaskCache?.TryRemove(OnnxCacheKey(xI), out _);
                    }
                }
                }
            }
            catch (Exception ex)
            {
                // An OperationCanceledException caught while a cancel is in flight is not a
                // stage failure; every other fault is reported.
                if (!CancellationPending || ex is not OperationCanceledException)
                    Results.Problems.FieldStageFailed(
                        FieldContext(raftOrWell.Value?.Images?.FirstOrDefault()), "field", ex);
            }
        }

        /// <summary>Commits one field's buffered passes and degeneration-index entries to the results.</summary>
        private static long CommitField(FieldCommitBuffer field, SegResults results,
            CropImageSettings settings)
        {
            // The stage timer started here is recorded as the Commit lap once the buffer is
            // disposed.
            long stageStart = SegmentationStageProfile.Start();
            long crops = 0;
            foreach (var pass in field.Passes)
            {
                var objects = pass.Objects;
                // Every object's crop path is set first, because the rows, the crop writes and the
                // parallel-write check below all read CropSavePath.
                foreach (var region in objects)
                    region.CropSavePath = settings.GetSavePath(pass.Image, region, ImageFolder);

                if (pass.Rows != null)
                {
                    // Rows and RaftIds are indexed in parallel with Objects. A null row is
                    // skipped, and that object gets no row commit.
                    for (int row = 0; row < objects.Length; row++)
                    {
                        var row0 = pass.Rows[row];
                        if (row0 == null)
                            continue;
                        row0.SetField("CROPIMAGENAME", objects[row].CropSavePath, false);
                        results.CommitObjectRow(row0, pass.FovContext, pass.RaftIds[row], objects[row]);
                    }
                    // Mask fields are appended only for passes that carry rows.
                    if (pass.AppendMasks)
                        results.AppendObjectMaskField(pass.FovContext, objects);
                }

                // Region objects are added to their image's rafts here, at commit time, using each
                // pass's saved context.
                if (pass.RegionObjects != null)
                {
                    foreach (var region in pass.RegionObjects)
                        region.AddasRaftInfo(pass.Image.Rafts, pass.Image, pass.RegionContext);
                }

                // Once per run, from a real object's crop path.
                if (null == SupportsParallel && objects.Length > 0)
                {
                    _destDir = Path.GetDirectoryName(objects[0].CropSavePath);
                    FlushManager.SupportsParallelWrites();
                }

                // crops accumulates the values returned by the crop write pipeline for every pass
                // that has crops.
                if (pass.Crops != null)
                    crops += CommitCrops(pass, results, settings);
            }
            // DI entries are appended in buffer order. An image is written only when TakeDiImage
            // yields bytes, after its directory has been created.
            for (int i = 0; i < field.DegenerationIndex.Count; i++)
            {
                var degen = field.DegenerationIndex[i];
                results.AppendDI(degen.Image, "", degen.ChannelName, degen.Result);
                if (field.TakeDiImage(i) is { } diImage)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(degen.ImagePath));
                    File.WriteAllBytes(degen.ImagePath, diImage);
                }
            }
            // The buffer is disposed here, so a field can be committed only once.
            field.Dispose();
            SegmentationStageProfile.Lap(SegmentationStage.Commit, ref stageStart);
            return crops;
        }

        /// <summary>
        /// Builds the list of crop files to write, skipping objects with no crop. Unclassified
        /// crops go to CropSavePath, and a rejected one has its CROPIMAGENAME cleared. Classified
        /// crops get class fields and a class-routed path, and a rejected one gets an empty path
        /// and no write.
        /// </summary>
        private static long CommitCrops(FieldCommitBuffer.Pass pass, SegResults results,
            CropImageSettings settings)
        {
            var writes = new List<(string Path, byte[] Buffer)>(pass.Crops.Length);
            for (int i = 0; i < pass.Objects.Length; i++)
            {
                var crop = pass.Crops[i];
                if (crop == null)
                    continue;
                var obj = pass.Objects[i];
                string routedPath;
                if (!pass.CropsClassified)
                {
                    if (crop.Rejected)
                        results.UpdateObject(obj, ("CROPIMAGENAME", ""));
                    else
                        writes.Add((obj.CropSavePath, crop.Buffer));
                    continue;
                }

                routedPath = crop.Rejected
                    ? ""
                    : BuildClassRoutedPath(obj.CropSavePath, crop.ClassName, crop.Confidence,
                        settings.Use_Single_Directory);
                results.UpdateObject(obj,
                    ("CLASS NAME", crop.ClassName),
                    ("CLASS PROBABILITY", crop.Confidence),
                    ("CLASS PROBABILITIES", crop.ClassProbabilities),
                    ("CROPIMAGENAME", routedPath));
                if (!crop.Rejected)
                    writes.Add((routedPath, crop.Buffer));
            }
            bool hasSecondaryWork = pass.CropsClassified;
            // Writes run in parallel only for unclassified passes, when SupportsParallel is true
            // and the output is not on a local drive.
            bool parallel = !hasSecondaryWork && SupportsParallel == true && !_localDrive;
            return GetCropWritePipeline().Enqueue(writes.ToArray(), parallel);
        }
    }
}
