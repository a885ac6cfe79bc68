/*
 * Holds the helpers shared by the converters: removing partial output after a failure, turning a
 * folder or file into the metadata path to convert, and planning jobs for OME-TIFFs that keep
 * several images per file. It also reads each source file's directory offsets once and builds the
 * per-TIFF BinaryOnly header. The OME-TIFF companion is written by copying the source OME-XML and
 * replacing its pixel pairing. PlanJobs produces the Job list that ReadDirectoryOffsets, the
 * parallel writer and WriteCompanion all consume. Its UUIDs and output names are what tie each
 * TIFF to its TiffData entry. Name padding (Digits) and cleaning (SafeName) keep output names
 * fixed-width and safe across a plate.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

public static partial class OmeTiffConverter
{
    /// <summary>
    /// Runs from the catch in Convert, before the exception is rethrown. Delete failures are only
    /// traced, so the original exception is the one that reaches the caller.
    /// </summary>
    private static void RemovePartialOutput(string output, IEnumerable<string> written, bool createdFolder)
    {
        foreach (string path in written)
        {
            // A recorded path that was never created is skipped. This happens with the `.part`
            // name after a successful move.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                Trace.WriteLine($"[OME-TIFF] Could not remove partial file {path}: {problem.Message}");
            }
        }
        // OmeTiffPlateReader.Forget is called for the output folder after the deletions.
        OmeTiffPlateReader.Forget(output);
        try
        {
            // The folder is removed only if this run created it and nothing is left in it. A file
            // that could not be deleted keeps the folder in place.
            if (createdFolder && Directory.Exists(output)
                && !Directory.EnumerateFileSystemEntries(output).Any())
                Directory.Delete(output);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine($"[OME-TIFF] Could not remove partial folder {output}: {problem.Message}");
        }
    }

    /// <summary>A folder, its OME-XML, its Cellomics image, its Zeiss CZI or its TIFFs; anything else is an error.</summary>
    private static string ResolveInput(string input)
    {
        // A null, empty or blank input is rejected before any path work.
        if (string.IsNullOrWhiteSpace(input))
            throw new ArgumentException("A plate folder or metadata file is required.");
        var full = Path.GetFullPath(input);
        // An existing file must have one of the recognised names; it is then returned as given,
        // with its path made full.
        if (File.Exists(full))
        {
            if (!IsConvertiblePlateMetadataPath(full))
                throw new ArgumentException($"'{Path.GetFileName(full)}' is not an OME-TIFF, .companion.ome, Cellomics .C01/.DIB or .czi file.");
            return full;
        }
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException($"'{full}' does not exist.");
        // OmeTiffPlateReader, CellomicsPlateReader and CziPlateReader each have Forget called for
        // the folder before their MetadataFileForFolder runs.
        OmeTiffPlateReader.Forget(full);
        CellomicsPlateReader.Forget(full);
        CziPlateReader.Forget(full);
        // The first match wins, in this order: OME-TIFF, Cellomics, CZI, then an OME image
        // dataset. A folder where none of these matches gets InvalidDataException.
        return OmeTiffPlateReader.MetadataFileForFolder(full)
               ?? CellomicsPlateReader.MetadataFileForFolder(full)
               ?? CziPlateReader.MetadataFileForFolder(full)
               ?? FindUnclaimedImageDataset(full)
               ?? throw new InvalidDataException($"'{full}' holds no available OME-TIFF dataset, Cellomics plate or CZI file to convert.");
    }

    /// <summary>An OME image dataset's OME-XML, for a folder <see cref="VendorPlateMetadata.FindMetadataFile"/> recognises.</summary>
    private static string? FindUnclaimedImageDataset(string folder)
    {
        // A metadata file found by VendorPlateMetadata is accepted only when OmeImageDataset
        // recognises it.
        string metadata = VendorPlateMetadata.FindMetadataFile(folder);
        return OmeImageDataset.IsMetadataFile(metadata) ? metadata : null;
    }

    /// <summary>
    /// Plan the copy: one <see cref="Job"/> per plane that is present on disk, with an output
    /// name unique within the conversion.
    /// </summary>
    private static List<Job> PlanJobs(OmeDocument document, XElement plate, List<string> notes)
    {
        // (Well row, column, 0-based sample index, image) in the plate's order.
        var samples = new List<(int Row, int Column, int Ordinal, OmeImage Image)>();
        // Counts well samples whose ImageRef resolves to no image. The count is reported once, as
        // a note.
        int skipped = 0;
        foreach (var well in OmeTiffPlateReader.Children(plate, "Well"))
        {
            // A well missing either its Row or its Column attribute is skipped without being
            // counted.
            string? r = OmeTiffPlateReader.Attr(well, "Row"), c = OmeTiffPlateReader.Attr(well, "Column");
            if (r.Length == 0 || c.Length == 0) continue;
            // OME rows and columns are 0-based, and 1 is added here. Row "1", column "0" becomes
            // row 2, column 1, which is labelled by RowLetters(2) and "01".
            int row = OmeTiffPlateReader.Int(r) + 1, column = OmeTiffPlateReader.Int(c) + 1;
            int ordinal = 0;
            // Samples are sorted by their Index attribute. Samples without one go last, and ties
            // keep their document order.
            foreach (var sample in OmeTiffPlateReader.Children(well, "WellSample")
                .Select((s, i) => (s, i))
                .OrderBy(p => OmeTiffPlateReader.Attr(p.s, "Index").Length > 0
                    ? OmeTiffPlateReader.Int(OmeTiffPlateReader.Attr(p.s, "Index"))
                    : int.MaxValue)
                .ThenBy(p => p.i)
                .Select(p => p.s))
            {
                var image = document.Image(OmeTiffPlateReader.Attr(OmeTiffPlateReader.Child(sample, "ImageRef"), "ID"));
                if (image == null) { skipped++; continue; }
                // The ordinal advances only for samples with an image, so `_f` numbers within a
                // well have no gaps.
                samples.Add((row, column, ordinal++, image));
            }
        }
        if (skipped > 0)
            notes.Add($"Skipped {skipped} well sample(s) whose image is missing from the OME-XML or has no planes.");
        // An empty plan is returned as an empty list. ConvertInto turns that into an error naming
        // the metadata file.
        if (samples.Count == 0) return new List<Job>();

        // Ordinals are 0-based, so the largest plus one is the widest field count in any well.
        int maxSamples = samples.Max(s => s.Ordinal) + 1;
        // T and Z sizes are taken across the whole plate. Once any image has SizeT > 1, every name
        // gets a `_t` part, and an image with one time point is named `_t001`.
        int maxT = samples.Max(s => s.Image.SizeT), maxZ = samples.Max(s => s.Image.SizeZ);
        string samplePad = new('0', Math.Max(2, Digits(maxSamples)));
        string timePad = new('0', Math.Max(3, Digits(maxT)));
        string zPad = new('0', Math.Max(2, Digits(maxZ)));

        var jobs = new List<Job>();
        // Names are compared case-insensitively, so two names differing only in case are treated
        // as a clash.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Several wells may share one image; each distinct image is copied once, named after
        // the first well that reaches it.
        var converted = new HashSet<string>(StringComparer.Ordinal);
        int missing = 0;
        foreach (var (row, column, ordinal, image) in samples)
        {
            // An image reached again through another well is skipped. Its planes are copied once,
            // under the first well's label.
            if (!converted.Add(image.Id)) continue;
            string label = MicroplateGeometry.RowLetters(row) + column.ToString("00", CultureInfo.InvariantCulture);
            // The loops run T outermost and C innermost, and PlaneIndex maps each (z, c, t) to the
            // image's own plane order.
            for (int t = 0; t < image.SizeT; t++)
            for (int z = 0; z < image.SizeZ; z++)
            for (int c = 0; c < image.SizeC; c++)
            {
                int planeIndex = image.PlaneIndex(z, c, t);
                var plane = image.Planes[planeIndex];
                // A plane whose file is not on disk is counted and skipped; no job is planned for
                // it.
                if (plane.File == null) { missing++; continue; }

                // An index beyond the image's Channel elements passes null to Attr. A name that
                // cleans to nothing gives "" and no suffix.
                string channel = SafeName(OmeTiffPlateReader.Attr(c < image.Channels.Count ? image.Channels[c] : null, "Name"), "");
                var fileName = new StringBuilder();
                fileName.Append(label).Append("_f").Append((ordinal + 1).ToString(samplePad, CultureInfo.InvariantCulture));
                if (maxT > 1) fileName.Append("_t").Append((t + 1).ToString(timePad, CultureInfo.InvariantCulture));
                if (maxZ > 1) fileName.Append("_z").Append((z + 1).ToString(zPad, CultureInfo.InvariantCulture));
                fileName.Append("_w").Append((c + 1).ToString(CultureInfo.InvariantCulture));
                if (channel.Length > 0) fileName.Append('-').Append(channel);
                string stub = fileName.ToString();
                string name = stub + ".ome.tif";
                // A taken name gets a counter before the extension: if "A01_f01_w1.ome.tif" is
                // used, the next becomes "A01_f01_w1_2.ome.tif", then "_3".
                for (int n = 2; !used.Add(name); n++) name = stub + "_" + n.ToString(CultureInfo.InvariantCulture) + ".ome.tif";

                // The Job keeps the source file and IFD for reading, and the image id and plane
                // position for the companion. Its new UUID serves both the TIFF header and its
                // TiffData entry.
                jobs.Add(new Job(image.Id, planeIndex, z, c, t, plane.File, plane.Ifd, name, "urn:uuid:" + Guid.NewGuid()));
            }
        }
        // Missing planes are reported once, as a note, not as an error.
        if (missing > 0)
            notes.Add($"{missing} image(s) listed in the OME-XML are not on disk and were not converted.");
        return jobs;
    }

    /// <summary>
    /// The file offset of every directory up to the last planned page, keyed by file, read once
    /// per file. The walk follows the directory links only and stops at the last directory a
    /// planned image needs.
    /// </summary>
    private static Dictionary<string, long[]> ReadDirectoryOffsets(
        List<Job> jobs, int maxParallel, CancellationToken token)
    {
        // Records, per file, how many directories must be known: the largest IFD planned in it
        // plus one. Jobs at IFD 0, 5 and 3 in one file need 6.
        var wanted = new Dictionary<string, int>(VendorPlateMetadata.PathComparer);
        foreach (var job in jobs)
        {
            int need = job.Ifd + 1;
            if (!wanted.TryGetValue(job.SourceFile, out int have) || need > have) wanted[job.SourceFile] = need;
        }

        var offsets = new Dictionary<string, long[]>(VendorPlateMetadata.PathComparer);
        object gate = new();
        // Each file is walked by one task, and files are walked in parallel up to maxParallel.
        Parallel.ForEach(wanted,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = token },
            pair =>
            {
                using var tiff = TiffStructure.Open(pair.Key, 4096);
                var known = new List<long>(pair.Value);
                // The walk follows the chain of directories from the first one.
                long next = tiff.FirstDirectoryOffset;
                var seen = new HashSet<long>();
                // The walk stops at a zero offset, once enough offsets are known, or when an
                // offset repeats (seen.Add returns false), so a looping chain cannot run forever.
                // The array can come out shorter than wanted; ConvertInto then throws, naming how
                // many images the file holds.
                while (next > 0 && known.Count < pair.Value && seen.Add(next))
                {
                    known.Add(next);
                    next = tiff.ReadDirectory(next).NextOffset;
                }
                // Tasks write into one Dictionary, which is not thread-safe, so each store is made
                // under the lock.
                lock (gate) offsets[pair.Key] = known.ToArray();
            });
        return offsets;
    }

    /// <summary>
    /// The OME-XML that goes into one output TIFF: a <c>BinaryOnly</c> element that points at the
    /// companion file by name and UUID.
    /// </summary>
    private static string BinaryOnlyXml(string ns, string uuid, string companionName, string companionUuid)
    {
        // Builds a BinaryOnly document: the TIFF's own UUID on the root, and the companion's name
        // and UUID on the BinaryOnly element.
        XNamespace xmlns = ns;
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        var document = new XElement(xmlns + "OME",
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XAttribute("Creator", "Five"),
            new XAttribute("UUID", uuid),
            new XAttribute(xsi + "schemaLocation", ns + " " + ns + "/ome.xsd"),
            new XElement(xmlns + "BinaryOnly",
                new XAttribute("MetadataFile", companionName),
                new XAttribute("UUID", companionUuid)));
        // XElement.ToString writes no XML declaration, so it is prepended by hand.
        // DisableFormatting keeps the whole header on one line.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// The companion OME-XML: a copy of the source document without its BinaryOnly elements and
    /// pixel pairing, with one TiffData entry per converted plane pointing at its output file by
    /// UUID. Everything else — plate layout, channels, pixel sizes — is copied as it is.
    /// </summary>
    private static void WriteCompanion(
        OmeDocument document, List<Job> jobs, string companionPath, string companionUuid,
        (double Width, double Height)? physicalSize)
    {
        // The XElement copy constructor makes a deep copy, so edits below leave the loaded source
        // document unchanged.
        var companion = new XElement(document.Root);
        XNamespace ns = companion.Name.Namespace;
        // The copy takes companionUuid, the value each output TIFF's BinaryOnly element names.
        companion.SetAttributeValue("UUID", companionUuid);
        string creator = OmeTiffPlateReader.Attr(companion, "Creator");
        // The source Creator is kept inside "Five (converted from …)"; without one, the value is
        // just "Five".
        companion.SetAttributeValue("Creator",
            creator.Length > 0 ? "Five (converted from " + creator + ")" : "Five");

        // BinaryOnly elements are taken from the copy's children and removed from it.
        foreach (var wellSample in OmeTiffPlateReader.Children(companion, "BinaryOnly").ToList())
            wellSample.Remove();

        // Jobs are grouped by the OME image ID they came from, compared ordinally, to match each
        // Image's ID attribute.
        var jobsByImage = jobs.ToLookup(j => j.ImageId, StringComparer.Ordinal);
        foreach (var image in OmeTiffPlateReader.Children(companion, "Image"))
        {
            var pixels = OmeTiffPlateReader.Child(image, "Pixels");
            // An Image without Pixels is copied as it is.
            if (pixels == null) continue;

            // The source's pairing elements are removed, so only the new TiffData entries below
            // remain.
            foreach (var element in pixels.Elements()
                .Where(e => e.Name.LocalName is "TiffData" or "BinData" or "MetadataOnly")
                .ToList())
                element.Remove();

            // Stamp the chosen size only where the source recorded none -- a plate that
            // already opens at its true size keeps it.
            if (physicalSize != null && OmeTiffPlateReader.Attr(pixels, "PhysicalSizeX").Length == 0)
            {
                // The given size is written only when the source Pixels has no PhysicalSizeX, so a
                // recorded size is never overwritten.
                pixels.SetAttributeValue("PhysicalSizeX", VendorPlateXdceBuilder.Format(physicalSize.Value.Width));
                pixels.SetAttributeValue("PhysicalSizeXUnit", "µm");
                pixels.SetAttributeValue("PhysicalSizeY", VendorPlateXdceBuilder.Format(physicalSize.Value.Height));
                pixels.SetAttributeValue("PhysicalSizeYUnit", "µm");
            }

            // One TiffData per converted plane, in the source plane order. IFD is 0 because each
            // output TIFF holds one plane.
            var tiffData = jobsByImage[OmeTiffPlateReader.Attr(image, "ID")]
                .OrderBy(j => j.PlaneIndex)
                .Select(j => new XElement(ns + "TiffData",
                    new XAttribute("FirstC", j.C.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("FirstT", j.T.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("FirstZ", j.Z.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("IFD", "0"),
                    new XAttribute("PlaneCount", "1"),
                    new XElement(ns + "UUID",
                        new XAttribute("FileName", j.OutputName), j.Uuid)))
                .ToList();
            // An Image with no converted planes gets MetadataOnly instead of TiffData. This covers
            // images whose planes are all missing and images no well sample reached.
            if (tiffData.Count == 0)
                tiffData.Add(new XElement(ns + "MetadataOnly"));

            // The OME schema puts TiffData after the Channel elements, so the entries go after the
            // last Channel, or first in Pixels when there is none.
            var channel = pixels.Elements().LastOrDefault(e => e.Name.LocalName == "Channel");
            if (channel != null) channel.AddAfterSelf(tiffData);
            else pixels.AddFirst(tiffData);
        }

        // The companion is written under a `.part` name and moved into place only when complete.
        // File.Move throws IOException if the target already exists.
        string temporary = companionPath + ".part";
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using (var writer = XmlWriter.Create(temporary, settings))
            new XDocument(new XDeclaration("1.0", "UTF-8", null), companion).Save(writer);
        File.Move(temporary, companionPath);
    }

    /// <summary>
    /// Counts the decimal digits of the value, with a minimum of 1. Zero or negative values give 1,
    /// 9 gives 1, and 120 gives 3.
    /// </summary>
    private static int Digits(int value) => Math.Max(1, value).ToString(CultureInfo.InvariantCulture).Length;

    /// <summary>A vendor name cleaned to a file name fragment; <paramref name="fallback"/> when nothing remains.</summary>
    internal static string SafeName(string? text, string fallback)
    {
        // Builds the name character by character. "DAPI (405)" becomes "DAPI-405": the space and
        // the bracket collapse into one hyphen, and the trailing hyphen is trimmed.
        var result = new StringBuilder();
        foreach (char ch in (text ?? "").Trim())
        {
            // Only ASCII letters, digits, '+' and '.' are kept; every other character becomes a
            // hyphen.
            char safe = char.IsAsciiLetterOrDigit(ch) || ch is '+' or '.' ? ch : '-';
            // A hyphen is never added at the start or straight after another hyphen, so runs of
            // replaced characters collapse to one.
            if (safe == '-' && (result.Length == 0 || result[^1] == '-')) continue;
            result.Append(safe);
        }
        // Hyphens and dots are trimmed from both ends, so the fragment cannot start or end with
        // either.
        string trimmed = result.ToString().Trim('-', '.');
        // The fragment is capped at 40 characters, and any hyphen or dot the cut leaves at the end
        // is trimmed.
        if (trimmed.Length > 40) trimmed = trimmed[..40].TrimEnd('-', '.');
        return trimmed.Length > 0 ? trimmed : fallback;
    }

    /// <summary>
    /// One planned output plane of an OME-TIFF source. The source file and IFD locate its page, Z,
    /// C and T place it in the companion, and OutputName and Uuid pair the TIFF with its TiffData
    /// entry.
    /// </summary>
    private sealed record Job(
        string ImageId, int PlaneIndex, int Z, int C, int T,
        string SourceFile, int Ifd, string OutputName, string Uuid);
}
