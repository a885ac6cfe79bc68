/*
 * Runs segmentation for one plate and writes its text outputs, handling cancellation, failure and
 * process-wide locking around the shared Segmentation engine. RunPlate takes a static gate and
 * clears the Seg working folders afterwards, then RunPlateCore validates the request and adjusts
 * the crop settings. It then picks the Well/FOV work items, prepares an automatic settings preview
 * and runs Segmentation.RunSegmentation. On success it exports objects, histogram, aggregations,
 * DI and spots in a fixed order, checking for cancellation between steps. On a fatal error or
 * cancellation it writes a _partial copy of whatever results exist; both paths delete the results'
 * spill files before leaving.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;

namespace FiveAvalonia.Services;

/// <summary>
/// Holds no per-run state apart from the annotation importer, so one instance can serve several
/// runs; the static gate serialises them.
/// </summary>
public sealed class SegmentationRunService
{
    // A process-wide gate keeps another worker from entering Segmentation while a run,
    // including its folder cleanup, is still in progress.
    private static readonly SemaphoreSlim SegmentationStateGate = new(1, 1);
    /// <summary>
    /// Used only after a successful export, to turn the SegObjects file into ImageCheck XML points
    /// for the annotation folder.
    /// </summary>
    private readonly SegObjectsAnnotationService _segObjectsAnnotations;

    /// <summary>
    /// The parameterless constructor builds its own SegObjectsAnnotationService; pass one in to
    /// share or replace the importer.
    /// </summary>
    public SegmentationRunService()
        : this(new SegObjectsAnnotationService())
    {
    }

    public SegmentationRunService(SegObjectsAnnotationService segObjectsAnnotations)
    {
        _segObjectsAnnotations = segObjectsAnnotations ?? throw new ArgumentNullException(nameof(segObjectsAnnotations));
    }

    /// <summary>
    /// Returns null when there is no crop settings object or neither classifier field is filled in,
    /// otherwise one of three status strings; it only inspects settings and files and does not
    /// change them.
    /// </summary>
    public static string? GetClassificationStateMessage(CropImageSettings? crop)
    {
        if (crop == null)
        {
            return null;
        }

        var hasModel = !string.IsNullOrWhiteSpace(crop.Seg_Classification_Model);
        var hasMetadata = !string.IsNullOrWhiteSpace(crop.Seg_Classification_Metadata);
        if (!hasModel && !hasMetadata)
        {
            return null;
        }

        // Having only one of model or metadata set also lands here, because
        // HasValidClassifierFiles needs both paths non-blank and both files present; for example,
        // model set and metadata blank gives the not-found message.
        if (!HasValidClassifierFiles(crop))
        {
            return "Classification was requested, but the model/meta file was not found. " +
                   "Segmentation will run without classification.";
        }

        // Classification also depends on SaveCroppedImages, so valid classifier files alone are
        // reported as not running when cropped images are not saved.
        if (!crop.SaveCroppedImages)
        {
            return "Classification model/meta are valid, but Save Cropped Images is off; " +
                   "matching FormMain behavior, segmentation classification will not run.";
        }

        return "Segmentation classification enabled: " +
               Path.GetFileName(crop.Seg_Classification_Model);
    }

    /// <summary>
    /// Public entry point: a null request fails at once, before the gate is taken; everything else
    /// runs inside the exclusive section.
    /// </summary>
    public SegmentationPlateRunResult RunPlate(SegmentationPlateRunRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The cancellation token also applies to waiting for the gate, so a job cancelled while
        // queued behind another run never starts.
        return RunWithExclusiveSegmentationState(request.CancellationToken, () => RunPlateCore(request));
    }

    private SegmentationPlateRunResult RunPlateCore(SegmentationPlateRunRequest request)
    {
        // These checks run inside the gate, so a rejected request still triggers the Seg folder
        // cleanup in RunWithSegFolderCleanup.
        if (request.ImageParts == null || request.ImageParts.Count == 0)
        {
            throw new InvalidOperationException("No FOV or raft image groups were available for Seg/DI.");
        }

        if (request.CropSettings == null)
        {
            throw new ArgumentNullException(nameof(request.CropSettings));
        }

        if (request.WvNotes == null)
        {
            throw new ArgumentNullException(nameof(request.WvNotes));
        }

        if (request.Worker == null)
        {
            throw new ArgumentNullException(nameof(request.Worker));
        }

        if (request.AnnotationFolder == null)
        {
            throw new ArgumentNullException(nameof(request.AnnotationFolder));
        }

        var crop = request.CropSettings;
        var annotationFolder = request.AnnotationFolder;
        // Seg can change the baseline used for DI from the WV settings, so it
        // must resolve any DIBaselineWell aliases immediately before running.
        crop.WellDictionary_Refresh_FromString();
        // A bin factor of 0 is replaced with 2; any other value is kept. The change is made on the
        // caller's settings object, so it persists after the run.
        if (crop.SegDI_BinFactor == 0)
        {
            crop.SegDI_BinFactor = 2;
        }
        // Applied to the shared crop object before spot reporting and the run, so both see the
        // adjusted output policy.
        Segmentation.ApplyDegenerationIndexOnlyOutputPolicy(crop, request.WvNotes!);

        ReportSpotDetectionState(request.Worker, crop, request.WvNotes!);

        // The resolved groups may be a different dictionary from request.ImageParts, so the
        // reference comparison detects when the grouping was replaced and the user is told the
        // work-item count.
        var fovImageParts = ResolveFovImageParts(request);
        if (request.UseRafts || !ReferenceEquals(fovImageParts, request.ImageParts))
        {
            Segmentation.ReportProgress(
                request.Worker,
                0,
                $"Segmentation using {fovImageParts.Count} Well/FOV work item(s); raft IDs are assigned per object.");
        }

        // Plate ID fallback order: PlateID of whichever group ConcurrentDictionary enumerates
        // first, then the annotation folder's PlateID, then "Plate". This ID names every output
        // file.
        var resultsPlateID = fovImageParts.Values.FirstOrDefault()?.PlateID ?? annotationFolder.PlateID ?? "Plate";
        // The preview is prepared before the run starts, and the callback below writes it only
        // when RunSegmentation supplies a metadata path.
        var automaticPreview = PrepareAutomaticSettingsPreview(request);
        SegResults results;
        try
        {
            // The prepared preview is captured by the lambda, so its PNGs are written from inside
            // the run without another preview pass.
            results = Segmentation.RunSegmentation(
                false,
                request.Start,
                fovImageParts,
                crop,
                request.WvNotes!,
                request.ImageQueue!,
                request.Worker,
                request.Batch,
                request.BatchPlateCount,
                metadataPath => WritePreparedSettingsPreviewArtifacts(request, metadataPath, automaticPreview));
        }
        catch (Exception) when (!crop.OnlyForRegionAssignment)
        {
            // A run that aborts before the normal export still writes what it has, and must not
            // strand its spill files in the temp folder.
            WritePartialTextData(Segmentation.LastRunResults, Segmentation.TextDataFolder, resultsPlateID, request, reason: "a fatal error");
            // The bare throw rethrows the original exception with its stack trace.
            // Region-assignment runs fail the exception filter, so they skip the partial export
            // and propagate directly.
            throw;
        }

        // Cancellation can arrive while RunSegmentation returns normally, so it is checked here
        // before any full export is attempted.
        if (IsCancellationRequested(request))
        {
            if (!crop.OnlyForRegionAssignment)
            {
                WritePartialTextData(results, Segmentation.TextDataFolder, resultsPlateID, request, reason: "cancellation");
            }

            // Runs after the partial export so that data is saved first; it always throws here,
            // from whichever of the two cancellation sources is set.
            ThrowIfCancellationRequested(request);
        }

        Segmentation.ReportProgress(request.Worker, 100, $"{results.ProcessedCount} files processed. Writing output files...");
        // Region-assignment runs write nothing to TextData: the result points at the Regions
        // folder, with the region flag set to true.
        if (crop.OnlyForRegionAssignment)
        {
            var regionsFolder = Segmentation.RegionsFolder;
            var regionRunMessage = $"{results.ProcessedCount} files processed for region assignment in {(DateTime.Now - request.Start).TotalMinutes:0.0} minutes. Regions folder: {regionsFolder}{IncompleteNote(results)}";
            // The summary, including the INCOMPLETE note read from results.Problems, is built
            // before the spill files are cleaned up.
            results.CleanupSpillFiles();
            return new SegmentationPlateRunResult(resultsPlateID, results.ProcessedCount, regionsFolder, true, regionRunMessage);
        }

        var textFolder = Segmentation.TextDataFolder;
        var segObjectsResultPath = Path.Combine(textFolder, Segmentation.NameObj(resultsPlateID));
        // A null path means "do not export"; the histogram path depends on ExportHistogram and the
        // spots path on ShouldExportSpots.
        var binsPath = crop.ExportHistogram ? Path.Combine(textFolder, Segmentation.NameBins(resultsPlateID)) : null;
        var spotsPath = Segmentation.ShouldExportSpots(crop, request.WvNotes) ? Path.Combine(textFolder, Segmentation.NameSpots(resultsPlateID)) : null;
        // With a histogram, objects and bins are written in one combined call with a progress
        // reporter for each file; without one, only objects are exported.
        if (binsPath != null)
        {
            results.ExportObjectsAndHistogram(
                segObjectsResultPath,
                binsPath,
                CreateLargeExportProgress(results, request.Worker, "SegObjectsResult"),
                CreateLargeExportProgress(results, request.Worker, "Histogram"));
        }
        else
        {
            results.ExportObjects(
                segObjectsResultPath,
                CreateLargeExportProgress(results, request.Worker, "SegObjectsResult"));
        }

        // Cancellation is checked after each large export step, so a cancelled run stops between
        // files instead of part-way through later ones.
        ThrowIfCancellationRequested(request);
        // The objects file can be missing when no object rows were produced; in that case the
        // annotation import is skipped.
        if (File.Exists(segObjectsResultPath))
        {
            Segmentation.ReportProgress(request.Worker, 100, $"Writing Objects File Finished: {results.ResultsCount} object row(s).");
            // A failed import does not stop the run; its report is only passed to the progress
            // message.
            var objectAnnotationImport = _segObjectsAnnotations.ImportFromSegObjectsFile(annotationFolder, segObjectsResultPath);
            Segmentation.ReportProgress(
                request.Worker,
                100,
                objectAnnotationImport.Success
                    ? $"ImageCheck XML from SEG classifier: {objectAnnotationImport.PointsWritten} point(s), {objectAnnotationImport.WellsWritten} well(s)."
                    : "ImageCheck XML from SEG classifier skipped: " + objectAnnotationImport.Report);
        }
        else
        {
            Segmentation.ReportProgress(request.Worker, 100, "Writing Objects File Finished: no object rows were generated, so no SegObjsCell file was written.");
        }

        if (crop.ExportHistogram)
        {
            Segmentation.ReportProgress(request.Worker, 100, "Writing Histogram Finished.");
        }

        // Aggregations and DI are exported on every non-region run, whether or not any object rows
        // were produced.
        results.ExportAggregations(Path.Combine(textFolder, Segmentation.NameAgg(resultsPlateID)));
        ThrowIfCancellationRequested(request);
        Segmentation.ReportProgress(request.Worker, 100, "Writing Agg File Finished.");
        results.ExportDIs(Path.Combine(textFolder, Segmentation.NameDI(resultsPlateID)));
        ThrowIfCancellationRequested(request);
        Segmentation.ReportProgress(request.Worker, 100, "Writing DI File Finished.");
        // Only the spots file is checked for existence afterwards, to tell a written file apart
        // from a run with no spot rows.
        if (spotsPath != null)
        {
            results.ExportSpots(
                spotsPath,
                CreateSpotExportProgress(results, request.Worker, "SegSpots"));
            ThrowIfCancellationRequested(request);
            Segmentation.ReportProgress(
                request.Worker,
                100,
                File.Exists(spotsPath)
                    ? $"Writing Spots File Finished: {results.SpotsCount} spot row(s)."
                    : "Writing Spots File Finished: no spot rows were generated.");
        }

        // Elapsed minutes are measured from request.Start, which covers queueing and preview time
        // as well as the export; a run of 90 seconds shows as 1.5.
        var runMessage = $"{results.ProcessedCount} files in {(DateTime.Now - request.Start).TotalMinutes:0.0} minutes. Output folder: {textFolder}{IncompleteNote(results)}";
        results.CleanupSpillFiles();
        return new SegmentationPlateRunResult(resultsPlateID, results.ProcessedCount, textFolder, false, runMessage);
    }

    /// <summary>
    /// Picks a single FOV image and its segmentation preview to save as PNGs. It returns null when
    /// display parameters, a tracing or the folder's wells are missing, and also on any exception,
    /// so a preview problem never stops the run.
    /// </summary>
    private static SegmentationSettingsPreviewChoice? PrepareAutomaticSettingsPreview(
        SegmentationPlateRunRequest request)
    {
        try
        {
            var wv1 = request.WvNotes?.DisplayParams;
            var selectedTracing = wv1?.Tracings?.FirstOrDefault();
            if (wv1 == null || selectedTracing == null || request.AnnotationFolder?.XDCE?.Wells == null)
            {
                return null;
            }

            SegmentationAutomaticPreviewSource? source = null;
            var selectedEngine = default(SegmentationObjectEngine);
            // Engine selection only applies when the request names no preferred image. The order
            // is neural network if configured, then adaptive Otsu, then Dense for LegacyDense
            // splitting, otherwise Core.
            if (request.PreferredPreviewImage == null)
            {
                selectedEngine = NeuralObjectSegmentation.IsConfigured(request.CropSettings)
                    ? SegmentationObjectEngine.NeuralNetwork
                    : request.CropSettings.AdaptiveOtsuMode
                        ? SegmentationObjectEngine.AdaptiveOtsu
                        : NuclearSplitting.Resolve(request.CropSettings) == NuclearSplittingAlgorithm.LegacyDense
                            ? SegmentationObjectEngine.Dense
                            : SegmentationObjectEngine.Core;
                // For a non-Core engine the search is limited to images that would actually be
                // handled by that engine, so the preview reflects it.
                if (selectedEngine != SegmentationObjectEngine.Core)
                {
                    source = SegmentationSettingsPreviewArtifactService.FindAutomaticPreviewSource(
                        request.AnnotationFolder.XDCE!.Wells,
                        selectedTracing.wvIdx,
                        image => Segmentation.ResolveObjectEngine(request.CropSettings, image) == selectedEngine);
                }
            }

            // Used when there is a preferred image, when the engine is Core, or when the
            // engine-specific search found nothing.
            source ??= SegmentationSettingsPreviewArtifactService.FindPreviewSource(
                request.AnnotationFolder.XDCE!.Wells,
                selectedTracing.wvIdx,
                request.PreferredPreviewImage);
            if (source == null)
            {
                return null;
            }

            var imageQueue = request.ImageQueue;
            // A queue created here is disposed in the finally block; a queue supplied by the
            // caller is left for the caller to dispose.
            var ownsImageQueue = imageQueue == null;
            imageQueue ??= new ImageQueue();
            try
            {
                var segmentationService = new SegmentationDIService();
                var selectedPreview = segmentationService.PreviewSegmentation(
                    request.CropSettings,
                    wv1!,
                    source.Image,
                    source.Well,
                    imageQueue,
                    preparePreProcess: true);
                var selectedChoice = new SegmentationSettingsPreviewChoice(source.Image, selectedPreview);
                // When the first preview needs no wider search, it is used as is and no other FOVs
                // are segmented.
                if (!SegmentationSettingsPreviewArtifactService.ShouldSearchWell(selectedPreview))
                {
                    return selectedChoice;
                }

                // Candidate FOVs are taken only from the Well of the displayed FOV.
                var spatialCandidates = new List<XDCE_Image>();
                // Candidates share the tracing wavelength and time point of the source image but
                // come from other FOVs of the same well.
                foreach (var image in source.Well.Images)
                {
                    if (image != null &&
                        image.wavelength == selectedTracing.wvIdx &&
                        image.TimeSeriesOrder == source.Image.TimeSeriesOrder &&
                        image.FOV != source.Image.FOV)
                    {
                        spatialCandidates.Add(image);
                    }
                }

                // Sorting by FOV together with seenFov keeps only the first image for each FOV
                // number, and never the source FOV itself.
                spatialCandidates.Sort((left, right) => left.FOV.CompareTo(right.FOV));
                var candidates = new List<SegmentationSettingsPreviewChoice>();
                var seenFov = new HashSet<int> { source.Image.FOV };
                foreach (var image in spatialCandidates)
                {
                    if (!seenFov.Add(image.FOV))
                    {
                        continue;
                    }

                    // A candidate that fails to preview is logged and dropped, so one bad image
                    // does not block the choice among the rest.
                    try
                    {
                        var preview = segmentationService.PreviewSegmentation(
                            request.CropSettings,
                            wv1!,
                            image,
                            source.Well,
                            imageQueue,
                            preparePreProcess: false);
                        candidates.Add(new SegmentationSettingsPreviewChoice(image, preview));
                    }
                    catch (Exception exception)
                    {
                        Trace.WriteLine($"[Automatic segmentation settings preview] FOV {image.FOV} skipped: {exception.Message}");
                    }
                }

                // Identity is compared with ReferenceEquals, because ChooseRepresentative returns
                // one of the choice objects it was given.
                var choice = SegmentationSettingsPreviewArtifactService.ChooseRepresentative(selectedChoice, candidates);
                if (ReferenceEquals(choice, selectedChoice))
                {
                    return selectedChoice;
                }

                // Candidates were previewed with preparePreProcess false, so the chosen one is
                // previewed again with it set to true before its PNGs are written.
                var choisePreview = segmentationService.PreviewSegmentation(
                    request.CropSettings,
                    wv1!,
                    choice.Image,
                    source.Well,
                    imageQueue,
                    preparePreProcess: true);
                return new SegmentationSettingsPreviewChoice(choice.Image, choisePreview);
            }
            finally
            {
                if (ownsImageQueue)
                {
                    imageQueue.Dispose();
                }
            }
        }
        catch (Exception exception)
        {
            // Progress 0 is reported because this happens before segmentation starts; returning
            // null just means the later callback writes nothing.
            Segmentation.ReportProgress(
                request.Worker,
                0,
                "Segmentation preview PNGs could not be prepared: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Called back by RunSegmentation with the metadata path. A missing preview or existing PNGs
    /// are skipped, and write errors are reported without stopping segmentation.
    /// </summary>
    private static void WritePreparedSettingsPreviewArtifacts(
        SegmentationPlateRunRequest request,
        string metadataPath,
        SegmentationSettingsPreviewChoice? preview)
    {
        if (preview == null)
        {
            return;
        }

        try
        {
            // Skips writing when every preview file already exists for this metadata path, so
            // existing PNGs are not overwritten.
            if (SegmentationSettingsPreviewArtifactService.AllPreviewArtifactsExist(metadataPath))
            {
                return;
            }

            var writtenPath = SegmentationSettingsPreviewArtifactService.Write(
                metadataPath,
                preview,
                request.CropSettings);
            Segmentation.ReportProgress(
                request.Worker,
                0,
                $"Saved segmentation preview PNGs for {preview.Image.WellLabel}, FOV {preview.Image.FOV}: {writtenPath}");
        }
        catch (Exception exception)
        {
            Segmentation.ReportProgress(
                request.Worker,
                0,
                "Segmentation will continue, but its preview PNGs could not be saved: " + exception.Message);
        }
    }

    /// <summary>
    /// The gate is static, so this serialises across all instances of the service in the process,
    /// not just one.
    /// </summary>
    internal static T RunWithExclusiveSegmentationState<T>(
        CancellationToken cancellationToken,
        Func<T> run)
    {
        // Serialise all owners of the legacy process-wide segmentation state. The
        // cleanup below therefore cannot remove log/data files used by another job.
        SegmentationStateGate.Wait(cancellationToken);
        // Wait is outside the try block, so if it is cancelled and throws, Release is not called
        // for a slot that was never taken.
        try
        {
            return RunWithSegFolderCleanup(run);
        }
        finally
        {
            SegmentationStateGate.Release();
        }
    }

    /// <summary>
    /// Whatever run returns or throws is passed on unchanged; the folder clear in finally happens
    /// after it and before the gate is released.
    /// </summary>
    internal static T RunWithSegFolderCleanup<T>(Func<T> run)
    {
        try
        {
            return run();
        }
        finally
        {
            // Clear the Seg working folders whether segmentation finished, was cancelled or failed part-way.
            Segmentation.ClearSegFolders();
        }
    }

    /// <summary>
    /// Returns an empty string when there are no problems, so the summary line ends right after the
    /// output folder path.
    /// </summary>
    private static string IncompleteNote(SegResults results)
    {
        // A finished result is still degraded if some problems were recorded; say so in the
        // one-line Segmentation summary rather than relying solely on the shared problem file.
        if (!results.Problems.Any)
        {
            return "";
        }

        return $" INCOMPLETE: {results.Problems.Summary}; see Seg_Problems.txt in the run folder.";
    }

    /// <summary>
    /// Keeps the request's groups when not using rafts and no image appears twice. Otherwise it
    /// prefers the folder's WellFOV_Dict, and only then collapses the images into unique FOVs
    /// itself.
    /// </summary>
    private static ConcurrentDictionary<string, XDCE_ImageGroup> ResolveFovImageParts(
        SegmentationPlateRunRequest request)
    {
        if (!request.UseRafts && !HasDuplicateImageReferences(request.ImageParts))
        {
            return request.ImageParts;
        }

        // An empty or missing folder dictionary falls through to collapsing instead of producing
        // an empty work list.
        var folderGroups = request.AnnotationFolder.XDCE?.WellFOV_Dict;
        if (folderGroups != null && folderGroups.Count > 0)
        {
            return folderGroups;
        }

        // If collapsing yields nothing, for example because no group has images, the original
        // parts are used so the later run still gets input.
        var collapsed = CollapseToUniqueFovs(request.ImageParts, request.AnnotationFolder);
        return collapsed.Count > 0 ? collapsed : request.ImageParts;
    }

    /// <summary>
    /// Groups whose Images are null count as empty. The first identity seen a second time (compared
    /// case-insensitively) returns true.
    /// </summary>
    private static bool HasDuplicateImageReferences(ConcurrentDictionary<string, XDCE_ImageGroup> imageParts)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in imageParts.Values.SelectMany(group => group.Images ?? Enumerable.Empty<XDCE_Image>()))
        {
            if (!seen.Add(ImageIdentity(image)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds one Field-level group per FOV. Each image goes in only once, keyed by WellField, or
    /// by WellLabel and the one-based FOV when WellField is blank.
    /// </summary>
    private static ConcurrentDictionary<string, XDCE_ImageGroup> CollapseToUniqueFovs(
        ConcurrentDictionary<string, XDCE_ImageGroup> imageParts,
        INCELL_Folder annotationFolder)
    {
        var fovs = new ConcurrentDictionary<string, XDCE_ImageGroup>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in imageParts.Values.SelectMany(group => group.Images ?? Enumerable.Empty<XDCE_Image>()))
        {
            if (!seen.Add(ImageIdentity(image)))
            {
                continue;
            }

            // Example: with a blank WellField, WellLabel "B03" and zero-based FOV 0, the key is
            // "B03.1".
            var fieldName = string.IsNullOrWhiteSpace(image.WellField)
                ? $"{image.WellLabel}.{image.FOV + 1}"
                : image.WellField!;
            // GetOrAdd creates the group only for the first image of a field; later images with
            // the same key are added to that same group.
            fovs.GetOrAdd(fieldName, key =>
            {
                var group = new XDCE_ImageGroup
                {
                    FilePath = ((XDCE_ImageGroup?)image.Parent)?.FilePath ?? ""
                };
                group.FolderPath = ((XDCE_ImageGroup?)image.Parent)?.FolderPath ?? annotationFolder.FullPath ?? "";
                group.Level = "Field";
                group.NameAtLevel = key;
                group.ParentFolder = annotationFolder;
                return group;
            }).Add(image, true);
        }

        return fovs;
    }

    /// <summary>
    /// Two images count as the same when plate, well, FOV, wavelength, time order and file name all
    /// match; a null file name is treated as empty.
    /// </summary>
    private static string ImageIdentity(XDCE_Image image)
    {
        var fileName = image.FileName ?? "";
        return $"{image.PlateID}|{image.WellLabel}|{image.FOV}|{image.wavelength}|{image.TimeSeriesOrder}|{fileName}";
    }

    /// <summary>
    /// Either the token or the BackgroundWorker's CancellationPending stops the run; the worker
    /// case throws OperationCanceledException carrying the request token.
    /// </summary>
    private static void ThrowIfCancellationRequested(SegmentationPlateRunRequest request)
    {
        request.CancellationToken.ThrowIfCancellationRequested();
        if (request.Worker.CancellationPending)
        {
            throw new OperationCanceledException(request.CancellationToken);
        }
    }

    /// <summary>
    /// Same two sources as above, checked without throwing, so the partial export can run before
    /// the exception is raised.
    /// </summary>
    private static bool IsCancellationRequested(SegmentationPlateRunRequest request)
    {
        return request.CancellationToken.IsCancellationRequested || request.Worker.CancellationPending;
    }

    /// <summary>
    /// Best-effort export of whatever was processed before an abort or cancellation, written
    /// with a <c>_partial</c> marker so a cancelled run is distinguishable from a complete one.
    /// Any failure is swallowed: the original abort/cancellation is what must propagate.
    /// </summary>
    private static void WritePartialTextData(SegResults results, string textFolder, string plateId, SegmentationPlateRunRequest request, string reason)
    {
        try
        {
            // An early return still reaches the finally block, which is why it uses a
            // null-conditional call on results.
            if (results == null || string.IsNullOrWhiteSpace(textFolder))
            {
                return;
            }

            // The partial export may run before the normal TextData folder was ever created, so
            // the directory is created here.
            Directory.CreateDirectory(textFolder);
            results.ExportObjects(
                Path.Combine(textFolder, PartialName(Segmentation.NameObj(plateId))),
                CreateLargeExportProgress(results, request.Worker, "partial SegObjectsResult"));
            // Partial histograms go through ExportBinIntensities alone, unlike the combined
            // object-and-histogram export used on success.
            if (request.CropSettings.ExportHistogram)
            {
                results.ExportBinIntensities(
                    Path.Combine(textFolder, PartialName(Segmentation.NameBins(plateId))),
                    CreateLargeExportProgress(results, request.Worker, "partial Histogram"));
            }

            results.ExportAggregations(Path.Combine(textFolder, PartialName(Segmentation.NameAgg(plateId))));
            results.ExportDIs(Path.Combine(textFolder, PartialName(Segmentation.NameDI(plateId))));
            if (Segmentation.ShouldExportSpots(request.CropSettings, request.WvNotes))
            {
                results.ExportSpots(
                    Path.Combine(textFolder, PartialName(Segmentation.NameSpots(plateId))),
                    CreateSpotExportProgress(results, request.Worker, "partial SegSpots"));
            }

            Segmentation.ReportProgress(request.Worker, 100, $"Run stopped by {reason}: wrote PARTIAL TextData ({results.ResultsCount} object row(s)) with a _partial suffix in {textFolder}.");
        }
        catch (Exception exception)
        {
            Trace.WriteLine("[Segmentation] partial TextData export failed: " + exception.Message);
        }
        finally
        {
            // Also drop the aborted/cancelled run's spill files, which the normal export path
            // would otherwise have cleaned up.
            results?.CleanupSpillFiles();
        }
    }

    /// <summary>
    /// Inserts the "_partial" marker before the original extension of a file name.
    /// </summary>
    private static string PartialName(string fileName)
    {
        // Example: "Plate1_Obj.txt" becomes "Plate1_Obj_partial.txt". Any directory part of the
        // input is dropped, so callers pass bare names and combine them afterwards.
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        return stem + "_partial" + extension;
    }

    /// <summary>
    /// Returns null when results are null or have no intermediate dump, so row-level progress is
    /// reported only for dumped, larger exports.
    /// </summary>
    private static Action<int, int> CreateLargeExportProgress(
        SegResults results,
        BackgroundWorker worker,
        string fileLabel)
    {
        if (results == null || !results.HasIntermediateDump)
        {
            return null;
        }

        // The percentage is fixed at 100 because these messages come after segmentation finished;
        // only the text shows row progress.
        return (completedRows, totalRows) =>
            Segmentation.ReportProgress(
                worker,
                100,
                $"Writing {fileLabel}: {completedRows:N0} / {totalRows:N0} object row(s)...");
    }

    /// <summary>
    /// Same as CreateLargeExportProgress, but the message counts spot rows instead of object rows.
    /// </summary>
    private static Action<int, int> CreateSpotExportProgress(
        SegResults results,
        BackgroundWorker worker,
        string fileLabel)
    {
        if (results == null || !results.HasIntermediateDump)
        {
            return null;
        }

        return (completedRows, totalRows) =>
            Segmentation.ReportProgress(
                worker,
                100,
                $"Writing {fileLabel}: {completedRows:N0} / {totalRows:N0} spot row(s)...");
    }

    /// <summary>
    /// Both paths must be non-blank and both files must exist; the file checks run only after the
    /// blank checks have passed.
    /// </summary>
    private static bool HasValidClassifierFiles(CropImageSettings crop)
    {
        return !string.IsNullOrWhiteSpace(crop.Seg_Classification_Model) &&
               !string.IsNullOrWhiteSpace(crop.Seg_Classification_Metadata) &&
               File.Exists(crop.Seg_Classification_Model) &&
               File.Exists(crop.Seg_Classification_Metadata);
    }

    /// <summary>
    /// Reports nothing unless spots will be exported, so the message matches the later spots export
    /// decision.
    /// </summary>
    private static void ReportSpotDetectionState(
        BackgroundWorker worker,
        CropImageSettings crop,
        INCELL_WV_Notes wvNotes)
    {
        if (!Segmentation.ShouldExportSpots(crop, wvNotes))
        {
            return;
        }

        // The raw threshold text is preferred, trimmed, and the numeric value is shown only when
        // no raw text was kept.
        var thresholdText = string.IsNullOrWhiteSpace(crop.Spot_Detection_Threshold_Raw)
            ? crop.Spot_Detection_Threshold.ToString()
            : crop.Spot_Detection_Threshold_Raw.Trim();
        var spotName = Segmentation.ResolveSpotName(crop, wvNotes);
        Segmentation.ReportProgress(
            worker,
            0,
            $"Spot detection enabled: {spotName}, WV{crop.Spot_Detection_Wavelength}, threshold {thresholdText}, area {crop.Spot_Min_Area}-{crop.Spot_Max_Area} px, export automatic.");
    }
}
