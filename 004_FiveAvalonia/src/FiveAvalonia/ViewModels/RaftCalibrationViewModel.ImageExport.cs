/*
 * Builds the image-export defaults, the pick lists for export dialogs, a size estimate with an
 * optional warning before a broad export, the histogram export, and per-field display rotation for
 * preview tiles. The seed settings come from the first tile that has an image, or from all tiles,
 * and are passed through Normalize. The preflight warning is built from an estimate that filters
 * the folder's XDCE images with the settings' own resolvers. NormalizeWellKey is the shared key
 * that lets well labels written in different forms match. Rotation lives in _fieldRotationDegrees
 * under each tile's FieldRotationKey, and it is stamped again onto every tile and the fullscreen
 * tile after each change.
 */
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.VelveRia;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Seeds export settings from what the view shows. When a tile has an image, the seed is
    /// narrowed to that image's wavelength, FOV, well and time point. With no image, the seed is
    /// widened to everything the tiles hold. Empty arrays are stored as null, which the estimate
    /// counts as "all".
    /// </summary>
    private FiveAvalonia.Services.ImageExportSettings BuildInitialImageExportSettings(
        string outputFolder,
        int? defaultTimeSeriesOrder)
    {
        var selectedTile = Tiles.FirstOrDefault(tile => tile.SourceImage != null);
        var image = selectedTile?.SourceImage;
        // If any image in the folder has wavelength 0, raw wavelengths are shifted by one so
        // display indices start at 1. For example, raw 0, 1, 2 becomes 1, 2, 3, which lines up
        // with DisplayIndex values that must be greater than 0.
        var folderIsZeroBased = Folder?.XDCE?.Images?.Any(source => source.wavelength == 0) == true;

        // Only rows that exist and are visible count, with duplicates removed and sorted
        // ascending. A hidden channel is therefore left out of the default export.
        int[] wavelengths = Wavelengths
            .Where(row => row.Exists && row.Visible)
            .Select(row => row.DisplayIndex)
            .Where(index => index > 0)
            .Distinct()
            .OrderBy(index => index)
            .ToArray();

        int[] fovs;
        string[] wells;
        var timeSeriesOrder = defaultTimeSeriesOrder;

        if (image != null)
        {
            var selectedWavelength = folderIsZeroBased
                ? image.wavelength + 1
                : image.wavelength;

            // The selected image's own wavelength is used only as a fallback, when no visible row
            // supplied one.
            if (wavelengths.Length == 0 && selectedWavelength > 0)
            {
                wavelengths = new[] { selectedWavelength };
            }

            // A CurrentFov of 0 or below falls back to the image's FOV. The no-image branch
            // accepts 0.
            fovs = new[] { CurrentFov > 0 ? CurrentFov : image.FOV };

            // Well preference is SelectedWell, then the image's well label, then none. An empty
            // result becomes null, meaning all wells.
            wells = !string.IsNullOrWhiteSpace(SelectedWell)
                ? new[] { SelectedWell }
                : !string.IsNullOrWhiteSpace(image.WellLabel)
                    ? new[] { image.WellLabel }
                    : Array.Empty<string>();

            // The image's time point replaces the caller's default only when it is positive.
            if (image.TimeSeriesOrder > 0)
            {
                timeSeriesOrder = image.TimeSeriesOrder;
            }
        }
        else
        {
            if (wavelengths.Length == 0)
            {
                // Without a selected image, the wavelengths of every tile with an image are used.
                // The zero-based shift is applied here as well.
                wavelengths = Tiles
                    .Where(tile => tile.SourceImage != null)
                    .Select(tile => folderIsZeroBased
                        ? tile.SourceImage!.wavelength + 1
                        : tile.SourceImage!.wavelength)
                    .Where(index => index > 0)
                    .Distinct()
                    .OrderBy(index => index)
                    .ToArray();
            }

            // A negative CurrentFov means no single FOV is chosen, so the distinct FOVs of all
            // loaded tiles are taken.
            fovs = CurrentFov >= 0
                ? new[] { CurrentFov }
                : Tiles
                    .Where(tile => tile.SourceImage != null)
                    .Select(tile => tile.Fov)
                    .Distinct()
                    .OrderBy(fov => fov)
                    .ToArray();

            // Blank labels are filtered out before Cast<string>, so the cast only sees non-null
            // text. Labels differing only in case count as one well.
            wells = !string.IsNullOrWhiteSpace(SelectedWell)
                ? new[] { SelectedWell }
                : Tiles
                    .Select(tile => tile.SourceImage?.WellLabel)
                    .Where(well => !string.IsNullOrWhiteSpace(well))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Cast<string>()
                    .ToArray();
        }

        return new FiveAvalonia.Services.ImageExportSettings
        {
            OutputFolder = outputFolder,
            Wavelengths = wavelengths.Length == 0 ? null : wavelengths,
            Fovs = fovs.Length == 0 ? null : fovs,
            Wells = wells.Length == 0 ? null : wells,
            TimeSeriesOrder = timeSeriesOrder,
            FileName = "",
            IncludeFileName = true,
            IncludeMicronInfo = true,
            IncludeScaleBar = true,
            IncludeRaftIds = DefaultIncludeImageExportRaftIds(wells.FirstOrDefault()),
            IncludeComposite = true,
            RawGrayscale16Bit = false,
            ImageExtension = "png"
        }.Normalize();
    }

    /// <summary>
    /// Maps each editable field label to its allowed values. Keys use ordinal comparison, so a
    /// lookup must use exactly these labels.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> BuildImageExportFieldChoices()
    {
        var choices = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var booleanChoices = new[] { "true", "false" };

        foreach (var field in new[]
                 {
                     "Include File Name",
                     "Include Micron Info",
                     "Include Scale Bar",
                     "Include Raft IDs",
                     "Include Composite",
                     "Raw Grayscale 16-bit"
                 })
        {
            choices[field] = booleanChoices;
        }

        choices["Extension"] = new[] { "png", "tiff", "jpg", "jpeg", "bmp" };

        return choices;
    }

    /// <summary>
    /// Returns false with an empty warning when nothing matches, or when the selection is narrow
    /// and small. Otherwise it returns true with a confirmation message.
    /// </summary>
    private bool TryBuildImageExportPreflightWarning(
        FiveAvalonia.Services.ImageExportSettings settings,
        out string warning)
    {
        warning = "";
        var estimate = BuildImageExportPreflightEstimate(settings);
        if (estimate.SourceImageCount == 0)
        {
            return false;
        }

        var broadSelection = estimate.UsesAllWells ||
                             estimate.UsesAllFovs ||
                             estimate.UsesAllWavelengths;
        // The size threshold is 1 GiB, that is 1,073,741,824 bytes of estimated uncompressed data.
        var largeEstimate = estimate.TotalWorkItems >= 100 ||
                            estimate.EstimatedImageBytes >= 1024L * 1024 * 1024;

        if (!broadSelection && !largeEstimate)
        {
            return false;
        }

        // Lists only the dimensions left unfiltered. For example, all wells plus all FOVs gives
        // "all wells, all FOVs".
        var scope = string.Join(
            ", ",
            new[]
            {
                estimate.UsesAllWells ? "all wells" : null,
                estimate.UsesAllFovs ? "all FOVs" : null,
                estimate.UsesAllWavelengths ? "all wavelengths" : null
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // A large but fully filtered selection has no "all" part, so generic wording is used
        // instead.
        if (string.IsNullOrWhiteSpace(scope))
        {
            scope = "the selected filters";
        }

        warning =
            $"This image export matches {estimate.SourceImageCount:N0} source image(s)" +
            (estimate.CompositeCount > 0 ? $" plus {estimate.CompositeCount:N0} composite image(s)" : "") +
            $" across {scope}.\n\n" +
            $"Estimated uncompressed image work is ~{MainWindowViewModel.FormatBytes(estimate.EstimatedImageBytes)}. " +
            "Final disk usage depends on image format and compression, but broad exports can still reach gigabytes.\n\n" +
            "Progress will update in the lower-right status area while the export runs.\n\n" +
            "Continue?";
        return true;
    }

    /// <summary>
    /// Counts the folder images the settings would export, plus the composites they would produce.
    /// It also sums their estimated uncompressed bytes.
    /// </summary>
    private ImageExportPreflightEstimate BuildImageExportPreflightEstimate(
        FiveAvalonia.Services.ImageExportSettings settings)
    {
        IReadOnlyList<XDCE_Image>? images = Folder?.XDCE?.Images;
        images ??= Array.Empty<XDCE_Image>();
        if (images.Count == 0)
        {
            // An empty folder gives zero counts and all flags false, so no warning is raised.
            return new ImageExportPreflightEstimate(0, 0, 0, false, false, false);
        }

        // A null settings object is replaced by defaults. Normalization runs before any resolver
        // reads the settings.
        settings = (settings ?? new FiveAvalonia.Services.ImageExportSettings()).Normalize();
        // Zero-basedness is decided from the whole folder here, not from the tiles. It must match
        // the check used when the settings were seeded.
        var zeroBasedWavelengths = images.Any(image => image.wavelength == 0);
        // Each resolver is handed the values available in the folder. Its result becomes a set
        // that images are filtered against.
        var displayWavelengths = settings
            .ResolveDisplayWavelengths(images.Select(image => DisplayImageExportWavelength(image, zeroBasedWavelengths)))
            .ToHashSet();
        var fovs = settings.ResolveFovs(images.Select(image => image.FOV)).ToHashSet();
        // Well keys are normalized on both sides, so "A01" in the settings matches "A-1" on an
        // image.
        var wells = settings
            .ResolveWells(images.Select(image => image.WellLabel))
            .Select(NormalizeWellKey)
            .Where(well => !string.IsNullOrWhiteSpace(well))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fileNameFilter = settings.FileName ?? "";

        // An empty well set disables well filtering, a null TimeSeriesOrder keeps every time
        // point, and a blank file name keeps every file. A file name is compared on its name part
        // only, ignoring case.
        var sourceImages = images
            .Where(image => displayWavelengths.Contains(DisplayImageExportWavelength(image, zeroBasedWavelengths)))
            .Where(image => fovs.Contains(image.FOV))
            .Where(image => wells.Count == 0 || wells.Contains(NormalizeWellKey(image.WellLabel)))
            .Where(image => !settings.TimeSeriesOrder.HasValue || image.TimeSeriesOrder == settings.TimeSeriesOrder.Value)
            .Where(image => string.IsNullOrWhiteSpace(fileNameFilter) ||
                            string.Equals(Path.GetFileName(image.FileName), fileNameFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // One composite is counted per well, FOV and time point group holding more than one
        // distinct raw wavelength. For example, A-1, FOV 0, t1 with wavelengths 0 and 1 gives one
        // composite, and a single-channel group gives none. Raw 16-bit exports produce no
        // composites.
        var compositeCount = !settings.RawGrayscale16Bit && settings.IncludeComposite
            ? sourceImages
                .GroupBy(image => new
                {
                    Well = NormalizeWellKey(image.WellLabel),
                    image.FOV,
                    image.TimeSeriesOrder
                })
                .Count(group => group.Select(image => image.wavelength).Distinct().Count() > 1)
            : 0;

        var sourceBytes = sourceImages.Sum(image => EstimateImageExportBytes(image, settings.RawGrayscale16Bit));
        // Each composite is sized like an 8-bit RGB copy of the group's first image, using the
        // same grouping as the count above.
        var compositeBytes = !settings.RawGrayscale16Bit && settings.IncludeComposite
            ? sourceImages
                .GroupBy(image => new
                {
                    Well = NormalizeWellKey(image.WellLabel),
                    image.FOV,
                    image.TimeSeriesOrder
                })
                .Where(group => group.Select(image => image.wavelength).Distinct().Count() > 1)
                .Sum(group => EstimateImageExportBytes(group.First(), false))
            : 0;

        // The "uses all" flags read the normalized settings' own arrays, not the resolved sets. So
        // an explicit list that happens to cover every value is not flagged.
        return new ImageExportPreflightEstimate(
            sourceImages.Count,
            compositeCount,
            Math.Max(0, sourceBytes + compositeBytes),
            settings.Wells == null || settings.Wells.Length == 0,
            settings.Fovs == null || settings.Fovs.Length == 0,
            settings.Wavelengths == null || settings.Wavelengths.Length == 0);
    }

    /// <summary>
    /// In raw mode, the source file's size on disk is used when the file exists. Otherwise the size
    /// is computed as width × height × 2 bytes for 16-bit gray, or × 3 for RGB. For example, a 2048
    /// × 2048 image is 12,582,912 bytes as RGB and 8,388,608 bytes as raw gray.
    /// </summary>
    private long EstimateImageExportBytes(XDCE_Image image, bool rawGrayscale)
    {
        if (rawGrayscale)
        {
            var sourcePath = !string.IsNullOrWhiteSpace(image.FullPath)
                ? image.FullPath
                : image.FileName;
            if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
            {
                return Math.Max(0, new FileInfo(sourcePath).Length);
            }
        }

        // Per-image dimensions win. The folder-wide size is used only when the image reports zero
        // or less.
        long width = image.Width_Pixels > 0
            ? image.Width_Pixels
            : Math.Max(0, Folder?.XDCE?.ImageWidth_in_Pixels ?? 0);
        long height = image.Height_Pixels > 0
            ? image.Height_Pixels
            : Math.Max(0, Folder?.XDCE?.ImageHeight_in_Pixels ?? 0);
        // With an unknown dimension, the image adds nothing to the estimate instead of producing a
        // negative or bogus size.
        if (width <= 0 || height <= 0)
        {
            return 0;
        }

        var channelsAndDepthBytes = rawGrayscale ? 2L : 3L;
        return width * height * channelsAndDepthBytes;
    }

    /// <summary>
    /// Converts a raw wavelength to the 1-based index the settings use, shifting by one only for
    /// zero-based folders.
    /// </summary>
    private static int DisplayImageExportWavelength(
        XDCE_Image image,
        bool zeroBasedWavelengths)
    {
        if (!zeroBasedWavelengths)
        {
            return image.wavelength;
        }

        return image.wavelength + 1;
    }

    /// <summary>
    /// The "Well(s)" entry is left out when no usable wells exist. The boolean fields are always
    /// offered.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> BuildRaftExportFieldChoices()
    {
        var choices = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var wellChoices = BuildAvailableWellChoices();
        if (wellChoices != null)
        {
            choices["Well(s)"] = wellChoices;
        }

        var booleanChoices = new[] { "true", "false" };
        foreach (var field in new[]
                 {
                     "Use Calibrated Raft Size",
                     "Only Export Square",
                     "Nearly Square",
                     "Include Fiducials",
                     "Include Composite",
                     "4 Rotations"
                 })
        {
            choices[field] = booleanChoices;
        }

        return choices;
    }

    /// <summary>
    /// Each entry is added only when its builder returns a non-null list, so the dialog can drop a
    /// field that has no values.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> BuildExportWellAndFovChoices()
    {
        var choices = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var wellChoices = BuildAvailableWellChoices();
        if (wellChoices != null)
        {
            choices["Well(s)"] = wellChoices;
        }

        var fovChoices = BuildAvailableFovChoices();
        if (fovChoices != null)
        {
            choices["FOV(s)"] = fovChoices;
        }

        return choices;
    }

    /// <summary>
    /// Returns null instead of an empty array when there are no wells, or none survive
    /// ImageExportSettings.NormalizeWell, so callers skip the field.
    /// </summary>
    private string[]? BuildAvailableWellChoices()
    {
        if (Wells.Count == 0)
        {
            return null;
        }

        var wellChoices = Wells
            .Select(FiveAvalonia.Services.ImageExportSettings.NormalizeWell)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return wellChoices.Length > 0 ? wellChoices : null;
    }

    /// <summary>
    /// Negative FOVs are dropped and the rest are shown 1-based after a leading "All". For example,
    /// FOVs 0, 1, 2 give "All", "1", "2", "3".
    /// </summary>
    private List<string>? BuildAvailableFovChoices()
    {
        var fovs = Folder?.XDCE?.Images?
            .Select(image => image.FOV)
            .Where(fov => fov >= 0)
            .Distinct()
            .OrderBy(fov => fov)
            .ToArray()
            ?? Array.Empty<int>();
        if (fovs.Length == 0)
        {
            return null;
        }

        var fovChoices = new List<string>(fovs.Length + 1) { "All" };
        fovChoices.AddRange(fovs.Select(fov => (fov + 1).ToString()));
        return fovChoices;
    }

    private bool DefaultIncludeImageExportRaftIds(string? wellText)
    {
        return ImageExportService.HasDrawableRaftOverlay(ResolveImageExportWell(wellText));
    }

    /// <summary>
    /// Tries an exact dictionary key match on the trimmed text first, falling back to SelectedWell
    /// when the text is blank. If that fails, it compares normalized keys against each group's name
    /// and its images' well labels, and returns the first group that matches.
    /// </summary>
    private XDCE_ImageGroup? ResolveImageExportWell(string? wellText)
    {
        var wells = Folder?.XDCE?.Wells;
        if (wells == null || wells.Count == 0)
        {
            return null;
        }

        var requestedWell = !string.IsNullOrWhiteSpace(wellText)
            ? wellText.Trim()
            : SelectedWell ?? "";
        if (!string.IsNullOrWhiteSpace(requestedWell) &&
            wells.TryGetValue(requestedWell, out var directWell))
        {
            return directWell;
        }

        var normalized = NormalizeWellKey(requestedWell);
        return wells.Values.FirstOrDefault(well =>
            string.Equals(NormalizeWellKey(well.NameAtLevel), normalized, StringComparison.OrdinalIgnoreCase) ||
            well.Images?.Any(image => string.Equals(
                NormalizeWellKey(image.WellLabel),
                normalized,
                StringComparison.OrdinalIgnoreCase)) == true);
    }

    /// <summary>
    /// Produces a comparison key for well labels by removing whitespace, uppercasing, and writing
    /// the row and the numeric column with a dash. For example, "b 03" gives "B-3" and "c-07" gives
    /// "C-7".
    /// </summary>
    private static string NormalizeWellKey(string? well)
    {
        if (string.IsNullOrWhiteSpace(well))
        {
            return "";
        }

        var compact = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray())
            .ToUpperInvariant();

        // A dash at index 0 leaves no row part, so that case is handled by the letter scan below.
        var dash = compact.IndexOf('-');
        if (dash > 0)
        {
            // Strip leading zeros from the column half so the key
            // matches the canonical "row-N" form.
            var row = compact[..dash];
            var columnText = compact[(dash + 1)..];
            if (!int.TryParse(columnText, out var dashedColumn))
            {
                // A column that does not parse is kept as written, for example "A-X".
                return row + "-" + columnText;
            }

            return $"{row}-{dashedColumn}";
        }

        // Counts the leading letters as the row. A label with no letters, such as "12", or with no
        // digits after the letters, such as "A", is returned compacted but otherwise unchanged.
        var rowEnd = compact.TakeWhile(char.IsLetter).Count();
        if (rowEnd > 0 && rowEnd < compact.Length &&
            int.TryParse(compact[rowEnd..], out var column))
        {
            return $"{compact[..rowEnd]}-{column}";
        }

        return compact;
    }

    /// <summary>
    /// Asks for a destination folder and saves it into the session. It then runs the histogram
    /// export with cancellation and progress, and reports the outcome in Status and the output log.
    /// </summary>
    private async Task ExportHistogramsAsync()
    {
        CancellationTokenSource? exportCts = null;
        if (Folder == null)
        {
            Status = "No folder loaded — cannot export histograms.";
            AppendOutput(Status);
            return;
        }

        // Defaults to the session's destination folder, or to the system temp folder when none is
        // set.
        var outputFolder = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
            ? Path.GetTempPath()
            : _backend.Session!.DestinationFolder;
        try
        {
            // Without a dialog service, the default folder is used without asking.
            var folder = _dialogs == null
                ? outputFolder
                : await _dialogs.PickFolderAsync(
                    "Choose folder for histogram export",
                    outputFolder);
            if (string.IsNullOrWhiteSpace(folder))
            {
                Status = "Histogram export cancelled.";
                AppendOutput(Status);
                return;
            }

            outputFolder = folder;
            // The session is copied with a with-expression, so the chosen folder becomes the
            // default for the next export.
            var session = _backend.Session ?? new FiveAvalonia.Services.FormMainSessionState();
            _backend.Session = session with { DestinationFolder = outputFolder };
            // BeginExport is paired with EndExport in the finally block. The early returns above
            // run before it, so they never reach EndExport.
            exportCts = BeginExport("Histogram export started.");
            var token = exportCts.Token;

            // Reports that arrive after the export stops, or that carry no status text, are
            // ignored. A report is shown as, for example, " 42.5%  [17/40] status".
            var progress = new Progress<FIVE.RaftCal.Services.HistogramProgress>(p =>
            {
                if (!IsExportRunning)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(p.Status))
                {
                    return;
                }

                SetOperationProgress(
                    p.Percent,
                    $"{p.Percent,5:0.0}%  [{p.Processed}/{p.Total}] {p.Status}");
            });

            // ConfigureAwait(true) resumes on the captured context, so the Status and progress
            // updates that follow run there.
            var result = await _histogram
                .ExportAllAsync(Folder, outputFolder, progress, token)
                .ConfigureAwait(true);
            // A cancellation that arrives after the work completed is still reported as cancelled,
            // not as success.
            token.ThrowIfCancellationRequested();

            Status =
                $"Histograms exported: {result.FilesWritten} files → {result.OutputDirectory}";
            ClearOperationProgress();
            AppendOutput(Status);
        }
        catch (OperationCanceledException)
        {
            ClearOperationProgress();
            Status = "Histogram export cancelled.";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            ClearOperationProgress();
            Status = "Histogram export failed: " + ex.Message;
            AppendOutput(Status);
        }
        finally
        {
            if (exportCts != null)
            {
                EndExport(exportCts);
            }
        }
    }

    /// <summary>
    /// Apply a 90-degree clockwise rotation to <paramref name="tile"/>'s whole
    /// field.  The rotation is cosmetic (display only) and applies to every
    /// tile that shares the same field key.  The cumulative rotation is
    /// returned so the caller can echo it to the status line.
    /// </summary>
    public int RotateTileField(RaftTilePreview tile)
    {
        // A tile without a field key cannot be rotated, and it reports 0.
        var key = FieldRotationKey(tile);
        if (key == null)
        {
            return 0;
        }

        // A missing entry leaves degrees at 0. Each call steps 0 → 90 → 180 → 270 → 0.
        _fieldRotationDegrees.TryGetValue(key, out var degrees);
        degrees = (degrees + 90) % 360;
        // Removing the entry at 0 keeps the dictionary holding only fields that are actually
        // rotated.
        if (degrees == 0)
        {
            _fieldRotationDegrees.Remove(key);
        }
        else
        {
            _fieldRotationDegrees[key] = degrees;
        }

        // Every tile is re-stamped, because other tiles may share this field key.
        foreach (var shared in Tiles)
        {
            ApplyFieldRotation(shared);
        }

        // The fullscreen tile may be null, and ApplyFieldRotation ignores null.
        ApplyFieldRotation(FullscreenTile);

        Status = degrees == 0
            ? $"{tile.Label} FOV {tile.Fov}: back to its normal orientation."
            : $"{tile.Label} FOV {tile.Fov}: rotated {degrees}° clockwise (display only; " +
              "ROIs and measurements are unchanged).";
        return degrees;
    }

    /// <summary>
    /// Returns the stored rotation for the tile's field, or 0 when the tile has no key or its field
    /// is unrotated.
    /// </summary>
    public int FieldRotationDegrees(RaftTilePreview tile)
    {
        var key = FieldRotationKey(tile);
        return key != null && _fieldRotationDegrees.TryGetValue(key, out var degrees) ? degrees : 0;
    }

    /// <summary>
    /// Stamps <paramref name="tile"/> with the current rotation for its field.
    /// </summary>
    private void ApplyFieldRotation(RaftTilePreview? tile)
    {
        if (tile is not null)
        {
            tile.RotationDegrees = FieldRotationDegrees(tile);
        }
    }
}
