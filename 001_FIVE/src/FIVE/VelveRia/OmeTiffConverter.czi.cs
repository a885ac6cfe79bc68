/*
 * Converts a Zeiss CZI plate into one single-plane OME-TIFF per (channel, Z, T) plane of each
 * field, plus a companion OME-XML. The plate structure is read once, and a plate the reader flags
 * is refused before anything is written. Fields are grouped into wells and given dense indexes,
 * and one job is planned per plane, each with an output name and a UUID. The jobs are written in
 * parallel, one task per field. After that, the companion is built from the same wells, index map
 * and jobs, with channel, stage and exposure details where the CZI records them. The companion is
 * then read back. Every path is recorded in `written` before it is created, so the caller can
 * remove partial output.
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
/// Zeiss CZI plates, converted into an ordinary OME-TIFF plate Five opens as usual.
/// </summary>
/// <remarks>
/// A CZI plate is read into fields — scenes and tiles placed in wells — each with its planes.
/// A CZI that names no wells puts every field into well A1. A plate the reader reports a
/// problem with is not converted; the reason and any preparation instructions are given instead.
/// </remarks>
public static partial class OmeTiffConverter
{
    /// <summary>One output TIFF: a Z/T/C plane of one field.</summary>
    private sealed record CziPlaneJob(
        CziField Field, int ImageIndex, (int C, int Z, int T) Key, CziBlock Block,
        string OutputName, string Uuid);

    /// <summary>
    /// Follows the same sequence as the Cellomics path: plan, write the TIFFs, write the companion,
    /// read it back. Pixels, however, are read one plane at a time from CZI blocks rather than one
    /// buffer per file.
    /// </summary>
    private static OmeTiffConversionResult ConvertCzi(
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
        // Only the structure is read here; pixel data is read per plane inside the parallel loop.
        var plate = CziPlateReader.ReadPlate(metadataPath);
        // A reported problem stops the conversion before any output. The message joins the problem
        // and, where given, the preparation instructions after a blank line. The caller's cleanup
        // then finds nothing to delete except the folder it created.
        if (plate.Problem is not null)
            throw new InvalidDataException(
                $"{plate.PlateId} cannot be converted: {plate.Problem}."
                + (plate.PreparationInstructions is null ? "" : Environment.NewLine + Environment.NewLine
                   + plate.PreparationInstructions));
        // Without well metadata, every field shares well A1 and is told apart only by its `_f`
        // number.
        if (!plate.WellsFromMetadata)
            notes.Add("The CZI names no wells, so every scene and tile is a field of well A1.");
        // A size passed in fills the gap only when the CZI's X size is not positive. A
        // non-positive or missing height falls back to the width.
        double pixelX = plate.PixelWidthUm, pixelY = plate.PixelHeightUm;
        if (pixelX <= 0 && pixelWidthUm is > 0)
        {
            pixelY = pixelHeightUm is > 0 ? pixelHeightUm.Value : pixelWidthUm.Value;
            pixelX = pixelWidthUm.Value;
        }
        if (pixelX <= 0)
            notes.Add("The CZI records no pixel size and none was given; Five will ask for one.");

        // Wells are sorted by row, then column. Within a well, fields keep the order in which
        // plate.Fields lists them, because GroupBy preserves source order and no sort is applied.
        var wells = plate.Fields
            .GroupBy(f => (f.Row, f.Column)).OrderBy(g => g.Key.Row).ThenBy(g => g.Key.Column)
            .Select(g => (Well: g.Key, Fields: g.ToList()))
            .ToList();
        // Enumerable.Max throws InvalidOperationException on an empty sequence, so a plate with no
        // fields stops here.
        int maxFields = wells.Max(w => w.Fields.Count);
        string imagePad = new('0', Math.Max(2, Digits(maxFields)));
        // The T number pads to at least three digits and Z to at least two, both widening with the
        // plate's sizes. SizeT 1200 gives a pad of "0000".
        string planePad = new('0', Math.Max(3, Digits(plate.SizeT)));
        string zPad = new('0', Math.Max(2, Digits(plate.SizeZ)));
        // Builds one cleaned name per channel index up to SizeC. An index beyond the recorded
        // channels, or a name that cleans to nothing, yields "" and so adds no suffix.
        var channelNames = Enumerable.Range(0, plate.SizeC)
            .Select(c => c < plate.Channels.Count ? SafeName(plate.Channels[c].Name, "") : "").ToArray();

        var jobs = new List<CziPlaneJob>();
        var imageIndex = new Dictionary<CziField, int>();
        foreach (var (well, fields) in wells)
        {
            string label = MicroplateGeometry.RowLetters(well.Row) + well.Column.ToString("00", CultureInfo.InvariantCulture);
            for (int f = 0; f < fields.Count; f++)
            {
                // The index counts fields across the whole plate in well-then-field order. It
                // becomes the Image, Pixels and WellSample ID, and the companion's byField lookup
                // keys the planes on the same field.
                imageIndex[fields[f]] = imageIndex.Count;
                // Planes in T, Z, C order.
                foreach (var plane in fields[f].Planes.OrderBy(p => p.Key.Item3).ThenBy(p => p.Key.Item2).ThenBy(p => p.Key.Item1))
                {
                    // The key components are 0-based; the names below add 1 to each.
                    var (c, z, t) = plane.Key;
                    // The `_f` number is the field's 1-based position within its well.
                    var name = new StringBuilder(label + "_f" + (f + 1).ToString(imagePad, CultureInfo.InvariantCulture));
                    // T and Z appear only when the plate has more than one of each. The second
                    // field of B03 at t=9, z=2, c=1 with a channel named GFP becomes
                    // "B03_f02_t010_z03_w2-GFP.ome.tif".
                    if (plate.SizeT > 1) name.Append("_t").Append((t + 1).ToString(planePad, CultureInfo.InvariantCulture));
                    if (plate.SizeZ > 1) name.Append("_z").Append((z + 1).ToString(zPad, CultureInfo.InvariantCulture));
                    name.Append("_w").Append((c + 1).ToString(CultureInfo.InvariantCulture));
                    // The cleaned channel name is appended after a hyphen only when it is not
                    // empty.
                    if (c < channelNames.Length && channelNames[c].Length > 0) name.Append('-').Append(channelNames[c]);
                    name.Append(".ome.tif");
                    // Each plane gets a fresh UUID. It is shared by the TIFF's BinaryOnly header
                    // and the companion's TiffData entry for that plane.
                    jobs.Add(new CziPlaneJob(fields[f], imageIndex[fields[f]],
                        plane.Key, plane.Value, name.ToString(), "urn:uuid:" + Guid.NewGuid()));
                }
            }
        }

        // The OME 2016-06 namespace is used for both the per-TIFF headers and the companion.
        string ns = "http://www.openmicroscopy.org/Schemas/OME/2016-06";
        string companionName = SafeName(plate.PlateId, "plate") + ".companion.ome";
        string companionUuid = "urn:uuid:" + Guid.NewGuid();
        int total = jobs.Count;
        // Integer division gives 1 byte per pixel at 8 bits and 2 at 16.
        int bytesPerPixel = plate.BitsPerPixel / 8;
        progress?.Report(
            $"Converting {total} images from {jobs.Select(j => j.Field.File.Path).Distinct().Count()} CZI file(s) into {output}");
        imageProgress?.Report(new OmeTiffConversionProgress(0, total, 0));

        long bytesWritten = 0;
        int imagesWritten = 0;
        // Text lines come every max(100, total/20) planes, and bar ticks every max(1, total/200).
        int reportEvery = Math.Max(100, total / 20);
        int tickEvery = Math.Max(1, total / 200);
        // One task per field, across the field's whole Z/T/C set.
        var byField = jobs.GroupBy(j => j.Field).Select(g => g.ToArray()).ToArray();
        Parallel.ForEach(byField,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = token },
            fieldJobs =>
            {
                foreach (var job in fieldJobs)
                {
                    // Cancellation is checked before each plane, so a cancelled run stops within
                    // one plane per task.
                    token.ThrowIfCancellationRequested();
                    // Reads just this plane's block from the field's file.
                    var pixels = CziPlateReader.ReadPixels(job.Field.File, job.Block, bytesPerPixel);
                    string target = Path.Combine(output, job.OutputName);
                    // The path is recorded before the write, so a failure during the write still
                    // leads to its removal.
                    written.Add(target);
                    // Every plane is written at the plate-wide width, height and bit depth, with
                    // the BinaryOnly header naming the companion and this plane's UUID.
                    long wrote = TiffSingleImageWriter.WriteRaw(target, plate.Width, plate.Height,
                        plate.BitsPerPixel, pixels, BinaryOnlyXml(ns, job.Uuid, companionName, companionUuid));
                    // Workers share these totals, so they are updated with Interlocked. Each
                    // `done` value is unique, so the modulo reports fire once per multiple.
                    long bytesSoFar = Interlocked.Add(ref bytesWritten, wrote);
                    int done = Interlocked.Increment(ref imagesWritten);
                    if (done % reportEvery == 0) progress?.Report($"{done} / {total} images");
                    // The `done == total` check guarantees a last tick when the total is not a
                    // multiple of tickEvery.
                    if (done % tickEvery == 0 || done == total)
                        imageProgress?.Report(new OmeTiffConversionProgress(done, total, bytesSoFar));
                }
            });

        // This check comes after all planes, so a cancelled run never writes a companion.
        token.ThrowIfCancellationRequested();
        var companionPath = Path.Combine(output, companionName);
        // Both the companion and its `.part` name are recorded, so cleanup removes whichever
        // exists.
        written.Add(companionPath);
        written.Add(companionPath + ".part");
        WriteCziCompanion(plate, wells, jobs, imageIndex, companionPath, companionUuid, ns, pixelX, pixelY);

        OmeTiffPlateReader.Forget(output);
        // The read-back count becomes ImagesFiveLoads, and its notes join the result.
        var readBack = OmeTiffPlateReader.Read(companionPath);
        // The clock stops after the read-back, so Seconds covers it.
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
            SourceFiles = jobs.Select(j => j.Field.File.Path).Distinct(VendorPlateMetadata.PathComparer).Count(),
            ImagesWritten = imagesWritten,
            BytesWritten = bytesWritten,
            Seconds = clock.Elapsed.TotalSeconds,
            ImagesFiveLoads = readBack.Images.Count,
            Notes = notes,
        };
    }

    /// <summary>
    /// Builds the CZI companion from the planned wells and jobs: one Image per field, indexed
    /// through imageIndex, with Channel, TiffData and Plane elements. It is written to a `.part`
    /// file and then moved to its final name.
    /// </summary>
    private static void WriteCziCompanion(
        CziPlate plate,
        List<((int Row, int Column) Well, List<CziField> Fields)> wells,
        List<CziPlaneJob> jobs,
        Dictionary<CziField, int> imageIndex,
        string companionPath,
        string companionUuid,
        string ns,
        double pixelX,
        double pixelY)
    {
        XNamespace xmlns = ns;
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        // Rows and Columns come from the CZI reader. Rows are named by letter and columns by
        // number.
        var plateElement = new XElement(xmlns + "Plate",
            new XAttribute("ID", "Plate:0"),
            new XAttribute("Name", plate.PlateId),
            new XAttribute("Rows", plate.Rows.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("Columns", plate.Columns.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("RowNamingConvention", "letter"),
            new XAttribute("ColumnNamingConvention", "number"));
        foreach (var (well, fields) in wells)
        {
            // Well rows and columns are 1-based in the reader but 0-based here. Row 1, column 1
            // becomes "Well:0:0".
            var wellElement = new XElement(xmlns + "Well",
                new XAttribute("ID", $"Well:{well.Row - 1}:{well.Column - 1}"),
                new XAttribute("Row", (well.Row - 1).ToString(CultureInfo.InvariantCulture)),
                new XAttribute("Column", (well.Column - 1).ToString(CultureInfo.InvariantCulture)));
            foreach (var field in fields)
            {
                // The index comes from the same map the jobs carry, so the ImageRef matches the
                // Image element written below.
                int image = imageIndex[field];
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
            new XAttribute("Creator", "Five (converted from Zeiss CZI)"),
            new XAttribute("UUID", companionUuid),
            new XAttribute(xsi + "schemaLocation", ns + " " + ns + "/ome.xsd"),
            plateElement);

        // Collects all plane jobs of one field under that field, for its Pixels element.
        var byField = jobs.ToLookup(j => j.Field);
        // Sorting by index writes Image elements in the order Image:0, Image:1, and so on.
        foreach (var field in imageIndex.OrderBy(e => e.Value))
        {
            // SizeZ, SizeC and SizeT are the plate-wide sizes, and every field is declared with
            // them. The Type is "uint8" only at 8 bits and "uint16" otherwise.
            var pixels = new XElement(xmlns + "Pixels",
                new XAttribute("ID", $"Pixels:{field.Value}"),
                new XAttribute("DimensionOrder", "XYZCT"),
                new XAttribute("Type", plate.BitsPerPixel == 8 ? "uint8" : "uint16"),
                new XAttribute("SizeX", plate.Width.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeY", plate.Height.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeZ", plate.SizeZ.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeC", plate.SizeC.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SizeT", plate.SizeT.ToString(CultureInfo.InvariantCulture)));
            // SignificantBits is written only when the reader reports a positive value.
            if (plate.SignificantBits > 0)
                pixels.Add(new XAttribute("SignificantBits", plate.SignificantBits.ToString(CultureInfo.InvariantCulture)));
            // The four PhysicalSize attributes are written only for a positive X size.
            if (pixelX > 0)
                pixels.Add(
                    new XAttribute("PhysicalSizeX", VendorPlateXdceBuilder.Format(pixelX)),
                    new XAttribute("PhysicalSizeXUnit", "µm"),
                    new XAttribute("PhysicalSizeY", VendorPlateXdceBuilder.Format(pixelY)),
                    new XAttribute("PhysicalSizeYUnit", "µm"));
            // Channel name, illumination, contrast method and wavelengths where the CZI
            // records them.
            for (int c = 0; c < plate.SizeC; c++)
            {
                // One Channel is written per index up to SizeC. Indexes beyond the recorded
                // channels get only an ID and SamplesPerPixel.
                var channel = new XElement(xmlns + "Channel",
                    new XAttribute("ID", $"Channel:{field.Value}:{c}"),
                    new XAttribute("SamplesPerPixel", "1"));
                if (c < plate.Channels.Count)
                {
                    var defaults = plate.Channels[c];
                    if (defaults.Name.Length > 0) channel.Add(new XAttribute("Name", defaults.Name));
                    // Three illumination values pass through unchanged, and "Fluorescence" is
                    // written as "Epifluorescence". Any other value leaves the attribute out.
                    if (defaults.IlluminationType is "Transmitted" or "Epifluorescence" or "Oblique")
                        channel.Add(new XAttribute("IlluminationType", defaults.IlluminationType));
                    else if (defaults.IlluminationType == "Fluorescence")
                        channel.Add(new XAttribute("IlluminationType", "Epifluorescence"));
                    // A contrast method is written only when it is one of the values in
                    // OmeContrastMethods. The match is ordinal, so it is case-sensitive.
                    if (OmeContrastMethods.Contains(defaults.ContrastMethod))
                        channel.Add(new XAttribute("ContrastMethod", defaults.ContrastMethod));
                    // Wavelengths are written in nm, and only when positive.
                    if (defaults.ExcitationNm > 0)
                        channel.Add(
                            new XAttribute("ExcitationWavelength", VendorPlateXdceBuilder.Format(defaults.ExcitationNm)),
                            new XAttribute("ExcitationWavelengthUnit", "nm"));
                    if (defaults.EmissionNm > 0)
                        channel.Add(
                            new XAttribute("EmissionWavelength", VendorPlateXdceBuilder.Format(defaults.EmissionNm)),
                            new XAttribute("EmissionWavelengthUnit", "nm"));
                }
                pixels.Add(channel);
            }
            // TiffData and Plane entries both list the planes in T, then C, then Z order. This
            // differs from the T, Z, C order of the file names, but the two lists here match each
            // other.
            var planes = byField[field.Key]
                .OrderBy(j => j.Key.T).ThenBy(j => j.Key.C).ThenBy(j => j.Key.Z).ToList();
            // IFD is 0 because each output TIFF holds exactly one plane. The UUID element pairs
            // the entry with the file of that name.
            foreach (var job in planes)
                pixels.Add(new XElement(xmlns + "TiffData",
                    new XAttribute("FirstC", job.Key.C.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("FirstT", job.Key.T.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("FirstZ", job.Key.Z.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("IFD", "0"),
                    new XAttribute("PlaneCount", "1"),
                    new XElement(xmlns + "UUID",
                        new XAttribute("FileName", job.OutputName), job.Uuid)));
            foreach (var job in planes)
            {
                // One Plane element per TIFF, with the field's stage position and the
                // channel's exposure where they are known.
                var plane = new XElement(xmlns + "Plane",
                    new XAttribute("TheZ", job.Key.Z.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("TheT", job.Key.T.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("TheC", job.Key.C.ToString(CultureInfo.InvariantCulture)));
                // Stage position is added only when both X and Y are known for the field. The same
                // position goes on every plane of that field.
                if (job.Field.StageXUm is double x && job.Field.StageYUm is double y)
                    plane.Add(
                        new XAttribute("PositionX", VendorPlateXdceBuilder.Format(x)),
                        new XAttribute("PositionXUnit", "µm"),
                        new XAttribute("PositionY", VendorPlateXdceBuilder.Format(y)),
                        new XAttribute("PositionYUnit", "µm"));
                // Exposure is taken from the plane's channel, when that channel is recorded and
                // its exposure is positive.
                if (job.Key.C < plate.Channels.Count && plate.Channels[job.Key.C].ExposureMs > 0)
                {
                    plane.Add(new XAttribute("ExposureTime",
                        VendorPlateXdceBuilder.Format(plate.Channels[job.Key.C].ExposureMs)));
                    plane.Add(new XAttribute("ExposureTimeUnit", "ms"));
                }
                pixels.Add(plane);
            }
            // The Image is named after its source file (without extension), scene and tile, not
            // its well label.
            document.Add(new XElement(xmlns + "Image",
                new XAttribute("ID", $"Image:{field.Value}"),
                new XAttribute("Name", $"{Path.GetFileNameWithoutExtension(field.Key.File.Path)} scene {field.Key.Scene} tile {field.Key.Tile}"),
                pixels));
        }

        // The companion is written under a `.part` name and moved into place only when complete.
        // File.Move throws IOException if the target already exists.
        string temporary = companionPath + ".part";
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using (var writer = XmlWriter.Create(temporary, settings))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), document).Save(writer);
        File.Move(temporary, companionPath);
    }

    // The ContrastMethod values the OME schema allows.
    private static readonly HashSet<string> OmeContrastMethods = new(StringComparer.Ordinal)
    {
        "Brightfield", "Phase", "DIC", "HoffmanModulation", "ObliqueIllumination",
        "PolarizedLight", "Darkfield", "Fluorescence",
    };
}
