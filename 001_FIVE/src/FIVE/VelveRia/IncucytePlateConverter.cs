/*
 * Turns a folder of Incucyte-named TIFFs into a plate Five can open by writing an XDCE companion,
 * either in place or beside a copy of the images. Recognition starts from the file name and then
 * checks the XML in TIFF tag 60020: FindSampleImage backs both IsIncucyteFolder and CheckFolder,
 * and CheckFolder only reports what a conversion would do. Convert checks the output folder, then
 * calls ReadPlate to read every header in parallel, validate the set and build a VendorPlate. It
 * then copies the images when writing elsewhere, writes the XDCE through a .part file and reads it
 * back. Each file it creates is recorded in a shared bag, so a failure or cancellation removes
 * those files before the exception is rethrown.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace FIVE.VelveRia;

/// <summary>
/// Reads an Incucyte image export — a folder of TIFFs with no plate metadata — and writes the XDCE
/// companion that lets Five open it as a plate.
/// <para>
/// An Incucyte export holds one TIFF per image, named
/// <c>&lt;vessel&gt;_&lt;row&gt;&lt;column&gt;_&lt;image&gt;_&lt;YYYY&gt;y&lt;MM&gt;m&lt;DD&gt;d_&lt;HH&gt;h&lt;MM&gt;m.tif</c>
/// (for example <c>File_A1_1_2012y09m28d_13h48m.tif</c>), dated by its scan. Its TIFF tag <b>60020</b> holds an
/// XML <c>&lt;ImageInfo&gt;</c> block whose <c>&lt;GantryPosition&gt;</c> and <c>&lt;WellorSectorCenter&gt;</c>
/// place the image within its well, in millimetres.
/// </para>
/// </summary>
public static class IncucytePlateConverter
{
    /// <summary>
    /// Used as the offer's Format, the plate's vendor and application name, the fallback hardware
    /// name, and the prefix of every trace line.
    /// </summary>
    public const string VendorName = "Incucyte";

    // The TIFF tag that holds the Incucyte ImageInfo XML.
    internal const ushort ImageInfoTag = 60020;

    /// <summary>
    /// Standard TIFF tag numbers for image width, image length, bits per sample and samples per
    /// pixel, read from the first page in ReadImageInfo.
    /// </summary>
    const ushort TagWidth = 256;
    const ushort TagHeight = 257;
    const ushort TagBitsPerSample = 258;
    const ushort TagSamplesPerPixel = 277;

    /// <summary>
    /// Caps how many problem lines ThrowIfProblems lists; the rest are summarised as a count.
    /// </summary>
    const int MaxProblemsListed = 12;
    /// <summary>
    /// How many Incucyte-named files FindSampleImage may try before giving up on a folder; files
    /// with other names don't count toward it.
    /// </summary>
    const int SampleFilesChecked = 3;

    /// <param name="path">A TIFF path, or a file name on its own.</param>
    public static bool IsIncucyteImageName(string path)
        => !string.IsNullOrEmpty(path) && TryParseName(Path.GetFileName(path), out _);

    /// <summary>Parses an Incucyte image file name — <c>&lt;vessel&gt;_&lt;row&gt;&lt;column&gt;_&lt;image&gt;_&lt;YYYY&gt;y&lt;MM&gt;m&lt;DD&gt;d_&lt;HH&gt;h&lt;MM&gt;m.tif(f)</c>.</summary>
    internal static bool TryParseName(string? fileName, out ImageName name)
    {
        // Cleared first so every false return leaves name at its default.
        name = default;
        if (string.IsNullOrEmpty(fileName)) return false;
        Match match = ImageNamePattern.Match(fileName);
        if (!match.Success) return false;

        // The pattern allows only A–P, upper or lower case, so row runs 1 to 16: 'c' becomes 'C',
        // and 'C' - 'A' + 1 gives 3.
        int row = char.ToUpperInvariant(match.Groups["row"].Value[0]) - 'A' + 1;
        // The pattern allows at most two digits for the column and four for the image, so
        // int.Parse cannot overflow here; a zero in either is rejected below because both numbers
        // are one-based.
        int column = int.Parse(match.Groups["column"].Value, CultureInfo.InvariantCulture);
        int image = int.Parse(match.Groups["image"].Value, CultureInfo.InvariantCulture);
        if (column < 1 || image < 1) return false;

        try
        {
            // The DateTime constructor range-checks each part, so an impossible month, day, hour
            // or minute throws and becomes false below; seconds are always zero since the name
            // carries none.
            var when = new DateTime(int.Parse(match.Groups["year"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["month"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["day"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["hour"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["minute"].Value, CultureInfo.InvariantCulture), 0);
            name = new ImageName(match.Groups["vessel"].Value, row, column, image, when);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // 13h75m and the like are not scanner names.
            return false;
        }
    }

    /// <summary>
    /// True when <paramref name="folder"/> holds an Incucyte export: named TIFFs whose tag-60020 block is an
    /// Incucyte <c>&lt;ImageInfo&gt;</c>.
    /// <para>
    /// A few image headers are examined, not every file — an analysis folder holds thousands, and an
    /// unreadable one must not keep the rest from being recognised.
    /// </para>
    /// </summary>
    public static bool IsIncucyteFolder(string folder) => FindSampleImage(folder) != null;

    /// <summary>
    /// Returns the first Incucyte-named TIFF whose header holds Incucyte ImageInfo, or null. Files
    /// with other names are skipped without counting; only named files whose header fails to read
    /// count toward SampleFilesChecked, so the third unreadable named file ends the search.
    /// </summary>
    internal static string? FindSampleImage(string folder)
    {
        try
        {
            // A blank or missing folder is not an error here, just not an export.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            int checkedFiles = 0;
            // Enumeration is lazy, so an access error can surface mid-loop; the catch below covers
            // it and the answer is still null.
            foreach (string path in Directory.EnumerateFiles(folder, "*.tif*", VendorPlateMetadata.TopLevelAnyCase))
            {
                if (!TryParseName(Path.GetFileName(path), out _)) continue;
                if (TryReadImageInfo(path, out _)) return path;
                if (++checkedFiles >= SampleFilesChecked) return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        {
            // Errors are traced and swallowed, so probing an odd folder does not throw to the
            // caller.
            Trace.WriteLine($"[{VendorName}] Could not check {folder}: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Non-throwing form of ReadImageInfo for probing: the listed read and parse failures become
    /// false with info left null, so callers must test the result before touching info; any other
    /// exception still propagates.
    /// </summary>
    internal static bool TryReadImageInfo(string path, out ImageInfo info)
    {
        try { info = ReadImageInfo(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
                                        System.Xml.XmlException or ArgumentException or FormatException or OverflowException)
        {
            info = null!;
            return false;
        }
    }

    /// <summary>
    /// Reads the dimensions of <paramref name="path"/>'s picture and the <c>&lt;ImageInfo&gt;</c> block in
    /// its tag 60020 (falling back to the next page, in which it also sometimes lives).
    /// </summary>
    /// <exception cref="InvalidDataException">The TIFF is malformed or carries no Incucyte metadata.</exception>
    internal static ImageInfo ReadImageInfo(string path)
    {
        using TiffStructure tiff = TiffStructure.Open(path, 4096);
        // Tag 60020 is looked for on the first page and, failing that, on the second page only;
        // width, height and bit depth always come from the first page.
        TiffDirectory directory = tiff.ReadDirectory(tiff.FirstDirectoryOffset);
        string? xml = ReadImageInfoXml(tiff, directory);
        // A next-directory offset of zero marks the last page of a TIFF, so a single-page file
        // skips the second look.
        if (xml == null && directory.NextOffset > 0) xml = ReadImageInfoXml(tiff, tiff.ReadDirectory(directory.NextOffset));
        if (xml == null) throw new InvalidDataException($"'{Path.GetFileName(path)}' has no Incucyte ImageInfo metadata (TIFF tag {ImageInfoTag}).");

        // XDocument.Parse throws XmlException on malformed XML, which TryReadImageInfo and
        // ReadPlate treat as an unreadable image.
        var root = System.Xml.Linq.XDocument.Parse(xml).Root;
        // Text returns null for a null root, so this can run before the root check; an ImageInfo
        // with no IncuCyteMetadataVersion element anywhere beneath it is rejected.
        string? metadataVersion = Text(root, "IncuCyteMetadataVersion");
        if (root is null || root.Name.LocalName != "ImageInfo" || metadataVersion is null)
            throw new InvalidDataException($"'{Path.GetFileName(path)}' has a tag {ImageInfoTag} that is not Incucyte ImageInfo metadata.");

        (double? gantryX, double? gantryY) = ParsePair(Text(root, "GantryPosition"));
        (double? centerX, double? centerY) = ParsePair(Text(root, "WellorSectorCenter"));
        // Labware and DeviceInfo are containers; their Name and HardwareName are looked up inside
        // them, so a Name element elsewhere in the block is not picked up.
        var labware = FirstDescendant(root, "Labware");
        var device = FirstDescendant(root, "DeviceInfo");

        // Missing numeric elements become 0 (Index, ImagesPerWell, PixelUm) or stay null
        // (positions, focus, exposure, timestamp); ReadPlate treats a zero pixel size as none
        // recorded and null positions as an unplaced image.
        return new ImageInfo
        {
            MetadataVersion = metadataVersion,
            Well = Text(root, "WellorSector") ?? "",
            Index = (int)ParseNumber(Text(root, "UnityBasedImageIndex")).GetValueOrDefault(),
            ImagesPerWell = (int)ParseNumber(Text(root, "ImagesPerWellorSector")).GetValueOrDefault(),
            ImageType = Text(root, "ImageType") ?? "",
            Magnification = Text(root, "ObjectiveMagnification") ?? "",
            PixelUm = ParseNumber(Text(root, "FullResPixelSpacing")).GetValueOrDefault(),
            GantryXMm = gantryX, GantryYMm = gantryY,
            CenterXMm = centerX, CenterYMm = centerY,
            FocusUm = ParseNumber(Text(root, "FocusPosition")),
            ExposureMs = ParseNumber(Text(root, "ExpTime")),
            Acquired = ParseTimeStamp(Text(root, "TimeStamp")),
            Labware = labware != null ? Text(labware, "Name") ?? "" : "",
            Hardware = device != null ? Text(device, "HardwareName") ?? "" : "",
            Software = tiff.ReadAscii(directory, TiffStructure.TagSoftware).Trim(),
            Width = (int)tiff.ReadInteger(directory, TagWidth),
            Height = (int)tiff.ReadInteger(directory, TagHeight),
            Bits = (int)tiff.ReadInteger(directory, TagBitsPerSample),
            SamplesPerPixel = (int)tiff.ReadInteger(directory, TagSamplesPerPixel, 1),
        };
    }

    /// <summary>The XML carried by a page's tag 60020, trailing-NUL bytes dropped.</summary>
    static string? ReadImageInfoXml(TiffStructure tiff, TiffDirectory directory)
    {
        // A page without the tag gives null rather than throwing, so ReadImageInfo can try the
        // next page.
        if (!directory.Entries.TryGetValue(ImageInfoTag, out TiffEntry entry)) return null;
        byte[] bytes = tiff.ReadValueBytes(entry);
        // TIFF ASCII values end in NUL and may carry more padding; all trailing zero bytes are
        // trimmed before decoding.
        int end = bytes.Length;
        while (end > 0 && bytes[end - 1] == 0) end--;
        // Latin-1 maps each byte to one character, so decoding cannot fail whatever bytes the tag
        // holds.
        return System.Text.Encoding.Latin1.GetString(bytes, 0, end);
    }

    /// <summary>The first element with <paramref name="localName"/> in <paramref name="root"/>, depth first.</summary>
    static System.Xml.Linq.XElement? FirstDescendant(System.Xml.Linq.XElement? root, string localName)
    {
        // Descendants excludes root itself and walks in document order, and names are compared by
        // local name only, so namespaced elements still match.
        if (root is null) return null;
        foreach (var element in root.Descendants())
            if (element.Name.LocalName == localName) return element;
        return null;
    }

    /// <summary>
    /// The trimmed text of the first matching descendant, including the text of any nested
    /// children, or null when there is no match.
    /// </summary>
    static string? Text(System.Xml.Linq.XElement? root, string localName) => FirstDescendant(root, localName)?.Value.Trim();

    /// <summary>Parses a decimal, tolerating units written after it ("0.6000000238419 µm").</summary>
    static double? ParseNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first number in the text is taken: "0.6000000238419 µm" gives 0.6000000238419,
        // and "10x" gives 10; blank text gives null, not 0.
        Match match = NumberPattern.Match(text);
        // The invariant culture makes a decimal point read the same under every system locale.
        return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value : null;
    }

    /// <summary>Parses "(-39.7871,-19.5210)" into an x/y pair; both null when it does not parse.</summary>
    static (double? X, double? Y) ParsePair(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        // The first parenthesised pair is used: "(-39.7871,-19.5210)" gives x -39.7871 and y
        // -19.5210, with spaces allowed around the numbers and comma. If either half fails, both
        // come back null, so a position is never half known.
        Match match = PairPattern.Match(text);
        return match.Success
            && double.TryParse(match.Groups["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.TryParse(match.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            ? (x, y) : (null, null);
    }

    /// <summary>The metadata's own "TimeStamp".</summary>
    static DateTime? ParseTimeStamp(string? text)
        => !string.IsNullOrWhiteSpace(text)
            && DateTime.TryParseExact(text.Trim(), "MM/dd/yyyy HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
                ? value : null;

    // ─────────────────────────────────────────────────────────────────────────
    // Conversion
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Reports whether <paramref name="plateFolder"/> is an Incucyte export Five can convert. Never writes.
    /// </summary>
    public static OmeTiffConversionOffer? CheckFolder(string plateFolder)
    {
        // Any exception at all is traced and turned into null, so a folder that fails any step is
        // simply not offered for conversion.
        try
        {
            string? sampleFile = FindSampleImage(plateFolder);
            if (sampleFile is null) return null;

            // Normalised to a full path without a trailing separator so PlateIdFor gets the
            // folder's name rather than an empty string.
            string folder = Path.GetFullPath(plateFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only this one sample's header decides the pixel size and the colour verdict; the
            // other images are not opened until Convert.
            ImageInfo info = ReadImageInfo(sampleFile);

            // Counts and sizes cover Incucyte-named TIFFs only, the same set ReadPlate converts;
            // foreign TIFFs are left out.
            int images = 0;
            long bytes = 0;
            var directory = new DirectoryInfo(folder);
            foreach (FileInfo file in directory.EnumerateFiles("*.tif*", VendorPlateMetadata.TopLevelAnyCase))
                if (TryParseName(file.Name, out _)) { images++; bytes += file.Length; }

            // An existing companion is reported as ExistingCopy; Convert refuses to write in place
            // while it is there.
            string? existingMetadata = ExistingPlateMetadata(folder);
            // The suggested output is the folder itself, so the default conversion writes only the
            // XDCE beside the images. An RGB sample sets CannotConvertReason, and a zero pixel
            // spacing leaves all three pixel-size fields null so the caller can ask for one.
            return new OmeTiffConversionOffer
            {
                Format = VendorName,
                Reason = "is an Incucyte image export (TIFFs with no plate file)",
                PlateFolder = folder,
                PlateId = PlateIdFor(folder),
                Images = images,
                SourceFiles = images,
                SourceBytes = bytes,
                SuggestedOutput = folder,
                WritesPlateFileInPlace = true,
                ExistingCopy = existingMetadata != null ? folder : null,
                CannotConvertReason = info.SamplesPerPixel > 1
                    ? "its images are colour (RGB) exports; export each channel as grayscale TIFFs" : null,
                PixelWidthUm = info.PixelUm > 0 ? info.PixelUm : null,
                PixelHeightUm = info.PixelUm > 0 ? info.PixelUm : null,
                PixelSizeSource = info.PixelUm > 0 ? "the Incucyte image metadata" : null,
            };
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[{VendorName}] Could not check {plateFolder} for conversion: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The plate name an Incucyte export is given — its folder's name.
    /// </summary>
    internal static string PlateIdFor(string folder)
        => Path.GetFileName((folder ?? "")
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>
    /// The companion file Five writes beside the images: named <c>&lt;plate&gt;.xdce</c> after the plate,
    /// with the characters a file name cannot hold replaced by underscores.
    /// </summary>
    public static string XdceFileName(string plateId)
    {
        var builder = new StringBuilder();
        char[] invalid = Path.GetInvalidFileNameChars();
        string name = (plateId ?? "").Trim();
        // Each character in the platform's invalid file-name set, plus '/', ':' and '\' whatever
        // the platform, becomes '_': "Run 3: A/B" gives "Run 3_ A_B.xdce".
        foreach (char c in name)
            builder.Append(Array.IndexOf(invalid, c) >= 0 || c == '/' || c == ':' || c == '\\' ? '_' : c);
        // A null, empty or all-blank id falls back to "plate.xdce".
        return (builder.Length > 0 ? builder.ToString() : "plate") + ".xdce";
    }

    /// <summary>A companion an Incucyte folder already carries, or null — Five leaves those alone.</summary>
    internal static string? ExistingPlateMetadata(string folder)
    {
        // Only the top level is searched, and the first match in enumeration order is returned.
        foreach (string path in Directory.EnumerateFiles(folder, "*", VendorPlateMetadata.TopLevelAnyCase))
        {
            string extension = Path.GetExtension(path);
            // && binds tighter than ||, so any .xdce or .jdce file counts, while a .zip counts
            // only when its name contains "archiv" in any case.
            if (extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(path).Contains("archiv", StringComparison.OrdinalIgnoreCase))
                return path;
        }
        return null;
    }

    /// <summary>
    /// Writes an XDCE companion for the Incucyte folder, in place or beside a copy of its images.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="progress"/> receives a line per step, paced not per image. <paramref name="imageProgress"/>
    /// receives image counts as the headers are read (in place) or as the images are copied. A conversion that
    /// fails — including one the caller cancels — removes what was being written before rethrowing.
    /// </para>
    /// </remarks>
    public static OmeTiffConversionResult Convert(string plateFolder, string outputFolder,
        IProgress<string>? progress = null, IProgress<OmeTiffConversionProgress>? imageProgress = null,
        CancellationToken token = default, int maxParallel = 8, double? pixelSizeUm = null)
    {
        // The stopwatch starts before validation, so the reported time includes reading every
        // header.
        var clock = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(plateFolder) || !Directory.Exists(plateFolder))
            throw new DirectoryNotFoundException($"'{plateFolder}' does not exist.");

        string input = Path.GetFullPath(plateFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A blank output folder means in place; both paths are normalised the same way so
        // PathComparer can compare them.
        string output = string.IsNullOrWhiteSpace(outputFolder) ? input
            : Path.GetFullPath(outputFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        bool writesInPlace = VendorPlateMetadata.PathComparer.Equals(output, input);

        string plateId = PlateIdFor(input);
        // The XDCE is named after the input folder even when it is written elsewhere.
        string xdcePath = Path.Combine(output, XdceFileName(plateId));
        // In place, an existing .xdce, .jdce or archive zip blocks the write; for a copy, the
        // output must be missing or empty, so deleting the written files restores it.
        if (writesInPlace)
        {
            string? existing = ExistingPlateMetadata(input);
            if (existing != null)
                throw new IOException($"'{input}' already has plate metadata ({Path.GetFileName(existing)}). Five leaves it alone; " +
                                      "move it aside first to write a new XDCE, or give an output folder for a copy.");
        }
        else if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            throw new IOException($"The output folder '{output}' is not empty.");

        var notes = new List<string>();
        // imageProgress goes to the header read only in place; a copy hands it to CopyImages
        // instead, so one progress bar is not driven by two passes. ReadPlate throws on any
        // inconsistency before anything is written.
        VendorPlate plate = ReadPlate(input, progress, writesInPlace ? imageProgress : null, token, maxParallel, notes, out List<string> sourceFiles);
        // A plate whose first image records no spacing needs the caller's value; "is not > 0" also
        // rejects null, zero, negative and NaN. The given value is applied to both axes and noted
        // in the result.
        if (plate.PixelWidthUm <= 0)
        {
            if (pixelSizeUm is not > 0)
                throw new InvalidDataException($"The Incucyte images in '{input}' record no pixel spacing; give one (--pixel-size-um).");
            plate.PixelHeightUm = plate.PixelWidthUm = pixelSizeUm.Value;
            notes.Add($"The images record no pixel spacing; {pixelSizeUm.Value.ToString("0.####", CultureInfo.InvariantCulture)} µm was given.");
        }
        // The companion points at the folder the images will live in, which for a copy is output,
        // not input.
        plate.ImageFolder = output;
        // Last cancellation check before files are written; from here on, a cancellation inside
        // CopyImages is cleaned up by the catch.
        token.ThrowIfCancellationRequested();

        // A folder this call created is this call's to take back; one that already held something is not.
        bool createdFolder = !writesInPlace && !Directory.Exists(output);
        // Shared with CopyImages and WriteXdce, which add each path before creating it; a
        // concurrent bag because the copies run in parallel.
        var written = new System.Collections.Concurrent.ConcurrentBag<string>();
        long copiedBytes = 0;
        int copiedImages = 0;
        try
        {
            // In place the images already exist. A copy gets the images first, so a failure partway through
            // leaves nothing worse than some copies, which are then removed.
            if (!writesInPlace)
            {
                // createdFolder was captured before this call, so it reflects whether the folder
                // existed beforehand.
                Directory.CreateDirectory(output);
                (copiedImages, copiedBytes) = CopyImages(sourceFiles, output, written, progress, imageProgress, token, maxParallel);
            }

            long xdceBytes = WriteXdce(plate, xdcePath, written);
            // Round-trip so the result is proven, not asserted.
            if (!INCELL_Helper.TryLoadXDCE(output, out XDCE? companion, out _) || companion is null)
                throw new InvalidDataException($"Five could not read back the XDCE it wrote ({xdcePath}).");
            // The count Five's own loader finds in the written XDCE; the progress line and the
            // result report it beside the plate's image count.
            int imagesFive = companion.Images.Count;

            clock.Stop();
            // The wording differs for in place and copy; MB here is decimal, bytes divided by a
            // million.
            progress?.Report(writesInPlace
                ? $"Wrote {Path.GetFileName(xdcePath)} for {plate.Images.Count} images in {clock.Elapsed.TotalSeconds:0.#} s; Five loads {imagesFive} of them."
                : $"Copied {copiedImages} images ({copiedBytes / 1e6:0.#} MB) and wrote {Path.GetFileName(xdcePath)} in {clock.Elapsed.TotalSeconds:0.#} s; Five loads {imagesFive} of them.");

            // ImagesWritten counts copies only, so it is 0 in place; BytesWritten adds the XDCE's
            // size to the copied bytes.
            return new OmeTiffConversionResult
            {
                SourceMetadata = input,
                OutputFolder = output,
                CompanionFile = xdcePath,
                PlateId = plate.PlateId,
                SourceFiles = sourceFiles.Count,
                ImagesWritten = copiedImages,
                BytesWritten = copiedBytes + xdceBytes,
                Seconds = clock.Elapsed.TotalSeconds,
                ImagesFiveLoads = imagesFive,
                Notes = notes,
            };
        }
        catch
        {
            // Runs for every exception, cancellation included; in place the bag holds only the
            // .part and XDCE paths, so the source images are never deleted.
            RemovePartialOutput(output, written, createdFolder);
            throw;
        }
    }

    /// <summary>
    /// Builds the <see cref="VendorPlate"/> model from the Incucyte TIFFs in <paramref name="folder"/> — the image
    /// geometry from its tag-60020 block, the plate layout from its well names, the stage positions from
    /// each image's metadata.
    /// </summary>
    internal static VendorPlate ReadPlate(string folder, IProgress<string>? progress, IProgress<OmeTiffConversionProgress>? imageProgress,
        CancellationToken token, int maxParallel, List<string> notes, out List<string> sourceFiles)
    {
        var files = new List<(string Path, ImageName Name)>();
        int foreignFiles = 0;
        // Top level only; names that do not parse are counted so a note can say how many were left
        // out.
        foreach (string path in Directory.EnumerateFiles(folder, "*.tif*", VendorPlateMetadata.TopLevelAnyCase))
        {
            if (TryParseName(Path.GetFileName(path), out ImageName meta)) files.Add((path, meta));
            else foreignFiles++;
        }
        if (files.Count == 0)
            throw new InvalidDataException($"'{folder}' holds no Incucyte-named TIFFs (<vessel>_<well>_<image>_<YYYY>y<MM>m<DD>d_<HH>h<MM>m.tif).");
        // Ordinal name order makes the run repeatable: the same folder always yields the same
        // infos[0], which sets the plate-wide geometry, and the same order of sourceFiles.
        files.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(a.Path), Path.GetFileName(b.Path)));

        // Vessel names compare case-insensitively, so "Plate" and "plate" count as one; images of
        // two vessels would collide on well and scan time, so mixed folders are refused.
        var vessels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, name) in files) vessels.Add(name.Vessel);
        if (vessels.Count > 1)
            throw new InvalidDataException($"'{folder}' holds images of {vessels.Count} Incucyte vessels " +
                $"({string.Join(", ", vessels)}); convert one vessel per folder.");

        progress?.Report($"Reading the Incucyte metadata of {files.Count} images in {folder}");
        var infos = new ImageInfo[files.Count];
        var readErrors = new string[files.Count];
        // Progress text comes every 500 headers or every tenth of the run, whichever is more;
        // counter ticks come about 200 times per run and at most every image: 12,000 files give
        // text every 1,200 and ticks every 60.
        int done = 0, reportEvery = Math.Max(500, files.Count / 10), tickEvery = Math.Max(1, files.Count / 200);
        imageProgress?.Report(new OmeTiffConversionProgress(0, files.Count, 0));
        // Each iteration writes only its own slot in infos and readErrors, so no lock is needed;
        // only the shared counter goes through Interlocked.
        Parallel.For(0, files.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, maxParallel),
            CancellationToken = token,
        }, i =>
        {
            // A header that fails is recorded rather than thrown, so one pass can report every bad
            // file together.
            try { infos[i] = ReadImageInfo(files[i].Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
                                            System.Xml.XmlException or ArgumentException or FormatException or OverflowException)
            { readErrors[i] = Path.GetFileName(files[i].Path) + ": " + ex.Message; }
            int n = Interlocked.Increment(ref done);
            if (n % reportEvery == 0) progress?.Report($"{n} / {files.Count} image headers");
            // The n == files.Count test reports the final count even when it is not a multiple of
            // tickEvery.
            if (n % tickEvery == 0 || n == files.Count) imageProgress?.Report(new OmeTiffConversionProgress(n, files.Count, 0));
        });
        // Cancellation is checked again once the loop has finished.
        token.ThrowIfCancellationRequested();

        // ── validate, and decide the layout ──
        var problems = new List<string>();
        foreach (string? readError in readErrors) if (readError != null) problems.Add(readError);
        // Read failures are thrown before the checks below, which read every infos entry and would
        // otherwise meet nulls.
        ThrowIfProblems(folder, problems);

        var scanTimes = new List<DateTime>();
        var scanTimesSeen = new HashSet<DateTime>();
        // Distinct scan times from the file names, sorted, give the timepoint index: scans at
        // 13h48m, 15h48m and 17h48m become 0, 1 and 2. Timepoints come from the names, not from
        // the metadata TimeStamp.
        foreach (var (_, meta) in files) if (scanTimesSeen.Add(meta.ScanTime)) scanTimes.Add(meta.ScanTime);
        scanTimes.Sort();
        var timepointOf = new Dictionary<DateTime, int>();
        for (int i = 0; i < scanTimes.Count; i++) timepointOf[scanTimes[i]] = i;

        // The alphabetically first file is the reference every other image must match.
        ImageInfo first = infos[0];
        var wellsSeen = new HashSet<(int Row, int Column, int Field, int Timepoint)>();
        int maxRow = 0, maxColumn = 0;
        for (int i = 0; i < files.Count; i++)
        {
            ImageName meta = files[i].Name;
            ImageInfo info = infos[i];
            string file = Path.GetFileName(files[i].Path);

            // Rebuilds the well name from the file name's row and column and compares it, ignoring
            // case, with the metadata's WellorSector; the image number must equal
            // UnityBasedImageIndex.
            string well = MicroplateGeometry.RowLetters(meta.Row) + meta.Column.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(info.Well, well, StringComparison.OrdinalIgnoreCase) || info.Index != meta.Image)
                problems.Add($"{file}: its metadata says well {info.Well} image {info.Index}");
            // Pixel spacing, size, bit depth, image type and magnification must equal the first
            // image's, since the plate records them once; spacing is compared exactly as doubles.
            if (info.PixelUm != first.PixelUm || info.Width != first.Width || info.Height != first.Height
                || info.Bits != first.Bits || !string.Equals(info.ImageType, first.ImageType, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(info.Magnification, first.Magnification, StringComparison.OrdinalIgnoreCase))
                problems.Add($"{file}: {Describe(info)} differs from {Describe(first)}");
            if (info.SamplesPerPixel > 1) problems.Add($"{file}: is a colour (RGB) export; export each channel as grayscale TIFFs");
            // Channel and Z are always 0 here, so row, column, image and timepoint must be unique;
            // a second file with the same key would describe the same image twice.
            if (!wellsSeen.Add((meta.Row, meta.Column, meta.Image, timepointOf[meta.ScanTime])))
                problems.Add($"{file}: repeats well {well} image {meta.Image} of the {meta.ScanTime:yyyy-MM-dd HH:mm} scan");

            // The largest row and column seen feed PlateLayout when the labware name does not
            // settle the size.
            maxRow = Math.Max(maxRow, meta.Row);
            maxColumn = Math.Max(maxColumn, meta.Column);
        }
        // All checks run before this throw, so one message covers problems across the whole
        // folder.
        ThrowIfProblems(folder, problems);

        (int rows, int columns) = PlateLayout(first.Labware, maxRow, maxColumn, notes);
        // Empty metadata falls back to "Brightfield" for the channel name and to VendorName for
        // hardware; magnification takes the first number in its text, or 0.
        string imageType = string.IsNullOrWhiteSpace(first.ImageType) ? "Brightfield" : first.ImageType.Trim();
        double magnification = ParseNumber(first.Magnification) ?? 0;
        string hardware = string.IsNullOrWhiteSpace(first.Hardware) ? VendorName : first.Hardware;
        // The plate id is the folder name; together with the vessel it seeds the plate Uuid, and
        // that seeds each image Guid, so converting the same folder again yields the same ids.
        string plateId = PlateIdFor(folder);
        string vessel = files[0].Name.Vessel;
        // The vessel name is only noted when it differs from the folder name used as plate id.
        if (!string.Equals(vessel, plateId, StringComparison.OrdinalIgnoreCase))
            notes.Add($"Incucyte vessel name: {vessel}.");
        if (foreignFiles > 0) notes.Add($"{foreignFiles} other TIFF(s) in the folder are not Incucyte-named and were left out.");

        // ── assemble ──
        var plate = new VendorPlate
        {
            Vendor = VendorName,
            ApplicationName = VendorName,
            ApplicationVersion = first.Software,
            PlateId = plateId,
            PlateTypeName = string.IsNullOrWhiteSpace(first.Labware) ? $"{rows * columns}-well plate" : first.Labware,
            Uuid = StableGuid("incucyte-xdce:" + plateId + ":" + vessel),
            Rows = rows,
            Columns = columns,
            PixelWidthUm = first.PixelUm,
            PixelHeightUm = first.PixelUm,
            ImageWidth = first.Width,
            ImageHeight = first.Height,
            Binning = "1 X 1",
            Magnification = magnification,
            ObjectiveName = magnification > 0 ? hardware + " " + magnification.ToString("0.##", CultureInfo.InvariantCulture) + "X" : hardware,
            TimePointCount = scanTimes.Count,
        };
        // A single channel; it counts as transmitted light when its name contains "phase" or
        // "bright" in any case, and its exposure comes from the first image, or 0.
        plate.Channels.Add(new VendorChannel
        {
            Index = 0,
            Name = imageType,
            ExposureMs = first.ExposureMs ?? 0,
            TransmittedLight = imageType.Contains("phase", StringComparison.OrdinalIgnoreCase)
                || imageType.Contains("bright", StringComparison.OrdinalIgnoreCase),
        });

        DateTime? created = null;
        // Read once outside the loop, after the initializer has set pixel and image sizes; every
        // image uses the same field size.
        double fieldW = plate.FieldWidthUm, fieldH = plate.FieldHeightUm;
        int unpositioned = 0;
        // sourceFiles keeps the sorted file order, which is the order CopyImages receives.
        sourceFiles = new List<string>(files.Count);
        for (int i = 0; i < files.Count; i++)
        {
            ImageName name = files[i].Name;
            ImageInfo info = infos[i];
            (double wellCentreX, double wellCentreY) = plate.WellCenterUm(name.Row, name.Column);

            double? offsetX = null, offsetY = null;
            // Only an image with all four coordinates gets an offset; anything less counts as
            // unpositioned and sits at its well centre.
            if (info.GantryXMm.HasValue && info.CenterXMm.HasValue && info.GantryYMm.HasValue && info.CenterYMm.HasValue)
            {
                // The centre of the sector imaged minus the gantry position, from millimetres to micrometres.
                offsetX = -(info.GantryXMm.Value - info.CenterXMm.Value) * 1000.0;
                // The sign makes offset = (centre − gantry) × 1000: gantry (−39.7871, −19.5210) mm
                // and centre (−39.5, −19.8) mm give 287.1 µm and −279 µm.
                offsetY = -(info.GantryYMm.Value - info.CenterYMm.Value) * 1000.0;
            }
            else unpositioned++;

            // The metadata TimeStamp is preferred, with the name's scan time as fallback; the
            // earliest across all images becomes the plate's Created time.
            DateTime acquired = info.Acquired ?? name.ScanTime;
            if (created is null || acquired < created) created = acquired;

            sourceFiles.Add(files[i].Path);
            // Field is zero-based (image 1 becomes field 0); the stage position is the well centre
            // plus offset, shifted back by half a field in each axis; TimestampSec counts seconds
            // since the Unix epoch.
            plate.Images.Add(new VendorImage
            {
                FileName = Path.GetFileName(files[i].Path),
                Guid = StableGuid(plate.Uuid + "/" + Path.GetFileName(files[i].Path)),
                Row = name.Row,
                Column = name.Column,
                Field = name.Image - 1,
                Channel = 0,
                TimePoint = timepointOf[name.ScanTime],
                ZIndex = 0,
                PlateXUm = wellCentreX + (offsetX ?? 0) - fieldW / 2,
                PlateYUm = wellCentreY + (offsetY ?? 0) - fieldH / 2,
                OffsetFromWellCenterXUm = offsetX,
                OffsetFromWellCenterYUm = offsetY,
                FocusZUm = info.FocusUm,
                ExposureMs = info.ExposureMs,
                TimestampSec = (acquired - DateTime.UnixEpoch).TotalSeconds,
            });
        }
        plate.Created = created;
        // Unplaced images are kept, not refused; the note tells the caller how many there are.
        if (unpositioned > 0) notes.Add($"{unpositioned} image(s) record no gantry position; they are placed at their well centre.");

        // The images were built in file-name order, where "A10" sorts before "A2"; this puts them
        // in timepoint, row, column, field order.
        plate.Images.Sort(CompareImages);

        // Notes go into the plate as well as staying in the caller's list, which Convert returns.
        foreach (string note in notes) plate.Notes.Add(note);
        return plate;
    }

    /// <summary>
    /// Orders by timepoint, then row, column and field. ReadPlate rejects duplicate keys, so no two
    /// images tie and the unstable List.Sort gives one fixed order.
    /// </summary>
    static int CompareImages(VendorImage a, VendorImage b)
    {
        int c = a.TimePoint.CompareTo(b.TimePoint);
        if (c == 0) c = a.Row.CompareTo(b.Row);
        if (c == 0) c = a.Column.CompareTo(b.Column);
        if (c == 0) c = a.Field.CompareTo(b.Field);
        return c;
    }

    /// <summary>
    /// A one-line summary of the properties ReadPlate compares, used to show how an image differs
    /// from the first.
    /// </summary>
    static string Describe(ImageInfo info)
        => $"{info.ImageType} {info.Magnification}X {info.PixelUm.ToString("0.####", CultureInfo.InvariantCulture)} µm {info.Width}×{info.Height} {info.Bits}-bit";

    static void ThrowIfProblems(string folder, List<string> problems)
    {
        if (problems.Count == 0) return;
        // Throws only if something was collected; the message lists the first MaxProblemsListed
        // entries and counts the rest: 15 problems give 12 lines and "… and 3 more".
        var message = new StringBuilder($"'{folder}' was not converted: {problems.Count} image(s) disagree with their names or with the rest of the plate.");
        for (int i = 0; i < problems.Count && i < MaxProblemsListed; i++) message.Append(Environment.NewLine).Append("  ").Append(problems[i]);
        if (problems.Count > MaxProblemsListed) message.Append(Environment.NewLine).Append($"  … and {problems.Count - MaxProblemsListed} more");
        throw new InvalidDataException(message.ToString());
    }

    /// <summary>
    /// The wells a vessel holds. Read from its own labware name where it has one (<c>"96 well, Corning"</c>,
    /// <c>"24-well plate"</c>) so a plate with no imaged well in its last rows is still reported as full size,
    /// and from the wells present otherwise, since that is always enough room for every image.
    /// </summary>
    /// <remarks>
    /// Row-major SBS rows are letters (<see cref="MicroplateGeometry.RowLetters"/>), so the count names the
    /// whole geometry: 96 is 8 × 12, 384 is 16 × 24, 1536 is 32 × 48.
    /// </remarks>
    internal static (int Rows, int Columns) PlateLayout(string? labware, int maxRow, int maxColumn, List<string>? notes)
    {
        // The first "<digits> well" in the labware name, with optional spaces and one hyphen: "96
        // well, Corning" and "24-well plate" both match.
        Match count = WellCountPattern.Match(labware ?? "");
        // NumberStyles.None takes plain digits; a count too large for int fails to parse and goes
        // straight to the fallback without a note.
        if (count.Success && int.TryParse(count.Groups["count"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int wells))
        {
            // Only these seven counts have known dimensions; any other count maps to null.
            var dims = wells switch
            {
                6 => (2, 3), 12 => (3, 4), 24 => (4, 6), 48 => (6, 8),
                96 => (8, 12), 384 => (16, 24), 1536 => (32, 48),
                _ => ((int, int)?)null,
            };
            // The labware size wins only if every imaged well fits it; otherwise a note is added
            // and the wells decide.
            if (dims is { } known && maxRow <= known.Item1 && maxColumn <= known.Item2) return known;
            notes?.Add($"The labware \"{labware}\" does not hold every imaged well; the plate layout comes from the wells instead.");
        }

        // Wells present only: the smallest of 96, 384 and 1536 wells that holds them.
        if (maxRow <= 8 && maxColumn <= 12) return (8, 12);
        // Highest row I (9) and column 5 exceed 8 × 12 but fit 16 × 24, giving 384 wells. File
        // names allow rows A–P only, so 32 × 48 is reached only through a column above 24.
        if (maxRow <= 16 && maxColumn <= 24) return (16, 24);
        return (32, 48);
    }

    /// <summary>
    /// Copies the images into <paramref name="output"/> in parallel, recording each file before it is written
    /// so a failed write can take it back out.
    /// </summary>
    static (int Copied, long Bytes) CopyImages(List<string> sourceFiles, string output,
        System.Collections.Concurrent.ConcurrentBag<string> written, IProgress<string>? progress, IProgress<OmeTiffConversionProgress>? imageProgress,
        CancellationToken token, int maxParallel)
    {
        int total = sourceFiles.Count;
        progress?.Report($"Copying {total} Incucyte images into {output}");
        imageProgress?.Report(new OmeTiffConversionProgress(0, total, 0));
        int copied = 0;
        long bytes = 0;
        // Progress text every 100 copies or every twentieth of the total, whichever is more;
        // counter ticks about 200 times per run.
        int reportEvery = Math.Max(100, total / 20), tickEvery = Math.Max(1, total / 200);
        Parallel.ForEach(sourceFiles, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = token }, source =>
        {
            // Checked per file so a cancellation stops new copies promptly; Parallel.ForEach also
            // throws once the token is cancelled.
            token.ThrowIfCancellationRequested();
            string destination = Path.Combine(output, Path.GetFileName(source));
            // The destination is recorded before the copy starts, so a copy that fails halfway is
            // still removed by RemovePartialOutput.
            written.Add(destination);
            // overwrite: false makes a name clash throw instead of replacing an existing file.
            File.Copy(source, destination, overwrite: false);
            // The running byte total returned by Interlocked.Add is what the progress tick
            // reports, not this file's size.
            long size = Interlocked.Add(ref bytes, new FileInfo(destination).Length);
            int n = Interlocked.Increment(ref copied);
            if (n % reportEvery == 0) progress?.Report($"{n} / {total} images");
            if (n % tickEvery == 0 || n == total) imageProgress?.Report(new OmeTiffConversionProgress(n, total, size));
        });
        // A last check after all copies, so a cancellation during the final files still throws.
        token.ThrowIfCancellationRequested();
        return (copied, bytes);
    }

    /// <summary>Writes the XDCE companion beside the images.</summary>
    static long WriteXdce(VendorPlate plate, string xdcePath, System.Collections.Concurrent.ConcurrentBag<string> written)
    {
        // The XML comment goes before the root element, marking the file as built from Incucyte
        // metadata.
        var document = VendorPlateXdceBuilder.Build(plate);
        document.Root?.AddBeforeSelf(new System.Xml.Linq.XComment(
            " Written by FiveAvalonia from the Incucyte ImageInfo metadata in each TIFF. Not an IN Cell acquisition: file names, wells, fields, timepoints, pixel size and stage positions come from Incucyte. "));

        // Built beside its destination and moved into place: a companion must never exist half-written under its name.
        string part = xdcePath + ".part";
        // Recorded before writing so a failed save removes the .part; a stale .part left from
        // earlier is deleted first.
        written.Add(part);
        if (File.Exists(part)) File.Delete(part);
        // Latin-1 encoding, tab indentation and CRLF line ends for the saved file.
        var settings = new System.Xml.XmlWriterSettings
        {
            Encoding = System.Text.Encoding.Latin1,
            Indent = true,
            IndentChars = "\t",
            NewLineChars = "\r\n",
            NewLineHandling = System.Xml.NewLineHandling.Replace,
        };
        using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(part, settings))
            document.Save(writer);
        // File.Move without overwrite throws if the XDCE name already exists, which Convert's
        // earlier checks exclude for both in-place and copy output.
        File.Move(part, xdcePath);
        // Added only after the move, so a later failure, such as the read-back in Convert, also
        // deletes the finished file.
        written.Add(xdcePath);
        // This size is added to BytesWritten in the result.
        return new FileInfo(xdcePath).Length;
    }

    /// <summary>Takes out whatever a failed write left behind — the copies, a half-written XDCE and its .part, and a folder this call created that nothing else is in.</summary>
    static void RemovePartialOutput(string output, IEnumerable<string> written, bool createdFolder)
    {
        // Every recorded path is tried; a missing one is skipped, and a failure is traced rather
        // than thrown so the original exception is the one the caller sees.
        foreach (string file in written)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.WriteLine($"[{VendorName}] Could not remove partial file {file}: {ex.Message}");
            }
        }
        try
        {
            // The folder goes only when this call created it and it is now empty; a file that
            // could not be deleted keeps it in place.
            if (createdFolder && Directory.Exists(output) && !Directory.EnumerateFileSystemEntries(output).Any())
                Directory.Delete(output);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine($"[{VendorName}] Could not remove partial folder {output}: {ex.Message}");
        }
    }

    /// <summary>
    /// A GUID derived from <paramref name="text"/> by its SHA-1 hash, in the name-based (version 5) layout —
    /// the same text always gives the same id.
    /// </summary>
    internal static string StableGuid(string text)
    {
        // SHA-1 gives 20 bytes and the first 16 form the GUID; a null text hashes like an empty
        // one.
        byte[] hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
        byte[] guid = new byte[16];
        Array.Copy(hash, guid, 16);
        // Sets the high nibble of byte 6 to 5 and the top two bits of byte 8 to binary 10, the
        // version and variant fields of a name-based GUID.
        guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
        // Upper-case hyphenated text, the same for the same input.
        return new Guid(guid).ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Vessel is matched lazily, so it may contain underscores as long as the rest still matches;
    /// the row is one letter A–P, the column one or two digits, the image up to four, the extension
    /// .tif or .tiff, all case-insensitive.
    /// </summary>
    private static readonly Regex ImageNamePattern = new Regex(
        @"^(?<vessel>.+?)_(?<row>[A-P])(?<column>\d{1,2})_(?<image>\d{1,4})_(?<year>\d{4})y(?<month>\d{1,2})m(?<day>\d{1,2})d_(?<hour>\d{1,2})h(?<minute>\d{1,2})m\.tiff?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// An optional sign, digits and an optional fraction; no exponent.
    /// </summary>
    private static readonly Regex NumberPattern = new Regex(@"[-+]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);

    /// <summary>
    /// Two such numbers in parentheses, separated by a comma with optional spaces.
    /// </summary>
    private static readonly Regex PairPattern = new Regex(@"\(\s*(?<x>[-+]?\d+(?:\.\d+)?)\s*,\s*(?<y>[-+]?\d+(?:\.\d+)?)\s*\)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Digits followed by "well", allowing spaces and one hyphen between: matches "96 well",
    /// "24-well" and "384well".
    /// </summary>
    private static readonly Regex WellCountPattern = new Regex(@"(?<count>\d+)\s*-?\s*well", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>One image, by the name the scanner gave it — <c>&lt;vessel&gt;_&lt;well&gt;_&lt;image&gt;_&lt;scan&gt;.tif</c>.</summary>
    internal readonly record struct ImageName(string Vessel, int Row, int Column, int Image, DateTime ScanTime);

    /// <summary>What an Incucyte image's TIFF tags and tag-60020 block record about it.</summary>
    internal sealed class ImageInfo
    {
        public string MetadataVersion { get; init; } = "";
        public string Well { get; init; } = "";
        /// <summary>
        /// UnityBasedImageIndex, one-based, or 0 when missing; checked against the image number in
        /// the file name.
        /// </summary>
        public int Index { get; init; }
        public int ImagesPerWell { get; init; }
        public string ImageType { get; init; } = "";
        public string Magnification { get; init; } = "";
        /// <summary>
        /// FullResPixelSpacing in micrometres; 0 when missing, which Convert treats as no spacing
        /// recorded.
        /// </summary>
        public double PixelUm { get; init; }
        /// <summary>
        /// Gantry and sector-centre coordinates in millimetres; ReadPlate needs all four to place
        /// an image.
        /// </summary>
        public double? GantryXMm { get; init; }
        public double? GantryYMm { get; init; }
        public double? CenterXMm { get; init; }
        public double? CenterYMm { get; init; }
        public double? FocusUm { get; init; }
        public double? ExposureMs { get; init; }
        /// <summary>
        /// The metadata TimeStamp, read as month/day/year with a 24-hour clock, or null.
        /// </summary>
        public DateTime? Acquired { get; init; }
        public string Labware { get; init; } = "";
        public string Hardware { get; init; } = "";
        /// <summary>
        /// The first page's TIFF Software tag, trimmed; it becomes the plate's application version.
        /// </summary>
        public string Software { get; init; } = "";
        public int Width { get; init; }
        public int Height { get; init; }
        public int Bits { get; init; }
        /// <summary>
        /// 1 for grayscale; above 1 marks an RGB export, which is refused.
        /// </summary>
        public int SamplesPerPixel { get; init; }
    }
}
