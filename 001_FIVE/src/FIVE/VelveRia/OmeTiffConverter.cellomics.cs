/*
 * Converts a Cellomics plate into one single-plane OME-TIFF per plane of each source image, plus a
 * companion OME-XML that ties them into a plate. The plate is read once, and its (well, field)
 * pairs are numbered densely. One job is planned per source image, with an output name and UUID
 * for each of its planes. The jobs are written in parallel, each TIFF carrying a BinaryOnly header
 * that names the companion. Only after every plane is written is the companion built from the same
 * field numbering and job list, and then read back. Every path goes into the shared `written` bag
 * before it is created, so the caller can delete partial output if any step throws.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Thermo Cellomics plates, converted into an ordinary OME-TIFF plate Five opens as usual.
/// </summary>
/// <remarks>
/// A Cellomics plate is one .C01/.DIB image per well, field and channel, which may hold several
/// planes. Cellomics records no channel names or exposures in the image files; those live in the
/// plate's HCS Studio database only.
/// </remarks>
public static partial class OmeTiffConverter
{
    /// <summary>One source Cellomics image and the output TIFFs of its planes.</summary>
    private sealed record CellomicsJob(
        CellomicsImage Image, int ImageIndex, int ChannelIndex, string[] OutputNames, string[] Uuids);

    /// <summary>
    /// Runs after the caller has checked that the output folder is empty and created it. Any
    /// exception thrown here reaches the caller's catch, which removes the paths recorded in
    /// `written`.
    /// </summary>
    private static OmeTiffConversionResult ConvertCellomics(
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
        // Everything below comes from this one read: the header shared by all images (size, bit
        // depth, planes, plane bytes), the channel ids and the image list.
        var plate = CellomicsPlateReader.ReadPlate(metadataPath);
        var header = plate.Header;
        var (pixelX, pixelY) = CellomicsPlateReader.PixelSizeUm(header);
        // A size passed in is used only when the header gives no positive X size. A missing or
        // non-positive height falls back to the width: header 0 with width 0.65 and height null
        // gives (0.65, 0.65).
        if (pixelX <= 0 && pixelWidthUm is > 0)
        {
            double y = pixelHeightUm is > 0 ? pixelHeightUm.Value : pixelWidthUm.Value;
            pixelY = y;
            pixelX = pixelWidthUm.Value;
        }
        // With no size from either source, the companion gets no PhysicalSize attributes, because
        // WriteCellomicsCompanion only writes them for a positive X.
        if (pixelX <= 0)
            notes.Add("The Cellomics images record no pixel size and none was given; Five will ask for one.");
        notes.Add("Cellomics keeps channel names and exposures in the HCS Studio database, " +
                  "not the image files; channels are numbered.");

        // Dense channel indexes in the order of the plate's channel ids, and per-well
        // fields in ascending field order.
        var channelIndex = plate.ChannelIds.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
        // Groups the images into wells sorted by row, then column, each with its distinct field
        // numbers in ascending order. Images of one well with fields 3, 1, 3 (one per channel)
        // give the list [1, 3].
        var fields = plate.Images
            .GroupBy(i => (i.Row, i.Column)).OrderBy(g => g.Key.Row).ThenBy(g => g.Key.Column)
            .Select(g => (Well: g.Key, Fields: g.Select(i => i.Field).Distinct().OrderBy(f => f).ToList()))
            .ToList();
        // Maps each (row, column, field) to a dense index in well-then-field order. The index is
        // read from the count before the entry is added, so it starts at 0. Example: A01 with
        // fields [1, 3] and A02 with [2] gives 0, 1 and 2. These numbers become the companion's
        // Image, Pixels and WellSample IDs.
        var wellIndex = new Dictionary<(int Row, int Column, int Field), int>();
        foreach (var (well, fieldNumbers) in fields)
            foreach (int f in fieldNumbers)
                wellIndex[(well.Row, well.Column, f)] = wellIndex.Count;
        // Field and plane numbers pad to the width of the plate's largest count so output
        // names stay fixed-width within a plate.
        int maxFields = fields.Max(w => w.Fields.Count);
        // The pad is at least two digits and widens with the largest field count on the plate: 9
        // fields give "00" (f01), and 120 fields give "000" (f001).
        string imagePad = new('0', Math.Max(2, Digits(maxFields)));
        // Applies the same rule to the plane number, which appears in the name only when the
        // header has more than one plane.
        string planePad = new('0', Math.Max(2, Digits(header.Planes)));

        // One job per source image, whatever its plane count. The Parallel.ForEach below therefore
        // reads each source file once.
        var jobs = new List<CellomicsJob>();
        foreach (var image in plate.Images)
        {
            // The `_f` number is the field's 1-based position in its well's sorted list, not the
            // raw Cellomics field number. In a well with fields [1, 3], field 3 gets number 2 and
            // so "_f02".
            int number = fields.First(f => f.Well == (image.Row, image.Column)).Fields.IndexOf(image.Field) + 1;
            // The well label is the row letters followed by the two-digit column. Every plane name
            // starts with it.
            string label = MicroplateGeometry.RowLetters(image.Row) + image.Column.ToString("00", CultureInfo.InvariantCulture);
            // Both arrays are indexed by plane z. The companion later pairs OutputNames[z] with
            // Uuids[z].
            var names = new string[header.Planes];
            var uuids = new string[header.Planes];
            for (int z = 0; z < header.Planes; z++)
            {
                // Channel is 1-based in the file name; the companion records base 0, as Five
                // counts channels everywhere else.
                names[z] = label
                    + "_f" + number.ToString(imagePad, CultureInfo.InvariantCulture)
                    + (header.Planes > 1 ? "_z" + (z + 1).ToString(planePad, CultureInfo.InvariantCulture) : "")
                    + "_w" + (channelIndex[image.Channel] + 1).ToString(CultureInfo.InvariantCulture)
                    + ".ome.tif";
                // Each plane gets a fresh UUID. The same value goes into that TIFF's BinaryOnly
                // header and into its TiffData entry in the companion, which is how the two are
                // matched.
                uuids[z] = "urn:uuid:" + Guid.NewGuid();
            }
            // The job keeps the well-field index and the dense channel index. The companion uses
            // them to place the job under its Image and to set FirstC.
            jobs.Add(new CellomicsJob(image, wellIndex[(image.Row, image.Column, image.Field)],
                channelIndex[image.Channel], names, uuids));
        }

        // The OME 2016-06 namespace is used both for the per-TIFF headers and for the companion
        // root, so the two agree.
        string ns = "http://www.openmicroscopy.org/Schemas/OME/2016-06";
        // SafeName cleans the plate id into a file-name fragment and falls back to "plate" when
        // nothing usable remains.
        string companionName = SafeName(plate.PlateId, "plate") + ".companion.ome";
        string companionUuid = "urn:uuid:" + Guid.NewGuid();
        // The total counts output TIFFs, not source files: 300 images with 3 planes each give 900.
        int total = jobs.Count * header.Planes;
        progress?.Report(
            $"Converting {total} images from {jobs.Count} Cellomics file(s) into {output}");
        // An initial zero report lets a progress bar show its total before the first file is done.
        imageProgress?.Report(new OmeTiffConversionProgress(0, total, 0));

        long bytesWritten = 0;
        int imagesWritten = 0;
        // Text lines come every max(100, total/20) images, and bar ticks every max(1, total/200).
        // For 5000 images that is a line every 250 and a tick every 25.
        int reportEvery = Math.Max(100, total / 20);
        int tickEvery = Math.Max(1, total / 200);
        // The checked cast throws OverflowException, rather than wrapping, when a plane does not
        // fit an int. Nothing has been written yet when it does.
        int bytesPerPlane = checked((int)header.PlaneBytes);
        Parallel.ForEach(jobs,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = token },
            job =>
            {
                // Cancellation is checked once per source image. Planes of an image already
                // started run to the end of that image.
                token.ThrowIfCancellationRequested();
                // The planes come back in one buffer, back to back. Plane z is the slice starting
                // at z × bytesPerPlane.
                var pixels = CellomicsPlateReader.ReadPixels(job.Image.Path, header);
                for (int z = 0; z < header.Planes; z++)
                {
                    string target = Path.Combine(output, job.OutputNames[z]);
                    // The path is recorded before the write, so a file left half-written by a
                    // failure is still removed by the caller's cleanup.
                    written.Add(target);
                    long wrote = TiffSingleImageWriter.WriteRaw(target, header.Width, header.Height,
                        header.BitsPerPixel, pixels.AsSpan(z * bytesPerPlane, bytesPerPlane),
                        BinaryOnlyXml(ns, job.Uuids[z], companionName, companionUuid));
                    // Workers run concurrently, so both totals are updated with Interlocked.
                    // `done` is this plane's unique sequence number, which makes the modulo tests
                    // below fire once per multiple.
                    long bytesSoFar = Interlocked.Add(ref bytesWritten, wrote);
                    int done = Interlocked.Increment(ref imagesWritten);
                    if (done % reportEvery == 0) progress?.Report($"{done} / {total} images");
                    // The `done == total` check guarantees a final tick when the total is not a
                    // multiple of tickEvery.
                    if (done % tickEvery == 0 || done == total)
                        imageProgress?.Report(new OmeTiffConversionProgress(done, total, bytesSoFar));
                }
            });

        // This check comes after all planes, so a cancelled run never gets a companion file.
        token.ThrowIfCancellationRequested();
        var companionPath = Path.Combine(output, companionName);
        // Both the companion and its temporary `.part` name are recorded, so cleanup removes
        // whichever one exists if the write fails.
        written.Add(companionPath);
        written.Add(companionPath + ".part");
        WriteCellomicsCompanion(plate, fields, jobs, wellIndex, companionPath, companionUuid, ns, pixelX, pixelY);

        // The folder is read back through OmeTiffPlateReader, the way a plate is opened. The count
        // it finds is reported as ImagesFiveLoads, and its notes are added to the result.
        OmeTiffPlateReader.Forget(output);
        var readBack = OmeTiffPlateReader.Read(companionPath);
        // The clock stops after the read-back, so Seconds includes it.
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
            SourceFiles = jobs.Count,
            ImagesWritten = imagesWritten,
            BytesWritten = bytesWritten,
            Seconds = clock.Elapsed.TotalSeconds,
            ImagesFiveLoads = readBack.Images.Count,
            Notes = notes,
        };
    }

    /// <summary>The OME-XML companion for a converted Cellomics plate: one Image per (well, field),
    /// TiffData pairing each plane to its output TIFF by UUID, like the OME-TIFF companion.</summary>
    private static void WriteCellomicsCompanion(
        CellomicsPlate plate,
        List<((int Row, int Column) Well, List<int> Fields)> wells,
        List<CellomicsJob> jobs,
        Dictionary<(int Row, int Column, int Field), int> imageIndex,
        string companionPath,
        string companionUuid,
        string ns,
        double pixelX,
        double pixelY)
    {
        // Builds the companion in memory from the well grouping and jobs that ConvertCellomics
        // planned, then writes it to a `.part` file and renames it.
        XNamespace xmlns = ns;
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        var header = plate.Header;
        // Rows and Columns come from the plate reader. The naming conventions state that rows are
        // letters and columns are numbers.
        var plateElement = new XElement(xmlns + "Plate",
            new XAttribute("ID", "Plate:0"),
            new XAttribute("Name", plate.PlateId),
            new XAttribute("Rows", plate.Rows.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("Columns", plate.Columns.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("RowNamingConvention", "letter"),
            new XAttribute("ColumnNamingConvention", "number"));
        foreach (var (well, fields) in wells)
        {
            // The plate reader's rows and columns are 1-based, but the OME Well attributes here
            // are 0-based. Row 2, column 3 becomes "Well:1:2".
            var wellElement = new XElement(xmlns + "Well",
                new XAttribute("ID", $"Well:{well.Row - 1}:{well.Column - 1}"),
                new XAttribute("Row", (well.Row - 1).ToString(CultureInfo.InvariantCulture)),
                new XAttribute("Column", (well.Column - 1).ToString(CultureInfo.InvariantCulture)));
            foreach (int field in fields)
            {
                // This is the same index the jobs carry, so the ImageRef written here matches the
                // Image element that holds those jobs' TiffData.
                int image = imageIndex[(well.Row, well.Column, field)];
                wellElement.Add(new XElement(xmlns + "WellSample",
                    new XAttribute("ID", $"WellSample:{image}"),
                    new XAttribute("Index", image.ToString(CultureInfo.InvariantCulture)),
                    new XElement(xmlns + "ImageRef", new XAttribute("ID", $"Image:{image}"))));
            }
            plateElement.Add(wellElement);
        }

        // The root UUID is companionUuid, which every output TIFF's BinaryOnly header names.
        var document = new XElement(xmlns + "OME",
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XAttribute("Creator", "Five (converted from Thermo Cellomics)"),
            new XAttribute("UUID", companionUuid),
            new XAttribute(xsi + "schemaLocation", ns + " " + ns + "/ome.xsd"),
            plateElement);

        // Groups jobs by their (well, field) index. An Image therefore gathers the jobs of all
        // channels for that field.
        var byImage = jobs.ToLookup(j => j.ImageIndex);
        // Sorting by index writes Image elements in the order Image:0, Image:1, and so on.
        foreach (var entry in imageIndex.OrderBy(e => e.Value))
        {
            var (row, column, fieldNumber) = entry.Key;
            // The Type is "uint8" only at 8 bits; any other bit depth is declared as "uint16".
            // SizeZ is the header's plane count, and SizeT is always 1.
            var pixels = new XElement(xmlns + "Pixels",
                new XAttribute("ID", $"Pixels:{entry.Value}"),
                new XAttribute("DimensionOrder", "XYZCT"),
                new XAttribute("Type", header.BitsPerPixel == 8 ? "uint8" : "uint16"),
                new XAttribute("SizeX", header.Width.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeY", header.Height.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeZ", header.Planes.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeC", plate.ChannelIds.Count.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeT", "1"));
            // The four PhysicalSize attributes are written only when the resolved X size is
            // positive.
            if (pixelX > 0)
                pixels.Add(
                    new XAttribute("PhysicalSizeX", VendorPlateXdceBuilder.Format(pixelX)),
                    new XAttribute("PhysicalSizeXUnit", "µm"),
                    new XAttribute("PhysicalSizeY", VendorPlateXdceBuilder.Format(pixelY)),
                    new XAttribute("PhysicalSizeYUnit", "µm"));
            // One unnamed Channel is written per plate channel for every Image, even one that has
            // no job for that channel.
            for (int c = 0; c < plate.ChannelIds.Count; c++)
                pixels.Add(new XElement(xmlns + "Channel",
                    new XAttribute("ID", $"Channel:{entry.Value}:{c}"),
                    new XAttribute("SamplesPerPixel", "1")));
            // TiffData goes in channel order, then plane order. IFD is 0 because each output TIFF
            // holds a single plane, and FirstZ is the plane's position in the source image.
            foreach (var job in byImage[entry.Value].OrderBy(j => j.ChannelIndex))
                for (int z = 0; z < header.Planes; z++)
                    pixels.Add(new XElement(xmlns + "TiffData",
                        new XAttribute("FirstC", job.ChannelIndex.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("FirstT", "0"),
                        new XAttribute("FirstZ", z.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("IFD", "0"),
                        new XAttribute("PlaneCount", "1"),
                        new XElement(xmlns + "UUID",
                            new XAttribute("FileName", job.OutputNames[z]), job.Uuids[z])));
            // The Image name uses the raw Cellomics field number, such as "B03 field 3". File
            // names use the field's position in the well instead.
            document.Add(new XElement(xmlns + "Image",
                new XAttribute("ID", $"Image:{entry.Value}"),
                new XAttribute("Name", $"{MicroplateGeometry.RowLetters(row)}{column:00} field {fieldNumber}"),
                pixels));
        }

        // The companion is written under a `.part` name and then moved into place, so the final
        // name appears only once the file is complete. File.Move throws IOException if
        // companionPath already exists.
        string temporary = companionPath + ".part";
        // The file is written as UTF-8 without a byte-order mark, indented, and with an explicit
        // UTF-8 declaration.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using (var writer = XmlWriter.Create(temporary, settings))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), document).Save(writer);
        File.Move(temporary, companionPath);
    }
}
