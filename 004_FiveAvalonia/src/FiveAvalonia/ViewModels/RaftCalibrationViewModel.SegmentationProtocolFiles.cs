/*
 * Saves and loads segmentation run settings as JSON and turns loaded arguments back into the
 * dictionary of editor field values. Saving picks a path, applies the edited fields to a settings
 * object built from `_cropSettings`, folds the segmentation threshold into the wavelength display
 * params, and writes the JSON. It then tries to write a preview artifact from a representative
 * field of view. Loading picks a file, installs its wavelength info as `_currentWvParams`, and
 * passes its arguments through `BuildLoadedSegSettingsFieldValues`. That method fills defaults,
 * promotes legacy field names and encodes "automatic" choices with
 * `EncodedAutomaticBgMinAbovePrefix` and a computed value. The remaining helpers compute and clamp
 * those automatic background and dense-nuclei values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FiveAvalonia.Mvvm;
using DORNEVIA.Seg;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel
{
    /// <summary>
    /// Builds one channel-list entry from the older single-wavelength fields: "wave" alone, or
    /// "wave=threshold" when a threshold is present. For example, a wavelength of " 2 " and a
    /// threshold of " 40 " give "2=40". Returns "" when neither wavelength label is found or the
    /// wavelength is off.
    /// </summary>
    private static string ChannelListFromLegacyValues(
        System.Collections.Generic.IReadOnlyDictionary<string, string> values,
        string wavelengthLabel,
        string legacyWavelengthLabel,
        string thresholdLabel,
        string legacyThresholdLabel)
    {
        if (!TryGetFieldValue(values, wavelengthLabel, legacyWavelengthLabel, out var waveValue) ||
            IsWavelengthOff(waveValue))
        {
            return "";
        }

        // The lookup result is ignored on purpose; a missing or blank threshold falls through to
        // the wavelength-only branch below.
        TryGetFieldValue(values, thresholdLabel, legacyThresholdLabel, out var thresholdValue);
        var wave = waveValue.Trim();
        return string.IsNullOrWhiteSpace(thresholdValue)
            ? wave
            : wave + "=" + thresholdValue.Trim();
    }

    /// <summary>
    /// Ordinal, case-sensitive match of `label` against any alias; with no aliases it returns
    /// false.
    /// </summary>
    private static bool IsAnyField(string label, params string[] aliases)
        => Array.Exists(aliases, alias => string.Equals(label, alias, StringComparison.Ordinal));

    /// <summary>
    /// Runs from a UI action, so every failure is caught below and reported through `Status` and
    /// the output log rather than thrown. The JSON is written first; preview images are a
    /// best-effort extra whose failure still counts as a successful save.
    /// </summary>
    private async void SaveSegSettingsJson(System.Collections.Generic.IReadOnlyDictionary<string, string> values)
    {
        try
        {
            // Without a session destination folder, both the dialog start folder and the no-dialog
            // target fall back to the system temp folder.
            var dir = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
                ? Path.GetTempPath()
                : _backend.Session!.DestinationFolder!;
            // The sortable yyyyMMdd_HHmmss stamp makes the newest file sort last by name, which is
            // what the no-dialog branch of `LoadSegSettingsJsonAsync` relies on.
            var suggested = $"SegSettings_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            // With no dialog service the file is written straight to the suggested name in `dir`
            // without asking.
            string? picked = _dialogs is null
                ? Path.Combine(dir, suggested)
                : await _dialogs.SaveFileAsync(
                    "Save Segmentation/DI settings JSON",
                    suggested,
                    dir,
                    "JSON",
                    ["json"]);
            var path = picked;
            if (string.IsNullOrWhiteSpace(path))
            {
                Status = "Seg settings save cancelled.";
                AppendOutput(Status);
                return;
            }
            // Forces the .json extension so the file matches the "SegSettings_*.json" search and
            // the dialog filter used when loading.
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) path += ".json";
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

            // Field values are applied to a new settings object built from `_cropSettings`. If
            // they are rejected, the method returns before anything is written.
            var settings = new CropImageSettings(_cropSettings);
            if (!TryApplyFieldValues(values, settings, false)) return;
            // The threshold text from the segmentation wavelength field goes both to the
            // wavelength grid and to the display params built from it, so the saved JSON and the
            // UI agree.
            var thresholdRaw = TryGetSegmentationWavelengthThresholdRaw(values);
            if (!string.IsNullOrWhiteSpace(thresholdRaw)) ApplySegThresholdToGrid(thresholdRaw);
            var displayParams = BuildCurrentWvParams();
            ApplySegThresholdToDisplayParams(displayParams, thresholdRaw);
            Segmentation.SanitizeWavelengthInfo(displayParams);
            // Channel labels are replaced with ones derived from the folder's wavelength notes
            // instead of whatever `CreateRunSettings` produced.
            var runSettings = Segmentation.CreateRunSettings(settings, displayParams) with
            {
                Channels = Segmentation.CreateChannelLabels(Folder?.InCell_Wavelength_Notes)
            };
            // The settings JSON is written before the wavelength files and previews, so a later
            // failure still leaves it on disk.
            Segmentation.SanitizeRunSettings(runSettings).Save(path);
            SaveCurrentWavelengthFiles(displayParams);
            MarkSegSettingsTouchedThisSession();
            string? previewPath = null;
            string? previewError = null;
            // Preview failures get their own catch so they only change the status wording and do
            // not reach the outer "save failed" handler.
            try
            {
                previewPath = SaveSegmentationSettingsPreviewArtifact(path, settings, displayParams);
            }
            catch (Exception ex)
            {
                previewError = ex.Message;
                AppendOutput("Seg settings preview images were not saved: " + ex.Message);
            }

            // A null path means either an error or no usable well, tracing or image. Any preview
            // already belonging to this JSON path is removed so stale images are not left beside
            // new settings.
            if (previewPath is null)
            {
                try
                {
                    FiveAvalonia.Services.SegmentationSettingsPreviewArtifactService.DeletePreviewIfPresent(path);
                }
                catch (Exception ex)
                {
                    AppendOutput("Stale segmentation preview images could not be removed: " + ex.Message);
                }
            }

            // Three outcomes: previews written, preview attempt threw, or no preview was possible
            // (no error, so the plain message).
            Status = previewPath is not null
                ? "Seg settings and 6 preview PNGs saved: " + path + " | Panel: " + previewPath
                : previewError is not null
                    ? "Seg settings saved without preview images: " + path
                    : "Seg settings saved: " + path;
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            Status = "Seg settings save failed: " + ex.Message;
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Returns the written preview location, or null when there is no selected well with images, no
    /// tracing, or no preview image. The preferred image is previewed with drawing. If the service
    /// asks for a well search, other fields of view are previewed without drawing so the service
    /// can pick a representative. A searched winner is previewed again with drawing before the
    /// artifact is written.
    /// </summary>
    private string? SaveSegmentationSettingsPreviewArtifact(
        string settingsJsonPath,
        CropImageSettings settings,
        FIVE.VelveRia.wvDisplayParams displayParams)
    {
        var selectedWell = GetSelectedWellSilently();
        if (selectedWell?.Images == null || displayParams == null) return null;

        // Only the first tracing is used; its `wvIdx` selects the wavelength for every candidate
        // image.
        var tracing = System.Linq.Enumerable.FirstOrDefault(displayParams.Tracings);
        if (tracing == null) return null;
        var previewImage = GetPreferredSegmentationPreviewImage(displayParams);
        if (previewImage == null) return null;

        var currentPreview = _segmentation.PreviewSegmentation(
            settings,
            displayParams,
            previewImage,
            selectedWell,
            _imageQueue,
            draw: true);
        var representativeChoice = new FiveAvalonia.Services.SegmentationSettingsPreviewChoice(
            previewImage,
            currentPreview);
        var searchedChoices = new System.Collections.Generic.List<FiveAvalonia.Services.SegmentationSettingsPreviewChoice>();

        // The first preview is kept as the default representative whether or not the search runs.
        if (FiveAvalonia.Services.SegmentationSettingsPreviewArtifactService.ShouldSearchWell(currentPreview))
        {
            Status = "Finding a representative segmentation preview in " + SelectedWell + "...";
            var candidates = new System.Collections.Generic.List<FIVE.VelveRia.XDCE_Image>();
            foreach (var image in selectedWell.Images)
            {
                if (image == null)
                {
                    continue;
                }

                // Candidates share the tracing wavelength and the preview's time point but sit in
                // a different field of view.
                if (image.wavelength == tracing.wvIdx &&
                    image.TimeSeriesOrder == previewImage.TimeSeriesOrder &&
                    image.FOV != previewImage.FOV)
                {
                    candidates.Add(image);
                }
            }

            // Candidates are visited in ascending FOV order, and the set starts with the preview's
            // FOV so each field of view is previewed at most once.
            candidates.Sort(static (left, right) => left.FOV.CompareTo(right.FOV));
            var visitedFovs = new System.Collections.Generic.HashSet<int> { previewImage.FOV };
            foreach (var candidate in candidates)
            {
                if (!visitedFovs.Add(candidate.FOV))
                {
                    continue;
                }

                // A failing FOV is only traced and skipped so one bad image does not stop the
                // search or the save.
                try
                {
                    var preview = _segmentation.PreviewSegmentation(
                        settings,
                        displayParams,
                        candidate,
                        selectedWell,
                        _imageQueue,
                        draw: false);
                    searchedChoices.Add(new FiveAvalonia.Services.SegmentationSettingsPreviewChoice(
                        candidate,
                        preview));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[Segmentation settings preview] FOV {candidate.FOV} skipped: {ex.Message}");
                }
            }
        }

        var representative = FiveAvalonia.Services.SegmentationSettingsPreviewArtifactService.ChooseRepresentative(
            representativeChoice,
            searchedChoices);
        // Reference equality tells whether a searched choice won; those previews were run with
        // draw: false and have to be redrawn before writing.
        if (!ReferenceEquals(representative, representativeChoice))
        {
            var drawn = _segmentation.PreviewSegmentation(
                settings,
                displayParams,
                representative.Image,
                selectedWell,
                _imageQueue,
                draw: true);
            representative = new FiveAvalonia.Services.SegmentationSettingsPreviewChoice(
                representative.Image,
                drawn);
        }

        return FiveAvalonia.Services.SegmentationSettingsPreviewArtifactService.Write(
            settingsJsonPath,
            representative,
            settings);
    }

    /// <summary>
    /// Picks the image to preview, in this order: the first tile if it belongs to the selected well
    /// (or its field at the tracing wavelength), then the last segmentation preview source when a
    /// preview is active and matches well and wavelength, then the current FOV and time point, then
    /// the lowest FOV at that wavelength and time point.
    /// </summary>
    private FIVE.VelveRia.XDCE_Image? GetPreferredSegmentationPreviewImage(
        FIVE.VelveRia.wvDisplayParams displayParams)
    {
        var selectedWell = GetSelectedWellSilently();
        var tracing = displayParams == null ? null : System.Linq.Enumerable.FirstOrDefault(displayParams.Tracings);
        if (selectedWell?.Images == null || tracing == null)
        {
            return null;
        }

        FIVE.VelveRia.XDCE_Image? image = null;
        // Only `Tiles[0]` is considered as the selected tile.
        var selectedTile = Tiles.Count > 0 ? Tiles[0].SourceImage : null;
        if (selectedTile != null &&
            string.Equals(selectedTile.WellLabel, SelectedWell, StringComparison.OrdinalIgnoreCase))
        {
            image = selectedTile.wavelength == tracing.wvIdx
                ? selectedTile
                : selectedWell.GetField(selectedTile.FOV, tracing.wvIdx, selectedTile.TimeSeriesOrder);
        }

        if (image == null &&
            _segmentationPreviewActive &&
            _lastSegmentationPreviewSourceImage != null &&
            string.Equals(_lastSegmentationPreviewSourceImage.WellLabel, SelectedWell, StringComparison.OrdinalIgnoreCase) &&
            _lastSegmentationPreviewSourceImage.wavelength == tracing.wvIdx)
        {
            image = _lastSegmentationPreviewSourceImage;
        }

        image ??= selectedWell.GetField(CurrentFov, tracing.wvIdx, TimePoint);
        image ??= FindFirstPreviewImage(selectedWell, tracing.wvIdx, TimePoint);
        return image;
    }

    /// <summary>
    /// Returns the image with the lowest FOV matching the wavelength and time point. On equal FOVs
    /// the first one met is kept, and it returns null when nothing matches.
    /// </summary>
    private static FIVE.VelveRia.XDCE_Image? FindFirstPreviewImage(
        FIVE.VelveRia.XDCE_ImageGroup well,
        int wavelength,
        int timePoint)
    {
        FIVE.VelveRia.XDCE_Image? best = null;
        foreach (var image in well.Images)
        {
            if (image == null || image.wavelength != wavelength || image.TimeSeriesOrder != timePoint)
            {
                continue;
            }

            if (best == null || image.FOV < best.FOV)
            {
                best = image;
            }
        }

        return best;
    }

    /// <summary>
    /// Returns the editor field values from the loaded file, or null when the pick is cancelled,
    /// the user rejects a wavelength shape mismatch, or any step throws.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlyDictionary<string, string>?> LoadSegSettingsJsonAsync()
    {
        try
        {
            var dir = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
                ? Path.GetTempPath()
                : _backend.Session!.DestinationFolder!;
            string? latest;
            if (_dialogs is null)
            {
                // Without a dialog, the last "SegSettings_*.json" by name is taken; a missing
                // folder or no matches leads to the cancelled path below.
                latest = Directory.Exists(dir)
                    ? System.Linq.Enumerable.LastOrDefault(System.Linq.Enumerable.OrderBy(
                        Directory.GetFiles(dir, "SegSettings_*.json"), p => p))
                    : null;
            }
            else
            {
                latest = await _dialogs.PickFileAsync(
                    "Load Segmentation/DI settings JSON",
                    "JSON settings",
                    ["json"]);
            }

            if (string.IsNullOrWhiteSpace(latest))
            {
                Status = "Seg settings load cancelled.";
                AppendOutput(Status);
                return null;
            }

            var rs = Segmentation.RunSettings.Load(latest);
            // When the user declines the mismatch, null is returned without changing `Status` or
            // any loaded state.
            if (!await ConfirmLoadedWavelengthShapeMismatchAsync(rs.WavelengthInfo).ConfigureAwait(true))
            {
                return null;
            }

            // Wavelength state is replaced only when the file carries wavelength info; otherwise
            // the current wavelengths stay and only the field arguments are returned.
            if (rs.WavelengthInfo != null && rs.WavelengthInfo.Count > 0)
            {
                // A missing clipping config is filled in before the params become
                // `_currentWvParams` and are pushed to the UI.
                rs.WavelengthInfo.ClipConfig ??= new FIVE.VelveRia.ClippingConfig();
                _currentWvParams = rs.WavelengthInfo;
                Segmentation.SanitizeWavelengthInfo(_currentWvParams);
                Segmentation.ApplyChannelLabels(rs, Folder?.InCell_Wavelength_Notes);
                ApplyLoadedClippingConfigToUi(_currentWvParams);
                RebuildWavelengthRowsFromCurrent();
                // The loaded wavelengths are written back out as the current wavelength files, as
                // the save path does.
                SaveCurrentWavelengthFiles(_currentWvParams);
            }

            Status = "Seg settings loaded: " + latest;
            AppendOutput(Status);
            MarkSegSettingsTouchedThisSession();
            return BuildLoadedSegSettingsFieldValues(rs.Args);
        }
        catch (Exception ex)
        {
            Status = "Seg settings load failed: " + ex.Message;
            AppendOutput(Status);
            return null;
        }
    }

    /// <summary>
    /// Copies the loaded arguments into an ordinal dictionary and reshapes them for the settings
    /// editor. It fills missing defaults, moves legacy names onto current fields, rebuilds channel
    /// lists from older single-wavelength fields, and encodes automatic values. It also resolves
    /// the nuclear splitting choice and maps the dense algorithms to their editor names. As a side
    /// effect it records the algorithm and marks area settings as loaded.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, string> BuildLoadedSegSettingsFieldValues(
        System.Collections.Generic.IReadOnlyDictionary<string, string> args)
    {
        var values = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var pair in args) values[pair.Key] = pair.Value;
        // TryAdd keeps any value the file already has; only absent keys get defaults.
        values.TryAdd("Seg_Nucleus_Offset", "0");
        values.TryAdd("Seg_Nucleus_Units", "px");
        if (!values.TryGetValue("Seg_Collar_Offset", out var collarOffsetForLoaded) ||
            string.IsNullOrWhiteSpace(collarOffsetForLoaded))
        {
            // A missing or blank collar offset is taken from the collar-pixels field when present,
            // else "5". For example, pixels "3" gives an offset of "3" in px.
            values["Seg_Collar_Offset"] = TryGetFieldValue(values, SegCollarPixelsField, LegacySegCollarPixelsField, out var px) ? px : "5";
            values.TryAdd("Seg_Collar_Units", "px");
        }
        PromoteLoadedFieldAlias(values, PearsonCorrelationWithinMaskField, UnderscoredPearsonCorrelationWithinMaskField);
        PromoteLoadedFieldAlias(values, PearsonCorrelationWavelengthAField, LegacyPearsonCorrelationWavelengthAField, UnderscoredPearsonCorrelationWavelengthAField);
        PromoteLoadedFieldAlias(values, PearsonCorrelationWavelengthBField, LegacyPearsonCorrelationWavelengthBField, UnderscoredPearsonCorrelationWavelengthBField);
        PromoteLoadedFieldAlias(values, BgMinAboveOverrideField, LegacyFriendlyBgMinAboveOverrideField);
        PromoteLoadedFieldAlias(values, BgMinAboveOverrideField, LegacyBgMinAboveOverrideField);
        PromoteLoadedFieldAlias(values, NeuralModelField, "Object_Detection_Model");
        PromoteLoadedFieldAlias(values, NeuralMetadataField, "Object_Detection_Metadata");
        PromoteLoadedFieldAlias(values, NeuralTileSizeField, "Object_Detection_Tile_Size");
        PromoteLoadedFieldAlias(values, NeuralTileOverlapField, "Object_Detection_Tile_Overlap");
        PromoteLoadedFieldAlias(values, NeuralPreResizeSizeField, "Object_Detection_Pre_Resize_Size");
        PromoteLoadedFieldAlias(values, NeuralConfidenceField, "Object_Detection_Confidence");
        PromoteLoadedFieldAlias(values, NeuralIouField, "Object_Detection_IoU", "Neural Net IoU");
        PromoteLoadedFieldAlias(values, NeuralDedupIouField, "Object_Detection_Dedup_IoU");
        PromoteLoadedFieldAlias(values, NeuralMaxDetectionsField, "Object_Detection_Max_Detections");
        PromoteLoadedFieldAlias(values, NeuralClassesField, "Object_Detection_Classes");
        PromoteLoadedFieldAlias(values, NeuralWellsField, "Object_Detection_Wells");
        PromoteLoadedFieldAlias(values, NeuralFovsField, "Object_Detection_FOVs");
        PromoteLoadedFieldAlias(values, NeuralFixedBlackField, "Object_Detection_Fixed_Black_Point");
        PromoteLoadedFieldAlias(values, NeuralFixedWhiteField, "Object_Detection_Fixed_White_Point");
        // A channel list that is absent or selects nothing is rebuilt from the older wavelength
        // and threshold fields, which may yield "".
        if (!values.TryGetValue(CellMaskChannelsField, out var cmList) || !HasAnyChannelSelection(cmList))
        {
            values[CellMaskChannelsField] = ChannelListFromLegacyValues(values, CellMaskWavelengthField, LegacyCellMaskWavelengthField, CellMaskThresholdField, LegacyCellMaskThresholdField);
        }
        if (!values.TryGetValue(SpotChannelsField, out var spotList) || !HasAnyChannelSelection(spotList))
        {
            values[SpotChannelsField] = ChannelListFromLegacyValues(values, SpotDetectionWavelengthField, LegacySpotDetectionWavelengthField, SpotDetectionThresholdField, LegacySpotDetectionThresholdField);
        }
        // Runs after the channel lists are rebuilt, so the segmentation wavelength is derived from
        // the final values.
        values[SegmentationWavelengthField] = BuildLoadedSegmentationWavelengthValue(values);
        // The automatic minimum is computed after the cell-mask list is settled because that list
        // feeds the minimum.
        if (values.TryGetValue(BgMinAboveOverrideField, out var bgOverrideForLoaded))
        {
            var loadedAutomaticBgMinAbove = ComputeAutomaticBgMinAbove(values);
            values[BgMinAboveOverrideField] = FormatBgMinAboveEditorValue(bgOverrideForLoaded, loadedAutomaticBgMinAbove);
        }
        // Recomputed after the override was reformatted. An encoded automatic override normalizes
        // to "y", fails the float parse in `ResolveDenseBgMinAbove`, and falls back to this
        // automatic value clamped to 5..255.
        var loadedAutomaticValue = ComputeAutomaticBgMinAbove(values);
        _ = TryGetFieldValue(values, out var bgOverrideForAdaptiveLoad, BgMinAboveOverrideField, LegacyFriendlyBgMinAboveOverrideField, LegacyBgMinAboveOverrideField);
        var denseBgMinAbove = ResolveDenseBgMinAbove(bgOverrideForAdaptiveLoad, loadedAutomaticValue);
        if (values.TryGetValue(DenseNucleiBackgroundCorrectionField, out var denseBackgroundCorrectionForLoaded))
        {
            // The automatic background correction is always shown as 100 percent.
            values[DenseNucleiBackgroundCorrectionField] =
                FormatAutomaticPercentageEditorValue(denseBackgroundCorrectionForLoaded, 100);
        }
        // Order matters: the automatic edge delta comes from the dense background minimum, and the
        // automatic core delta from the edge delta actually loaded, which is explicit or
        // automatic.
        var automaticDenseEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(null, denseBgMinAbove);
        if (values.TryGetValue(DenseNucleiEdgeDeltaField, out var denseEdgeDeltaForLoaded))
        {
            values[DenseNucleiEdgeDeltaField] =
                FormatAutomaticIntegerEditorValue(denseEdgeDeltaForLoaded, automaticDenseEdgeDelta);
        }
        var loadedDenseEdgeDelta = ReadAutomaticIntegerEditorValue(values, DenseNucleiEdgeDeltaField, automaticDenseEdgeDelta);
        var automaticDenseCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(null, loadedDenseEdgeDelta);
        if (values.TryGetValue(DenseNucleiCoreDeltaField, out var denseCoreDeltaForLoaded))
        {
            values[DenseNucleiCoreDeltaField] =
                FormatAutomaticIntegerEditorValue(denseCoreDeltaForLoaded, automaticDenseCoreDelta);
        }
        // Splitting precedence: an explicit "Nuclear Splitting Algorithm" value wins; otherwise
        // adaptive Otsu gets ShapeWatershed, dense algorithms get LegacyDense, and the rest follow
        // the old "Run_Watershed(y)" yes/no flag.
        var algorithm = ResolveSegmentationAlgorithm(values);
        NuclearSplittingAlgorithm splitting;
        if (values.TryGetValue("Nuclear Splitting Algorithm", out var splittingRaw) && !string.IsNullOrWhiteSpace(splittingRaw))
        {
            splitting = DORNEVIA.Seg.NuclearSplitting.Parse(splittingRaw);
        }
        else if (algorithm == AdaptiveOtsuAlgorithm)
        {
            splitting = NuclearSplittingAlgorithm.ShapeWatershed;
        }
        else if (algorithm == DenseAlgorithm || algorithm == DenseNeuralAlgorithm)
        {
            splitting = NuclearSplittingAlgorithm.LegacyDense;
        }
        else
        {
            splitting = values.TryGetValue("Run_Watershed(y)", out var runWs) && IsYesValue(runWs)
                ? NuclearSplittingAlgorithm.ShapeWatershed
                : NuclearSplittingAlgorithm.None;
        }
        values["Nuclear Splitting Algorithm"] = DORNEVIA.Seg.NuclearSplitting.DisplayName(splitting);
        // The dense variants appear in the editor as the traditional and neural algorithms; the
        // LegacyDense splitting value set above keeps the dense behavior.
        values[SegmentationAlgorithmField] = algorithm switch
        {
            DenseAlgorithm => TraditionalAlgorithm,
            DenseNeuralAlgorithm => NeuralNetworkAlgorithm,
            _ => algorithm
        };
        _lastSegmentationDialogAlgorithm = values[SegmentationAlgorithmField];
        _adaptiveAreaDefaultsFrom = null;
        _segmentationAreaSettingsLoaded = true;
        // For adaptive Otsu, the lower bound is scaled by 255 into "Minimum_Threshold"; for
        // example, 0.2 becomes "51", with at most five decimals.
        if (_lastSegmentationDialogAlgorithm == AdaptiveOtsuAlgorithm
            && values.TryGetValue(AdaptiveOtsuLowerBoundField, out var loadedLowerBound)
            && double.TryParse(loadedLowerBound, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var loadedLowerBoundValue))
        {
            values["Minimum_Threshold"] = (loadedLowerBoundValue * byte.MaxValue).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        }
        return values;
    }

    /// <summary>
    /// An explicit normalized override is returned as is. Automatic ("y") becomes the prefix plus
    /// the automatic value raised to at least 5, so an automatic 3 shows as prefix + "5".
    /// </summary>
    private static string FormatBgMinAboveEditorValue(string value, int automaticValue)
    {
        var normalized = DORNEVIA.Seg.Segmentation.NormalizeBgMinAboveOverrideOrDefault(value);
        if (!normalized.Equals("y", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        return EncodedAutomaticBgMinAbovePrefix + Math.Max(5, automaticValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same pattern for dense deltas, with the automatic value clamped to 1..255; for example, 300
    /// shows as prefix + "255".
    /// </summary>
    private static string FormatAutomaticIntegerEditorValue(string value, int automaticValue)
    {
        var normalized = Segmentation.NormalizeDenseDeltaOverrideOrDefault(value);
        return normalized.Equals("y", StringComparison.OrdinalIgnoreCase)
            ? EncodedAutomaticBgMinAbovePrefix +
              Math.Clamp(automaticValue, 1, 255)
                  .ToString(System.Globalization.CultureInfo.InvariantCulture)
            : normalized;
    }

    /// <summary>
    /// Same pattern for background correction, with the automatic percentage clamped to 0..100.
    /// </summary>
    private static string FormatAutomaticPercentageEditorValue(string value, int automaticValue)
    {
        var normalized = Segmentation.NormalizeDenseBackgroundCorrectionOverrideOrDefault(value);
        return normalized.Equals("y", StringComparison.OrdinalIgnoreCase)
            ? EncodedAutomaticBgMinAbovePrefix +
              Math.Clamp(automaticValue, 0, 100)
                  .ToString(System.Globalization.CultureInfo.InvariantCulture)
            : normalized;
    }

    /// <summary>
    /// Any prefix-encoded editor value counts as automatic ("y") before the library normalizer sees
    /// it.
    /// </summary>
    private static bool TryNormalizeDenseBackgroundCorrectionEditorValue(string? value, out string normalized)
    {
        if (value?.Trim().StartsWith(EncodedAutomaticBgMinAbovePrefix, StringComparison.Ordinal) == true)
        {
            normalized = "y";
            return true;
        }
        return Segmentation.TryNormalizeDenseBackgroundCorrectionOverride(value, out normalized);
    }

    /// <summary>
    /// Same prefix rule as the background-correction variant, then the library's delta normalizer.
    /// </summary>
    private static bool TryNormalizeDenseDeltaEditorValue(string? value, out string normalized)
    {
        if (value?.Trim().StartsWith(EncodedAutomaticBgMinAbovePrefix, StringComparison.Ordinal) == true)
        {
            normalized = "y";
            return true;
        }
        return Segmentation.TryNormalizeDenseDeltaOverride(value, out normalized);
    }

    /// <summary>
    /// Rewrites a field only when it currently holds an automatic value, refreshing the encoded
    /// number with the clamped 1..255 automatic value. Explicit values and missing fields are left
    /// unchanged.
    /// </summary>
    private static void ResolveAutomaticDenseDelta(
        System.Collections.Generic.IReadOnlyDictionary<string, string> values,
        Action<string, string> write,
        string field,
        int automaticValue)
    {
        if (values.TryGetValue(field, out var current) &&
            TryNormalizeDenseDeltaEditorValue(current, out var normalized) &&
            normalized.Equals("y", StringComparison.OrdinalIgnoreCase))
        {
            write(field, EncodedAutomaticBgMinAbovePrefix +
                Math.Clamp(automaticValue, 1, 255)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// When background correction is automatic, the field is rewritten to the fixed automatic 100
    /// entry; other values are left alone.
    /// </summary>
    private static void ResolveAutomaticDenseBackgroundCorrection(
        System.Collections.Generic.IReadOnlyDictionary<string, string> values,
        Action<string, string> write)
    {
        if (values.TryGetValue(DenseNucleiBackgroundCorrectionField, out var current) &&
            TryNormalizeDenseBackgroundCorrectionEditorValue(current, out var normalized) &&
            normalized.Equals("y", StringComparison.OrdinalIgnoreCase))
        {
            write(DenseNucleiBackgroundCorrectionField,
                "__auto__:100");
        }
    }

    /// <summary>
    /// Reads a delta field whether encoded or explicit: the prefix is stripped, the rest parsed as
    /// an integer and clamped to 1..255. For example, prefix + "12" gives 12 and "0" gives 1. A
    /// missing or unparsable value returns `fallback` unclamped.
    /// </summary>
    private static int ReadAutomaticIntegerEditorValue(
        System.Collections.Generic.IReadOnlyDictionary<string, string> values,
        string field,
        int fallback)
    {
        if (!values.TryGetValue(field, out var raw))
        {
            return fallback;
        }

        var trimmed = raw?.Trim() ?? "";
        if (trimmed.StartsWith(EncodedAutomaticBgMinAbovePrefix, StringComparison.Ordinal))
        {
            trimmed = trimmed.Substring(EncodedAutomaticBgMinAbovePrefix.Length);
        }

        return int.TryParse(trimmed, out var value)
            ? Math.Clamp(value, 1, 255)
            : fallback;
    }

    /// <summary>
    /// An explicit finite override is truncated and clamped to 4..255, so "3.9" becomes 4.
    /// Automatic, missing or unparsable overrides use the automatic value clamped to 5..255.
    /// </summary>
    private static int ResolveDenseBgMinAbove(string? overrideValue, int automaticValue)
    {
        return TryNormalizeBgMinAboveEditorValue(overrideValue, out var normalized) &&
               float.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var explicitValue) &&
               float.IsFinite(explicitValue)
            ? Math.Clamp((int)explicitValue, 4, 255)
            : Math.Clamp(automaticValue, 5, 255);
    }

    /// <summary>
    /// Lowest background minimum among tracings with object or DI analysis and background
    /// correction on, each raised to at least 5, combined with the enabled cell-mask channels.
    /// Returns 5 when nothing contributes.
    /// </summary>
    private int ComputeAutomaticBgMinAbove(CropImageSettings settings)
    {
        var minimum = int.MaxValue;
        if (_currentWvParams?.List != null)
        {
            foreach (var tracing in _currentWvParams.List)
            {
                if (tracing == null || !(tracing.ObjectAnalysis || tracing.DI_Analysis))
                {
                    continue;
                }
                if (!tracing.BGCorrect_Use)
                {
                    continue;
                }
                minimum = Math.Min(minimum, Math.Max(5, (int)tracing.BGMin_Above));
            }
        }
        AddChannelMinimum(settings?.Cell_Mask_Channels, ref minimum);
        return minimum == int.MaxValue ? 5 : minimum;
    }

    /// <summary>
    /// Dictionary-based counterpart: uses the segmentation wavelength threshold (or
    /// `fallbackThresholdRaw` when that is blank) plus the cell-mask channel list. Returns 5 when
    /// neither contributes.
    /// </summary>
    private static int ComputeAutomaticBgMinAbove(
        System.Collections.Generic.IReadOnlyDictionary<string, string> values,
        string? fallbackThresholdRaw = null)
    {
        var minimum = int.MaxValue;
        var thresholdRaw = TryGetSegmentationWavelengthThresholdRaw(values);
        if (string.IsNullOrWhiteSpace(thresholdRaw))
        {
            thresholdRaw = fallbackThresholdRaw;
        }
        AddThresholdMinimum(thresholdRaw, ref minimum);
        if (values.TryGetValue(CellMaskChannelsField, out var cellMask))
        {
            AddChannelMinimum(ParseChannelThresholdList(cellMask, false), ref minimum);
        }
        return minimum == int.MaxValue ? 5 : minimum;
    }

    /// <summary>
    /// Only an enabled threshold counts. A malformed threshold string raises FormatException, which
    /// is swallowed so it contributes nothing.
    /// </summary>
    private static void AddThresholdMinimum(string? thresholdRaw, ref int minimum)
    {
        if (string.IsNullOrWhiteSpace(thresholdRaw))
        {
            return;
        }

        try
        {
            FIVE.VelveRia.wvDisplayParam.ThresholdBgParser.Parse(thresholdRaw, out _, out var enabled, out _, out var bgMinAbove);
            if (enabled)
            {
                minimum = Math.Min(minimum, Math.Max(5, bgMinAbove));
            }
        }
        catch (FormatException)
        {
        }
    }

    /// <summary>
    /// Channels with a wavelength of 0 or less, or with background use off, are skipped; the rest
    /// are floored at 5 before taking the minimum.
    /// </summary>
    private static void AddChannelMinimum(
        System.Collections.Generic.IEnumerable<DORNEVIA.Seg.ChannelThreshold>? channels,
        ref int minimum)
    {
        if (channels == null)
        {
            return;
        }

        foreach (var channel in channels)
        {
            if (channel == null || channel.Wavelength <= 0)
            {
                continue;
            }
            if (channel.BgUse)
            {
                minimum = Math.Min(minimum, Math.Max(5, channel.BgMinAbove));
            }
        }
    }

    /// <summary>
    /// Both the plain automatic keyword and prefix-encoded values normalize to "y"; anything else
    /// goes to the library normalizer.
    /// </summary>
    private static bool TryNormalizeBgMinAboveEditorValue(string? value, out string normalized)
    {
        if (string.Equals(value?.Trim(), AutomaticBgMinAboveValue, StringComparison.OrdinalIgnoreCase))
        {
            normalized = "y";
            return true;
        }
        if (value?.Trim().StartsWith(EncodedAutomaticBgMinAbovePrefix, StringComparison.Ordinal) == true)
        {
            normalized = "y";
            return true;
        }
        return Segmentation.TryNormalizeBgMinAboveOverride(value, out normalized);
    }

    private static string? BuildBgMinAboveWarning(
        System.Collections.Generic.IReadOnlyDictionary<string, string> values,
        string? fallbackThresholdRaw = null)
        => null;

    /// <summary>
    /// `wavelength` is 1-based here; the image lookup gets `wavelength - 1`. Settings and
    /// wavelength info are sanitized before previewing. The method returns silently when no well or
    /// image is available, and reports preview failures through `Status`.
    /// </summary>
    private void PreviewSpotMask(CropImageSettings previewSettings, int wavelength)
    {
        if (!TryGetSelectedWell(out var selectedWell)) return;

        var displayParams = BuildCurrentWvParams();
        Segmentation.SanitizeCropSettings(previewSettings);
        Segmentation.SanitizeWavelengthInfo(displayParams);
        NormalizeSegmentationWavelengthChoices(previewSettings, reportChanges: false);

        FIVE.VelveRia.XDCE_Image? selectedImage = GetCurrentPreviewImage(
            selectedWell,
            wavelength - 1);
        if (selectedImage == null) return;

        try
        {
            var previewDisplayParams = _segmentation.PreviewSpotMask(
                previewSettings,
                displayParams,
                selectedImage,
                selectedWell,
                _imageQueue,
                wavelength,
                draw: false);
            // The segmentation overlay is cleared before the spot-mask buffers are shown.
            ResetSegmentationPreviewOverlay();
            ShowPreviewBuffers(
                previewDisplayParams,
                $"Spot Mask WV{wavelength} preview",
                selectedImage);
            AppendOutput(previewDisplayParams.Report);
        }
        catch (Exception ex)
        {
            Status = $"Spot Mask preview failed: {ex.Message}";
            AppendOutput(Status);
        }
    }
}
