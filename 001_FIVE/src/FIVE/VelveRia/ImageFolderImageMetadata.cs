/*
 * Defines the JSON shapes for image-folder metadata and per-file assignment overrides, plus the
 * in-memory assignment resolved for each image file. Each JSON key is mapped explicitly with
 * JsonPropertyName. Defaults on the properties decide what a key missing from the JSON leaves
 * behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FIVE.VelveRia;

/// <summary>
/// Image metadata for an image folder.
/// </summary>
public sealed class ImageFolderImageMetadata
{
    [JsonPropertyName("pixelWidth_um")]
    public double PixelWidthUm { get; set; }

    [JsonPropertyName("pixelHeight_um")]
    public double PixelHeightUm { get; set; }

    [JsonPropertyName("imageWidthPixels")]
    public int ImageWidthPixels { get; set; }

    [JsonPropertyName("imageHeightPixels")]
    public int ImageHeightPixels { get; set; }

    [JsonPropertyName("calibrationSource")]
    public string CalibrationSource { get; set; } = "";

    [JsonPropertyName("calibrationSourceFile")]
    public string CalibrationSourceFile { get; set; } = "";

    [JsonPropertyName("calibrationVerified")]
    public bool CalibrationVerified { get; set; }

    /// <summary>
    /// Starts as an empty list, so a missing key leaves an empty list instead of null.
    /// </summary>
    [JsonPropertyName("wavelengthLabels")]
    public List<string> WavelengthLabels { get; set; } = new();
}

/// <summary>
/// File-specific assignment override.
/// </summary>
public sealed class ImageFolderFileOverride
{
    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    /// <summary>
    /// Nullable, so a missing key stays null and can be told apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("wellColumn")]
    public int? WellColumn { get; set; }

    /// <summary>
    /// Nullable but defaulting to "", so a missing key gives "" while an explicit JSON null gives
    /// null; WellLabel behaves the same way.
    /// </summary>
    [JsonPropertyName("wellRow")]
    public string? WellRow { get; set; } = "";

    [JsonPropertyName("wellLabel")]
    public string? WellLabel { get; set; } = "";

    [JsonPropertyName("fov")]
    public int? Fov { get; set; }

    [JsonPropertyName("wavelength")]
    public int? Wavelength { get; set; }

    [JsonPropertyName("timePoint")]
    public int? TimePoint { get; set; }

    [JsonPropertyName("zIndex")]
    public int? ZIndex { get; set; }

    /// <summary>
    /// Plate coordinates stay null unless the JSON supplies them.
    /// </summary>
    [JsonPropertyName("plateX_um")]
    public double? PlateXUm { get; set; }

    [JsonPropertyName("plateY_um")]
    public double? PlateYUm { get; set; }
}

/// <summary>
/// Resolved in-memory assignment for one image file.
/// </summary>
internal sealed class ImageFolderImageAssignment
{
    public string FilePath { get; set; } = "";
    /// <summary>
    /// Unless set, a resolved assignment has well "A - 1", time point 1, and zero for FOV,
    /// wavelength and Z index.
    /// </summary>
    public string WellLabel { get; set; } = "A - 1";
    public int Fov { get; set; }
    /// <summary>
    /// Stored as short, whereas the override carries wavelength as a nullable int.
    /// </summary>
    public short Wavelength { get; set; }
    public int TimePoint { get; set; } = 1;
    public int ZIndex { get; set; }
    public double? PlateXUm { get; set; }
    public double? PlateYUm { get; set; }
}
