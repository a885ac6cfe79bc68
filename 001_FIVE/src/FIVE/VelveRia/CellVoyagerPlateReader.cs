/*
 * Builds a VendorPlate from an imaging measurement folder by reading several XML files in a fixed
 * order. Read takes the plate header and channel blocks from the detail record, channel settings
 * and light-source wavelengths from the settings file, and well geometry from the plate product
 * file. It then streams image entries from the data list. Z-stacks are cut to one middle plane per
 * channel, and channel and time ids are renumbered to dense zero-based indices. Each image is
 * placed on the plate using its well centre and stage offset. The small parsing helpers turn
 * absent or unparseable attributes into "", 0 or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Reads a Yokogawa CellVoyager collection: a MeasurementDetail.mrf at the top of a folder,
/// the MeasurementData.mlf beside it that lists the images, and, where present, the .mes
/// measurement settings and the .wpp plate product file.
/// </summary>
internal static class CellVoyagerPlateReader
{
    public const string DetailFileName = "MeasurementDetail.mrf";

    private const string DataFileName = "MeasurementData.mlf";

    /// <summary>
    /// Only the file-name part is compared, ignoring case, so "run\measurementdetail.MRF" matches;
    /// the folder and whether the file exists are not checked.
    /// </summary>
    public static bool IsMeasurementDetailFile(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && Path.GetFileName(path).Equals(DetailFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bare file name or a root path yields "" rather than null.
    /// </summary>
    public static string ResolvePlateFolder(string mrfPath) => Path.GetDirectoryName(mrfPath) ?? "";

    /// <summary>
    /// Loads the whole detail record but reads only Title and BeginTime. Read, access and XML
    /// errors give ("", null); any other exception still propagates.
    /// </summary>
    public static (string Title, DateTime? Created) PeekHeader(string mrfPath)
    {
        try
        {
            var root = XDocument.Load(mrfPath).Root;
            return (Attr(root, "Title"), ParseTime(Attr(root, "BeginTime")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return ("", null);
        }
    }

    public static VendorPlate Read(string mrfPath)
    {
        var folder = ResolvePlateFolder(mrfPath);
        // Unlike PeekHeader, load failures here propagate to the caller.
        var root = XDocument.Load(mrfPath).Root
            ?? throw new InvalidDataException($"'{Path.GetFileName(mrfPath)}' is empty.");

        // Rows and Columns stay 0 when the header lacks them and are widened later from the imaged
        // wells. PlateId falls back to the folder's name.
        var plate = new VendorPlate
        {
            Vendor = "Yokogawa CellVoyager",
            ApplicationName = FirstNonEmpty(Attr(root, "TargetSystem"), "CellVoyager"),
            ApplicationVersion = Attr(root, "ReleaseNumber"),
            PlateId = FirstNonEmpty(Attr(root, "Title"), Path.GetFileName(folder)),
            Rows = Int(Attr(root, "RowCount")),
            Columns = Int(Attr(root, "ColumnCount")),
            User = Attr(root, "OperatorName"),
            ImageFolder = folder,
            Created = ParseTime(Attr(root, "BeginTime")),
        };

        // Detail channel blocks keyed by Ch. A repeated Ch keeps the first block, and a missing or
        // unparseable Ch becomes key 0.
        var channelBlocks = root.Elements()
            .Where(e => e.Name.LocalName == "MeasurementChannel")
            .GroupBy(e => Int(Attr(e, "Ch")))
            .ToDictionary(g => g.Key, g => g.First());

        // The settings file named in the detail record, or else any .mes in the folder.
        var protocolChannels = ReadProtocolChannels(
            folder, Attr(root, "MeasurementSettingFileName"), out var lightSources);
        // Sets the plate type and well pitch and margins on plate before any image is placed
        // below.
        ApplyPlateProduct(plate, folder, root);

        var dataPath = Path.Combine(folder, DataFileName);
        if (!File.Exists(dataPath))
        {
            throw new InvalidDataException(
                $"'{DataFileName}' is missing next to '{Path.GetFileName(mrfPath)}'.");
        }

        // Top-level file names, compared ignoring case, so each listed image can be checked by a
        // set lookup.
        var onDisk = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)!;

        // ReadRecords appends its skip counts to plate.Notes.
        var records = ReadRecords(dataPath, onDisk, plate.Notes);
        if (records.Count == 0)
        {
            throw new InvalidDataException(
                $"'{DataFileName}' lists no images that exist in '{folder}'.");
        }

        var allRecords = new List<Record>();
        foreach (var channelGroup in records.GroupBy(r => r.Channel))
        {
            var zs = channelGroup.Select(r => r.Z).Distinct().OrderBy(z => z).ToList();
            // Takes the lower middle for an even count. For z 1,2,3,4, index (4-1)/2 = 1 gives
            // plane 2; for z 1..5, index 2 gives plane 3.
            var plane = zs[(zs.Count - 1) / 2];
            if (zs.Count > 1)
            {
                plate.Notes.Add($"Channel {channelGroup.Key} has {zs.Count} z-planes; " +
                    $"Five loads plane {plane} (the middle plane) only.");
            }

            allRecords.AddRange(channelGroup.Where(r => r.Z == plane));
        }

        // Built after the z filter, so only kept records count. Channel ids 1, 3, 4 become indices
        // 0, 1, 2; time points are mapped the same way. The list is never empty here, because
        // records was non-empty and every group keeps its chosen plane.
        var channelOrder = allRecords.Select(r => r.Channel).Distinct().OrderBy(c => c).ToList();
        var channelIndex = channelOrder.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);

        var timeOrder = allRecords.Select(r => r.TimePoint).Distinct().OrderBy(t => t).ToList();
        var timeIndex = timeOrder.Select((t, i) => (t, i)).ToDictionary(p => p.t, p => p.i);

        plate.TimePointCount = timeOrder.Count;

        // Calibration comes from the lowest-numbered imaged channel, which must have a block in
        // the detail record.
        if (!channelBlocks.TryGetValue(channelOrder[0], out var firstImagedChannel))
        {
            throw new InvalidDataException(
                $"'{Path.GetFileName(mrfPath)}' has no MeasurementChannel " +
                $"for channel {channelOrder[0]}.");
        }

        plate.PixelWidthUm = Double(Attr(firstImagedChannel, "HorizontalPixelDimension"));
        plate.PixelHeightUm = Double(Attr(firstImagedChannel, "VerticalPixelDimension"));
        // A missing vertical size means square pixels.
        if (plate.PixelHeightUm <= 0)
            plate.PixelHeightUm = plate.PixelWidthUm;
        plate.ImageWidth = Int(Attr(firstImagedChannel, "HorizontalPixels"));
        plate.ImageHeight = Int(Attr(firstImagedChannel, "VerticalPixels"));
        plate.MaxIntensity = MicroplateGeometry.FullScaleForBits(Int(Attr(firstImagedChannel, "InputBitDepth")));

        if (plate.PixelWidthUm <= 0 || plate.ImageWidth <= 0 || plate.ImageHeight <= 0)
        {
            throw new InvalidDataException(
                $"'{Path.GetFileName(mrfPath)}' has no pixel size or image size " +
                $"for channel {channelOrder[0]}.");
        }

        foreach (var id in channelOrder)
        {
            // Channels without a detail block skip the size check. A null protocol is allowed
            // because Attr returns "" for null.
            channelBlocks.TryGetValue(id, out var block);
            protocolChannels.TryGetValue(id, out var protocol);
            if (block != null)
            {
                var width = Double(Attr(block, "HorizontalPixelDimension"));
                // Tolerance is 1% of the reference width: with 0.65 µm, a width of 0.66 differs by
                // 0.01 > 0.0065 and raises a note. Pixel height is not compared, and a mismatch
                // only adds a note.
                if (Math.Abs(width - plate.PixelWidthUm) > plate.PixelWidthUm * 0.01 ||
                    Int(Attr(block, "HorizontalPixels")) != plate.ImageWidth)
                {
                    plate.Notes.Add($"Channel {id} differs in pixel size or image size; " +
                        $"Five uses channel {channelOrder[0]}'s calibration for the whole plate.");
                }
            }

            var method = Attr(protocol, "Method");
            var target = Attr(protocol, "Target");
            // The name falls back from Target to Acquisition to "Ch" plus the raw id. Excitation
            // is the first LightSourceName that maps to a positive wavelength, else 0. Emission is
            // the first digit run of Acquisition.
            plate.Channels.Add(new VendorChannel
            {
                Index = channelIndex[id],
                Name = FirstNonEmpty(target, Attr(protocol, "Acquisition"), "Ch" + id.ToString(CultureInfo.InvariantCulture)),
                ExcitationNm = protocol == null ? 0 : protocol.Elements()
                    .Where(e => e.Name.LocalName == "LightSourceName")
                    .Select(e => lightSources.TryGetValue(e.Value.Trim(), out var nm) ? nm : 0)
                    .FirstOrDefault(nm => nm > 0),
                EmissionNm = ParseFilterCentre(Attr(protocol, "Acquisition")),
                ExposureMs = Double(Attr(protocol, "ExposureTime")),
                TransmittedLight = method.Contains("Brightfield", StringComparison.OrdinalIgnoreCase)
                    || method.Contains("Phase", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("BF", StringComparison.OrdinalIgnoreCase),
            });

            // Objective data comes from the first channel, in id order, whose protocol gives a
            // positive Magnification. Until then each channel overwrites the objective and
            // binning. A binning of "2" becomes "2 X 2".
            if (plate.Magnification <= 0)
            {
                plate.Magnification = Double(Attr(protocol, "Magnification"));
                plate.ObjectiveName = Attr(protocol, "Objective");
                var binning = Attr(protocol, "Binning");
                plate.Binning = binning.Length > 0 ? $"{binning} X {binning}" : "";
            }
        }

        // The layout covers the plate record and every imaged well, whichever is larger.
        plate.Rows = Math.Max(plate.Rows, allRecords.Max(r => r.Row));
        plate.Columns = Math.Max(plate.Columns, allRecords.Max(r => r.Column));

        // Read only after the pixel size and image size have been set above.
        var fieldWidth = plate.FieldWidthUm;
        var fieldHeight = plate.FieldHeightUm;

        foreach (var record in allRecords)
        {
            // PlateX and PlateY mark the field's corner: well centre plus offset minus half a
            // field. With a centre at 10000, an offset of 500 and a field width of 1000, that
            // gives 10000.
            var (wellX, wellY) = plate.WellCenterUm(record.Row, record.Column);
            var oX = record.XUm;
            var oY = -record.YUm;   // The vendor's Y axis points the other way.

            // Field goes from 1-based to 0-based, and channel and time use the dense indices.
            // TimestampSec counts seconds since the Unix epoch in UTC, or is null when the record
            // has no time.
            plate.Images.Add(new VendorImage
            {
                FileName = record.FileName,
                Row = record.Row,
                Column = record.Column,
                Field = record.Field - 1,
                Channel = channelIndex[record.Channel],
                TimePoint = timeIndex[record.TimePoint],
                PlateXUm = wellX + oX - fieldWidth / 2,
                PlateYUm = wellY + oY - fieldHeight / 2,
                OffsetFromWellCenterXUm = oX,
                OffsetFromWellCenterYUm = oY,
                FocusZUm = record.ZUm,
                TimestampSec = record.Time is { } t
                    ? (t - DateTime.UnixEpoch).TotalSeconds
                    : null,
            });
        }

        return plate;
    }

    /// <summary>
    /// One image entry from the data list, with raw ids as listed and Z in micrometres when given.
    /// </summary>
    private sealed record Record(string FileName, int Row, int Column, int TimePoint,
        int Field, int Z, int Channel, double XUm, double YUm, double? ZUm, DateTime? Time);

    /// <summary>
    /// Filters in order: type IMG, file on disk, then the first entry per slot. Each kind of skip
    /// is counted and reported as one note. DTDs are refused and nothing external is resolved.
    /// </summary>
    private static List<Record> ReadRecords(string dataPath, HashSet<string> onDisk,
        List<string> notes)
    {
        var records = new List<Record>();
        // The key leaves out the file name, so a second file for the same well, time, field, z and
        // channel is dropped.
        var seen = new HashSet<(int, int, int, int, int, int)>();
        var missing = 0;
        var skippedType = 0;
        var duplicates = 0;

        using var reader = XmlReader.Create(dataPath, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });
        reader.MoveToContent();

        // Non-record nodes advance with Read, and record nodes advance through
        // ReadElementContentAsString. Every branch after that call must continue without another
        // Read, or the next node would be skipped.
        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "MeasurementRecord")
            {
                reader.Read();
                continue;
            }

            // Attributes must be taken before the content read moves the reader past the element.
            var type = AttrLocal(reader, "Type");
            var row = Int(AttrLocal(reader, "Row"));
            var column = Int(AttrLocal(reader, "Column"));
            var timePoint = Int(AttrLocal(reader, "TimePoint"));
            var field = Int(AttrLocal(reader, "FieldIndex"));
            var z = Int(AttrLocal(reader, "ZIndex"));
            var channel = Int(AttrLocal(reader, "Ch"));
            var x = Double(AttrLocal(reader, "X"));
            var y = Double(AttrLocal(reader, "Y"));
            var zMicron = AttrLocal(reader, "Z");
            var time = ParseTime(AttrLocal(reader, "Time"));

            // Reads the file name and moves the reader past the record.
            var fileName = reader.ReadElementContentAsString().Trim();

            // The type check comes after the content read so the reader has already advanced when
            // the record is skipped.
            if (!type.Equals("IMG", StringComparison.OrdinalIgnoreCase))
            {
                skippedType++;
                continue;
            }

            if (!onDisk.Contains(fileName))
            {
                missing++;
                continue;
            }

            // Keyed on Z as well, so each plane of a z-stack is kept once.
            if (!seen.Add((row, column, timePoint, field, z, channel)))
            {
                duplicates++;
                continue;
            }

            // ZUm is null only when the Z attribute is absent; an unparseable value becomes 0.
            records.Add(new Record(fileName, row, column, timePoint, field, z, channel,
                x, y, zMicron.Length > 0 ? Double(zMicron) : null, time));
        }

        if (missing > 0)
            notes.Add($"{missing} images listed in {DataFileName} are not on disk.");
        if (skippedType > 0)
            notes.Add($"Ignored {skippedType} non-image records (e.g. ERR) in {DataFileName}.");
        if (duplicates > 0)
            notes.Add($"Ignored {duplicates} records that repeat a well/field/z/channel.");

        return records;
    }

    /// <summary>
    /// Returns the settings Channel elements keyed by Ch, and fills lightSources with
    /// name-to-wavelength entries.
    /// </summary>
    private static Dictionary<int, XElement> ReadProtocolChannels(string folder,
        string settingFileName, out Dictionary<string, double> lightSources)
    {
        lightSources = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        var protocolPath = string.IsNullOrWhiteSpace(settingFileName)
            ? null
            : Path.Combine(folder, settingFileName);

        // If the named file is absent, the first .mes found is used; EnumerateFiles gives no
        // defined order.
        if (protocolPath == null || !File.Exists(protocolPath))
        {
            protocolPath = Directory.EnumerateFiles(folder, "*.mes", VendorPlateMetadata.TopLevelAnyCase)
                .FirstOrDefault();
        }

        // With no settings file, channels get fallback names, 0 excitation and no objective data.
        if (protocolPath == null)
            return new Dictionary<int, XElement>();

        var root = XDocument.Load(protocolPath).Root!;
        // Searches at any depth. Non-positive wavelengths are skipped, and TryAdd keeps the first
        // wavelength for each name, ignoring case.
        foreach (var element in root.Descendants().Where(e => e.Name.LocalName == "LightSource"))
        {
            var wavelength = Double(Attr(element, "WaveLength"));
            if (wavelength > 0)
                lightSources.TryAdd(Attr(element, "Name"), wavelength);
        }

        // Excitation lives on LightSource elements and is named by the channel block's
        // <LightSourceName>.
        return root.Descendants()
            .Where(e => e.Name.LocalName == "Channel" && Attr(e, "Ch").Length > 0)
            .GroupBy(e => Int(Attr(e, "Ch")))
            .ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Takes the product file name from the detail record's MeasurementSamplePlate block;
    /// plateBlock may be null, which Attr turns into "".
    /// </summary>
    private static void ApplyPlateProduct(VendorPlate plate, string folder, XElement detail)
    {
        var plateBlock = detail.Elements().FirstOrDefault(e => e.Name.LocalName == "MeasurementSamplePlate");
        var wellPlateProductFileName = Attr(plateBlock, "WellPlateProductFileName");
        var wppPath = string.IsNullOrWhiteSpace(wellPlateProductFileName)
            ? null
            : Path.Combine(folder, wellPlateProductFileName);

        // The plate product named in the detail record, or else any .wpp in the folder.
        if (wppPath == null || !File.Exists(wppPath))
        {
            wppPath = Directory.EnumerateFiles(folder, "*.wpp", VendorPlateMetadata.TopLevelAnyCase)
                .FirstOrDefault();
        }

        if (wppPath == null)
            return;

        var geometry = XDocument.Load(wppPath).Root!;

        // Uses "Manufacturer Name" trimmed; when both are empty, the file name without its
        // extension.
        plate.PlateTypeName = FirstNonEmpty(
            $"{Attr(geometry, "Manufacturer")} {Attr(geometry, "Name")}".Trim(),
            Path.GetFileNameWithoutExtension(wppPath));
        var columnPitch = Double(Attr(geometry, "ColumnPitch"));
        var rowPitch = Double(Attr(geometry, "RowPitch"));
        var leftMargin = Double(Attr(geometry, "LeftMargin"));
        var topMargin = Double(Attr(geometry, "TopMargin"));

        // Geometry is copied only when all four values are positive; otherwise plate keeps the
        // values it already holds.
        if (columnPitch > 0 && rowPitch > 0 && leftMargin > 0 && topMargin > 0)
        {
            plate.WellPitchXMm = columnPitch;
            plate.WellPitchYMm = rowPitch;
            plate.TopLeftWellCenterXMm = leftMargin;
            plate.TopLeftWellCenterYMm = topMargin;
        }
    }

    /// <summary>
    /// Takes the first run of digits, so "BP525/50" gives 525, "52.5" gives 52, and text without
    /// digits gives 0.
    /// </summary>
    private static double ParseFilterCentre(string acquisition)
    {
        var number = new string(acquisition
            .SkipWhile(c => !char.IsDigit(c))
            .TakeWhile(char.IsDigit)
            .ToArray());
        return number.Length > 0 ? Double(number) : 0;
    }

    /// <summary>
    /// Matches by local name regardless of namespace and trims the value; a null element or a
    /// missing attribute gives "".
    /// </summary>
    private static string Attr(XElement? element, string localName) =>
        element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value.Trim() ?? "";

    /// <summary>
    /// Scans the attributes by local name and always returns the reader to the element, which the
    /// later content read requires.
    /// </summary>
    private static string AttrLocal(XmlReader reader, string localName)
    {
        if (!reader.HasAttributes)
            return "";

        for (var i = 0; i < reader.AttributeCount; i++)
        {
            reader.MoveToAttribute(i);
            if (reader.LocalName == localName)
            {
                var value = reader.Value;
                reader.MoveToElement();
                return value.Trim();
            }
        }

        reader.MoveToElement();
        return "";
    }

    /// <summary>
    /// Uses the invariant culture, and failure yields 0, so callers read 0 as absent.
    /// </summary>
    private static int Int(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static double Double(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Text without an offset is taken as UTC, and the result is in UTC; unparseable text gives
    /// null.
    /// </summary>
    private static DateTime? ParseTime(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var v)
            ? v.UtcDateTime
            : null;

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or "" when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
}
