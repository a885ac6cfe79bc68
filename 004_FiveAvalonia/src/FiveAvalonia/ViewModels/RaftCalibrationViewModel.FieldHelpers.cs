/*
 * Provides helpers for the raft calibration view model: timeouts for awaited work, predicates that
 * sort settings fields and display parameters into groups, a background image preload that runs
 * without being awaited, and stitched-montage estimation. The field predicates test only the first
 * item of a (name, value) pair, using ordinal string comparison. StartBackgroundPreload loads
 * images and then warms a cache on the thread pool, and it shares the _preloadCts field with the
 * rest of the class. Both stitched-preview methods call TryBuildStitchedEstimates and differ only
 * in how they report results and errors to the preview window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using static FiveAvalonia.Services.StitchedExportSettings;
using FIVE.FOVtoRaftID;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// WaitAsync faults the returned task with a TimeoutException after 2 seconds, but it does not
    /// stop the original operation, which keeps running.
    /// </summary>
    private static Task WaitShortAsync(Task operation)
    {
        return operation.WaitAsync(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Works like WaitShortAsync, with a 10-second limit instead.
    /// </summary>
    private static Task WaitLongAsync(Task operation)
    {
        return operation.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// For DisplayIndex 2 and Name "  Blue ", the label is "2 Blue". A null or blank name gives
    /// just "2".
    /// </summary>
    private static string FormatWavelengthLabel(WavelengthRow w)
    {
        if (!string.IsNullOrWhiteSpace(w.Name))
        {
            return $"{w.DisplayIndex} {w.Name.Trim()}";
        }
        return w.DisplayIndex.ToString();
    }

    private static bool IsAreaLimitField((string, string) f)
    {
        return f.Item1 == "Min Area" || f.Item1 == "Max Area";
    }

    /// <summary>
    /// A field counts as a segmentation detail if any of the group predicates accepts its name, or
    /// if the name is one of the nucleus or collar offset and unit fields, or the segmentation
    /// algorithm field.
    /// </summary>
    private static bool IsSegmentationDetailField((string, string) f)
    {
        return IsCellMaskOrSpotSettingsField(f.Item1)
            || IsPearsonCorrelationWithinMaskSettingsField(f.Item1)
            || IsNeuralObjectField(f.Item1)
            || IsDenseNucleiDetailField(f.Item1)
            || IsAdaptiveOtsuDetailField(f.Item1)
            || f.Item1 == "Seg_Nucleus_Offset"
            || f.Item1 == "Seg_Nucleus_Units"
            || f.Item1 == "Seg_Collar_Offset"
            || f.Item1 == "Seg_Collar_Units"
            || string.Equals(f.Item1, SegmentationAlgorithmField, StringComparison.Ordinal);
    }

    private static bool IsDisplayIntensityField((string, string) f)
    {
        return f.Item1.StartsWith("DI_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null rafts and fiducial rafts are excluded from counts.
    /// </summary>
    private static bool IsCountedRaft(ReturnRaft rr)
    {
        return rr != null && !rr.IsFiducial;
    }

    private static bool HasRaft(xI_RaftInfo region)
    {
        return region?.RR != null;
    }

    private static bool IsObjectAnalysisParameter(wvDisplayParam p)
    {
        return p != null && p.ObjectAnalysis;
    }

    /// <summary>
    /// A parameter counts as analyzed if either the object-analysis flag or the DI-analysis flag is
    /// set. A null parameter never counts.
    /// </summary>
    private static bool IsAnalyzedParameter(wvDisplayParam parameter)
    {
        return parameter != null && (parameter.ObjectAnalysis || parameter.DI_Analysis);
    }

    private void StartBackgroundPreload(
        CancellationTokenSource preloadCts,
        bool raftMode,
        XDCE_ImageGroup well,
        int row,
        int col,
        short wavelength,
        int timePoint,
        int fov,
        wvDisplayParams referenceParams,
        bool nonAlgorithmicBrightness)
    {
        // The token is taken before the task starts. The continuation then checks this same token,
        // even if _preloadCts is later replaced by a newer preload.
        var token = preloadCts.Token;

        _ = Task.Run(async () =>
        {
            int loaded;
            // Raft mode loads from the current position. Otherwise, pages are built across the
            // wells and neighbouring wavelengths, with 3 and 4 passed as the counts to the two
            // builders.
            if (raftMode)
            {
                loaded = await _preloader.LoadNextAsync(well, row, col, wavelength, timePoint, fov, true, referenceParams, _imageQueue, nonAlgorithmicBrightness, token).ConfigureAwait(false);
            }
            else
            {
                loaded = await _preloader.LoadPagesAsync(
                    BuildLinearBackgroundPreloadPages(Wells.ToArray(), Folder?.XDCE?.Wells, SelectedWell, fov, wavelength, timePoint, 3),
                    BuildBackgroundPreloadWavelengths(Wavelengths, wavelength, 4),
                    timePoint,
                    referenceParams,
                    _imageQueue,
                    nonAlgorithmicBrightness,
                    token).ConfigureAwait(false);
            }

            // The cache is warmed only if loading finished without cancellation. The 750 is passed
            // through to WarmAroundAsync.
            if (!token.IsCancellationRequested)
            {
                await _hybridCacheWarmer.WarmAroundAsync(well, row, col, fov, timePoint, raftMode, 750, token).ConfigureAwait(false);
            }

            return loaded;
        }).ContinueWith(t =>
        {
            try
            {
                // A fault that happens after cancellation is not logged, so stopping a preload
                // leaves no trace output.
                if (t.IsFaulted && t.Exception != null && !token.IsCancellationRequested)
                {
                    Trace.WriteLine("[BackgroundImageLoader] " + t.Exception.GetBaseException().Message);
                }
            }
            finally
            {
                // The shared field is cleared only if it still holds this run's source, so a newer
                // preload's source is kept. This run's own source is always disposed.
                if (ReferenceEquals(_preloadCts, preloadCts))
                {
                    _preloadCts = null;
                }
                preloadCts.Dispose();
            }
        });
    }

    private bool TryBuildStitchedEstimates(
        IReadOnlyDictionary<string, string> currentValues,
        string destinationRoot,
        int? defaultTimeSeriesOrder,
        out StitchedExportSettings settings,
        out IReadOnlyList<StitchedPreviewEstimate> estimates,
        out string error)
    {
        // Each dimension below is resolved against the values that actually occur in the folder's
        // images, filtered by the parsed settings.
        settings = StitchedExportSettings.FromFieldValues(currentValues, destinationRoot, defaultTimeSeriesOrder);
        error = "";
        estimates = Array.Empty<StitchedPreviewEstimate>();

        var wavelengths = settings.ResolveWavelengths(Folder.XDCE.Images.Select(i => i.wavelength));
        var fovs = settings.ResolveFovs(Folder.XDCE.Images.Select(i => i.FOV));
        var wells = settings.ResolveWells(Folder.XDCE.Images.Select(i => i.WellLabel));
        var rows = settings.ResolveRows(Folder.XDCE.Images.Select(i => i.RowNumber));
        var columns = settings.ResolveColumns(Folder.XDCE.Images.Select(i => i.ColNumber));

        estimates = _stitched.BuildPreviewEstimates(Folder, wavelengths, fovs, wells, settings.TimeSeriesOrder, settings.TileSize, rows, columns, settings.MaxImagesPerMontage);
        // An empty estimate list is reported as a failure with a readable reason, rather than as
        // an empty montage.
        if (estimates.Count == 0)
        {
            error = "No images matched the selected wavelength, FOV, well, row, column, and time filters.";
            return false;
        }
        return true;
    }

    private void UpdateStitchedEstimate(
        IReadOnlyDictionary<string, string> currentValues,
        Action<string, string> setField,
        string destinationRoot,
        int? defaultTimeSeriesOrder,
        StitchedPreviewWindow previewWindow)
    {
        try
        {
            // On failure, the reason goes into the "Montage Estimate" field and reaches the
            // preview only if that window is already open.
            if (!TryBuildStitchedEstimates(currentValues, destinationRoot, defaultTimeSeriesOrder, out var settings, out var estimates, out var error))
            {
                setField("Montage Estimate", "Cannot estimate current selection:\r\n" + error);
                previewWindow.ShowErrorIfOpen(error);
                return;
            }

            setField("Montage Estimate", BuildStitchedEstimateText(estimates, settings.Format));
            previewWindow.UpdateIfOpen(estimates, settings.DrawRectangles, settings.Format);
        }
        catch (Exception ex)
        {
            setField("Montage Estimate", "Cannot estimate current selection:\r\n" + ex.Message);
            previewWindow.ShowErrorIfOpen(ex.Message);
        }
    }

    /// <summary>
    /// Unlike UpdateStitchedEstimate, this opens the preview window or refreshes it, and it shows
    /// errors there even if the window was closed.
    /// </summary>
    private void ShowStitchedPreview(
        IReadOnlyDictionary<string, string> currentValues,
        string destinationRoot,
        int? defaultTimeSeriesOrder,
        StitchedPreviewWindow previewWindow)
    {
        try
        {
            if (!TryBuildStitchedEstimates(currentValues, destinationRoot, defaultTimeSeriesOrder, out var settings, out var estimates, out var error))
            {
                previewWindow.ShowError(error);
                return;
            }

            previewWindow.ShowOrUpdate(estimates, settings.DrawRectangles, settings.Format);
        }
        catch (Exception ex)
        {
            previewWindow.ShowError(ex.Message);
        }
    }
}
