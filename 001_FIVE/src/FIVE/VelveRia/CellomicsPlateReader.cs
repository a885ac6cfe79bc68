using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace FIVE.VelveRia;

/// <summary>
/// One Cellomics .dib/.c01 image. The file name alone says where it was taken:
/// everything else — the size, the bit depth, the pixel calibration — is in the
/// header at the start of the file, which is the same for every image on
/// the plate.
/// </summary>
internal sealed record CellomicsImage(
    string Path,
    int Row,
    int Column,
    int Field,
    int Channel);

/// <summary>
/// The Windows-bitmap-format header at the start of every Cellomics image: the
/// image size, the number of planes, the pixel bit depth (8 or 16) and the
/// horizontal and vertical pixel calibration, in pixels per metre.
/// </summary>
internal readonly record struct CellomicsHeader(
    int Width,
    int Height,
    int Planes,
    int BitsPerPixel,
    int PixelsPerMeterX,
    int PixelsPerMeterY)
{
    /// <summary>
    /// Bytes read from the start of each image before its pixels begin: the 40-byte bitmap info
    /// block plus twelve more, so the pixels in ReadPixels start at offset 52.
    /// </summary>
    public const int Size = 52;

    /// <summary>
    /// Integer division, so the only depths the header check lets through give 1 byte (8-bit) or 2
    /// bytes (16-bit) per pixel.
    /// </summary>
    public int BytesPerPixel => BitsPerPixel / 8;

    /// <summary>The bytes one 2-D image takes: all the planes are written
    /// back-to-back, nothing is padded or word-aligned between them.</summary>
    public long PlaneBytes => (long)Width * Height * BytesPerPixel;
}

/// <summary>
/// A whole Cellomics plate: one folder holding, for every well and field and
/// channel, a file the format's own name convention places exactly. There is no
/// property list, no metadata file, no index — the folder listing is all.
/// </summary>
internal sealed class CellomicsPlate
{
    /// <summary>
    /// The header of one image. Every image on a plate carries the same one, so
    /// reading one is enough.
    /// </summary>
    public CellomicsHeader Header { get; init; }
    /// <summary>
    /// Full path of the folder the chosen file sits in; "" only when that path has no parent
    /// directory.
    /// </summary>
    public string Folder { get; init; } = "";
    /// <summary>The plate id common to every file name, e.g. "Assay-2-test_0001".</summary>
    public string PlateId { get; init; } = "";
    /// <summary>
    /// Sorted by row, column, field, then channel, and only images whose plate id matches, compared
    /// case-insensitively.
    /// </summary>
    public List<CellomicsImage> Images { get; init; } = [];
    /// <summary>The channel indices present in <see cref="Images"/>, sorted.</summary>
    public List<int> ChannelIds { get; init; } = [];

    /// <summary>
    /// The plate's size: the standard plate that holds its highest labelled row
    /// and column.
    /// </summary>
    public int Rows { get; init; }
    /// <summary>
    /// Rows and Columns come from the largest row and column seen, so a plate whose outer wells
    /// were not imaged can still map to a standard plate smaller than the one used.
    /// </summary>
    public int Columns { get; init; }
}

/// <summary>
/// Reads Thermo Cellomics plates: a folder of small uncompressed Windows-bitmap
/// files — one per well, field and channel — each starting with its Cellomics
/// header.
///
/// WHAT EACH FILE IS. <c>&lt;Plate&gt;_&lt;Well&gt;f&lt;Field&gt;d&lt;N&gt;.dib</c> or <c>.c01</c>, where the
/// kind letter is <c>d</c> or <c>o</c> and <c>N</c> is the channel number.
///
/// A <c>.c01</c> file is four lead-in bytes followed by the bitmap, header and
/// pixels, in a zlib stream.
///
/// BIT DEPTH. Pixels are either 8- or 16-bit, and the depth is taken from each
/// file's own header rather than assumed.
/// </summary>
internal static class CellomicsPlateReader
{
    /// <summary>
    /// Shown to the user as the vendor's name.
    /// </summary>
    public const string VendorName = "Thermo Cellomics";

    /// <summary>
    /// Whether a file name is a Cellomics image at all. The name is matched
    /// case-insensitively, and "._" resource-fork files are not images.
    /// </summary>
    public static bool IsCellomicsImageName(string path)
    {
        // Never throws: a null, blank or malformed path gives "", which fails the length test.
        string name = SafeFileName(path);
        return name.Length > 0
            && !name.StartsWith("._", StringComparison.Ordinal)
            && ImageName.IsMatch(name);
    }

    /// <summary>
    /// Whether the folder chooser's subject — the folder, or any file in it — is
    /// this vendor's plate, so the chooser can open the file that was asked for.
    /// </summary>
    /// <remarks>
    /// A file is a metadata file when it is the folder's first readable Cellomics
    /// image in ordinal file-name order.
    /// </remarks>
    public static bool IsPlateMetadataFile(string path)
    {
        // The name test comes first, so a folder path or any other file name is rejected without
        // touching the disk.
        if (string.IsNullOrWhiteSpace(path) || !IsCellomicsImageName(path)) return false;
        try
        {
            // Both sides are full paths, so the comparison below does not depend on how the caller
            // spelled the path.
            string file = Path.GetFullPath(path);
            string? probe = MetadataFileForFolder(Path.GetDirectoryName(file));
            return probe is not null
                && VendorPlateMetadata.PathComparer.Equals(probe, file);
        }
        catch (Exception ex)
        {
            // Any failure, even one from the folder search, means "not this vendor's file" rather
            // than an exception passed to the chooser.
            Trace.WriteLine($"[Cellomics] Could not check {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A folder's metadata file, or null when it holds no readable Cellomics image — so the
    /// chooser never lists a folder nothing can be read from. Null is taken from the
    /// cache as well, but for no longer than <see cref="NegativeLifetime"/>: a
    /// thumbnail can be asked of a folder that is still downloading, which would
    /// otherwise be written off for good.
    /// </summary>
    public static string? MetadataFileForFolder(
        string? folder, IReadOnlyList<string>? files = null)
    {
        // Trailing separators are removed so that "C:\plate" and "C:\plate\" share one cache
        // entry.
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string key = Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (FolderMetadata.TryGetValue(key, out var cached))
        {
            // A found file is kept for good, while a null is trusted only for NegativeLifetime, 30
            // s; after that the folder is scanned again.
            if (cached.File != null || DateTime.UtcNow - cached.CheckedAt < NegativeLifetime)
                return cached.File;
        }

        string? first = null;
        try
        {
            // A listing passed in by the caller saves a second directory scan, and its relative
            // names are resolved against the folder.
            string[] names = files?.ToArray()
                ?? Directory.EnumerateFiles(key, "*", VendorPlateMetadata.TopLevelAnyCase).ToArray();
            // Ordinal name order makes the pick the same on every machine and every call, so the
            // chooser and IsPlateMetadataFile agree on which file is the metadata file.
            string? best = names
                .Where(IsCellomicsImageName)
                .Select(f => Path.IsPathRooted(f) ? f : Path.Combine(key, f))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .FirstOrDefault();
            // Only the first file in name order is tried: if its header cannot be read the folder
            // counts as having no metadata file, even though later files might be readable.
            if (best is not null && TryReadHeader(best, out _)) first = Path.GetFullPath(best);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Cellomics] Could not search {key}: {ex.Message}");
        }

        // A failed search is cached too, with the current time, so repeated thumbnail requests do
        // not scan the disk every time.
        FolderMetadata[key] = (first, DateTime.UtcNow);
        return first;
    }

    /// <summary>
    /// Drops the cached answer for one folder, so the next call looks at the
    /// folder again.
    /// </summary>
    public static void Forget(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        // The key is normalised the same way as in MetadataFileForFolder, or the entry would never
        // be found.
        FolderMetadata.TryRemove(Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), out _);
    }

    /// <summary>
    /// The plate id from <paramref name="metadataPath"/>'s file name ("" when it is
    /// not a Cellomics image name) and the file's last-write time, null when it
    /// cannot be read.
    /// </summary>
    public static (string Plate, DateTime? Date) PeekHeader(string metadataPath)
    {
        Match m = ImageName.Match(SafeFileName(metadataPath));
        DateTime? date = null;
        // Only IO and access errors are swallowed, which leaves the date null; other exceptions
        // still propagate.
        try { date = File.GetLastWriteTimeUtc(metadataPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return (m.Success ? m.Groups["plate"].Value : "", date);
    }

    /// <summary>
    /// Reads the plate <paramref name="metadataPath"/> is a file of and reports
    /// that it must first be converted: this always throws
    /// <see cref="OmeTiffNeedsConversion"/>, naming the conversion and its
    /// destination.
    /// </summary>
    public static VendorPlate Read(string metadataPath)
    {
        // Parsing the whole plate first means a broken plate reports its own error instead of a
        // conversion offer.
        CellomicsPlate plate = ReadPlate(metadataPath);
        // For example, "x.c01" gives "C01", which the message uses to name the image kind.
        string suffix = Path.GetExtension(metadataPath).TrimStart('.').ToUpperInvariant();
        throw OmeTiffNeedsConversion.Create(
            $"{plate.PlateId} is a Thermo Cellomics plate ({plate.Images.Count} ." +
            $"{suffix} images, which Five cannot open directly). Five opens it " +
            "from a converted copy, made once: Open Scan offers to make it, or run " +
            $"FiveAvalonia.Cli convert-plate \"{plate.Folder}\" --output " +
            $"\"{OmeTiffConverter.DefaultOutputFolder(plate.Folder)}\"");
    }

    /// <summary>
    /// Reads a Cellomics plate into a <see cref="CellomicsPlate"/> from any one of its
    /// own image files: that file's header and the folder's list of images. The pixel
    /// payload is NOT read.
    /// </summary>
    public static CellomicsPlate ReadPlate(string metadataPath)
    {
        string path = Path.GetFullPath(metadataPath);
        string folder = Path.GetDirectoryName(path) ?? "";
        // The name is matched before the header is read, so a wrongly named file fails fast with a
        // name error.
        Match name = ImageName.Match(Path.GetFileName(path));
        if (!name.Success)
            throw new InvalidDataException(
                $"'{Path.GetFileName(path)}' is not a Cellomics image name.");
        // Only this one file's header is checked; the others are checked against it later, in
        // ReadPixels.
        if (!TryReadHeader(path, out CellomicsHeader header))
            throw new InvalidDataException(
                $"'{Path.GetFileName(path)}' is not a readable Cellomics image.");

        string plateId = name.Groups["plate"].Value;
        List<CellomicsImage> images = [];
        foreach (string file in Directory.EnumerateFiles(folder, "*", VendorPlateMetadata.TopLevelAnyCase))
        {
            string leaf = Path.GetFileName(file);
            // Resource-fork files ("._") can match the name pattern, so they are skipped
            // explicitly.
            if (leaf.StartsWith("._", StringComparison.Ordinal)) continue;
            Match m = ImageName.Match(leaf);
            if (!m.Success || !string.Equals(m.Groups["plate"].Value, plateId,
                                             StringComparison.OrdinalIgnoreCase)) continue;
            // Wells the geometry helper cannot parse are skipped rather than failing the whole
            // plate.
            if (!MicroplateGeometry.TryParseWell(m.Groups["well"].Value, out int row, out int column))
                continue;
            // A name with no f part is a single-field plate, so its one field is numbered 0.
            int field = m.Groups["field"].Success
                ? int.Parse(m.Groups["field"].Value, CultureInfo.InvariantCulture)
                : 0;
            // The pattern only allows digits here, but a very long digit run would still overflow
            // int.Parse and throw.
            int channel = int.Parse(m.Groups["channel"].Value, CultureInfo.InvariantCulture);
            images.Add(new CellomicsImage(file, row, column, field, channel));
        }
        // This cannot trigger for the chosen file's own plate unless the file vanished between the
        // checks, because the chosen file itself matches.
        if (images.Count == 0)
            throw new InvalidDataException(
                $"No Cellomics images of plate {plateId} were found in '{folder}'.");
        (int rows, int columns) = OmeTiffPlateReader.StandardPlateFor(
            images.Max(i => i.Row), images.Max(i => i.Column));

        return new CellomicsPlate
        {
            Folder = folder,
            PlateId = plateId,
            Header = header,
            Images = images
                .OrderBy(i => i.Row).ThenBy(i => i.Column)
                .ThenBy(i => i.Field).ThenBy(i => i.Channel)
                .ToList(),
            ChannelIds = images.Select(i => i.Channel).Distinct().OrderBy(c => c).ToList(),
            Rows = rows,
            Columns = columns,
        };
    }

    /// <summary>
    /// The pixel size in µm on each axis, from a header's calibration, or (0, 0)
    /// when it is missing or implausible.
    /// </summary>
    public static (double um, double umx) PixelSizeUm(CellomicsHeader header)
    {
        // Pixels per metre becomes µm per pixel: 1e6 / 3_225_806 ≈ 0.31 µm.
        double umx = header.PixelsPerMeterX > 0 ? 1.0e6 / header.PixelsPerMeterX : 0;
        // A missing Y calibration falls back to X, so square pixels are assumed.
        double umy = header.PixelsPerMeterY > 0 ? 1.0e6 / header.PixelsPerMeterY : umx;
        // Values outside 0.02–20 µm are treated as no calibration, and so is a missing X
        // calibration, since 0 fails the range test.
        return umx is >= 0.02 and <= 20 && umy is >= 0.02 and <= 20 ? (umx, umy) : (0, 0);
    }

    /// <summary>
    /// Reads and parses a file's Cellomics header, returning false if the file is
    /// not a readable Cellomics image.
    /// </summary>
    public static bool TryReadHeader(string path, out CellomicsHeader header)
    {
        // Set first so that header is default on every false return and on every exception path.
        header = default;
        try
        {
            using var stream = OpenDib(path);
            byte[] bytes = new byte[CellomicsHeader.Size];
            // A file shorter than 52 bytes is not an image, so it returns false instead of
            // throwing.
            if (ReadFully(stream, bytes) != CellomicsHeader.Size) return false;
            return TryParseHeader(bytes, out header);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    private static bool TryParseHeader(byte[] bytes, out CellomicsHeader header)
    {
        var span = bytes.AsSpan();
        // The first field is the bitmap info size; 40 is the only value accepted below.
        int headerSize  = BinaryPrimitives.ReadInt32LittleEndian(span);
        int width       = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        int height      = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
        int planes      = BinaryPrimitives.ReadInt16LittleEndian(span[12..]);
        int bitsPerPel  = BinaryPrimitives.ReadInt16LittleEndian(span[14..]);
        int compression = BinaryPrimitives.ReadInt32LittleEndian(span[16..]);
        int pelsPerMX   = BinaryPrimitives.ReadInt32LittleEndian(span[24..]);
        int pelsPerMY   = BinaryPrimitives.ReadInt32LittleEndian(span[28..]);
        // Built before validation, so header holds the parsed values even when false is returned;
        // a plane count of 0 is raised to 1.
        header = new CellomicsHeader(width, height, Math.Max(1, planes), bitsPerPel, pelsPerMX, pelsPerMY);

        // Validate the format itself, so a foreign file in the folder is skipped
        // rather than mistaken for a Cellomics image.
        return headerSize == 40
            && width  is > 0 and <= 65_536
            && height is > 0 and <= 65_536
            && bitsPerPel is 8 or 16
            && compression == 0;
    }

    /// <summary>
    /// Reads a Cellomics image's raw pixel bytes: the header, then the image
    /// data, demanding the same size, bit depth and planes the rest of its
    /// plate has. <paramref name="expected"/> is the plate's own.
    /// </summary>
    public static byte[] ReadPixels(string path, CellomicsHeader expected)
    {
        using var stream = OpenDib(path);
        byte[] headerBytes = new byte[CellomicsHeader.Size];
        if (ReadFully(stream, headerBytes) != headerBytes.Length
            || !TryParseHeader(headerBytes, out CellomicsHeader header))
            throw new InvalidDataException(
                $"'{Path.GetFileName(path)}' is not a readable Cellomics image.");
        // Calibration is not compared, only the dimensions and depth that fix the buffer size.
        if (header.Width != expected.Width || header.Height != expected.Height
            || header.BitsPerPixel != expected.BitsPerPixel
            || header.Planes != expected.Planes)
            throw new InvalidDataException(
                $"'{Path.GetFileName(path)}' is {header.Width} x {header.Height} x {header.Planes} " +
                $"at {header.BitsPerPixel} bits; the plate is " +
                $"{expected.Width} x {expected.Height} x {expected.Planes} at " +
                $"{expected.BitsPerPixel} bits.");

        // checked() makes the size product throw rather than wrap when it exceeds the allowed
        // range; 65536×65536×2 bytes per plane can exceed it.
        byte[] pixels = new byte[checked(header.PlaneBytes * header.Planes)];
        if (ReadFully(stream, pixels) != pixels.Length)
            throw new InvalidDataException(
                $"'{Path.GetFileName(path)}' ends before its image data does.");
        return pixels;
    }

    /// <summary>
    /// Opens an image's bytes: a .dib is read as it is, while a .c01 is its own
    /// bitmap inside a zlib stream, after four lead-in bytes.
    /// </summary>
    private static Stream OpenDib(string path)
    {
        // ReadWrite sharing lets the file be read while another process still has it open for
        // writing.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                  FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        if (!Path.GetExtension(path).Equals(".c01", StringComparison.OrdinalIgnoreCase))
            return file;

        try
        {
            byte[] lead = new byte[NativeLeadIn];
            // A .c01 shorter than four bytes is reported as InvalidDataException, which
            // TryReadHeader treats as "not an image".
            if (ReadFully(file, lead) != NativeLeadIn)
                throw new InvalidDataException(
                    $"'{Path.GetFileName(path)}' is too short to be a .C01 file.");
            // leaveOpen is false, so disposing the zlib stream also closes the file.
            return new ZLibStream(file, CompressionMode.Decompress, leaveOpen: false);
        }
        catch
        {
            // Disposed here only on failure; on success the returned stream owns the file.
            file.Dispose();
            throw;
        }
    }

    /// <summary>Bytes at the start of every .c01 file, before its zlib stream.</summary>
    private const int NativeLeadIn = 4;

    /// <summary>Reads up to buffer.Length bytes; fewer means end of stream.</summary>
    private static int ReadFully(Stream stream, byte[] buffer)
    {
        // Stream.Read may return fewer bytes than asked for, especially from ZLibStream, so
        // reading loops until the buffer is full or the stream ends.
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Returns "" instead of throwing for a null, blank or invalid path.
    /// </summary>
    private static string SafeFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            return Path.GetFileName(path.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch (ArgumentException) { return ""; }
    }

    // <plate>_<well>[f<field>]<kind><N>.dib / .c01
    //
    // The plate part is greedy up to the last underscore before the well, so a
    // plate id that itself holds underscores, like "Assay-2-test_0001", stays whole.
    //
    // The kind letter is d or o, in either case. The field part is optional: a
    // plate with one field per well names its images "plate_A01d0.dib", while
    // other plates have the per-well "plate_A01f00d0.dib" form.
    private static readonly Regex ImageName = new(
        @"^(?<plate>.+)_(?<well>[A-Za-z]\d{2})(f(?<field>\d{2,3}))?(?<kind>[dDoO])(?<channel>\d+)\.(?<ext>c01|dib)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Per folder, its metadata file (or null) and when it was looked for.
    private static readonly ConcurrentDictionary<string, (string? File, DateTime CheckedAt)>
        FolderMetadata = new(VendorPlateMetadata.PathComparer);

    // A folder with no readable image is looked at again after this long, since
    // it may still be downloading.
    private static readonly TimeSpan NegativeLifetime = TimeSpan.FromSeconds(30);
}
