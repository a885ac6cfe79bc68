using System.IO;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.RaftCal.Services;
using FIVE.VelveRia;

namespace FiveAvalonia.ViewModels;

// Members the other pieces of this class call but none of them declares.
public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>Rows the Degeneration Index settings dialog keeps: the DI_ rows and the crop and area rows DI uses.</summary>
    private static bool IsDiOnlyVisibleField(string label) =>
        label.StartsWith("DI_", StringComparison.Ordinal)
        || label is "Crop Width" or "Crop Height" or "Extension" or "Min Area" or "Max Area" or "Max Overlap %";

    /// <summary>The first non-blank of the values (settings first, then the window's own path).</summary>
    private static string JoinClassificationValues(IEnumerable<string?> values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>Replaces each character the file system does not allow in a name by '_'.</summary>
    private static string SanitizeFileNameForExport(string value)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');
        return value;
    }

    /// <summary>The selection, output and size lines shown for a stitched export, in that order.</summary>
    internal static string[] BuildStitchedPreviewRows(IReadOnlyList<StitchedPreviewEstimate> estimates, string? format)
    {
        var largest = estimates.MaxBy(e => e.PixelCount)!;
        string scans = string.Join(", ", estimates.Select(e => $"{e.ScanName} W{e.Wavelength}").Take(6))
            + (estimates.Count > 6 ? ", …" : "");
        return
        [
            $"{estimates.Count:N0} montage(s) from {estimates.Sum(e => e.ImageCount):N0} image(s): {scans}",
            $"Largest output {largest.OutputWidth:N0} x {largest.OutputHeight:N0} px as {format}"
                + (largest.CroppedToSelectedTiles ? ", cropped to the selected tiles" : "")
                + $", {largest.FilledFraction:P0} covered by images.",
            $"{estimates.Sum(e => e.PixelCount) / 1_000_000d:N1} megapixels in total.",
        ];
    }

    private static string BuildStitchedEstimateText(IReadOnlyList<StitchedPreviewEstimate> estimates, string? format) =>
        string.Join("\r\n", BuildStitchedPreviewRows(estimates, format));

    /// <summary>
    /// True when the loaded wavelength settings may replace the current ones: the file has none, the
    /// count matches, or the user accepts a different count.
    /// </summary>
    private async Task<bool> ConfirmLoadedWavelengthShapeMismatchAsync(wvDisplayParams? loaded)
    {
        if (loaded is null || loaded.Count == 0 || _currentWvParams is null || _currentWvParams.Count == 0
            || loaded.Count == _currentWvParams.Count || _dialogs is null)
        {
            return true;
        }
        return await _dialogs.ConfirmAsync(
            "Different wavelengths",
            $"The settings file has {loaded.Count} wavelength(s) but this plate has {_currentWvParams.Count}. Load its wavelength settings anyway?",
            "Load",
            "Cancel");
    }

    /// <summary>
    /// Pages to preload around the current position: the linear walk around the selected well, or in
    /// square navigation every page of the well that shows an image, once nothing on screen is loading.
    /// </summary>
    private IReadOnlyList<BackgroundFovPage> BuildBackgroundPreloadPages(
        XDCE_ImageGroup well, short wavelength, int row, int col, int fov, int timePoint, bool raftMode, bool fullCoverage)
    {
        if (!raftMode)
            return BuildLinearBackgroundPreloadPages(Wells.ToArray(), Folder?.XDCE?.Wells, SelectedWell, fov, wavelength, timePoint, 3);
        if (!fullCoverage)
            return Array.Empty<BackgroundFovPage>();
        var pages = new List<BackgroundFovPage>();
        for (int start = well.FOV_Min; start <= well.FOV_Max; start += 4)
        {
            if (start != fov && WouldDisplayAnyFov(well, start, wavelength, timePoint))
                pages.Add(new BackgroundFovPage(well, start));
        }
        return pages;
    }
}
