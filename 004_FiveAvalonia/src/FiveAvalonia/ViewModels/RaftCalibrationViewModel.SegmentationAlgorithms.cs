/*
 * Supports the segmentation-settings form of the raft calibration view model. It decides which
 * segmentation algorithm a set of field values selects, which fields to hide, which dropdown
 * choices and tooltips to show, and how a neural object-detection model and its metadata become
 * field values. A string-keyed dictionary of field values is passed between the methods.
 * LoadNeuralObjectModelAsync produces one, ResolveSegmentationAlgorithm and ComputeSegHiddenFields
 * read one, and EnsureSegSettingsClassifierModelIsOnnxAsync rewrites the classifier entries of one
 * in place before settings are applied. Converted models follow one path convention: the converted
 * model sits beside its source with an .onnx extension and its metadata beside it as .meta.json. A
 * conversion is reused only when its ONNX file is not older than the source.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FIVE.VelveRia;
using VelveRia;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;

namespace FiveAvalonia.ViewModels
{
    public sealed partial class RaftCalibrationViewModel : ObservableObject
    {
        /// <summary>
        /// Builds a raw-intensity (black, white) pair from the first non-null wavelength entry
        /// flagged for object analysis. It is used as the fixed-normalization fallback when model
        /// metadata gives no valid pair. Example: Brightness_Low 500 and Brightness 4 give (500,
        /// 16384), because 65535 / 4 = 16383.75 rounds to 16384. Brightness 0.5 gives 131070, which
        /// is clamped to 65535.
        /// </summary>
        private (int lower, int upper) CurrentObjectDisplayNormalization()
        {
            // The null-conditional chain lets a missing parameter set or list fall through to the
            // default pair below.
            var object_params = _currentWvParams?.List?.FirstOrDefault(value => value != null
                && value.ObjectAnalysis);
            // With no object-analysis entry, the full 16-bit range is used above
            // DisplaySaturationBackoffAttempts as the black point.
            if (object_params == null)
            {
                return (DisplaySaturationBackoffAttempts, 65535);
            }

            // A Brightness_Low of zero or less counts as unset and falls back to
            // DisplaySaturationBackoffAttempts.
            int black = object_params.Brightness_Low > 0f
                ? (int)Math.Round(object_params.Brightness_Low)
                : DisplaySaturationBackoffAttempts;
            // Black is capped at 65534 so a white point above it can still fit inside the 16-bit
            // range.
            black = Math.Clamp(black, 0, 65534);
            // Brightness is floored at 0.0001 before dividing, so zero or negative values cannot
            // divide by zero or flip the sign.
            int white = (int)Math.Round(65535f / Math.Max(
                0.0001f,
                object_params.Brightness));
            // Because black is at most 65534, black + 1 never exceeds 65535, so Math.Clamp's
            // minimum never passes its maximum and white always ends up strictly above black.
            white = Math.Clamp(white, black + 1, 65535);
            return (black, white);
        }

        /// <summary>
        /// Gives the default text for the Classes field. It uses the manifest's selected class ids
        /// when any are set, otherwise the id of every non-null output class in order, otherwise
        /// the word "all". Examples: SelectedClassIds [0, 2] gives "0,2"; no selection and classes
        /// with ids 0 and 1 gives "0,1".
        /// </summary>
        private static string FormatDefaultIncludedClasses(
            YoloOnnxRunner.Manifest manifest)
        {
            if (manifest.Postprocess.SelectedClassIds is { Length: > 0 } selected)
            {
                return string.Join(",", selected);
            }

            var ids = new List<int>();
            for (int i = 0; i < manifest.Output.Classes.Length; i++)
            {
                var item = manifest.Output.Classes[i];
                // Null class entries are skipped, so a class array that is entirely null ends up
                // as "all".
                if (item != null) ids.Add(item.Id);
            }
            return ids.Count != 0 ? string.Join(",", ids) : "all";
        }

        /// <summary>
        /// Maps settings field names to tooltip text. Keys are compared ordinally, so each key must
        /// match its field name exactly, including case and the spaces in "Min Area" and "Max
        /// Area".
        /// </summary>
        private static IReadOnlyDictionary<string, string> BuildNeuralObjectFieldToolTips()
            => new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [SegmentationAlgorithmField] =
                    "Traditional is the default threshold-based engine. Choose " +
                    "Splitting independently; it defaults to None. Legacy Dense " +
                    "Intensity preserves older Dense behavior. Adaptive reproduces " +
                    "CellProfiler's adaptive Otsu threshold " +
                    "(IdentifyPrimaryObjects) on the leveled image, like " +
                    "Traditional, so the black point and gain matter; at black " +
                    "point 0 and gain 1 it is CellProfiler's exactly; Shape " +
                    "Watershed supplies its shape declumping when selected. Both " +
                    "are ported to C# with Five's clump limit and object filters; " +
                    "see THIRD_PARTY_NOTICES.md for credit and licenses (Five is " +
                    "not affiliated with or endorsed by the Broad Institute or the " +
                    "CellProfiler project). Neural Network requires a model and " +
                    "its metadata.",
                ["Minimum_Threshold"] =
                    "Advanced intensity floor on the existing 0-255 scale. " +
                    "Adaptive defaults to 8 (8/255 of the raw intensity range, " +
                    "2,056), or the channel's black point when that is higher. " +
                    "Adaptive thresholds the leveled image like Traditional: nothing shown " +
                    "as black becomes an object, and a higher gain saturates " +
                    "bright objects so each window's threshold finds dimmer " +
                    "ones. Fractional values are supported for Adaptive. Usually leave this " +
                    "at its default.",
                ["Min Area"] =
                    "Object area in segmentation-grid pixels, using the existing " +
                    "bin factor. Never micrometers or a diameter.",
                ["Max Area"] =
                    "Object area in segmentation-grid pixels, using the existing " +
                    "bin factor. Must exceed Min Area.",
                [AdaptiveOtsuFloorField] =
                    "Lowest local threshold, as a percentage of the whole-field " +
                    "threshold (CellProfiler fixes it at 70). The floor keeps " +
                    "sparse fields from thresholding debris and haze. Lower it to " +
                    "find dimmer nuclei in dense fields, but expect more false " +
                    "objects in sparse or hazy ones. 0 removes the floor.",
                [AdaptiveOtsuMultiLevelField] =
                    "Splits each window into background, dim and bright levels " +
                    "and thresholds just above the background, so dim nuclei " +
                    "next to bright ones are kept. The floor below it still " +
                    "applies. Off is CellProfiler's two-class Otsu.",
                [AdaptiveOtsuBackgroundField] =
                    "Subtracts the local background before thresholding, with the " +
                    "same radius meaning as Core's BS slider (segmentation-grid " +
                    "pixels; leftmost is Off). Use a radius wider than your " +
                    "largest nucleus; at 40X that is usually well above the " +
                    "slider's range, so type the value. While on, Minimum " +
                    "Threshold is replaced by a noise floor; pixels at or below " +
                    "the black point still never become objects.",
                [AdaptiveOtsuWindowField] =
                    "CellProfiler 'Size of adaptive window' in full-resolution " +
                    "pixels. The image is divided into blocks of about this " +
                    "size, each gets its own Otsu threshold, and a smooth " +
                    "surface joins them. At most half the image width and " +
                    "height.",
                [AdaptiveOtsuSmoothingScaleField] =
                    "CellProfiler 'Threshold smoothing scale'. The image is " +
                    "Gaussian-smoothed before comparison; 1.3488 is a sigma of 1 " +
                    "pixel and 0 turns smoothing off.",
                [AdaptiveOtsuCorrectionFactorField] =
                    "CellProfiler 'Threshold correction factor'. Multiplies " +
                    "every threshold: above 1 is stricter (smaller objects), " +
                    "below 1 is more lenient.",
                [AdaptiveOtsuLowerBoundField] =
                    "CellProfiler 'Lower bound on threshold', as raw intensity / " +
                    "65535 (0-1). Keeps empty fields from thresholding noise; " +
                    "for example 0.03 is raw 1966. The channel's black point " +
                    "raises it when higher.",
                [AdaptiveOtsuUpperBoundField] =
                    "CellProfiler 'Upper bound on threshold', as raw intensity " +
                    "/ 65535 (0-1). 1 means no upper bound.",
                [AdaptiveOtsuClumpLimitField] =
                    "Clumps larger than this many times the largest allowed " +
                    "nucleus area (from the maximum diameter) are not split " +
                    "into nuclei. Such clumps are haze or debris; across three " +
                    "validation plates the largest real clump was under 8x. " +
                    "Inside them, nucleus-sized objects clearly brighter than " +
                    "their surroundings are kept. Default 20; 0 turns the " +
                    "limit off (CellProfiler behaviour); otherwise at least 2.",
                [NeuralModelField] =
                    "Choose an ONNX, PT, or PTH segmentation model. PT/PTH models are converted once to ONNX.",
                [NeuralMetadataField] =
                    "Five model metadata generated during conversion. It defines tensor shape, classes, preprocessing, and defaults.",
                [NeuralTileSizeField] =
                    "Raw source crop edge in pixels (CROP). This controls the biological scale presented to the trained model.",
                [NeuralTileOverlapField] =
                    "Source-pixel overlap between neighboring crops. For example, 304 pixels is 25% of a 1216-pixel crop.",
                [NeuralPreResizeSizeField] =
                    "Intermediate square size (OUT_SIZE) before the fixed ONNX input resize. Zero disables this extra stage.",
                [NeuralConfidenceField] =
                    "Minimum model confidence from 0 to 1. Lower values retain more detections and more false positives.",
                [NeuralIouField] =
                    "Per-tile NMS intersection-over-union threshold from 0 to 1. Higher values suppress fewer overlapping boxes.",
                [NeuralDedupIouField] =
                    "Cross-tile IoU threshold used to merge duplicate calls from overlapping source crops.",
                [NeuralMaxDetectionsField] =
                    "Maximum detections retained per source crop. Dense fields generally require a value well above 300.",
                [NeuralClassesField] =
                    "Comma-separated class IDs or exact metadata names, for example 0 or 0,1. By default this comes from the model metadata.",
                [NeuralWellsField] =
                    "Optional wells or row ranges that use the model. Examples: A1, A-1, A1,A2, A..B, or A1:1-5; B2:6...9. Blank means every well.",
                [NeuralFovsField] =
                    "Optional global FOV values or inclusive ranges that use the model. Examples: 1,2,3,4,5; 1-5; or 1...5. Blank means every FOV.",
                [NeuralFixedBlackField] =
                    "For fixed-normalization models, raw intensity mapped to neural input 0. Hidden when metadata specifies whole-field quantile normalization.",
                [NeuralFixedWhiteField] =
                    "For fixed-normalization models, raw intensity mapped to neural input 255. Hidden when metadata specifies whole-field quantile normalization.",
                [DenseNucleiWellsField] =
                    "Optional wells, row ranges, or well-specific FOV clauses " +
                    "that use Legacy Dense Intensity or Hybrid Watershed. Examples: " +
                    "B2, B-2, B..C, or B2:0-5; B5:10-12. Blank means every well not " +
                    "claimed by the neural scope.",
                [DenseNucleiFovsField] =
                    "Optional global FOV values or inclusive ranges that use " +
                    "Legacy Dense Intensity or Hybrid Watershed. Examples: 6,7,8,9; " +
                    "6-9; or 6..9. Blank means every FOV not claimed by the " +
                    "neural scope.",
            };

        /// <summary>
        /// Asks the user for a model file, finds or produces its ONNX form and metadata, reads the
        /// manifest, and returns field-name-to-text entries for the neural settings fields. It
        /// returns null when there is no dialog service or the model pick is cancelled, both
        /// silently. It also returns null when the metadata pick is cancelled, the adapter is
        /// unsupported, or any exception occurs; each of these sets Status and appends it to the
        /// output. Every number is written with the invariant culture.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, string>?> LoadNeuralObjectModelAsync()
        {
            if (_dialogs == null)
            {
                return null;
            }

            try
            {
                // The picker filter offers only .onnx, .pt and .pth files.
                var selected = await _dialogs.PickFileAsync(
                    "Load neural-network segmentation model",
                    "Model",
                    ["onnx", "pt", "pth"]);
                // A blank or cancelled selection ends the load without a status message.
                if (string.IsNullOrWhiteSpace(selected))
                {
                    return null;
                }

                // The path is trimmed so that the extension checks, Path.ChangeExtension and
                // File.Exists all see the same string.
                string modelPath = selected.Trim();
                string metadataPath;
                if (Path.GetExtension(modelPath).Equals(
                    ".onnx",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // For an ONNX pick, metadata is expected beside the model; for example,
                    // models/cells.onnx expects models/cells.meta.json.
                    metadataPath = Path.ChangeExtension(modelPath, ".meta.json") ?? "";
                    // The user is asked for metadata only when that sibling file is missing.
                    if (!File.Exists(metadataPath))
                    {
                        var selectedMetadata = await _dialogs.PickFileAsync(
                            "Choose Five model metadata",
                            "JSON metadata",
                            ["json"]);
                        // Without metadata the manifest cannot be read, so cancelling here aborts
                        // the whole load.
                        if (string.IsNullOrWhiteSpace(selectedMetadata))
                        {
                            Status = "Segmentation model load cancelled because its metadata was not selected.";
                            AppendOutput(Status);
                            return null;
                        }
                        metadataPath = selectedMetadata.Trim();
                    }
                }
                else
                {
                    // For a non-ONNX source, the converted model and its metadata are expected
                    // beside it; for example, cells.pt maps to cells.onnx and cells.meta.json.
                    var outputPath = Path.ChangeExtension(modelPath, ".onnx")
                        ?? modelPath + ".onnx";
                    metadataPath = Path.ChangeExtension(outputPath, ".meta.json")
                        ?? outputPath + ".meta.json";
                    // Conversion runs only when either expected file is missing or the ONNX file
                    // is older than the source. An edited source is therefore reconverted, while
                    // an up-to-date conversion is reused.
                    if (!File.Exists(outputPath) || !File.Exists(metadataPath)
                        || File.GetLastWriteTimeUtc(outputPath)
                            < File.GetLastWriteTimeUtc(modelPath))
                    {
                        Status = "Converting segmentation model to ONNX...";
                        AppendOutput(Status);
                        // Progress<T> posts each message through the context captured when it is
                        // created. Blank messages are ignored so they do not wipe the status line.
                        var progress = new Progress<string>(message =>
                        {
                            if (!string.IsNullOrWhiteSpace(message)) Status = message;
                        });
                        // .pt and .pth sources are tagged "yolo"; any other extension is passed as
                        // "auto".
                        var source = Path.GetExtension(modelPath).Equals(
                            ".pt",
                            StringComparison.OrdinalIgnoreCase)
                            || Path.GetExtension(modelPath).Equals(
                                ".pth",
                                StringComparison.OrdinalIgnoreCase)
                                ? "yolo"
                                : "auto";
                        // The request arguments are passed exactly as written. The paths returned
                        // by the converter replace the expected ones, because the manifest load
                        // and the returned fields must point at the files that were actually
                        // written.
                        var result = await new ModelConversionService().ConvertAsync(
                            new ModelConversionRequest(
                                modelPath,
                                outputPath,
                                "",
                                source,
                                "1,3,448,448",
                                17,
                                ""),
                            progress);
                        modelPath = result.OutputOnnxPath;
                        metadataPath = result.OutputMetadataPath;
                    }
                    else
                    {
                        // The existing conversion is reused; metadataPath already holds its
                        // .meta.json path from above.
                        modelPath = outputPath;
                    }
                }

                // Errors while reading or parsing the manifest reach the catch block below, which
                // reports them.
                var manifest = YoloOnnxRunner.LoadManifest(metadataPath);
                // Only the "ultralytics-yolo-detect" adapter is accepted; any other adapter name
                // stops the load with a status message.
                if (!string.Equals(
                    manifest.Adapter,
                    "ultralytics-yolo-detect",
                    StringComparison.OrdinalIgnoreCase))
                {
                    Status = "Model adapter '" + manifest.Adapter
                        + "' is not yet supported as a segmentation object source.";
                    AppendOutput(Status);
                    return null;
                }

                // The source crop edge is the manifest's tile size when positive, otherwise the
                // larger ONNX input side, then raised to at least
                // InterestingZoomMaxSamplesPerAxis. Example: a tile size of 0 with a 640x480 input
                // gives 640 before that floor.
                int sourceSize = manifest.Tiling.SourceTileSize > 0
                    ? manifest.Tiling.SourceTileSize
                    : Math.Max(manifest.Input.Width, manifest.Input.Height);
                sourceSize = Math.Max(InterestingZoomMaxSamplesPerAxis, sourceSize);
                // Overlap is kept between 0 and one less than the crop edge; for example, an
                // overlap of 2000 with a 1216 crop becomes 1215.
                int overlap = Math.Clamp(
                    manifest.Tiling.Overlap,
                    0,
                    sourceSize - 1);
                // Only a square pre-resize is carried into the field. A non-square one becomes 0,
                // which the tooltip describes as disabling the stage, although the status text
                // below still reports the manifest's own size.
                int preresize = manifest.Preprocess.PreResize.Width
                    == manifest.Preprocess.PreResize.Height
                    ? Math.Max(0, manifest.Preprocess.PreResize.Width)
                    : 0;
                // When the manifest has no separate cross-tile dedup threshold, the per-tile IoU
                // threshold is used.
                float dedup = manifest.Postprocess.DedupIouThreshold
                    ?? manifest.Postprocess.IouThreshold;
                var defaultClasses = FormatDefaultIncludedClasses(manifest);
                // The same nullable variable is read twice, once for each point. A missing point
                // becomes -1.
                var normalization = manifest.Preprocess?.Normalization?.BlackPoint;
                int fixedBlack = normalization ?? -1;
                normalization = manifest.Preprocess?.Normalization?.WhitePoint;
                int fixedWhite = normalization ?? -1;
                // If NeuralObjectSegmentation rejects the manifest pair, both points are replaced
                // by the current display normalization of the object-analysis channel.
                if (!DORNEVIA.Seg.NeuralObjectSegmentation.IsValidFixedNormalization(
                    fixedBlack,
                    fixedWhite))
                {
                    (fixedBlack, fixedWhite) = CurrentObjectDisplayNormalization();
                }
                // This text is used only in the status line. Quantiles are formatted with P1 in
                // the current culture, so 0.995 appears as about 99.5%.
                string normalizationText = YoloOnnxRunner.UsesQuantileNormalization(
                    manifest.Preprocess.Normalization)
                    ? $"field q{manifest.Preprocess.Normalization.LowerQuantile:P1}" +
                        $"-q{manifest.Preprocess.Normalization.UpperQuantile:P1}"
                    : "fixed normalization";
                // Pre-resize is mentioned only when both sides are positive.
                string preText = manifest.Preprocess.PreResize.Width > 0
                    && manifest.Preprocess.PreResize.Height > 0
                    ? $", pre-resize {manifest.Preprocess.PreResize.Width}x{manifest.Preprocess.PreResize.Height}"
                    : "";
                Status = $"Loaded segmentation model: {Path.GetFileName(modelPath)} " +
                    $"({manifest.Input.Width}x{manifest.Input.Height} ONNX input, " +
                    $"{manifest.Output.ClassCount} classes, {sourceSize}px source crops, " +
                    $"{normalizationText}{preText}, max {manifest.Postprocess.MaxDetections} detections).";
                AppendOutput(Status);

                // The keys match the neural field names so the caller can merge these entries into
                // the form. Thresholds use "0.###", which drops trailing zeros, so 0.25 stays
                // "0.25" and 0.5 becomes "0.5".
                return new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [NeuralModelField] = modelPath,
                    [NeuralMetadataField] = metadataPath,
                    [NeuralTileSizeField] = sourceSize.ToString(CultureInfo.InvariantCulture),
                    [NeuralTileOverlapField] = overlap.ToString(CultureInfo.InvariantCulture),
                    [NeuralPreResizeSizeField] = preresize.ToString(CultureInfo.InvariantCulture),
                    [NeuralConfidenceField] = manifest.Postprocess.ConfidenceThreshold.ToString(
                        "0.###", CultureInfo.InvariantCulture),
                    [NeuralIouField] = manifest.Postprocess.IouThreshold.ToString(
                        "0.###", CultureInfo.InvariantCulture),
                    [NeuralDedupIouField] = dedup.ToString("0.###", CultureInfo.InvariantCulture),
                    [NeuralMaxDetectionsField] = manifest.Postprocess.MaxDetections.ToString(
                        CultureInfo.InvariantCulture),
                    [NeuralClassesField] = defaultClasses,
                    [NeuralFixedBlackField] = fixedBlack.ToString(CultureInfo.InvariantCulture),
                    [NeuralFixedWhiteField] = fixedWhite.ToString(CultureInfo.InvariantCulture),
                };
            }
            catch (Exception ex)
            {
                // Failures from the dialogs, the conversion and the manifest load all end here as
                // a status message and a null result.
                Status = "Segmentation model load failed: " + ex.Message;
                AppendOutput(Status);
                return null;
            }
        }

        /// <summary>
        /// Builds dropdown choices per field name. Extension, algorithm and splitting choices are
        /// always present. The six channel and wavelength fields get choices only when display
        /// wavelengths exist, so with none they have no dropdown entry.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyList<string>> BuildSegSettingsFieldChoices()
        {
            var extensionChoices = new[] { "jpeg", "tiff", "png" };
            var choices = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            choices["Extension"] = extensionChoices;
            choices[SegmentationAlgorithmField] = BuildSegmentationAlgorithmChoices(_cropSettings);
            choices["Nuclear Splitting Algorithm"] = DORNEVIA.Seg.NuclearSplitting.Choices;
            // The wavelength list is read once and shared by all six channel fields below.
            var wavelengths = GetExistingDisplayWavelengths();
            if (wavelengths.Count == 0)
            {
                return choices;
            }

            // OffChoice comes first, followed by each wavelength as text, for example OffChoice,
            // "405", "488".
            var analysisChannels = new[] { OffChoice }
                .Concat(wavelengths.Select(i => i.ToString()))
                .ToArray();
            choices[CellMaskChannelsField] = analysisChannels;
            choices[SpotChannelsField] = analysisChannels;
            choices[CellMaskWavelengthField] = analysisChannels;
            choices[SpotDetectionWavelengthField] = analysisChannels;
            choices[PearsonCorrelationWavelengthAField] = analysisChannels;
            choices[PearsonCorrelationWavelengthBField] = analysisChannels;
            return choices;
        }

        /// <summary>
        /// Treats blank text, OffChoice in any case, or an integer of zero or less as off. For
        /// example, "0" and "-1" are off, "488" is on, and any other non-numeric text counts as on.
        /// </summary>
        private static bool IsWavelengthOff(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // The value is trimmed before the checks, so " off " and " 0 " are also treated as
            // off.
            var trimmed = value.Trim();
            return trimmed.Equals(OffChoice, StringComparison.OrdinalIgnoreCase)
                || (int.TryParse(trimmed, out var wavelength) && wavelength <= 0);
        }

        /// <summary>
        /// A loose yes test: any text that starts with Y or T in any case, or exactly "1". For
        /// example, "yes", "True" and "t" pass, while "no", "0", blank text and null fail.
        /// </summary>
        private static bool IsYesValue(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            var trimmed = s.Trim();
            return trimmed.StartsWith("Y", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("T", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Offers Traditional, Adaptive and Neural Network only, whatever settings are passed. The
        /// dense variants can still be resolved from field values by the dictionary overload below.
        /// </summary>
        private static IReadOnlyList<string> BuildSegmentationAlgorithmChoices(
            DORNEVIA.Seg.CropImageSettings? settings) =>
            new[] { TraditionalAlgorithm, AdaptiveOtsuAlgorithm, NeuralNetworkAlgorithm };

        /// <summary>
        /// Chooses the algorithm from stored crop settings. Neural wins when
        /// NeuralObjectSegmentation reports the settings as configured; otherwise the
        /// AdaptiveOtsuMode flag chooses Adaptive. Null settings give Traditional, and the dense
        /// variants are never returned here.
        /// </summary>
        private static string ResolveSegmentationAlgorithm(
            DORNEVIA.Seg.CropImageSettings? settings)
        {
            if (settings is not null
                && DORNEVIA.Seg.NeuralObjectSegmentation.IsConfigured(settings))
            {
                return NeuralNetworkAlgorithm;
            }
            // A null AdaptiveOtsuMode or null settings compares as not true, so both give
            // Traditional.
            return settings?.AdaptiveOtsuMode == true
                ? AdaptiveOtsuAlgorithm
                : TraditionalAlgorithm;
        }

        /// <summary>
        /// An explicit algorithm field that can be recognised wins. Unrecognised or missing text
        /// falls through to inference from flags: a model entry means neural, or the hybrid when
        /// dense mode is also yes; then the adaptive flag; then dense mode alone; otherwise
        /// Traditional. Example: no algorithm field, dense mode "Y" and a model path give
        /// DenseNeuralAlgorithm.
        /// </summary>
        private static string ResolveSegmentationAlgorithm(
            IReadOnlyDictionary<string, string> values)
        {
            if (values.TryGetValue(SegmentationAlgorithmField, out string? raw)
                && TryNormalizeSegmentationAlgorithm(raw, out string algorithm))
            {
                return algorithm;
            }

            // Dense mode counts only when its value passes IsYesValue.
            bool dense = values.TryGetValue(DenseNucleiModeField, out string? dn)
                && IsYesValue(dn);
            // The "Object_Detection_Model" and "Object_Detection_Metadata" keys are also checked,
            // so values stored under those names still resolve to neural. Any one non-blank entry
            // is enough.
            bool hasModel = (values.TryGetValue(NeuralModelField, out string? model)
                    && !string.IsNullOrWhiteSpace(model))
                || (values.TryGetValue(NeuralMetadataField, out string? metadata)
                    && !string.IsNullOrWhiteSpace(metadata))
                || (values.TryGetValue("Object_Detection_Model", out string? legacyModel)
                    && !string.IsNullOrWhiteSpace(legacyModel))
                || (values.TryGetValue("Object_Detection_Metadata", out string? legacyMetadata)
                    && !string.IsNullOrWhiteSpace(legacyMetadata));
            // Model presence outranks the adaptive flag, so values that carry both a model and
            // adaptive "Y" resolve to a neural variant.
            if (dense && hasModel) return DenseNeuralAlgorithm;
            if (hasModel) return NeuralNetworkAlgorithm;
            if (values.TryGetValue(AdaptiveOtsuModeField, out string? adaptive)
                && IsYesValue(adaptive))
            {
                return AdaptiveOtsuAlgorithm;
            }

            return dense ? DenseAlgorithm : TraditionalAlgorithm;
        }

        /// <summary>
        /// Turns free text into one of the algorithm constants and reports whether it was
        /// recognised.
        /// </summary>
        private static bool TryNormalizeSegmentationAlgorithm(
            string? value,
            out string normalized)
        {
            // The text is trimmed, underscores, hyphens, plus signs and spaces are removed, and it
            // is uppercased invariantly before matching aliases. For example, "Neural Network"
            // becomes NEURALNETWORK, "Dense+Neural" becomes DENSENEURAL, and "adaptive_otsu"
            // becomes ADAPTIVEOTSU.
            switch ((value ?? "")
                .Trim()
                .Replace("_", "", StringComparison.Ordinal)
                .Replace("-", "", StringComparison.Ordinal)
                .Replace("+", "", StringComparison.Ordinal)
                .Replace(" ", "", StringComparison.Ordinal)
                .ToUpperInvariant())
            {
                case "TRADITIONAL":
                case "CORE":
                case "NORMAL":
                case "STANDARD":
                    normalized = TraditionalAlgorithm;
                    return true;
                case "DENSENUCLEI":
                case "DENSE":
                    normalized = DenseAlgorithm;
                    return true;
                case "OTSU":
                case "ADAPTIVE":
                case "ADAPTIVEOTSU":
                case "CELLPROFILER":
                case "CELLPROFILEROTSU":
                    normalized = AdaptiveOtsuAlgorithm;
                    return true;
                case "ONNX":
                case "NEURAL":
                case "NEURALNET":
                case "NEURALNETWORK":
                    normalized = NeuralNetworkAlgorithm;
                    return true;
                case "DENSENEURAL":
                case "NEURALDENSE":
                case "HYBRID":
                case "DENSENEURALNETWORK":
                    normalized = DenseNeuralAlgorithm;
                    return true;
                default:
                    // Unknown or null text still writes Traditional into the out value, so callers
                    // must check the return value before trusting normalized.
                    normalized = TraditionalAlgorithm;
                    return false;
            }
        }

        /// <summary>
        /// Returns an error message, or null when the selection is acceptable. A missing algorithm
        /// field is accepted. Neural and hybrid selections need non-blank model and metadata
        /// entries, checked in that order so only the first missing one is reported; whether the
        /// files exist is not checked here.
        /// </summary>
        private static string? ValidateSegmentationAlgorithmSelection(
            IReadOnlyDictionary<string, string> values)
        {
            if (!values.TryGetValue(SegmentationAlgorithmField, out string? selected))
            {
                return null;
            }
            // Unrecognised algorithm text is rejected here even though the dictionary overload of
            // ResolveSegmentationAlgorithm would fall back to inference for it.
            if (!TryNormalizeSegmentationAlgorithm(selected, out string algorithm))
            {
                return "Algorithm must be Traditional, Adaptive, or Neural Network. " +
                    "Choose Legacy Dense Intensity under Splitting.";
            }
            // Traditional, Adaptive and plain Dense need no model paths.
            if (algorithm != NeuralNetworkAlgorithm && algorithm != DenseNeuralAlgorithm)
            {
                return null;
            }
            if (!values.TryGetValue(NeuralModelField, out string? model)
                || string.IsNullOrWhiteSpace(model))
            {
                return "Neural Network requires a Segmentation Model.";
            }
            if (!values.TryGetValue(NeuralMetadataField, out string? metadata)
                || string.IsNullOrWhiteSpace(metadata))
            {
                return "Neural Network requires Segmentation Model Metadata.";
            }
            return null;
        }

        /// <summary>
        /// Lists the settings fields to hide for the current values. Each feature group hides its
        /// detail fields while inactive: cell mask, spots, Pearson, adaptive, dense, neural and
        /// classifier. The list can repeat a field; for example, the hybrid algorithm adds
        /// "Run_Watershed(y)" from both the non-adaptive branch and the neural branch.
        /// </summary>
        private static IReadOnlyCollection<string> ComputeSegHiddenFields(
            IReadOnlyDictionary<string, string> values)
        {
            var hidden = new List<string>();

            // The multi-channel field takes precedence. Only when it is absent does the
            // single-wavelength field decide, read from CellMaskWavelengthField or
            // LegacyCellMaskWavelengthField, and a missing value counts as disabled. Spots follow
            // the same rule below.
            bool cellMaskDisabled = values.TryGetValue(CellMaskChannelsField, out string? cellMaskChannels)
                ? !HasAnyChannelSelection(cellMaskChannels)
                : !TryGetFieldValue(values, CellMaskWavelengthField, LegacyCellMaskWavelengthField, out string? cellMaskWv) || IsWavelengthOff(cellMaskWv);
            bool spotDisabled = values.TryGetValue(SpotChannelsField, out string? spotChannels)
                ? !HasAnyChannelSelection(spotChannels)
                : !TryGetFieldValue(values, SpotDetectionWavelengthField, LegacySpotDetectionWavelengthField, out string? spotWv) || IsWavelengthOff(spotWv);
            // The two Pearson wavelength pickers stay visible only while the within-mask flag is
            // yes.
            bool pearsonDisabled = !values.TryGetValue(PearsonCorrelationWithinMaskField, out string? pearsonExcluded)
                || !IsYesValue(pearsonExcluded);

            // Uses the same resolution order as saving, so what is hidden matches the algorithm
            // that will be applied.
            string algorithm = ResolveSegmentationAlgorithm(values);
            // This is true when dense-style settings are in use: the dense or hybrid algorithm, or
            // a splitting method that NuclearSplitting reports as using intensity centers. It
            // keeps dense detail fields visible under other algorithms.
            bool asSharedExists = algorithm == DenseAlgorithm
                || algorithm == DenseNeuralAlgorithm
                || (values.TryGetValue("Nuclear Splitting Algorithm", out string? splitting)
                    && DORNEVIA.Seg.NuclearSplitting.UsesIntensityCenters(
                        DORNEVIA.Seg.NuclearSplitting.Parse(splitting)));
            // Neural fields are shown for both the plain neural algorithm and the hybrid.
            bool neuralActive = algorithm == NeuralNetworkAlgorithm
                || algorithm == DenseNeuralAlgorithm;
            bool asActive = algorithm == AdaptiveOtsuAlgorithm;

            // This field is added on every path, whatever the algorithm.
            hidden.Add(AdaptiveOtsuLowerBoundField);

            if (cellMaskDisabled)
            {
                hidden.Add(CellMaskThresholdField);
            }
            if (spotDisabled)
            {
                hidden.Add(SpotDetectionThresholdField);
                hidden.Add(SpotMinAreaField);
                hidden.Add(SpotMaxAreaField);
                hidden.Add(SpotNameField);
            }
            if (pearsonDisabled)
            {
                hidden.Add(PearsonCorrelationWavelengthAField);
                hidden.Add(PearsonCorrelationWavelengthBField);
            }
            // Adaptive hides the fill/ellipse and watershed options. The full
            // DenseNucleiDetailFields set is hidden too unless a splitting method needs it.
            if (asActive)
            {
                hidden.Add("UseFillCloseEllipses(y)");
                hidden.Add("Run_Watershed(y)");
                if (!asSharedExists)
                {
                    foreach (string field in DenseNucleiDetailFields)
                    {
                        hidden.Add(field);
                    }
                }
            }
            else
            {
                // Outside Adaptive, every adaptive detail field is hidden. The five named dense
                // fields are hidden when dense settings are not in use; otherwise watershed is
                // hidden instead.
                for (int i = 0; i < AdaptiveOtsuDetailFields.Length; i++)
                {
                    hidden.Add(AdaptiveOtsuDetailFields[i]);
                }
                if (!asSharedExists)
                {
                    hidden.Add(DenseNucleiBackgroundCorrectionField);
                    hidden.Add(DenseNucleiEdgeDeltaField);
                    hidden.Add(DenseNucleiCoreDeltaField);
                    hidden.Add(DenseNucleiWellsField);
                    hidden.Add(DenseNucleiFovsField);
                }
                else
                {
                    hidden.Add("Run_Watershed(y)");
                }
            }

            // Every neural field is hidden unless the algorithm is neural or hybrid.
            if (!neuralActive)
            {
                for (int i = 0; i < NeuralObjectFields.Length; i++)
                {
                    hidden.Add(NeuralObjectFields[i]);
                }
            }
            else
            {
                // Watershed is always hidden under neural; fill/ellipse is hidden only when dense
                // settings are not also in use.
                hidden.Add("Run_Watershed(y)");
                if (!asSharedExists)
                {
                    hidden.Add("UseFillCloseEllipses(y)");
                }
                // The fixed black and white fields are hidden only when the metadata file exists,
                // loads, and declares quantile normalization. A missing or unreadable file leaves
                // them visible.
                if (values.TryGetValue(NeuralMetadataField, out string? metadataPath)
                    && !string.IsNullOrWhiteSpace(metadataPath)
                    && File.Exists(metadataPath))
                {
                    try
                    {
                        // Any load or parse error is caught and ignored, so a bad metadata path
                        // never stops the hidden list from being built.
                        var manifest = YoloOnnxRunner.LoadManifest(metadataPath);
                        if (YoloOnnxRunner.UsesQuantileNormalization(
                            manifest.Preprocess.Normalization))
                        {
                            hidden.Add(NeuralFixedBlackField);
                            hidden.Add(NeuralFixedWhiteField);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Classifier options stay hidden while no classifier model name is set.
            if (!values.TryGetValue("Classification_Model_Name", out string? classname) || string.IsNullOrWhiteSpace(classname))
            {
                hidden.Add("Use_Single_Directory(y)");
                hidden.Add("Classification_Model_Meta");
            }

            return hidden;
        }

        /// <summary>
        /// Checks that the classifier model is ONNX before Segmentation Settings
        /// are saved. A PT/H5/Keras source model is replaced by its existing,
        /// up-to-date ONNX conversion; otherwise the settings are not applied.
        /// </summary>
        private Task<bool> EnsureSegSettingsClassifierModelIsOnnxAsync(
            Dictionary<string, string> values)
        {
            // With no classifier field there is nothing to check, and every path here completes
            // synchronously through Task.FromResult.
            if (!values.TryGetValue("Classification_Model_Name", out string? raw))
            {
                return Task.FromResult(true);
            }

            // A null value becomes empty, and empty or already-ONNX paths pass unchanged.
            string modelPath = raw?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(modelPath) || IsOnnxModelPath(modelPath))
            {
                return Task.FromResult(true);
            }

            // Only .pt, .pth, .h5, .hdf5 and .keras sources are checked further; any other
            // extension passes through unchanged.
            if (!IsConvertibleModelSourcePath(modelPath))
            {
                return Task.FromResult(true);
            }

            // A convertible source that does not exist blocks applying the settings.
            if (!File.Exists(modelPath))
            {
                Status = "Classifier source model was not found: " + modelPath;
                AppendOutput(Status);
                return Task.FromResult(false);
            }

            // Reuse needs three things: an ONNX file beside the source, a metadata file (explicit
            // or derived), and an ONNX file that is not older than the source.
            string onnxPath = BuildConvertedOnnxPath(modelPath);
            string? metadataPath = ResolveConvertedClassifierMeta(onnxPath, values);
            if (File.Exists(onnxPath)
                && metadataPath is not null
                && File.GetLastWriteTimeUtc(onnxPath) >= File.GetLastWriteTimeUtc(modelPath))
            {
                // Both entries are rewritten in the caller's dictionary, so the saved settings
                // point at the converted model. Example: cells.h5 with a newer cells.onnx and
                // cells.meta.json becomes cells.onnx.
                values["Classification_Model_Name"] = onnxPath;
                values["Classification_Model_Meta"] = metadataPath;
                Status = "Using existing ONNX classifier conversion: " + onnxPath;
                AppendOutput(Status);
                return Task.FromResult(true);
            }

            // No conversion happens here; a missing or stale conversion returns false, so the
            // settings are not applied.
            Status = "Segmentation settings not applied; convert classifier source models in " +
                "Advanced > Model conversion, then choose the ONNX model here.";
            AppendOutput(Status);
            return Task.FromResult(false);
        }

        /// <summary>
        /// An explicitly entered metadata path wins when that file exists. Otherwise the .meta.json
        /// beside the ONNX output is used if present. Null means neither exists.
        /// </summary>
        private static string? ResolveConvertedClassifierMeta(
            string outputOnnxPath,
            Dictionary<string, string> values)
        {
            if (values.TryGetValue("Classification_Model_Meta", out string? rawMeta))
            {
                string explicitMeta = rawMeta?.Trim() ?? "";
                // The explicit path is trimmed before the existence check; an empty or missing one
                // falls through to the derived path.
                if (File.Exists(explicitMeta))
                {
                    return explicitMeta;
                }
            }

            string derived = Path.ChangeExtension(outputOnnxPath, ".meta.json") ?? "";
            if (!File.Exists(derived))
            {
                return null;
            }

            return derived;
        }

        /// <summary>
        /// Returns the source path with its extension replaced by .onnx, in the same folder. The
        /// Path.Combine fallback applies only if ChangeExtension yields null.
        /// </summary>
        private static string BuildConvertedOnnxPath(string modelPath)
        {
            string converted = Path.ChangeExtension(modelPath, ".onnx") ?? (Path.Combine(
                Path.GetDirectoryName(modelPath) ?? "",
                Path.GetFileNameWithoutExtension(modelPath) + ".onnx"));
            return converted;
        }

        /// <summary>
        /// The extension comparison ignores case, so MODEL.ONNX counts as ONNX.
        /// </summary>
        private static bool IsOnnxModelPath(string path)
            => string.Equals(Path.GetExtension(path), ".onnx", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// These are the source formats that the classifier check above looks for an existing
        /// conversion of.
        /// </summary>
        private static bool IsConvertibleModelSourcePath(string path)
        {
            string ext = Path.GetExtension(path);
            return ext.Equals(".pth", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".pt", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".h5", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".hdf5", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".keras", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the objective magnification from the folder's XDCE data. It returns 20 when the
        /// folder or its XDCE is null, or when the value is zero, negative, NaN or infinite.
        /// </summary>
        private static double GetObjectiveMagnificationOrDefault(INCELL_Folder folder)
        {
            double objective = folder?.XDCE is null
                ? 0.0
                : Convert.ToDouble(folder.XDCE.ObjectiveMagnification);
            if (objective <= 0 || double.IsNaN(objective) || double.IsInfinity(objective))
            {
                return 20.0;
            }
            return objective;
        }

        /// <summary>
        /// Scales the base defaults (96 and 80 for the dense pair, 1200 for maximum area) by
        /// objective. The factor is 2 at 30X or more, 0.5 above 0 up to 15X, and 1 otherwise,
        /// including zero or negative input. Examples: 40X gives (192, 160, 2400), 10X gives (48,
        /// 40, 600), and 20X gives (96, 80, 1200).
        /// </summary>
        private static (int MaxDense, int MinDense, int MaxArea) SegmentationSizingDefaultsForObjective(double objectiveMagnification)
        {
            double scale = objectiveMagnification >= 30.0
                ? 2.0
                : (objectiveMagnification > 0 && objectiveMagnification <= 15.0
                    ? 0.5
                    : 1.0);

            // Rounding is away from zero, and each result is raised to at least 1.
            int maxDense = Math.Max(1, (int)Math.Round(96 * scale, MidpointRounding.AwayFromZero));
            int minDense = Math.Max(1, (int)Math.Round(80 * scale, MidpointRounding.AwayFromZero));
            int maxArea = Math.Max(1, (int)Math.Round(1200 * scale, MidpointRounding.AwayFromZero));

            return (maxDense, minDense, maxArea);
        }
    }
}
