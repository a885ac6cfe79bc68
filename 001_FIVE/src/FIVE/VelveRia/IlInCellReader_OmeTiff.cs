using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia
{
    /// <summary>
    /// The OME-XML a file documents, one document per source file. A binary-only OME-TIFF names its
    /// metadata in BinaryOnly/MetadataFile: a .companion.ome that carries the images, while their
    /// TiffData elements point the planes back at the files holding the pixels.
    /// </summary>
    internal sealed class OmeDocument
    {
        public string MetadataPath { get; private init; } = "";
        public string BaseDir { get; private init; } = "";
        public string Uuid { get; private init; } = "";
        public string? SourceTiff { get; private init; }
        public XElement Root { get; private init; } = null!;
        private readonly Dictionary<string, OmeImage?> _images = new(StringComparer.Ordinal);
        private Dictionary<string, XElement>? _imageElements;
        private HashSet<string>? _filesInBaseDir;

        public IEnumerable<XElement> Plates => Root.Elements().Where(e => e.Name.LocalName == "Plate");

        public static OmeDocument Load(string metadataPath) => Load(Path.GetFullPath(metadataPath), followBinaryOnly: true);

        private static OmeDocument Load(string path, bool followBinaryOnly)
        {
            bool isCompanion = OmeTiffPlateReader.IsCompanionName(path);
            string xml = isCompanion ? File.ReadAllText(path) : TiffStructure.ReadFirstDescription(path);
            if (string.IsNullOrWhiteSpace(xml))
                throw new InvalidDataException($"'{Path.GetFileName(path)}' has no OME-XML.");

            XDocument document;
            using (var reader = XmlReader.Create(new StringReader(xml.Trim()), OmeTiffPlateReader.SafeXml))
            {
                document = XDocument.Load(reader);
            }

            XElement? root = document.Root;
            if (root?.Name.LocalName != "OME")
                throw new InvalidDataException($"'{Path.GetFileName(path)}' does not hold OME-XML.");

            // Child returns null when BinaryOnly is absent; Attr is given that null and has to
            // yield an empty string, which leaves metadataFile empty and skips the redirect.
            string metadataFile = OmeTiffPlateReader.Attr(OmeTiffPlateReader.Child(root, "BinaryOnly")!, "MetadataFile");
            // The redirect is only followed when this XML carries no Image of its own, and only
            // one step deep: the linked file is loaded with followBinaryOnly false, so a companion
            // that points on again cannot loop.
            if (followBinaryOnly && metadataFile.Length > 0
                && !root.Elements().Any(e => e.Name.LocalName == "Image"))
            {
                string linked = Path.GetFullPath(Path.Combine(
                    Path.GetDirectoryName(path) ?? "",
                    OmeTiffPlateReader.NormalizeSeparators(metadataFile)));
                if (File.Exists(linked))
                    return Load(linked, followBinaryOnly: false);
                throw new InvalidDataException(
                    $"'{Path.GetFileName(path)}' points to metadata file '{metadataFile}', which is missing.");
            }

            return new OmeDocument
            {
                MetadataPath = path,
                BaseDir = Path.GetDirectoryName(path) ?? "",
                SourceTiff = isCompanion ? null : path,
                Uuid = OmeTiffPlateReader.Attr(root, "UUID"),
                Root = root,
            };
        }

        public OmeImage? Image(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            if (_images.TryGetValue(id, out OmeImage? image))
                return image;

            // First occurrence wins, so duplicate IDs elsewhere in the document change nothing that is served.
            _imageElements ??= Root.Elements().Where(e => e.Name.LocalName == "Image")
                .GroupBy(e => OmeTiffPlateReader.Attr(e, "ID"), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            image = _imageElements.TryGetValue(id, out XElement? element) ? Parse(element) : null;
            // A missing or unparsable image is cached as null too, so asking for it again does no
            // new parsing.
            _images[id] = image;
            return image;
        }

        private OmeImage? Parse(XElement element)
        {
            XElement? pixels = OmeTiffPlateReader.Child(element, "Pixels");
            if (pixels == null)
                return null;

            string order = OmeTiffPlateReader.Attr(pixels, "DimensionOrder");
            if (!IsValidOrder(order))
                order = "XYZCT";

            // Sizes below 1 or missing are raised to 1 so that the plane count and the divisions
            // in MapPlanes never see zero.
            int sizeZ = Math.Max(1, OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(pixels, "SizeZ")));
            int sizeT = Math.Max(1, OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(pixels, "SizeT")));
            int sizeC = Math.Max(1, OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(pixels, "SizeC")));
            List<XElement> channels = OmeTiffPlateReader.Children(pixels, "Channel").ToList();
            int samplesPerPixel = channels.Count > 0
                ? Math.Max(1, OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(channels[0], "SamplesPerPixel")))
                : 1;
            // RGB channels are stored interleaved in one plane, but every downstream consumer expects
            // a gray plane per channel. SizeC counts samples; divide it for exported RGB TIFFs instead
            // of exposing phantom channels.
            int sizeChannels = samplesPerPixel > 1 && sizeC % samplesPerPixel == 0
                ? sizeC / samplesPerPixel
                : sizeC;

            var planeElements = new Dictionary<(int z, int c, int t), XElement>();
            foreach (XElement plane in OmeTiffPlateReader.Children(pixels, "Plane"))
            {
                // TryAdd keeps the first Plane element for each (z, c, t), so a repeated plane is
                // ignored. The indices are the raw ones from the XML, with no shift applied for
                // counting from 1.
                planeElements.TryAdd(
                    (OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(plane, "TheZ")),
                     OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(plane, "TheC")),
                     OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(plane, "TheT"))),
                    plane);
            }

            XElement? acquisitionDate = OmeTiffPlateReader.Child(element, "AcquisitionDate");
            var image = new OmeImage
            {
                Id = OmeTiffPlateReader.Attr(element, "ID"),
                Element = element,
                Pixels = pixels,
                Order = order,
                SizeX = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(pixels, "SizeX")),
                SizeY = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(pixels, "SizeY")),
                SizeZ = sizeZ,
                SizeC = sizeChannels,
                SizeT = sizeT,
                PixelType = OmeTiffPlateReader.Attr(pixels, "Type"),
                SignificantBits = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(pixels, "SignificantBits")),
                PixelWidthUm = OmeTiffPlateReader.Attr(pixels, "PhysicalSizeX").Length > 0
                    ? OmeTiffPlateReader.Length(pixels, "PhysicalSizeX", 0) : 0,
                PixelHeightUm = OmeTiffPlateReader.Attr(pixels, "PhysicalSizeY").Length > 0
                    ? OmeTiffPlateReader.Length(pixels, "PhysicalSizeY", 0) : 0,
                Acquired = DateTimeOffset.TryParse(
                    acquisitionDate?.Value.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset acquired)
                        ? acquired.UtcDateTime : null,
                Channels = channels,
                PlaneElements = planeElements,
            };
            OmePlaneRef[]? planes = MapPlanes(pixels, order, sizeZ, sizeChannels, sizeT);
            if (planes is null)
                return null;   // a TiffData declaring no planes
            image.Planes = planes;
            return image;
        }

        /// <summary>
        /// The file each plane's pixels live in, and at which IFD. No TiffData means one plane per
        /// IFD in the file this XML accompanies.
        /// </summary>
        private OmePlaneRef[]? MapPlanes(XElement pixels, string order, int sizeZ, int sizeC, int sizeT)
        {
            long zcPlanes = (long)sizeZ * sizeC;
            // Checking against Array.MaxLength divided by sizeT keeps the product from overflowing
            // int before the cast on the next line. Every size is at least 1 here, so the division
            // is safe; 2000 Z by 4 C by 300 T gives 2,400,000 planes, which is allowed.
            if (zcPlanes > Array.MaxLength / sizeT)
                throw new InvalidDataException(
                    $"Image declares {sizeZ} x {sizeC} x {sizeT} planes, more than can be held.");
            int total = (int)(zcPlanes * sizeT);
            var planes = new OmePlaneRef[total];
            var covered = new bool[total];
            List<XElement> tiffData = OmeTiffPlateReader.Children(pixels, "TiffData").ToList();
            if (tiffData.Count == 0)
            {
                // With no TiffData, plane n is IFD n of the TIFF holding this XML. SourceTiff is
                // null when the XML came from a companion file, so these references then carry no
                // file.
                for (int plane = 0; plane < total; plane++)
                    planes[plane] = new OmePlaneRef(SourceTiff!, plane);
                return planes;
            }

            // FirstZ/FirstC/FirstT may count planes from 1 instead of 0: an index at or past its size,
            // before any zero was seen, marks that dimension as counted from 1.
            bool? zOneBased = null, cOneBased = null, tOneBased = null;
            foreach (XElement data in tiffData)
            {
                int firstC0 = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "FirstC"));
                int firstT0 = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "FirstT"));
                int firstZ0 = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "FirstZ"));
                // A dimension is marked as counted from 1 only while still undecided, so a later
                // out-of-range index cannot flip a dimension already settled by a zero, while a
                // later zero does settle it as counted from 0. With SizeC 2 and FirstC values 1
                // and 2, the 2 marks C as counted from 1 and both shift down to 0 and 1.
                if (firstC0 >= sizeC && cOneBased is null) cOneBased = true;
                else if (firstC0 == 0) cOneBased = false;
                if (firstZ0 >= sizeZ && zOneBased is null) zOneBased = true;
                else if (firstZ0 == 0) zOneBased = false;
                if (firstT0 >= sizeT && tOneBased is null) tOneBased = true;
                else if (firstT0 == 0) tOneBased = false;
                if (firstC0 == 0 && firstZ0 == 0 && firstT0 == 0)
                    break;   // each dimension is triggered on its own, so (0,0,0) settles all three
            }

            foreach (XElement data in tiffData)
            {
                int ifd0 = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "IFD"));
                string countText = OmeTiffPlateReader.Attr(data, "PlaneCount");
                int firstC = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "FirstC"));
                int firstT = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "FirstT"));
                int firstZ = OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(data, "FirstZ"));
                if (cOneBased == true) firstC--;
                if (zOneBased == true) firstZ--;
                if (tOneBased == true) firstT--;
                if (firstZ < 0 || firstC < 0 || firstT < 0
                    || firstZ >= sizeZ || firstC >= sizeC || firstT >= sizeT)
                {
                    // An index outside the image, even after the shift, stops the mapping; planes
                    // not yet covered keep the default OmePlaneRef, whose File is null.
                    break;
                }

                int plane = PlaneIndex(order, sizeZ, sizeC, sizeT, firstZ, firstC, firstT);
                int count = countText.Length == 0 ? 1 : OmeTiffPlateReader.Int(countText);
                // A PlaneCount of 0 makes the whole image unreadable: Parse returns null for it
                // instead of handing out a partial plane map.
                if (count == 0)
                    return null;

                string? file = ResolveTiffDataFile(data);
                // The loop stops at total, so a PlaneCount running past the end of the stack fills
                // only the planes that exist. Writing covered marks these planes as owned by an
                // explicit element, so a later element without PlaneCount stops its run here.
                for (int i = 0; i < count && plane + i < total; i++)
                    (planes[plane + i], covered[plane + i]) = (new OmePlaneRef(file!, ifd0 + i), true);

                // With no PlaneCount, an element at plane 0 IFD 0 followed by one at plane 5 fills
                // planes 1 to 4 with IFDs 1 to 4 of the same file. Order matters here: a plane
                // that a later element claims is overwritten by it.
                if (countText.Length == 0)
                {
                    // No PlaneCount: this element's IFD runs on through however many planes follow
                    // in the same file, across Z, C and T, until the next element.
                    for (int next = plane + 1; next < total && !covered[next]; next++)
                        planes[next] = new OmePlaneRef(file!, planes[next - 1].Ifd + 1);
                }
            }
            return planes;
        }

        /// <summary>
        /// A TiffData names its file either by its UUID's FileName, resolved against the metadata
        /// file's own folder, or by the UUID alone. Without a UUID element the planes live in the file
        /// holding this XML; a UUID that matches neither resolves to no file.
        /// </summary>
        private string? ResolveTiffDataFile(XElement tiffData)
        {
            XElement? uuid = OmeTiffPlateReader.Child(tiffData, "UUID");
            if (uuid == null)
                return SourceTiff;

            string fileName = OmeTiffPlateReader.Attr(uuid, "FileName");
            if (fileName.Length > 0)
            {
                string relative = OmeTiffPlateReader.NormalizeSeparators(fileName);
                string resolved = Path.GetFullPath(Path.Combine(BaseDir, relative));
                if (Exists(resolved))
                    return resolved;
                // If the path as written is not found, the bare file name is tried in the metadata
                // folder, which covers data files that were moved next to the metadata.
                resolved = Path.Combine(BaseDir, Path.GetFileName(relative));
                if (Exists(resolved))
                    return resolved;
            }

            string id = uuid.Value.Trim();
            // With no FileName match, the planes belong to the source TIFF when the UUID matches
            // the document's own UUID, or when the document declares none; the comparison ignores
            // case.
            if (SourceTiff != null && (Uuid.Length == 0 || string.Equals(id, Uuid, StringComparison.OrdinalIgnoreCase)))
                return SourceTiff;
            return null;
        }

        private bool Exists(string path)
        {
            // In the metadata file's own folder one cached listing answers for every data file; a file
            // in another folder is checked directly.
            if (!string.Equals(Path.GetDirectoryName(path), BaseDir, StringComparison.OrdinalIgnoreCase))
                return File.Exists(path);
            // The listing is taken once and reused, so files added to the folder later are not
            // seen by this document.
            _filesInBaseDir ??= Directory.EnumerateFiles(BaseDir, "*", VendorPlateMetadata.TopLevelAnyCase)
                .Select(Path.GetFileName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
            return _filesInBaseDir.Contains(Path.GetFileName(path));
        }

        /// <summary>
        /// A valid DimensionOrder has five letters, starts with XY or YX, and names Z, C and T after them.
        /// </summary>
        private static bool IsValidOrder(string order) =>
            order?.Length == 5
            && (order.StartsWith("XY", StringComparison.Ordinal)
                || order.StartsWith("YX", StringComparison.Ordinal))
            && order.IndexOf('Z') >= 2 && order.IndexOf('C') >= 2 && order.IndexOf('T') >= 2;

        /// <summary>
        /// The plane index of (z, c, t) in a stack stored in the given DimensionOrder.
        /// </summary>
        internal static int PlaneIndex(string order, int sizeZ, int sizeC, int sizeT, int z, int c, int t)
        {
            // DimensionOrder names each axis from the fastest-moving, X and Y first; the rest, from the fastest, give each axis's stride.
            int first = order.IndexOf('Z') - 2, second = order.IndexOf('C') - 2, third = order.IndexOf('T') - 2;
            var size = new int[3];
            var position = new int[3];
            // Index 0 is the fastest axis. For XYCZT with SizeC 3 and SizeZ 4, (z 1, c 2, t 1)
            // gives 2 + 3 × (1 + 4 × 1) = 17.
            size[first] = sizeZ; position[first] = z;
            size[second] = sizeC; position[second] = c;
            size[third] = sizeT; position[third] = t;
            return position[0] + size[0] * (position[1] + size[1] * position[2]);
        }
    }

    internal readonly record struct OmePlaneRef(string File, int Ifd);

    internal sealed class OmeImage
    {
        public string Id { get; init; } = "";
        public XElement Element { get; init; } = null!;
        public XElement Pixels { get; init; } = null!;
        public string Order { get; init; } = "XYZCT";
        public int SizeX { get; init; }
        public int SizeY { get; init; }
        public int SizeZ { get; init; } = 1;
        public int SizeC { get; init; } = 1;
        public int SizeT { get; init; } = 1;
        public string PixelType { get; init; } = "";
        public int SignificantBits { get; init; }
        public double PixelWidthUm { get; init; }
        public double PixelHeightUm { get; init; }
        public DateTime? Acquired { get; init; }
        public List<XElement> Channels { get; init; } = [];
        public OmePlaneRef[] Planes { get; set; } = [];
        /// <summary>Plane elements by (z, c, t): the description and stage position belong to the plane, not the image.</summary>
        public Dictionary<(int z, int c, int t), XElement> PlaneElements { get; init; } = [];

        /// <summary>
        /// Sizes are the image's after dividing out RGB samples, so c counts gray channels, not
        /// samples.
        /// </summary>
        public int PlaneIndex(int z, int c, int t) => OmeDocument.PlaneIndex(Order, SizeZ, SizeC, SizeT, z, c, t);

        public XElement? PlaneElement(int z, int c, int t)
            => PlaneElements.TryGetValue((z, c, t), out XElement? plane) ? plane : null;
    }

    /// <summary>Values read from a TIFF's tags, with the vendor's measurement variables.</summary>
    internal sealed class TiffTagSnapshot
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public double XResolution { get; init; }
        public double YResolution { get; init; }
        public int ResolutionUnit { get; init; }
        public double PixelWidthUm { get; init; }
        public double PixelHeightUm { get; init; }
        public string Description { get; init; } = "";
        public string DateTimeText { get; init; } = "";
        public string ChannelName { get; init; } = "";
        public double? StageXUm { get; init; }
        public double? StageYUm { get; init; }
        public double? FocusZUm { get; init; }
        public double WavelengthNm { get; init; }
        public double ExposureMs { get; init; }
        public int CameraBitDepth { get; init; }
        public int MaxPixel { get; init; }
        public double Magnification { get; init; }
        public string ObjectiveName { get; init; } = "";
        public int BinningX { get; init; }
        public int BinningY { get; init; }
        public int ChipWidth { get; init; }
        public int ChipHeight { get; init; }
        public bool TransmittedLightShutterOpen { get; init; }
        public string IlluminationSetting { get; init; } = "";
    }

    /// <summary>
    /// A recoverable mismatch: the file is correct OME-TIFF, but not the one these vendor conventions
    /// describe. The exception is marked so that a caller can tell it apart from other invalid data.
    /// </summary>
    internal static class OmeTiffNeedsConversion
    {
        private const string Key = "FIVE.OmeTiffNeedsConversion";

        public static InvalidDataException Create(string message)
            => new(message) { Data = { [Key] = true } };

        /// <summary>
        /// Only the marker key is tested, so any exception carrying it counts, whatever its type; a
        /// null exception gives false.
        /// </summary>
        public static bool Is(Exception exception)
            => exception?.Data.Contains(Key) == true;
    }
}
