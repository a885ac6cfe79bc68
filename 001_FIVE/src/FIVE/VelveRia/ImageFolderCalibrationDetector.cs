/*
 * Finds a physical pixel size in micrometres for a folder of images. Detect gathers the top-level
 * .tif/.tiff files, sorts them, and reads the first IFD of each. For each file it prefers OME
 * PhysicalSize XML from the description tag and otherwise uses the resolution tags. The calibrated
 * files must agree, or the first one is used with a warning. XML sidecars in a MetaData subfolder
 * are read separately. The two results are then merged, with TIFF values taking precedence. The
 * binary helpers decode integers in either byte order, and helpers that seek elsewhere in the file
 * restore the stream position afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Pixel calibration read from imaging-session metadata.
/// TIFF calibration is used whenever present; a Leica sidecar confirms it, or
/// supplies the calibration when no TIFF carries one. Mismatches keep the TIFF values.
/// </summary>
public sealed class ImageFolderCalibrationDetection
{
    /// <summary>
    /// False in the default instance that every failure path returns; the numeric fields are then
    /// zero and the strings empty.
    /// </summary>
    public bool Found { get; init; }
    public double PixelWidthUm { get; init; }
    public double PixelHeightUm { get; init; }
    /// <summary>
    /// Taken from TIFF tags 256/257 or from the rounded Leica NumberOfElements of the matching
    /// axis.
    /// </summary>
    public int ImageWidthPixels { get; init; }
    public int ImageHeightPixels { get; init; }
    /// <summary>
    /// Label naming which path produced the values; SourceFile holds the file name only, without
    /// its directory.
    /// </summary>
    public string Source { get; init; } = "";
    public string SourceFile { get; init; } = "";
    /// <summary>
    /// Empty unless files or sources disagreed.
    /// </summary>
    public string Warning { get; init; } = "";
}

public static class ImageFolderCalibrationDetector
{
    /// <summary>
    /// Relative tolerance for Differs. For example, 0.5 and 0.504 differ by 0.004/0.504 ≈ 0.8%, so
    /// they count as the same calibration.
    /// </summary>
    private const double ConflictFraction = 0.01;

    /// <summary>
    /// ValueBytes is the raw 4-byte value-or-offset field, kept undecoded until Type and byte order
    /// say how to read it.
    /// </summary>
    private sealed record TiffEntry(ushort Type, uint Count, byte[] ValueBytes);

    /// <summary>
    /// Returns an empty detection for a blank or missing folder; subfolders are not searched for
    /// images.
    /// </summary>
    public static ImageFolderCalibrationDetection Detect(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return new ImageFolderCalibrationDetection();

        var tiffFiles = new List<string>();
        foreach (var path in Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly))
        {
            var extension = Path.GetExtension(path);
            if (extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
            {
                tiffFiles.Add(path);
            }
        }
        // Sorting makes "the first calibrated image" independent of file-system enumeration order.
        tiffFiles.Sort(StringComparer.OrdinalIgnoreCase);

        var tiff = DetectConsistentTiffCalibration(tiffFiles);
        // The sidecar is read even when TIFF calibration exists, so that it can confirm or
        // contradict it.
        var leica = DetectLeicaSidecarCalibration(folderPath);

        if (tiff.Found && leica.Found)
        {
            // Only pixel sizes are compared here; image dimensions from the two sources may differ
            // without a warning.
            if (Differs(tiff.PixelWidthUm, leica.PixelWidthUm) ||
                Differs(tiff.PixelHeightUm, leica.PixelHeightUm))
            {
                return CopyWithWarning(tiff,
                    $"TIFF calibration ({FormatPair(tiff)}) disagrees with Leica sidecar calibration " +
                    $"({FormatPair(leica)}). TIFF values are used; confirm the physical pixel size before analysis.");
            }

            // Any warning from inconsistent TIFF files is carried through even when the sidecar
            // agrees.
            return new ImageFolderCalibrationDetection
            {
                Found = true,
                PixelWidthUm = tiff.PixelWidthUm,
                PixelHeightUm = tiff.PixelHeightUm,
                ImageWidthPixels = tiff.ImageWidthPixels,
                ImageHeightPixels = tiff.ImageHeightPixels,
                Source = "TIFF resolution tags + Leica sidecar",
                SourceFile = tiff.SourceFile,
                Warning = tiff.Warning
            };
        }

        if (tiff.Found) return tiff;
        if (leica.Found) return leica;
        return new ImageFolderCalibrationDetection();
    }

    /// <summary>
    /// Files without a readable calibration are skipped. The first file that succeeds becomes the
    /// reference, and the loop stops at the first later file whose pixel size differs by more than
    /// 1% or whose dimensions differ at all. An empty list yields an empty detection.
    /// </summary>
    private static ImageFolderCalibrationDetection DetectConsistentTiffCalibration(
        IReadOnlyList<string> files)
    {
        var first = new ImageFolderCalibrationDetection();
        for (int i = 0; i < files.Count; i++)
        {
            if (!TryReadTiffCalibration(files[i], out var candidate)) continue;
            if (!first.Found)
            {
                first = candidate;
                continue;
            }

            if (Differs(first.PixelWidthUm, candidate.PixelWidthUm) ||
                Differs(first.PixelHeightUm, candidate.PixelHeightUm) ||
                first.ImageWidthPixels != candidate.ImageWidthPixels ||
                first.ImageHeightPixels != candidate.ImageHeightPixels)
            {
                return CopyWithWarning(first,
                    "TIFF files in this folder do not share one calibration. The first calibrated image is used; confirm the pixel dimensions before analysis.");
            }
        }

        return first;
    }

    /// <summary>
    /// Reads only the first IFD. On any failure it returns false with an empty detection. A
    /// truncated file raises EndOfStreamException, which is an IOException and so lands in the
    /// catch below.
    /// </summary>
    private static bool TryReadTiffCalibration(string path, out ImageFolderCalibrationDetection detection)
    {
        detection = new ImageFolderCalibrationDetection();
        try
        {
            // FileShare.ReadWrite allows reading a file that another process still has open for
            // writing.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream);
            byte b0 = reader.ReadByte();
            byte b1 = reader.ReadByte();
            bool littleEndian;
            // "II" marks little-endian and "MM" big-endian byte order; anything else is not a
            // TIFF.
            if (b0 == (byte)'I' && b1 == (byte)'I') littleEndian = true;
            else if (b0 == (byte)'M' && b1 == (byte)'M') littleEndian = false;
            else return false;

            // 42 is the classic TIFF magic number, so BigTIFF files (43) are rejected.
            if (ReadUInt16(reader, littleEndian) != 42) return false;
            uint ifdOffset = ReadUInt32(reader, littleEndian);
            // The offset must leave room for the 2-byte entry count.
            if (ifdOffset == 0 || ifdOffset >= stream.Length - 2) return false;
            stream.Position = ifdOffset;
            ushort entryCount = ReadUInt16(reader, littleEndian);
            var entries = new Dictionary<ushort, TiffEntry>();
            for (int i = 0; i < entryCount; i++)
            {
                ushort tag = ReadUInt16(reader, littleEndian);
                ushort type = ReadUInt16(reader, littleEndian);
                uint count = ReadUInt32(reader, littleEndian);
                // Each 12-byte entry holds a tag, a type, a count and a 4-byte value or offset. A
                // repeated tag overwrites the earlier entry.
                var valueBytes = reader.ReadBytes(4);
                if (valueBytes.Length != 4) return false;
                entries[tag] = new TiffEntry(type, count, valueBytes);
            }

            // A missing tag or one of an unsupported type reads as 0 and rejects the file.
            int width = ReadIntegerEntry(entries, 256, littleEndian);
            int height = ReadIntegerEntry(entries, 257, littleEndian);
            if (width <= 0 || height <= 0) return false;

            // OME metadata wins over resolution tags; when it is absent or invalid the code falls
            // through to them.
            if (TryReadOmeCalibration(reader, entries, littleEndian, out double omeWidth, out double omeHeight))
            {
                detection = new ImageFolderCalibrationDetection
                {
                    Found = true,
                    PixelWidthUm = omeWidth,
                    PixelHeightUm = omeHeight,
                    ImageWidthPixels = width,
                    ImageHeightPixels = height,
                    Source = "OME-TIFF PhysicalSize",
                    SourceFile = Path.GetFileName(path)
                };
                return true;
            }

            // 282/283 are XResolution/YResolution (pixels per unit). A missing ResolutionUnit or
            // unit 1 maps to 0 below and rejects the file.
            double xResolution = ReadRationalEntry(reader, entries, 282, littleEndian);
            double yResolution = ReadRationalEntry(reader, entries, 283, littleEndian);
            int resolutionUnit = ReadIntegerEntry(entries, 296, littleEndian);
            double micronsPerResolutionUnit = resolutionUnit switch
            {
                2 => 25400.0, // inch
                3 => 10000.0, // centimetre
                _ => 0.0
            };
            if (micronsPerResolutionUnit <= 0 || xResolution <= 0 || yResolution <= 0)
                return false;

            // Common print densities such as 300 pixels/inch are rejected because
            // they describe scanner/print density rather than a microscope calibration.
            bool xIsPrintResolution = LooksLikePrintResolution(xResolution, resolutionUnit);
            bool yIsPrintResolution = LooksLikePrintResolution(yResolution, resolutionUnit);
            if (xIsPrintResolution || yIsPrintResolution) return false;
            // Example: unit 3 with 20000 pixels/cm gives 10000 / 20000 = 0.5 µm per pixel.
            double pixelWidth = micronsPerResolutionUnit / xResolution;
            double pixelHeight = micronsPerResolutionUnit / yResolution;
            if (!IsPlausible(pixelWidth) || !IsPlausible(pixelHeight)) return false;

            detection = new ImageFolderCalibrationDetection
            {
                Found = true,
                PixelWidthUm = pixelWidth,
                PixelHeightUm = pixelHeight,
                ImageWidthPixels = width,
                ImageHeightPixels = height,
                Source = "TIFF resolution tags",
                SourceFile = Path.GetFileName(path)
            };
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                   ex is FormatException || ex is OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Scans the MetaData subfolder's XML files in enumeration order and returns the first one that
    /// yields plausible X and Y pitches. Unreadable or malformed files are skipped.
    /// </summary>
    private static ImageFolderCalibrationDetection DetectLeicaSidecarCalibration(string folderPath)
    {
        string metaDataFolder = Path.Combine(folderPath, "MetaData");
        if (!Directory.Exists(metaDataFolder)) return new ImageFolderCalibrationDetection();

        foreach (var path in Directory.EnumerateFiles(metaDataFolder, "*.xml", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var document = XDocument.Load(path, LoadOptions.None);
                double pixelWidth = 0.0;
                double pixelHeight = 0.0;
                int width = 0;
                int height = 0;
                foreach (var element in document.Descendants())
                {
                    // Matching on the local name ignores XML namespaces and letter case.
                    if (!element.Name.LocalName.Equals("DimensionDescription", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string dimID = Attribute(element, "DimID");
                    // A count of 1 or less is skipped, which also keeps the division below from
                    // hitting zero.
                    if (!TryParseInvariant(Attribute(element, "NumberOfElements"), out double count) || count <= 1)
                        continue;
                    if (!TryParseInvariant(Attribute(element, "Length"), out double lengthValue) || lengthValue <= 0)
                        continue;
                    double lengthUm = ConvertLengthToMicrons(lengthValue, Attribute(element, "Unit"));
                    if (lengthUm <= 0) continue;
                    // Length is divided over count − 1 intervals; for example, 511.5 µm over 1024
                    // elements gives 511.5 / 1023 = 0.5 µm.
                    double pitch = lengthUm / (count - 1.0);
                    // DimID 1/X sets width and 2/Y sets height; other dimensions are ignored, and
                    // a later matching element overwrites an earlier one.
                    if (dimID.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                        dimID.Equals("X", StringComparison.OrdinalIgnoreCase))
                    {
                        pixelWidth = pitch;
                        width = (int)Math.Round(count);
                    }
                    else if (dimID.Equals("2", StringComparison.OrdinalIgnoreCase) ||
                             dimID.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        pixelHeight = pitch;
                        height = (int)Math.Round(count);
                    }
                }

                // Both axes must be found and plausible; otherwise the next XML file is tried.
                if (IsPlausible(pixelWidth) && IsPlausible(pixelHeight))
                {
                    return new ImageFolderCalibrationDetection
                    {
                        Found = true,
                        PixelWidthUm = pixelWidth,
                        PixelHeightUm = pixelHeight,
                        ImageWidthPixels = width,
                        ImageHeightPixels = height,
                        Source = "Leica sidecar dimensions",
                        SourceFile = Path.GetFileName(path)
                    };
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is XmlException)
            {
                // Ignore malformed or unreadable sidecars.
            }
        }

        return new ImageFolderCalibrationDetection();
    }

    /// <summary>
    /// Reads tag 270 as text and checks for "PhysicalSizeX" before paying for an XML parse. Only
    /// the first Pixels element is examined. Returning false lets the caller fall back to the
    /// resolution tags.
    /// </summary>
    private static bool TryReadOmeCalibration(
        BinaryReader reader,
        IReadOnlyDictionary<ushort, TiffEntry> entries,
        bool littleEndian,
        out double pixelWidth,
        out double pixelHeight)
    {
        pixelWidth = 0.0;
        pixelHeight = 0.0;
        string xml = ReadAsciiEntry(reader, entries, 270, littleEndian);
        if (string.IsNullOrWhiteSpace(xml) || !xml.Contains("PhysicalSizeX", StringComparison.Ordinal))
            return false;

        try
        {
            var document = XDocument.Parse(xml);
            foreach (var element in document.Descendants())
            {
                if (!element.Name.LocalName.Equals("Pixels", StringComparison.OrdinalIgnoreCase)) continue;
                if (!TryParseInvariant(Attribute(element, "PhysicalSizeX"), out double x) || x <= 0)
                    return false;
                // PhysicalSizeY defaults to PhysicalSizeX when absent, giving square pixels.
                double y = x;
                string yValue = Attribute(element, "PhysicalSizeY");
                if (!string.IsNullOrWhiteSpace(yValue) &&
                    (!TryParseInvariant(yValue, out y) || y <= 0)) return false;
                pixelWidth = ConvertLengthToMicrons(x, Attribute(element, "PhysicalSizeXUnit"));
                // An unrecognised unit converts to 0, which then fails IsPlausible.
                pixelHeight = ConvertLengthToMicrons(y, Attribute(element, "PhysicalSizeYUnit"));
                return IsPlausible(pixelWidth) && IsPlausible(pixelHeight);
            }
        }
        catch (XmlException) { return false; }
        // Reached when the XML contains no Pixels element.
        return false;
    }

    /// <summary>
    /// Decodes the inline value field. A SHORT uses its first two bytes. A LONG above int.MaxValue
    /// throws OverflowException, which TryReadTiffCalibration catches.
    /// </summary>
    private static int ReadIntegerEntry(
        IReadOnlyDictionary<ushort, TiffEntry> entries,
        ushort tag,
        bool littleEndian)
    {
        if (!entries.TryGetValue(tag, out var entry) || entry.Count == 0) return 0;
        return entry.Type switch
        {
            3 => ReadUInt16(entry.ValueBytes, 0, littleEndian),       // SHORT
            4 => checked((int)ReadUInt32(entry.ValueBytes, 0, littleEndian)), // LONG
            _ => 0
        };
    }

    /// <summary>
    /// A RATIONAL is 8 bytes and does not fit inline, so the field is an offset. The
    /// numerator/denominator pair is read there and the stream position is restored in finally. A
    /// missing tag, a wrong type, a zero denominator or an out-of-range offset all yield 0.
    /// </summary>
    private static double ReadRationalEntry(
        BinaryReader reader,
        IReadOnlyDictionary<ushort, TiffEntry> entries,
        ushort tag,
        bool littleEndian)
    {
        if (!entries.TryGetValue(tag, out var entry) || entry.Type != 5 || entry.Count == 0) return 0.0;
        long restorePosition = reader.BaseStream.Position;
        try
        {
            uint offset = ReadUInt32(entry.ValueBytes, 0, littleEndian);
            // Requires 8 readable bytes at the offset.
            if (offset > reader.BaseStream.Length - 8) return 0.0;
            reader.BaseStream.Position = offset;
            uint numerator = ReadUInt32(reader, littleEndian);
            uint denominator = ReadUInt32(reader, littleEndian);
            return denominator == 0 ? 0.0 : numerator / (double)denominator;
        }
        finally
        {
            reader.BaseStream.Position = restorePosition;
        }
    }

    /// <summary>
    /// ASCII values of up to 4 bytes sit inline; longer ones are read at the offset, bounded by the
    /// stream length. A mismatch or missing tag returns "".
    /// </summary>
    private static string ReadAsciiEntry(
        BinaryReader reader,
        IReadOnlyDictionary<ushort, TiffEntry> entries,
        ushort tag,
        bool littleEndian)
    {
        if (!entries.TryGetValue(tag, out var entry) || entry.Type != 2 ||
            entry.Count == 0 || entry.Count > int.MaxValue)
            return "";

        byte[] bytes;
        if (entry.Count <= 4)
        {
            bytes = new byte[entry.Count];
            Array.Copy(entry.ValueBytes, bytes, bytes.Length);
        }
        else
        {
            long restorePosition = reader.BaseStream.Position;
            try
            {
                uint offset = ReadUInt32(entry.ValueBytes, 0, littleEndian);
                if (offset >= reader.BaseStream.Length ||
                    entry.Count > reader.BaseStream.Length - offset) return "";
                reader.BaseStream.Position = offset;
                bytes = reader.ReadBytes((int)entry.Count);
            }
            finally
            {
                reader.BaseStream.Position = restorePosition;
            }
        }
        // Trailing NULs are trimmed from the UTF-8 text before XML parsing.
        return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>
    /// A short read throws EndOfStreamException rather than returning partial data.
    /// </summary>
    private static ushort ReadUInt16(BinaryReader reader, bool littleEndian)
    {
        var bytes = reader.ReadBytes(2);
        if (bytes.Length != 2) throw new EndOfStreamException();
        return ReadUInt16(bytes, 0, littleEndian);
    }

    private static uint ReadUInt32(BinaryReader reader, bool littleEndian)
    {
        var bytes = reader.ReadBytes(4);
        if (bytes.Length != 4) throw new EndOfStreamException();
        return ReadUInt32(bytes, 0, littleEndian);
    }

    /// <summary>
    /// Example: bytes 0x2A 0x00 read as 42 little-endian and as 10752 big-endian.
    /// </summary>
    private static ushort ReadUInt16(byte[] bytes, int offset, bool littleEndian)
    {
        return littleEndian
            ? (ushort)(bytes[offset] | (bytes[offset + 1] << 8))
            : (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
    }

    private static uint ReadUInt32(byte[] bytes, int offset, bool littleEndian)
    {
        return littleEndian
            ? (uint)(bytes[offset] |
                    (bytes[offset + 1] << 8) |
                    (bytes[offset + 2] << 16) |
                    (bytes[offset + 3] << 24))
            : (uint)((bytes[offset] << 24) |
                    (bytes[offset + 1] << 16) |
                    (bytes[offset + 2] << 8) |
                    bytes[offset + 3]);
    }

    /// <summary>
    /// Matches the attribute's local name ignoring namespace and case; returns "" when absent,
    /// which TryParseInvariant rejects.
    /// </summary>
    private static string Attribute(XElement element, string localName)
    {
        foreach (var attribute in element.Attributes())
        {
            if (attribute.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
                return attribute.Value;
        }
        return "";
    }

    /// <summary>
    /// An empty unit is treated as micrometres; any unknown unit returns 0, which every caller
    /// rejects. Example: 500 nm gives 0.5 µm.
    /// </summary>
    private static double ConvertLengthToMicrons(double value, string unit)
    {
        var normalizedUnit = (unit ?? "").Trim().ToLowerInvariant();
        return normalizedUnit switch
        {
            "m" => value * 1e6,
            "mm" => value * 1e3,
            "cm" => value * 1e4,
            "nm" => value / 1e3,
            "µm" or "um" or "micron" or "microns" or "" => value,
            _ => 0.0
        };
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same under any locale; commas are accepted as
    /// thousands separators.
    /// </summary>
    private static bool TryParseInvariant(string value, out double parsed)
    {
        return double.TryParse(value,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign |
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// A non-positive value on either side never counts as a difference.
    /// </summary>
    private static bool Differs(double left, double right)
    {
        if (left <= 0 || right <= 0) return false;
        return Math.Abs(left - right) / Math.Max(left, right) > ConflictFraction;
    }

    /// <summary>
    /// Accepts only finite sizes strictly between 1e-6 and 1e4 µm.
    /// </summary>
    private static bool IsPlausible(double value)
    {
        return double.IsFinite(value) && value > 1e-6 && value < 1e4;
    }

    /// <summary>
    /// Centimetre resolutions are converted to pixels per inch (×2.54) and matched within 0.1%.
    /// Example: 118.11 px/cm × 2.54 ≈ 300 and is rejected.
    /// </summary>
    private static bool LooksLikePrintResolution(double resolution, int resolutionUnit)
    {
        double pixelsPerInch = resolutionUnit == 3 ? resolution * 2.54 : resolution;
        // Common scanner and print densities in pixels per inch.
        ReadOnlySpan<double> knownPrintDensities = [72, 96, 150, 200, 300, 600, 1200];
        foreach (var density in knownPrintDensities)
        {
            if (Math.Abs(pixelsPerInch - density) <= density * 0.001) return true;
        }
        return false;
    }

    private static string FormatPair(ImageFolderCalibrationDetection calibration)
    {
        // Prints up to six decimal places with invariant formatting.
        return calibration.PixelWidthUm.ToString("0.######", CultureInfo.InvariantCulture) + " x " +
               calibration.PixelHeightUm.ToString("0.######", CultureInfo.InvariantCulture) + " um/pixel";
    }

    /// <summary>
    /// Replaces any existing warning instead of appending to it.
    /// </summary>
    private static ImageFolderCalibrationDetection CopyWithWarning(
        ImageFolderCalibrationDetection source,
        string warning)
    {
        return new ImageFolderCalibrationDetection
        {
            Found = source.Found,
            PixelWidthUm = source.PixelWidthUm,
            PixelHeightUm = source.PixelHeightUm,
            ImageWidthPixels = source.ImageWidthPixels,
            ImageHeightPixels = source.ImageHeightPixels,
            Source = source.Source,
            SourceFile = source.SourceFile,
            Warning = warning
        };
    }
}
