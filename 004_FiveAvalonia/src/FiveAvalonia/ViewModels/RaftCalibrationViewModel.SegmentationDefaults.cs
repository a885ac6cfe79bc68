/*
 * Brings a plate's segmentation settings to current defaults, lines its wavelength selections up
 * with the channels the loaded plate actually has, and reacts to edits in the segmentation dialog.
 * The static defaults pass changes a CropImageSettings in place. It replaces unset values and a
 * fixed set of older seeded values, sizing some of them by objective magnification. The wavelength
 * pass builds an ascending list of available display wavelengths, from wavelength rows first and
 * XDCE images second. It sends every active selection through one resolution rule and reports each
 * change through Status and the output log. Dialog handling reads a snapshot of field values and
 * pushes corrections back through a write callback. It keeps per-algorithm state in instance
 * fields between calls.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CoreImageLoader;
using FIVE;
using FIVE.VelveRia;
using DORNEVIA.Seg;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FuzzySharp;

namespace FiveAvalonia.ViewModels
{
    public sealed partial class RaftCalibrationViewModel : ObservableObject
    {
        /// <summary>
        /// Replaces a value only when it is unset, out of range or equal to a known older seeded
        /// value, so other user-chosen values survive. A few flags are forced on every call. Sizes
        /// come from the objective: for example, a MinAreaPixels of 70 becomes the objective's
        /// minimum, while 150 is kept.
        /// </summary>
        private static void ApplyFiveAvaloniaSegmentationDefaults(CropImageSettings c,
            double objectiveMagnification = 20)
        {
            // Marks the old four-row starter text only when all four markers are present; a user
            // dictionary that contains just some of them is kept.
            bool IsLegacyStarterWellDictionary(string value) =>
                value.Contains("A - 1", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("WT C1", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("B - 2", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("MU C1", StringComparison.OrdinalIgnoreCase);

            // A null settings object is a no-op rather than an error.
            if (c == null)
                return;

            (int tileSize, int minAreaPixels, int maxAreaPixels) sizing =
                SegmentationSizingDefaultsForObjective(objectiveMagnification);

            // A literal "" value tells DORNEVIA to activate its bundled
            // Slice/Row/Column folder dictionary.  Clear stale temporary rows
            // and remove the old four-row starter copy as a group.
            if (string.IsNullOrWhiteSpace(c.WellLookUp_WellLabel_Comma_Folder_Semicolon)
                || IsLegacyStarterWellDictionary(c.WellLookUp_WellLabel_Comma_Folder_Semicolon))
            {
                c.WellLookUp_WellLabel_Comma_Folder_Semicolon = "";
                // A fresh empty dictionary goes with the cleared text, so rows parsed from the
                // removed text cannot outlive it.
                c.WellDict = new ConcurrentDictionary<string, string>();
            }
            // Non-positive sizes and the old square seeds (100×100 or 320×320) take the
            // objective's tile size. A non-square 320×200 is kept.
            if (c.CropSize.Width <= 0 || c.CropSize.Height <= 0
                || (c.CropSize.Width == c.CropSize.Height
                    && (c.CropSize.Width == 100 || c.CropSize.Width == 320)))
                c.CropSize = new FIVE.Geometry.Size(sizing.tileSize, sizing.tileSize);
            // Blank or "tiff", in any case, becomes "jpeg"; every other extension is left as is.
            if (string.IsNullOrWhiteSpace(c.SaveTypeExtension_NoDot) ||
                string.Equals(c.SaveTypeExtension_NoDot, "tiff", StringComparison.OrdinalIgnoreCase))
                c.SaveTypeExtension_NoDot = "jpeg";
            // For example, 0, 70 or 100 take the sizing default, and 120 stays.
            if (c.MinAreaPixels <= 0 || c.MinAreaPixels == 70 || c.MinAreaPixels == 100)
                c.MinAreaPixels = sizing.minAreaPixels;
            if (c.MaxAreaPixels <= 0 || c.MaxAreaPixels == 1000 || c.MaxAreaPixels == 2000)
                c.MaxAreaPixels = sizing.maxAreaPixels;
            // The float comparison uses a tolerance, so a stored 0.3 that is slightly off still
            // counts as the old default and moves to 0.99.
            if (c.MaxOverlapAllowed <= 0.001f || Math.Abs(c.MaxOverlapAllowed - 0.3f) < 0.0001f)
                c.MaxOverlapAllowed = 0.99f;
            // These DI thresholds are only filled when non-positive; positive user values pass
            // through untouched.
            if (c.DI_Fragmented_CompactnessThresh <= 0)
                c.DI_Fragmented_CompactnessThresh = 0.3;
            if (c.DI_Max_Area_Bounding <= 0)
                c.DI_Max_Area_Bounding = 5000;
            if (c.DI_MinPerimeterDensity <= 0)
                c.DI_MinPerimeterDensity = 0.4;
            if (c.DI_Slice_ModulusFactor_PreBin <= 0)
                c.DI_Slice_ModulusFactor_PreBin = 64;
            // These always apply; do not gate on Detect_Objects_DI.
            c.AlsoAssignRegions = true;
            c.SaveCroppedImages = true;
            c.ExportHistogram = false;
            // A non-positive bin factor falls back to 2.
            if (c.SegDI_BinFactor <= 0)
                c.SegDI_BinFactor = 2;
            // The budget must lie in (0, 1]. For example, 1.5 or 0 become 0.25, and exactly 1 is
            // kept.
            if (c.Seg_Padding_Budget <= 0 || c.Seg_Padding_Budget > 1)
                c.Seg_Padding_Budget = 0.25f;
            // Only 0 and the old seed 5 move to 6; a negative collar is not touched here.
            if (c.Seg_Collar_Pixels == 0 || c.Seg_Collar_Pixels == 5)
                c.Seg_Collar_Pixels = 6;

            // Background threshold: Min Threshold off (threshold value 0).
            // A 0 threshold is the real no-threshold state for DORNEVIA; only
            // the old exact default is rehydrated as off.
            if (c.Min_Threshold == 40) // Previous default was not the requested background strategy.
                c.Min_Threshold = 0;
            // Uses the same float tolerance as the overlap check; 0.33 or a non-positive ratio
            // becomes 0.25.
            if (c.Height_Width_Ratio <= 0 || Math.Abs(c.Height_Width_Ratio - 0.33f) < 0.0001f)
                c.Height_Width_Ratio = 0.25f;

            // Per-object correlation metrics.  Auto metrics are on; manual
            // channel pairing is metadata-only.
            c.Auto_Correlation = true;
            // Within-mask Pearson is forced off on every pass. The A/B wavelength defaults below
            // are distinct, 1 and 2, so they do not collide if it is switched back on.
            c.Pearson_Correlation_Within_Mask = false;
            // Only non-positive wavelengths are seeded; an existing choice is kept even if the
            // plate lacks it, since availability is checked in
            // NormalizeSegmentationWavelengthChoices.
            if (c.Pearson_Correlation_Wavelength_A <= 0)
                c.Pearson_Correlation_Wavelength_A = 1;
            if (c.Pearson_Correlation_Wavelength_B <= 0)
                c.Pearson_Correlation_Wavelength_B = 2;

            // Cell mask / spot behavior controls.  Both wavelengths are
            // 1-based display wavelengths; 0 means off.  Old seeded values
            // (cell mask WV4 at "90", spot WV2 at "90/10") are reset to off.
            if (c.Cell_Mask_Wavelength <= 0
                || (c.Cell_Mask_Wavelength == 4
                    && string.Equals(c.Cell_Mask_Threshold, "90",
                        StringComparison.OrdinalIgnoreCase)))
            {
                c.Cell_Mask_Wavelength = 0; // off → no cell-mask column
                ApplyCellMaskThreshold(c, "");
                // The channel list is emptied too. Otherwise the wavelength pass would see a
                // positive channel wavelength, mirror it back and re-enable the cell mask.
                c.Cell_Mask_Channels = new List<ChannelThreshold>();
            }
            if (c.Spot_Detection_Wavelength <= 0
                || (c.Spot_Detection_Wavelength == 2
                    && string.Equals(c.Spot_Detection_Threshold_Raw, "90/10",
                        StringComparison.OrdinalIgnoreCase)))
            {
                c.Spot_Detection_Wavelength = 0; // off → no spot-particle column
                ApplySpotDetectionThreshold(c, "");
                // Emptied for the same reason as the cell-mask channels, so the off state holds
                // through mirroring.
                c.Spot_Channels = new List<ChannelThreshold>();
            }
            // Spot areas default to 2..50 only when non-positive.
            if (c.Spot_Min_Area <= 0)
                c.Spot_Min_Area = 2;
            if (c.Spot_Max_Area <= 0)
                c.Spot_Max_Area = 50;
            // Derived after the reset above. For example, an old WV2 "90/10" spot setting ends at
            // wavelength 0, so spot export turns off.
            c.Export_Spots = c.Spot_Detection_Wavelength > 0;
            // The generic name "Spot", or a blank one, is renamed; any other name is kept.
            if (string.IsNullOrWhiteSpace(c.Spot_Name) ||
                string.Equals(c.Spot_Name, "Spot", StringComparison.OrdinalIgnoreCase))
                c.Spot_Name = "Mito";
            // Forced on regardless of the stored value.
            c.Use_Single_Directory = true;
            c.UseFillCloseEllipses = true;  // ellipse-fill for fragmented nuclear object shapes
            c.ClipPostThresh = true;  // Packed nuclei: per-pixel-max clip separates embayed/touching nuclei
            // The stored override always passes through the library's normalization, which may
            // replace it with its default.
            c.BGMinAboveOverride = Segmentation.NormalizeBgMinAboveOverrideOrDefault(c.BGMinAboveOverride);
            // RunMLProcessing is DORNEVIA's ML enable flag; "" preserves the
            // library default. Keep ML off unless the user explicitly selects a
            // model.
            if (c.RunMLProcessing == null) c.RunMLProcessing = "";
            // Only null is replaced; any existing model name or metadata string is kept as is.
            if (c.Seg_Classification_Model == null) c.Seg_Classification_Model = "";
            if (c.Seg_Classification_Metadata == null) c.Seg_Classification_Metadata = "";
            // A missing clipping configuration gets a new default instance; an existing one is not
            // rebuilt.
            if (c.ClipConfig == null) c.ClipConfig = new ClippingConfig();
        }

        /// <summary>
        /// Resolves wavelength selections against wv-column metadata (if loaded),
        /// else XDCE tags.  DORNEVIA resolves wavelength by 1-based plate index, so an
        /// absent channel is replaced by an available one.
        /// When something changes, it is reported if <paramref name="reportChanges"/> is set.
        /// </summary>
        private void NormalizeSegmentationWavelengthChoices(CropImageSettings c, bool reportChanges)
        {
            // A null settings object is a no-op.
            if (c == null)
                return;

            // With no known wavelengths nothing changes, so selections stay as saved until plate
            // metadata is loaded.
            var available = GetExistingDisplayWavelengths();
            if (available.Count == 0)
                return;

            // Runs only when some cell-mask setting is active, and prefers WV4. A blank wavelength
            // (0) with a threshold set is filled without a report.
            if (c.Cell_Mask_Wavelength > 0 || c.Cell_Mask_Thresh > 0 ||
                !string.IsNullOrWhiteSpace(c.Cell_Mask_Threshold))
            {
                int requested = c.Cell_Mask_Wavelength;
                int normalized = NormalizeDisplayWavelength(requested, 4, available);
                if (normalized != requested)
                {
                    c.Cell_Mask_Wavelength = normalized;
                    // Reporting needs a real prior choice. For example, requested 4 with available
                    // {1,2,3} resolves to 3 and reports "Cell mask wavelength WV4 is not
                    // available…".
                    ReportUnavailableWavelengthAdjustment("Cell mask", requested, normalized, available, reportChanges && requested > 0);
                }
            }

            // Spot detection prefers WV2; threshold text of "0" does not count as active.
            if (c.Spot_Detection_Wavelength > 0 || c.Spot_Detection_Threshold > 0 ||
                IsActiveThresholdText(c.Spot_Detection_Threshold_Raw))
            {
                int requested = c.Spot_Detection_Wavelength;
                int normalized = NormalizeDisplayWavelength(requested, 2, available);
                if (normalized != requested)
                {
                    c.Spot_Detection_Wavelength = normalized;
                    ReportUnavailableWavelengthAdjustment("Spot detection", requested, normalized, available, reportChanges && requested > 0);
                }
            }

            // Multi-channel lists are normalized after the single fields, entry by entry, with the
            // same preferred wavelengths.
            NormalizeChannelThresholdWavelengths(c.Cell_Mask_Channels, 4,
                "Cell mask", available, reportChanges);
            NormalizeChannelThresholdWavelengths(c.Spot_Channels, 2,
                "Spot detection", available, reportChanges);
            // A channel list with any positive wavelength takes precedence and is mirrored into
            // the legacy fields. Otherwise a positive legacy wavelength is copied into the channel
            // list.
            if (c.Cell_Mask_Channels?.Any(ch => ch != null && ch.Wavelength > 0) == true)
                MirrorCellMaskFromChannels(c);
            else if (c.Cell_Mask_Wavelength > 0)
                SyncCellMaskChannelsFromLegacy(c);
            if (c.Spot_Channels?.Any(ch => ch != null && ch.Wavelength > 0) == true)
                MirrorSpotFromChannels(c);
            else if (c.Spot_Detection_Wavelength > 0)
                SyncSpotChannelsFromLegacy(c);

            // Pearson A prefers WV1 and B prefers WV2, each checked only when within-mask is on or
            // that side is set.
            if (c.Pearson_Correlation_Within_Mask || c.Pearson_Correlation_Wavelength_A > 0)
            {
                int requested = c.Pearson_Correlation_Wavelength_A;
                int normalized = NormalizeDisplayWavelength(requested, 1, available);
                if (normalized != requested)
                {
                    c.Pearson_Correlation_Wavelength_A = normalized;
                    ReportUnavailableWavelengthAdjustment("Pearson correlation within mask A", requested, normalized, available, reportChanges && requested > 0);
                }
            }
            if (c.Pearson_Correlation_Within_Mask || c.Pearson_Correlation_Wavelength_B > 0)
            {
                int requested = c.Pearson_Correlation_Wavelength_B;
                int normalized = NormalizeDisplayWavelength(requested, 2, available);
                if (normalized != requested)
                {
                    c.Pearson_Correlation_Wavelength_B = normalized;
                    ReportUnavailableWavelengthAdjustment("Pearson correlation within mask B", requested, normalized, available, reportChanges && requested > 0);
                }
            }

            // A and B must differ for within-mask correlation. B moves to the first available
            // wavelength that is not A. For example, A=B=2 with {1,2,3} gives B=1. With only one
            // wavelength they are left equal.
            if (c.Pearson_Correlation_Within_Mask &&
                c.Pearson_Correlation_Wavelength_A > 0 &&
                c.Pearson_Correlation_Wavelength_A == c.Pearson_Correlation_Wavelength_B &&
                available.Count > 1)
            {
                int requested = c.Pearson_Correlation_Wavelength_B;
                int normalized = available.First(i => i != c.Pearson_Correlation_Wavelength_A);
                c.Pearson_Correlation_Wavelength_B = normalized;
                // Here requested is always positive, so only reportChanges gates the message.
                ReportUnavailableWavelengthAdjustment("Pearson correlation within mask B", requested, normalized, available, reportChanges);
            }
        }

        /// <summary>
        /// Changes the ChannelThreshold objects in place. Null entries and entries with a
        /// wavelength of 0 or less are skipped and keep their values.
        /// </summary>
        private void NormalizeChannelThresholdWavelengths(
            List<ChannelThreshold> channels, int preferred, string label,
            IReadOnlyList<int> available, bool reportChanges)
        {
            if (channels == null || available.Count == 0)
                return;
            foreach (var ch in channels.Where(c => c != null && c.Wavelength > 0))
            {
                int requested = ch.Wavelength;
                int normalized = NormalizeDisplayWavelength(
                    requested, preferred, available);
                if (normalized == requested)
                    continue;
                ch.Wavelength = normalized;
                ReportUnavailableWavelengthAdjustment(label, requested, normalized,
                    available, reportChanges && requested > 0);
            }
        }

        /// <summary>
        /// Returns distinct positive 1-based display wavelengths in ascending order. Existing
        /// wavelength rows win; XDCE images are only consulted when no row yields one. The rule in
        /// NormalizeDisplayWavelength relies on the ascending order.
        /// </summary>
        private IReadOnlyList<int> GetExistingDisplayWavelengths()
        {
            int[] fromWavelengthsList =
                Wavelengths?
                    .Where(w => w.Exists)
                    .Select(w => w.DisplayIndex)
                    .Where(i => i > 0)
                    .Distinct()
                    .OrderBy(i => i)
                    .ToArray()
                ?? null;
            // A missing Wavelengths collection turns into an empty array, so the length check
            // falls through to XDCE.
            fromWavelengthsList ??= Array.Empty<int>();

            if (fromWavelengthsList.Length > 0)
                return fromWavelengthsList;

            // XDCE image wavelengths are 0-based, so 1 is added. For example, images at 0, 1 and 3
            // give {1, 2, 4}.
            int[] fromXdce =
                Folder?.XDCE?.Images?
                    .Select(i => i.wavelength + 1)
                    .Where(i => i > 0)
                    .Distinct()
                    .OrderBy(i => i)
                    .ToArray()
                ?? null;
            fromXdce ??= Array.Empty<int>();
            return fromXdce.Length == 0 ? Array.Empty<int>() : fromXdce;
        }

        /// <summary>
        /// Order of resolution: the current value if available, then the preferred one, then the
        /// highest available at or below the target, then the lowest available. For example,
        /// current 5, preferred 2, available {3,4,6} gives 4. Current 0, preferred 4, available
        /// {5,6} gives 5.
        /// </summary>
        private static int NormalizeDisplayWavelength(
            int current, int preferred, IReadOnlyList<int> available)
        {
            if (available.Count == 0)
                return current;

            // Preserve a valid requested/current wavelength.  Only a missing
            // channel drops to the preferred or the nearest lower wavelength.
            if (current > 0 && available.Contains(current))
                return current;

            if (preferred > 0 && available.Contains(preferred))
                return preferred;

            // A blank current value searches downward from the preferred wavelength instead.
            int target = current > 0 ? current : preferred;
            int lower = available
                .Where(i => i <= target)
                .DefaultIfEmpty(0)
                .Max();
            if (lower > 0)
                return lower;

            // Index 0 is the smallest wavelength only because the list arrives sorted ascending.
            return available[0];
        }

        /// <summary>
        /// Runs on each dialog edit. values is the current field snapshot and write pushes a
        /// corrected value back into the named field. The steps are: adaptive visibility, spot-name
        /// filling, algorithm-switch handling, the "y" override, then the dense chain.
        /// </summary>
        private void ApplySegSettingsDialogChanged(
            IReadOnlyDictionary<string, string> values,
            Action<string, string> write)
        {
            RefreshAdaptiveThresholdVisibility(
                ResolveSegmentationAlgorithm(values) == AdaptiveOtsuAlgorithm);

            // Spot_Channels: fill any empty name (e.g. "Mito").
            if (values.TryGetValue(SpotChannelsField, out string spotCh))
            {
                // Writes only when filling actually changed the text, so an unchanged list is not
                // rewritten.
                string filled = FillDefaultSpotChannelNames(spotCh);
                if (!string.Equals(filled, spotCh ?? "", StringComparison.Ordinal))
                    write(SpotChannelsField, filled);
            }

            // Minimum foreground above background: when the value is "y", seed
            // the field with the automatic value so inspect/run/display match.
            var algorithm = ResolveSegmentationAlgorithm(values);
            bool denseSelected = algorithm == DenseAlgorithm ||
                                 algorithm == DenseNeuralAlgorithm;
            bool neuralSelected = algorithm == NeuralNetworkAlgorithm ||
                                  algorithm == DenseNeuralAlgorithm;
            // The first call has no dialog history, so the algorithm stored in the settings counts
            // as the previous one.
            string previousAlgorithm = _lastSegmentationDialogAlgorithm ??
                ResolveSegmentationAlgorithm(_cropSettings);
            _lastSegmentationDialogAlgorithm = algorithm;
            // Everything in this block runs only when crossing into or out of adaptive Otsu, not
            // on every edit.
            if ((previousAlgorithm == AdaptiveOtsuAlgorithm) !=
                (algorithm == AdaptiveOtsuAlgorithm))
            {
                // The recorded area pair is used once and cleared. The wavelength token is
                // rewritten to 250/5000 only if its area values still equal that pair, so areas
                // the user edited are kept.
                if (algorithm == AdaptiveOtsuAlgorithm &&
                    _adaptiveAreaDefaultsFrom is { } previousDefaults)
                {
                    _adaptiveAreaDefaultsFrom = null;
                    if (values.TryGetValue(SegmentationWavelengthField, out string wavelengthToken))
                    {
                        var token = DecodeSegmentationWavelength(wavelengthToken);
                        if (token.Item1 == previousDefaults.Item1 &&
                            token.Item2 == previousDefaults.Item2)
                        {
                            write(SegmentationWavelengthField, EncodeSegmentationWavelength(250, 5000,
                                token.Item3, token.Item4));
                            write("Min Area", "250");
                            write("Max Area", "5000");
                        }
                    }
                }
                // The minimum threshold is saved under the algorithm being left, and the value
                // stored for the algorithm being entered is written. Each algorithm so keeps its
                // own threshold across toggles.
                if (values.TryGetValue("Minimum_Threshold", out string currentMinimumThreshold))
                {
                    if (previousAlgorithm == AdaptiveOtsuAlgorithm)
                        _adaptiveDialogMinimumThreshold = currentMinimumThreshold;
                    else
                        _traditionalDialogMinimumThreshold = currentMinimumThreshold;
                }

                write("Minimum_Threshold",
                    algorithm == AdaptiveOtsuAlgorithm
                        ? _adaptiveDialogMinimumThreshold
                        : _traditionalDialogMinimumThreshold);
            }

            // The override is looked up under the current field name, then two legacy names. A
            // normalized "y" is replaced by the encoded automatic prefix plus a value computed
            // from the first object- or DI-analysis parameter's threshold.
            if (TryGetFieldValue(values, out var minAboveRaw,
                    BgMinAboveOverrideField,
                    LegacyFriendlyBgMinAboveOverrideField,
                    LegacyBgMinAboveOverrideField) &&
                TryNormalizeBgMinAboveEditorValue(minAboveRaw, out var normalizedOverride) &&
                normalizedOverride.Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                var threshold = _currentWvParams?.List?
                    .FirstOrDefault(parameter => parameter != null &&
                        (parameter.ObjectAnalysis || parameter.DI_Analysis))?
                    .Threshold_Raw;
                int automaticValue = ComputeAutomaticBgMinAbove(values, threshold);
                write(BgMinAboveOverrideField,
                    EncodedAutomaticBgMinAbovePrefix +
                    automaticValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // The dense chain is order-dependent: the resolved background minimum feeds the
            // automatic edge delta, and the resolved edge delta feeds the automatic core delta.
            int automaticMinAbove = ComputeAutomaticBgMinAbove(values, null);
            TryGetFieldValue(values, out string rawMinAbove,
                BgMinAboveOverrideField, LegacyFriendlyBgMinAboveOverrideField, LegacyBgMinAboveOverrideField);
            int denseBgMinAbove = ResolveDenseBgMinAbove(rawMinAbove, automaticMinAbove);
            ResolveAutomaticDenseBackgroundCorrection(values, write);
            int automaticEdgeDelta = Segmentation.ResolveDenseNucleiEdgeDelta(
                null, denseBgMinAbove);
            ResolveAutomaticDenseDelta(values, write,
                DenseNucleiEdgeDeltaField, automaticEdgeDelta);
            // The edge delta is read from the editor values, falling back to its automatic value,
            // and then derives the core delta default.
            int denseEdgeDelta = ReadAutomaticIntegerEditorValue(values,
                DenseNucleiEdgeDeltaField, automaticEdgeDelta);
            int automaticCoreDelta = Segmentation.ResolveDenseNucleiCoreDelta(
                null, denseEdgeDelta);
            ResolveAutomaticDenseDelta(values, write,
                DenseNucleiCoreDeltaField, automaticCoreDelta);
        }

        /// <summary>
        /// Gives the same filling as the dialog handler without mutating the input. It returns the
        /// same instance when nothing changes, and an ordinal-keyed copy otherwise.
        /// </summary>
        private IReadOnlyDictionary<string, string> WithDefaultSpotChannelNames(
            IReadOnlyDictionary<string, string> values)
        {
            if (!values.TryGetValue(SpotChannelsField, out string spotChannelsRaw))
                return values;
            string filled = FillDefaultSpotChannelNames(spotChannelsRaw);
            if (string.Equals(filled, spotChannelsRaw ?? "", StringComparison.Ordinal))
                return values;
            var copy = new Dictionary<string, string>(values, StringComparer.Ordinal);
            copy[SpotChannelsField] = filled;
            return copy;
        }

        /// <summary>
        /// Empty Spot_Channels names: use matching row Name from wv-column metadata
        /// (<see cref="WavelengthRow.Name"/>), else the XDCE <c>WAVELENGTH_LABEL</c>
        /// tag, normalized to the channel's first word (e.g. "Mito").
        /// </summary>
        private string FillDefaultSpotChannelNames(string raw)
        {
            var channels = ParseChannelThresholdList(raw, true);
            bool changed = false;
            foreach (var ch in channels.Where(c => c != null && c.Wavelength > 0))
            {
                if (!string.IsNullOrWhiteSpace(ch.Name))
                    continue;
                ch.Name = DefaultSpotNameForDisplayWavelength(ch.Wavelength);
                changed = true;
            }
            // The list is re-serialized only when a name was filled; otherwise the raw text comes
            // back unchanged, with null as "".
            return changed ? string.Join(",", channels.Select(FormatChannelThresholdToken)) : raw ?? "";
        }

        /// <summary>
        /// Wavelength information already present before a segmentation run, by
        /// 1-based display wavelength.  wv-column metadata (already loaded into
        /// <see cref="Wavelengths"/>) wins; the plate's wavelength notes are the
        /// fallback.
        /// </summary>
        private string DefaultSpotNameForDisplayWavelength(int displayWavelength)
        {
            // Wavelength rows are matched by 1-based DisplayIndex.
            string label = Wavelengths?.FirstOrDefault(row => row != null &&
                row.DisplayIndex == displayWavelength)?.Name;

            if (string.IsNullOrWhiteSpace(label))
            {
                var note = Folder?.InCell_Wavelength_Notes?.List?.FirstOrDefault(n =>
                    n != null && n.Index1 == displayWavelength);
                // Plate notes are used only when no row name exists, in priority order QuickName,
                // Staining, WAVELENGTH_LABEL, WAVELENGTH_NAME.
                label = FirstNonBlank(
                    note?.QuickName,
                    note?.Staining,
                    note?.WAVELENGTH_LABEL,
                    note?.WAVELENGTH_NAME);
            }

            return FirstWordOrWavelength(label, displayWavelength);
        }

        /// <summary>
        /// e.g. "GFP / FITC" → "GFP"; "  mito-1 " → "mito"; blank → "WV4"
        /// for display wavelength 4, or "Spot" when there is none.
        /// </summary>
        private static string FirstWordOrWavelength(string label, int displayWavelength)
        {
            // Skips leading non-alphanumerics, then takes the following run of letters and digits.
            // For example, "  mito-1 " trims to "mito-1", the run stops at '-', and the result is
            // "mito".
            string trimmed = label?.Trim() ?? "";
            int start = 0;
            while (start < trimmed.Length && !char.IsLetterOrDigit(trimmed[start]))
                start++;
            if (start < trimmed.Length)
            {
                int end = start;
                while (end < trimmed.Length && char.IsLetterOrDigit(trimmed[end]))
                    end++;
                if (end > start)
                    return trimmed[start..end];
            }
            // A label with no letter or digit, such as "---", also falls back to the WV name.
            return displayWavelength > 0 ? "WV" + displayWavelength.ToString(CultureInfo.InvariantCulture) : "Spot";
        }

        private static bool IsActiveThresholdText(string threshold)
        {
            if (string.IsNullOrWhiteSpace(threshold))
                return false;
            // " 0 " is off after trimming, but "00" or "0.0" count as active.
            return !string.Equals(threshold.Trim(), "0", StringComparison.Ordinal);
        }

        private void ReportUnavailableWavelengthAdjustment(
            string label, int requestedDisplayWavelength, int selectedDisplayWavelength,
            IReadOnlyList<int> available, bool reportChanges)
        {
            if (!reportChanges)
                return;

            // A requested value of 0 is shown as "blank" rather than "WV0".
            string requested = requestedDisplayWavelength > 0 ? $"WV{requestedDisplayWavelength}" : "blank";
            // The same message goes to the status line and the output log.
            Status = $"{label} wavelength {requested} is not available for this plate; using WV{selectedDisplayWavelength}. Available: {FormatAvailableDisplayWavelengths(available)}.";
            AppendOutput(Status);
        }

        private static string FormatAvailableDisplayWavelengths(IReadOnlyList<int> available) =>
            available.Count == 0
                ? "none"
                : string.Join(", ", available.Select(i => $"WV{i}"));

        /// <summary>
        /// Each token reads as wavelength, an optional "=…" and an optional ":…". Text from the
        /// colon on is dropped first, then from '=', leaving the wavelength part. An empty or null
        /// list gives false.
        /// </summary>
        private static bool HasAnyChannelSelection(string raw)
        {
            foreach (var token in SplitChannelListTokens(raw))
            {
                string body = token;
                int colon = body.IndexOf(':');
                if (colon >= 0)
                    body = body[..colon];
                int eq = body.IndexOf('=');
                string wavelength = (eq >= 0 ? body[..eq] : body).Trim();
                if (!IsWavelengthOff(wavelength))
                    return true;
            }
            return false;
        }

        /// <summary>Comma/semicolon splitter; tokens are individually trimmed.</summary>
        private static IEnumerable<string> SplitChannelListTokens(string raw) =>
            (raw ?? "").Split(
                new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Valid channel entries win and are joined with commas. Otherwise one token is built from
        /// the legacy single-channel fields, with a background radius of 0 when background use is
        /// off. A legacy wavelength of 0 or less gives "".
        /// </summary>
        private static string FormatChannelThresholdList(List<ChannelThreshold> channels, int legacyWavelength, string legacyThresholdRaw, int legacyThreshold, bool legacyBgUse, int legacyBgRadius)
        {
            var valid = (channels ?? new List<ChannelThreshold>()).Where(ch => ch != null && ch.Wavelength > 0);
            if (valid.Any())
                return string.Join(",", valid.Select(FormatChannelThresholdToken));

            if (legacyWavelength <= 0)
                return "";

            return FormatChannelThresholdToken(new ChannelThreshold
            {
                Wavelength = legacyWavelength,
                ThresholdRaw = legacyThresholdRaw?.Trim() ?? "",
                Thresh = legacyThreshold,
                BgUse = legacyBgUse,
                BgRadius = legacyBgUse ? legacyBgRadius : 0
            });
        }
    }
}
