/*
 * Runs two background exports from the raft calibration screen: raft crops and whole images. Each
 * one checks that a plate with images is loaded, then collects settings. It uses a field-editor
 * dialog with JSON save and load hooks, or the defaults when no dialog host exists. It may ask the
 * user to confirm a large export, then runs the export service on a worker thread with progress
 * and cancellation. Results go to Status and AppendOutput. The rest of the file estimates a
 * default raft crop size by projecting a calibrated raft's corners onto an image and measuring the
 * longest edge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using Geometry = FIVE.Geometry;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    private async Task ExportRaftsAsync()
    {
        // Stays null until BeginExport runs, so the finally block calls EndExport only for an
        // export that actually started; the early returns skip it.
        CancellationTokenSource? exportCts = null;
        try
        {
            // Nothing can be exported without image metadata, so this returns with a status
            // message before any dialog opens.
            if (Folder?.XDCE?.Images is null || Folder.XDCE.Images.Count == 0)
            {
                Status = "Raft export needs a loaded plate with images.";
                AppendOutput(Status);
                return;
            }

            if (!HasCalibratedRafts)
            {
                Status = "Raft export needs a completed raft calibration first.";
                AppendOutput(Status);
                return;
            }

            // The session's destination folder is used as the default output root, with the system
            // temp folder as the fallback when none is set.
            string destinationRoot = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
                ? Path.GetTempPath()
                : _backend.Session.DestinationFolder!;
            // Kept so the chosen output folder can be written back into the session later through
            // a record copy.
            var raftSession = _backend.Session ?? new FormMainSessionState();
            // The current time point is offered as the default only when the plate has a time
            // series; otherwise the setting starts out empty.
            int? defaultTimeSeriesOrder = HasTimeSeries ? TimePoint : (int?)null;
            var initialSettings = BuildInitialRaftExportSettings(destinationRoot, defaultTimeSeriesOrder);

            // With no dialog host, the initial settings are used as they are. With one, the user
            // edits them, and a null result means the editor was dismissed.
            IReadOnlyDictionary<string, string>? values = _dialogs is null
                ? initialSettings.ToFieldValues()
                : await _dialogs.ShowFieldEditorAsync(
                    "Raft Export",
                    initialSettings.ToFieldList(),
                    null,
                    async currentValues =>
                    {
                        try
                        {
                            // The save hook builds settings from the values in the editor right
                            // now, passes true for both flags that are later set from dialog-host
                            // availability, and stamps ExportedFrom with the current folder path.
                            var settings = RaftExportSettings.FromFieldValues(currentValues, destinationRoot, defaultTimeSeriesOrder,
                                true, true) with { ExportedFrom = FolderPath };
                            string defaultDirectory = string.IsNullOrWhiteSpace(settings.OutputFolder)
                                ? destinationRoot
                                : settings.OutputFolder!;
                            string defaultName = $"RaftExport_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                            string? chosen = await _dialogs.SaveFileAsync("Save raft export JSON", defaultName, defaultDirectory, "JSON", ["json"]).ConfigureAwait(true);
                            // Cancelling the save picker ends the hook without writing a file.
                            if (string.IsNullOrWhiteSpace(chosen))
                                return;
                            // The extension check ignores case, so "settings.JSON" is kept as is
                            // and "settings" becomes "settings.json".
                            if (!chosen.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                chosen += ".json";
                            settings.Save(chosen);
                            Status = $"Raft export settings JSON: {chosen}";
                            AppendOutput(Status);
                        }
                        catch (Exception ex)
                        {
                            // Save errors go to the status line rather than escaping the editor
                            // callback.
                            Status = $"Raft export JSON save failed: {ex.Message}";
                            AppendOutput(Status);
                        }
                    },
                    async () =>
                    {
                        try
                        {
                            // The load hook returns the loaded field values for the editor to
                            // show, or null when the picker is cancelled or loading fails.
                            string? chosen = await _dialogs.PickFileAsync("Load raft export JSON", "JSON", ["json"]).ConfigureAwait(true);
                            if (string.IsNullOrWhiteSpace(chosen))
                                return null;
                            var settings = RaftExportSettings.Load(chosen);
                            Status = $"Loaded raft export settings JSON: {chosen}";
                            AppendOutput(Status);
                            return settings.ToFieldValues();
                        }
                        catch (Exception ex)
                        {
                            Status = $"Raft export JSON load failed: {ex.Message}";
                            AppendOutput(Status);
                            return null;
                        }
                    },
                    BuildRaftExportFieldChoices());
            // A dismissed editor returns quietly, with no status message.
            if (values is null)
            {
                return;
            }

            var raftDialogHostAvailable = _dialogs is not null;
            // Both flags follow dialog-host availability, unlike the save hook, which forces them
            // to true.
            var exportSettings = RaftExportSettings.FromFieldValues(values, destinationRoot, defaultTimeSeriesOrder,
                raftDialogHostAvailable, raftDialogHostAvailable);
            // A non-blank output folder from the settings replaces the root. It is saved into the
            // session before the large-export prompt, so it stays saved even if the user then
            // cancels.
            destinationRoot = string.IsNullOrWhiteSpace(exportSettings.OutputFolder) ? destinationRoot : exportSettings.OutputFolder!;
            _backend.Session = raftSession with { DestinationFolder = destinationRoot };

            // Wavelengths are resolved against those present in the plate's images, and the count
            // drives the size warning below.
            var resolvedWavelengths = exportSettings.ResolveWavelengths(Folder.XDCE.Images.Select(image => image.wavelength));
            int wavelengthCount = resolvedWavelengths.Count;

            // The warning appears only with a dialog host, more than one wavelength and no
            // composite; for 3 wavelengths the message estimates 15-60 GB.
            if (_dialogs is not null && wavelengthCount > 1 && !exportSettings.IncludeComposite)
            {
                var proceed = await _dialogs.ConfirmAsync(
                    "Raft Export — large export",
                    $"This exports every raft at {wavelengthCount} wavelengths without compositing.\n\n" +
                    $"Raft exports run roughly 5-20 GB per wavelength, so this could reach about {wavelengthCount * 5}-{wavelengthCount * 20} GB.\n\n" +
                    "Set \"Include Composite\" to true to combine the wavelengths into one image per raft, or continue anyway?",
                    confirmText: "OK",
                    cancelText: "Cancel").ConfigureAwait(true);
                if (!proceed)
                {
                    Status = "Raft export cancelled.";
                    AppendOutput(Status);
                    return;
                }
            }

            // BeginExport supplies the cancellation source; its token goes both to Task.Run and to
            // the export service.
            exportCts = BeginExport("Raft export started.");
            var token = exportCts.Token;
            // Progress<T> posts reports to the context it was created on. This callback checks
            // IsExportRunning so that reports arriving after the export has ended do not redraw
            // the progress bar.
            var progress = new Progress<RaftExportProgress>(p =>
            {
                if (!IsExportRunning)
                {
                    return;
                }

                // The percentage is right-aligned to five characters with one decimal, so 42.5
                // becomes " 42.5%  [17/40] " followed by the service's status text.
                SetOperationProgress(p.Percent, $"{p.Percent,5:0.0}%  [{p.Processed}/{p.Total}] {p.Status}");
            });

            // The export runs off the UI thread. ConfigureAwait(true) resumes on the original
            // context so Status and progress are updated there.
            var result = await Task.Run(() => _raftExport.ExportRafts(
                Folder,
                exportSettings,
                BuildCurrentWvParams(),
                progress,
                token), token).ConfigureAwait(true);
            // A cancellation that arrives just as the service returns becomes an
            // OperationCanceledException, so a partial result is not reported as a success.
            token.ThrowIfCancellationRequested();

            Status = $"Raft export wrote {result.FilesWritten} crop(s) from {result.SourceImagesProcessed} source image(s) to {result.OutputDirectory}.";
            ClearOperationProgress();
            AppendOutput(Status);
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the progress display and reports a cancelled export rather than
            // a failure.
            ClearOperationProgress();
            Status = "Raft export cancelled.";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            ClearOperationProgress();
            Status = $"Raft export failed: {ex.Message}";
            AppendOutput(Status);
        }
        finally
        {
            if (exportCts is not null)
            {
                // The matching EndExport call for BeginExport, reached on success, cancellation
                // and failure.
                EndExport(exportCts);
            }
        }
    }

    /// <summary>
    /// Follows the raft export flow, with these differences: no calibration check, a single
    /// settings flag, a preflight warning supplied by TryBuildImageExportPreflightWarning, the
    /// folder saved only after confirmation, automatic scheduling, and an info dialog for
    /// InvalidOperationException failures.
    /// </summary>
    private async Task ExportImagesAsync()
    {
        CancellationTokenSource? exportCts = null;
        try
        {
            if (Folder?.XDCE?.Images is null || Folder.XDCE.Images.Count == 0)
            {
                Status = "Image export needs a loaded plate with images.";
                AppendOutput(Status);
                return;
            }

            string destinationRoot = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
                ? Path.GetTempPath()
                : _backend.Session.DestinationFolder!;
            var imageSession = _backend.Session ?? new FormMainSessionState();
            int? defaultTimeSeriesOrder = HasTimeSeries ? TimePoint : (int?)null;
            var initialSettings = BuildInitialImageExportSettings(destinationRoot, defaultTimeSeriesOrder);

            IReadOnlyDictionary<string, string>? values = _dialogs is null
                ? initialSettings.ToFieldValues()
                : await _dialogs.ShowFieldEditorAsync(
                    "Image Export",
                    initialSettings.ToFieldList(),
                    null,
                    async currentValues =>
                    {
                        try
                        {
                            // The save hook passes true for the one flag that is later set from
                            // dialog-host availability, and stamps the folder path the settings
                            // were exported from.
                            var settings = ImageExportSettings.FromFieldValues(currentValues, destinationRoot, defaultTimeSeriesOrder, true)
                                with
                            { ExportedFrom = FolderPath };
                            string defaultDirectory = string.IsNullOrWhiteSpace(settings.OutputFolder)
                                ? destinationRoot
                                : settings.OutputFolder!;
                            string defaultName = $"ImageExport_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                            string? chosen = await _dialogs.SaveFileAsync("Save image export JSON", defaultName, defaultDirectory, "JSON", ["json"]).ConfigureAwait(true);
                            if (string.IsNullOrWhiteSpace(chosen))
                                return;
                            if (!chosen.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                chosen += ".json";
                            settings.Save(chosen);
                            Status = $"Image export settings JSON: {chosen}";
                            AppendOutput(Status);
                        }
                        catch (Exception ex)
                        {
                            Status = $"Image export JSON save failed: {ex.Message}";
                            AppendOutput(Status);
                        }
                    },
                    async () =>
                    {
                        try
                        {
                            // Returns the loaded settings as field values for the editor, or null
                            // on cancel or error.
                            string? chosen = await _dialogs.PickFileAsync("Load image export JSON", "JSON", ["json"]).ConfigureAwait(true);
                            if (string.IsNullOrWhiteSpace(chosen))
                                return null;
                            var settings = ImageExportSettings.Load(chosen);
                            Status = $"Loaded image export settings JSON: {chosen}";
                            AppendOutput(Status);
                            return settings.ToFieldValues();
                        }
                        catch (Exception ex)
                        {
                            Status = $"Image export JSON load failed: {ex.Message}";
                            AppendOutput(Status);
                            return null;
                        }
                    },
                    BuildImageExportFieldChoices());
            if (values is null)
            {
                return;
            }

            var imageDialogHostAvailable = _dialogs is not null;
            var exportSettings = ImageExportSettings.FromFieldValues(values, destinationRoot, defaultTimeSeriesOrder,
                imageDialogHostAvailable);

            // The confirmation runs only when a dialog host exists and the preflight check
            // produces a warning message.
            if (_dialogs is not null && TryBuildImageExportPreflightWarning(exportSettings, out var preflightWarning))
            {
                var proceed = await _dialogs.ConfirmAsync(
                    "Image Export - large export",
                    preflightWarning!,
                    confirmText: "OK",
                    cancelText: "Cancel").ConfigureAwait(true);
                if (!proceed)
                {
                    Status = "Image export cancelled.";
                    AppendOutput(Status);
                    return;
                }
            }

            // Unlike the raft export, the output folder is saved into the session only after the
            // user has confirmed.
            destinationRoot = string.IsNullOrWhiteSpace(exportSettings.OutputFolder) ? destinationRoot : exportSettings.OutputFolder!;
            _backend.Session = imageSession with { DestinationFolder = destinationRoot };

            exportCts = BeginExport("Image export started.");
            var token = exportCts.Token;
            var progress = new Progress<ImageExportProgress>(p =>
            {
                if (!IsExportRunning)
                {
                    return;
                }

                SetOperationProgress(p.Percent, $"{p.Percent,5:0.0}%  [{p.Processed}/{p.Total}] {p.Status}");
            });

            // ImageExportSchedulingMode.Auto is passed explicitly; cancellation works as in the
            // raft export.
            var result = await Task.Run(() => _imageExport.ExportImages(
                Folder,
                exportSettings,
                BuildCurrentWvParams(),
                progress,
                token,
                ImageExportSchedulingMode.Auto), token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();

            Status = $"Image export wrote {result.FilesWritten} image(s) from {result.SourceImagesProcessed} source image(s) to {result.OutputDirectory}.";
            ClearOperationProgress();
            AppendOutput(Status);
        }
        catch (OperationCanceledException)
        {
            ClearOperationProgress();
            Status = "Image export cancelled.";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            ClearOperationProgress();
            Status = $"Image export failed: {ex.Message}";
            AppendOutput(Status);
            // An InvalidOperationException message is also shown in a dialog when one is
            // available; other failures appear only in the status line and output.
            if (_dialogs is not null && ex is InvalidOperationException)
            {
                await _dialogs.ShowInfoAsync("Export Image", ex.Message).ConfigureAwait(true);
            }
        }
        finally
        {
            if (exportCts is not null)
            {
                EndExport(exportCts);
            }
        }
    }
    /// <summary>
    /// Builds the starting values for the raft export editor. The crop size comes from a measured
    /// raft, and Normalize is applied to the finished object before it is returned.
    /// </summary>
    private RaftExportSettings BuildInitialRaftExportSettings(string outputFolder, int? defaultTimeSeriesOrder)
    {
        return new RaftExportSettings
        {
            OutputFolder = outputFolder,
            Wavelengths = null,
            Fovs = null,
            Wells = null,
            RaftIds = null,
            TimeSeriesOrder = defaultTimeSeriesOrder,
            CropSize = EstimateDefaultRaftCropSize(),
            SquareOnly = true,
            NearlySquare = false,
            SingleSidePaddingBudget = 0.25,
            TotalPaddingBudget = 0.33,
            IncludeFiducialRafts = false,
            RotationDegrees = 0,
            ExportFourRotations = false,
            ImageExtension = "png"
        }.Normalize();
    }

    /// <summary>
    /// Tries a measurement in the current view mode first. If that yields nothing, it turns grid
    /// mode on for a second try, and falls back to 256 pixels when both fail.
    /// </summary>
    private int EstimateDefaultRaftCropSize()
    {
        int estimate = TryMeasureWithGridLoad();
        if (estimate > 0)
        {
            return estimate;
        }

        // Grid mode is switched on only if it was off, and the finally block switches it back even
        // if the measurement throws, so the user's mode is left unchanged.
        bool wasGridMode = GridMode;
        try
        {
            if (!wasGridMode)
                GridMode = true;
            estimate = TryMeasureWithGridLoad();
        }
        finally
        {
            if (!wasGridMode)
                GridMode = false;
        }

        return estimate <= 0 ? 256 : estimate;
    }

    /// <summary>
    /// Returns the longest projected raft edge in pixels from the first image that yields a usable
    /// measurement, or 0 when there is no calibrated well or no image works.
    /// </summary>
    private int TryMeasureWithGridLoad()
    {
        var well = GetSelectedWellSilently();
        // With no selected well, it falls back to the parent of the first tile's source image that
        // has one.
        well ??= Tiles
            .Select(t => t.SourceImage?.Parent)
            .FirstOrDefault(p => p is not null);
        // The well's own calibration takes precedence over the session calibration, and only a
        // completed calibration is accepted.
        var calibration = well?.CalibrationRaftSettings ?? _session?.Calibration;
        if (well is null || calibration?.Calibrated != true)
            return 0;
        try
        {
            // Refresh failures are ignored, so rafts already attached to the images can still be
            // measured.
            RefreshCalibrationGridRafts(well, calibration);
        }
        catch
        {
        }

        foreach (var image in well.Images ?? Enumerable.Empty<XDCE_Image>())
        {
            if (image is null || image.Rafts is null || image.Rafts.Count == 0)
                continue;
            // Prefers a raft that is not a fiducial and takes a fiducial raft only when it is the
            // only kind on the image.
            var rr = image.Rafts.Values.Select(r => r?.RR).FirstOrDefault(rr => rr is not null && !rr.IsFiducial)
                     ?? image.Rafts.Values.Select(r => r?.RR).FirstOrDefault(rr => rr is not null);
            if (rr is null)
                continue;
            var source = image.FullPath;
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                continue;
            try
            {
                // The file is decoded only to get its real pixel size; the Mat is released by the
                // using declaration.
                using var src = Cv2.ImRead(source, ImreadModes.Unchanged);
                if (src.Empty() || src.Width <= 1 || src.Height <= 1)
                    continue;
                // The first image that measures successfully ends the search; errors while reading
                // or measuring just move on to the next image.
                if (TryMeasureRaftLongestLinePixels(image, rr, src.Width, src.Height, out int cropSize))
                    return cropSize;
            }
            catch
            {
            }
        }

        return 0;
    }

    /// <summary>
    /// Like TryMeasureWithGridLoad, but for one image, using its metadata pixel size instead of
    /// reading the file. Rafts are refreshed only when the image has none, and any exception yields
    /// false.
    /// </summary>
    private bool TryEstimateRaftCropSize(XDCE_Image? image, out int cropSize)
    {
        cropSize = 0;
        if (image is null)
            return false;

        int sourceWidth = image.Width_Pixels;
        int sourceHeight = image.Height_Pixels;
        if (sourceWidth <= 1 || sourceHeight <= 1)
            return false;

        var well = image.Parent ?? GetSelectedWellSilently();
        var calibration = well?.CalibrationRaftSettings ?? _session?.Calibration;
        if (well is null || calibration?.Calibrated != true)
            return false;

        try
        {
            if (image.Rafts is null || image.Rafts.Count == 0)
                image.RefreshRafts(well, null);

            // The same preference order as the well-level search: a raft that is not a fiducial
            // first, then any raft.
            var rr = image.Rafts?.Values.Select(r => r?.RR).FirstOrDefault(rr => rr is not null && !rr.IsFiducial)
                     ?? image.Rafts?.Values.Select(r => r?.RR).FirstOrDefault(rr => rr is not null);
            if (rr is null)
                return false;

            if (!TryMeasureRaftLongestLinePixels(image, rr, sourceWidth, sourceHeight, out cropSize))
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Turns a raft's longest projected edge into a square crop size. It rounds, then clamps
    /// between InterestingZoomMaxSamplesPerAxis and 2048, so an edge of 300.4 gives 300 (if within
    /// the lower bound) and 3000 gives 2048.
    /// </summary>
    private static bool TryMeasureRaftLongestLinePixels(XDCE_Image image, FIVE.FOVtoRaftID.ReturnRaft raft, int sourceWidth, int sourceHeight, out int cropSize)
    {
        cropSize = 0;
        if (sourceWidth <= 1 || sourceHeight <= 1)
            return false;

        if (!TryGetProjectedRaftGeometry(image, raft, new Geometry.SizeF(sourceWidth, sourceHeight), out _, out var longestLine))
            return false;

        cropSize = Math.Clamp((int)Math.Round(longestLine), InterestingZoomMaxSamplesPerAxis, 2048);
        return true;
    }

    /// <summary>
    /// Projects the raft's corners into image coordinates, then computes the bounding box of the
    /// finite points and the longest edge between consecutive points, including the closing edge.
    /// It fails on fewer than two points, no finite point, an edge of 1 pixel or less, or a box
    /// thinner than 1 pixel.
    /// </summary>
    private static bool TryGetProjectedRaftGeometry(XDCE_Image image, FIVE.FOVtoRaftID.ReturnRaft raft, Geometry.SizeF imageSize, out Geometry.RectangleF bounds, out float longestLine)
    {
        static bool IsUsable(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static float Distance(Geometry.PointF a, Geometry.PointF b)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            return MathF.Sqrt((dx * dx) + (dy * dy));
        }

        bounds = Geometry.RectangleF.Empty;
        longestLine = 0f;

        var projectedPoints = FIVE.FOVtoRaftID.ReturnRaft.PointsFromCornersOnImage(imageSize, image, raft);
        if (projectedPoints.Count < 2)
            return false;

        // Infinite sentinels make the first finite point set the box; if no point is finite they
        // stay infinite and the check below fails.
        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;

        for (int i = 0; i < projectedPoints.Count; i++)
        {
            var point = projectedPoints[i];
            if (!IsUsable(point.X) || !IsUsable(point.Y))
                continue;

            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);

            // The first point has no predecessor, so it only contributes to the bounding box.
            if (i <= 0)
                continue;

            var previous = projectedPoints[i - 1];
            // An edge with a NaN or infinite endpoint is skipped, so one bad corner drops both of
            // its adjacent edges.
            if (!IsUsable(previous.X) || !IsUsable(previous.Y))
                continue;

            longestLine = Math.Max(longestLine, Distance(previous, point));
        }

        // Closes the polygon when it has more than two points and is not already closed. For the
        // corners (0,0), (100,0), (100,100), (0,100), the closing edge back to (0,0) is also 100,
        // so the longest line is 100; diagonals are never measured.
        if (projectedPoints.Count > 2 && projectedPoints[0] != projectedPoints[^1] &&
            IsUsable(projectedPoints[0].X) && IsUsable(projectedPoints[0].Y) &&
            IsUsable(projectedPoints[^1].X) && IsUsable(projectedPoints[^1].Y))
        {
            longestLine = Math.Max(longestLine, Distance(projectedPoints[^1], projectedPoints[0]));
        }

        if (!IsUsable(minX) || !IsUsable(minY) || !IsUsable(maxX) || !IsUsable(maxY) || longestLine <= 1f)
            return false;

        bounds = new Geometry.RectangleF(minX, minY, maxX - minX, maxY - minY);
        // Collinear points can give a valid longest line but a zero-height box, which still
        // returns false.
        return bounds.Width > 1f && bounds.Height > 1f;
    }
}
