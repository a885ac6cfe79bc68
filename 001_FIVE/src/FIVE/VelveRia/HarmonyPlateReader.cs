using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Reads a Revvity Harmony measurement from its plain-XML index file
/// (<c>Index.idx.xml</c>).
///
/// Schema:
///  * per image the file carries Row/Col FieldID PlaneID TimepointID
///    ChannelID ChannelName ChannelType IlluminationType URL, ImageSizeX/Y,
///    ImageResolutionX/Y (+ Unit), PositionX/Y/Z (+ Unit),
///    MainExcitationWavelength/MainEmissionWavelength (nm), ExposureTime
///    (+ Unit), BinningX/Y, ObjectiveMagnification, ObjectiveNA,
///    MaxIntensity, OrientationMatrix and AbsTime; per-channel defaults come
///    from the <c>Entry</c> elements.
/// Plate keeps channel-independent settings, including PlateRows/PlateColumns.
/// Time stamps without an offset are taken as UTC.
///
/// Images that repeat a well/field/plane/timepoint/channel are ignored.
/// </summary>
internal static class HarmonyPlateReader
{
    public const string IndexFileName = "Index.idx.xml";

    /// <summary>File name of the legacy index, which only counts inside an <c>Images</c> folder.</summary>
    private const string LegacyIndexFileName = "Index.xml";
    private const string ImagesFolderName = "Images";

    /// <summary>
    /// True when <paramref name="path"/> is a Harmony index:
    /// <c>Index.idx.xml</c>, or a legacy <c>Index.xml</c> inside
    /// an <c>Images</c> folder that sniffs as a Harmony index document.
    /// </summary>
    public static bool IsHarmonyIndexFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var name = Path.GetFileName(path);
        if (name.Equals(IndexFileName, StringComparison.OrdinalIgnoreCase)) return true;
        if (!name.Equals(LegacyIndexFileName, StringComparison.OrdinalIgnoreCase)) return false;

        // Only the immediate parent folder name is checked. A path without a directory gives an
        // empty name, which never matches.
        var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        return IsImagesFolderName(parent) && LooksLikeHarmonyIndex(path);
    }

    /// <summary>
    /// Cached root sniff — only reached for an <c>Index.xml</c> already inside
    /// an <c>Images</c> folder, and only scans far enough to see whether the
    /// root element is <c>EvaluationInputData</c> in a perkinelmer.com/PEHH
    /// namespace. Memoised by path so each index is sniffed at most once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> HarmonyIndexSniff = new(VendorPlateMetadata.PathComparer);

    private static bool LooksLikeHarmonyIndex(string path)
    {
        if (!File.Exists(path)) return false;
        // The existence check is made outside the cache, so a path that is missing now is not
        // stored as false. Any parse failure is cached as false for that path.
        return HarmonyIndexSniff.GetOrAdd(path, static p =>
        {
            try
            {
                using var reader = XmlReader.Create(p, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                });
                // Ignoring the DTD and clearing the resolver means the sniff never fetches
                // external content.
                reader.MoveToContent(); // skips PI/comments to the document element
                return reader.LocalName == "EvaluationInputData"
                    && reader.NamespaceURI.Contains("perkinelmer.com/PEHH", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        });
    }

    /// <summary>True for an (any-case) <c>Images</c> folder.</summary>
    public static bool IsImagesFolderName(string name)
        => string.Equals(name, ImagesFolderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The plate folder the index lives in: the parent when the index sits in an <c>Images</c> folder.</summary>
    public static string ResolvePlateFolder(string indexPath)
    {
        // Trailing separators are trimmed so that GetFileName returns the folder name rather than
        // an empty string.
        var dir = (Path.GetDirectoryName(indexPath) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return IsImagesFolderName(Path.GetFileName(dir)) ? (Path.GetDirectoryName(dir) ?? dir) : dir;
    }

    public static string ResolveImageFolder(string indexPath) => Path.GetDirectoryName(indexPath) ?? "";

    /// <summary>
    /// Plate identity and acquisition stamp from the index — read only up to
    /// the first <c>Wells</c>, <c>Images</c> or <c>Maps</c> element. The stamp
    /// is UTC.
    /// </summary>
    public static (string PlateId, DateTime? Created) PeekHeader(string indexPath)
    {
        var plateId = "";
        DateTime? created = null;
        try
        {
            using var reader = XmlReader.Create(indexPath, ReaderSettings());
            while (reader.Read())
            {
                // A PlateID or start time that appears after the first Wells, Images or Maps
                // element is never seen here.
                if (reader.NodeType != XmlNodeType.Element) continue;
                switch (reader.LocalName)
                {
                    case "Wells":
                    case ImagesFolderName:
                    case "Maps":
                        return (plateId, created);
                    case "PlateID":
                        // The first non-empty PlateID wins. An empty one is consumed, and a later
                        // PlateID can still fill it.
                        if (plateId.Length == 0) plateId = reader.ReadElementContentAsString().Trim();
                        break;
                    case "MeasurementStartTime":
                        if (DateTimeOffset.TryParse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture,
                                                    DateTimeStyles.AssumeUniversal, out var d))
                            created = d.UtcDateTime;
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException) { }
        return (plateId, created);
    }

    public static VendorPlate Read(string indexPath)
    {
        var index = HarmonyIndex.Load(indexPath);
        var imageFolder = ResolveImageFolder(indexPath);

        var plate = new VendorPlate
        {
            Vendor = "Revvity Harmony",
            ApplicationName = string.IsNullOrWhiteSpace(index.Instrument) ? "Harmony" : "Harmony (" + index.Instrument + ")",
            ApplicationVersion = index.SchemaVersion,
            PlateId = FirstNonEmpty(index.PlateValue("PlateID"), index.PlateValue("Name"),
                                    Path.GetFileName(ResolvePlateFolder(indexPath))),
            PlateTypeName = index.PlateValue("PlateTypeName"),
            Uuid = index.PlateValue("MeasurementID"),
            User = index.User,
            ImageFolder = imageFolder,
            Created = ParseTime(index.PlateValue("MeasurementStartTime"))
        };

        // Images come from the image folder — the index lists every image
        // Harmony meant to write, but not always wrote it.
        var onDisk = Directory.Exists(imageFolder)
            ? Directory.EnumerateFiles(imageFolder, "*", SearchOption.TopDirectoryOnly)
                      .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var present = new List<HarmonyImage>(index.Images.Count);
        var missing = 0;
        var missingFile = 0;
        var duplicates = 0;
        // The key leaves out the URL, so two entries pointing at different files for the same slot
        // still count as duplicates. Whichever entry comes first in the index is the one kept.
        var seen = new HashSet<(int Row, int Column, int Field, int Plane, int Time, int Channel)>();
        foreach (var image in index.Images)
        {
            // The empty-URL check runs before the disk check so that entries Harmony never wrote
            // are counted separately from files that were written and later went missing.
            if (string.IsNullOrWhiteSpace(image.Url)) { missing++; continue; }
            // Only the file name is compared, case-insensitively, against the top level of the
            // image folder. Any directory part of the URL is ignored.
            if (!onDisk.Contains(Path.GetFileName(image.Url))) { missingFile++; continue; }
            if (!seen.Add((image.Row, image.Column, image.Field, image.Plane, image.TimePoint, image.ChannelId)))
            {
                duplicates++;
                continue;
            }
            present.Add(image);
        }
        if (missing > 0) plate.Notes.Add($"{missing} index entries have no image file (Harmony listed them but wrote no image).");
        if (missingFile > 0) plate.Notes.Add($"{missingFile} images listed in the index are not on disk.");
        if (duplicates > 0) plate.Notes.Add($"Ignored {duplicates} index entries that repeat a well/field/plane/timepoint/channel.");
        if (present.Count == 0)
            throw new InvalidDataException($"'{Path.GetFileName(indexPath)}' lists no images that exist in '{imageFolder}'.");

        // One plane per field: the middle plane.
        var planeIds = present.Select(i => i.Plane).Distinct().OrderBy(p => p).ToList();
        // For an even count this picks the lower of the two middle planes. For example, planes
        // 1..4 give index (4-1)/2 = 1, so plane 2 is used. A single plane gives index 0.
        var plane = planeIds[(planeIds.Count - 1) / 2];
        if (planeIds.Count > 1)
        {
            plate.Notes.Add($"The measurement has {planeIds.Count} planes per field; Five loads plane {plane} (the middle plane) only.");
            // The duplicate check has already run with Plane in its key, so after this filter each
            // well/field/timepoint/channel appears at most once.
            present = [.. present.Where(i => i.Plane == plane)];
        }

        // Channels in Harmony's own ChannelID numbering — Five channel
        // indices are 0-based, so remap through the sorted set.
        var channelIds = present.Select(i => i.ChannelId).Distinct().OrderBy(c => c).ToList();
        var channelIndex = channelIds.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
        var timePoints = present.Select(i => i.TimePoint).Distinct().OrderBy(t => t).ToList();
        var timePointIndex = timePoints.Select((t, i) => (t, i)).ToDictionary(p => p.t, p => p.i);
        plate.TimePointCount = timePoints.Count;

        // Pixel size and dimensions come from the first channel's images:
        // Harmony usually keeps them uniform across channels.
        var first = present.First(i => i.ChannelId == channelIds[0]);
        plate.PixelWidthUm   = first.ResolutionXUm;
        // A missing Y resolution falls back to X, which assumes square pixels. There is no such
        // fallback for X, and the check below rejects a plate where X is missing.
        plate.PixelHeightUm  = first.ResolutionYUm > 0 ? first.ResolutionYUm : first.ResolutionXUm;
        plate.ImageWidth     = first.SizeX;
        plate.ImageHeight    = first.SizeY;
        plate.Binning        = first.Binning;
        // The maximum intensity is taken over all channels, not only the first. Each value is
        // already clamped to 0..65535.
        plate.MaxIntensity   = present.Max(i => i.MaxIntensity);
        plate.Magnification  = first.Magnification;
        plate.ObjectiveName  = first.Magnification > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{first.Magnification:0.##}x")
              + (first.NumericalAperture > 0 ? string.Create(CultureInfo.InvariantCulture, $" NA {first.NumericalAperture:0.##}") : "")
            : "";
        if (plate.PixelWidthUm <= 0 || plate.ImageWidth <= 0 || plate.ImageHeight <= 0)
            throw new InvalidDataException($"'{Path.GetFileName(indexPath)}' has no ImageResolutionX/ImageSizeX for channel {channelIds[0]}.");
        // Only X resolution is compared, with a 1 % tolerance. A Y difference alone does not
        // produce this note.
        if (present.Any(i => Differs(i.ResolutionXUm, plate.PixelWidthUm) || i.SizeX != plate.ImageWidth || i.SizeY != plate.ImageHeight))
            plate.Notes.Add("Channels differ in pixel size or image size; Five uses the first channel's calibration for the whole plate.");

        foreach (var id in channelIds)
        {
            var image = present.First(i => i.ChannelId == id);
            plate.Channels.Add(new VendorChannel
            {
                Index           = channelIndex[id],
                Name            = FirstNonEmpty(image.ChannelName, "Ch" + id.ToString(CultureInfo.InvariantCulture)),
                ExcitationNm    = image.ExcitationNm,
                EmissionNm      = image.EmissionNm,
                ExposureMs      = image.ExposureMs,
                TransmittedLight = image.TransmittedLight
            });
        }

        // Rows/columns: the file declares the plate face and images cannot
        // exceed it; take whichever is larger in case of a stale declaration.
        plate.Rows    = Math.Max(index.PlateInt("PlateRows"),    present.Max(i => i.Row));
        // An index that declares no plate size gives 0, so the highest occupied row and column are
        // used instead.
        plate.Columns = Math.Max(index.PlateInt("PlateColumns"), present.Max(i => i.Column));

        // PositionX/PositionY are each field's offset from its well centre;
        // the axis orientation comes from the first image's OrientationMatrix.
        var (xSign, ySign) = first.AxisSigns;
        // These are read from the plate after pixel size and image size are assigned, on the
        // assumption that the plate derives field size from them.
        var (fieldWidth, fieldHeight) = (plate.FieldWidthUm, plate.FieldHeightUm);

        foreach (var image in present)
        {
            // The well centre depends on the final Rows/Columns, so this loop must run after they
            // are set.
            var (wellCenterX, wellCenterY) = MicroplateGeometry.WellCenterUm(plate.Rows, plate.Columns, image.Row, image.Column);
            var cx = xSign * image.PositionXUm;
            var cy = ySign * image.PositionYUm;

            // Field centre = well centre + own offset; corner = centre -
            // half a field.
            plate.Images.Add(new VendorImage
            {
                FileName  = Path.GetFileName(image.Url),
                Guid      = image.Id,
                Row       = image.Row,
                Column    = image.Column,
                // Harmony's FieldID is 1-based.
                Field     = image.Field - 1,
                Channel   = channelIndex[image.ChannelId],
                TimePoint = timePointIndex[image.TimePoint],
                PlateXUm  = wellCenterX + cx - fieldWidth / 2.0,
                PlateYUm  = wellCenterY + cy - fieldHeight / 2.0,
                OffsetFromWellCenterXUm = cx,
                OffsetFromWellCenterYUm = cy,
                FocusZUm  = image.FocusZUm,
                ExposureMs = image.ExposureMs > 0 ? image.ExposureMs : null,
                TimestampSec = image.AbsoluteTime is { } t ? (t - DateTime.UnixEpoch).TotalSeconds : null
            });
        }

        return plate;
    }

    // --- index model ---------------------------------------------------

    private static XmlReaderSettings ReaderSettings() => new()
    {
        DtdProcessing  = DtdProcessing.Prohibit,
        IgnoreWhitespace = true,
        IgnoreComments = true,
        XmlResolver    = null
    };

    /// <summary>True when both values are set and differ by more than 1 %.</summary>
    private static bool Differs(double a, double b)
        => a > 0 && b > 0 && Math.Abs(a - b) / Math.Max(a, b) > 0.01;

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>Parses a time stamp to UTC; a stamp without an offset is taken as UTC.</summary>
    private static DateTime? ParseTime(string text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.UtcDateTime
            : null;

    /// <summary>The parsed <c>Index.idx.xml</c>.</summary>
    private sealed class HarmonyIndex
    {
        public string SchemaVersion { get; private set; } = "";
        public string User { get; private set; } = "";
        public string Instrument { get; private set; } = "";
        public Dictionary<string, string> Plate { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Per-channel defaults keyed by ChannelID (FlatfieldProfile excluded).</summary>
        public Dictionary<int, Dictionary<string, XElement>> ChannelDefaults { get; } = [];
        public List<HarmonyImage> Images { get; } = [];

        public string PlateValue(string key) => Plate.TryGetValue(key, out var v) ? v : "";

        public int PlateInt(string key) => int.TryParse(PlateValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Streams the index, keeping only the scalar elements of <c>Plate</c>,
        /// the channel <c>Entry</c> defaults and the <c>Image</c> rows —
        /// <c>Wells</c> can run to tens of thousands of elements and is never
        /// consulted.
        /// </summary>
        public static HarmonyIndex Load(string path)
        {
            var index = new HarmonyIndex();
            using var reader = XmlReader.Create(path, ReaderSettings());
            reader.MoveToContent();
            if (reader.LocalName != "EvaluationInputData")
                throw new InvalidDataException($"'{Path.GetFileName(path)}' is not a Harmony index (root is <{reader.LocalName}>).");
            var ns = reader.NamespaceURI ?? "";
            // The schema version is taken as the last path segment of the root namespace. A
            // namespace with no '/' yields the whole string.
            index.SchemaVersion = ns.Length > 0 ? ns[(ns.LastIndexOf('/') + 1)..] : "";

            // Without this Read the loop would reach the root element and treat it as an unknown
            // element.
            reader.Read(); // into EvaluationInputData's content
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                switch (reader.LocalName)
                {
                    case "User" when reader.Depth == 1:
                        index.User = reader.ReadElementContentAsString().Trim();
                        break;
                    case "InstrumentType" when reader.Depth == 1:
                        index.Instrument = reader.ReadElementContentAsString().Trim();
                        break;
                    case "Plate":
                        // XNode.ReadFrom leaves the reader on the node after Plate, so no further
                        // Read is needed here. Nested elements and Well are dropped, and the first
                        // occurrence of a name wins.
                        foreach (var e in ((XElement)XNode.ReadFrom(reader)).Elements()
                                                .Where(e => !e.HasElements && e.Name.LocalName != "Well"))
                            index.Plate.TryAdd(e.Name.LocalName, e.Value.Trim());
                        break;
                    case "Wells":
                        // Skip moves past the whole Wells subtree without building it.
                        reader.Skip();
                        break;
                    case "Entry":
                    {
                        // An Entry without a parsable ChannelID is consumed and discarded. A
                        // repeated ChannelID merges into the existing defaults, and earlier values
                        // win.
                        var entry = (XElement)XNode.ReadFrom(reader);
                        if (!int.TryParse((string?)entry.Attribute("ChannelID"), NumberStyles.Integer,
                                          CultureInfo.InvariantCulture, out var channelId)) break;
                        if (!index.ChannelDefaults.TryGetValue(channelId, out var defaults))
                            index.ChannelDefaults[channelId] = defaults = new Dictionary<string, XElement>(StringComparer.Ordinal);
                        foreach (var e in entry.Elements().Where(e => e.Name.LocalName != "FlatfieldProfile"))
                            defaults.TryAdd(e.Name.LocalName, e);
                        break;
                    }
                    // Depth 2 limits this to Image rows directly under a top-level Images element.
                    // Image elements at any other depth fall through to the default branch.
                    case "Image" when reader.Depth == 2:
                        index.Images.Add(new HarmonyImage((XElement)XNode.ReadFrom(reader), index.ChannelDefaults));
                        break;
                    default:
                        reader.Read();
                        break;
                }
            }
            return index;
        }
    }

    /// <summary>
    /// One field of view: the image row overlaid on its channel's Entry
    /// defaults (the image's own elements win).
    /// </summary>
    private sealed class HarmonyImage
    {
        public string Id { get; }
        public string Url { get; }
        public int Row { get; }
        public int Column { get; }
        public int Field { get; }
        public int Plane { get; }
        public int TimePoint { get; }
        public int ChannelId { get; }
        public string ChannelName { get; }
        public double ResolutionXUm { get; }
        public double ResolutionYUm { get; }
        public int SizeX { get; }
        public int SizeY { get; }
        public string Binning { get; }
        public int MaxIntensity { get; }
        public double PositionXUm { get; }
        public double PositionYUm { get; }
        public double? FocusZUm { get; }
        public double ExcitationNm { get; }
        public double EmissionNm { get; }
        public double Magnification { get; }
        public double NumericalAperture { get; }
        public double ExposureMs { get; }
        public DateTime? AbsoluteTime { get; }
        /// <summary>±1 per axis from OrientationMatrix.</summary>
        public (double X, double Y) AxisSigns { get; }
        public bool TransmittedLight { get; }

        public HarmonyImage(XElement element, IReadOnlyDictionary<int, Dictionary<string, XElement>> channelDefaults)
        {
            var fields = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var e in element.Elements())
                fields.TryAdd(e.Name.LocalName, e);
            // ChannelID is read before the defaults are merged because it selects which Entry to
            // merge. TryAdd then lets the image's own elements override the channel defaults.
            ChannelId = Int(fields, "ChannelID", 1);
            if (channelDefaults.TryGetValue(ChannelId, out var defaults))
                foreach (var (name, value) in defaults)
                    fields.TryAdd(name, value);

            Id = Text(fields, "id");
            Url = Text(fields, "URL");
            Row = Int(fields, "Row", 0);
            Column = Int(fields, "Col", 0);
            Field = Int(fields, "FieldID", 1);
            Plane = Int(fields, "PlaneID", 1);
            TimePoint = Int(fields, "TimepointID", 0);
            ChannelName = Text(fields, "ChannelName");
            ResolutionXUm = Length(fields, "ImageResolutionX");
            ResolutionYUm = Length(fields, "ImageResolutionY");
            SizeX = Int(fields, "ImageSizeX", 0);
            SizeY = Int(fields, "ImageSizeY", 0);
            Binning = Int(fields, "BinningX", 1).ToString(CultureInfo.InvariantCulture) + " X " + Int(fields, "BinningY", 1).ToString(CultureInfo.InvariantCulture);
            // The value is clamped to the 16-bit range, so a missing or negative value becomes 0.
            MaxIntensity = Math.Clamp(Int(fields, "MaxIntensity", 0), 0, ushort.MaxValue);
            PositionXUm = Length(fields, "PositionX");
            PositionYUm = Length(fields, "PositionY");
            // AbsPositionZ takes precedence over PositionZ. When neither element is present the
            // focus is null, not 0.
            FocusZUm = fields.ContainsKey("AbsPositionZ") ? Length(fields, "AbsPositionZ")
                     : fields.ContainsKey("PositionZ") ? Length(fields, "PositionZ") : null;
            ExcitationNm = Double(fields, "MainExcitationWavelength");
            EmissionNm = Double(fields, "MainEmissionWavelength");
            Magnification = Double(fields, "ObjectiveMagnification");
            NumericalAperture = Double(fields, "ObjectiveNA");
            ExposureMs = Seconds(fields, "ExposureTime") * 1000.0;
            AbsoluteTime = ParseTime(Text(fields, "AbsTime"));
            AxisSigns = ParseOrientation(Text(fields, "OrientationMatrix"));
            TransmittedLight = Text(fields, "IlluminationType").Equals("Transmitted", StringComparison.OrdinalIgnoreCase)
                            || Text(fields, "ChannelType").Equals("Brightfield", StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(Dictionary<string, XElement> fields, string key)
            => fields.TryGetValue(key, out var v) ? v.Value.Trim() : "";

        private static int Int(Dictionary<string, XElement> fields, string key, int fallback)
            => int.TryParse(Text(fields, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private static double Double(Dictionary<string, XElement> fields, string key)
            => double.TryParse(Text(fields, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>Length in µm, honouring the element's Unit attribute (metres when unset).</summary>
        private static double Length(Dictionary<string, XElement> fields, string key)
        {
            if (!fields.TryGetValue(key, out var e)) return 0;
            var value = Double(fields, key);
            // A Length element without a Unit attribute is read as metres, so a bare "0.000325"
            // becomes 325 µm.
            var unit = (string?)e.Attribute("Unit") ?? "m";
            return value * TiffTagReader.UnitToMicrons(unit);
        }

        /// <summary>Duration in seconds, honouring the element's Unit attribute (seconds when unset).</summary>
        private static double Seconds(Dictionary<string, XElement> fields, string key)
        {
            if (!fields.TryGetValue(key, out var e)) return 0;
            var value = Double(fields, key);
            // An unrecognised Unit is treated as seconds. For example, "20" with Unit "ms" gives
            // 0.02 s, which the caller turns into 20 ms.
            return ((string?)e.Attribute("Unit") ?? "s").Trim().ToLowerInvariant() switch
            {
                "ms" => value / 1e3,
                "us" or "µs" => value / 1e6,
                _ => value
            };
        }

        /// <summary>(X, Y) axis sign from an '[x1,x2,x3],[y1,y2,y3],[z1,z2,z3]' matrix.</summary>
        private static (double X, double Y) ParseOrientation(string matrix)
        {
            static double Cell(string row, int column)
            {
                var cells = row.Trim('[', ']', ' ').Split(',');
                return column < cells.Length && double.TryParse(cells[column], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            }
            if (string.IsNullOrWhiteSpace(matrix)) return (1, -1);
            // The outer brackets are trimmed first so that splitting on "],[" leaves bare comma
            // lists. Cell still trims stray brackets and spaces in case the separator carries
            // whitespace.
            var rows = matrix.Trim().TrimStart('[').TrimEnd(']').Split("],[");
            // Fewer than two rows means the Y row is absent, so the X sign alone cannot be trusted
            // and both axes fall back to the default.
            if (rows.Length < 2) return (1, -1);
            var x = Cell(rows[0], 0);
            var y = Cell(rows[1], 1);
            // Only the diagonal cells decide the signs. A zero or unparsable X cell counts as
            // positive and a zero Y cell as negative, which matches the (1, -1) default used for a
            // missing matrix. For example, "[1,0,0],[0,-1,0],[0,0,1]" gives (1, -1).
            return (x < 0 ? -1 : 1, y > 0 ? 1 : -1);
        }
    }
}
