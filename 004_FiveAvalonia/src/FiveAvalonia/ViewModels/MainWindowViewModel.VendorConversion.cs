using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Avalonia.Media;
using Avalonia.Threading;
using CoreImageLoader;
using FiveAvalonia.Services;
using FiveAvalonia.Mvvm;
using FIVE.VelveRia;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    // Make sure a plate about to be analysed carries the pixel size, which
    // Five never invents. A plate without one gets the size-entry popup;
    // accepted values are saved beside the acquisition as FIV_PixelSize.json,
    // so the prompt happens once. Returns false only when the operator
    // cancelled; a failed write is reported and the batch goes on with
    // 1 µm per pixel.
    private async Task<bool> EnsureVendorPixelSizeAsync(INCELL_Folder folder, string plateId)
    {
        if (_dialogs is null || !VendorPixelSizeMissing(folder))
        {
            return true;
        }
        var size = await PromptPixelSizeAsync(plateId).ConfigureAwait(true);
        if (size is null)
        {
            StatusMessage = $"Pixel size entry for {plateId} was cancelled.";
            AppendOutput(StatusMessage);
            return false;
        }
        // The size is written beside the acquisition the XDCE file belongs to, which may not be
        // the folder the plate was opened from.
        var plateFolder = VendorPlateMetadata.ResolvePlateFolder(folder.XDCE.FilePath);
        try
        {
            OmeTiffConverter.SavePixelSize(plateFolder, size.Value.WidthUm, size.Value.HeightUm);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = $"Could not save the pixel size beside {plateId}: {ex.Message}. " +
                            $"Five keeps using 1 µm per pixel.";
            AppendOutput(StatusMessage);
            await _dialogs.ShowInfoAsync("Pixel size not saved", StatusMessage).ConfigureAwait(true);
            // True here lets the batch go on even though the file was not written; only a
            // cancelled prompt stops the batch.
            return true;
        }
        // Rebuild the folder's vendor metadata so the analysis sees the size
        // just saved rather than the absence recorded when the plate loaded.
        var reloaded = new INCELL_Folder(folder.FullPath);
        folder.XDCE = reloaded.XDCE;
        folder.XDCE.ParentFolder = folder;
        StatusMessage = $"Saved the pixel size of {plateId}: " +
                        $"{size.Value.WidthUm.ToString("0.#####", CultureInfo.InvariantCulture)} x " +
                        $"{size.Value.HeightUm.ToString("0.#####", CultureInfo.InvariantCulture)} µm " +
                        "(FIV_PixelSize.json).";
        AppendOutput(StatusMessage);
        return true;
    }

    // An OME-TIFF plate a batch cannot analyse is converted to a standard
    // OME-TIFF beside it first - once, up front, one plate after another.
    // Returns the folders the batch should analyse in place of the selection,
    // or null when the operator cancelled and nothing should run.
    private async Task<List<INCELL_Folder>?> PrepareVendorPlatesForBatchAsync(List<INCELL_Folder> folders)
    {
        if (_dialogs is null)
        {
            return folders;
        }
        var plan = new List<(INCELL_Folder Folder, OmeTiffConversionOffer? Offer)>();
        foreach (var folder in folders)
        {
            var offer = IsUnconvertedOmeTiffPlate(folder)
                ? await Task.Run(() => OmeTiffConverter.CheckFolder(folder.FullPath)).ConfigureAwait(true)
                : null;
            plan.Add((folder, offer));
        }
        // Only offers without an existing copy need the operator's consent and the space check;
        // plates that were not OME-TIFF carry a null offer and pass through unchanged.
        var pending = plan.Select(p => p.Offer).Where(o => o is not null && o.ExistingCopy is null).ToList();
        // All pending conversions are confirmed in one dialog before any of them starts, so a
        // cancel here leaves every plate untouched. Copies that already exist are left out of the
        // prompt because nothing new is written for them.
        if (pending.Count > 0 && !await ConfirmConversionAsync(pending!).ConfigureAwait(true))
        {
            StatusMessage = "Batch segmentation cancelled: the OME-TIFF plates were not converted.";
            AppendOutput(StatusMessage);
            return null;
        }
        // Each OME-TIFF plate is replaced by its converted copy in the batch
        // below. A copy that already existed is still added to the library, or
        // nothing in the library would ever find it again.
        var prepared = new List<INCELL_Folder>();
        foreach (var (folder, offer) in plan)
        {
            var target = folder;
            if (offer is not null)
            {
                // An existing copy is only registered and not converted again, so it gets no
                // pixel-size prompt at this step. The pixel-size check that follows still covers
                // it.
                var converted = offer.ExistingCopy is null
                    ? await ConvertWithPixelSizeAsync(offer).ConfigureAwait(true)
                    : AddConvertedPlateToLibrary(offer.ExistingCopy);
                if (converted is null)
                {
                    StatusMessage = $"Batch segmentation cancelled: {offer.PlateId} was not converted.";
                    AppendOutput(StatusMessage);
                    return null;
                }
                AppendOutput($"{offer.PlateId}: segmenting the converted copy in {converted.FullPath}.");
                target = converted;
            }
            // The pixel size is checked on the folder actually analysed, which after conversion is
            // the copy rather than the original.
            if (!await EnsureVendorPixelSizeAsync(target, target.PlateID).ConfigureAwait(true))
            {
                return null;
            }
            prepared.Add(target);
        }
        return prepared;
    }

    // Asks once for a set of pending conversions. Five needs a converted copy
    // (standard OME-TIFF) because it opens one image per file; the original
    // files are never modified.
    private async Task<bool> ConfirmConversionAsync(IReadOnlyList<OmeTiffConversionOffer> offers)
    {
        if (_dialogs is null)
        {
            return false;
        }
        // Only the first plate that cannot be converted is reported, and one such plate blocks the
        // whole set.
        var blocked = offers.FirstOrDefault(o => o.CannotConvertReason is not null);
        if (blocked is not null)
        {
            StatusMessage = $"Five cannot convert {blocked.PlateId}: {blocked.CannotConvertReason}.";
            AppendOutput(StatusMessage);
            var text = StatusMessage;
            if (!string.IsNullOrWhiteSpace(blocked.PreparationInstructions))
            {
                text += Environment.NewLine + Environment.NewLine + blocked.PreparationInstructions;
            }
            await _dialogs.ShowInfoAsync($"Cannot convert {blocked.PlateId}", text).ConfigureAwait(true);
            return false;
        }
        var totalBytes = offers.Sum(o => o.SourceBytes);
        var totalImages = offers.Sum(o => o.Images);
        var destination = offers.Count == 1
            ? $"Five will write {totalImages.ToString("N0", CultureInfo.InvariantCulture)} images (about {FormatBytes(totalBytes)}) to:{Environment.NewLine}{offers[0].SuggestedOutput}"
            : $"Five will write {totalImages.ToString("N0", CultureInfo.InvariantCulture)} images (about {FormatBytes(totalBytes)}), each plate's copy " +
              "beside it in a folder ending in \"_Five\".";
        // Only the width decides whether a plate lacks a pixel size; the same rule drives the
        // prompt in ConvertWithPixelSizeAsync.
        var missingPixelSize = offers.All(o => o.PixelWidthUm.HasValue)
            ? ""
            : Environment.NewLine + Environment.NewLine + "No pixel size is recorded for " +
              string.Join(", ", offers.Where(o => !o.PixelWidthUm.HasValue).Select(o => o.PlateId)) + "; you will be asked for it.";
        var prompt = offers.Count == 1
            ? $"{offers[0].PlateId} {offers[0].Reason}."
            : $"{offers.Count} of the selected plates need a converted copy:" +
              string.Concat(offers.Select(o => $"{Environment.NewLine}  {o.PlateId} {o.Reason}"));
        foreach (var offer in offers)
        {
            // The check is skipped when the drive's free space is unknown. The 64 MB margin on top
            // of the source size leaves room for the OME-XML and the filesystem; for example a 2
            // GB plate needs at least 2.0625 GB free before the conversion is offered.
            if (offer.FreeBytes is { } free && free < offer.SourceBytes + 64L * 1024 * 1024)
            {
                await _dialogs.ShowInfoAsync("Not enough space to convert",
                    $"Converting {offer.PlateId} needs about {FormatBytes(offer.SourceBytes)}, but the drive of" +
                    $"{Environment.NewLine}{offer.SuggestedOutput}{Environment.NewLine}has {FormatBytes(free)} free.").ConfigureAwait(true);
                return false;
            }
        }
        return await _dialogs.ConfirmAsync(
            offers.Count == 1 ? $"Convert {offers[0].Format} plate?" : "Convert plates?",
            prompt +
            Environment.NewLine + Environment.NewLine +
            "Five opens one image per file in a format it can decode, so it needs a converted copy (standard OME-TIFF), made once." + Environment.NewLine +
            Environment.NewLine +
            destination + missingPixelSize + Environment.NewLine + Environment.NewLine +
            "The pixels are copied unchanged and the original files are not touched. " +
            "You can cancel at any time; a cancelled copy is removed.",
            "Convert", "Cancel").ConfigureAwait(true);
    }

    // Asks for the pixel size first when the source does not record one - the
    // written file needs it and the operator is already watching - then
    // converts with it. The size is not remembered for later plates of the
    // same instrument; each plate that lacks one gets its own prompt.
    private async Task<INCELL_Folder?> ConvertWithPixelSizeAsync(OmeTiffConversionOffer offer)
    {
        (double WidthUm, double HeightUm)? entered = null;
        // A prompt is shown only when the source records no width. A cancel stops the conversion
        // before anything is written.
        if (offer.PixelWidthUm is null)
        {
            entered = await PromptPixelSizeAsync(offer.PlateId).ConfigureAwait(true);
            if (entered is null)
            {
                StatusMessage = $"Conversion of {offer.PlateId} cancelled: no pixel size was entered.";
                AppendOutput(StatusMessage);
                return null;
            }
        }
        var converted = await ConvertOmeTiffPlateAsync(offer, offer.SuggestedOutput, entered).ConfigureAwait(true);
        // A second attempt is offered only when the first failed for lack of write access; a
        // cancel or any other failure ends the conversion without a retry. The retry reuses the
        // pixel size already entered, so the operator is not asked twice.
        if (converted is null && _lastConversionWasAccessDenied && _dialogs is not null &&
            await _dialogs.ConfirmAsync(
                "Choose where to put the copy",
                $"Five could not write to{Environment.NewLine}{offer.SuggestedOutput}{Environment.NewLine}{Environment.NewLine}" +
                "Choose another folder for the converted copy?",
                "Choose folder", "Cancel").ConfigureAwait(true))
        {
            var folder = await _dialogs.PickFolderAsync("Folder for the converted copy").ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                converted = await ConvertOmeTiffPlateAsync(
                    offer, Path.Combine(folder, Path.GetFileName(offer.SuggestedOutput)), entered).ConfigureAwait(true);
            }
        }
        return converted is null ? null : AddConvertedPlateToLibrary(converted);
    }
    // Writes a converted copy with the soft lock up and progress on the splash.
    // Returns the copy's folder, or null when the conversion was cancelled or
    // failed.
    private async Task<string?> ConvertOmeTiffPlateAsync(OmeTiffConversionOffer offer, string output,
        (double WidthUm, double HeightUm)? pixelSize)
    {
        // No pixel size means the file keeps whatever physical size the source
        // recorded.
        var plateId = offer.PlateId;
        // The flag is reset on every attempt, so a retry into another folder is judged only by its
        // own outcome.
        _lastConversionWasAccessDenied = false;
        var total = offer.Images.ToString("N0", CultureInfo.InvariantCulture);
        BeginWork($"Converting {plateId}: 0 of {total} images . .", true, false);
        LoadingSplashTitle = "Converting OME-TIFF plate";
        try
        {
            var progress = new Progress<OmeTiffConversionProgress>(p =>
            {
                // A zero total would divide by zero, so it shows 0 %. The clamp keeps the bar
                // within 0 to 100 even if Done were to overshoot Total.
                ProgressValue = p.Total > 0 ? Math.Clamp(100.0 * p.Done / p.Total, 0, 100) : 0;
                StatusMessage = $"Converting {plateId}: {p.Done.ToString("N0", CultureInfo.InvariantCulture)} of " +
                                $"{p.Total.ToString("N0", CultureInfo.InvariantCulture)} images ({FormatBytes(p.BytesWritten)})";
                UpdateProgressLine(StatusMessage);
            });
            // BeginWork is expected to have created the cancellation source. The same token
            // cancels both the queued task and the conversion inside it.
            var token = _activeWorkCts!.Token;
            var result = await Task.Run(() => OmeTiffConverter.Convert(
                offer.PlateFolder, output, progress, token, 8,
                pixelSize?.WidthUm, pixelSize?.HeightUm), token).ConfigureAwait(true);
            StatusMessage = $"Converted {plateId}: {result.ImagesWritten.ToString("N0", CultureInfo.InvariantCulture)} images " +
                            $"({FormatBytes(result.BytesWritten)}) in {result.Seconds:0.#} s to {result.OutputFolder}.";
            AppendOutput(StatusMessage);
            foreach (var note in result.Notes)
            {
                AppendOutput("  " + note);
            }
            return result.OutputFolder;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = $"Conversion of {plateId} cancelled; the partial copy was removed.";
            AppendOutput(StatusMessage);
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            _lastConversionWasAccessDenied = true;
            StatusMessage = $"Could not write the converted copy: {ex.Message}";
            AppendOutput(StatusMessage);
            return null;
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged and shown in a dialog, while cancel and access-denied
            // only reach the output log.
            ExceptionHelper.LogException(ex);
            StatusMessage = $"Conversion of {plateId} failed: {ex.Message}";
            AppendOutput(StatusMessage);
            if (_dialogs is not null)
            {
                await _dialogs.ShowInfoAsync("Conversion failed", StatusMessage).ConfigureAwait(true);
            }
            return null;
        }
        finally
        {
            // Runs on every path, including cancel and failure, so the soft lock and the splash
            // title never stay up after a conversion.
            EndWork();
            LoadingSplashTitle = DefaultLoadingSplashTitle;
        }
    }
    // Asks for the pixel size on both axes, with the pair linked while
    // editing. A cancel returns null. Validation is inline via the field
    // editor's validate callback, so an OK that would produce a non-positive
    // size never closes the dialog.
    private async Task<(double WidthUm, double HeightUm)?> PromptPixelSizeAsync(string plateId)
    {
        if (_dialogs is null)
        {
            return null;
        }
        // Both fields start at the 1 µm placeholder, so an operator who just clicks OK accepts 1 x
        // 1 µm.
        var linked = new LinkedPixelCalibrationFields("1", "1");
        var values = await _dialogs.ShowFieldEditorAsync($"Pixel size for {plateId}",
            new[] { ("Pixel Width (um/pixel)", "1"), ("Pixel Height (um/pixel)", "1") },
            onChanged: linked.Apply, onValidate: ValidatePixelSize,
            onWarning: _ => $"{plateId} records no pixel size: Five checked the OME-XML, the original vendor " +
                         "metadata and the TIFF resolution tags. Enter the acquisition pixel size; it affects " +
                         "all micron-based measurements. 1 µm per pixel is only a placeholder.",
            fieldToolTips: new Dictionary<string, string>
            {
                ["Pixel Width (um/pixel)"] = "Physical width represented by one image pixel, in micrometers.",
                ["Pixel Height (um/pixel)"] = "Physical height represented by one image pixel, in micrometers. " +
                                               "It follows Pixel Width while editing unless changed directly."
            }).ConfigureAwait(true);
        if (values is null)
        {
            return null;
        }
        // Validation has already rejected non-positive values, so the parsed sizes are positive
        // here.
        return (ParsePixelSize(values["Pixel Width (um/pixel)"]), ParsePixelSize(values["Pixel Height (um/pixel)"]));
    }

    private static string? ValidatePixelSize(IReadOnlyDictionary<string, string> values)
    {
        if (!values.TryGetValue("Pixel Width (um/pixel)", out var width) || ParsePixelSize(width) <= 0)
        {
            return "Pixel Width must be a positive number in micrometers per pixel.";
        }
        if (!values.TryGetValue("Pixel Height (um/pixel)", out var height) || ParsePixelSize(height) <= 0)
        {
            return "Pixel Height must be a positive number in micrometers per pixel.";
        }
        return null;
    }

    // Culture-invariant with no NaN or Infinity accepted, so a typed "nan" or
    // "1e999" is rejected here.
    private static double ParsePixelSize(string? value) =>
        double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) &&
        double.IsFinite(size) && size > 0 ? size : 0;

    // Loads a converted copy and adds it to the library's database. A copy
    // Five already holds reuses its row rather than growing a duplicate. Null
    // when the copy cannot be opened.
    private INCELL_Folder? AddConvertedPlateToLibrary(string folderPath)
    {
        INCELL_Folder converted;
        try
        {
            converted = new INCELL_Folder(folderPath);
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogException(ex);
            StatusMessage = $"Could not open the converted copy in {folderPath}: {ex.Message}";
            AppendOutput(StatusMessage);
            return null;
        }
        // A folder that opens but yields no images counts as a failed copy and is never added to
        // the library.
        if (LoadedImageCount(converted) == 0)
        {
            StatusMessage = $"Could not open the converted copy in {folderPath}.";
            AppendOutput(StatusMessage);
            return null;
        }
        // Matching by path keeps a copy that is converted again or reused from being added twice.
        var existing = _allPlates.FirstOrDefault(r => SamePath(r.Folder?.FullPath, converted.FullPath));
        if (existing?.Folder is not null)
        {
            return existing.Folder;
        }
        // With no database loaded, the copy is still returned for the batch but is not recorded in
        // the library.
        var folders = _backend.Session.Database?.Folders;
        if (folders is not null)
        {
            folders.Add(converted);
            // The plate list is rebuilt from the database so the new copy gets its own row.
            ApplyLoadedDatabase(_backend.Session.Database!, _backend.Session.SourceFolder);
        }
        return converted;
    }

    // Selects the converted copy's row and opens RAFT calibration on it: that
    // is the analysable representation of the same acquisition.
    private void OpenConvertedPlate(INCELL_Folder converted)
    {
        // Without a row the copy is still opened for calibration; only the selection is skipped.
        var row = _allPlates.FirstOrDefault(r => SamePath(r.Folder?.FullPath, converted.FullPath));
        if (row is not null)
        {
            SelectOnlyPlate(row);
        }
        OpenRaftCalibrationRequested?.Invoke(new RaftCalibrationViewModel(
            converted,
            _backend,
            _dialogs,
            applyOnlyMode: false,
            onSegmentationFinishedAsync: RefreshAnalysesAfterSegmentationAsync));
        StatusMessage = $"Opened raft calibration for {converted.PlateID} (converted copy).";
        AppendOutput(StatusMessage);
    }

    internal static string FormatBytes(long bytes)
    {
        // Values below 1 GiB are shown in whole MB, for example 524288000 bytes is 500 MB. Larger
        // values get one decimal in GB, for example 1610612736 bytes is 1.5 GB.
        return bytes < 1024L * 1024 * 1024
            ? (bytes / (1024.0 * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB"
            : (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }

    private sealed partial record AnalysisFolderRefreshResult(
        PlateRow Row,
        INCELL_Folder Folder,
        List<INCARTA_Analysis_Folder> Incarta,
        List<SEG_Analysis_Folder> Seg);
}
