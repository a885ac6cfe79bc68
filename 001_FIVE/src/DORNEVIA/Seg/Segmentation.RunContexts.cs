/*
 * Per-run context classes for segmentation, each holding one level's state plus the small methods
 * that run against it. A WellRun carries per-well state, and the FieldRuns referencing it share
 * that state. A ChannelRun segments one image through its FieldRun: it consumes any precomputed
 * neural result, then releases the timepoint's cached files and advances the prefetcher.
 * TimepointWindow workers claim timepoints through a shared counter behind a semaphore and publish
 * each result to a per-index completion source. PartRun builds the threshold and spot foreground
 * maps. PassRun, RowBuilder, CropEncoder and CropClassifier supply the per-object bodies for
 * measuring, building result rows, encoding crops and classifying crops, and they share one
 * PassRun's arrays by index.
 */
#pragma warning disable CS8073
using CoreImageLoader;
using FIVE.VelveRia;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORNEVIA.Utilities;
using System.Threading;
using System.Runtime.CompilerServices;

using FIVE.Geometry;

using static FIVE.VelveRia.XDCE_ImageGroup;
using static System.Math;
using static System.Net.Mime.MediaTypeNames;
using Scalar = OpenCvSharp.Scalar;

namespace DORNEVIA.Seg
{
    public static partial class Segmentation
    {
        /// <summary>
        /// Each member after None is a distinct bit of the byte, so values can be combined with
        /// bitwise OR; FuturePlaceHolder takes the top bit, leaving no spare bit.
        /// </summary>
        public enum MultiOutput : byte
        {
            None = 0,
            Segmentation = 1,
            Classify = 2,
            Measure = 4,
            Wells = 8,
            Non_XDCE = 16,
            ChopSettings = 32,
            PickList = 64,
            FuturePlaceHolder = 128
        };

        // Why an object cloud left RAM before the drain (diagnostic tag).
        internal enum ResultSpillReason { None, ObjectRows, Memory }

        private sealed partial class NeuralBatchPreparation
        {
            // Loads and prepares one field for the neural batch. A prepared item keeps its slot until the
            // consumer releases it; a failed or cancelled preparation gives the slot back here.
            internal void PrepareItem(int workIndex)
            {
                // Checked before waiting so a cancelled run does not block on a preparation slot.
                if (CancellationPending)
                    return;
                // Acquired before the try, so the finally only ever releases a slot this call
                // actually holds; an early return at the first check releases nothing.
                preparationSlots.Wait();
                PreparedNeuralBatchItem item = null;
                bool handedOff = false;
                XDCE_Image image = workItems[workIndex];
                try
                {
                    // Rechecked because cancellation can arrive while blocked in Wait; returning
                    // here still runs the finally, which gives the slot back since handedOff is
                    // false.
                    if (CancellationPending)
                        return;
                    // The loaded source Mat is disposed when the using ends; only the prepared
                    // input Mat survives inside the item.
                    using (Mat source = NeuralObjectSegmentation.LoadFixedInferenceSource(image, settings))
                    {
                        Mat input = VelveRia.YoloOnnxRunner.PrepareSource(source, manifest.Preprocess.Normalization);
                        item = new PreparedNeuralBatchItem(image, input);
                        // If Add throws, item is still set and handedOff is false, so the finally
                        // disposes the item and releases the slot.
                        prepared.Add(item);
                        handedOff = true;
                        // Clearing item after the hand-off keeps the finally from disposing an
                        // item that prepared now owns.
                        item = null;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so one bad field does not stop the
                    // other preparation calls; the finally still runs.
                    CoreImageLoader.ExceptionHelper.LogException("[NeuralBatch] Preparation failed for " + image?.FileName + "; the field is retried", ex, (string)null);
                }
                finally
                {
                    item?.Dispose();
                    if (!handedOff)
                        preparationSlots.Release();
                }
            }
        }

        /// <summary>
        /// Per-well state that every FieldRun reaches through its Well reference.
        /// </summary>
        private sealed class WellRun
        {
            public CropImageSettings settings;
            // Shared across every image decoded for this wavelength in the run.
            public ConcurrentDictionary<XDCE_Image, NeuralObjectSegmentation.Result> neuralObjectResults;
            public SegResults Results;
            public INCELL_WV_Notes wvNotes;
            public bool rafts;
            public KeyValuePair<string, XDCE_ImageGroup> raftOrWell;
            public ConcurrentDictionary<OnnxMaskKey, byte[]> onnxMaskCache;
            public TimelapseFieldPlan timelapse;
            /// <summary>
            /// The extractor is sized by the larger crop side; for example a 128×96 crop gives 128.
            /// </summary>
            internal ACFProfileExtractor CreateExtractor() => new ACFProfileExtractor(Math.Max(settings.CropSize.Width, settings.CropSize.Height), 32);
        }

        /// <summary>
        /// Per-field state for one field of view; xI is the image whose wavelength the note
        /// matchers compare against.
        /// </summary>
        private sealed class FieldRun
        {
            public XDCE_ImageGroup Imgs;
            public ThreadLocal<ACFProfileExtractor> extractorLocal;
            public SharedFieldPixels sharedPixels;
            /// <summary>
            /// Keyed by TimeSeriesOrder. When null, SegmentInto skips both the cache release and
            /// the prefetch feed. When it is set, positionByTimepoint is read with no null check,
            /// so it must be set as well.
            /// </summary>
            public Dictionary<int, FileInfo[]> ownFilesByTimepoint;
            public Dictionary<int, int> positionByTimepoint;
            public TimepointPrefetcher prefetcher;
            public XDCE_Image xI;
            public WellRun Well;
            public Func<INCELL_WV_Note, bool> ZeroBasedNoteMatch;
            public Func<INCELL_WV_Note, bool> OneBasedNoteMatch;
            /// <summary>
            /// Zero-based matching subtracts one from Index1: a field at wavelength 0 matches a
            /// note with Index1 1, while the one-based form matches Index1 0.
            /// </summary>
            internal bool IsZeroBasedNote(INCELL_WV_Note t) => t.Index1 - 1 == xI.wavelength;
            internal bool IsOneBasedNote(INCELL_WV_Note t) => t.Index1 == xI.wavelength;
        }

        /// <summary>
        /// Segments images of one channel (wavelength index idx) of the field, using the well and
        /// field state reached through Field.
        /// </summary>
        private sealed class ChannelRun
        {
            public wvDisplayParam wvParam;
            public int idx;
            public INCELL_WV_Note note;
            public FieldRun Field;
            /// <summary>
            /// Same zero- versus one-based rule as FieldRun, but compared with this channel's idx
            /// rather than the field image's wavelength.
            /// </summary>
            internal bool IsZeroBasedNote(INCELL_WV_Note n) => n.Index1 - 1 == idx;
            internal bool IsOneBasedNote(INCELL_WV_Note n) => n.Index1 == idx;
            internal bool IsChannelImage(XDCE_Image t) => t.wavelength == idx;
            internal FieldCommitBuffer SegmentInto(XDCE_Image image, FieldCommitBuffer target)
            {
                // TryRemove takes the precomputed neural result out of the well-wide dictionary,
                // so each image's result is used once and is no longer retained there. When there
                // is no entry or no dictionary, null is passed on.
                NeuralObjectSegmentation.Result precomputedNeuralObjects = null;
                Field.Well.neuralObjectResults?.TryRemove(image, out precomputedNeuralObjects);
                // Segmentation_Part fills target. The raft key is passed only in raft mode;
                // otherwise an empty string goes in its place.
                Segmentation.Segmentation_Part(Field.Well.Results, target, image, Field.Imgs, Field.extractorLocal, Field.Well.wvNotes, wvParam,
                    note.QuickName, Field.Well.settings.SegDI_BinFactor, true, Field.Well.rafts ? Field.Well.raftOrWell.Key : "",
                    Field.Well.settings, Field.Well.onnxMaskCache, precomputedNeuralObjects, Field.sharedPixels);
                // Release this timepoint's cached files once it has been segmented.
                if (Field.ownFilesByTimepoint != null)
                {
                    // The release happens only after Segmentation_Part returns, so the files stay
                    // cached for the whole segmentation; a timepoint without an entry releases
                    // nothing.
                    if (Field.ownFilesByTimepoint.TryGetValue(image.TimeSeriesOrder, out var files))
                        Field.Well.timelapse.Cache.Release(files);
                    // Feed the lookahead window so later timepoints are read ahead of segmentation.
                    if (Field.positionByTimepoint.TryGetValue(image.TimeSeriesOrder, out var position))
                        Field.prefetcher?.TimepointDone(position);
                }

                // The same buffer that was passed in is returned, which lets callers chain several
                // segmentations into one buffer.
                return target;
            }
            /// <summary>
            /// Convenience form that segments into a fresh buffer of its own.
            /// </summary>
            internal FieldCommitBuffer Segment(XDCE_Image image) => SegmentInto(image, new FieldCommitBuffer());
        }

        /// <summary>
        /// Shared by several worker threads. nextIndex hands out timepoint indexes, window limits
        /// how many may be claimed, and finished[i] receives the buffer for timepoints[i], so both
        /// lists must be the same length.
        /// </summary>
        private sealed class TimepointWindow
        {
            public FieldCommitBuffer fieldOutput;
            public SemaphoreSlim window;
            public CancellationTokenSource stop;
            public int nextIndex;
            public List<XDCE_Image> timepoints;
            public TaskCompletionSource<FieldCommitBuffer>[] finished;
            public Func<XDCE_Image, FieldCommitBuffer> segment;
            public Action Completed;
            /// <summary>
            /// Adds the timepoint's passes to the field buffer, then invokes PassCompleted with the
            /// accumulated field buffer, not the single timepoint.
            /// </summary>
            internal void AppendTimepoint(FieldCommitBuffer timepoint)
            {
                fieldOutput.Passes.AddRange(timepoint.Passes);
                fieldOutput.PassCompleted?.Invoke(fieldOutput);
            }
            internal void RunWorker()
            {
                while (true)
                {
                    // Each claim consumes one permit and nothing here releases it, so some other
                    // party must call Release on window for workers to advance. Cancelling stop
                    // ends the worker through break.
                    try { window.Wait(stop.Token); }
                    catch (OperationCanceledException) { break; }
                    // Interlocked.Increment returns the incremented value, so the first index
                    // claimed is one more than the initial nextIndex; starting it at -1 makes the
                    // first worker take index 0.
                    int i = Interlocked.Increment(ref nextIndex);
                    // Once the indexes run past the end the worker exits, and the permit it just
                    // took is not given back.
                    if (i >= timepoints.Count)
                        return;
                    try
                    {
                        // Under cancellation the slot completes with null instead of segmenting,
                        // so anything awaiting finished[i] is not left waiting. TrySetResult
                        // ignores any later attempt on the same slot.
                        finished[i].TrySetResult(CancellationPending ? null : segment(timepoints[i]));
                    }
                    catch (Exception ex)
                    {
                        // A segmentation failure reaches whoever awaits finished[i]; the worker
                        // itself keeps looping to the next index.
                        finished[i].TrySetException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// State for segmenting and measuring one channel of one field, read by PassRun and its
        /// helpers through Part.
        /// </summary>
        private sealed class PartRun
        {
            public bool useNeuralObjects;
            public XDCE_Image xI;
            public CropImageSettings Settings;
            public int brightness;
            public int n;
            public SegResults Results;
            public string ChannelName;
            public int ThreshBinning;
            public INCELL_WV_Notes wvNotes;
            public XDCE_ImageGroup CurrentWell;
            public LeveledGray16SourceCache leveled16Sources;
            public Dictionary<int, (ushort[] buffer, int width, int height)> pixelCache;
            public int SpotBinning;
            public int[] adaptiveClumps;
            public ThreadLocal<ACFProfileExtractor> extractorLocal;
            public int cWidth;
            public int collarPixels;
            public byte[] CellForegroundMap;
            public ThreshImage Thresh;
            public List<SpotGroup> SpotGroups;
            public string cellMaskWavelengthRecipe;
            public List<CellMaskSource> cellMaskSources;
            public int cHeight;
            public string RaftID;
            public SegmentationObjectEngine objectEngine;
            public float Min_Class_Confidence;
            /// <summary>
            /// The caller owns the returned Mat. The neural path loads the fixed inference source;
            /// otherwise the brightness-adjusted display image is used.
            /// </summary>
            internal Mat LoadSource()
            {
                if (useNeuralObjects)
                    return NeuralObjectSegmentation.LoadFixedInferenceSource(xI, Settings);
                return DrawingUtils.GetAdjustedImageMat(xI, brightness, (wvDisplayParam)null, true, false);
            }
            /// <summary>
            /// The reported wavelength is one-based (wavelength + 1), while the value passed in is
            /// the zero-based index.
            /// </summary>
            internal void ReportThresholdFallback(int wavelength, Exception ex) =>
                Results.Problems.FieldStageFailed($"{FieldContext(xI)} channel {ChannelName} wavelength {wavelength + 1}",
                    "16-bit threshold source (fell back to 8-bit)", ex);
            // Combined foreground map of the threshold channels for this field, built from the leveled
            // 16-bit sources. Null when no usable threshold/background channel exists.
            internal byte[] BuildCellForegroundMap(List<ChannelThreshold> channels, bool legacyExceptMeansThen = false,
                List<CellMaskSource> sourceMaps = null, int binning = 0)
            {
                // A binning of zero or less means the threshold binning of this part is used.
                if (binning <= 0)
                    binning = ThreshBinning;
                if (channels == null) return null;
                byte[] map = null;
                int w = 0, h = 0;
                foreach (var ch in channels)
                {
                    // ChannelThreshold.Wavelength is one-based, so zero or less means no channel
                    // is set. A channel with neither a positive threshold nor background use adds
                    // nothing.
                    if (ch == null || ch.Wavelength <= 0) continue;
                    if (ch.Thresh <= 0 && !ch.BgUse) continue;
                    int wvIdx = ch.Wavelength - 1;
                    // A channel without display parameters, or without an image sharing its
                    // wavelength, FOV and timepoint, is skipped without any report.
                    var param = wvNotes.DisplayParams.List.FirstOrDefault(p => p.wvIdx == wvIdx);
                    if (param == null) continue;
                    var img = CurrentWell.Images.FirstOrDefault(t => t.wavelength == wvIdx && t.FOV == xI.FOV && t.TimeSeriesOrder == xI.TimeSeriesOrder);
                    if (img == null) continue;
                    ResolveDisplayLevelPoints(param, out var bp, out var wp);
                    // The leveled 16-bit source comes from the shared cache keyed by wavelength
                    // and the resolved black and white points.
                    var m16 = leveled16Sources.GetOrCreate(wvIdx, img, bp, wp);
                    var map16 = BuildChannelForegroundMap(Settings, img, param, ch, binning, m16, null, out int mw16, out int mh16);
                    // sourceMaps gets its own copy of each channel map taken before combining, so
                    // the in-place combine below cannot alter it; a channel whose size differs
                    // from the first is still added here.
                    sourceMaps?.Add(new CellMaskSource { WvIdx = wvIdx, Map = (byte[])map16.Clone() });
                    // The first usable channel seeds the map with a copy, and its size becomes the
                    // reference; that channel's CombineOp is never applied.
                    if (map == null) { map = (byte[])map16.Clone(); w = mw16; h = mh16; }
                    else if (mw16 == w && mh16 == h)
                    {
                        // Later channels combine in list order, so for an order-dependent op such
                        // as Except, reordering the channels changes the result. A channel whose
                        // size differs from the first is left out of the combined map.
                        CoreImageLoader.CoreLogicMath.ForegroundCombineOp c16 = ch.CombineOp;
                        // In legacy mode EXCEPT is treated as Then.
                        if (legacyExceptMeansThen && c16 == CoreImageLoader.CoreLogicMath.ForegroundCombineOp.Except) c16 = CoreImageLoader.CoreLogicMath.ForegroundCombineOp.Then;
                        // Writes into map itself; map16 is only read.
                        CoreImageLoader.CoreLogicMath.CombineBytesInPlace(map, map16, map.Length, c16, true, true);
                    }
                }
                // Null when no channel contributed, for example an empty list or one where every
                // channel was skipped.
                return map;
            }

            // Spot foreground maps per wavelength. Raw-count channels are detected on the corrected 16-bit
            // plane; channels with background passes get one adaptive map per pass radius; all others get a
            // single map from the leveled source. Maps without foreground are left out.
            internal List<(int wvIdx, byte[] map)> BuildSpotForegroundMaps(List<ChannelThreshold> channels,
                out Dictionary<int, IReadOnlyList<byte[]>> adaptiveMaps, out Dictionary<int, RawSpotMaps> rawSpotMaps)
            {
                // Both out dictionaries are always assigned. A null channel list still returns
                // null, whereas an empty list returns an empty result.
                adaptiveMaps = new Dictionary<int, IReadOnlyList<byte[]>>();
                rawSpotMaps = new Dictionary<int, RawSpotMaps>();
                if (channels == null) return null;
                var result = new List<(int wvIdx, byte[] map)>();
                foreach (var ch in channels)
                {
                    if (ch == null || ch.Wavelength <= 0) continue;
                    // Raw-count channels are kept even with no threshold or background setting.
                    if (ch.Thresh <= 0 && !ch.BgUse && !ch.RawCountMode) continue;
                    int wvIdx = ch.Wavelength - 1;
                    var param = wvNotes.DisplayParams.List.FirstOrDefault(p => p.wvIdx == wvIdx);
                    if (param == null) continue;
                    var img = CurrentWell.Images.FirstOrDefault(t => t.wavelength == wvIdx && t.FOV == xI.FOV && t.TimeSeriesOrder == xI.TimeSeriesOrder);
                    if (img == null) continue;
                    if (ch.RawCountMode)
                    {
                        // Raw-count spots read the cached 16-bit plane, not a leveled source.
                        if (!pixelCache.TryGetValue(wvIdx, out var px) || px.buffer == null) continue;
                        // Only the first item of the pixel calibration is passed to spot
                        // detection.
                        var pxCal = CropImageSettings.ReadPixelCalibration(img.Parent);
                        var maps = SpotDetection.Build(px.buffer, px.width, px.height, SpotBinning, pxCal.Item1, ch, param);
                        if (maps.HasForeground)
                        {
                            adaptiveMaps[wvIdx] = maps.Passes;
                            rawSpotMaps[wvIdx] = maps;
                            // Both dictionaries and the result get an entry only when some pass
                            // has foreground.
                            result.Add((wvIdx, maps.Passes[maps.Passes.Count - 1])); // the mask-visible pass
                        }
                        continue;
                    }
                    ResolveDisplayLevelPoints(param, out var bgp, out var wpp);
                    var m16 = leveled16Sources.GetOrCreate(wvIdx, img, bgp, wpp);
                    // The background passes yield two radii, pinhole then wide, and that order is
                    // kept in passMaps.
                    if (ch.TryGetBackgroundPasses(out var sPinhole, out var sWide))
                    {
                        // Multipass spots: the pinhole and wide background radii each get their own adaptive map.
                        var passRadii = new[] { sPinhole, sWide };
                        var passMaps = new List<byte[]>(passRadii.Length);
                        bool anyPassForeground = false;
                        foreach (int passRadius in passRadii)
                        {
                            // Each pass copies the channel with BgUse forced on and the pass
                            // radius in place of BgRadius. SpotMinAbove comes from
                            // EffectiveSpotMinAbove, and properties not listed keep their
                            // ChannelThreshold defaults.
                            var passCh = new ChannelThreshold
                            {
                                Wavelength = ch.Wavelength,
                                ThresholdRaw = ch.ThresholdRaw,
                                Thresh = ch.Thresh,
                                MaxThresh = ch.MaxThresh,
                                BgUse = true,
                                BgRadius = passRadius,
                                BgMinAbove = ch.BgMinAbove,
                                SpotMinAbove = ch.EffectiveSpotMinAbove,
                                Combine = ch.Combine, Name = ch.Name, MinArea = ch.MinArea, MaxArea = ch.MaxArea,
                                SpotCompartments = ch.SpotCompartments,
                                DenseSpots = ch.DenseSpots
                            };
                            var passMap = BuildSpotChannelForegroundMap(Settings, img, param, passCh, SpotBinning, m16, null, out int pw, out int ph);
                            // Clone: the helper may return shared storage.
                            var ownedPassMap = (byte[])passMap.Clone();
                            passMaps.Add(ownedPassMap);
                            // Foreground is tested over pw × ph bytes of the pass map.
                            anyPassForeground |= CoreImageLoader.CoreLogicMath.ContainsNonZero(ownedPassMap, pw * ph);
                        }
                        // Keep the ordered per-radius maps for measurement; the last pass is the mask carrier.
                        if (anyPassForeground)
                        {
                            // All pass maps are kept even when only one of them has foreground;
                            // when none does, the wavelength gets no entry at all.
                            adaptiveMaps[wvIdx] = passMaps;
                            result.Add((wvIdx, passMaps[passMaps.Count - 1]));
                        }
                        continue;
                    }
                    // A channel without background passes gets a single map; it is copied before
                    // it is stored because the helper's array may be shared.
                    var map16 = BuildSpotChannelForegroundMap(Settings, img, param, ch, SpotBinning, m16, null, out int mw16, out int mh16);
                    if (CoreImageLoader.CoreLogicMath.ContainsNonZero(map16, mw16 * mh16))   // a blank map never enters
                        result.Add((wvIdx, (byte[])map16.Clone()));
                }
                return result;
            }
            internal void SetAdaptiveClumps(int[] clumps) => adaptiveClumps = clumps;
        }

        /// <summary>
        /// Reads the pixels of file fi using the count n from the owning part.
        /// </summary>
        private sealed class PixelSummoner
        {
            public FileInfo fi;
            public PartRun Part;
            internal ushort[] Summon() => SummonPixels(fi, Part.n);
        }

        private sealed class ChannelGrouping
        {
            public int sepCounter;
            public string fallbackName;
            /// <summary>
            /// Worked keys: separate channels get "\0sep_1", "\0sep_2" and so on, one new key per
            /// call through the atomic counter, even from concurrent callers. " Nuclei " becomes
            /// "Nuclei", and a blank name goes to fallbackName.
            /// </summary>
            internal (string group, ChannelThreshold ch) GroupOf(ChannelThreshold ch) =>
                // Name is the user-assigned group key; an unnamed channel joins the fallback group.
                // Separate spots own a sentinel group and are evaluated independently.
                (ch.IsSeparate ? "\0sep_" + Interlocked.Increment(ref sepCounter)
                               : string.IsNullOrWhiteSpace(ch.Name) ? fallbackName : ch.Name.Trim(), ch);
        }

        private sealed class WavelengthRow
        {
            public int rowWv;
            /// <summary>
            /// Used as a predicate to pick the display parameters of the row's wavelength.
            /// </summary>
            internal bool Matches(wvDisplayParam p) => p.wvIdx == rowWv;
        }

        /// <summary>
        /// State for one pass over a field's objects. CheckedObjects indexes line up with the
        /// pass's RaftIds and Rows and with the crop arrays of CropEncoder.
        /// </summary>
        private sealed class PassRun
        {
            public SegObject.LocalBackgroundContext localBackgroundContext;
            public CellRegionOwnership ownership;
            public SegObject[] CheckedObjects;
            public FieldCommitBuffer.Pass pass;
            public int cropH;
            public int cropW;
            public double gridToSourceScaleX;
            public double gridToSourceScaleY;
            public int bmapWidth;
            public int bmapHeight;
            public PartRun Part;
            /// <summary>
            /// Parallel loop body. Its failures are recorded as problems rather than thrown, so one
            /// object cannot end the loop.
            /// </summary>
            internal void MeasureObject(SegObject obj, ParallelLoopState loopState)
            {
                try
                {
                    // Stop halts the remaining iterations once cancellation is seen; the object is
                    // left unmeasured.
                    if (CancellationPending) { loopState.Stop(); return; }
                    // Test seam, invoked before the worker enters the diagnostic session.
                    FaultInjectionForTests?.Invoke("measure", Part.xI, obj);
                    // Count this worker in the ACF diagnostic session while it measures.
                    var acfSession = AcfDiagnosticSession.Current;
                    // Entered before the inner try and exited in its finally, so the session's
                    // worker count stays balanced even when measuring throws.
                    acfSession?.EnterMeasurementWorker();
                    try
                    {
                        // Each thread uses its own extractor from the ThreadLocal, so parallel
                        // measurements do not share one.
                        var state = Part.extractorLocal.Value;
                        obj.MeasureIntensities(Part.xI, Part.Settings, Part.wvNotes, Part.pixelCache, state, Part.cWidth, false, Part.ThreshBinning,
                            Part.collarPixels, Part.CellForegroundMap, Part.Thresh.Width, Part.Thresh.Height, Part.SpotGroups, Part.cellMaskWavelengthRecipe,
                            Part.cellMaskSources, Part.cHeight, localBackgroundContext, ownership, Part.SpotBinning);
                    }
                    finally { acfSession?.ExitMeasurementWorker(); }
                    // Set only when MeasureIntensities returns without throwing. Failures recorded
                    // per stage leave the object kept but reported as incomplete, while a throw
                    // skips this line and reports it as dropped.
                    obj.PassedCheck = true;
                    if (obj.MeasurementFailures != null)
                        foreach (var (stage, ex) in obj.MeasurementFailures)
                            Part.Results.Problems.ObjectIncomplete(ObjectContext(Part.xI, Part.ChannelName, obj), stage, ex);
                }
                catch (Exception ex) { Part.Results.Problems.ObjectDropped(ObjectContext(Part.xI, Part.ChannelName, obj), "measure", ex); }
            }
            /// <summary>
            /// A three-channel 8-bit Mat with cropH rows and cropW columns.
            /// </summary>
            internal Mat CreateCropMat() => new Mat(cropH, cropW, MatType.CV_8UC3);
        }

        /// <summary>
        /// Builds the result row for one checked object. It places the object in plate micrometres
        /// and assigns a calibrated raft ID or a region ID, then writes into the pass arrays at the
        /// same index.
        /// </summary>
        private sealed class RowBuilder
        {
            public double measurementScaleX;
            public double measurementScaleY;
            public double pixelWidth_um;
            public double imagePlateOriginX_um;
            public double pixelHeight_um;
            public double imagePlateOriginY_um;
            public bool calibratedRaftGrid;
            public FIVE.FOVtoRaftID.CalibrationRafts calibrationSettings;
            public bool explicitRaftContext;
            public bool hasImageRegions;
            public SegResultFovContext resultFovContext;
            public PassRun Run;
            internal void BuildRow(int index, ParallelLoopState loopState)
            {
                // The index selects the object and also its slots in pass.RaftIds and pass.Rows,
                // so parallel iterations never write the same slot.
                SegObject obj = Run.CheckedObjects[index];
                try
                {
                    if (CancellationPending) { loopState.Stop(); return; }
                    // System-defined raft grids must stay separate from metadata raft areas. They may
                    // legitimately overlap; a region therefore never rejects an object already claimed
                    // by a calibration grid, and a grid point never supplies the region column.
                    var shapeSnapshot = obj.GetPrimaryMaskShapeFeatureSnapshot();
                    FIVE.Geometry.PointF maskCentroid = shapeSnapshot.Centroid;
                    // Worked example: with a pixel width of 0.65 µm, an origin at 1000 µm and a
                    // scaled centre X of 100, raftX_um = 0.65 × 100 + 1000 = 1065.
                    double centreX = maskCentroid.X * measurementScaleX;
                    double centreY = maskCentroid.Y * measurementScaleY;
                    double raftX_um = FusedMultiplyAdd(pixelWidth_um, centreX, imagePlateOriginX_um);
                    double raftY_um = FusedMultiplyAdd(pixelHeight_um, centreY, imagePlateOriginY_um);

                    string calibratedRaftId = "";
                    string regionId = "";

                    // Only one source applies, in priority order: calibration grid, explicit raft
                    // context, then image regions. Under a calibration grid the region ID stays
                    // empty.
                    if (calibratedRaftGrid)
                    {
                        var ret = calibrationSettings.FindRaftID_RR(
                            raftX_um,
                            raftY_um);
                        // A returned ID counts only if IsCalibratedRaftId accepts it; otherwise
                        // the raft ID stays empty.
                        if (IsCalibratedRaftId(ret?.RaftID))
                            calibratedRaftId = ret.RaftID;
                    }
                    else if (explicitRaftContext)
                    {
                        regionId = Run.Part.RaftID;   // region/context only; never an exported RaftID
                    }
                    else if (hasImageRegions)
                    {
                        // The first region containing the point wins; when none does, the region
                        // stays empty.
                        foreach (xI_RaftInfo raft in Run.Part.xI.Rafts.Values)
                        {
                            if (raft.ContainsPoint(raftX_um, raftY_um))
                            {
                                regionId = raft.RaftID;
                                break;
                            }
                        }
                    }

                    // The exported raft ID depends only on the grid flag and the calibrated ID,
                    // never on a region.
                    string raftId = BuildExportRaftId(calibratedRaftGrid, calibratedRaftId);
                    // Guards against a null part RaftID coming through the explicit-context
                    // branch.
                    string exportRegionId = regionId ?? "";

                    obj.RaftID = raftId;
                    obj.RegionID = exportRegionId;
                    Run.pass.RaftIds[index] = raftId;
                    Run.pass.Rows[index] = Run.Part.Results.BuildObjectRow(
                        resultFovContext,
                        raftId,
                        exportRegionId,
                        obj,
                        totalObjects: Run.CheckedObjects.Length,
                        nearestNeighborId: obj.NearestNeighborID,
                        nearestNeighborDist: obj.NearestNeighborDist,
                        kde48: obj.KDE_48,
                        kde96: obj.KDE_96,
                        fromWatershed: obj.FromWatershed,
                        objectEngine: Run.Part.objectEngine);
                }
                catch (Exception ex) { Run.Part.Results.Problems.ObjectDropped(ObjectContext(Run.Part.xI, Run.Part.ChannelName, obj), "row", ex); }
            }
        }

        private sealed class CropEncoder
        {
            public string clsModelPath;
            public string clsMetaPath;
            public FieldCommitBuffer.PendingCrop[] crops;
            public Mat srcMat;
            public PassRun Run;
            internal Mat EncodeCrop(int index, ParallelLoopState state, Mat dest)
            {
                // Parallel loop body; dest is the worker's reusable crop Mat, which it returns for
                // the next iteration.
                SegObject obj = Run.CheckedObjects[index];
                if (CancellationPending) { state.Stop(); return dest; }
                var shapeSnapshot = obj.GetPrimaryMaskShapeFeatureSnapshot();
                FIVE.Geometry.PointF objCentroid = shapeSnapshot.Centroid;
                _ = shapeSnapshot.Bounds;

                FIVE.Geometry.PointF objCentroidSource = objCentroid;

                // Adding 0.5 moves from a pixel index to the pixel centre before scaling; for
                // example X 10 at scale 2 gives 21.
                FIVE.Geometry.PointF centroidInSourceImage = new FIVE.Geometry.PointF(
                    (float)((objCentroidSource.X + 0.5f) * Run.gridToSourceScaleX),
                    (float)((objCentroidSource.Y + 0.5f) * Run.gridToSourceScaleY));

                SegmentationUtils.CropPlan plan = SegmentationUtils.PlanCrop(Run.bmapWidth, Run.bmapHeight, centroidInSourceImage,
                    Run.cropW, Run.cropH, DeadZone, SingleSideBudget, DualSideBudget, 0.66f);
                // Rejected crops are recorded as rejected with no buffer, and dest is returned
                // unchanged.
                if (plan.Strategy == SegmentationUtils.CropStrategy.Rejected)
                {
                    // The crop cannot be placed: the object is marked rejected and gets no image.
                    crops[index] = new FieldCommitBuffer.PendingCrop { Rejected = true };
                    return dest;
                }
                // Cleared so that, when the source rectangle is smaller than the crop, the area
                // outside the copied patch stays black.
                dest.SetTo(Scalar.All(0));
                var srcCropRect = plan.SourceRect; var dstCropRect = plan.DestOffset;
                OpenCvSharp.Rect srcRect = new OpenCvSharp.Rect(srcCropRect.X, srcCropRect.Y, srcCropRect.Width, srcCropRect.Height);
                // The destination uses the source width and height, so both sub-Mats have the same
                // size for CopyTo.
                OpenCvSharp.Rect dstRect = new OpenCvSharp.Rect(dstCropRect.X, dstCropRect.Y, srcCropRect.Width, srcCropRect.Height);
                // These sub-Mats are views into srcMat and dest; disposing them leaves the parent
                // data in place.
                using (Mat srcPatch = new Mat(srcMat, srcRect))
                using (Mat destPatch = new Mat(dest, dstRect))
                    srcPatch.CopyTo(destPatch);
                // Encoded straight away into a separate buffer per index, because dest is
                // overwritten by the worker's next object.
                Cv2.ImEncode("." + Run.Part.Settings.SaveTypeExtension_NoDot, dest, out byte[] cropBuf);
                crops[index] = new FieldCommitBuffer.PendingCrop { Buffer = cropBuf };
                return dest;
            }
        }

        /// <summary>
        /// Classifying variant of the crop pass. Each worker gets its own crop Mat, resize Mat and
        /// rented classifier session, and the result goes into the same crops array as CropEncoder.
        /// </summary>
        private sealed class CropClassifier
        {
            public int clsH;
            public int clsW;
            public VelveRia.ClassifierOnnxRunner.ClsMeta clsMeta;
            public CropEncoder Encoder;
            /// <summary>
            /// Creates one worker's state: a crop-sized Mat, a classifier-sized Mat and a session
            /// rented for the encoder's model and metadata paths.
            /// </summary>
            internal (Mat dest, Mat resized, VelveRia.ClassifierOnnxRunner.BoundSession sess) CreateWorkerState()
                => (new Mat(Encoder.Run.cropH, Encoder.Run.cropW, MatType.CV_8UC3), new Mat(clsH, clsW, MatType.CV_8UC3),
                    VelveRia.ClassifierOnnxRunner.RentBoundSession(Encoder.clsModelPath, Encoder.clsMetaPath));
            internal (Mat dest, Mat resized, VelveRia.ClassifierOnnxRunner.BoundSession sess) ClassifyCrop(int index, ParallelLoopState state, (Mat dest, Mat resized, VelveRia.ClassifierOnnxRunner.BoundSession sess) local)
            {
                SegObject obj = Encoder.Run.CheckedObjects[index];
                if (CancellationPending) { state.Stop(); return local; }
                var (dest, resized, sess) = local;
                // Cleared before planning, so a rejected crop also leaves the worker's Mat blank.
                dest.SetTo(Scalar.All(0));
                var shapeSnapshot = obj.GetPrimaryMaskShapeFeatureSnapshot();
                FIVE.Geometry.PointF objCentroid = shapeSnapshot.Centroid;

                FIVE.Geometry.PointF objCentroidSource = objCentroid;

                FIVE.Geometry.PointF centroidInSourceImage = new FIVE.Geometry.PointF(
                    (float)((objCentroidSource.X + 0.5f) * Encoder.Run.gridToSourceScaleX),
                    (float)((objCentroidSource.Y + 0.5f) * Encoder.Run.gridToSourceScaleY));
                SegmentationUtils.CropPlan plan = SegmentationUtils.PlanCrop(Encoder.Run.bmapWidth, Encoder.Run.bmapHeight, centroidInSourceImage,
                    Encoder.Run.cropW, Encoder.Run.cropH, DeadZone, SingleSideBudget, DualSideBudget, 0.66f);
                if (plan.Strategy == SegmentationUtils.CropStrategy.Rejected)
                {
                    // Rejected objects get no prediction and an empty probability row.
                    obj.PredictedClassIndex = -1;
                    obj.PredictedClassName = "Rejected";
                    obj.PredictedConfidence = 0f;
                    // The probability row for a rejected object is formatted from null
                    // probabilities.
                    var rejectedProbabilityRow = SegmentationUtils.FormatClassProbabilities(clsMeta, null);
                    Encoder.crops[index] = new FieldCommitBuffer.PendingCrop
                    {
                        Rejected = true,
                        ClassName = "Rejected",
                        ClassProbabilities = rejectedProbabilityRow
                    };
                    return local;
                }
                var srcCropRect = plan.SourceRect; var dstCropRect = plan.DestOffset;
                OpenCvSharp.Rect srcRect = new OpenCvSharp.Rect(srcCropRect.X, srcCropRect.Y, srcCropRect.Width, srcCropRect.Height);
                OpenCvSharp.Rect dstRect = new OpenCvSharp.Rect(dstCropRect.X, dstCropRect.Y, srcCropRect.Width, srcCropRect.Height);
                using (Mat srcPatch = new Mat(Encoder.srcMat, srcRect))
                using (Mat destPatch = new Mat(dest, dstRect))
                    srcPatch.CopyTo(destPatch);
                // Resize only when the crop size differs from the classifier input size.
                if (Encoder.Run.cropW == clsW && Encoder.Run.cropH == clsH) dest.CopyTo(resized);
                else Cv2.Resize(dest, resized, new OpenCvSharp.Size(clsW, clsH), 0, 0, OpenCvSharp.InterpolationFlags.Area);
                var pred = VelveRia.ClassifierOnnxRunner.ClassifyBoundFromMat(resized, sess, clsMeta);
                obj.PredictedClassIndex = pred.ClassIndex;
                obj.PredictedConfidence = pred.Confidence;
                string className;
                // Worked example: with Min_Class_Confidence 0.6 and a prediction at 0.55, the name
                // becomes UnknownFolder. PredictedClassIndex and PredictedConfidence still keep
                // the raw prediction.
                if (string.IsNullOrWhiteSpace(pred.ClassName) || pred.Confidence < Encoder.Run.Part.Min_Class_Confidence)
                {
                    obj.PredictedClassName = UnknownFolder; className = UnknownFolder;
                }
                else
                {
                    obj.PredictedClassName = pred.ClassName; className = pred.ClassName;
                }
                // Encode the crop now; the worker reuses dest for the next object.
                Cv2.ImEncode("." + Encoder.Run.Part.Settings.SaveTypeExtension_NoDot, dest, out byte[] cropBuf);
                // The stored confidence is the raw prediction, even when the class name was
                // replaced by UnknownFolder.
                Encoder.crops[index] = new FieldCommitBuffer.PendingCrop
                {
                    Buffer = cropBuf, ClassName = className, Confidence = pred.Confidence,
                    ClassProbabilities = SegmentationUtils.FormatClassProbabilities(clsMeta, pred.Probabilities)
                };
                return local;
            }
        }
    }
}
