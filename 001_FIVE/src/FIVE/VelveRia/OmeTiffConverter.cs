using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Converts plates Five cannot open directly — OME-TIFF plates that keep several images in each file,
/// Thermo Cellomics plates and Zeiss CZI plates — into ordinary OME-TIFF plates.
/// </summary>
/// <remarks>
/// <para>
/// An OME-TIFF plate in which a TIFF holds several images cannot be imported by Five as it stands:
/// the images are bound to planes only by the <c>IFD=</c> offsets recorded in the OME-XML.
/// </para>
/// <para>
/// <see cref="Convert"/> reads that arrangement and writes, into a separate folder, one ordinary
/// OME-TIFF per image, each paired by UUID to a <c>companion.ome</c> file that carries the whole
/// plate.
/// </para>
/// <para>
/// The source is never written: each image is written by <see cref="TiffSingleImageWriter"/> from
/// its page in the source, found through the directory offsets read once per file
/// (<see cref="TiffStructure"/>), and only the UUID and the reference to the companion file are
/// new in the metadata.
/// </para>
/// </remarks>
public static partial class OmeTiffConverter
{
    /// <summary>
    /// The number of planes handed to one worker task.
    /// A task opens its file once and reads one directory per plane. This bounds both the
    /// number of open files and the amount of scheduling overhead for a large run.
    /// </summary>
    private const int PlanesPerTask = 64;

    /// <summary>Suffix added to a plate folder's name for the default output folder; originals are never modified.</summary>
    public const string OutputSuffix = "_Five";

    /// <summary>Name of the file that records a plate's pixel size.</summary>
    public const string PixelSizeFileName = "FIV_PixelSize.json";

    /// <summary>
    /// True when <paramref name="path"/> is a vendor acquisition file the converter understands.
    /// </summary>
    public static bool IsConvertiblePlateMetadataPath(string path)
    {
        return OmeTiffPlateReader.IsCompanionName(path)
            || OmeTiffPlateReader.IsOmeTiffName(path)
            || CellomicsPlateReader.IsCellomicsImageName(path)
            || CziPlateReader.IsCziName(path);
    }

    /// <summary>
    /// Default output folder for a plate: the input folder's name with <see cref="OutputSuffix"/> appended, beside it.
    /// </summary>
    public static string DefaultOutputFolder(string plateFolder)
    {
        // A null folder becomes an empty string, so the result is just the suffix; trailing
        // separators are trimmed first so "C:\Plates\P1\" gives "C:\Plates\P1_Five" rather than a
        // "_Five" folder inside the plate.
        var trimmed = (plateFolder ?? "")
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed + OutputSuffix;
    }

    /// <summary>
    /// Describe and plan the conversion of the folder's plate without reading any pixel data.
    /// Returns null when the folder holds nothing this converter can change.
    /// Checks the vendor's layouts in order — OME-TIFF, Cellomics, CZI.
    /// </summary>
    public static OmeTiffConversionOffer? CheckFolder(string plateFolder)
    {
        try
        {
            // Any failure below is logged and turned into null, so a folder that cannot be
            // inspected simply gets no offer.
            if (string.IsNullOrWhiteSpace(plateFolder) || !Directory.Exists(plateFolder)) return null;
            // The full path, without a trailing separator, is the form the readers' caches and the
            // output-folder comparison expect.
            string folder = Path.GetFullPath(plateFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // No pixel data is read here.
            OmeTiffPlateReader.Forget(folder);
            string? metadataPath = OmeTiffPlateReader.MetadataFileForFolder(folder);
            // OME-TIFF is tried first; Cellomics, then CZI, then an OME image dataset's companion
            // file are tried only when no OME-TIFF metadata is found.
            if (metadataPath is null)
            {
                CellomicsPlateReader.Forget(folder);
                string? cellomics = CellomicsPlateReader.MetadataFileForFolder(folder);
                if (cellomics is not null) return CellomicsOffer(cellomics);
                CziPlateReader.Forget(folder);
                string? czi = CziPlateReader.MetadataFileForFolder(folder);
                if (czi is not null) return CziOffer(czi);
                // An OME image dataset's companion file counts too, once its OME-XML is found.
                metadataPath = FindUnclaimedImageDataset(folder);
                if (metadataPath is null) return null;
            }

            // Only one that Five cannot open as it stands gets an offer. This check is what
            // stops an ordinary OME-TIFF plate — every image its own TIFF — from being
            // offered a conversion it does not need.
            try
            {
                // A plate that reads without error is already importable, so no offer is made.
                OmeTiffPlateReader.Read(metadataPath);
                // Only an InvalidDataException that OmeTiffNeedsConversion recognises falls
                // through to the offer; any other failure reaches the outer catch and yields null.
                return null;
            }
            catch (InvalidDataException problem) when (OmeTiffNeedsConversion.Is(problem))
            {
            }

            var document = OmeImageDataset.LoadForImport(metadataPath);
            var plate = document.Plates.FirstOrDefault();
            // A document with no Plate element cannot be converted, so it gets no offer.
            if (plate is null) return null;
            // Notes are discarded here; the plan is built only to count images and source files.
            var jobs = PlanJobs(document, plate, []);

            // Sizes come from one listing of the plate folder's top level; a source file not found
            // there counts as zero bytes rather than failing the offer.
            var sizes = new DirectoryInfo(document.BaseDir).EnumerateFiles("*", VendorPlateMetadata.TopLevelAnyCase)
                .ToDictionary(f => f.FullName, f => f.Length, VendorPlateMetadata.PathComparer);
            var sourceFiles = jobs.Select(j => j.SourceFile).Distinct(VendorPlateMetadata.PathComparer).ToList();

            // The resolved size and where it comes from: given, written in the OME-XML, or read from
            // the files. The dialog fills its fields from this.
            var pixel = OmeTiffPlateReader.ResolvePixelSize(document);
            string target = DefaultOutputFolder(document.BaseDir);
            // The suggested output may hold an earlier conversion; forgetting its cache makes the
            // ExistingCopy check below look at the disk as it is now.
            OmeTiffPlateReader.Forget(target);

            return new OmeTiffConversionOffer
            {
                PlateFolder = document.BaseDir,
                PlateId = OmeTiffPlateReader.FirstNonEmpty(
                    OmeTiffPlateReader.Attr(plate, "Name"), Path.GetFileName(document.BaseDir)),
                Images = jobs.Count,
                SourceFiles = sourceFiles.Count,
                SourceBytes = sourceFiles.Sum(f => sizes.TryGetValue(f, out long s) ? s : 0),
                Format = "OME-TIFF",
                Reason = OmeImageDataset.IsLogicalWell(plate)
                    ? "is an OME image dataset that keeps several images in each file"
                    : "is an OME-TIFF plate that keeps several images in each file",
                SuggestedOutput = target,
                ExistingCopy = Directory.Exists(target) && OmeTiffPlateReader.MetadataFileForFolder(target) != null
                    ? target : null,
                FreeBytes = FreeSpace(target),
                PixelWidthUm = pixel.Found ? pixel.WidthUm : default(double?),
                PixelHeightUm = pixel.Found ? pixel.HeightUm : default(double?),
                PixelSizeSource = pixel.Source,
            };
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[OME-TIFF] Could not check {plateFolder} for conversion: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A Cellomics plate's conversion offer, with the pixel size from the image header.
    /// </summary>
    private static OmeTiffConversionOffer CellomicsOffer(string metadataPath)
    {
        var plate = CellomicsPlateReader.ReadPlate(metadataPath);
        // A zero or negative size means the header records none; the offer then leaves the size
        // fields empty for the dialog to fill.
        var (pixelX, pixelY) = CellomicsPlateReader.PixelSizeUm(plate.Header);
        string target = DefaultOutputFolder(plate.Folder);
        OmeTiffPlateReader.Forget(target);
        return new OmeTiffConversionOffer
        {
            Format = "Thermo Cellomics",
            Reason = $"is a Thermo Cellomics plate (.{Path.GetExtension(metadataPath).TrimStart('.').ToUpperInvariant()} "
                   + "images, which Five cannot open directly)",
            PlateFolder = plate.Folder,
            PlateId = plate.PlateId,
            Images = plate.Images.Count * plate.Header.Planes,
            SourceFiles = plate.Images.Count,
            SourceBytes = plate.Images.Count * (long)plate.Header.PlaneBytes * plate.Header.Planes,
            SuggestedOutput = target,
            ExistingCopy = Directory.Exists(target) && OmeTiffPlateReader.MetadataFileForFolder(target) != null
                ? target : null,
            FreeBytes = FreeSpace(target),
            PixelWidthUm = pixelX > 0 ? pixelX : default(double?),
            PixelHeightUm = pixelY > 0 ? pixelY : default(double?),
            PixelSizeSource = pixelX > 0 ? "the Cellomics image header" : null,
        };
    }

    /// <summary>
    /// A Zeiss CZI plate's conversion offer. The file's structure — scenes, fields, wells, sizes —
    /// is read here, but none of its pixel data; a plate the reader reports a problem with is
    /// offered with the reason it cannot be converted.
    /// </summary>
    private static OmeTiffConversionOffer CziOffer(string metadataPath)
    {
        var plate = CziPlateReader.ReadPlate(metadataPath);
        string target = DefaultOutputFolder(plate.Folder);
        OmeTiffPlateReader.Forget(target);
        // Images is one per plane across all fields, which is also the number of output TIFFs.
        int images = plate.Fields.Sum(f => f.Planes.Count);
        return new OmeTiffConversionOffer
        {
            Format = "Zeiss CZI",
            Reason = "is a Zeiss CZI plate, which Five cannot open directly",
            CannotConvertReason = plate.Problem,
            PreparationInstructions = plate.PreparationInstructions,
            PlateFolder = plate.Folder,
            PlateId = plate.PlateId,
            Images = images,
            SourceFiles = plate.Fields.Select(f => f.File.Path).Distinct(VendorPlateMetadata.PathComparer).Count(),
            SourceBytes = (long)images * plate.Width * plate.Height * (plate.BitsPerPixel / 8),
            SuggestedOutput = target,
            ExistingCopy = Directory.Exists(target) && OmeTiffPlateReader.MetadataFileForFolder(target) != null
                ? target : null,
            FreeBytes = FreeSpace(target),
            PixelWidthUm = plate.PixelWidthUm > 0 ? plate.PixelWidthUm : default(double?),
            PixelHeightUm = plate.PixelHeightUm > 0 ? plate.PixelHeightUm : default(double?),
            PixelSizeSource = plate.PixelWidthUm > 0 ? "the CZI scaling" : null,
        };
    }

    /// <summary>
    /// Free space of the disk the conversion will write to, in bytes; null where it cannot be
    /// asked.
    /// </summary>
    private static long? FreeSpace(string folder)
    {
        // The check is made on Windows only, and not for network shares.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // A path with no root cannot be asked; a UNC root ("\\server\share") is skipped
            // because it has no drive letter for DriveInfo.
            string root = Path.GetPathRoot(Path.GetFullPath(folder)) ?? "";
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready, such as an empty removable drive, reports no free space
            // rather than throwing.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception problem) when (problem is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Only the expected failures of path and drive queries mean "unknown"; any other
            // exception propagates.
            return null;
        }
    }

    /// <summary>
    /// Record a spatial calibration in the plate's <c>FIV_PixelSize.json</c>, so the plate opens
    /// at its true size.
    /// </summary>
    public static void SavePixelSize(string plateFolder, double widthUm, double heightUm)
    {
        OmeTiffPlateReader.WritePixelSizeFile(plateFolder, widthUm, heightUm);
    }

    /// <summary>Convert <paramref name="input"/> into <paramref name="outputFolder"/>.</summary>
    /// <param name="input">A plate folder, or its OME-XML, OME-TIFF, Cellomics or CZI file.</param>
    /// <param name="outputFolder">
    /// Where the result goes; it is created, and must differ from the plate folder and be empty.
    /// The input dataset is never written.
    /// </param>
    /// <param name="progress">Optional; receives one line per stage.</param>
    /// <param name="token">Cancels the run between images.</param>
    /// <param name="maxParallel">Images converted concurrently.</param>
    /// <param name="pixelWidthUm">X pixel size in micrometres, for a plate whose metadata records none.</param>
    /// <param name="pixelHeightUm">Y pixel size in micrometres; the X size is used where it is not positive.</param>
    public static OmeTiffConversionResult Convert(
        string input,
        string outputFolder,
        IProgress<string>? progress = null,
        CancellationToken token = default,
        int maxParallel = 8,
        double? pixelWidthUm = null,
        double? pixelHeightUm = null)
        => Convert(input, outputFolder, progress, imageProgress: null, token, maxParallel,
            pixelWidthUm, pixelHeightUm);

    /// <summary>Convert reporting structured progress after every image, for the modal dialog's bar.</summary>
    public static OmeTiffConversionResult Convert(
        string input,
        string outputFolder,
        IProgress<OmeTiffConversionProgress>? imageProgress,
        CancellationToken token = default,
        int maxParallel = 8,
        double? pixelWidthUm = null,
        double? pixelHeightUm = null)
        => Convert(input, outputFolder, progress: null, imageProgress, token, maxParallel,
            pixelWidthUm, pixelHeightUm);

    /// <param name="pixelWidthUm">X pixel size in micrometres, for a plate whose metadata
    /// records none. Ignored when the plate already records a size.</param>
    private static OmeTiffConversionResult Convert(
        string input,
        string outputFolder,
        IProgress<string>? progress,
        IProgress<OmeTiffConversionProgress>? imageProgress,
        CancellationToken token,
        int maxParallel,
        double? pixelWidthUm,
        double? pixelHeightUm)
    {
        var clock = Stopwatch.StartNew();
        // The input is resolved to one metadata file; its extension alone picks the Cellomics, CZI
        // or OME-TIFF path.
        string metadataPath = ResolveInput(input);
        bool cellomics = CellomicsPlateReader.IsCellomicsImageName(metadataPath);
        bool czi = CziPlateReader.IsCziName(metadataPath);

        // Only the OME-TIFF path has an OME-XML document and plate; for Cellomics and CZI both
        // stay null and the null-forgiving uses below apply only on the OME-TIFF branch.
        var document = cellomics || czi ? null : OmeImageDataset.LoadForImport(metadataPath);
        var plate = cellomics || czi
            ? null
            : document!.Plates.FirstOrDefault()
              ?? throw new InvalidDataException(
                     $"'{Path.GetFileName(metadataPath)}' has no Plate; Five converts OME-TIFF plates only.");

        string sourceFolder = cellomics || czi
            ? Path.GetDirectoryName(metadataPath) ?? ""
            : document!.BaseDir;
        // The output path is normalised before the checks, so relative and absolute spellings of
        // the same folder compare equal.
        string output = Path.GetFullPath(outputFolder ?? "");
        if (string.IsNullOrWhiteSpace(outputFolder))
            throw new ArgumentException("An output folder is required.");
        // The comparison ignores case, so an output spelled with other capitals than the plate
        // folder is still refused.
        if (string.Equals(output.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                sourceFolder, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "The output folder must differ from the plate folder; the original files are never changed.");
        // A non-empty output is refused, so cleanup after a failure can only ever delete files
        // this run wrote.
        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            throw new IOException($"The output folder '{output}' is not empty.");

        // Recorded before creating it: the folder is deleted after a failure only if this run
        // created it.
        bool createdFolder = !Directory.Exists(output);
        Directory.CreateDirectory(output);
        // Each worker adds its target path before writing, so a file cut off part-way is still
        // removed on failure.
        var written = new ConcurrentBag<string>();
        try
        {
            return cellomics
                ? ConvertCellomics(metadataPath, output, written, progress, imageProgress,
                    token, maxParallel, clock, pixelWidthUm, pixelHeightUm)
                : czi
                    ? ConvertCzi(metadataPath, output, written, progress, imageProgress,
                        token, maxParallel, clock, pixelWidthUm, pixelHeightUm)
                    : ConvertInto(document!, plate!, metadataPath, output, written, progress,
                        imageProgress, token, maxParallel, clock, pixelWidthUm, pixelHeightUm);
        }
        catch
        {
            // Cancellation and every other error alike remove the partial output before being
            // rethrown to the caller.
            RemovePartialOutput(output, written, createdFolder);
            throw;
        }
    }

    /// <summary>Plan and write a source that keeps several images per file, into the empty output folder.</summary>
    private static OmeTiffConversionResult ConvertInto(
        OmeDocument document,
        XElement plate,
        string metadataPath,
        string output,
        ConcurrentBag<string> written,
        IProgress<string>? progress,
        IProgress<OmeTiffConversionProgress>? imageProgress,
        CancellationToken token,
        int maxParallel,
        Stopwatch clock,
        double? pixelWidthUm,
        double? pixelHeightUm)
    {
        var notes = new List<string>();

        // The plate's own size wins. The dialog's size only fills the gap where the plate
        // records none.
        var pixel = OmeTiffPlateReader.ResolvePixelSize(document);
        (double, double)? physicalSize = null;
        // A size from the OME-XML is already in the copied document, so only a size found
        // elsewhere (such as the pixel size file) is stamped; a value given by the dialog is used
        // only when nothing is found.
        if (pixel.Found && pixel.Source != "the OME-XML")
            physicalSize = (pixel.WidthUm, pixel.HeightUm);
        else if (!pixel.Found && pixelWidthUm is > 0)
            physicalSize = (pixelWidthUm.Value, pixelHeightUm is > 0 ? pixelHeightUm.Value : pixelWidthUm.Value);
        if (pixel.Source == "the OME-XML" && pixelWidthUm is not null)
            notes.Add("The OME-XML records a pixel size, so the copy keeps it instead of the value given.");
        var jobs = PlanJobs(document, plate, notes);
        // With no planes on disk there is nothing to write, so the run fails rather than producing
        // an empty plate.
        if (jobs.Count == 0)
            throw new InvalidDataException(
                $"None of the images listed in '{Path.GetFileName(metadataPath)}' are on disk.");

        string plateId = OmeTiffPlateReader.FirstNonEmpty(
            OmeTiffPlateReader.Attr(plate, "Name"), Path.GetFileName(document.BaseDir), "plate");
        string companionName = SafeName(plateId, "plate") + ".companion.ome";
        // One UUID for the companion, which every output TIFF names in its BinaryOnly element.
        string companionUuid = "urn:uuid:" + Guid.NewGuid();
        string ns = document.Root.Name.NamespaceName;

        progress?.Report(
            $"Converting {jobs.Count} images from {jobs.Select(j => j.SourceFile).Distinct().Count()} file(s) into {output}");

        // The page offset of every directory, read once per source file and in parallel
        // across files. Without it every task would have to walk the linked list of
        // directories from the start to reach its page.
        var directoryOffsets = ReadDirectoryOffsets(jobs, maxParallel, token);

        long bytesWritten = 0;
        int imagesWritten = 0;
        // Text progress is reported about every 5% of the images, but never more often than every
        // 100 images; the bar is ticked about every 0.5%. For 10,000 images that is every 500 and
        // every 50.
        int reportEvery = Math.Max(100, jobs.Count / 20);
        int tickEvery = Math.Max(1, jobs.Count / 200);
        imageProgress?.Report(new OmeTiffConversionProgress(0, jobs.Count, 0));

        // Order by file and page, so each worker reads its source file front to back.
        var tasks = jobs
            .GroupBy(j => j.SourceFile)
            .SelectMany(g => g.OrderBy(j => j.Ifd).Chunk(PlanesPerTask))
            .ToList();

        // Chunks of one file run in parallel with each other, so several tasks may read the same
        // source file at once, each with its own handle.
        Parallel.ForEach(
            tasks,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = token },
            chunk =>
            {
                // One read buffer per task, reused across its planes.
                byte[] readBuffer = new byte[1024 * 1024];
                // Each task opens its own handle on the source, so no reader is shared between
                // threads.
                using var tiff = TiffStructure.Open(chunk[0].SourceFile, 65536);
                long[] offsets = directoryOffsets[chunk[0].SourceFile];
                foreach (var job in chunk)
                {
                    token.ThrowIfCancellationRequested();
                    // The offsets stop early when a file has fewer directories than the OME-XML
                    // expects; this reports the shortfall instead of an index error.
                    if (job.Ifd >= offsets.Length)
                        throw new InvalidDataException(
                            $"'{Path.GetFileName(job.SourceFile)}' has {offsets.Length} images; the OME-XML expects image {job.Ifd + 1}.");
                    var directory = tiff.ReadDirectory(offsets[job.Ifd]);

                    string comment = BinaryOnlyXml(ns, job.Uuid, companionName, companionUuid);
                    string target = Path.Combine(output, job.OutputName);
                    // The path is recorded before writing so that a write failing part-way still
                    // leaves it in the list for cleanup.
                    written.Add(target);
                    long wrote = TiffSingleImageWriter.Write(tiff, directory, target, comment, readBuffer);
                    // The totals are shared across tasks, so they change only through Interlocked;
                    // the returned values are this task's own snapshot to report.
                    long total = Interlocked.Add(ref bytesWritten, wrote);
                    int done = Interlocked.Increment(ref imagesWritten);
                    if (done % reportEvery == 0)
                        progress?.Report($"{done} / {jobs.Count} images");
                    // The last image always reports, so the bar ends at 100% even when the count
                    // is not a multiple of tickEvery.
                    if (done % tickEvery == 0 || done == jobs.Count)
                        imageProgress?.Report(new OmeTiffConversionProgress(done, jobs.Count, total));
                }
            });

        var companionPath = Path.Combine(output, companionName);
        // A cancellation that arrives after the last image still stops the run before the
        // companion is written, so no output is left that looks complete.
        token.ThrowIfCancellationRequested();
        written.Add(companionPath);
        // The temporary ".part" file is recorded too, so a failure while the companion is being
        // written removes it as well.
        written.Add(companionPath + ".part");
        WriteCompanion(document, jobs, companionPath, companionUuid, physicalSize);

        // Read the output back the way Five will open it.
        OmeTiffPlateReader.Forget(output);
        // The output is read back as Five will open it; an unreadable result throws here and
        // triggers the cleanup in Convert.
        var readBack = OmeTiffPlateReader.Read(companionPath);
        clock.Stop();
        notes.AddRange(readBack.Notes);
        progress?.Report(
            $"Wrote {imagesWritten} images ({bytesWritten / 1e6:0.#} MB) in {clock.Elapsed.TotalSeconds:0.#} s; Five loads {readBack.Images.Count} of them.");

        return new OmeTiffConversionResult
        {
            SourceMetadata = metadataPath,
            OutputFolder = output,
            CompanionFile = companionPath,
            PlateId = readBack.PlateId,
            SourceFiles = jobs.Select(j => j.SourceFile).Distinct(VendorPlateMetadata.PathComparer).Count(),
            ImagesWritten = imagesWritten,
            BytesWritten = bytesWritten,
            Seconds = clock.Elapsed.TotalSeconds,
            ImagesFiveLoads = readBack.Images.Count,
            Notes = notes,
        };
    }
}
