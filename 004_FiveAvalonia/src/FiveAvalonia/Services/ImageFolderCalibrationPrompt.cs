/*
 * Makes sure an image folder has a pixel size in micrometres before it is used. A folder with no
 * metadata file needs nothing. When the metadata can resolve a calibration, it is migrated and
 * saved if needed, and any warnings are shown. Otherwise the user enters width and height in a
 * two-field editor. LinkedPixelCalibrationFields makes one field follow the other while typing,
 * Validate blocks non-positive entries, and the confirmed values are saved as verified. The
 * returned record tells the caller whether to continue, whether the JSON was written, what was
 * warned and where the values came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

internal sealed record ImageFolderCalibrationPromptResult(bool CanContinue, bool JsonUpdated, string Warning, string Source)
{
    /// <summary>
    /// Lets the caller continue with nothing written, no warning and no source.
    /// </summary>
    public static ImageFolderCalibrationPromptResult NotApplicable { get; } = new(true, false, "", "");
}

internal sealed class ImageFolderCalibrationPromptService
{
    /// <summary>
    /// These strings serve as both field labels and dictionary keys; the editor, Validate and
    /// LinkedPixelCalibrationFields all look values up by them.
    /// </summary>
    internal const string WidthField = "Pixel Width (um/pixel)";
    internal const string HeightField = "Pixel Height (um/pixel)";

    public async Task<ImageFolderCalibrationPromptResult> EnsureCalibrationAsync(string folderPath, IDialogService dialogs)
    {
        // With no metadata file the folder is left alone and opening continues.
        if (!ImageFolderMetadata.TryFind(folderPath, out var metadataPath))
        {
            return ImageFolderCalibrationPromptResult.NotApplicable;
        }

        var metadata = ImageFolderMetadata.Load(metadataPath);
        var calibration = metadata.ResolveCalibration(folderPath);
        if (calibration.Found)
        {
            var migration = new ImageCheckCalibrationMigrationResult();
            if (calibration.NeedsJsonUpdate)
            {
                // The old width and height go in with the resolved ones; a non-positive old height
                // falls back to the old width.
                migration = ImageCheckCalibrationMigrator.Migrate(
                    folderPath,
                    metadata,
                    metadata.ImageMetadata.PixelWidthUm,
                    metadata.ImageMetadata.PixelHeightUm > 0 ? metadata.ImageMetadata.PixelHeightUm : metadata.ImageMetadata.PixelWidthUm,
                    calibration.PixelWidthUm,
                    calibration.PixelHeightUm);
                // The calibration is marked verified only when resolving it produced no warning.
                metadata.ApplyCalibration(calibration, string.IsNullOrWhiteSpace(calibration.Warning));
                metadata.Save(metadataPath);
            }

            // Only non-blank warnings are joined, one per line; if both are blank the result is
            // empty and no dialog appears.
            var warning = string.Join(Environment.NewLine, new[] { calibration.Warning, migration.Warning }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            if (!string.IsNullOrWhiteSpace(warning))
            {
                await dialogs.ShowInfoAsync(
                    "Image calibration warning",
                    warning + Environment.NewLine + Environment.NewLine +
                    "Calibration source: " + calibration.Source +
                    (string.IsNullOrWhiteSpace(calibration.SourceFile) ? "" : Environment.NewLine + "Source image: " + calibration.SourceFile));
            }

            return new ImageFolderCalibrationPromptResult(true, calibration.NeedsJsonUpdate, warning, calibration.Source);
        }

        // PositiveText returns empty text for zero, negative or non-finite values. A missing side
        // is then copied from the other, so width 0 and height 0.5 both prefill as "0.5".
        var currentWidth = PositiveText(metadata.ImageMetadata.PixelWidthUm);
        var currentHeight = PositiveText(metadata.ImageMetadata.PixelHeightUm);
        if (string.IsNullOrWhiteSpace(currentWidth) && !string.IsNullOrWhiteSpace(currentHeight))
        {
            currentWidth = currentHeight;
        }

        if (string.IsNullOrWhiteSpace(currentHeight) && !string.IsNullOrWhiteSpace(currentWidth))
        {
            currentHeight = currentWidth;
        }

        // The linker starts from the prefilled text, so its first change check compares against
        // what the dialog shows.
        var linkedPixelFields = new LinkedPixelCalibrationFields(currentWidth, currentHeight);
        var values = await dialogs.ShowFieldEditorAsync(
            "Image pixel calibration",
            new[]
            {
                (WidthField, currentWidth),
                (HeightField, currentHeight)
            },
            onChanged: linkedPixelFields.Apply,
            onValidate: Validate,
            onWarning: _ => "No usable physical calibration was found in the image. Enter the acquisition pixel size; this value affects all micron-based measurements.",
            fieldToolTips: new Dictionary<string, string>
            {
                [WidthField] = "Physical width represented by one image pixel, in micrometers.",
                [HeightField] = "Physical height represented by one image pixel, in micrometers. It follows Pixel Width while editing unless changed directly."
            });
        // A null result means the dialog was cancelled, so CanContinue is false and nothing is
        // saved.
        if (values == null)
        {
            return new ImageFolderCalibrationPromptResult(false, false, "Pixel calibration entry was cancelled.", "");
        }

        // Validate has already required positive values, so both parse to real numbers here.
        var width = ParsePositive(values[WidthField]);
        var height = ParsePositive(values[HeightField]);
        // Only the metadata file name is kept as the source file. NeedsJsonUpdate is set because
        // these values are written straight back.
        var resolved = new ImageFolderCalibrationResolution
        {
            Found = true,
            PixelWidthUm = width,
            PixelHeightUm = height,
            ImageWidthPixels = metadata.ImageMetadata.ImageWidthPixels,
            ImageHeightPixels = metadata.ImageMetadata.ImageHeightPixels,
            Source = "User confirmed",
            SourceFile = Path.GetFileName(metadataPath),
            NeedsJsonUpdate = true
        };
        metadata.ApplyCalibration(resolved, verified: true);
        metadata.Save(metadataPath);
        return new ImageFolderCalibrationPromptResult(true, true, "", resolved.Source);
    }

    private static string? Validate(IReadOnlyDictionary<string, string> values)
    {
        // Width is checked first, so at most one message is returned; null tells the editor the
        // entry is acceptable.
        if (!values.TryGetValue(WidthField, out var width) || ParsePositive(width) <= 0)
        {
            return "Pixel Width must be a positive number in micrometers per pixel.";
        }

        if (!values.TryGetValue(HeightField, out var height) || ParsePositive(height) <= 0)
        {
            return "Pixel Height must be a positive number in micrometers per pixel.";
        }

        return null;
    }

    private static double ParsePositive(string? value)
    {
        // Uses invariant culture with a decimal point: "0.5" and "5e-1" parse, while "0,5", blank
        // text, infinities and non-positive numbers all give 0.
        return double.TryParse(value?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result) &&
               double.IsFinite(result) && result > 0
            ? result
            : 0;
    }

    /// <summary>
    /// Prints up to ten decimals with no trailing zeros, so 1.25 shows as "1.25" and 0.5 as "0.5".
    /// </summary>
    private static string PositiveText(double value) =>
        value > 0 && double.IsFinite(value)
            ? value.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture)
            : "";
}

internal sealed class LinkedPixelCalibrationFields
{
    /// <summary>
    /// None means linked with no driver yet. Width or Height names the field being copied into the
    /// other. Unlinked leaves both fields independent for the rest of the session.
    /// </summary>
    private enum LinkDriver
    {
        None,
        Width,
        Height,
        Unlinked
    }

    private string _lastWidth;
    private string _lastHeight;
    private LinkDriver _driver;

    public LinkedPixelCalibrationFields(string initialWidth, string initialHeight)
    {
        _lastWidth = initialWidth ?? "";
        _lastHeight = initialHeight ?? "";
        // Distinct prefilled values, such as "0.5" and "0.6", start unlinked; equal or missing
        // values start linked.
        _driver = !string.IsNullOrWhiteSpace(_lastWidth) &&
                  !string.IsNullOrWhiteSpace(_lastHeight) &&
                  !string.Equals(_lastWidth, _lastHeight, StringComparison.Ordinal)
            ? LinkDriver.Unlinked
            : LinkDriver.None;
    }

    /// <summary>
    /// Runs after each edit with the current field texts and a setter, and compares them with the
    /// texts seen on the previous call.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, string> values, Action<string, string> setValue)
    {
        var width = values.TryGetValue(ImageFolderCalibrationPromptService.WidthField, out var widthText)
            ? widthText ?? ""
            : "";
        var height = values.TryGetValue(ImageFolderCalibrationPromptService.HeightField, out var heightText)
            ? heightText ?? ""
            : "";

        var widthChanged = !string.Equals(width, _lastWidth, StringComparison.Ordinal);
        var heightChanged = !string.Equals(height, _lastHeight, StringComparison.Ordinal);

        // Trace: starting from None, typing "0.4" into width makes Width the driver and sets
        // height to "0.4". If height was the driver, editing width unlinks the two instead.
        if (widthChanged && !heightChanged)
        {
            if (_driver == LinkDriver.Height)
            {
                _driver = LinkDriver.Unlinked;
            }
            else if (_driver != LinkDriver.Unlinked)
            {
                _driver = LinkDriver.Width;
                setValue(ImageFolderCalibrationPromptService.HeightField, width);
                // The local copy tracks the pushed value, so the next call does not treat that
                // height as a user edit.
                height = width;
            }
        }
        else if (heightChanged && !widthChanged)
        {
            if (_driver == LinkDriver.Width)
            {
                _driver = LinkDriver.Unlinked;
            }
            else if (_driver != LinkDriver.Unlinked)
            {
                _driver = LinkDriver.Height;
                setValue(ImageFolderCalibrationPromptService.WidthField, height);
                width = height;
            }
        }
        else if (widthChanged && heightChanged &&
                 !string.Equals(width, height, StringComparison.Ordinal))
        {
            _driver = LinkDriver.Unlinked;
        }

        _lastWidth = width;
        _lastHeight = height;
    }
}
