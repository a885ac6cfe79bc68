/*
 * Pulls calibration and acquisition metadata out of a TIFF from two sources. ReadUic1 walks the
 * MetaMorph UIC1 tag, an array of 8-byte id/value pairs whose values are either data or file
 * offsets, and follows those offsets. ReadXmlDescription parses MetaData prop elements from the
 * ImageDescription. Each returns a value struct whose default means nothing usable was found, and
 * helpers such as ResolveBitDepth choose between the sources and free text in a fixed order. All
 * file reads go through ReadAt, which moves the stream position, and values failing a range check
 * become 0, empty or null rather than errors.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Extracts exact pixel-size calibration and stage coordinates / channel name / wavelength / exposure
/// from a TIFF's MetaMorph UIC1 tag and ImageDescription tag.
/// </summary>
internal static partial class TiffTagReader
{
    private const ushort TagWidth = 256;
    private const ushort TagHeight = 257;
    private const ushort TagDescription = 270;
    private const ushort TagXResolution = 282;
    private const ushort TagYResolution = 283;
    private const ushort TagResolutionUnit = 296;
    private const ushort TagDateTime = 306;
    private const ushort TagMetaMorphUic1 = 33628;
    /// <summary>
    /// UIC ids as they appear in the UIC1 pairs; for ids 3 and 27 the pair value is the data
    /// itself, for the other ids read here it is a file offset to the data.
    /// </summary>
    private const int UicSpatialCalibration = 3;
    private const int UicXCalibration = 4;
    private const int UicYCalibration = 5;
    private const int UicCalibrationUnits = 6;
    private const int UicName = 7;
    private const int UicWavelength = 27;
    private const int UicStagePosition = 28;
    private const int UicAbsoluteZ = 40;
    private const ushort TagBitsPerSample = 258;
    private const ushort TagCompression = 259;
    private const ushort TagStripOffsets = 273;
    private const ushort TagSamplesPerPixel = 277;
    private const ushort TagStripByteCounts = 279;
    private const int UicCameraBin = 46;
    private const int UicPlaneProperty = 49;

    public static bool TryRead(string path, out TiffTagSnapshot snapshot) => TryRead(path, false, out snapshot);

    /// <summary>
    /// Its default, returned when the UIC1 tag is missing or unreadable, leaves Name and
    /// PlaneProperties null, so readers such as PlaneText check for null.
    /// </summary>
    private readonly struct MetaMorphValues
    {
        public double PixelWidthUm { get; init; }
        public double PixelHeightUm { get; init; }
        public double? StageXUm { get; init; }
        public double? StageYUm { get; init; }
        public double? FocusZUm { get; init; }
        public string Name { get; init; }
        public double WavelengthNm { get; init; }
        public int BinningX { get; init; }
        public int BinningY { get; init; }
        public Dictionary<string, object> PlaneProperties { get; init; }
    }

    /// <summary>
    /// Builds an id-to-value map from the UIC1 pairs, then either uses each known id's value
    /// directly or reads from the file offset it holds.
    /// </summary>
    private static MetaMorphValues ReadUic1(FileStream stream, IReadOnlyDictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)> tags, bool little)
    {
        // Zero pairs means nothing to read, and the 4096 cap bounds the read below to 32 KB.
        if (!tags.TryGetValue(TagMetaMorphUic1, out var uic1) || uic1.Count == 0 || uic1.Count > 4096)
            return default;
        // Each pair is a 32-bit id then a 32-bit value, both in the file's byte order.
        var bytes = ReadAt(stream, uic1.Offset, checked((int)uic1.Count * 8));
        if (bytes is null) return default;
        var map = new Dictionary<int, uint>();
        var planePropertyOffsets = new List<uint>();
        for (var index = 0; index < uic1.Count; index++)
        {
            var id = (int)U32(bytes, index * 8, little);
            var value = U32(bytes, index * 8 + 4, little);
            // A repeated id keeps its first value, but every plane-property offset is collected,
            // since each points at a separate record.
            map.TryAdd(id, value);
            if (id == UicPlaneProperty)
                planePropertyOffsets.Add(value);
        }
        var camerabin_x = 0;
        var camerabin_y = 0;
        // The value is an offset to two 32-bit binning factors; if either falls outside 1 to 16,
        // both are reset to 0.
        if (map.TryGetValue(UicCameraBin, out var cameraBinOffset) &&
            ReadAt(stream, cameraBinOffset, 8) is { } binBytes)
        {
            camerabin_x = (int)U32(binBytes, 0, little);
            camerabin_y = (int)U32(binBytes, 4, little);
            if (camerabin_x < 1 || camerabin_x > 16 || camerabin_y < 1 || camerabin_y > 16)
                camerabin_x = camerabin_y = 0;
        }

        double x = 0, y = 0;
        // Without a nonzero calibration flag, x and y stay 0 and the reported pixel size is 0.
        var calibrated = map.TryGetValue(UicSpatialCalibration, out var calibratedFlag) && calibratedFlag != 0;
        var unit = map.TryGetValue(UicCalibrationUnits, out var unitOffset) ? ReadPrefixedString(stream, unitOffset, little) : "";
        if (calibrated)
        {
            // An X calibration of 645/1000 with unit "um" gives 0.645; an unknown unit gives scale
            // 0, which fails IsPlausiblePixel and reports 0.
            var scale = UnitToMicrons(unit);
            if (map.TryGetValue(UicXCalibration, out var xOffset)) x = ReadSignedRational(stream, xOffset, little) * scale;
            if (map.TryGetValue(UicYCalibration, out var yOffset)) y = ReadSignedRational(stream, yOffset, little) * scale;
        }
        double? stageX = null, stageY = null;
        // Two signed rationals, X then Y; a zero denominator in either yields NaN and both
        // coordinates are dropped together.
        if (map.TryGetValue(UicStagePosition, out var stageOffset) && ReadAt(stream, stageOffset, 16) is { } stage)
        {
            stageX = Rational(stage, 0, little);
            stageY = Rational(stage, 8, little);
            if (!double.IsFinite(stageX.Value) || !double.IsFinite(stageY.Value))
            {
                stageX = null;
                stageY = null;
            }
        }
        double? focusZ = null;
        if (map.TryGetValue(UicAbsoluteZ, out var zOffset))
        {
            var z = ReadSignedRational(stream, zOffset, little);
            if (double.IsFinite(z)) focusZ = z;
        }
        var name = map.TryGetValue(UicName, out var nameOffset) ? ReadPrefixedString(stream, nameOffset, little) : "";
        // The wavelength is the pair value itself, kept only strictly between 0 and 5000.
        var wavelength = map.TryGetValue(UicWavelength, out var wavelengthValue) && wavelengthValue > 0 && wavelengthValue < 5000 ? wavelengthValue : 0;
        return new MetaMorphValues
        {
            PixelWidthUm = IsPlausiblePixel(x) ? x : 0,
            PixelHeightUm = IsPlausiblePixel(y) ? y : 0,
            StageXUm = stageX,
            StageYUm = stageY,
            FocusZUm = focusZ,
            Name = name,
            WavelengthNm = wavelength,
            BinningX = camerabin_x,
            BinningY = camerabin_y,
            PlaneProperties = ReadPlaneProperties(stream, planePropertyOffsets, little),
        };
    }

    /// <summary>
    /// Record layout: byte 4 is the name length, the name starts at byte 5, four bytes follow, then
    /// a type byte. Type 2 is a string with a one-byte length prefix, type 1 a signed rational;
    /// other types are skipped. For a 16-character name the type byte sits at 25 and a string's
    /// length at 26.
    /// </summary>
    private static Dictionary<string, object> ReadPlaneProperties(FileStream stream, List<uint> offsets, bool little)
    {
        // Keys compare case-insensitively and the first record for a name wins through TryAdd.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var offset in offsets)
        {
            // A record needs at least 12 bytes; the read window is capped at 600 bytes or the
            // file's end, whichever is nearer.
            if (stream.Length - offset < 12) continue;
            var bytes = ReadAt(stream, offset, (int)Math.Min(stream.Length - offset, 600));
            if (bytes is null) continue;
            var nameLength = bytes[4];
            var typeIndex = 5 + nameLength + 4;
            // The bounds test runs before IsPrintableAscii, so the name bytes it scans lie inside
            // the buffer; names with control or non-ASCII bytes are skipped.
            if (nameLength == 0 || typeIndex >= bytes.Length || !IsPrintableAscii(bytes, 5, nameLength)) continue;
            var name = Encoding.Latin1.GetString(bytes, 5, nameLength);
            var type = bytes[typeIndex++];
            if (type == 2 && typeIndex < bytes.Length)
            {
                // The declared length is clamped to the bytes left in the window.
                var length = Math.Min(bytes[typeIndex], bytes.Length - typeIndex - 1);
                values.TryAdd(name, Encoding.Latin1.GetString(bytes, typeIndex + 1, length).TrimEnd('\0').Trim());
            }
            else if (type == 1 && typeIndex + 8 <= bytes.Length)
            {
                var value = Rational(bytes, typeIndex, little);
                if (double.IsFinite(value))
                    values.TryAdd(name, value);
            }
        }
        return values;
    }

    /// <summary>
    /// True when every byte in the range is between 32 and 126 inclusive.
    /// </summary>
    private static bool IsPrintableAscii(byte[] bytes, int start, int length)
    {
        for (var index = start; index < start + length; index++)
            if (bytes[index] < 32 || bytes[index] > 126) return false;
        return true;
    }

    /// <summary>
    /// Its default, with null strings, stands for a missing MetaData block or malformed XML.
    /// </summary>
    private readonly struct XmlDescriptionValues
    {
        public double PixelWidthUm { get; init; }
        public double PixelHeightUm { get; init; }
        public double? StageXUm { get; init; }
        public double? StageYUm { get; init; }
        public double? FocusZUm { get; init; }
        public string ChannelName { get; init; }
        public double WavelengthNm { get; init; }
        public double ExposureMs { get; init; }
        public int CameraBitDepth { get; init; }
        public string ObjectiveName { get; init; }
        public string IlluminationSetting { get; init; }
        public int BinningX { get; init; }
        public int BinningY { get; init; }
    }

    private static XmlDescriptionValues ReadXmlDescription(string description)
    {
        // Only descriptions containing "<MetaData" in any letter case are parsed.
        if (string.IsNullOrWhiteSpace(description) || description.IndexOf("<MetaData", StringComparison.OrdinalIgnoreCase) < 0)
            return default;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Null padding and line breaks are trimmed first; every element named prop at any
            // depth adds its id and value attributes, first id winning.
            foreach (var prop in XDocument.Parse(description.Trim('\0', ' ', '\r', '\n')).Descendants())
            {
                if (!prop.Name.LocalName.Equals("prop", StringComparison.OrdinalIgnoreCase)) continue;
                var id = (string)prop.Attribute("id") ?? "";
                if (id.Length > 0) values.TryAdd(id, (string)prop.Attribute("value") ?? "");
            }
        }
        catch (System.Xml.XmlException) { return default; }
        // A missing unit gives "" and so scale 1; units "nm" with x "645" give 0.645 µm.
        var scale = UnitToMicrons(Get(values, "spatial-calibration-units"));
        var x = ParseDouble(Get(values, "spatial-calibration-x")) * scale;
        var y = ParseDouble(Get(values, "spatial-calibration-y")) * scale;
        // The illumination setting is preferred over image-name as channel name; integer casts
        // truncate and missing keys give 0.
        return new XmlDescriptionValues
        {
            PixelWidthUm = IsPlausiblePixel(x) ? x : 0,
            PixelHeightUm = IsPlausiblePixel(y) ? y : 0,
            StageXUm = ParseNullable(Get(values, "stage-position-x")),
            StageYUm = ParseNullable(Get(values, "stage-position-y")),
            FocusZUm = ParseNullable(Get(values, "z-position")),
            ChannelName = FirstNonEmpty(Get(values, "_IllumSetting_"), Get(values, "image-name")),
            WavelengthNm = ParseDouble(Get(values, "wavelength")),
            ExposureMs = ParseExposure(Get(values, "Exposure Time")),
            CameraBitDepth = (int)ParseDouble(Get(values, "camera-bit-depth")),
            ObjectiveName = Get(values, "_MagSetting_"),
            IlluminationSetting = Get(values, "_IllumSetting_"),
            BinningX = (int)ParseDouble(Get(values, "camera-binning-x")),
            BinningY = (int)ParseDouble(Get(values, "camera-binning-y")),
        };
    }

    /// <summary>
    /// Yields a plane property only when stored as text; numeric or missing names give "".
    /// </summary>
    private static string PlaneText(MetaMorphValues uic, string name) =>
        uic.PlaneProperties is not null && uic.PlaneProperties.TryGetValue(name, out var value) && value is string text ? text : "";

    /// <summary>
    /// Order: a numeric Camera Bit Depth plane property between 8 and 16, then a positive XML
    /// camera-bit-depth, then an "N-bit" phrase in the description. A plane value stored as text is
    /// not a double and falls through.
    /// </summary>
    private static int ResolveBitDepth(MetaMorphValues uic, XmlDescriptionValues xml, string description)
    {
        if (uic.PlaneProperties is not null && uic.PlaneProperties.TryGetValue("Camera Bit Depth", out var value) &&
            value is double bits && bits >= 8 && bits <= 16)
            return (int)bits;
        return xml.CameraBitDepth > 0 ? xml.CameraBitDepth : ParseTextBitDepth(description);
    }

    /// <summary>
    /// True when any property name containing both "Shutter" and "Transmitted" holds the text
    /// "Open", in any case.
    /// </summary>
    private static bool IsTransmittedShutterOpen(MetaMorphValues uic)
    {
        if (uic.PlaneProperties is null) return false;
        foreach (var pair in uic.PlaneProperties)
        {
            if (!pair.Key.Contains("Shutter", StringComparison.OrdinalIgnoreCase) ||
                !pair.Key.Contains("Transmitted", StringComparison.OrdinalIgnoreCase)) continue;
            if (pair.Value is string state && state.Equals("Open", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The label is matched literally, then two integers joined by x: label "Bin:" on "Bin: 2 x 2"
    /// gives (2, 2); no match gives (0, 0).
    /// </summary>
    private static (int X, int Y) ParsePair(string description, string label)
    {
        if (string.IsNullOrWhiteSpace(description)) return (0, 0);
        var match = Regex.Match(description, Regex.Escape(label) + @"\s*(?<a>\d+)\s*x\s*(?<b>\d+)", RegexOptions.IgnoreCase);
        return match.Success
            ? (int.Parse(match.Groups["a"].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups["b"].Value, CultureInfo.InvariantCulture))
            : (0, 0);
    }

    /// <summary>
    /// Takes the first number followed by x or X and no letter: "Plan Apo 60x Oil" gives 60,
    /// "10X/0.25" gives 10, no match gives 0.
    /// </summary>
    internal static double ParseMagnification(string objective)
    {
        var match = Regex.Match(objective ?? "", @"(?<mag>\d+(?:\.\d+)?)\s*[xX](?![A-Za-z])");
        return match.Success && double.TryParse(match.Groups["mag"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// Word boundaries stop partial matches: "12-bit" gives 12, while "32-bit" and "128-bit" match
    /// nothing.
    /// </summary>
    private static readonly Regex BitDepthText = new(@"\b(?<bits>8|10|12|14|16)-bit\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static int ParseTextBitDepth(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return 0;
        var match = BitDepthText.Match(description);
        return match.Success ? int.Parse(match.Groups["bits"].Value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// Returns the largest sample over all strips, or 0 unless the image is uncompressed
    /// single-sample 16-bit with matching strip tables. Missing compression and samples-per-pixel
    /// tags read as 0 and Math.Max lifts them to the value 1; a missing bits-per-sample tag fails
    /// the check.
    /// </summary>
    private static int ScanMaxPixel(FileStream stream, IReadOnlyDictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)> tags, byte[] entries, bool little)
    {
        if (ReadIntTag(tags, entries, TagBitsPerSample, little) != 16 ||
            Math.Max(1, ReadIntTag(tags, entries, TagCompression, little)) != 1 ||
            Math.Max(1, ReadIntTag(tags, entries, TagSamplesPerPixel, little)) != 1)
            return 0;
        var offsets = ReadUIntArray(stream, tags, entries, TagStripOffsets, little);
        var counts = ReadUIntArray(stream, tags, entries, TagStripByteCounts, little);
        if (offsets.Length == 0 || offsets.Length != counts.Length) return 0;
        var maximum = 0;
        for (var strip = 0; strip < offsets.Length; strip++)
        {
            // One unreadable strip makes the whole result 0, not a partial maximum.
            var bytes = ReadAt(stream, offsets[strip], (int)counts[strip]);
            if (bytes is null) return 0;
            // Samples follow the file's byte order; an odd trailing byte is ignored.
            for (var offset = 0; offset + 1 < bytes.Length; offset += 2)
            {
                var value = little
                    ? bytes[offset] | (bytes[offset + 1] << 8)
                    : (bytes[offset] << 8) | bytes[offset + 1];
                if (value > maximum) maximum = value;
            }
        }
        return maximum;
    }

    /// <summary>
    /// Only SHORT and LONG types are read; other types, zero counts or counts over a million give
    /// an empty array.
    /// </summary>
    private static uint[] ReadUIntArray(FileStream stream, IReadOnlyDictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)> tags, byte[] entries, ushort tag, bool little)
    {
        if (!tags.TryGetValue(tag, out var entry) || entry.Count == 0 || entry.Count > 1_000_000)
            return [];
        var elementSize = entry.Type switch { 3 => 2, 4 => 4, _ => 0 };
        if (elementSize == 0) return [];
        // Values totalling 4 bytes or fewer sit in the entry's own value field: two SHORT offsets
        // come from the entry bytes, three are read at the file offset.
        var bytes = elementSize * (long)entry.Count <= 4
            ? entries.AsSpan(entry.ValueIndex, 4).ToArray()
            : ReadAt(stream, entry.Offset, checked((int)(elementSize * (long)entry.Count)));
        if (bytes is null) return [];
        var values = new uint[(int)entry.Count];
        for (var index = 0; index < values.Length; index++)
            values[index] = elementSize == 2 ? U16(bytes, index * 2, little) : U32(bytes, index * 4, little);
        return values;
    }

    /// <summary>
    /// Uses the first line starting with "Exposure:" after trimming; "Exposure: 100 ms" gives 100.
    /// </summary>
    private static double ParseTextExposureMs(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return 0;
        foreach (var rawLine in description.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("Exposure:", StringComparison.OrdinalIgnoreCase))
                return ParseExposure(line["Exposure:".Length..]);
        }
        return 0;
    }

    /// <summary>
    /// Reads the leading run of digits and dots, then scales by the unit: "0.5 s" gives 500, "250
    /// us" gives 0.25, "100 ms" or no unit stays as milliseconds. A leading sign or "1.2.3" gives
    /// 0.
    /// </summary>
    private static double ParseExposure(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var trimmed = text.Trim();
        var end = 0;
        while (end < trimmed.Length && (char.IsDigit(trimmed[end]) || trimmed[end] == '.')) end++;
        if (end == 0 || !double.TryParse(trimmed[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return 0;
        var unit = trimmed[end..].Trim().ToLowerInvariant();
        if (unit.StartsWith("s", StringComparison.Ordinal)) return value * 1000;
        if (unit.StartsWith("us", StringComparison.Ordinal) || unit.StartsWith("µs", StringComparison.Ordinal)) return value / 1000;
        return value;
    }

    /// <summary>
    /// An empty unit counts as microns, while an unrecognised one gives 0, which zeroes any pixel
    /// size scaled by it.
    /// </summary>
    internal static double UnitToMicrons(string unit)
    {
        var normalized = (unit ?? "").Trim().TrimEnd('\0').ToLowerInvariant();
        return normalized switch
        {
            "um" or "µm" or "μm" or "micron" or "microns" or "" => 1,
            "nm" => 0.001,
            "mm" => 1000,
            "cm" => 10000,
            "m" => 1000000,
            _ => 0,
        };
    }

    /// <summary>
    /// Accepts finite sizes strictly between 0.001 and 1000 microns.
    /// </summary>
    private static bool IsPlausiblePixel(double value) => double.IsFinite(value) && value > 0.001 && value < 1000;
    private static string Get(Dictionary<string, string> props, string key) => props.TryGetValue(key, out var value) ? value : "";

    private static double ParseDouble(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>
    /// Text such as "NaN" parses but is rejected as non-finite.
    /// </summary>
    private static double? ParseNullable(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    private static string FirstNonEmpty(string first, string second) => string.IsNullOrWhiteSpace(first) ? (second ?? "").Trim() : first.Trim();

    /// <summary>
    /// Returns a SHORT from the entry bytes or a LONG from the Offset field, which holds the value
    /// when it fits the entry, clamped to int.MaxValue; other types give 0.
    /// </summary>
    private static int ReadIntTag(IReadOnlyDictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)> tags, byte[] entries, ushort tag, bool little)
    {
        if (!tags.TryGetValue(tag, out var entry) || entry.Count == 0) return 0;
        return entry.Type switch
        {
            3 => U16(entries, entry.ValueIndex, little),
            4 => (int)Math.Min(int.MaxValue, entry.Offset),
            _ => 0,
        };
    }

    /// <summary>
    /// Reads the first unsigned RATIONAL at the tag's offset; a zero denominator gives 0 here,
    /// whereas Rational gives NaN.
    /// </summary>
    private static double ReadRationalTag(FileStream stream, IReadOnlyDictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)> tags, ushort tag, bool little)
    {
        if (!tags.TryGetValue(tag, out var entry) || entry.Type != 5 || entry.Count == 0) return 0;
        if (ReadAt(stream, entry.Offset, 8) is not { } bytes) return 0;
        var denominator = U32(bytes, 4, little);
        return denominator == 0 ? 0 : U32(bytes, 0, little) / (double)denominator;
    }

    /// <summary>
    /// Values up to 4 bytes are inline; longer ones are read from the offset, and trailing nulls
    /// are removed.
    /// </summary>
    private static string ReadAsciiTag(FileStream stream, IReadOnlyDictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)> tags, byte[] entries, ushort tag)
    {
        if (!tags.TryGetValue(tag, out var entry) || entry.Type != 2 || entry.Count == 0 || entry.Count > 4_000_000) return "";
        var bytes = entry.Count <= 4
            ? entries.AsSpan(entry.ValueIndex, (int)entry.Count).ToArray()
            : ReadAt(stream, entry.Offset, (int)entry.Count);
        return bytes is null ? "" : Encoding.Latin1.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>
    /// Reads a 32-bit length then that many bytes; lengths of 0 or over 4096 give "", and the text
    /// is cut at its first null.
    /// </summary>
    private static string ReadPrefixedString(FileStream stream, uint offset, bool little)
    {
        if (ReadAt(stream, offset, 4) is not { } lengthBytes) return "";
        var length = U32(lengthBytes, 0, little);
        if (length == 0 || length > 4096) return "";
        return ReadAt(stream, offset + 4, (int)length) is { } bytes ? Encoding.Latin1.GetString(bytes).Split('\0')[0].Trim() : "";
    }

    /// <summary>
    /// NaN marks an unreadable offset, so callers test with double.IsFinite.
    /// </summary>
    private static double ReadSignedRational(FileStream stream, uint offset, bool little) =>
        ReadAt(stream, offset, 8) is { } bytes ? Rational(bytes, 0, little) : double.NaN;

    /// <summary>
    /// Both halves are read as signed 32-bit, so a stored 0xFFFFFF9C over 1 gives -100.
    /// </summary>
    private static double Rational(byte[] bytes, int offset, bool little)
    {
        var numerator = (int)U32(bytes, offset, little);
        var denominator = (int)U32(bytes, offset + 4, little);
        return denominator == 0 ? double.NaN : numerator / (double)denominator;
    }

    /// <summary>
    /// Returns null when the range leaves the file; offset + length is computed as long, so it
    /// cannot overflow. It moves the stream position.
    /// </summary>
    private static byte[] ReadAt(FileStream stream, long offset, int length)
    {
        if (offset < 0 || length < 0 || offset + length > stream.Length) return null;
        var bytes = new byte[length];
        stream.Position = offset;
        var read = 0;
        // Read may return fewer bytes than asked, so it loops; a zero return before the buffer
        // fills gives null.
        while (read < length)
        {
            var n = stream.Read(bytes, read, length - read);
            if (n <= 0) return null;
            read += n;
        }
        return bytes;
    }

    /// <summary>
    /// True reads the low byte first.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> bytes, int offset, bool little) =>
        little ? (ushort)(bytes[offset] | (bytes[offset + 1] << 8)) : (ushort)((bytes[offset] << 8) | bytes[offset + 1]);

    private static uint U32(ReadOnlySpan<byte> bytes, int offset, bool little) =>
        little
            ? (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24))
            : (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);
}
