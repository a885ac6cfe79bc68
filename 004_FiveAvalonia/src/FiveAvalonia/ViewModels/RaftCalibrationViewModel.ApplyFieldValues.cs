/*
 * Copies the text values of a settings editor, keyed by field label, onto a CropImageSettings
 * object, parsing, validating and cross-linking them as it goes. TryApplyFieldValues is the entry
 * point; it calls ApplyAdaptiveOtsuFieldValues and ApplySegmentationAlgorithmSelection for two
 * groups of fields, and reads keys through the TryGetFieldValue overloads, which fall back to
 * older labels. Fields that are absent leave the matching setting unchanged, so a partial
 * dictionary updates only what it names. The order of the steps matters, because later fields such
 * as the splitting algorithm overwrite flags set earlier. Bad input is reported through Status and
 * the output log instead of being thrown to the caller.
 */
using FiveAvalonia.Mvvm;
using CoreImageLoader;
using FiveAvalonia.Services;
using FIVE;
using FIVE.Geometry;
using DORNEVIA.Seg;
using System;
using System.Collections.Generic;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Applies every recognised field in values to c and returns true, or returns false after
    /// reporting the first failure. updateViewModelPaths decides whether view-model state
    /// (threshold grid, classification paths) is also updated. c is changed in place as each field
    /// is read, so any assignments made before a failure stay on c.
    /// </summary>
    private bool TryApplyFieldValues(IReadOnlyDictionary<string, string> values, CropImageSettings c, bool updateViewModelPaths)
    {
        try
        {
            // The well dictionary text is stored exactly as given, with no parsing or trimming.
            if (values.TryGetValue("Well Dictionary", out var wellDict))
                c.WellLookUp_WellLabel_Comma_Folder_Semicolon = wellDict;

            // If a key is present but does not parse, int.TryParse leaves the out value at 0 and
            // the matching has-flag is false, so that dimension counts as missing.
            int cropW = 0, cropH = 0;
            var hasCropW = values.TryGetValue("Crop Width", out var cropWRaw) && int.TryParse(cropWRaw, out cropW);
            var hasCropH = values.TryGetValue("Crop Height", out var cropHRaw) && int.TryParse(cropHRaw, out cropH);
            // A single given dimension makes a square: only width 100 gives Size(100, 100), only
            // height 80 gives Size(80, 80), and both give (width, height). If neither parses,
            // CropSize is left as it was.
            if (hasCropW || hasCropH) c.CropSize = new Size(hasCropW ? cropW : cropH, hasCropH ? cropH : (hasCropW ? cropW : cropH));

            if (values.TryGetValue("Extension", out var ext))
                c.SaveTypeExtension_NoDot = ext;
            // Min and Max Area can be overwritten a few steps later by the segmentation wavelength
            // field, which sets both.
            if (values.TryGetValue("Min Area", out var minArea) && int.TryParse(minArea, out var minAreaInt))
                c.MinAreaPixels = minAreaInt;
            if (values.TryGetValue("Max Area", out var maxArea) && int.TryParse(maxArea, out var maxAreaInt))
                c.MaxAreaPixels = maxAreaInt;
            // The segmentation wavelength field carries several settings at once. Because it is
            // read after Min Area and Max Area, its decoded areas take precedence when both are
            // supplied.
            if (values.TryGetValue(SegmentationWavelengthField, out var segWavelengthInput))
            {
                var (segMinArea, segMaxArea, thresholdImage, objectName) = DecodeSegmentationWavelength(segWavelengthInput);
                c.MinAreaPixels = segMinArea;
                c.MaxAreaPixels = segMaxArea;
                // A blank decoded object name falls back to "Nuclei", so Object_Name is never left
                // blank by this field.
                c.Object_Name = string.IsNullOrWhiteSpace(objectName) ? "Nuclei" : objectName;
                // The threshold grid belongs to the view model, so it is only updated when the
                // caller asked for view-model paths.
                if (updateViewModelPaths) ApplySegThresholdToGrid(thresholdImage);
            }
            // Plain TryParse calls here use the current culture, unlike the invariant-culture
            // parses further down; unparseable values are skipped silently.
            if (values.TryGetValue("Max Overlap %", out var maxOverlap) && float.TryParse(maxOverlap, out var maxOverlapFloat))
                c.MaxOverlapAllowed = maxOverlapFloat;
            if (values.TryGetValue("DI_Fragmented_CompactnessThresh", out var diCompactness) && double.TryParse(diCompactness, out var diCompactnessDouble))
                c.DI_Fragmented_CompactnessThresh = diCompactnessDouble;
            if (values.TryGetValue("DI_Max_Area_Bounding", out var diMaxBounding) && int.TryParse(diMaxBounding, out var diMaxBoundingInt))
                c.DI_Max_Area_Bounding = diMaxBoundingInt;
            if (values.TryGetValue("DI_MinPerimeterDensity", out var diDensity) && double.TryParse(diDensity, out var diDensityDouble))
                c.DI_MinPerimeterDensity = diDensityDouble;
            if (values.TryGetValue("DI_Slice_ModulusFactor_PreBin", out var diSliceFactor) && int.TryParse(diSliceFactor, out var diSliceFactorInt))
                c.DI_Slice_ModulusFactor_PreBin = diSliceFactorInt;
            // Yes/no flags go through IsYesValue, so any present value, including blank, sets the
            // flag to whatever IsYesValue returns for it.
            if (values.TryGetValue("Only Assign Regions(y)", out var onlyAssign)) c.OnlyForRegionAssignment = IsYesValue(onlyAssign);
            if (values.TryGetValue("Also Assign Regions(y)", out var alsoAssign)) c.AlsoAssignRegions = IsYesValue(alsoAssign);
            if (values.TryGetValue("Save Cropped Images(y)", out var saveCrop)) c.SaveCroppedImages = IsYesValue(saveCrop);
            if (values.TryGetValue("Export Histogram(y)", out var exportHist)) c.ExportHistogram = IsYesValue(exportHist);
            if (values.TryGetValue("SegDI_BinFactor", out var segBinFactor) && int.TryParse(segBinFactor, out var segBinFactorInt))
                c.SegDI_BinFactor = segBinFactorInt;
            // Unlike most numeric fields, a bad Spot_BinFactor aborts the whole apply instead of
            // being skipped.
            if (values.TryGetValue(SpotBinFactorField, out var spotBinFactor))
            {
                // Blank stores null. The ResolveBlankSpotBinFactor call near the end of this
                // method then handles the null, after SegDI_BinFactor has been read.
                if (string.IsNullOrWhiteSpace(spotBinFactor))
                    c.Spot_BinFactor = null;
                else if (int.TryParse(spotBinFactor.Trim(), out var parsedBin) && (parsedBin == 1 || parsedBin == 2 || parsedBin == 4 || parsedBin == 8))
                    c.Spot_BinFactor = parsedBin;
                else
                    throw new FormatException("Spot_BinFactor must be 1, 2, 4 or 8, or blank to match SegDI_BinFactor.");
            }
            // Run_Watershed and DenseNucleiMode set here can be overwritten later by the Nuclear
            // Splitting Algorithm field or the Algorithm field.
            if (values.TryGetValue("Run_Watershed(y)", out var runWatershed))
                c.Run_Watershed = IsYesValue(runWatershed);
            if (values.TryGetValue(Legacy8BitThresholdingField, out var legacyEightBit))
                c.Legacy8BitThresholding = IsYesValue(legacyEightBit);
            if (values.TryGetValue(DenseNucleiModeField, out var denseNucleiMode))
                c.DenseNucleiMode = IsYesValue(denseNucleiMode);
            if (values.TryGetValue(AdaptiveOtsuModeField, out var adaptiveOtsuMode))
                c.AdaptiveOtsuMode = IsYesValue(adaptiveOtsuMode);
            // The adaptive Otsu parameters are applied after the mode flag, and they are applied
            // whether or not the mode is on, so their ranges are checked even when adaptive mode
            // is off.
            ApplyAdaptiveOtsuFieldValues(values, c);
            if (values.TryGetValue(DenseNucleiBackgroundCorrectionField, out var denseBackgroundCorrection))
            {
                // The normalize helper accepts Auto or 0 to 100, according to its error text. Its
                // normalized result, not the raw text, is what gets stored.
                if (!TryNormalizeDenseBackgroundCorrectionEditorValue(denseBackgroundCorrection, out var normalized))
                    throw new FormatException("Dense Nuclei Background Correction (%) must be Auto or an integer from 0 to 100.");
                c.DenseNucleiBackgroundCorrectionOverride = normalized;
            }
            if (values.TryGetValue(DenseNucleiEdgeDeltaField, out var denseEdgeDelta))
            {
                if (!TryNormalizeDenseDeltaEditorValue(denseEdgeDelta, out var normalized))
                    throw new FormatException("Dense Nuclei Edge Delta must be Auto or an integer from 1 to 255.");
                c.DenseNucleiEdgeDeltaOverride = normalized;
            }
            if (values.TryGetValue(DenseNucleiCoreDeltaField, out var denseCoreDelta))
            {
                if (!TryNormalizeDenseDeltaEditorValue(denseCoreDelta, out var normalized))
                    throw new FormatException("Dense Nuclei Core Delta must be Auto or an integer from 1 to 255.");
                c.DenseNucleiCoreDeltaOverride = normalized;
            }
            // A null or invalid scope throws; a valid scope is stored trimmed, and a null that
            // passes validation is stored as an empty string.
            if (values.TryGetValue(DenseNucleiWellsField, out var denseWells))
            {
                if (!Segmentation.IsValidDenseWellScope(denseWells))
                    throw new FormatException("Dense Nuclei Wells must use wells, row ranges, or scoped clauses such as B2; B-2; B..C; or B2:0-5; B5:10-12.");
                c.DenseNucleiWells = denseWells?.Trim() ?? "";
            }
            if (values.TryGetValue(DenseNucleiFovsField, out var denseFovs))
            {
                if (!Segmentation.IsValidDenseFovScope(denseFovs))
                    throw new FormatException("Dense Nuclei FOVs must use values or ranges such as 6,7,8,9; 6-9; or 6..9.");
                c.DenseNucleiFovs = denseFovs?.Trim() ?? "";
            }
            // Seg_Padding_Budget uses a current-culture float parse and is skipped silently if it
            // does not parse.
            if (values.TryGetValue("Seg_Padding_Budget(0.X)", out var segPaddingBudget) && float.TryParse(segPaddingBudget, out var segPaddingBudgetFloat))
                c.Seg_Padding_Budget = segPaddingBudgetFloat;
            // Reads the current label and falls back to the legacy label when the current one is
            // absent.
            if (TryGetFieldValue(values, SegCollarPixelsField, LegacySegCollarPixelsField, out var segCollarPixels) &&
                int.TryParse(segCollarPixels, out var segCollarPixelsInt))
            {
                c.Seg_Collar_Pixels = segCollarPixelsInt;
            }
            // Mask adjustments are read from the same dictionary and then validated against pixel
            // calibration, which comes from Folder?.XDCE. When Folder is null,
            // ReadPixelCalibration receives null.
            SegmentationMaskAdjustments.ReadSettings(values, c);
            var (settingsPixelXY, settingsPixelZ) = CropImageSettings.ReadPixelCalibration(Folder?.XDCE);
            SegmentationMaskAdjustments.Validate(c, settingsPixelXY, settingsPixelZ);
            if (values.TryGetValue("Max Height/Width Ratio", out var ratio) && float.TryParse(ratio, out var ratioFloat))
                c.Height_Width_Ratio = ratioFloat;
            // Blank means 0, which the error text describes as disabled. Otherwise the value must
            // parse with the invariant culture and lie in 0 to 1 inclusive: for example "0.4" is
            // stored, while "1.5" or "0,4" throws.
            if (values.TryGetValue("Minimum Nuclei Fill", out var minNucleiFill))
            {
                if (string.IsNullOrWhiteSpace(minNucleiFill))
                {
                    c.Min_Nuclei_Fill = 0f;
                }
                else if (float.TryParse(minNucleiFill, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minFillFloat)
                         && minFillFloat >= 0f && minFillFloat <= 1f)
                {
                    c.Min_Nuclei_Fill = minFillFloat;
                }
                else throw new FormatException("Minimum Nuclei Fill must be a number from 0 to 1 (0 disables it).");
            }
            if (values.TryGetValue("Auto_Correlation(y)", out var autoCorrelation))
                c.Auto_Correlation = IsYesValue(autoCorrelation);
            if (values.TryGetValue("Extended_Enabled(y)", out var extendedEnabled))
                c.Extended_Enabled = IsYesValue(extendedEnabled);
            // ParseExtendedReach may return null, which later skips reach resolution.
            if (values.TryGetValue("Extended_Reach", out var extendedReach))
                c.Extended_Reach = CropImageSettings.ParseExtendedReach(extendedReach);
            // A null units value falls back to "px"; an empty string is stored as is.
            if (values.TryGetValue("Extended_Units", out var extendedUnits))
                c.Extended_Units = extendedUnits ?? "px";
            // Reach is converted using pixel calibration only when extended mode is on and a reach
            // exists. Calibration is read again here instead of reusing the earlier values.
            if (c.Extended_Enabled && c.Extended_Reach is not null)
            {
                var (pixelXY, pixelZ) = CropImageSettings.ReadPixelCalibration(Folder?.XDCE);
                c.ResolveExtendedReach(pixelXY, pixelZ);
            }
            // Several labels are tried in order; the first label present in values wins, even if a
            // later one is also present.
            if (TryGetFieldValue(values, out var pearsonWithinMask, PearsonCorrelationWithinMaskField, UnderscoredPearsonCorrelationWithinMaskField))
                c.Pearson_Correlation_Within_Mask = IsYesValue(pearsonWithinMask);
            if (TryGetFieldValue(values, out var pearsonWavelengthA, PearsonCorrelationWavelengthAField, LegacyPearsonCorrelationWavelengthAField, UnderscoredPearsonCorrelationWavelengthAField))
            {
                // An off value stores 0. A value that is neither off nor an integer leaves the
                // previous wavelength in place.
                if (IsWavelengthOff(pearsonWavelengthA))
                    c.Pearson_Correlation_Wavelength_A = 0;
                else if (int.TryParse(pearsonWavelengthA, out var wavelengthA))
                    c.Pearson_Correlation_Wavelength_A = wavelengthA;
            }
            if (TryGetFieldValue(values, out var pearsonWavelengthB, PearsonCorrelationWavelengthBField, LegacyPearsonCorrelationWavelengthBField, UnderscoredPearsonCorrelationWavelengthBField))
            {
                if (IsWavelengthOff(pearsonWavelengthB))
                    c.Pearson_Correlation_Wavelength_B = 0;
                else if (int.TryParse(pearsonWavelengthB, out var wavelengthB))
                    c.Pearson_Correlation_Wavelength_B = wavelengthB;
            }
            if (values.TryGetValue("Class_Min_Confidence", out var classMinConfidence) && float.TryParse(classMinConfidence, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var classMinConfidenceFloat))
                c.Class_Min_Confidence = classMinConfidenceFloat;
            // Cell Mask: either the canonical multi-row list, or the legacy two-field pair.
            bool emptyCellMask = false;
            // Cell mask settings come either from the channel list or, if that key is missing,
            // from the legacy wavelength and threshold fields. Both paths end by keeping the list
            // and the single-wavelength fields in step.
            if (values.TryGetValue(CellMaskChannelsField, out var channelsRaw))
            {
                // The list is authoritative even when empty - clearing the rows disables the mask.
                c.Cell_Mask_Channels = ParseChannelThresholdList(channelsRaw, useSpotDefaults: false);
                // The first channel row is mirrored into the single-wavelength fields. A list that
                // yields a wavelength of 0 or less counts as empty, just like a list with no rows.
                MirrorCellMaskFromChannels(c);
                emptyCellMask = c.Cell_Mask_Channels.Count == 0 || c.Cell_Mask_Wavelength <= 0;
            }
            else
            {
                // Legacy path: an off value, such as one that IsWavelengthOff accepts, zeroes the
                // wavelength and marks the mask empty. An integer sets it. Any other value leaves
                // both the wavelength and the empty flag unchanged.
                if (TryGetFieldValue(values, CellMaskWavelengthField, LegacyCellMaskWavelengthField, out var cellWavelengthInput))
                {
                    if (IsWavelengthOff(cellWavelengthInput))
                    {
                        c.Cell_Mask_Wavelength = 0;
                        emptyCellMask = true;
                    }
                    else if (int.TryParse(cellWavelengthInput, out var cellWavelength))
                    {
                        c.Cell_Mask_Wavelength = cellWavelength;
                    }
                }
                // An empty mask clears the threshold instead of applying any threshold field, so a
                // stale threshold cannot survive with wavelength 0.
                if (emptyCellMask)
                    ApplyCellMaskThreshold(c, "");
                else if (TryGetFieldValue(values, CellMaskThresholdField, LegacyCellMaskThresholdField, out var cellThresholdInput))
                    ApplyCellMaskThreshold(c, cellThresholdInput);
                // The legacy sync runs even when neither legacy key was present, so the channel
                // list is rebuilt from whatever the single fields currently hold.
                SyncCellMaskChannelsFromLegacy(c);
            }
            // Whichever path marked the mask empty, the list is replaced with a new empty list and
            // the threshold cleared, leaving list and fields consistent.
            if (emptyCellMask)
            {
                c.Cell_Mask_Channels = new List<ChannelThreshold>();
                ApplyCellMaskThreshold(c, "");
            }
            // The fallback is cleared on every apply, whatever the input.
            c.Cell_Mask_Fallback = null;

            bool emptySpot;
            // Spot settings follow the same two-path pattern as the cell mask, with spot defaults
            // used when parsing the list.
            if (values.TryGetValue(SpotChannelsField, out var spotChannelsRaw))
            {
                // The list is authoritative even when empty - clearing the rows disables spot export.
                c.Spot_Channels = ParseChannelThresholdList(spotChannelsRaw, useSpotDefaults: true);
                MirrorSpotFromChannels(c);
                emptySpot = c.Spot_Channels.Count == 0 || c.Spot_Detection_Wavelength <= 0;
            }
            else
            {
                // On the legacy path, emptiness starts from the current wavelength. A present off
                // value makes it empty, and a parsed integer makes it non-empty. With no
                // wavelength key, an existing wavelength of 561 keeps spots enabled.
                emptySpot = c.Spot_Detection_Wavelength <= 0;
                if (TryGetFieldValue(values, SpotDetectionWavelengthField, LegacySpotDetectionWavelengthField, out var spotWavelengthInput))
                {
                    if (IsWavelengthOff(spotWavelengthInput))
                    {
                        emptySpot = true;
                    }
                    else if (int.TryParse(spotWavelengthInput, out var spotWavelength))
                    {
                        c.Spot_Detection_Wavelength = spotWavelength;
                        emptySpot = false;
                    }
                }
                // The threshold is applied only when spots remain enabled, so an off wavelength
                // ignores any threshold text.
                if (!emptySpot && TryGetFieldValue(values, SpotDetectionThresholdField, LegacySpotDetectionThresholdField, out var spotThresholdInput))
                    ApplySpotDetectionThreshold(c, spotThresholdInput);
                SyncSpotChannelsFromLegacy(c);
            }
            // Disabling spots zeroes the wavelength here, because the legacy off branch does not
            // touch it.
            if (emptySpot)
            {
                c.Spot_Detection_Wavelength = 0;
                c.Spot_Channels = new List<ChannelThreshold>();
                ApplySpotDetectionThreshold(c, "");
            }
            else
            {
                // Area bounds are read only while spots are enabled. Min is at least 1, so "0"
                // becomes 1.
                if (TryGetFieldValue(values, SpotMinAreaField, LegacySpotMinAreaField, out var spotMinAreaInput) && int.TryParse(spotMinAreaInput, out var spotMinArea))
                    c.Spot_Min_Area = Math.Max(1, spotMinArea);
                // Max of 0 or less stores 0. Otherwise it is raised to at least the current
                // Spot_Min_Area: with min 5, an input of 3 becomes 5.
                if (TryGetFieldValue(values, SpotMaxAreaField, LegacySpotMaxAreaField, out var spotMaxAreaInput) && int.TryParse(spotMaxAreaInput, out var spotMaxArea))
                    c.Spot_Max_Area = spotMaxArea <= 0 ? 0 : Math.Max(c.Spot_Min_Area, spotMaxArea);
                // A blank name is resolved from the settings and the folder's wavelength notes;
                // otherwise the trimmed input is stored.
                if (TryGetFieldValue(values, SpotNameField, LegacySpotNameField, out var spotNameInput))
                    c.Spot_Name = string.IsNullOrWhiteSpace(spotNameInput) ? Segmentation.ResolveSpotName(c, Folder?.InCell_Wavelength_Notes) : spotNameInput.Trim();
            }
            // Export_Spots is recomputed on every apply from the final spot state, not read from
            // any field.
            c.Export_Spots = !emptySpot && c.Spot_Detection_Wavelength > 0;
            // Classification paths are stored trimmed, with null stored as empty. The view model's
            // path properties are updated only when updateViewModelPaths is set.
            if (values.TryGetValue("Classification_Model_Name", out var classPath))
            {
                c.Seg_Classification_Model = classPath?.Trim() ?? "";
                if (updateViewModelPaths)
                    ClassificationModelPath = c.Seg_Classification_Model;
            }
            if (values.TryGetValue("Classification_Model_Meta", out var classMeta))
            {
                c.Seg_Classification_Metadata = classMeta?.Trim() ?? "";
                if (updateViewModelPaths)
                    ClassificationMetaPath = c.Seg_Classification_Metadata;
            }
            if (values.TryGetValue(NeuralModelField, out var neuralModel))
                c.Seg_Object_Detection_Model = neuralModel?.Trim() ?? "";
            if (values.TryGetValue(NeuralMetadataField, out var neuralMeta))
                c.Seg_Object_Detection_Metadata = neuralMeta?.Trim() ?? "";
            // Neural numeric fields parse with the invariant culture and throw when they do not
            // parse. Only the parse is checked at this point, and a value that parses is stored as
            // given.
            if (values.TryGetValue(NeuralTileSizeField, out var neuralTileSize))
            {
                if (!int.TryParse(neuralTileSize, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Tile Size must be an integer.");
                c.Seg_Object_Detection_Tile_Size = value;
            }
            if (values.TryGetValue(NeuralTileOverlapField, out var neuralTileOverlap))
            {
                if (!int.TryParse(neuralTileOverlap, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Tile Overlap must be an integer.");
                c.Seg_Object_Detection_Tile_Overlap = value;
            }
            if (values.TryGetValue(NeuralPreResizeSizeField, out var neuralPreResizeSize))
            {
                if (!int.TryParse(neuralPreResizeSize, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Pre-Resize Size must be an integer.");
                c.Seg_Object_Detection_Pre_Resize_Size = value;
            }
            if (values.TryGetValue(NeuralConfidenceField, out var neuralConfidence))
            {
                if (!float.TryParse(neuralConfidence, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Confidence must be a number between 0 and 1.");
                c.Seg_Object_Detection_Confidence = value;
            }
            if (values.TryGetValue(NeuralIouField, out var neuralIou))
            {
                if (!float.TryParse(neuralIou, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net NMS IoU must be a number between 0 and 1.");
                c.Seg_Object_Detection_IoU = value;
            }
            if (values.TryGetValue(NeuralDedupIouField, out var neuralDedupIou))
            {
                if (!float.TryParse(neuralDedupIou, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net De-dup IoU must be a number between 0 and 1.");
                c.Seg_Object_Detection_Dedup_IoU = value;
            }
            if (values.TryGetValue(NeuralMaxDetectionsField, out var neuralMaxDetections))
            {
                if (!int.TryParse(neuralMaxDetections, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Max Detections / Tile must be a positive integer.");
                c.Seg_Object_Detection_Max_Detections = value;
            }
            if (values.TryGetValue(NeuralClassesField, out var neuralClasses))
                c.Seg_Object_Detection_Classes = neuralClasses?.Trim() ?? "";
            // Scope text is validated by Segmentation before being stored trimmed; invalid text
            // aborts the apply.
            if (values.TryGetValue(NeuralWellsField, out var neuralWells))
            {
                if (!Segmentation.IsValidNeuralObjectWellScope(neuralWells))
                    throw new FormatException("Neural Net Wells must use wells, row ranges, or scoped clauses such as A1; A-1; A..B; or A1:1-5; B2:6...9.");
                c.Seg_Object_Detection_Wells = neuralWells?.Trim() ?? "";
            }
            if (values.TryGetValue(NeuralFovsField, out var neuralFovs))
            {
                if (!Segmentation.IsValidNeuralObjectFovScope(neuralFovs))
                    throw new FormatException("Neural Net FOVs must use values or ranges such as 1,2,3,4,5; 1-5; or 1...5.");
                c.Seg_Object_Detection_Fovs = neuralFovs?.Trim() ?? "";
            }
            if (values.TryGetValue(NeuralFixedBlackField, out var neuralFixedBlack))
            {
                if (!int.TryParse(neuralFixedBlack, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Fixed Black must be an integer from 0 to 65534.");
                c.Seg_Object_Detection_Fixed_Black_Point = value;
            }
            if (values.TryGetValue(NeuralFixedWhiteField, out var neuralFixedWhite))
            {
                if (!int.TryParse(neuralFixedWhite, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new FormatException("Neural Net Fixed White must be an integer from 1 to 65535.");
                c.Seg_Object_Detection_Fixed_White_Point = value;
            }
            if (values.TryGetValue("Use_Single_Directory(y)", out var singleDir))
                c.Use_Single_Directory = IsYesValue(singleDir);
            if (values.TryGetValue("UseFillCloseEllipses(y)", out var fillClose))
                c.UseFillCloseEllipses = IsYesValue(fillClose);
            if (values.TryGetValue("ClipPostThresh(y)", out var clipPost))
                c.ClipPostThresh = IsYesValue(clipPost);
            // Three labels are tried in order, newest first; the normalized value, not the raw
            // text, is stored.
            if (TryGetFieldValue(values, out var bgMinAboveOverride, BgMinAboveOverrideField, LegacyFriendlyBgMinAboveOverrideField, LegacyBgMinAboveOverrideField))
            {
                if (!TryNormalizeBgMinAboveEditorValue(bgMinAboveOverride, out var normalized))
                    throw new FormatException($"{BgMinAboveOverrideField} must be Auto or a number of at least {4}.");
                c.BGMinAboveOverride = normalized;
            }
            // The algorithm choice is applied before the splitting field, so an explicit splitting
            // choice given in the same apply wins.
            if (values.TryGetValue(SegmentationAlgorithmField, out var segmentationAlgorithm))
                ApplySegmentationAlgorithmSelection(c, segmentationAlgorithm);
            // A blank splitting value is ignored. A non-blank one is parsed and also rewrites
            // DenseNucleiMode and Run_Watershed. For example, choosing ShapeWatershed after a
            // Dense algorithm leaves DenseNucleiMode false and Run_Watershed true.
            if (values.TryGetValue("Nuclear Splitting Algorithm", out var splittingAlgorithm) &&
                !string.IsNullOrWhiteSpace(splittingAlgorithm))
            {
                c.SplittingAlgorithm = NuclearSplitting.Parse(splittingAlgorithm);
                c.DenseNucleiMode = c.SplittingAlgorithm == NuclearSplittingAlgorithm.LegacyDense;
                c.Run_Watershed = c.SplittingAlgorithm == NuclearSplittingAlgorithm.ShapeWatershed;
            }
            // Parsing is invariant-culture. The stored value comes from
            // SegmentationUtils.SetMinimumThreshold, not from a direct assignment.
            if (values.TryGetValue("Minimum_Threshold", out var minimumThreshold))
            {
                if (!double.TryParse(minimumThreshold, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    throw new FormatException("Minimum Threshold must be a number from 0 to 255.");
                SegmentationUtils.SetMinimumThreshold(c, parsed);
            }

            // These three passes run after every field is read, because they depend on the
            // combined final values: wavelength choices first, then the blank spot bin factor,
            // then general sanitizing.
            NormalizeSegmentationWavelengthChoices(c, updateViewModelPaths);

            c.ResolveBlankSpotBinFactor();

            Segmentation.SanitizeCropSettings(c);

            // UI-facing refreshes run only when c is the live settings object, not when values are
            // applied to some other CropImageSettings instance.
            if (ReferenceEquals(c, _cropSettings))
            {
                RefreshAdaptiveThresholdVisibility(c.AdaptiveOtsuMode);
                RaiseTimeRegionCountsChanged();
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, not only the FormatExceptions thrown above, ends the apply here. Its
            // message goes to Status and the output log, and the method reports false.
            Status = $"Settings apply failed: {ex.Message}";
            AppendOutput(Status);
            return false;
        }
    }

    /// <summary>
    /// Applies the adaptive Otsu fields to c, throwing FormatException on the first invalid one.
    /// Blank or missing fields keep the current setting.
    /// </summary>
    private static void ApplyAdaptiveOtsuFieldValues(IReadOnlyDictionary<string, string> values, CropImageSettings c)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        if (values.TryGetValue(AdaptiveOtsuWindowField, out var windowRaw) && !string.IsNullOrWhiteSpace(windowRaw))
        {
            // The window must be an invariant-culture integer of at least 3, so "2" and "3.5" both
            // throw.
            if (!int.TryParse(windowRaw.Trim(), System.Globalization.NumberStyles.Integer, inv, out var window) || window < 3)
                throw new FormatException("Adaptive Otsu Window (px) must be a whole number of pixels, at least 3.");
            c.AdaptiveOtsuWindow = window;
        }
        if (values.TryGetValue(AdaptiveOtsuSmoothingScaleField, out var smoothingRaw) && !string.IsNullOrWhiteSpace(smoothingRaw))
        {
            // NaN and infinity are rejected explicitly, because a comparison like smoothing < 0 is
            // false for NaN and would let it through.
            if (!double.TryParse(smoothingRaw.Trim(), System.Globalization.NumberStyles.Float, inv, out var smoothing)
                || double.IsNaN(smoothing) || double.IsInfinity(smoothing) || smoothing < 0)
                throw new FormatException("Adaptive Otsu Smoothing Scale must be 0 or a positive number (1.3488 is a sigma of 1 pixel).");
            c.AdaptiveOtsuSmoothingScale = smoothing;
        }
        if (values.TryGetValue(AdaptiveOtsuCorrectionFactorField, out var correctionRaw) && !string.IsNullOrWhiteSpace(correctionRaw))
        {
            if (!double.TryParse(correctionRaw.Trim(), System.Globalization.NumberStyles.Float, inv, out var correction)
                || double.IsNaN(correction) || double.IsInfinity(correction) || correction <= 0)
                throw new FormatException("Adaptive Otsu Correction Factor must be a positive number.");
            c.AdaptiveOtsuCorrectionFactor = correction;
        }

        // The bounds start from the current settings, so a single new bound is checked against the
        // other existing one. With a stored upper bound of 0.5, a new lower bound of 0.6 throws.
        var lower = c.AdaptiveOtsuLowerBound;
        var upper = c.AdaptiveOtsuUpperBound;
        if (values.TryGetValue(AdaptiveOtsuLowerBoundField, out var lowerRaw) && !string.IsNullOrWhiteSpace(lowerRaw))
        {
            // The negated comparisons also reject NaN, since both NaN >= 0 and NaN <= 1 are false.
            if (!double.TryParse(lowerRaw.Trim(), System.Globalization.NumberStyles.Float, inv, out lower) || !(lower >= 0) || !(lower <= 1))
                throw new FormatException("Adaptive Otsu Lower Bound must be from 0 to 1 (raw intensity / 65535).");
        }
        if (values.TryGetValue(AdaptiveOtsuUpperBoundField, out var upperRaw) && !string.IsNullOrWhiteSpace(upperRaw))
        {
            if (!double.TryParse(upperRaw.Trim(), System.Globalization.NumberStyles.Float, inv, out upper) || !(upper >= 0) || !(upper <= 1))
                throw new FormatException("Adaptive Otsu Upper Bound must be from 0 to 1 (raw intensity / 65535).");
        }
        // The bounds are assigned only after the pair passes, so a rejected pair leaves both
        // stored bounds unchanged.
        if (lower > upper)
            throw new FormatException("Adaptive Otsu Lower Bound cannot be above Adaptive Otsu Upper Bound.");
        c.AdaptiveOtsuLowerBound = lower;
        c.AdaptiveOtsuUpperBound = upper;

        if (values.TryGetValue(AdaptiveOtsuFloorField, out var floorRaw) && !string.IsNullOrWhiteSpace(floorRaw))
        {
            // The floor is a percentage, so it must be finite and lie in 0 to 100 inclusive.
            if (!double.TryParse(floorRaw.Trim(), System.Globalization.NumberStyles.Float, inv, out var floor)
                || double.IsNaN(floor) || double.IsInfinity(floor) || floor < 0 || floor > 100)
                throw new FormatException("Adaptive Otsu Minimum Floor (%) must be from 0 to 100 (70 is CellProfiler's fixed floor).");
            c.AdaptiveOtsuFloorPercent = floor;
        }
        if (values.TryGetValue(AdaptiveOtsuMultiLevelField, out var multiLevelRaw))
            c.AdaptiveOtsuMultiLevel = IsYesValue(multiLevelRaw);
        if (values.TryGetValue(AdaptiveOtsuBackgroundField, out var backgroundRaw))
        {
            // Blank, null or the off choice (compared case-insensitively) disables the background
            // radius by storing 0. Otherwise an integer from 0 to 500 is required.
            var background = (backgroundRaw ?? "").Trim();
            if (background.Length == 0 || background.Equals(OffChoice, StringComparison.OrdinalIgnoreCase))
                c.AdaptiveOtsuBackgroundRadius = 0;
            else if (int.TryParse(background, System.Globalization.NumberStyles.Integer, inv, out var radius) && radius >= 0 && radius <= 500)
                c.AdaptiveOtsuBackgroundRadius = radius;
            else
                throw new FormatException($"{AdaptiveOtsuBackgroundField} must be 0 (off) or a whole number up to {500}.");
        }
        if (values.TryGetValue(AdaptiveOtsuClumpLimitField, out var clumpLimitRaw) && !string.IsNullOrWhiteSpace(clumpLimitRaw))
        {
            // Zero turns the clump limit off. Any other value must be at least 2, so 1.5 throws
            // while 2 and 3.7 are accepted.
            if (!double.TryParse(clumpLimitRaw.Trim(), System.Globalization.NumberStyles.Float, inv, out var clump)
                || double.IsNaN(clump) || double.IsInfinity(clump) || clump < 0 || (clump > 0 && clump < 2))
                throw new FormatException("Adaptive Otsu Clump Limit (x largest nucleus) must be 0 (off) or at least " + 2d.ToString(inv) + ".");
            c.AdaptiveOtsuClumpLimit = clump;
        }
    }

    /// <summary>
    /// Maps the chosen segmentation algorithm onto mode flags, splitting and the neural model
    /// paths. Unrecognised text throws.
    /// </summary>
    private static void ApplySegmentationAlgorithmSelection(CropImageSettings settings, string selected)
    {
        if (!TryNormalizeSegmentationAlgorithm(selected, out var algorithm))
            throw new FormatException(
                "Algorithm must be Traditional, Adaptive, or Neural Network. " +
                "Choose Legacy Dense Intensity under Splitting.");

        // An unset splitting algorithm is filled in from the current settings before the switch;
        // only the dense cases overwrite it.
        settings.SplittingAlgorithm ??= NuclearSplitting.Resolve(settings);
        // Adaptive mode is switched on only for the adaptive algorithm and switched off for every
        // other choice.
        settings.AdaptiveOtsuMode = algorithm == AdaptiveOtsuAlgorithm;
        switch (algorithm)
        {
            // The non-neural choices clear the neural model and metadata, so neural detection is
            // turned off with them. The neural choices keep whatever paths are set.
            case TraditionalAlgorithm:
                settings.DenseNucleiMode = false;
                settings.Seg_Object_Detection_Model = "";
                settings.Seg_Object_Detection_Metadata = "";
                break;
            case DenseAlgorithm:
                settings.DenseNucleiMode = true;
                settings.SplittingAlgorithm = NuclearSplittingAlgorithm.LegacyDense;
                settings.Seg_Object_Detection_Model = "";
                settings.Seg_Object_Detection_Metadata = "";
                break;
            case AdaptiveOtsuAlgorithm:
                settings.DenseNucleiMode = false;
                settings.Seg_Object_Detection_Model = "";
                settings.Seg_Object_Detection_Metadata = "";
                break;
            case NeuralNetworkAlgorithm:
                settings.DenseNucleiMode = false;
                break;
            case DenseNeuralAlgorithm:
                settings.DenseNucleiMode = true;
                settings.SplittingAlgorithm = NuclearSplittingAlgorithm.LegacyDense;
                break;
        }
    }

    /// <summary>
    /// A two-label form that forwards to the params overload, trying the current label first and
    /// then the legacy one.
    /// </summary>
    private static bool TryGetFieldValue(IReadOnlyDictionary<string, string> values, string label, string legacyLabel, out string value)
        => TryGetFieldValue(values, out value, label, legacyLabel);

    /// <summary>
    /// Returns the value of the first label, in argument order, found in values. If none is present
    /// it returns false and sets value to null.
    /// </summary>
    private static bool TryGetFieldValue(IReadOnlyDictionary<string, string> values, out string value, params string[] labels)
    {
        foreach (var label in labels)
        {
            // A found key can still hold a null value; callers handle that with null checks or
            // Trim fallbacks.
            if (values.TryGetValue(label, out value!))
                return true;
        }

        value = null!;
        return false;
    }
}
