/*
 * Checks a segmentation settings object and returns the first failing rule as a user-facing
 * message, or null when nothing fails. The checks run in a fixed order: area bounds first, then
 * neural-net detection options, then cell mask, spot and Pearson rules. The neural-net checks run
 * only when a model path is set, and they include loading the metadata manifest. Callers can skip
 * the cell, spot and Pearson checks with a flag. BuildSegSettingsFields simply passes false to a
 * mode-specific builder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FiveAvalonia.Mvvm;
using DORNEVIA.Seg;
using VelveRia;

namespace FiveAvalonia.ViewModels {
    public sealed partial class RaftCalibrationViewModel : ObservableObject {
        /// <summary>
        /// A null settings object counts as valid. Because the method returns at the first failure,
        /// the order of the checks decides which message the user sees. Passing false for
        /// validateCellAndSpotSettings stops validation after the neural-net block.
        /// </summary>
        static string ValidateSegSettings(CropImageSettings c, bool validateCellAndSpotSettings = true) {
            if (c == null) return null;
            // A Max Area of zero or less disables the upper bound, so the comparison runs only for
            // a positive max. For example, Max 100 with Min 100 fails, while Max 0 with Min 100
            // passes.
            if (c.MaxAreaPixels > 0 && c.MaxAreaPixels <= c.MinAreaPixels)
                return $"Max Area ({c.MaxAreaPixels}) must be greater than Min Area ({c.MinAreaPixels}).";
            // When the model path is blank or whitespace, every neural-net check is skipped.
            if (!string.IsNullOrWhiteSpace(c.Seg_Object_Detection_Model)) {
                if (!Segmentation.IsValidNeuralObjectWellScope(c.Seg_Object_Detection_Wells))
                    return "Neural Net Wells contains an invalid well, row range, or per-well FOV clause.";
                if (!Segmentation.IsValidNeuralObjectFovScope(c.Seg_Object_Detection_Fovs))
                    return "Neural Net FOVs contains an invalid value or inclusive range.";
                // The model and metadata files are checked before the manifest is loaded, so a
                // missing file gives a specific message instead of exception text.
                if (!File.Exists(c.Seg_Object_Detection_Model))
                    return "The Segmentation Model file was not found.";
                if (string.IsNullOrWhiteSpace(c.Seg_Object_Detection_Metadata)
                    || !File.Exists(c.Seg_Object_Detection_Metadata))
                    return "The Segmentation Model Metadata file was not found.";
                if (c.Seg_Object_Detection_Tile_Size < InterestingZoomMaxSamplesPerAxis)
                    return "Neural Net Tile Size must be at least 32 pixels.";
                // Overlap must be strictly smaller than tile size. With a tile size of 512, an
                // overlap of 512 is rejected and 511 is accepted.
                if (c.Seg_Object_Detection_Tile_Overlap < 0
                    || c.Seg_Object_Detection_Tile_Overlap >= c.Seg_Object_Detection_Tile_Size)
                    return "Neural Net Tile Overlap must be non-negative and smaller than Tile Size.";
                // Only values below -1 fail, so 0 and -1 both pass as the special settings named
                // in the message.
                if (c.Seg_Object_Detection_Pre_Resize_Size < -1)
                    return "Neural Net Pre-Resize Size must be zero (disabled), positive, or -1 for model metadata.";
                // The range bounds are inclusive, so exactly 0 and exactly 1 pass here and in the
                // two IoU checks below.
                if (c.Seg_Object_Detection_Confidence < 0 || c.Seg_Object_Detection_Confidence > 1)
                    return "Neural Net Confidence must be between 0 and 1.";
                if (c.Seg_Object_Detection_IoU < 0 || c.Seg_Object_Detection_IoU > 1)
                    return "Neural Net NMS IoU must be between 0 and 1.";
                if (c.Seg_Object_Detection_Dedup_IoU < 0 || c.Seg_Object_Detection_Dedup_IoU > 1)
                    return "Neural Net De-dup IoU must be between 0 and 1.";
                // Zero is accepted, which the message ties to using the model metadata value.
                if (c.Seg_Object_Detection_Max_Detections < 0)
                    return "Neural Net Max Detections / Tile must be positive or zero for model metadata.";
                // Any exception thrown while loading the manifest or parsing the classes becomes a
                // validation message that carries the exception's text.
                try {
                    var manifest = YoloOnnxRunner.LoadManifest(c.Seg_Object_Detection_Metadata);
                    if (!string.Equals(manifest.Adapter, "ultralytics-yolo-detect",
                        StringComparison.OrdinalIgnoreCase))
                        return "This segmentation path requires an Ultralytics YOLO detection model; " +
                               "metadata adapter is '" + manifest.Adapter + "'.";
                    // The fixed black and white points matter only when the manifest's
                    // normalization is not quantile-based, so they are checked only in that case.
                    if (!YoloOnnxRunner.UsesQuantileNormalization(manifest.Preprocess.Normalization)
                        && !NeuralObjectSegmentation.IsValidFixedNormalization(
                            c.Seg_Object_Detection_Fixed_Black_Point,
                            c.Seg_Object_Detection_Fixed_White_Point))
                        return "Neural Net Fixed White must be greater than Fixed Black, and both must be within 0-65535.";
                    // The parsed result is thrown away; the call is made so that an invalid class
                    // list throws and is reported by the catch.
                    NeuralObjectSegmentation.ParseIncludedClasses(c.Seg_Object_Detection_Classes, manifest);
                } catch (Exception ex) {
                    return "Neural Net metadata/options are invalid: " + ex.Message;
                }
            }
            if (!validateCellAndSpotSettings) return null;
            // Null entries and channels with no wavelength are ignored. The first active channel
            // whose threshold is zero or less fails.
            if (c.Cell_Mask_Channels != null)
                foreach (var ch in c.Cell_Mask_Channels.Where(ch => ch != null && ch.Wavelength > 0))
                    if (ch.Thresh <= 0)
                        return $"Cell Mask WV{ch.Wavelength} requires a positive Threshold value.";
            if (c.Spot_Channels != null)
                foreach (var ch in c.Spot_Channels.Where(ch => ch != null && ch.Wavelength > 0))
                    if (ch.Thresh <= 0)
                        return $"Spot WV{ch.Wavelength} requires a positive Threshold value.";
            // Cell Mask wavelength requires a threshold
            if (c.Cell_Mask_Wavelength > 0 && c.Cell_Mask_Thresh <= 0)
                return "A Cell Mask wavelength also requires a positive Threshold value.";
            // Spot detection counts as configured through either the single-wavelength fields or
            // any spot channel that has both a positive wavelength and a positive threshold.
            bool spotDetectionConfigured =
                (c.Spot_Detection_Wavelength > 0 && c.Spot_Detection_Threshold > 0)
                || (c.Spot_Channels?.Any(ch => ch != null && ch.Wavelength > 0 && ch.Thresh > 0) == true);
            // A positive Cell_Mask_Wavelength is enough on its own, because the check just above
            // already requires its threshold to be positive.
            bool cellSegConfigured =
                c.Cell_Mask_Wavelength > 0
                || (c.Cell_Mask_Channels?.Any(ch => ch != null && ch.Wavelength > 0 && ch.Thresh > 0) == true);
            if (c.Extended_Enabled && !cellSegConfigured)
                return "Extended requires a configured Cell Mask. It reuses that mask's thresholds and background settings.";
            // True when any active spot channel's effective compartment scope includes Primary,
            // Collar or Bounding.
            bool hasActiveSpotCompartment =
                c.Spot_Channels?.Any(ch => ch != null && ch.Wavelength > 0
                    && (SpotCompartmentScopes.Effective(ch.SpotCompartments)
                        & (SpotCompartmentScope.Primary | SpotCompartmentScope.Collar
                            | SpotCompartmentScope.Bounding)) != 0) == true;
            // Configured spots need either a cell mask or a spot channel with one of those
            // compartments to measure against.
            if (spotDetectionConfigured
                && !cellSegConfigured
                && !hasActiveSpotCompartment)
                return SpotsNeedUsableCompartmentMessage;
            // Pearson correlation requires two distinct wavelengths
            if (c.Pearson_Correlation_Within_Mask) {
                // Both wavelengths must be positive before they are compared, so a pair of zeros
                // gets this message rather than the distinctness one.
                if (c.Pearson_Correlation_Wavelength_A <= 0 || c.Pearson_Correlation_Wavelength_B <= 0)
                    return "Pearson correlation within mask requires two positive wavelength choices.";
                if (c.Pearson_Correlation_Wavelength_A == c.Pearson_Correlation_Wavelength_B)
                    return "Pearson correlation within mask requires two different wavelengths.";
            }
            return null;
        }
        List<(string Label, string Value)> BuildSegSettingsFields() {
            return BuildSegSettingsFieldsForMode(false);
        }
    }
}
