/*
 * Builds and edits the `CropImageSettings` used for segmentation previews and for the settings
 * creator. It produces five object-segmentation preview candidates, checks object-size overrides,
 * and fills blank or non-positive fields with defaults. It then applies cell-mask and spot options
 * in one of two forms: a full list of channel rows, or a single-wavelength shorthand. Every method
 * changes the passed crop in place. Whenever rows are replaced, the first usable row is copied
 * back into the single-channel legacy fields (`Cell_Mask_*` and `Spot_*`), so code that reads
 * either form sees the same settings. For that reason the rows must be set before the
 * `ApplyLegacy...FromRows` helpers are called.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using DORNEVIA;
using DORNEVIA.Seg;
using FIVE;
using FIVE.VelveRia;
using FIVE.Geometry;
using CoreImageLoader;
using FiveAvalonia.ViewModels;
using FuzzySharp;
using CommunityToolkit.HighPerformance;

using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Numerics.Tensors;
using System.Runtime.Intrinsics;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using OpenCvSharp;

#pragma warning disable 8632


namespace FiveAvalonia.Services
{
    public sealed partial class HeadlessToolRunner
    {
        /// <summary>
        /// Returns five (label, crop, display) triples in the order of the `traditional` array:
        /// four fixed Traditional thresholds, then Adaptive. Each iteration builds its own crop
        /// with `BuildObjectOnlyCrop` and its own display with `CloneDisplayParams`. Splitting,
        /// dense-nuclei mode and watershed are switched off, so the candidates differ only in how
        /// objects are thresholded.
        /// </summary>
        internal static IReadOnlyList<(string Label, CropImageSettings Settings, wvDisplayParams DisplayParams)> BuildAlgorithmPreviewCandidates(
            CropImageSettings crop,
            wvDisplayParams display,
            short objectWavelengthIndex)
        {
            var candidates = new List<(string, CropImageSettings, wvDisplayParams)>();
            // Null selects Adaptive; 80/90/100/110 are fixed Traditional thresholds.
            int?[] traditional = { 80, 90, 100, 110, null };

            foreach (var threshold in traditional)
            {
                var candidate = BuildObjectOnlyCrop(crop);
                ApplyCreatorSegmentationMode(candidate, threshold.HasValue ? "Traditional" : "Adaptive");
                candidate.SplittingAlgorithm = NuclearSplittingAlgorithm.None;
                candidate.DenseNucleiMode = false;
                candidate.Run_Watershed = false;

                var candidateDisplay = CloneDisplayParams(display);
                // The Adaptive candidate keeps whatever object threshold the cloned display
                // carried. Only the Traditional candidates get threshold text, written with the
                // invariant culture so that 80 is always "80".
                if (threshold.HasValue)
                    SetObjectThreshold(candidateDisplay, objectWavelengthIndex,
                        threshold.Value.ToString(CultureInfo.InvariantCulture));

                // For example, threshold 90 gives the label "Traditional T90/255", and null gives
                // "Adaptive (automatic)".
                string label = threshold.HasValue
                    ? $"Traditional T{threshold.Value}/255"
                    : "Adaptive (automatic)";
                candidates.Add((label, candidate, candidateDisplay));
            }
            return candidates;
        }

        /// <summary>
        /// Only overrides that were given are range-checked. Both area limits are checked even when
        /// only one is overridden, because a missing value falls back to the crop's current value.
        /// Example: with `minArea` null, `crop.MinAreaPixels` = 50 and `maxArea` = 40, the
        /// effective pair is 50/40 and an `ArgumentException` is thrown. Equal areas are also
        /// rejected.
        /// </summary>
        private static void ValidateSegmentationObjectOverrides(
            CropImageSettings crop,
            int? cropWidth,
            int? minArea,
            int? maxArea,
            double? maxOverlap,
            double? maxHeightWidthRatio)
        {
            if (cropWidth.HasValue && cropWidth.Value <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(cropWidth), "Bounding Box Size must be a positive number of pixels.");
            int effectiveMinArea = minArea ?? crop.MinAreaPixels;
            int effectiveMaxArea = maxArea ?? crop.MaxAreaPixels;
            if (effectiveMinArea <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(minArea), "Min Area must be a positive number of pixels.");
            if (effectiveMaxArea <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(maxArea), "Max Area must be a positive number of pixels.");
            if (effectiveMaxArea <= effectiveMinArea)
                throw new ArgumentException(
                    $"Max Area ({effectiveMaxArea} pixels) must be greater than Min Area ({effectiveMinArea} pixels).",
                    nameof(maxArea));
            // `IsFinite` is needed because NaN fails every comparison and would otherwise pass.
            // The overlap range is 0 through 1 inclusive, so 0 is accepted.
            if (maxOverlap.HasValue &&
                (!double.IsFinite(maxOverlap.Value) || maxOverlap.Value < 0 || maxOverlap.Value > 1))
                throw new ArgumentOutOfRangeException(
                    nameof(maxOverlap), "Max Overlap must be between 0 and 1.");
            // Unlike overlap, a ratio of zero is rejected. The accepted range is greater than 0
            // and at most 1.
            if (maxHeightWidthRatio.HasValue &&
                (!double.IsFinite(maxHeightWidthRatio.Value) ||
                 maxHeightWidthRatio.Value <= 0 ||
                 maxHeightWidthRatio.Value > 1))
                throw new ArgumentOutOfRangeException(
                    nameof(maxHeightWidthRatio), "Height/Width Ratio must be greater than 0 and at most 1.");
        }

        /// <summary>
        /// Fills null strings and the clipping config, and replaces non-positive numbers with
        /// defaults. Values that are already positive are left untouched, but
        /// `OnlyForRegionAssignment` is always cleared.
        /// </summary>
        private static void NormalizePreviewCropSettings(CropImageSettings crop)
        {
            crop.SaveTypeExtension_NoDot ??= "tiff";
            crop.RunMLProcessing ??= "";
            crop.Cell_Mask_Threshold ??= "";
            crop.Spot_Detection_Threshold_Raw ??= "";
            crop.Spot_Name ??= "Spot";
            crop.Seg_Classification_Model ??= "";
            crop.Seg_Classification_Metadata ??= "";
            crop.ClipConfig ??= new ClippingConfig();
            crop.OnlyForRegionAssignment = false;

            // A missing side copies the other side so the box stays square. Example: width 0 and
            // height 300 give 300x300, and when both are zero the box is
            // `DefaultSegmentationPreviewCropWidth` square.
            if (crop.CropSize.Width <= 0 || crop.CropSize.Height <= 0)
            {
                int width = crop.CropSize.Width > 0
                    ? crop.CropSize.Width
                    : crop.CropSize.Height > 0
                        ? crop.CropSize.Height
                        : DefaultSegmentationPreviewCropWidth;
                int height = crop.CropSize.Height > 0 ? crop.CropSize.Height : width;
                crop.CropSize = new FIVE.Geometry.Size(width, height);
            }
            if (crop.SegDI_BinFactor <= 0)
                crop.SegDI_BinFactor = 2;
            if (crop.MinAreaPixels <= 0)
                crop.MinAreaPixels = DefaultSegmentationPreviewMinArea;
            // `MaxAreaPixels` is tested after `MinAreaPixels` has been repaired, and `Math.Max`
            // keeps the max at or above the min even when the min is larger than the default max.
            if (crop.MaxAreaPixels <= 0)
                crop.MaxAreaPixels = Math.Max(crop.MinAreaPixels, DefaultSegmentationPreviewMaxArea);
            if (crop.MaxOverlapAllowed <= 0)
                crop.MaxOverlapAllowed = 0.99f;
            if (crop.Height_Width_Ratio <= 0)
                crop.Height_Width_Ratio = 0.25f;
        }

        /// <summary>
        /// The cell mask is applied before the spots because the cell-mask threshold override is
        /// used only while a cell-mask wavelength is set, and `HasUsableCellMaskForSpotQuestions`
        /// later reads the result.
        /// </summary>
        private static void ApplyOptionalPreviewFeatureOverrides(
            CropImageSettings crop,
            int? cellMaskWavelength,
            string? cellMaskThreshold,
            float? minimumForegroundAboveBackground,
            int? spotWavelength,
            string? spotName,
            int? spotMinArea,
            int? spotMaxArea,
            string? spotThreshold)
        {
            if (cellMaskWavelength.HasValue)
            {
                // The current wavelength is passed as the fallback. A normalized result at or
                // below zero turns the cell mask off instead of storing the value.
                int normalizedMask = NormalizeOptionalWavelength(cellMaskWavelength.Value, crop.Cell_Mask_Wavelength);
                if (normalizedMask <= 0)
                    DisableCellMask(crop);
                else
                    crop.Cell_Mask_Wavelength = normalizedMask;
            }
            // A threshold override is ignored when the cell mask is off, including when it was
            // switched off just above.
            if (!string.IsNullOrWhiteSpace(cellMaskThreshold) && crop.Cell_Mask_Wavelength > 0)
                ApplyCellMaskThresholdText(crop, cellMaskThreshold);
            ApplyMinimumForegroundAboveBackgroundOverride(
                crop,
                minimumForegroundAboveBackground,
                "Minimum foreground above background override");

            int effectiveSpotWavelength = spotWavelength.HasValue
                ? NormalizeOptionalWavelength(spotWavelength.Value, crop.Spot_Detection_Wavelength)
                : crop.Spot_Detection_Wavelength;
            bool hadSpots = crop.HasSpotWavelengths();
            // True when spots exist only as legacy scalar fields, with no rows, and the wavelength
            // is not changing. A row created later for this case loses the Extended compartment.
            bool preserveLegacyRotatedSpot =
                hadSpots
                && crop.Spot_Channels.Count == 0
                && effectiveSpotWavelength == crop.Spot_Detection_Wavelength;
            // Example: with no existing spots the defaults are 2/200. A `spotMinArea` of 0 becomes
            // 1, and a `spotMaxArea` of 3 with a minimum of 5 becomes 5.
            var (defaultMinArea, defaultMaxArea) = SpotAreaDefaults(crop);
            int effectiveSpotMinArea = Math.Max(1, spotMinArea ?? defaultMinArea);
            int effectiveSpotMaxArea = Math.Max(effectiveSpotMinArea, spotMaxArea ?? defaultMaxArea);
            // Spots are switched off only when the caller explicitly gave a non-positive
            // wavelength. With no override and no current spot wavelength, neither branch runs and
            // the spot settings stay as they are.
            if (spotWavelength.HasValue && effectiveSpotWavelength <= 0)
            {
                DisableSpots(crop);
                crop.Spot_Channels = new List<ChannelThreshold>();
                crop.Spot_Min_Area = effectiveSpotMinArea;
                crop.Spot_Max_Area = effectiveSpotMaxArea;
            }
            else if (effectiveSpotWavelength > 0)
            {
                crop.Spot_Detection_Wavelength = effectiveSpotWavelength;
                crop.Spot_Min_Area = effectiveSpotMinArea;
                crop.Spot_Max_Area = effectiveSpotMaxArea;
                if (!string.IsNullOrWhiteSpace(spotName))
                    crop.Spot_Name = spotName.Trim();
                // Threshold text is chosen in this order: the explicit override, then the existing
                // raw text if spots already existed, then the new-row default.
                if (!string.IsNullOrWhiteSpace(spotThreshold))
                    ApplySpotThresholdText(crop, spotThreshold, effectiveSpotMinArea, effectiveSpotMaxArea);
                else if (hadSpots && !string.IsNullOrWhiteSpace(crop.Spot_Detection_Threshold_Raw))
                    ApplySpotThresholdText(
                        crop, crop.Spot_Detection_Threshold_Raw, effectiveSpotMinArea, effectiveSpotMaxArea);
                else
                    ApplySpotThresholdText(
                        crop, NewRowSpotThresholdText, effectiveSpotMinArea, effectiveSpotMaxArea);
                crop.Export_Spots = true;

                // Rows are touched only when at least one spot option was supplied. Otherwise only
                // the legacy scalar fields above were updated.
                if (spotWavelength.HasValue || spotThreshold != null || spotName != null ||
                    spotMinArea.HasValue || spotMaxArea.HasValue)
                {
                    // The row list is replaced by the one from `CloneSpotTuningSettings`, and the
                    // first row with the effective wavelength is then reused.
                    crop.Spot_Channels = CloneSpotTuningSettings(crop).Spot_Channels;
                    ChannelThreshold? row = null;
                    foreach (var candidate in crop.Spot_Channels)
                    {
                        if (candidate.Wavelength == effectiveSpotWavelength)
                        {
                            row = candidate;
                            break;
                        }
                    }
                    if (row == null)
                    {
                        var compartments = DefaultSpotCompartments(HasUsableCellMaskForSpotQuestions(crop));
                        if (preserveLegacyRotatedSpot)
                            compartments &= ~SpotCompartmentScope.Extended;
                        row = CreateChannelThreshold(
                            effectiveSpotWavelength,
                            crop.Spot_Detection_Threshold_Raw,
                            "SEPARATE",
                            crop.Spot_Name,
                            effectiveSpotMinArea,
                            effectiveSpotMaxArea,
                            compartments,
                            true);
                        // A brand-new row with no explicit threshold becomes a raw-count row. The
                        // legacy fields are then re-read from the first usable row so that they
                        // match the row's raw-count threshold.
                        bool makeNewRawRow = !hadSpots && spotThreshold == null;
                        if (makeNewRawRow)
                            MakeNewRawSpotRow(row, spotMaxArea);
                        crop.Spot_Channels.Add(row);
                        if (makeNewRawRow)
                            ApplyLegacySpotFromRows(crop);
                    }
                    // The explicit name and area overrides are applied after the lookup, so they
                    // reach an existing row as well as a new one.
                    if (spotName != null)
                        row.Name = spotName.Trim();
                    if (spotMinArea.HasValue)
                        row.MinArea = effectiveSpotMinArea;
                    if (spotMaxArea.HasValue)
                        row.MaxArea = effectiveSpotMaxArea;
                    // Only the threshold and background fields are copied from the parsed row. The
                    // existing row keeps its name, areas, compartments, combine mode and detection
                    // mode.
                    if (spotThreshold != null)
                    {
                        var parsedRow = CreateChannelThreshold(
                            effectiveSpotWavelength,
                            spotThreshold,
                            row.Combine,
                            useSpotDefaults: true);
                        row.ThresholdRaw = parsedRow.ThresholdRaw;
                        row.Thresh = parsedRow.Thresh;
                        row.MaxThresh = parsedRow.MaxThresh;
                        row.BgUse = parsedRow.BgUse;
                        row.BgRadius = parsedRow.BgRadius;
                        row.BgMinAbove = parsedRow.BgMinAbove;
                    }
                }
            }
        }

        /// <summary>
        /// A `CellMaskChannels` list wins and returns early; an empty list after filtering turns
        /// the mask off. Otherwise the single wavelength/threshold shorthand is used, and if
        /// neither of those is given the crop is left unchanged.
        /// </summary>
        private static void ApplyCreatorCellMaskOptions(CropImageSettings crop, SegmentationSettingsCreatorOptions options)
        {
            if (options.CellMaskChannels != null)
            {
                crop.Cell_Mask_Channels = BuildCellMaskChannelRows(options.CellMaskChannels);
                if (crop.Cell_Mask_Channels.Count == 0)
                    DisableCellMask(crop);
                else
                    ApplyLegacyCellMaskFromRows(crop);
                return;
            }

            if (!options.CellMaskWavelength.HasValue && string.IsNullOrWhiteSpace(options.CellMaskThreshold))
                return;
            // The threshold falls back from the option to the current text, then to "90". The
            // single OR row is built from `crop.Cell_Mask_Threshold` as stored by
            // `ApplyCellMaskThresholdText`, so the row and the legacy fields hold the same text.
            int wavelength = NormalizeOptionalWavelength(options.CellMaskWavelength, crop.Cell_Mask_Wavelength);
            if (wavelength <= 0)
            {
                DisableCellMask(crop);
                crop.Cell_Mask_Channels = new List<ChannelThreshold>();
                return;
            }
            crop.Cell_Mask_Wavelength = wavelength;
            ApplyCellMaskThresholdText(
                crop,
                options.CellMaskThreshold ?? crop.Cell_Mask_Threshold ?? "90");
            crop.Cell_Mask_Channels = new List<ChannelThreshold>
            {
                CreateChannelThreshold(wavelength, crop.Cell_Mask_Threshold, "OR")
            };
        }

        /// <summary>
        /// Threshold 10 followed by the new-row background after a slash. With spot defaults,
        /// `CreateChannelThreshold` reads the part after the slash as background radii.
        /// </summary>
        private static string NewRowSpotThresholdText =>
            $"10/{ChannelThreshold.NewRowSpotBackground}";

        private static (int MinArea, int MaxArea) SpotAreaDefaults(CropImageSettings crop)
        {
            // A fresh spot row is 2–200 px; existing spot settings keep their own area limits.
            if (!crop.HasSpotWavelengths())
                return (2, 200);
            // Each limit falls back on its own. Example: `Spot_Min_Area` 0 and `Spot_Max_Area` 500
            // give (2, 500).
            return (
                crop.Spot_Min_Area > 0 ? crop.Spot_Min_Area : 2,
                crop.Spot_Max_Area > 0 ? crop.Spot_Max_Area : 200);
        }

        /// <summary>
        /// `hasCellMask` and `hadSpots` are taken once, before anything changes, so
        /// `SyncExtendedWithSpots` compares the state before and after. Unless `ExtendedEnabled`
        /// was given explicitly, Extended is turned on when spots newly appear and a cell mask
        /// exists, and turned off when spots are removed.
        /// </summary>
        private static void ApplyCreatorSpotOptions(CropImageSettings crop, SegmentationSettingsCreatorOptions options)
        {
            bool hasCellMask = crop.Cell_Mask_Wavelength > 0 && crop.Cell_Mask_Thresh > 0;
            bool hadSpots = crop.HasSpotWavelengths();

            void SyncExtendedWithSpots()
            {
                if (options.ExtendedEnabled.HasValue)
                    return;
                bool hasSpots = crop.HasSpotWavelengths();
                if (!hadSpots && hasSpots && hasCellMask)
                    crop.Extended_Enabled = true;
                else if (hadSpots && !hasSpots)
                    crop.Extended_Enabled = false;
            }

            // These snapshots are taken before the crop changes. They detect the legacy case where
            // spots existed only as scalar fields at the same wavelength.
            int wasSpotWavelength = crop.Spot_Detection_Wavelength;
            bool hadRows = crop.Spot_Channels.Count > 0;

            if (options.SpotChannels != null)
            {
                // SpotChannels replaces the whole row list.
                crop.Spot_BinFactor ??= 1;
                crop.Spot_Channels =
                    BuildSpotChannelRows(options.SpotChannels, hasCellMask);
                // If every row was skipped for a non-positive wavelength, spots are turned off.
                // Otherwise the first row is copied into the legacy fields.
                if (crop.Spot_Channels.Count == 0)
                    DisableSpots(crop);
                else
                    ApplyLegacySpotFromRows(crop);
                SyncExtendedWithSpots();
                return;
            }

            // With no spot option at all, the method returns before `SyncExtendedWithSpots` runs,
            // so `Extended_Enabled` is left as it was.
            if (!options.SpotWavelength.HasValue && string.IsNullOrWhiteSpace(options.SpotThreshold) &&
                string.IsNullOrWhiteSpace(options.SpotName) && options.SpotMinArea == null && options.SpotMaxArea == null)
                return;
            int wavelength = NormalizeOptionalWavelength(options.SpotWavelength, crop.Spot_Detection_Wavelength);
            var (defaultMinArea, defaultMaxArea) = SpotAreaDefaults(crop);
            int minArea = Math.Max(1, options.SpotMinArea ?? defaultMinArea);
            int maxArea = Math.Max(minArea, options.SpotMaxArea ?? defaultMaxArea);
            if (wavelength <= 0)
            {
                DisableSpots(crop);
                crop.Spot_Min_Area = minArea;
                crop.Spot_Max_Area = maxArea;
                crop.Spot_Channels = new List<ChannelThreshold>();
                SyncExtendedWithSpots();
                return;
            }
            crop.Spot_Detection_Wavelength = wavelength;
            crop.Spot_Name = string.IsNullOrWhiteSpace(options.SpotName)
                ? Segmentation.ResolveSpotName(crop, null)
                : options.SpotName.Trim();
            // Existing threshold text is reused only when spots already existed, so a first spot
            // row starts from `NewRowSpotThresholdText`.
            string? existingThreshold = hadSpots && !string.IsNullOrWhiteSpace(crop.Spot_Detection_Threshold_Raw)
                ? crop.Spot_Detection_Threshold_Raw
                : null;
            ApplySpotThresholdText(
                crop,
                options.SpotThreshold ?? existingThreshold ?? NewRowSpotThresholdText,
                minArea,
                maxArea);
            crop.Export_Spots = true;
            crop.Spot_BinFactor ??= 1;
            // The row is built from the scalar fields just written by `ApplySpotThresholdText`, so
            // it mirrors them. The tuning values set next are defaults for a row that has no
            // earlier match.
            var row = CreateChannelThreshold(
                wavelength,
                crop.Spot_Detection_Threshold_Raw,
                "SEPARATE",
                crop.Spot_Name,
                crop.Spot_Min_Area,
                crop.Spot_Max_Area,
                DefaultSpotCompartments(hasCellMask),
                true);
            row.DenseSpots = true;
            row.MaxSeedGrowth = 0;
            row.SpotMinAbove = 8;
            ChannelThreshold? existingSpotRow = null;
            foreach (var candidate in crop.Spot_Channels ?? new List<ChannelThreshold>())
            {
                if (candidate.Wavelength == wavelength)
                {
                    existingSpotRow = candidate;
                    break;
                }
            }
            if (existingSpotRow != null)
            {
                // Carry forward the existing row's detection mode, scale, organelle, compartments
                // and spot tuning.
                row.ThresholdMode = existingSpotRow.ThresholdMode;
                row.DenseSpots = existingSpotRow.DenseSpots;
                row.MaxSeedGrowth = existingSpotRow.MaxSeedGrowth;
                row.SpotMinAbove = existingSpotRow.SpotMinAbove;
                row.RawThresholdScale = existingSpotRow.RawThresholdScale;
                row.Organelle = existingSpotRow.Organelle;
                row.SpotCompartments = existingSpotRow.SpotCompartments;
            }
            else if (hadSpots && !hadRows && wavelength == wasSpotWavelength)
            {
                row.SpotCompartments &= ~SpotCompartmentScope.Extended;
            }
            // A new raw row takes the plate-background values from `MakeNewRawSpotRow`. The legacy
            // fields are then rewritten from it, so they end with threshold 10 and background off.
            bool isNewRawRow =
                existingSpotRow == null && !hadSpots && options.SpotThreshold == null;
            if (isNewRawRow)
                MakeNewRawSpotRow(row, options.SpotMaxArea, backgroundFromPlate: true);
            // The list always ends with exactly this one row; any rows for other wavelengths are
            // dropped.
            crop.Spot_Channels = new List<ChannelThreshold> { row };
            if (isNewRawRow)
                ApplyLegacySpotFromRows(crop);
            SyncExtendedWithSpots();
        }

        // Switches a spot row to raw-count detection, guessing the organelle
        // from the spot name. An explicit MaxArea wins.
        private static void MakeNewRawSpotRow(
            ChannelThreshold row, int? requestedMaxArea, bool backgroundFromPlate = true)
        {
            // A null `RawThresholdScale` means Auto, the same meaning `BuildSpotChannelRows` gives
            // a scale of 1.0.
            row.ThresholdMode = SpotThresholdMode.RawNoise;
            row.RawThresholdScale = null;
            row.Organelle = RawSpotDetection.GuessOrganelle(row.Name);
            // Without an explicit maximum, the area cap becomes 3200, or the row's `MinArea` if
            // that is larger. A requested maximum leaves the row's `MaxArea` as already set.
            if (requestedMaxArea == null)
                row.MaxArea = Math.Max(row.MinArea, 3200);
            // When off, the threshold and background already parsed into the row are kept. When
            // on, they are replaced with threshold 10 and background disabled.
            if (backgroundFromPlate)
            {
                row.ThresholdRaw = 10.ToString(CultureInfo.InvariantCulture);
                row.Thresh = 10;
                row.MaxThresh = 0;
                row.BgUse = false;
                row.BgRadius = 0;
            }
        }

        /// <summary>
        /// Keeps at most two rows. Rows with non-positive wavelengths are skipped and do not count
        /// toward the two. The first kept row is always OR, and later rows default to THEN;
        /// SEPARATE becomes THEN. Example: [WV0, WV2 SEPARATE, WV3, WV4] gives WV2 as OR and WV3 as
        /// THEN, and WV4 is dropped.
        /// </summary>
        private static List<ChannelThreshold> BuildCellMaskChannelRows(
            IReadOnlyList<SegmentationCellMaskChannelOption> rows)
        {
            var result = new List<ChannelThreshold>();
            for (int i = 0; i < rows.Count && result.Count < 2; i++) {
                var option = rows[i];
                int wavelength = NormalizeOptionalWavelength(option.Wavelength, 0);
                if (wavelength <= 0)
                    continue;
                string combine = result.Count == 0
                    ? "OR"
                    : ChannelThreshold.NormalizeCombineName(option.Combine ?? "THEN");
                if (combine == "SEPARATE")
                    combine = "THEN";
                result.Add(CreateChannelThreshold(
                    wavelength, option.Threshold ?? "90", combine));
            }
            return result;
        }

        /// <summary>
        /// Each option with a positive wavelength becomes one row. The method throws when
        /// `SpotMinAbove` is outside 5 through 255, `MaxSeedGrowth` is outside 0 through 20, or
        /// `ThresholdScale` is outside 0.1 through 10. It also throws when an option belongs to the
        /// other detection mode.
        /// </summary>
        private static List<ChannelThreshold> BuildSpotChannelRows(
            IReadOnlyList<SegmentationSpotChannelOption> rows, bool hasCellMask)
        {
            var result = new List<ChannelThreshold>();
            foreach (var option in rows)
            {
                int wavelength = NormalizeOptionalWavelength(option.Wavelength, 0);
                if (wavelength <= 0)
                    continue;
                // SpotChannels fully replaces the list, so a row omitting these
                // takes the standard 2/200 defaults.
                int minArea = Math.Max(1, option.MinArea ?? 2);
                int maxArea = Math.Max(minArea, option.MaxArea ?? 200);
                string name = string.IsNullOrWhiteSpace(option.Name) ? "Spot" : option.Name.Trim();
                string combine = ChannelThreshold.NormalizeCombineName(option.Combine ?? "SEPARATE");
                var compartments = ParseSpotCompartments(option.Compartments, hasCellMask);

                if (option.SpotMinAbove is { } configuredMinAbove &&
                    (configuredMinAbove < 5 ||
                     configuredMinAbove > 255))
                    throw new ArgumentOutOfRangeException(
                        nameof(option.SpotMinAbove), configuredMinAbove,
                        "Spot MinAbove must be from 5 through 255.");
                var threshold = CreateChannelThreshold(
                    wavelength,
                    option.Threshold ??
                        $"10/{ChannelThreshold.NewRowSpotBackground}",
                    combine, name, minArea, maxArea, compartments, true);
                // Without `SpotMinAbove`, the value is 8. It also overwrites the `BgMinAbove`
                // parsed from the threshold text.
                int rowMinAbove = option.SpotMinAbove ?? 8;
                threshold.SpotMinAbove = rowMinAbove;
                threshold.BgMinAbove = rowMinAbove;

                if (option.MaxSeedGrowth is { } configuredGrowth &&
                    (configuredGrowth < 0 || configuredGrowth > 20))
                    throw new ArgumentOutOfRangeException(
                        nameof(option.MaxSeedGrowth), configuredGrowth,
                        "Spot Max Growth must be from 0 through 20.");
                threshold.MaxSeedGrowth = option.MaxSeedGrowth ?? 0;
                threshold.DenseSpots = option.DenseSpots ?? true;
                // `RawCounts` decides the mode when given. Otherwise a row is raw-count only when
                // it gives none of `Threshold`, `SpotMinAbove` or `MaxSeedGrowth`. Example: an
                // option with only `Wavelength` and `Name` becomes a raw-count row.
                bool automaticRawSpotIntent =
                    option.Threshold == null && option.SpotMinAbove == null &&
                    option.MaxSeedGrowth == null;
                if (option.RawCounts ?? automaticRawSpotIntent)
                {
                    // `MaxSeedGrowth` set to 0 is still accepted here, because only positive
                    // growth conflicts with raw detection.
                    if (option.SpotMinAbove != null || option.MaxSeedGrowth is > 0)
                        throw new ArgumentException(
                            $"Spot row WV{wavelength} uses automatic spot detection: tune contrast with " +
                            "ThresholdScale (1.0 = Auto). SpotType selects puncta reshape or mitochondrial " +
                            "mask tracing. Omit SpotMinAbove and MaxSeedGrowth, or set RawCounts=false for a " +
                            "legacy display-level row.");
                    // An explicit SpotType overrides the organelle guessed from the name.
                    MakeNewRawSpotRow(threshold, option.MaxArea, backgroundFromPlate: option.Threshold == null);
                    if (option.SpotType != null)
                        threshold.Organelle = ParseSpotType(option.SpotType);
                    if (option.ThresholdScale is { } configuredScale)
                    {
                        if (!double.IsFinite(configuredScale) ||
                            configuredScale < 0.1 ||
                            configuredScale > 10.0)
                            throw new ArgumentOutOfRangeException(
                                nameof(option.ThresholdScale), configuredScale,
                                $"Spot ThresholdScale must be from {0.1.ToString(CultureInfo.InvariantCulture)} " +
                                $"through {10.0.ToString(CultureInfo.InvariantCulture)}; " +
                                "1.0 is Auto.");
                        // Example: 1.5 is stored as is, while 1.0 (within 1e-9) is stored as null,
                        // meaning Auto.
                        threshold.RawThresholdScale =
                            Math.Abs(configuredScale - 1.0) < 1e-9
                                ? null : configuredScale;
                    }
                }
                else
                {
                    if (option.ThresholdScale != null)
                        throw new ArgumentException(
                            $"Spot row WV{wavelength} is a display-level row (it gives Threshold, SpotMinAbove or MaxSeedGrowth, " +
                            "or RawCounts=false). ThresholdScale belongs to raw-count rows; set RawCounts=true to use it.");
                    if (option.SpotType != null)
                        threshold.Organelle = ParseSpotType(option.SpotType);
                }
                result.Add(threshold);
            }
            return result;
        }

        /// <summary>
        /// With spot defaults and a slash in the text, the part after the slash is read as
        /// background radii and kept verbatim in `ThresholdRaw`. Only the threshold and the broad
        /// radius go to `ParseFeatureThresholdText`. Background radius and min-above are zeroed
        /// when background is off, and negative areas are clamped to 0.
        /// </summary>
        private static ChannelThreshold CreateChannelThreshold(
            int wavelength,
            string? thresholdText,
            string combine,
            string? name = null,
            int minArea = 0,
            int maxArea = 0,
            SpotCompartmentScope spotCompartments = default,
            bool useSpotDefaults = false)
        {
            string? backgroundRadiiText = null;
            if (useSpotDefaults && thresholdText?.Contains('/') == true)
            {
                if (!RawSpotDetection.TryGetBackgroundRadii(thresholdText, out int fineRadius, out int broadRadius))
                    throw new ArgumentException(
                        "Spot background must be fine+broad, a single radius, or 0 for Off, for example 10/1+4, 10/4, or 10/0.");
                // Equal fine and broad radii collapse to one number; otherwise they are written as
                // "fine+broad", for example "1+4".
                backgroundRadiiText = fineRadius == broadRadius
                    ? broadRadius.ToString(CultureInfo.InvariantCulture)
                    : fineRadius.ToString(CultureInfo.InvariantCulture) + "+" +
                      broadRadius.ToString(CultureInfo.InvariantCulture);
                // Example: "10/1+4" is parsed as "10/4", and "10/0" as plain "10". A broad radius
                // of zero leaves no background part.
                thresholdText = thresholdText.Substring(0, thresholdText.IndexOf('/'));
                if (broadRadius > 0)
                    thresholdText = thresholdText + "/" + broadRadius.ToString(CultureInfo.InvariantCulture);
            }

            (int thresh, int maxThresh, bool useBg, int bgRadius, int bgMinAbove) =
                ParseFeatureThresholdText(
                    thresholdText,
                    "channel threshold",
                    useSpotDefaults);

            // For spot text, `ThresholdRaw` is rebuilt with background off and the radii text
            // appended, so a fine+broad form survives the round trip.
            return new ChannelThreshold
            {
                Wavelength = wavelength,
                ThresholdRaw = backgroundRadiiText == null
                    ? BuildFeatureThresholdText(thresh, maxThresh, useBg, bgRadius)
                    : BuildFeatureThresholdText(thresh, maxThresh, false, 0) + "/" + backgroundRadiiText,
                Thresh = thresh,
                MaxThresh = maxThresh,
                BgUse = useBg,
                BgRadius = useBg ? bgRadius : 0,
                BgMinAbove = useBg ? bgMinAbove : 0,
                Combine = ChannelThreshold.NormalizeCombineName(combine),
                Name = name?.Trim() ?? "",
                MinArea = Math.Max(0, minArea),
                MaxArea = Math.Max(0, maxArea),
                SpotCompartments = spotCompartments
            };
        }

        private static void ApplyLegacyCellMaskFromRows(CropImageSettings crop)
        {
            // `First` throws if no row has a positive wavelength. In this file it runs only after
            // a non-empty row list built with positive wavelengths. The first usable row supplies
            // all legacy cell-mask fields.
            var first = crop.Cell_Mask_Channels.First(ch => ch != null && ch.Wavelength > 0);
            crop.Cell_Mask_Wavelength = first.Wavelength;
            crop.Cell_Mask_Threshold = first.ThresholdRaw;
            crop.Cell_Mask_Thresh = first.Thresh;
            crop.Cell_Mask_Bg_Use = first.BgUse;
            crop.Cell_Mask_bgRadius = first.BgRadius;
            crop.Cell_Mask_Bg_MinAbove = first.BgMinAbove;
        }

        private static void ApplyLegacySpotFromRows(CropImageSettings crop)
        {
            // Like the cell-mask version, this copies the first usable row into the legacy spot
            // fields. Its callers run it only after the list holds at least one row with a
            // positive wavelength.
            var first = crop.Spot_Channels.First(ch => ch != null && ch.Wavelength > 0);
            crop.Spot_Detection_Wavelength = first.Wavelength;
            crop.Spot_Detection_Threshold = first.Thresh;
            crop.Spot_Detection_Threshold_Raw = first.ThresholdRaw;
            crop.Spot_Bg_Use = first.BgUse;
            crop.Spot_BgRadius = first.BgRadius;
            // The legacy background min-above takes the row's `EffectiveSpotMinAbove` rather than
            // its raw `BgMinAbove`.
            crop.Spot_Bg_MinAbove = first.EffectiveSpotMinAbove;
            crop.Spot_Name = string.IsNullOrWhiteSpace(first.Name)
                ? "Spot" : first.Name.Trim();
            crop.Spot_Min_Area = crop.ResolveSpotMinArea(first.MinArea);
            // A row `MaxArea` of 0 becomes 200, and the result is never below the resolved
            // minimum. Example: a resolved minimum of 5 and a row max of 3 give 5.
            crop.Spot_Max_Area = Math.Max(crop.Spot_Min_Area, first.MaxArea > 0 ? first.MaxArea : 200);
            crop.Export_Spots = true;
        }
    }
}
