/*
 * Turns the current crop settings and wavelength parameters into the label/value rows of the
 * segmentation settings editor, then trims those rows to fit the run mode.
 * BuildSegSettingsFieldsForMode first normalizes the shared _cropSettings and _currentWvParams. It
 * then derives automatic values and records several dialog fields (algorithm, adaptive area
 * defaults, minimum thresholds) that other parts of the class read later. It builds the full row
 * list and removes rows by label, using the static predicates, which compare labels by exact
 * ordinal match against the field-name constants. ResolveNeuralModelDefaults fills neural values
 * from the settings first, then from a readable model manifest, then from fixed fallbacks, and
 * clamps the result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Seg;
using FuzzySharp;
using Google.Apis.Sheets.v4;
using VelveRia;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Returns rows in display order for one view. Passing diMode true forces the DI-only view
    /// whatever the wavelength table says; passing false lets the run mode from _currentWvParams
    /// decide. Calling it also overwrites several dialog-state fields as a side effect.
    /// </summary>
    private List<(string Label, string Value)> BuildSegSettingsFieldsForMode(bool diMode)
    {
        var cs = _cropSettings;
        // Re-apply the normalization so the displayed values match what will be persisted.
        Segmentation.SanitizeCropSettings(cs);
        // Runs before SegRunMode.From below, so the run mode is read from the normalized
        // wavelength parameters, not the raw ones.
        Segmentation.SanitizeWavelengthInfo(_currentWvParams);
        NormalizeSegmentationWavelengthChoices(cs, false);

        // The run mode comes from the wvParams table.
        var mode       = SegRunMode.From(_currentWvParams?.List);
        // Worked cases: with diMode true, showDiOnly and showDi are true and showSeg is false, so
        // the Segmentation Wavelength row is never inserted. With diMode false, all three flags
        // follow the run mode alone.
        bool showDiOnly = diMode || mode.DIOnly;
        bool showSeg    = !diMode && mode.AnySegmentation;
        bool showDi     = diMode || mode.AnyDI;

        // These values form a chain. The automatic background minimum is resolved against its
        // override, that result feeds the automatic nuclei edge delta, and the edge delta feeds
        // the core delta. Changing one step shifts every value shown after it.
        int autoBgMinAbove = ComputeAutomaticBgMinAbove(cs);
        int resolvedBgMinAbove = ResolveDenseBgMinAbove(cs.BGMinAboveOverride, autoBgMinAbove);
        int autoNucleiEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(cs, resolvedBgMinAbove);
        int autoNucleiCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(cs, autoNucleiEdgeDelta);
        // Resolved once here so that every neural row below comes from the same resolution,
        // including any manifest read.
        var neuralDefaults = ResolveNeuralModelDefaults(cs);

        // Pixel calibration comes from the .xdce, not from the settings.
        var (extPixelX, extPixelY) = CropImageSettings.ReadPixelCalibration(Folder?.XDCE);

        // Stored for later use by the dialog; the Segmentation Algorithm row below resolves the
        // same value again.
        _lastSegmentationDialogAlgorithm = ResolveSegmentationAlgorithm(cs);
        var adaptiveFloor = SegmentationSizingDefaultsForObjective(GetObjectiveMagnificationOrDefault(Folder));
        // Records the current min/max area pair only while it still equals the objective's sizing
        // defaults (Item2 and Item3), no area settings have been loaded and adaptive Otsu mode is
        // off. In every other case it is null, so a later reader can tell whether the areas were
        // defaults taken from the objective.
        _adaptiveAreaDefaultsFrom =
            _segmentationAreaSettingsLoaded || cs.AdaptiveOtsuMode || cs.MinAreaPixels != adaptiveFloor.Item2 || cs.MaxAreaPixels != adaptiveFloor.Item3
                ? null
                : (cs.MinAreaPixels, cs.MaxAreaPixels);
        _traditionalDialogMinimumThreshold =
            cs.Min_Threshold.ToString(CultureInfo.InvariantCulture);
        // Shown on a 0–255 scale. In adaptive mode the lower bound is scaled, so 0.02 gives 5.1.
        // Otherwise 8/255 × 255 gives "8".
        _adaptiveDialogMinimumThreshold =
            ((cs.AdaptiveOtsuMode ? cs.AdaptiveOtsuLowerBound : 8.0 / 255.0) * 255.0).ToString(
                "0.#####", CultureInfo.InvariantCulture);

        // Every row is built here first. The filters further down remove rows by label, so each
        // label must match, character for character, the constants the predicates test.
        var fields = new List<(string Label, string Value)>
        {
            ("Crop Width",                       cs.CropSize.Width.ToString()),
            ("Crop Height",                      cs.CropSize.Height.ToString()),
            ("Extension",                        cs.SaveTypeExtension_NoDot ?? ""),
            ("Min Area",                         cs.MinAreaPixels.ToString()),
            ("Max Area",                         cs.MaxAreaPixels.ToString()),
            ("Max Overlap %",                    cs.MaxOverlapAllowed.ToString()),
            ("DI_Fragmented_CompactnessThresh",  cs.DI_Fragmented_CompactnessThresh.ToString()),
            ("DI_Max_Area_Bounding",             cs.DI_Max_Area_Bounding.ToString()),
            ("DI_MinPerimeterDensity",           cs.DI_MinPerimeterDensity.ToString()),
            ("DI_Slice_ModulusFactor_PreBin",    cs.DI_Slice_ModulusFactor_PreBin.ToString()),
            ("Only Assign Regions(y)",           cs.OnlyForRegionAssignment ? "y" : ""),
            ("Also Assign Regions(y)",           cs.AlsoAssignRegions ? "y" : ""),
            ("Save Cropped Images(y)",           cs.SaveCroppedImages ? "y" : ""),
            ("Export Histogram(y)",              cs.ExportHistogram ? "y" : ""),
            // 0 reads as "unset" and resolves to the built-in 2; fill in the default for the
            // viewer rather than showing a blank or a 0 that has no meaning.
            ("SegDI_BinFactor",                 (cs.SegDI_BinFactor == 0 ? 2 : cs.SegDI_BinFactor).ToString()),
            // Blank means unset.
            (SpotBinFactorField,                cs.Spot_BinFactor?.ToString(CultureInfo.InvariantCulture) ?? ""),
            ("Nuclear Splitting Algorithm",     NuclearSplitting.DisplayName(NuclearSplitting.Resolve(cs))),
            ("Seg_Padding_Budget(0.X)",         cs.Seg_Padding_Budget.ToString()),
            (SegCollarPixelsField,              cs.Seg_Collar_Pixels.ToString()),
            ("Seg_Nucleus_Offset",              cs.Seg_Nucleus_Offset.ToString(CultureInfo.InvariantCulture)),
            ("Seg_Nucleus_Units",               cs.Seg_Nucleus_Units),
            ("Seg_Collar_Offset",               SegmentationMaskAdjustments.CollarOffset(cs).ToString(CultureInfo.InvariantCulture)),
            ("Seg_Collar_Units",                cs.Seg_Collar_Units),
            ("Minimum_Threshold",              SegmentationUtils.GetMinimumThreshold(cs).ToString("0.#####", CultureInfo.InvariantCulture)),
            ("Max Height/Width Ratio",          cs.Height_Width_Ratio.ToString()),
            ("Minimum Nuclei Fill",             cs.Min_Nuclei_Fill.ToString(CultureInfo.InvariantCulture)),
            ("Auto_Correlation(y)",             cs.Auto_Correlation ? "y" : ""),
            (PearsonCorrelationWithinMaskField, cs.Pearson_Correlation_Within_Mask ? "y" : ""),
            ("UseFillCloseEllipses(y)",         showDiOnly         ? "" : (cs.UseFillCloseEllipses ? "y" : "")),
            (PearsonCorrelationWavelengthAField,WavelengthFieldValue(cs.Pearson_Correlation_Wavelength_A)),
            (PearsonCorrelationWavelengthBField,WavelengthFieldValue(cs.Pearson_Correlation_Wavelength_B)),
            ("Class_Min_Confidence",          cs.Class_Min_Confidence.ToString("F3", CultureInfo.InvariantCulture)),
            (CellMaskChannelsField,             FormatChannelThresholdList(
                                                   cs.Cell_Mask_Channels, cs.Cell_Mask_Wavelength, cs.Cell_Mask_Threshold,
                                                   cs.Cell_Mask_Thresh,
                                                   cs.Cell_Mask_Bg_Use, cs.Cell_Mask_bgRadius)),
            ("Extended_Enabled(y)",            cs.Extended_Enabled ? "y" : ""),
            ("Extended_Reach",                 cs.FormatExtendedReach()),
            // A zero reach is shown in pixels.
            ("Extended_Units",                 cs.Extended_Reach == 0 ? "px" : cs.Extended_Units),
            ("Extended_PixelWidth_um",         extPixelX.ToString(CultureInfo.InvariantCulture)),
            ("Extended_PixelHeight_um",        extPixelY.ToString(CultureInfo.InvariantCulture)),
            (SpotChannelsField,                 FormatSpotChannelThresholdList(
                                                   cs.Spot_Channels, cs.Spot_Detection_Wavelength, cs.Spot_Detection_Threshold_Raw,
                                                   cs.Spot_Detection_Threshold,
                                                   cs.Spot_Bg_Use, cs.Spot_BgRadius,
                                                   Segmentation.ResolveSpotName(cs, Folder?.InCell_Wavelength_Notes),
                                                   cs.Spot_Min_Area,
                                                   cs.Spot_Max_Area,
                                                   wavelength => DefaultSpotNameForDisplayWavelength(wavelength))),
            ("Classification_Model_Name",        JoinClassificationValues(new[] { cs.Seg_Classification_Model, ClassificationModelPath })),
            ("Classification_Model_Meta",        JoinClassificationValues(new[] { cs.Seg_Classification_Metadata, ClassificationMetaPath })),
            ("Use_Single_Directory(y)",          cs.Use_Single_Directory ? "y" : ""),
            ("ClipPostThresh(y)",                cs.ClipPostThresh ? "y" : ""),
            (Legacy8BitThresholdingField,        cs.Legacy8BitThresholding ? "y" : ""),
            (BgMinAboveOverrideField,            FormatBgMinAboveEditorValue(cs.BGMinAboveOverride, ComputeAutomaticBgMinAbove(cs))),
            (SegmentationAlgorithmField,         ResolveSegmentationAlgorithm(cs)),
            (NeuralModelField,                   cs.Seg_Object_Detection_Model ?? ""),
            (NeuralMetadataField,                cs.Seg_Object_Detection_Metadata ?? ""),
            (NeuralTileSizeField,                neuralDefaults.TileSize.ToString(CultureInfo.InvariantCulture)),
            (NeuralTileOverlapField,             neuralDefaults.TileOverlap.ToString(CultureInfo.InvariantCulture)),
            (NeuralPreResizeSizeField,           neuralDefaults.PreResizeSize.ToString(CultureInfo.InvariantCulture)),
            (NeuralConfidenceField,              neuralDefaults.Confidence.ToString("0.###", CultureInfo.InvariantCulture)),
            (NeuralIouField,                     neuralDefaults.IoU.ToString("0.###", CultureInfo.InvariantCulture)),
            (NeuralDedupIouField,                neuralDefaults.DedupIoU.ToString("0.###", CultureInfo.InvariantCulture)),
            (NeuralMaxDetectionsField,           neuralDefaults.MaxDetections.ToString(CultureInfo.InvariantCulture)),
            (NeuralClassesField,                 neuralDefaults.Classes),
            (NeuralWellsField,                   cs.Seg_Object_Detection_Wells ?? ""),
            (NeuralFovsField,                    cs.Seg_Object_Detection_Fovs ?? ""),
            (NeuralFixedBlackField,              neuralDefaults.FixedBlackPoint.ToString(CultureInfo.InvariantCulture)),
            (NeuralFixedWhiteField,              neuralDefaults.FixedWhitePoint.ToString(CultureInfo.InvariantCulture)),
            (DenseNucleiBackgroundCorrectionField, FormatAutomaticPercentageEditorValue(
                                                   cs.DenseNucleiBackgroundCorrectionOverride,
                                                   Segmentation.ResolveDenseNucleiBackgroundCorrectionPercent(cs))),
            (DenseNucleiEdgeDeltaField,          FormatAutomaticIntegerEditorValue(
                                                   cs.DenseNucleiEdgeDeltaOverride,
                                                   autoNucleiEdgeDelta)),
            (DenseNucleiCoreDeltaField,          FormatAutomaticIntegerEditorValue(
                                                   cs.DenseNucleiCoreDeltaOverride,
                                                   autoNucleiCoreDelta)),
            (DenseNucleiWellsField,              cs.DenseNucleiWells ?? ""),
            (DenseNucleiFovsField,               cs.DenseNucleiFovs ?? ""),
            (AdaptiveOtsuWindowField,            cs.AdaptiveOtsuWindow.ToString(CultureInfo.InvariantCulture)),
            (AdaptiveOtsuSmoothingScaleField,    cs.AdaptiveOtsuSmoothingScale.ToString("0.####", CultureInfo.InvariantCulture)),
            (AdaptiveOtsuCorrectionFactorField,  cs.AdaptiveOtsuCorrectionFactor.ToString("0.####", CultureInfo.InvariantCulture)),
            (AdaptiveOtsuLowerBoundField,        cs.AdaptiveOtsuLowerBound.ToString("0.#####", CultureInfo.InvariantCulture)),
            (AdaptiveOtsuUpperBoundField,        cs.AdaptiveOtsuUpperBound.ToString("0.#####", CultureInfo.InvariantCulture)),
            (AdaptiveOtsuFloorField,             cs.AdaptiveOtsuFloorPercent.ToString("0.##", CultureInfo.InvariantCulture)),
            (AdaptiveOtsuClumpLimitField,        cs.AdaptiveOtsuClumpLimit.ToString("0.##", CultureInfo.InvariantCulture)),
            (AdaptiveOtsuMultiLevelField,        cs.AdaptiveOtsuMultiLevel ? "y" : ""),
            (AdaptiveOtsuBackgroundField,        cs.AdaptiveOtsuBackgroundRadius.ToString(CultureInfo.InvariantCulture)),
        };
        // With segmentation, Min Area / Max Area travel inside the Segmentation Wavelength
        // row, which leads the list.
        if (showSeg)
        {
            // Only the first non-null parameter marked for object analysis supplies the threshold.
            // A blank Threshold_Raw, or no such parameter, falls back to "85/10".
            var objectParam = _currentWvParams?.List?.FirstOrDefault(p => p != null && p.ObjectAnalysis);
            string segmentationThreshold = !string.IsNullOrWhiteSpace(objectParam?.Threshold_Raw) ? objectParam.Threshold_Raw : "85/10";
            // A blank object name shows as "Nuclei". Any other name is trimmed first.
            string segmentationObjectName = string.IsNullOrWhiteSpace(cs.Object_Name) ? "Nuclei" : cs.Object_Name.Trim();

            // The separate area rows are removed before the combined row is inserted, so the min
            // and max areas appear only inside the Segmentation Wavelength value.
            fields.RemoveAll(f =>
                f.Label == "Min Area" || f.Label == "Max Area");
            // Index 0 places this row at the head of the list, ahead of Crop Width.
            fields.Insert(0, (SegmentationWavelengthField, EncodeSegmentationWavelength(cs.MinAreaPixels, cs.MaxAreaPixels, segmentationThreshold, segmentationObjectName)));
        }

        // The DI-only path returns here, so the DI_ filter below never runs for it. A row survives
        // only if IsDiOnlyVisibleField accepts its label, and that includes the Segmentation
        // Wavelength row when it was inserted.
        if (showDiOnly)
        {
            // DIOnly: keep only the DI-visible rows.
            fields.RemoveAll(f => !IsDiOnlyVisibleField(f.Label));
            return fields;
        }
        else if (!showSeg)
        {
            // Without segmentation, hide the cell-mask, spot, Pearson, neural,
            // dense-nuclei, adaptive-Otsu, offset and algorithm rows.
            fields.RemoveAll(f =>
                IsCellMaskOrSpotSettingsField(f.Label)
                || IsPearsonCorrelationWithinMaskSettingsField(f.Label)
                || IsNeuralObjectField(f.Label)
                || IsDenseNucleiDetailField(f.Label)
                || IsAdaptiveOtsuDetailField(f.Label)
                || f.Label is "Seg_Nucleus_Offset" or "Seg_Nucleus_Units"
                              or "Seg_Collar_Offset" or "Seg_Collar_Units"
                || string.Equals(f.Label, SegmentationAlgorithmField, StringComparison.Ordinal));
        }

        // Without DI, hide the DI_ rows.
        if (!showDi)
        {
            // The prefix test is case-sensitive and anchored at the start. "SegDI_BinFactor" does
            // not begin with "DI_", so it stays visible even without DI.
            fields.RemoveAll(f => f.Label.StartsWith("DI_", StringComparison.Ordinal));
        }

        return fields;

        // Zero or negative wavelengths show as OffChoice: 0 and -1 both map to it, while 488 shows
        // as "488".
        string WavelengthFieldValue(int wavelength)
        {
            return wavelength <= 0
                ? OffChoice
                : wavelength.ToString();
        }
    }
    /// <summary>
    /// The "Extended_" prefix covers all five Extended_ rows, including the pixel-size rows read
    /// from the .xdce. The IsAnyField pairs also accept the legacy spellings of the cell-mask and
    /// spot labels, so rows under either name are filtered the same way.
    /// </summary>
    private static bool IsCellMaskOrSpotSettingsField(string label)
    {
        return label.StartsWith("Extended_", StringComparison.Ordinal)
               || string.Equals(label, SpotBinFactorField, StringComparison.Ordinal)
               || string.Equals(label, CellMaskChannelsField, StringComparison.Ordinal)
               || string.Equals(label, SpotChannelsField, StringComparison.Ordinal)
               || IsAnyField(label, CellMaskWavelengthField, LegacyCellMaskWavelengthField)
               || IsAnyField(label, CellMaskThresholdField, LegacyCellMaskThresholdField)
               || IsAnyField(label, SpotDetectionWavelengthField, LegacySpotDetectionWavelengthField)
               || IsAnyField(label, SpotDetectionThresholdField, LegacySpotDetectionThresholdField)
               || IsAnyField(label, SpotMinAreaField, LegacySpotMinAreaField)
               || IsAnyField(label, SpotMaxAreaField, LegacySpotMaxAreaField)
               || IsAnyField(label, SpotNameField, LegacySpotNameField);
    }
    /// <summary>
    /// Each Pearson row is matched under its current, legacy and underscored spellings, so the
    /// filter in BuildSegSettingsFieldsForMode removes the row whichever label it carries.
    /// </summary>
    private static bool IsPearsonCorrelationWithinMaskSettingsField(string label)
    {
        return IsAnyField(
                   label,
                   PearsonCorrelationWithinMaskField,
                   UnderscoredPearsonCorrelationWithinMaskField)
               || IsAnyField(
                   label,
                   PearsonCorrelationWavelengthAField,
                   LegacyPearsonCorrelationWavelengthAField,
                   UnderscoredPearsonCorrelationWavelengthAField)
               || IsAnyField(
                   label,
                   PearsonCorrelationWavelengthBField,
                   LegacyPearsonCorrelationWavelengthBField,
                   UnderscoredPearsonCorrelationWavelengthBField);
    }
    /// <summary>
    /// Plain linear scan with ordinal, case-sensitive equality against NeuralObjectFields. A label
    /// that differs only in case or spacing is not matched and stays visible.
    /// </summary>
    private static bool IsNeuralObjectField(string label)
    {
        for (var i = 0; i < NeuralObjectFields.Length; i++)
        {
            if (string.Equals(label, NeuralObjectFields[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Same exact-match scan as IsNeuralObjectField, run against AdaptiveOtsuDetailFields.
    /// </summary>
    private static bool IsAdaptiveOtsuDetailField(string label)
    {
        for (var i = 0; i < AdaptiveOtsuDetailFields.Length; i++)
        {
            if (string.Equals(label, AdaptiveOtsuDetailFields[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Same exact-match scan, run against DenseNucleiDetailFields.
    /// </summary>
    private static bool IsDenseNucleiDetailField(string label)
    {
        for (var i = 0; i < DenseNucleiDetailFields.Length; i++)
        {
            if (string.Equals(label, DenseNucleiDetailFields[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Each value comes from the first valid source in this order: a set value in the settings,
    /// then the manifest named by the metadata path, then a fixed fallback. Range limits are
    /// applied once, at the end. A null settings object counts as having nothing set.
    /// </summary>
    private NeuralModelDefaults ResolveNeuralModelDefaults(CropImageSettings settings)
    {
        // With null settings, the lifted comparison null > 0 is false, so the 448 fallback
        // applies; a zero or negative size also counts as unset.
        int tileSize = settings?.Seg_Object_Detection_Tile_Size > 0
            ? settings.Seg_Object_Detection_Tile_Size
            : 448;
        // A negative overlap means unset. The fallback is one eighth of the tile size, at least 1:
        // a tile of 448 gives 56.
        int overlap = settings?.Seg_Object_Detection_Tile_Overlap >= 0
            ? settings.Seg_Object_Detection_Tile_Overlap
            : Math.Max(1, tileSize / 8);
        int preResize = settings?.Seg_Object_Detection_Pre_Resize_Size >= 0
            ? settings.Seg_Object_Detection_Pre_Resize_Size
            : 0;
        // NaN also fails the >= 0 test, so a NaN confidence falls back to 0.25 like a negative
        // one.
        float confidence = settings is not null && settings.Seg_Object_Detection_Confidence >= 0f
            ? settings.Seg_Object_Detection_Confidence
            : 0.25f;
        float iou = settings is not null && settings.Seg_Object_Detection_IoU >= 0f
            ? settings.Seg_Object_Detection_IoU
            : 0.7f;
        // With no dedup threshold set, it follows the resolved IoU and not a separate constant.
        float dedupIou = settings is not null && settings.Seg_Object_Detection_Dedup_IoU >= 0f
            ? settings.Seg_Object_Detection_Dedup_IoU
            : iou;
        int maxDetections = settings?.Seg_Object_Detection_Max_Detections > 0
            ? settings.Seg_Object_Detection_Max_Detections
            : 300;
        string classes = settings?.Seg_Object_Detection_Classes?.Trim() ?? "";
        // -1 marks an unset black or white point; the validity checks below decide whether the
        // pair can be used.
        int fixedBlackPoint = settings?.Seg_Object_Detection_Fixed_Black_Point ?? -1;
        int fixedWhitePoint = settings?.Seg_Object_Detection_Fixed_White_Point ?? -1;

        // Unset values are taken from the model's metadata file when it exists.
        string metadataPath = settings?.Seg_Object_Detection_Metadata?.Trim() ?? "";
        // A missing file skips the manifest step entirely, so only the settings and fixed
        // fallbacks apply.
        if (!string.IsNullOrWhiteSpace(metadataPath) && File.Exists(metadataPath))
        {
            try
            {
                var manifest = YoloOnnxRunner.LoadManifest(metadataPath);
                // Each test is the negation of the matching test above, so a manifest value
                // replaces exactly the values that fell back to defaults. Values set in the
                // settings are never overwritten.
                if (!(settings?.Seg_Object_Detection_Tile_Size > 0))
                {
                    // A manifest source tile size of zero or less falls back to the model input
                    // width.
                    tileSize = manifest.Tiling.SourceTileSize > 0
                        ? manifest.Tiling.SourceTileSize
                        : manifest.Input.Width;
                }

                if (!(settings?.Seg_Object_Detection_Tile_Overlap >= 0))
                {
                    // The overlap fallback uses tileSize as it stands after the manifest step, so
                    // it can differ from the value computed before it.
                    overlap = manifest.Tiling.Overlap >= 0
                        ? manifest.Tiling.Overlap
                        : Math.Max(1, tileSize / 8);
                }
                if (!(settings?.Seg_Object_Detection_Pre_Resize_Size >= 0))
                {
                    // Only a square pre-resize is carried over. A non-square one, such as 640×480,
                    // becomes 0.
                    preResize = manifest.Preprocess.PreResize.Width == manifest.Preprocess.PreResize.Height
                        ? manifest.Preprocess.PreResize.Width
                        : 0;
                }
                if (settings is null || !(settings.Seg_Object_Detection_Confidence >= 0f))
                {
                    confidence = manifest.Postprocess.ConfidenceThreshold;
                }
                if (settings is null || !(settings.Seg_Object_Detection_IoU >= 0f))
                {
                    iou = manifest.Postprocess.IouThreshold;
                }
                if (settings is null || !(settings.Seg_Object_Detection_Dedup_IoU >= 0f))
                {
                    // With no dedup value in the manifest, it takes the IoU just resolved, which
                    // may itself have come from the manifest.
                    dedupIou = manifest.Postprocess.DedupIouThreshold ?? iou;
                }
                if (!(settings?.Seg_Object_Detection_Max_Detections > 0))
                {
                    maxDetections = manifest.Postprocess.MaxDetections;
                }
                // Classes come from the manifest only when the settings left them blank.
                if (string.IsNullOrWhiteSpace(classes))
                {
                    classes = FormatDefaultIncludedClasses(manifest);
                }
                // The manifest normalization is used only when the settings pair is not valid. If
                // the manifest has none either, the pair becomes -1, -1 again and the check
                // further down applies.
                if (!NeuralObjectSegmentation.IsValidFixedNormalization(fixedBlackPoint, fixedWhitePoint))
                {
                    fixedBlackPoint = manifest.Preprocess?.Normalization?.BlackPoint ?? -1;
                    fixedWhitePoint = manifest.Preprocess?.Normalization?.WhitePoint ?? -1;
                }
            }
            catch
            {
                // Unreadable metadata leaves the defaults resolved so far.
            }
        }

        if (string.IsNullOrWhiteSpace(classes))
        {
            // An empty class list, after both sources, is shown as "all".
            classes = "all";
        }
        // As a last resort the pair comes from the object display's current normalization.
        if (!NeuralObjectSegmentation.IsValidFixedNormalization(fixedBlackPoint, fixedWhitePoint))
        {
            (fixedBlackPoint, fixedWhitePoint) = CurrentObjectDisplayNormalization();
        }

        // The tile size is raised to at least InterestingZoomMaxSamplesPerAxis. The overlap is
        // then kept strictly below the tile size: a tile of 448 with an overlap of 500 gives 447,
        // and a negative overlap from the manifest gives 0.
        tileSize = Math.Max(InterestingZoomMaxSamplesPerAxis, tileSize);
        overlap = Math.Clamp(overlap, 0, tileSize - 1);
        // The last guards: pre-resize is at least 0, the three thresholds are clamped to 0–1 (1.2
        // becomes 1), and a manifest MaxDetections of 0 becomes 1.
        return new(
            tileSize,
            overlap,
            Math.Max(0, preResize),
            Math.Clamp(confidence, 0f, 1f),
            Math.Clamp(iou, 0f, 1f),
            Math.Clamp(dedupIou, 0f, 1f),
            Math.Max(1, maxDetections),
            classes,
            fixedBlackPoint,
            fixedWhitePoint);
    }
}
