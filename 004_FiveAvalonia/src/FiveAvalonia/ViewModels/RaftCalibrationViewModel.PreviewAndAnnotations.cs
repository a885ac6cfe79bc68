/*
 * Builds the four-tile segmentation preview, turns the clipping text inputs into a ClippingConfig,
 * keeps wavelength notes in step with wavelength rows, tracks export progress and cancellation,
 * and runs the annotation report, import, check and save commands. ShowPreviewBuffers rebuilds
 * Tiles and picks the overlay buffers and draw commands. It then calls AddPreviewTile with indices
 * 0 to 3, and each index selects a pooled bitmap slot and a zoom key. The export helpers share
 * _exportCts: BeginExport replaces it, CancelExport signals it, and EndExport disposes it only
 * while it is still current. The annotation commands first check for a loaded Folder, run their
 * heavy work inside Task.Run, resume on the captured context, and refresh caches and tiles only on
 * success.
 */
using System.Globalization;
using System.Linq;
using FIVE;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using System.IO.Compression;
using DORNEVIA;
using DORNEVIA.Seg;
using static DORNEVIA.MasksHelper;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Replaces every tile with the four stages of a segmentation result. A fullscreen view is
    /// handled by whether a preview is already showing: if it is, the fullscreen tile is rebuilt
    /// after the new tiles are added; if not, fullscreen is dropped and the label shown before the
    /// preview is saved in _fullSizeLabelBeforePreview.
    /// </summary>
    private void ShowPreviewBuffers(
        SegmentationPreviewResult result,
        string title,
        XDCE_Image? sourceImage = null)
    {
        string? fullSizePreviewLabel = null;
        // The fullscreen label must be captured before Tiles.Clear, because the restore step below
        // matches tiles by label.
        if (IsFullscreen)
        {
            if (_segmentationPreviewActive)
            {
                fullSizePreviewLabel = FullscreenTile?.Label;
            }
            else
            {
                _fullSizeLabelBeforePreview = FullscreenTile?.Label ?? string.Empty;
                IsFullscreen = false;
                FullscreenTile = null;
            }
        }

        Tiles.Clear();
        _lastSegmentationPreviewResult = result;
        _lastSegmentationPreviewTitle = title;
        _lastSegmentationPreviewSourceImage = sourceImage;
        bool showOverlay = SegmentationPreviewOverlayEnabled;
        // Rejected objects are drawn only when ShowRejectedSegmentationObjects is on. They are
        // appended both to the original tile's commands and to the fourth tile's overlay commands.
        IReadOnlyList<DrawCommand>? rejectedCommandsForOverlay = ShowRejectedSegmentationObjects ? result.RejectedCommands : null;
        IReadOnlyList<DrawCommand>? originalCommandsForOverlay = WithRejected(result.OriginalCommands, rejectedCommandsForOverlay);
        // The combined mask that includes rejected objects replaces result.Fourth only when the
        // overlay is on, rejected objects are shown, and the result actually carries
        // FourthWithRejected. The tile title then gains " | Red: rejected".
        bool useRejectedMask = showOverlay && ShowRejectedSegmentationObjects && result.FourthWithRejected != null;
        // With the overlay off, the fourth tile repeats the original image with the original
        // commands and title, and spot labels, details and assignments are all null.
        ImageBuffer fourthBufferForOverlay = showOverlay
            ? (useRejectedMask ? result.FourthWithRejected! : result.Fourth)
            : result.Original;
        IReadOnlyList<DrawCommand>? fourthCommandsForOverlay = showOverlay
            ? WithRejected(result.FourthCommands, rejectedCommandsForOverlay)
            : originalCommandsForOverlay;
        string fourthTitle = showOverlay
            ? (useRejectedMask ? result.FourthTileTitle + " | Red: rejected" : result.FourthTileTitle)
            : result.OriginalTileTitle;
        IReadOnlyList<SpotPreviewDetail>? spotDetails = showOverlay ? result.SpotDetails : null;
        // Spot labels are rebuilt from the details so that only compartments whose marker toggles
        // are on are drawn.
        IReadOnlyList<DrawCommand>? spotLabelCommands = showOverlay ? BuildVisibleSpotLabelCommands(spotDetails, result.FourthSpotLabelCommands) : null;
        IReadOnlyList<DrawCommand>? spotAssignmentCommands = showOverlay ? result.FourthSpotAssignmentCommands : null;
        SpotPreviewPrimaryLabel = string.IsNullOrWhiteSpace(result.SpotPrimaryLabel) ? "Primary" : result.SpotPrimaryLabel;
        // The spot label controls are enabled when there is either a detail list or a precomputed
        // label list, provided the overlay is on.
        SpotPreviewLabelsAvailable = showOverlay && ((spotDetails != null && spotDetails.Count > 0) || (result.FourthSpotLabelCommands != null && result.FourthSpotLabelCommands.Count > 0));
        SpotAssignmentsAvailable = showOverlay && spotAssignmentCommands != null && spotAssignmentCommands.Count > 0;
        SelectedSpotPreviewText = string.Empty;

        AddPreviewTile(result.OriginalTileTitle, 0, result.Original, originalCommandsForOverlay, sourceImage,
            syntheticDrawCommands: result.OriginalSyntheticCommands);
        AddPreviewTile(result.ThresholdTileTitle, 1, result.Thresholded, result.ThresholdCommands, sourceImage);
        AddPreviewTile(result.SecondaryTileTitle, 2, result.Secondary, result.SecondaryCommands, sourceImage,
            syntheticDrawCommands: result.SecondarySyntheticCommands);
        AddPreviewTile(fourthTitle, 3, fourthBufferForOverlay, fourthCommandsForOverlay, sourceImage,
            spotLabelCommands: spotLabelCommands,
            spotDetails: spotDetails,
            spotAssignmentCommands: spotAssignmentCommands);

        // If a preview was already fullscreen, the tile with the same label is restored. If none
        // matches, the first tile that has an image is used. When neither exists, fullscreen turns
        // off.
        if (fullSizePreviewLabel != null)
        {
            var restoredTile = Tiles.FirstOrDefault(t => t.Label == fullSizePreviewLabel) ?? Tiles.FirstOrDefault(t => t.HasImage);
            FullscreenTile = restoredTile == null ? null : CreateFullscreenTile(restoredTile);
            IsFullscreen = FullscreenTile != null;
        }

        _segmentationPreviewActive = true;
        OnPropertyChanged(nameof(CanCycleLockedPreview));
        // The overlay toggle is offered only when both the original and fourth buffers exist,
        // whatever the current overlay setting.
        SegmentationPreviewOverlayAvailable = result.Original != null && result.Fourth != null;
        Status = $"{title} displayed.";
        RefreshZoomAfterPreviewTileUpdate();
    }

    /// <summary>
    /// Appends rejected commands to a command list. With rejected null or empty, commands is
    /// returned unchanged, possibly null. With commands null or empty, the rejected list itself is
    /// returned. Otherwise a new list is built: two commands plus three rejected gives five.
    /// </summary>
    private static IReadOnlyList<DrawCommand>? WithRejected(IReadOnlyList<DrawCommand>? commands, IReadOnlyList<DrawCommand>? rejected)
    {
        if (rejected == null || rejected.Count <= 0)
        {
            return commands;
        }
        if (commands != null && commands.Count > 0)
        {
            return commands.Concat(rejected).ToList();
        }
        return rejected;
    }

    /// <summary>
    /// Without spot details, the precomputed label commands are used, or an empty array if there
    /// are none. With details, labels are regenerated from the visible subset only, so fallback is
    /// ignored even when it is non-null.
    /// </summary>
    private IReadOnlyList<DrawCommand>? BuildVisibleSpotLabelCommands(
        IReadOnlyList<SpotPreviewDetail>? details, IReadOnlyList<DrawCommand>? fallback)
    {
        if (details == null || details.Count == 0)
            return fallback ?? Array.Empty<DrawCommand>();
        var visible = details.Where(IsSpotMarkerVisible).ToList();
        return SegmentationDIService.BuildSpotLabelCommands(visible);
    }

    /// <summary>
    /// Any compartment scope not listed here is always shown.
    /// </summary>
    private bool IsSpotMarkerVisible(SpotPreviewDetail detail) => detail.AssignedCompartment switch
    {
        SpotCompartmentScope.Primary => ShowPrimarySpotMarkers,
        SpotCompartmentScope.Collar => ShowCollarSpotMarkers,
        SpotCompartmentScope.Distal => ShowDistalSpotMarkers,
        SpotCompartmentScope.Extended => ShowExtendedSpotMarkers,
        _ => true
    };

    /// <summary>
    /// Produces a single white text command at (10, 28) with size 18, drawn in the tile's top-left
    /// corner.
    /// </summary>
    private static IReadOnlyList<DrawCommand> BuildPreviewLabelCommands(string label)
        => new DrawCommand[]
        {
            new DrawText(label, new Point2f(10f, 28f), ColorRgba.White, 18f, "Segoe UI", true)
        };

    /// <summary>
    /// Appends one preview tile. The index (0 to 3) picks both the pooled bitmap slot and the zoom
    /// key, so each preview position reuses its own bitmap across calls.
    /// </summary>
    private void AddPreviewTile(
        string label,
        int index,
        ImageBuffer? buffer,
        IReadOnlyList<DrawCommand>? drawCommands = null,
        XDCE_Image? sourceImage = null,
        IReadOnlyList<DrawCommand>? spotLabelCommands = null,
        IReadOnlyList<SpotPreviewDetail>? spotDetails = null,
        IReadOnlyList<DrawCommand>? syntheticDrawCommands = null,
        IReadOnlyList<DrawCommand>? spotAssignmentCommands = null)
    {
        // The surface size comes from the buffer or the source image, with TileImageSize as the
        // fallback for both width and height.
        var (surfWidth, surfHeight) = ResolveTileSurfaceSize(
            buffer, sourceImage, TileImageSize, TileImageSize);

        Tiles.Add(new RaftTilePreview
        {
            Label = label,
            Fov = CurrentFov,
            TimePoint = TimePoint,
            Wavelength = (short)(Wavelengths.FirstOrDefault(w => w.Visible)?.Index ?? 0),
            ImageName = label,
            HasImage = buffer != null,
            IsSyntheticPreview = true,
            SourceImage = sourceImage,
            ImageBuffer = buffer,
            PreviewImage = UpdatePooledTileBitmap(index, buffer),
            DrawCommands = drawCommands ?? Array.Empty<DrawCommand>(),
            SyntheticDrawCommands = syntheticDrawCommands ?? Array.Empty<DrawCommand>(),
            ShowSynthetic = ZoomShowSynthetic,
            SpotLabelCommands = spotLabelCommands ?? Array.Empty<DrawCommand>(),
            SpotAssignmentCommands = spotAssignmentCommands ?? Array.Empty<DrawCommand>(),
            SpotDetails = spotDetails ?? Array.Empty<SpotPreviewDetail>(),
            ShowSpotLabels = ShowSpotLabels,
            ShowSpotAssignments = ShowSpotAssignments,
            ZoomKey = BuildPreviewZoomKey(index),
            ImageWidth = buffer?.Width ?? 1,
            ImageHeight = buffer?.Height ?? 1,
            ImageSurfaceWidth = surfWidth,
            ImageSurfaceHeight = surfHeight,
            ImageSurfaceSize = Math.Max(surfWidth, surfHeight),
            TileMargin = TileItemMargin,
            ImageSurfaceMargin = TileImageSurfaceMargin,
            CardWidth = surfWidth + 2.0 + TileSidePad * 2.0,
            CardHeight = surfHeight + TileHeaderHeight + TileBottomPad + TileSidePad + TileImageTopOffset
        });
    }

    /// <summary>
    /// The key combines the slot index with well, FOV and time point, so the same preview slot gets
    /// a separate zoom entry at each location.
    /// </summary>
    private string BuildPreviewZoomKey(int index)
    {
        return $"Preview|{index}|{SelectedWell}|{CurrentFov}|{TimePoint}";
    }

    /// <summary>
    /// Builds the clipping config without reporting wavelengths that the plate does not have.
    /// </summary>
    private ClippingConfig BuildClippingConfig()
    {
        return BuildClippingConfigCore(reportInvalidWavelengths: false);
    }

    /// <summary>
    /// Every wavelength is parsed and then checked against the plate, giving -1 when it is
    /// unusable. Thresholds default to 90 (positive and negative) and 128 (ONNX), and expansions
    /// default to 0.
    /// </summary>
    private ClippingConfig BuildClippingConfigCore(bool reportInvalidWavelengths)
    {
        bool enabled = ClippingEnabled;
        int positiveWavelength = NormalizeClipWavelengthForCurrentPlate(
            RaftCalHelpers.ParseDisplayWavelengthInput(PositiveClipWavelength),
            "Positive clipping",
            reportInvalidWavelengths);
        int negativeWavelength = NormalizeClipWavelengthForCurrentPlate(
            RaftCalHelpers.ParseDisplayWavelengthInput(NegativeClipWavelength),
            "Negative clipping",
            reportInvalidWavelengths);
        int onnxWavelength = NormalizeClipWavelengthForCurrentPlate(
            RaftCalHelpers.ParseDisplayWavelengthInput(OnnxClipWavelength),
            "ONNX clipping",
            reportInvalidWavelengths);
        float positiveThreshold = RaftCalHelpers.ParseDisplayThresholdOrDefault(PositiveClipThreshold, 90f);
        float negativeThreshold = RaftCalHelpers.ParseDisplayThresholdOrDefault(NegativeClipThreshold, 90f);
        byte onnxThreshold = RaftCalHelpers.ParseByteOrDefault(OnnxClipThreshold, 128);
        int positiveExpansion = RaftCalHelpers.ParseIntOrDefault(PositiveClipExpansion, 0);
        int negativeExpansion = RaftCalHelpers.ParseIntOrDefault(NegativeClipExpansion, 0);
        int onnxExpansion = RaftCalHelpers.ParseIntOrDefault(OnnxClipExpansion, 0);
        // ONNX clipping counts as usable only with a valid wavelength and both a model path and a
        // meta path.
        bool onnxOperable = onnxWavelength >= 0
            && !string.IsNullOrWhiteSpace(OnnxClipModelPath)
            && !string.IsNullOrWhiteSpace(OnnxClipMetaPath);

        // Enabled requires the toggle plus at least one usable channel. With the toggle on but
        // both wavelengths at -1 and no ONNX model path, Enabled is false. The direction flag is
        // true when OnnxClipDirection starts with "NEG", ignoring case.
        return new ClippingConfig
        {
            Enabled = enabled && (positiveWavelength >= 0 || negativeWavelength >= 0 || onnxOperable),
            PositiveClip_WavelengthIndex = positiveWavelength,
            PositiveClip_Threshold = positiveThreshold,
            PositiveClip_Expansion = positiveExpansion,
            NegativeClip_WavelengthIndex = negativeWavelength,
            NegativeClip_Threshold = negativeThreshold,
            NegativeClip_Expansion = negativeExpansion,
            OnnxClip_Enabled = enabled && onnxOperable,
            OnnxClip_WavelengthIndex = onnxWavelength,
            OnnxClip_Threshold = onnxThreshold,
            OnnxClip_Expansion = onnxExpansion,
            OnnxClip_ModelPath = OnnxClipModelPath,
            OnnxClip_MetaPath = OnnxClipMetaPath,
            OnnxClip_Direction = OnnxClipDirection.StartsWith("NEG", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Maps a zero-based clip wavelength to -1 when it is negative or not present on the plate. If
    /// the plate lists no wavelengths, the index is accepted as is. For example, index 2 is checked
    /// as display WV3; against available [1, 2] it returns -1 and, when reporting is on, writes the
    /// available list to Status and the output.
    /// </summary>
    private int NormalizeClipWavelengthForCurrentPlate(int wavelengthIndex, string label, bool reportInvalidWavelength)
    {
        if (wavelengthIndex < 0)
        {
            return -1;
        }

        IReadOnlyList<int> existing = GetExistingDisplayWavelengths();
        if (existing.Count == 0)
        {
            return wavelengthIndex;
        }

        int displayWavelength = wavelengthIndex + 1;
        if (existing.Contains(displayWavelength))
        {
            return wavelengthIndex;
        }

        if (reportInvalidWavelength)
        {
            Status = $"{label} WV{displayWavelength} is not available for this plate; that clipping channel is disabled. Available: {FormatAvailableDisplayWavelengths(existing)}.";
            AppendOutput(Status);
        }
        return -1;
    }

    private void UpdateCalibrationGuidance()
    {
        // The guidance text is rebuilt from the calibration rules and the rafts still pending
        // calibration.
        CalibrationGuidance = _calibration.Rules.BuildGuidanceText(_pendingCalibrationRafts);
    }

    /// <summary>
    /// Looks up a note by list position first. If the wavelength is negative or past the end, it
    /// falls back to matching the one-based Index1. For example, wavelength 5 with three notes
    /// searches for Index1 6.
    /// </summary>
    private INCELL_WV_Note? GetWavelengthNote(short wavelength)
    {
        var notes = Folder?.InCell_Wavelength_Notes;
        if (notes?.List == null)
        {
            return null;
        }

        if (wavelength >= 0 && notes.List.Count > wavelength)
        {
            return notes.List[wavelength];
        }

        return notes.List.FirstOrDefault(n => n.Index1 == wavelength + 1);
    }

    private void SyncWavelengthNote(WavelengthRow row)
    {
        var notes = Folder?.InCell_Wavelength_Notes;
        if (notes?.List == null)
        {
            return;
        }

        // A negative row index is treated as 0. The list is padded with placeholder notes until
        // the target position exists: with two notes and target 3, notes with WAVELENGTH_INDEX "2"
        // and "3" are added.
        int targetIndex = Math.Max(0, (int)row.Index);
        while (notes.List.Count <= targetIndex)
        {
            notes.List.Add(new INCELL_WV_Note
            {
                WAVELENGTH_INDEX = notes.List.Count.ToString()
            });
        }

        // A note whose Index1 already matches is preferred over the one at the list position. The
        // chosen note is then renumbered to the target index.
        var note = notes.List.FirstOrDefault(n => n.Index1 == targetIndex + 1)
            ?? notes.List[targetIndex];
        note.WAVELENGTH_INDEX = targetIndex.ToString(CultureInfo.InvariantCulture);
        note.Index1 = targetIndex + 1;
        note.Abbrev = RaftCalHelpers.NormalizeAbbreviation(row.Abbreviation, row.Name, row.Index);
        // RenameHash is keyed by the one-based index as an invariant-culture string and maps it to
        // the normalized abbreviation.
        notes.RenameHash[note.Index1.ToString(CultureInfo.InvariantCulture)] = note.Abbrev;
        // A blank name sets Staining to "N/A" but leaves any existing WAVELENGTH_LABEL in place. A
        // blank threshold becomes "85/10".
        note.Staining = string.IsNullOrWhiteSpace(row.Name) ? "N/A" : row.Name.Trim();
        if (!string.IsNullOrWhiteSpace(row.Name))
        {
            note.WAVELENGTH_LABEL = row.Name.Trim();
        }
        note.Threshold = string.IsNullOrWhiteSpace(row.ThresholdRaw) ? "85/10" : row.ThresholdRaw.Trim();
    }

    /// <summary>
    /// Any export still running is cancelled and its token source disposed before a new one is
    /// created. The returned source is the token the caller must later pass to EndExport.
    /// </summary>
    private CancellationTokenSource BeginExport(string message)
    {
        _exportCts?.Cancel();
        _exportCts?.Dispose();
        _exportCts = new CancellationTokenSource();
        IsExportRunning = true;
        ClearOperationProgress();
        Status = message;
        ReplaceOutput(message);
        return _exportCts;
    }

    /// <summary>
    /// A source that is no longer current is ignored. When an earlier export finishes after a newer
    /// one has started, it therefore cannot clear the running flag or dispose the newer source.
    /// </summary>
    private void EndExport(CancellationTokenSource exportCts)
    {
        if (!ReferenceEquals(_exportCts, exportCts))
        {
            return;
        }

        exportCts.Dispose();
        _exportCts = null;
        IsExportRunning = false;
        ClearOperationProgress();
    }

    /// <summary>
    /// Only signals cancellation. The export code observing the token is expected to stop and call
    /// EndExport.
    /// </summary>
    private void CancelExport()
    {
        if (!IsExportRunning)
        {
            return;
        }

        Status = "Cancelling export...";
        UpdateProgressLine(Status);
        _exportCts?.Cancel();
    }

    /// <summary>
    /// A blank message clears the progress line but does not hide progress. Only a non-blank
    /// message makes it visible.
    /// </summary>
    private void UpdateProgressLine(string message)
    {
        OperationProgressLine = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
        if (!string.IsNullOrWhiteSpace(message))
        {
            OperationProgressVisible = true;
        }
    }

    private void SetOperationProgress(double percent, string message)
    {
        OperationProgressValue = percent;
        OperationProgressVisible = true;
        UpdateProgressLine(message);
    }

    private void ClearOperationProgress()
    {
        OperationProgressLine = string.Empty;
        OperationProgressValue = 0;
        OperationProgressVisible = false;
    }

    /// <summary>
    /// Output keeps just the latest message, so appending behaves the same as replacing.
    /// </summary>
    private void AppendOutput(string message)
    {
        ReplaceOutput(message);
    }

    private void ReplaceOutput(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // A leftover progress line is cleared when progress is hidden, so it cannot sit beside new
        // output.
        if (!OperationProgressVisible)
        {
            OperationProgressLine = string.Empty;
        }

        // Each output message is trimmed and stamped with the local time in 24-hour HH:mm:ss.
        OperationOutputText = $"[{DateTime.Now:HH:mm:ss}] {message.Trim()}";
    }

    private void GetAnnotations()
    {
        if (Folder?.XDCE?.Wells == null)
        {
            Status = "No plate loaded for annotation report.";
            AppendOutput(Status);
            return;
        }

        // The report text is written directly as the output, without a timestamp, and the
        // annotation count cache is invalidated with true.
        var report = _annotationCheck.BuildAnnotationReport([Folder]);
        OperationOutputText = report;
        ClearOperationProgress();
        InvalidateAnnotationCountCache(true);
        Status = "Annotation report loaded.";
    }

    private async Task ImportSegAnnotationsAsync()
    {
        if (Folder?.XDCE?.Wells == null)
        {
            Status = "No plate loaded for SEG annotation import.";
            AppendOutput(Status);
            return;
        }

        Status = "Searching latest SEG classifier output...";
        ReplaceOutput(Status);
        // The import runs off the UI thread. ConfigureAwait(true) brings the continuation back so
        // that the property updates below run on the captured context.
        var result = await Task.Run(() => _segObjectsAnnotations.ImportLatestClassifiedSegObjects(Folder))
            .ConfigureAwait(true);
        // SEG analysis folders are refreshed whether or not the import succeeded.
        Folder.RefreshSegAnalysisFolders();
        Status = result.Success
            ? $"SEG annotations imported: {result.PointsWritten} point(s), {result.WellsWritten} well(s)."
            : result.Report;
        ClearOperationProgress();
        AppendOutput(result.Report);
        if (result.Success)
        {
            InvalidateAnnotationCountCache(false);
            RefreshAnnotationChoicesFromLoadedAnnotations();
            UpdateTiles();
        }
    }

    private async Task AutoRaftAnnotationsAsync()
    {
        if (Folder?.XDCE?.Wells == null)
        {
            Status = "No plate loaded for Auto Annos.";
            AppendOutput(Status);
            return;
        }

        // The stored options are used when no dialog service exists. A null result from the dialog
        // ends the command as cancelled without changing the stored options.
        var options = _autoRaftAnnotationOptions;
        if (_dialogs != null)
        {
            var dialogOptions = await _dialogs.ShowAutoRaftAnnotationOptionsAsync(_autoRaftAnnotationOptions)
                .ConfigureAwait(true);
            options = dialogOptions;
        }
        if (options == null)
        {
            Status = "Auto Annos cancelled.";
            AppendOutput(Status);
            return;
        }
        // Accepted options are kept as the defaults for the next run.
        _autoRaftAnnotationOptions = options;

        Status = "Creating Auto Annos from raft cell counts...";
        ReplaceOutput(Status);
        var result = await Task.Run(() => _segObjectsAnnotations.AutoAnnotateLatestRaftCellCounts(Folder, options))
            .ConfigureAwait(true);
        Folder.RefreshSegAnalysisFolders();
        Status = result.Success
            ? $"Auto Annos created: {result.PointsWritten} point(s), {result.WellsWritten} well(s)."
            : result.Report;
        ClearOperationProgress();
        AppendOutput(result.Report);
        if (result.Success)
        {
            InvalidateAnnotationCountCache(false);
            RefreshAnnotationChoicesFromLoadedAnnotations();
            UpdateTiles();
        }
    }

    private async Task CheckAnnotationsAsync()
    {
        if (Folder == null)
        {
            Status = "No plate loaded for annotation check.";
            AppendOutput(Status);
            return;
        }

        // The view model is kept for later saves. The open event fires before ReloadAsync, so
        // subscribers receive it before its entries are loaded.
        var vm = CreateAnnotationCheckViewModel();
        _lastAnnotationCheckViewModel = vm;
        OpenAnnotationCheckRequested?.Invoke(vm);
        await vm.ReloadAsync().ConfigureAwait(true);
        Status = "Annotation check loaded.";
        AppendOutput(Status);
    }

    private async Task SaveAnnotationsAsync()
    {
        if (Folder == null)
        {
            Status = "No plate loaded for annotation save.";
            AppendOutput(Status);
            return;
        }

        // The last check view model is reused when one exists. It is reloaded only when it has no
        // non-header entries, so entries already loaded or edited are saved as they are.
        var vm = _lastAnnotationCheckViewModel ?? CreateAnnotationCheckViewModel();
        _lastAnnotationCheckViewModel = vm;
        if (!vm.Entries.Any(e => !e.IsHeader))
        {
            await vm.ReloadAsync().ConfigureAwait(true);
        }

        // A null result means the save did not complete, and the current well's XML is then left
        // unsaved.
        var result = await vm.SaveAnnotationsAsync().ConfigureAwait(true);
        if (result == null)
        {
            Status = "Annotation save did not complete.";
            AppendOutput(Status);
            return;
        }

        // The selected well's dirty ImageCheck XML is saved separately, and its count is added to
        // the XML total reported.
        int currentXmlSaved = SaveDirtyCurrentImageCheckXml();
        int totalXmlSaved = result.XmlFilesSaved + currentXmlSaved;
        Status = $"Saved annotation crops: {result.ImagesWritten} image(s), {totalXmlSaved} XML file(s).";
        AppendOutput(result.Report);
        if (currentXmlSaved > 0)
        {
            AppendOutput($"Saved current ImageCheck XML for {SelectedWell}.");
        }
    }

    /// <summary>
    /// Returns 1 when the selected well's ImageCheck points were saved, and 0 when there is no
    /// well, no dirty flag or no base path.
    /// </summary>
    private int SaveDirtyCurrentImageCheckXml()
    {
        if (Folder?.XDCE?.Wells == null || string.IsNullOrWhiteSpace(SelectedWell) ||
            !Folder.XDCE.Wells.TryGetValue(SelectedWell, out var group))
        {
            return 0;
        }

        if (group.ImageCheck_PointsList?.Dirty_Saved != true)
        {
            return 0;
        }

        // The base path is the parent folder's adjusted path, then its full path, then the view
        // model's FolderPath.
        string? basePath = group.ParentFolder?.AdjustedPath ?? group.ParentFolder?.FullPath ?? FolderPath;
        if (string.IsNullOrWhiteSpace(basePath)) return 0;

        group.ImageCheck_PointsList.SaveDefault(basePath);
        return 1;
    }

    private AnnotationCheckViewModel CreateAnnotationCheckViewModel()
    {
        // When the session has no settings, a new Store_Validation_Parameters is used. The current
        // wavelength parameters are built with true.
        var settings = _backend.Session.Settings ?? new Store_Validation_Parameters();
        return new AnnotationCheckViewModel([Folder], BuildCurrentWvParams(true), settings, _annotationCheck, _dialogs, AnnotationCatalog.Shared);
    }

}
