/*
 * Finds OME-TIFF datasets whose XML declares no plate and prepares them for import as a one-well
 * plate. MetadataFileForFolder scans a folder's top-level files, tries companion files in ordinal
 * name order and then the ordinally first OME-TIFF, and caches the chosen metadata path per
 * normalized folder path. IsMetadataFile first yields to plate-bearing metadata and then accepts
 * only the chosen file. LoadForImport checks every Image series and builds a synthetic Plate
 * holding one Well, with one WellSample per series. That Plate is tagged with OrganizationNote,
 * which IsLogicalWell later recognizes; Forget drops a cached folder entry.
 */
namespace FIVE.VelveRia;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// An OME-TIFF dataset with no plate metadata.  Its image series are grouped
/// as fields of one logical well.
/// </summary>
internal static class OmeImageDataset
{
    /// <summary>
    /// The exact text is also the marker that IsLogicalWell compares against, so any change means
    /// plates built with the old text are no longer recognized as logical wells.
    /// </summary>
    internal const string OrganizationNote =
        "This OME dataset has no plate metadata. Five groups its image series as fields of logical well A1; this is not a recorded physical well.";

    /// <summary>
    /// Keyed by full folder path with trailing separators trimmed. A found path stays cached until
    /// Forget removes it, while a null result is rechecked after 30 seconds so newly written files
    /// are noticed.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string? Path, DateTime Checked)> FolderMetadata =
        new(VendorPlateMetadata.PathComparer);
    /// <summary>
    /// Compared case-insensitively, channel by channel, between each series and the first; any
    /// difference rejects the import.
    /// </summary>
    static readonly string[] ChannelAttributes =
        ["Name", "Fluor", "SamplesPerPixel", "ExcitationWavelength",
         "ExcitationWavelengthUnit", "EmissionWavelength", "EmissionWavelengthUnit",
         "IlluminationType", "ContrastMethod", "AcquisitionMode"];

    public static bool IsMetadataFile(string path)
    {
        // A name test runs before any folder scan, so only OME-TIFF or companion names can
        // qualify.
        if (!OmeTiffPlateReader.IsOmeTiffName(path) && !OmeTiffPlateReader.IsCompanionName(path)) return false;
        try
        {
            string full = Path.GetFullPath(path), folder = Path.GetDirectoryName(full)!;
            // Folders whose metadata carries plates belong to the plate reader, so none of their
            // files are claimed here.
            if (OmeTiffPlateReader.MetadataFileForFolder(folder) != null) return false;
            // True only for the single file picked for the folder, so the other files of one
            // dataset are not reported as separate datasets.
            return VendorPlateMetadata.PathComparer.Equals(MetadataFileForFolder(folder), full);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or ArgumentException or XmlException)
        {
            Trace.WriteLine($"[OME images] Could not check {path}: {exception.Message}");
            return false;
        }
    }

    public static string? MetadataFileForFolder(string folder, IReadOnlyList<string>? files = null)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string key = Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A null cached 10 seconds ago is returned without scanning; one cached 31 seconds ago
        // triggers a rescan.
        if (FolderMetadata.TryGetValue(key, out var cached) &&
            (cached.Path != null || DateTime.UtcNow - cached.Checked < TimeSpan.FromSeconds(30)))
            return cached.Path;

        string? result = null;
        try
        {
            List<string> companions = [];
            string? first = null;
            foreach (string file in files ?? Directory.EnumerateFiles(
                         key, "*", VendorPlateMetadata.TopLevelAnyCase))
            {
                // Caller-supplied names may be relative and are joined to the folder key.
                var item = Path.IsPathRooted(file) ? file : Path.Combine(key, file);
                if (OmeTiffPlateReader.IsCompanionName(item)) companions.Add(item);
                else if (OmeTiffPlateReader.IsOmeTiffName(item))
                    if (first == null ||
                        StringComparer.Ordinal.Compare(
                            Path.GetFileName(item), Path.GetFileName(first)) < 0)
                        first = item;
            }
            // The first companion that qualifies wins; the plain OME-TIFF is tried only when no
            // companion does.
            companions.Sort(StringComparer.Ordinal);
            foreach (string companion in companions)
            {
                result = CheckDocument(companion, key);
                if (result != null) break;
            }
            if (result == null && first != null) result = CheckDocument(first, key);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or ArgumentException or XmlException)
        {
            Trace.WriteLine($"[OME images] Could not search {key}: {exception.Message}");
        }
        // Failed searches are stored too, as null, so a folder that throws is not rescanned for 30
        // seconds.
        FolderMetadata[key] = (result, DateTime.UtcNow);
        return result;
    }

    /// <summary>
    /// Returns the metadata path only when the document's base directory is this folder, it
    /// declares no plate, and at least one Image has usable TIFF pixels; any other case, including
    /// a read error, gives null.
    /// </summary>
    static string? CheckDocument(string path, string folder)
    {
        try
        {
            var document = OmeDocument.Load(path);
            // Rejects metadata whose base directory is another folder, so it is not credited to
            // this one.
            if (!VendorPlateMetadata.PathComparer.Equals(document.BaseDir, folder)) return null;
            foreach (var plate in document.Plates) return null;
            foreach (var image in OmeTiffPlateReader.Children(document.Root, "Image"))
                if (HasTiffPixels(image, document.SourceTiff != null)) return document.MetadataPath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or InvalidDataException or ArgumentException
                                               or XmlException)
        {
            Trace.WriteLine($"[OME images] Could not read {path}: {exception.Message}");
        }
        return null;
    }

    /// <summary>
    /// Removes only an entry stored under exactly this string, so the caller must pass the trimmed
    /// full path that MetadataFileForFolder uses as its key.
    /// </summary>
    internal static void Forget(string folder) => FolderMetadata.TryRemove(folder, out _);

    /// <summary>
    /// Loads the OME XML.  When it has no plate metadata, its image series are
    /// added as fields of one logical plate/well; every series must be complete,
    /// unique and compatible with the first.
    /// </summary>
    internal static OmeDocument LoadForImport(string path)
    {
        // A document that already declares any plate is returned unchanged.
        var document = OmeDocument.Load(path);
        foreach (var existing in document.Plates)
            return document;

        List<OmeImage> images = [];
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (var image in OmeTiffPlateReader.Children(document.Root, "Image"))
        {
            string id = OmeTiffPlateReader.Attr(image, "ID");
            // Missing pixel data or a repeated ID aborts the whole import instead of skipping that
            // series.
            if (!HasTiffPixels(image, document.SourceTiff != null) || !ids.Add(id))
                throw new InvalidDataException($"OME series '{id}' has incomplete or duplicate image metadata; it cannot be imported as a field.");
            var converted = document.Image(id)
                ?? throw new InvalidDataException($"OME series '{id}' has no readable TIFF plane mapping.");
            // Each series is checked against the first one, not against its neighbour.
            if (images.Count > 0) RequireCompatibleSeries(images[0], converted);
            images.Add(converted);
        }
        if (images.Count == 0) throw new InvalidDataException(
            $"'{Path.GetFileName(path)}' has neither plate metadata nor TIFF image series.");

        XNamespace ns = document.Root.Name.Namespace;
        // Row 0 and Column 0 place this single well at A1 of a 1x1 plate.
        var well = new XElement(ns + "Well",
            new XAttribute("ID", "Well:FiveImageDataset"), new XAttribute("Row", 0), new XAttribute("Column", 0));
        for (int index = 0; index < images.Count; index++)
        {
            string text = index.ToString(CultureInfo.InvariantCulture);
            // Indices follow the document order of the Images: three series give WellSamples 0, 1
            // and 2, each referencing its own image ID.
            well.Add(new XElement(ns + "WellSample",
                new XAttribute("ID", "WellSample:FiveImageDataset:" + text),
                new XAttribute("Index", text),
                new XElement(ns + "ImageRef", new XAttribute("ID", images[index].Id))));
        }
        var plate = new XElement(ns + "Plate",
            new XAttribute("ID", "Plate:FiveImageDataset"),
            new XAttribute("Name", Path.GetFileName(document.BaseDir)),
            new XAttribute("Rows", 1), new XAttribute("Columns", 1),
            new XElement(ns + "Description", OrganizationNote), well);

        XElement? instrument = null;
        // The plate is inserted before the first root child that is not Project, Dataset, Folder
        // or Experiment, so it comes after those elements; with no such child it is appended at
        // the end.
        foreach (var child in document.Root.Elements())
        {
            string name = child.Name.LocalName;
            if (name is not ("Project" or "Dataset" or "Folder" or "Experiment"))
            {
                instrument = child;
                break;
            }
        }
        if (instrument == null) document.Root.Add(plate);
        else instrument.AddBeforeSelf(plate);
        return document;
    }

    /// <summary>
    /// A series qualifies only with a non-empty ID and Type, no MetadataOnly or BinData, and all
    /// five sizes positive. It also needs TiffData unless the XML is embedded in a TIFF.
    /// </summary>
    static bool HasTiffPixels(XElement image, bool embeddedInTiff)
    {
        var pixels = OmeTiffPlateReader.Child(image, "Pixels");
        if (OmeTiffPlateReader.Attr(image, "ID") is not { Length: > 0 } || pixels == null ||
            OmeTiffPlateReader.Attr(pixels, "Type") is not { Length: > 0 } ||
            OmeTiffPlateReader.Child(pixels, "MetadataOnly") != null ||
            OmeTiffPlateReader.Child(pixels, "BinData") != null)
            return false;
        foreach (string dimension in new[] { "SizeX", "SizeY", "SizeZ", "SizeC", "SizeT" })
            if (!int.TryParse(OmeTiffPlateReader.Attr(pixels, dimension),
                NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value <= 0)
                return false;
        return embeddedInTiff || OmeTiffPlateReader.Child(pixels, "TiffData") != null;
    }

    internal static bool IsLogicalWell(XElement plate) =>
        OmeTiffPlateReader.Child(plate, "Description")?.Value == OrganizationNote;

    /// <summary>
    /// Checks run in order: dimensions, calibration, pixel type and bit depth, channel count, then
    /// per-channel attributes. Only the first mismatch found is named in the message.
    /// </summary>
    static void RequireCompatibleSeries(OmeImage reference, OmeImage image)
    {
        string? conflict = null;
        if (reference.SizeX != image.SizeX || reference.SizeY != image.SizeY)
            conflict = "image dimensions";
        else if (!SameSize(reference.PixelWidthUm, image.PixelWidthUm) ||
                 !SameSize(reference.PixelHeightUm, image.PixelHeightUm))
            conflict = "pixel calibration";
        else if (reference.PixelType != image.PixelType ||
                 reference.SignificantBits != image.SignificantBits)
            conflict = "pixel type or bit depth";
        else if (reference.SizeC != image.SizeC || reference.Channels.Count != image.Channels.Count)
            conflict = "channel definitions";
        else for (int index = 0; index < reference.Channels.Count && conflict == null; index++)
            foreach (string attribute in ChannelAttributes)
                if (!string.Equals(OmeTiffPlateReader.Attr(reference.Channels[index], attribute),
                        OmeTiffPlateReader.Attr(image.Channels[index], attribute),
                        StringComparison.OrdinalIgnoreCase))
                { conflict = "channel definitions"; break; }
        if (conflict != null) throw new InvalidDataException(
            $"OME series '{image.Id}' and '{reference.Id}' have different {conflict}. Export/import these series separately so Five can keep their own calibration and channels.");
    }

    /// <summary>
    /// Relative tolerance of 1e-9, with a floor of 1 so values below 1 use an absolute 1e-9. For
    /// example, 0.65 and 0.6500000001 differ by 1e-10 and count as equal. Any NaN makes the
    /// comparison false, so two NaN calibrations count as different.
    /// </summary>
    static bool SameSize(double left, double right) =>
        Math.Abs(left - right) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right)));
}
