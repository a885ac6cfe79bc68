/*
 * Finds and reads CZI microscope acquisitions in a folder by parsing each container's file header,
 * XML metadata segment and subblock directory. MetadataFileForFolder picks the first CZI file by
 * ordinal name that carries the file signature, and caches the pick per folder in a static
 * dictionary that Forget clears. ReadPlate reads every top-level CZI file in that folder and keeps
 * only full-resolution blocks. It groups them into fields by scene and tile, assigns wells and
 * stage positions, and returns a plate whose undecodable compression or pixel type is reported as
 * Problem text instead of an exception. ReadPixels later reopens a file to fetch one block, either
 * raw or through the JPEG XR or Zstandard decoders.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

internal static class CziPlateReader
{
    public const string VendorName = "Zeiss CZI";
    /// <summary>
    /// Keyed by the full folder path without a trailing separator. The value holds the chosen
    /// metadata path, or null, plus the UTC time of the search. Found paths stay until Forget, and
    /// null results are trusted only for NegativeLifetime.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string? Path, DateTime Checked)> FolderMetadata
        = new(VendorPlateMetadata.PathComparer);
    /// <summary>
    /// A folder whose last search found nothing is searched again once that result is older than 30
    /// seconds.
    /// </summary>
    static readonly TimeSpan NegativeLifetime = TimeSpan.FromSeconds(30);
    const string FileSegment = "ZISRAWFILE";
    const string DirectorySegment = "ZISRAWDIRECTORY";
    const string MetadataSegment = "ZISRAWMETADATA";
    /// <summary>
    /// Every segment starts with a 32-byte header whose first 16 bytes are the zero-padded ASCII
    /// id. Offsets below are counted from the segment start, so data begins at byte 32.
    /// </summary>
    const int SegmentHeaderSize = 32;

    /// <summary>
    /// The onMac flag swaps only the first and last step texts; the middle steps are the same on
    /// every platform.
    /// </summary>
    internal static string GetDecompressionInstructions(bool onMac)
    {
        var lines = new[]
        {
            onMac
                ? "Prepare uncompressed CZI copies on a Windows microscope workstation, then copy the folder to your Mac. ZEISS lists Windows/Linux downloads for CZICompress; the command below runs in Windows PowerShell."
                : "Prepare uncompressed CZI copies:",
            "1. Get ZEISS CZICompress: https://github.com/ZEISS/czicompress (command-line tool, Download section). Extract the tool.",
            "2. Create a separate folder, e.g. Plate_Uncompressed. Keep the originals; copies need more disk space.",
            "3. Open PowerShell in the tool folder. Replace the example paths:",
            @".\czicompress.exe --command decompress --input ""C:\Data\Plate\scene.czi"" --output ""C:\Data\Plate_Uncompressed\scene.czi""",
            "Repeat for every CZI file in the acquisition. Keep filenames and put all copies together in the separate folder.",
            onMac
                ? "4. Copy the whole uncompressed folder to your Mac or shared storage. Scan that folder in Five on your Mac and choose Open Scan."
                : "4. Scan that folder in Five and choose Open Scan.",
            "Some codecs may remain compressed. If Five still reports compression, ask the microscope operator for uncompressed CZI files from ZEN, preserving channels, Z slices, timepoints and calibration."
        };
        // Steps are joined with the platform newline so they show as separate lines in a message.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Trailing separators are stripped first. A bare ".czi" is rejected as too short, and names
    /// starting "._" are rejected even with a .czi extension. The extension check ignores case.
    /// </summary>
    public static bool IsCziName(string path)
    {
        var name = SafeFileName(path);
        return name.Length > 4
            && !name.StartsWith("._", StringComparison.Ordinal)
            && name.EndsWith(".czi", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPlateMetadataFile(string path)
    {
        // Blank paths and non-CZI names are rejected before any file system access.
        if (string.IsNullOrWhiteSpace(path) || !IsCziName(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var folder = MetadataFileForFolder(Path.GetDirectoryName(full));
            // True only when the path is the very file MetadataFileForFolder chooses, so in a
            // multi-file folder only the first file by ordinal name qualifies.
            return folder != null && VendorPlateMetadata.PathComparer.Equals(folder, full);
        }
        catch (Exception exception)
        {
            // Any failure is traced and treated as not a metadata file.
            System.Diagnostics.Trace.WriteLine($"[CZI] Could not check {path}: {exception.Message}");
            return false;
        }
    }

    public static string? MetadataFileForFolder(string? folder, IReadOnlyList<string>? files = null)
    {
        // Blank folders are never cached.
        if (string.IsNullOrWhiteSpace(folder)) return null;
        var key = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A cached hit is used if it found a file, or if it found none and is younger than
        // NegativeLifetime.
        if (FolderMetadata.TryGetValue(key, out var cached)
            && (cached.Path != null || DateTime.UtcNow - cached.Checked < NegativeLifetime)) return cached.Path;
        string? found = null;
        try
        {
            // A supplied listing replaces the directory scan; its relative entries are resolved
            // against the folder.
            var candidates = files?.ToList()
                ?? Directory.EnumerateFiles(key, "*", VendorPlateMetadata.TopLevelAnyCase).ToList();
            // Ordinal ordering puts uppercase before lowercase, e.g. "B.czi" comes before "a.czi".
            var file = candidates
                .Where(IsCziName)
                .Select(f => Path.IsPathRooted(f) ? f : Path.Combine(key, f))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .FirstOrDefault();
            // Only the first candidate's header is checked: if it lacks the signature the result
            // is null, even when a later file would pass.
            if (file != null && HasCziHeader(file)) found = Path.GetFullPath(file);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine($"[CZI] Could not search {key}: {exception.Message}");
        }
        // Both hits and misses, including misses caused by an exception, are stored with the
        // current time.
        FolderMetadata[key] = (found, DateTime.UtcNow);
        return found;
    }

    public static void Forget(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        // The key is normalised exactly as in MetadataFileForFolder so that removal matches the
        // cached entry.
        FolderMetadata.TryRemove(
            Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            out _);
    }

    /// <summary>Reads the plate id and acquisition date without decoding images.</summary>
    public static (string PlateId, DateTime? AcquisitionUtc) PeekHeader(string metadataPath)
    {
        // withBlocks false skips the subblock directory, so only the file header and XML are read.
        // A CreationDate without an offset is taken as UTC. An unparsable date still returns an id
        // with a null date; I/O, access, format or XML failures return an empty id and null.
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(metadataPath)) ?? "";
            var file = ReadFile(metadataPath, withBlocks: false);
            DateTime? acquired = DateTimeOffset.TryParse(Text(file.Metadata, "Metadata", "Information", "Document", "CreationDate"),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed.UtcDateTime : null;
            return (PlateIdFor(folder, metadataPath), acquired);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                        or InvalidDataException or XmlException)
        {
            return ("", null);
        }
    }

    /// <summary>
    /// Never returns a plate. It always throws the conversion exception, whose message names the
    /// plate and the CLI command with the default output folder.
    /// </summary>
    public static VendorPlate Read(string metadataPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(metadataPath)) ?? "";
        throw OmeTiffNeedsConversion.Create(
            $"{PlateIdFor(folder, metadataPath)} is a Zeiss CZI plate, which Five cannot open directly. " +
            "Five opens it from a converted copy, " +
            "made once: Open Scan offers to make it, or run FiveAvalonia.Cli convert-plate \"" + folder +
            "\" --output \"" + OmeTiffConverter.DefaultOutputFolder(folder) + "\"");
    }

    /// <summary>
    /// With zero or one CZI file the id is the file name without extension; with more it is the
    /// folder name. E.g. folder "Run7" holding "a.czi" and "b.czi" gives "Run7", and holding only
    /// "a.czi" gives "a".
    /// </summary>
    static string PlateIdFor(string folder, string metadataPath) =>
        Directory.EnumerateFiles(folder, "*", VendorPlateMetadata.TopLevelAnyCase).Count(IsCziName) <= 1
            ? Path.GetFileNameWithoutExtension(metadataPath)
            : Path.GetFileName(folder);

    public static CziPlate ReadPlate(string metadataPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(metadataPath)) ?? "";
        // Same filter and ordinal order as MetadataFileForFolder, so files[0] is the metadata file
        // and its XML supplies image, scaling and channel data for the whole plate.
        var paths = Directory.EnumerateFiles(folder, "*", VendorPlateMetadata.TopLevelAnyCase)
            .Where(IsCziName)
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
            .ToList();
        var files = paths.Select(p => ReadFile(p, withBlocks: true)).ToList();
        var metadataRoot = files[0].Metadata;
        var image = Element(metadataRoot, "Metadata", "Information", "Image");

        // Pyramid levels are ignored; only full-resolution blocks form fields.
        var blocks = files.SelectMany(f => f.Blocks).Where(b => b.IsFullResolution).ToList();
        if (blocks.Count == 0)
            throw new InvalidDataException("'" + Path.GetFileName(metadataPath) +
                "' holds no full-resolution image blocks.");

        string? problem = null;
        // Each undecodable code is listed once, however many blocks use it.
        int[] undecodable = blocks
            .Select(b => b.Compression)
            .Where(c => !IsDecodableCompression(c))
            .Distinct()
            .ToArray();
        var compressed = undecodable.Length > 0;
        if (compressed)
        {
            // E.g. codes 1 and 2 give "compressed with JPEG and LZW, which Five cannot decode
            // yet". When code 4 alone is undecodable, the JPEG XR library is absent, so its
            // missing-library text is used instead.
            problem = "its images are compressed with " + string.Join(" and ", undecodable.Select(CompressionName))
                + (undecodable.All(c => c == 4) ? ", and " + JpegXrDecoder.MissingLibraryText
                                                : ", which Five cannot decode yet");
        }

        var pixelTypes = blocks.Select(b => b.PixelType).Distinct().ToArray();
        // A pixel-type problem is reported only when there is no compression problem. Codes 0 and
        // 1 are Gray8 and Gray16, per PixelTypeName.
        if (problem == null && pixelTypes.Any(p => p != 0 && p != 1))
        {
            problem = "its pixels are " + string.Join(" and ", pixelTypes.Select(PixelTypeName)) +
                "; Five converts 8- and 16-bit gray images";
        }

        // Any Gray16 block makes the whole plate 16-bit.
        int bits = pixelTypes.Contains(1) ? 16 : 8;

        var fields = new List<CziField>();
        foreach (var file in files)
        {
            // Each distinct pair of S and M indices in one file becomes one field, ordered by
            // scene and then tile.
            var scenes = file.Blocks.Where(b => b.IsFullResolution).GroupBy(b => (S: b.Index("S"), M: b.Index("M")));
            foreach (var scene in scenes.OrderBy(g => g.Key.S).ThenBy(g => g.Key.M))
            {
                var field = new CziField { File = file, Scene = scene.Key.S, Tile = scene.Key.M };
                foreach (var block in scene)
                    field.Planes.TryAdd((block.Index("C"), block.Index("Z"), block.Index("T")), block);
                fields.Add(field);
            }
        }

        // The first field's first plane sets the reference size. Fields with any plane of another
        // size are removed and counted.
        int width = fields[0].Planes.Values.First().Width;
        int height = fields[0].Planes.Values.First().Height;
        int dropped = fields.RemoveAll(f => f.Planes.Values.Any(b => b.Width != width || b.Height != height));

        // Wells are assigned before stage positions. AssignWells resets every field to (1, 1) if
        // any field lacks well data.
        bool wells = AssignWells(fields);
        foreach (var field in fields) ReadStagePosition(field);

        // ScalingUm gives 0 for a missing or out-of-range value, and Y falls back to X below.
        double pixel = ScalingUm(metadataRoot, "X");
        double pixelY = ScalingUm(metadataRoot, "Y");
        // ComponentBitCount is kept only within 1 to 16; anything else becomes 0.
        int significantBits = int.TryParse(Text(image, "ComponentBitCount"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var bitCount) ? bitCount : 0;

        int rows, columns;
        // Without wells the plate is a single 1 x 1 position. With wells, StandardPlateFor is
        // given the largest row and column seen.
        if (!wells)
        {
            rows = 1;
            columns = 1;
        }
        else
        {
            var plate = OmeTiffPlateReader.StandardPlateFor(fields.Max(f => f.Row), fields.Max(f => f.Column));
            rows = plate.Rows;
            columns = plate.Columns;
        }

        if (dropped > 0) System.Diagnostics.Trace.WriteLine($"[CZI] Skipped {dropped} field(s) whose tile size differs from {width} x {height}.");

        // Each size is the largest index plus one, so a gap still counts: channel indices {0, 2}
        // give SizeC 3.
        return new CziPlate
        {
            Folder = folder,
            PlateId = PlateIdFor(folder, metadataPath),
            Width = width,
            Height = height,
            BitsPerPixel = bits,
            SignificantBits = significantBits is > 0 and <= 16 ? significantBits : 0,
            SizeC = fields.SelectMany(f => f.Planes.Keys).Max(k => k.C) + 1,
            SizeZ = fields.SelectMany(f => f.Planes.Keys).Max(k => k.Z) + 1,
            SizeT = fields.SelectMany(f => f.Planes.Keys).Max(k => k.T) + 1,
            PixelWidthUm = pixel,
            PixelHeightUm = pixelY > 0 ? pixelY : pixel,
            Rows = rows,
            Columns = columns,
            WellsFromMetadata = wells,
            Channels = ReadChannels(image),
            Fields = fields,
            Problem = problem,
            PreparationInstructions = compressed ? GetDecompressionInstructions(OperatingSystem.IsMacOS()) : null
        };
    }

    /// <summary>
    /// Codes 0, 5 and 6 are always decodable. Code 4 is decodable only when the JPEG XR decoder
    /// reports itself available.
    /// </summary>
    public static bool IsDecodableCompression(int code) => code is 0 or 5 or 6 ||
        (code == 4 && JpegXrDecoder.IsAvailable);

    public static byte[] ReadPixels(CziFile file, CziBlock block, int bytesPerPixel)
    {
        // Each call opens its own read stream with sharing, so calls do not share a file position.
        using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536,
            FileOptions.RandomAccess);
        // The block sizes come from the subblock header that ReadBlockSizes validates.
        var (metadataSize, dataSize) = ReadBlockSizes(stream, block);
        long expected = (long)block.Width * block.Height * bytesPerPixel;
        if (!IsDecodableCompression(block.Compression))
            throw new InvalidDataException("A block in '" + Path.GetFileName(file.Path) + "' is compressed with " +
                CompressionName(block.Compression) + ".");

        // Uncompressed data must hold at least width x height x bytesPerPixel bytes. Only that
        // many bytes are read, and any extra is ignored.
        if (block.Compression == 0 && dataSize < expected)
            throw new InvalidDataException("A block in '" + Path.GetFileName(file.Path) + "' holds " + dataSize +
                " bytes; " + expected + " are needed.");
        // Both sizes must fit in an int because they become array lengths and the decoder's target
        // length.
        if (dataSize > int.MaxValue || expected > int.MaxValue)
            throw new InvalidDataException("A block in '" + Path.GetFileName(file.Path) + "' is too large (" +
                dataSize + " bytes).");

        // Pixel data follows the 32-byte header, an entry area of at least 256 bytes, and the
        // block metadata. E.g. five dimensions give EntrySize 132, and 16 + 132 = 148 is under
        // 256, so data starts at FilePosition + 288 + metadataSize.
        stream.Position = block.FilePosition + SegmentHeaderSize + Math.Max(256, 16 + block.EntrySize) +
            metadataSize;
        if (block.Compression == 0)
        {
            var uncompressed = new byte[expected];
            ReadExactly(stream, uncompressed);
            return uncompressed;
        }

        var data = new byte[dataSize];
        ReadExactly(stream, data);
        string fileName = Path.GetFileName(file.Path);
        // Code 4 goes to the JPEG XR decoder; 5 and 6 both go to DecodeZstd.
        return block.Compression == 4
            ? JpegXrDecoder.Decode(data, block.Width, block.Height, bytesPerPixel, fileName)
            : DecodeZstd(data, block.Compression, (int)expected, bytesPerPixel, fileName);
    }

    internal static byte[] DecodeZstd(byte[] data, int compression, int expected, int bytesPerPixel, string fileName)
    {
        int offset = 0;
        bool preprocessed = false;
        // Only code 6 carries a header. Its first byte is the header length including itself,
        // followed by pairs of chunk id and value. E.g. bytes 03 01 01 give length 3 and chunk 1
        // with value 1, so the data is preprocessed and the payload starts at offset 3. Length 1
        // means no chunks.
        if (compression == 6)
        {
            int headerSize = data.Length == 0 ? 0 : data[0];
            if (headerSize < 1 || headerSize > data.Length)
                throw new InvalidDataException("A Zstandard block in '" + fileName + "' has a damaged header.");
            for (int i = 1; i < headerSize;)
            {
                byte chunk = data[i++];
                // Only chunk id 1 is known, and its value byte must lie inside the header.
                if (chunk != 1 || i >= headerSize)
                    throw new InvalidDataException("A Zstandard block in '" + fileName + "' has an unknown header chunk (" +
                        chunk + ").");
                // The low bit of chunk 1's value marks preprocessed data.
                preprocessed = (data[i++] & 1) != 0;
            }
            offset = headerSize;
        }

        var decoded = new byte[expected];
        int produced;
        try
        {
            using var decompressor = new ZstdSharp.Decompressor();
            // The target buffer is exactly the expected size, and the result must fill it
            // completely.
            produced = decompressor.Unwrap(data.AsSpan(offset), decoded);
        }
        catch (ZstdSharp.ZstdException exception)
        {
            throw new InvalidDataException("A Zstandard block in '" + fileName + "' could not be decompressed: " +
                exception.Message, exception);
        }
        if (produced != expected)
            throw new InvalidDataException("A Zstandard block in '" + fileName + "' holds " + produced +
                " bytes of pixels; " + expected + " are needed.");
        // Preprocessed 16-bit data keeps each pixel's first bytes in the first half and second
        // bytes in the second half. The loop interleaves them, e.g. four bytes a b c d become a c
        // b d. Other cases are returned as decoded.
        if (!preprocessed || bytesPerPixel != 2) return decoded;
        var joined = new byte[expected];
        int half = expected / 2;
        for (int i = 0; i < half; i++)
        {
            joined[2 * i] = decoded[i];
            joined[2 * i + 1] = decoded[half + i];
        }
        return joined;
    }

    /// <summary>
    /// Reads the 32-byte header plus 16 bytes and checks the subblock id. It returns the int32
    /// metadata size at byte 32 and the int64 data size at byte 40. Callers then set the stream
    /// position themselves.
    /// </summary>
    static (int Metadata, long Data) ReadBlockSizes(FileStream stream, CziBlock block)
    {
        stream.Position = block.FilePosition;
        var header = new byte[SegmentHeaderSize + 16];
        ReadExactly(stream, header);
        if (!Encoding.ASCII.GetString(header, 0, 16).TrimEnd('\0').StartsWith("ZISRAWSUBBLOCK", StringComparison.Ordinal))
            throw new InvalidDataException("'" + Path.GetFileName(stream.Name) + "' has no image block at byte " +
                block.FilePosition + ".");
        return (BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(32)),
                BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(40)));
    }

    /// <summary>Gives each field its well from the scene metadata: the shape name, the ArrayName
    /// or the row and column index. If any field has none, every field is put in the first well.</summary>
    static bool AssignWells(List<CziField> fields)
    {
        bool fromMetadata = true;
        foreach (var field in fields)
        {
            // The scene element is the one whose Index attribute equals the field's S index.
            // Missing elements give null, and Child, Text and Attr turn that into empty text.
            var scene = Element(field.File.Metadata, "Metadata", "Information", "Image", "Dimensions", "S", "Scenes")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Scene" &&
                    Attr(e, "Index") == field.Scene.ToString(CultureInfo.InvariantCulture));
            var shape = Child(scene, "Shape");
            // The Shape Name is tried first, then the scene's ArrayName, both through
            // TryParseWell.
            if (MicroplateGeometry.TryParseWell(Attr(shape, "Name"), out var r, out var c) ||
                MicroplateGeometry.TryParseWell(Text(scene, "ArrayName"), out r, out c))
            {
                (field.Row, field.Column) = (r, c);
                continue;
            }
            // RowIndex and ColumnIndex are used only when both parse and are positive.
            if (int.TryParse(Text(shape, "RowIndex"), out var row) && int.TryParse(Text(shape, "ColumnIndex"), out var column) &&
                row > 0 && column > 0)
            {
                (field.Row, field.Column) = (row, column);
                continue;
            }
            // Later fields are still visited, but the result is already decided.
            fromMetadata = false;
        }
        if (fromMetadata) return true;
        // Wells parsed for earlier fields are overwritten here, so all fields share well (1, 1).
        foreach (var field in fields) (field.Row, field.Column) = (1, 1);
        return false;
    }

    static void ReadStagePosition(CziField field)
    {
        // The plane with the lowest channel, then Z, then time supplies the block-level stage
        // tags.
        var block = field.Planes.OrderBy(p => p.Key.C).ThenBy(p => p.Key.Z).ThenBy(p => p.Key.T).First().Value;
        try
        {
            using var stream = new FileStream(field.File.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                4096, FileOptions.RandomAccess);
            var (metadataSize, _) = ReadBlockSizes(stream, block);
            // Block metadata is read only when its size is positive and under 1 MiB. Both
            // StageXPosition and StageYPosition must parse for it to be used.
            if (metadataSize is > 0 and < 1 << 20)
            {
                // The block metadata sits right after the entry area, at the same offset used by
                // ReadPixels before adding metadataSize.
                stream.Position = block.FilePosition + SegmentHeaderSize + Math.Max(256, 16 + block.EntrySize);
                var buffer = new byte[metadataSize];
                ReadExactly(stream, buffer);
                var tags = XDocument.Parse(Encoding.UTF8.GetString(buffer).TrimEnd('\0')).Root;
                if (Number(Text(tags, "Tags", "StageXPosition")) is { } x
                    && Number(Text(tags, "Tags", "StageYPosition")) is { } y)
                {
                    (field.StageXUm, field.StageYUm) = (x, y);
                    return;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException)
        {
            // I/O, format and XML failures are traced, and the scene fallback below is tried.
            System.Diagnostics.Trace.WriteLine($"[CZI] No stage position in {field.File.Path} scene {field.Scene}: {exception.Message}");
        }
        var scene = Element(field.File.Metadata, "Metadata", "Information", "Image", "Dimensions", "S", "Scenes")
            ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Scene" &&
                Attr(e, "Index") == field.Scene.ToString(CultureInfo.InvariantCulture));
        // The fallback needs a CenterPosition with exactly two comma-separated numbers. Otherwise
        // the field's stage values stay as they were.
        string[] center = Text(scene, "CenterPosition").Split(',');
        if (center.Length == 2 && Number(center[0]) is { } stageX && Number(center[1]) is { } stageY)
            (field.StageXUm, field.StageYUm) = (stageX, stageY);
    }

    static List<CziChannel> ReadChannels(XElement? image)
    {
        var channels = new List<CziChannel>();
        var list = Element(image, "Dimensions", "Channels");
        // A missing Channels list gives an empty result.
        foreach (var channel in list?.Elements().Where(e => e.Name.LocalName == "Channel") ?? Enumerable.Empty<XElement>())
        {
            // The name comes from the first non-empty of the Name attribute, Fluor and DyeName.
            // Missing numbers become 0. ExposureTime is divided by 1,000,000, so 20000000 gives 20
            // ms.
            channels.Add(new CziChannel
            {
                Name = OmeTiffPlateReader.FirstNonEmpty(Attr(channel, "Name"), Text(channel, "Fluor"), Text(channel, "DyeName")),
                ExcitationNm = Number(Text(channel, "ExcitationWavelength")) ?? 0,
                EmissionNm = Number(Text(channel, "EmissionWavelength")) ?? 0,
                ExposureMs = (Number(Text(channel, "ExposureTime")) ?? 0) / 1_000_000,
                IlluminationType = Text(channel, "IlluminationType"),
                ContrastMethod = Text(channel, "ContrastMethod")
            });
        }
        return channels;
    }

    /// <summary>Physical pixel size from the metadata's Scaling element (metres).</summary>
    static double ScalingUm(XElement? root, string axis)
    {
        // Scaling values are matched by a Distance element whose Id attribute equals the axis
        // name.
        var element = Element(root, "Metadata", "Scaling", "Items")?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Distance" && Attr(e, "Id") == axis);
        // The metre value is scaled to micrometres, e.g. 6.5E-07 gives 0.65. Results outside 0.02
        // to 20 µm, and a missing value, give 0.
        double um = (Number(Text(element, "Value")) ?? 0) * 1_000_000;
        return um is >= 0.02 and <= 20 ? um : 0;
    }

    /// <summary>
    /// Used only in problem and error messages. Codes 5 and 6 share the Zstandard name.
    /// </summary>
    public static string CompressionName(int code) => code switch
    {
        0 => "no compression",
        1 => "JPEG",
        2 => "LZW",
        4 => "JPEG XR",
        5 or 6 => "Zstandard",
        _ => "compression " + code.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Used only to word the pixel-type problem message.
    /// </summary>
    static string PixelTypeName(int code) => code switch
    {
        0 => "Gray8",
        1 => "Gray16",
        2 => "Gray32Float",
        3 => "Bgr24",
        4 => "Bgr48",
        8 => "Bgr96Float",
        9 => "Bgra32",
        12 => "Gray32",
        13 => "Gray64",
        _ => "pixel type " + code.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// True only when a full 16 bytes are read and, with trailing zeros trimmed, they equal the
    /// file segment id. I/O and access errors give false.
    /// </summary>
    static bool HasCziHeader(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
            var header = new byte[16];
            return stream.Read(header, 0, 16) == 16 &&
                   Encoding.ASCII.GetString(header).TrimEnd('\0') == FileSegment;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // ---- CZI container parsing ----

    public static CziFile ReadFile(string path, bool withBlocks)
    {
        // The file segment sits at offset 0, so its header and data are read in one pass without
        // ExpectSegment.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536,
            FileOptions.RandomAccess);

        // Reads the 32-byte header plus 80 data bytes. The directory and metadata segment
        // positions are int64 values at data bytes 52 and 60.
        var file = new byte[SegmentHeaderSize + 80];
        ReadExactly(stream, file);
        if (Encoding.ASCII.GetString(file, 0, 16).TrimEnd('\0') != FileSegment)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' is not a CZI file.");
        long directoryPosition = BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(SegmentHeaderSize + 52));
        long metadataPosition = BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(SegmentHeaderSize + 60));

        var metadata = ReadMetadata(stream, metadataPosition, path);
        // With withBlocks false the directory is never touched and Blocks is an empty list.
        var blocks = withBlocks ? ReadDirectory(stream, directoryPosition, path) : new List<CziBlock>();
        return new CziFile { Path = Path.GetFullPath(path), Blocks = blocks, Metadata = metadata };
    }

    /// <summary>
    /// After the segment header comes a 256-byte area whose first int32 is the XML length, with the
    /// XML right after it. Lengths up to 256 MiB are accepted. Trailing zero bytes are trimmed
    /// before parsing with the shared XML settings.
    /// </summary>
    static XElement? ReadMetadata(FileStream stream, long position, string path)
    {
        ExpectSegment(stream, position, MetadataSegment, path);
        var size = new byte[256];
        ReadExactly(stream, size);
        int xmlSize = BinaryPrimitives.ReadInt32LittleEndian(size);
        if (xmlSize <= 0 || xmlSize > 256 << 20)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' has no readable metadata.");
        var xml = new byte[xmlSize];
        ReadExactly(stream, xml);
        using var reader = XmlReader.Create(new StringReader(Encoding.UTF8.GetString(xml).TrimEnd('\0')),
            OmeTiffPlateReader.SafeXml);
        return XDocument.Load(reader).Root;
    }

    /// <summary>
    /// A 128-byte area follows the segment header, and its first int32 is the entry count, limited
    /// to 10 million. Each entry has 32 fixed bytes plus 20 bytes per dimension. The dimension
    /// count, 0 to 64, sits at entry byte 28.
    /// </summary>
    static List<CziBlock> ReadDirectory(FileStream stream, long position, string path)
    {
        ExpectSegment(stream, position, DirectorySegment, path);
        var header = new byte[128];
        ReadExactly(stream, header);
        int entryCount = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (entryCount < 0 || entryCount > 10_000_000)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' has a damaged directory.");

        var blocks = new List<CziBlock>(entryCount);
        var entry = new byte[32];
        for (int i = 0; i < entryCount; i++)
        {
            ReadExactly(stream, entry);
            int dimensionCount = BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(28));
            if (dimensionCount < 0 || dimensionCount > 64)
                throw new InvalidDataException("'" + Path.GetFileName(path) + "' has a damaged directory entry.");
            var dims = new byte[20 * dimensionCount];
            ReadExactly(stream, dims);

            var indices = new Dictionary<string, (int Start, int Size, int StoredSize)>(StringComparer.Ordinal);
            for (int j = 0; j < dimensionCount; j++)
            {
                var d = dims.AsSpan(j * 20, 20);
                // Each dimension has a 4-byte name, trimmed of zeros and spaces, then start, size
                // and stored size at bytes 4, 8 and 16. A repeated name overwrites the earlier
                // one.
                string name = Encoding.ASCII.GetString(d[..4]).TrimEnd('\0', ' ');
                indices[name] = (BinaryPrimitives.ReadInt32LittleEndian(d[4..]),
                                 BinaryPrimitives.ReadInt32LittleEndian(d[8..]),
                                 BinaryPrimitives.ReadInt32LittleEndian(d[16..]));
            }
            // Fixed-part offsets: pixel type at 2, file position at 6, compression at 18, pyramid
            // type byte at 22. EntrySize is kept so later reads can skip the copy of this entry
            // stored inside each subblock.
            blocks.Add(new CziBlock
            {
                PixelType = BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(2)),
                FilePosition = BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(6)),
                Compression = BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(18)),
                PyramidType = entry[22],
                EntrySize = 32 + 20 * dimensionCount,
                Dimensions = indices
            });
        }
        return blocks;
    }

    static void ExpectSegment(FileStream stream, long position, string id, string path)
    {
        // The position must be positive and leave room for the 32-byte header within the file
        // length.
        if (position <= 0 || position + SegmentHeaderSize > stream.Length)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' has no " + id +
                " segment (the file may be incomplete).");
        // The stream is left just after the header, where ReadMetadata and ReadDirectory continue
        // reading.
        stream.Position = position;
        var header = new byte[SegmentHeaderSize];
        ReadExactly(stream, header);
        if (Encoding.ASCII.GetString(header, 0, 16).TrimEnd('\0') != id)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' has a damaged " + id + " segment.");
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so the loop repeats. End of stream becomes
    /// InvalidDataException, which PeekHeader's filter catches.
    /// </summary>
    static void ReadExactly(Stream stream, byte[] buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int read = stream.Read(buffer, done, buffer.Length - done);
            if (read <= 0) throw new InvalidDataException("The CZI file ends early (it may be incomplete).");
            done += read;
        }
    }

    /// <summary>
    /// Each step takes the first child with the given local name, ignoring namespaces. A null at
    /// any step yields null.
    /// </summary>
    static XElement? Element(XElement? element, params string[] path)
    {
        XElement? current = element;
        foreach (var name in path)
            current = current?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        return current;
    }

    static XElement? Child(XElement? element, string name) =>
        element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// Missing elements give an empty string; found text is trimmed.
    /// </summary>
    static string Text(XElement? element, params string[] path) =>
        Element(element, path)?.Value.Trim() ?? "";

    static string Attr(XElement? element, string name) =>
        element?.Attribute(name)?.Value.Trim() ?? "";

    /// <summary>
    /// Parsed with the invariant culture. NaN and infinities are rejected as null, like unparsable
    /// text.
    /// </summary>
    static double? Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : null;

    /// <summary>
    /// Blank or invalid paths give an empty name, which IsCziName then rejects.
    /// </summary>
    static string SafeFileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); }
        catch (ArgumentException) { return ""; }
    }
}
