using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using OpenCvSharp;

namespace FIVE.VelveRia;

/// <summary>
/// Reads an OME-TIFF plate: one <c>.ome.tif</c> per image, with the plate
/// layout, channels, exposures, calibration and acquisition times in the
/// OME-XML. The plate's OME-XML is a <c>.companion.ome</c>, an <c>.ome.tif</c>
/// whose description holds a <c>&lt;Plate&gt;</c>, or the file a
/// <c>&lt;BinaryOnly&gt;</c> entry points at. Wells and fields come from
/// <c>&lt;Plate&gt;</c>, pixel size from the OME-XML, the original vendor
/// metadata, the TIFF resolution tags or Five's own calibration file, and
/// full scale from the recorded bit depth. Five keeps one image per field and
/// places each field with its stage positions (or on a grid when an image
/// carries none).
/// </summary>
static internal class OmeTiffPlateReader
{
	public const string VendorName = "OME-TIFF";

	/// <summary>File name endings of OME-TIFF images.</summary>
	private static readonly string[] TiffSuffixes = [".ome.tif", ".ome.tiff", ".ome.tf2", ".ome.tf8", ".ome.btf"];

	/// <summary>An OME-XML companion file with BinaryOnly entries per TIFF.</summary>
	public const string CompanionSuffix = ".companion.ome";

	/// <summary>
	/// Five's own plate calibration: a small JSON file Five writes into a
	/// plate folder. It is read after every other source, so a calibration
	/// that a vendor's own metadata names is the one that wins — the plate's
	/// record is what the instrument wrote — while a plate that names none at
	/// all takes its pixel size from here instead of assuming 1 µm.
	/// </summary>
	public const string PixelSizeFileName = "FIV_PixelSize.json";

	internal const string PixelSizeFromOmeXml = "the OME-XML";
	internal const string NoPixelSizeNote = "No pixel size was found in the OME-XML, the original vendor metadata or the TIFF resolution tags; Five uses 1 µm per pixel until one is entered.";
	private const double MinPixelUm = 0.02;
	private const double MaxPixelUm = 20d;

	/// <summary>The pixel types Five measures as unsigned integers (values below 0 read as 0).</summary>
	private static readonly FrozenSet<string> SupportedPixelTypes =
		new HashSet<string>(["uint8", "uint16", "int8", "int16"], StringComparer.OrdinalIgnoreCase).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

	private static readonly ConcurrentDictionary<string, (string? Path, DateTime Checked)> FolderMetadata =
		new(VendorPlateMetadata.PathComparer);
	private static readonly TimeSpan NegativeLifetime = TimeSpan.FromSeconds(30);

	/// <summary>XML reading settings for every file Five reads: no DTDs, no external resources, no comments.</summary>
	internal static readonly XmlReaderSettings SafeXml = new()
	{
		DtdProcessing = DtdProcessing.Ignore,
		XmlResolver = null,
		IgnoreComments = true,
	};

	public static bool IsOmeTiffName(string path)
	{
		var name = SafeFileName(path);
		return name.Length > 0
			&& !name.StartsWith("._", StringComparison.Ordinal)
			&& TiffSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
	}

	public static bool IsCompanionName(string path)
	{
		var name = SafeFileName(path);
		return name.Length > CompanionSuffix.Length
			&& !name.StartsWith("._", StringComparison.Ordinal)
			&& name.EndsWith(CompanionSuffix, StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsOmeName(string path) => IsOmeTiffName(path) || IsCompanionName(path);

	/// <summary>Whether <paramref name="path"/> is the OME-XML that describes a plate.</summary>
	public static bool IsPlateMetadataFile(string? path)
	{
		if (string.IsNullOrWhiteSpace(path) || !IsOmeName(path))
		{
			return false;
		}

		try
		{
			var full = Path.GetFullPath(path);
			var metadata = MetadataFileForFolder(Path.GetDirectoryName(full), null);
			return metadata is not null && VendorPlateMetadata.PathComparer.Equals(metadata, full);
		}
		catch (Exception ex)
		{
			System.Diagnostics.Trace.WriteLine($"[OME-TIFF] Could not check {path}: {ex.Message}");
			return false;
		}
	}

	public static string? MetadataFileForFolder(string? folder, IReadOnlyList<string>? files = null)
	{
		if (string.IsNullOrWhiteSpace(folder))
		{
			return null;
		}

		var full = System.IO.Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// A found path stays cached until Forget is called; a miss is only trusted for
		// NegativeLifetime (30 s), so a plate still being written into the folder is found on a
		// later call.
		if (FolderMetadata.TryGetValue(full, out var cached)
			&& (cached.Path is not null || DateTime.UtcNow - cached.Checked < NegativeLifetime))
		{
			return cached.Path;
		}

		string? plate = null;
		try
		{
			var names = files ?? [.. Directory.EnumerateFiles(full, "*", VendorPlateMetadata.TopLevelAnyCase)];
			plate = FindPlateMetadata(full, names);
		}
		catch (Exception ex)
		{
			System.Diagnostics.Trace.WriteLine($"[OME-TIFF] Could not search {full}: {ex.Message}");
		}

		// Failures are cached as misses too, so a folder that cannot be listed is not searched
		// again within the 30 s window.
		FolderMetadata[full] = (plate, DateTime.UtcNow);
		return plate;
	}

	public static void Forget(string? folder)
	{
		if (!string.IsNullOrWhiteSpace(folder))
		{
			// The same normalized key as in MetadataFileForFolder must be used here, or the entry
			// would not be found and removed.
			FolderMetadata.TryRemove(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), out _);
			OmeImageDataset.Forget(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		}
	}

	/// <summary>
	/// Picks the plate's OME-XML out of a folder: the first <c>.companion.ome</c>
	/// (by name) that is a plate, else the first <c>.ome.tif</c> whose
	/// description is one, else the file its <c>BinaryOnly</c> entry names.
	/// </summary>
	private static string? FindPlateMetadata(string folder, IReadOnlyList<string> files)
	{
		var candidates = files
			.Where(IsOmeName)
			.Select(f => Path.IsPathRooted(f) ? f : Path.Combine(folder, f))
			.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
			.ToList();
		if (candidates.Count == 0)
		{
			return null;
		}

		// Companion files win over TIFF descriptions, and among them the first plate by ordinal
		// file name, so the choice does not depend on the order the folder is listed in.
		foreach (var companion in candidates.Where(IsCompanionName))
		{
			if (Sniff(ReadCompanionText(companion)).IsPlate)
			{
				return Path.GetFullPath(companion);
			}
		}

		// Only the first OME-TIFF by name is inspected; every image of one plate is expected to
		// carry the same description.
		var tiff = candidates.FirstOrDefault(IsOmeTiffName);
		if (tiff is null)
		{
			return null;
		}

		var (looksLikePlate, binaryOnlyFile) = Sniff(TiffStructure.ReadFirstDescription(tiff));
		if (looksLikePlate)
		{
			return Path.GetFullPath(tiff);
		}

		// The TIFF itself describes one image and points at the file that describes the plate.
		if (string.IsNullOrWhiteSpace(binaryOnlyFile))
		{
			return null;
		}

		// BinaryOnly names its file relative to the TIFF's folder, and separators are normalized
		// first so a Windows-style name also resolves on other systems.
		var metadata = Path.GetFullPath(Path.Combine(folder, NormalizeSeparators(binaryOnlyFile)));
		// The metadata file must sit in the same folder and exist; a name that resolves anywhere
		// else is not followed.
		if (!string.Equals(Path.GetDirectoryName(metadata), folder, StringComparison.OrdinalIgnoreCase) || !File.Exists(metadata))
		{
			return null;
		}

		return IsOmeTiffName(metadata) && Sniff(TiffStructure.ReadFirstDescription(metadata)).IsPlate ? metadata : null;
	}

	/// <summary>
	/// Whether OME-XML text is a plate's: a <c>Plate</c> element, or the
	/// <c>BinaryOnly</c> entry that points at the metadata file. Malformed XML
	/// is not a plate.
	/// </summary>
	private static (bool IsPlate, string? BinaryOnlyFile) Sniff(string? xml)
	{
		// Text without "OME" anywhere cannot be OME-XML, so it is rejected before the XML parser
		// runs.
		if (string.IsNullOrWhiteSpace(xml) || xml.IndexOf("OME", StringComparison.Ordinal) < 0)
		{
			return (false, null);
		}

		try
		{
			using var reader = XmlReader.Create(new StringReader(xml), SafeXml);
			string? binaryOnly = null;
			while (reader.Read())
			{
				if (reader.NodeType != XmlNodeType.Element)
				{
					continue;
				}

				// A Plate element ends the scan at once; a BinaryOnly seen earlier is then
				// ignored, and when several BinaryOnly elements appear the last one counts.
				if (reader.LocalName == "Plate")
				{
					return (true, null);
				}

				if (reader.LocalName == "BinaryOnly")
				{
					binaryOnly = reader.GetAttribute("MetadataFile");
				}
			}

			return (false, binaryOnly);
		}
		catch (XmlException)
		{
			return (false, null);
		}
	}

	private static string ReadCompanionText(string path)
	{
		try
		{
			return File.ReadAllText(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An unreadable companion yields empty text, which Sniff treats as not a plate, so the
			// search just moves on to the next candidate.
			return "";
		}
	}

	/// <summary>The plate name and acquisition date without building a layout — for the scan folder listing.</summary>
	public static (string PlateId, DateTime? Date) PeekHeader(string metadataPath)
	{
		try
		{
			var document = OmeDocument.Load(metadataPath);
			var plate = document.Plates.FirstOrDefault();
			var date = document.Root.Elements().Where(e => e.Name.LocalName == "Image")
				.Select(i => ParseTime(Value(Child(i, "AcquisitionDate"))))
				.FirstOrDefault(t => t.HasValue);
			return (PlateName(plate, document), date);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or XmlException)
		{
			return ("", null);
		}
	}

	private static string PlateName(XElement? plate, OmeDocument document) =>
		FirstNonEmpty(Attr(plate, "Name"), Attr(plate, "ExternalIdentifier"), Path.GetFileName(document.BaseDir));

	internal static string PackedMessage(string folder, int packed, int total) =>
		$"This OME-TIFF keeps several images in each file ({packed} of the {total} images Five needs are not the "
		+ $"first image of their file). Five opens one image per file, so the plate needs a converted copy once: Open Scan in Five offers to make it, or run "
		+ $"FiveAvalonia.Cli convert-plate \"{folder}\" --output \"{OmeTiffConverter.DefaultOutputFolder(folder)}\"";

	/// <summary>
	/// Builds a <see cref="VendorPlate"/> from the dataset's OME-XML: the plate a
	/// <c>.companion.ome</c> names, or an <c>.ome.tif</c> whose description
	/// carries one. Throws <see cref="OmeTiffNeedsConversion"/> for a TIFF with
	/// several images per file (Five reads one image per file), and
	/// <see cref="InvalidDataException"/> when the metadata describes nothing
	/// Five can show.
	/// </summary>
	public static VendorPlate Read(string metadataPath)
	{
		var document = OmeImageDataset.LoadForImport(metadataPath);
		var plates = document.Plates.ToList();
		if (plates.Count == 0)
		{
			throw new InvalidDataException($"'{Path.GetFileName(metadataPath)}' has no Plate; Five reads OME-TIFF plates only.");
		}

		var plateElement = plates[0];
		// A logical well is a plate the dataset code made up to group image series; its fields are
		// described in notes and centered in well A1 instead of being placed from plate
		// coordinates.
		var plateIsSynthetic = OmeImageDataset.IsLogicalWell(plateElement);
		var plate = new VendorPlate
		{
			Vendor = VendorName,
			ApplicationName = VendorName,
			ApplicationVersion = Attr(document.Root, "Creator"),
			PlateId = PlateName(plateElement, document),
			Uuid = document.Uuid,
			ImageFolder = document.BaseDir,
			Rows = Int(Attr(plateElement, "Rows")),
			Columns = Int(Attr(plateElement, "Columns")),
		};
		if (plates.Count > 1)
		{
			plate.Notes.Add($"The OME-XML describes {plates.Count} plates; Five reads the first ({plate.PlateId}).");
		}

		var acquisitions = Children(plateElement, "PlateAcquisition").Count();
		if (acquisitions > 1)
		{
			plate.Notes.Add($"The plate has {acquisitions} acquisition runs; Five lists every well sample as a field of its well.");
		}

		var fields = ReadFields(plateElement, document, plate.Notes);
		if (fields.Count == 0)
		{
			throw new InvalidDataException($"'{Path.GetFileName(metadataPath)}' lists no well images that Five can find.");
		}

		if (plateIsSynthetic)
		{
			plate.Notes.Add("This OME dataset has no plate metadata. Five groups its image series as fields of logical well A1; this is not a recorded physical well.");
			foreach (var field in fields)
			{
				plate.Notes.Add($"Field {field.Index + 1}: {FirstNonEmpty(Attr(field.Image.Element, "Name"), field.Image.Id)} ({field.Image.Id}).");
			}
		}

		// The first field's image sets the pixel type, image size and channel list for the whole
		// plate; fields of another size are dropped below instead of being scaled.
		var reference = fields[0].Image;
		if (!SupportedPixelTypes.Contains(reference.PixelType))
		{
			throw new InvalidDataException($"The plate's pixels are '{reference.PixelType}'; Five reads 8- and 16-bit images only.");
		}

		// Signed types pass the pixel-type check but are measured as unsigned, so the note tells
		// the user that negative values become 0.
		if (reference.PixelType.StartsWith("int", StringComparison.OrdinalIgnoreCase))
		{
			plate.Notes.Add($"Pixels are signed ({reference.PixelType}); Five reads negative values as 0.");
		}

		// This runs after the pixel-type check but before anything uses the size, so ImageWidth
		// and ImageHeight match every image that remains.
		var dropped = fields.RemoveAll(f => f.Image.SizeX != reference.SizeX || f.Image.SizeY != reference.SizeY);
		if (dropped > 0)
		{
			plate.Notes.Add($"Skipped {dropped} field(s) whose image size differs from {reference.SizeX} x {reference.SizeY}.");
		}

		plate.ImageWidth = reference.SizeX;
		plate.ImageHeight = reference.SizeY;

		var pixelSize = ResolvePixelSize(document);
		plate.PixelWidthUm = pixelSize.WidthUm;
		plate.PixelHeightUm = pixelSize.HeightUm;
		// Without a source, the 1 µm default from ResolvePixelSize is used and the plate is
		// flagged, so the user can later enter a value, which WritePixelSizeFile stores.
		if (!pixelSize.Found)
		{
			plate.PixelSizeAssumed = true;
			plate.Notes.Add(NoPixelSizeNote);
		}
		else if (pixelSize.Source != PixelSizeFromOmeXml)
		{
			plate.Notes.Add($"Pixel size {VendorPlateXdceBuilder.Format(pixelSize.WidthUm)} x {VendorPlateXdceBuilder.Format(pixelSize.HeightUm)} µm comes from {pixelSize.Source}.");
		}

		var sizeC = reference.SizeC;
		AddChannels(plate, reference, document);
		ApplyInstrument(plate, reference, document);

		var maxZ = fields.Max(f => f.Image.SizeZ);
		if (maxZ > 1)
		{
			plate.Notes.Add($"Fields have up to {maxZ} z-planes; Five loads the middle plane of each.");
		}

		// One record per (field, time point, channel), each with its TIFF.
		var records = new List<Record>();
		var missing = 0; var packed = 0; var external = 0; int planesAllFields = 0;
		foreach (var field in fields)
		{
			var image = field.Image;
			// Only the middle z-plane is kept: for SizeZ 5 this is (5 - 1) / 2 = 2, for SizeZ 4 it
			// is 1, and for SizeZ 1 it is 0.
			var z = (image.SizeZ - 1) / 2;
			for (var t = 0; t < image.SizeT; t++)
			{
				// Channels are capped at the reference image's SizeC, because Channels were built
				// from the reference alone; a field with extra channels never adds images for a
				// channel the plate does not list.
				for (var c = 0; c < Math.Min(image.SizeC, sizeC); c++)
				{
					// This counts every plane Five needs, found or not, so the conversion message
					// can report packed planes out of the full total.
					planesAllFields++;
					var plane = image.Planes[image.PlaneIndex(z, c, t)];
					if (plane.File is null)
					{
						missing++;
						continue;
					}

					if (plane.Ifd != 0)
					{
						// A plane that is not the first image of its file needs a converted copy.
						packed++;
						continue;
					}

					// A plane's folder is kept relative to the metadata folder; the metadata
					// folder itself becomes the empty subfolder.
					var subFolder = Path.GetRelativePath(document.BaseDir, Path.GetDirectoryName(plane.File) ?? document.BaseDir);
					if (subFolder == ".")
					{
						subFolder = "";
					}

					// A relative path that climbs out with ".." or stays rooted on another drive
					// lies outside the metadata folder; such planes are counted and dropped rather
					// than listed.
					if (subFolder.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(subFolder))
					{
						external++;
						continue;
					}

					records.Add(new Record(field, plane.File, subFolder, z, c, t));
				}
			}
		}
		// Packed planes are checked before anything else is reported, so a plate with any of them
		// always fails with the conversion request, even when other images would load.
		if (packed > 0)
		{
			throw OmeTiffNeedsConversion.Create(PackedMessage(document.BaseDir, packed, planesAllFields));
		}

		if (missing > 0)
		{
			plate.Notes.Add($"{missing} image(s) listed in the OME-XML are not on disk.");
		}

		if (external > 0)
		{
			plate.Notes.Add($"Skipped {external} image(s) stored outside the metadata folder.");
		}

		if (records.Count == 0)
		{
			throw new InvalidDataException($"None of the images listed in '{Path.GetFileName(metadataPath)}' are on disk.");
		}

		CheckCompression(records[0].File);
		plate.MaxIntensity = ResolveFullScale(reference, records, plate.Notes);
		plate.TimePointCount = fields.Max(f => f.Image.SizeT);
		// Created is the earliest acquisition time of any field, or null when no image has one.
		plate.Created = fields.Select(f => f.Image.Acquired).Where(a => a.HasValue).Min();
		var fieldRows = fields.Select(f => f.Row).ToList();
		var fieldColumns = fields.Select(f => f.Column).ToList();
		// When the wells reach past the declared Rows and Columns (or none were declared, giving
		// 0), the plate grows to the smallest standard format that holds them; for example wells
		// up to row 5 and column 7 give 6 x 8.
		if (plate.Rows < fieldRows.Max() || plate.Columns < fieldColumns.Max())
		{
			(plate.Rows, plate.Columns) = StandardPlateFor(Math.Max(plate.Rows, fieldRows.Max()), Math.Max(plate.Columns, fieldColumns.Max()));
		}

		plate.PlateTypeName = plateIsSynthetic ? "OME image dataset (logical well A1)" : $"{plate.Rows * plate.Columns}-well plate";

		// PlaceFields runs last because the well centers it uses depend on the final Rows, Columns
		// and pixel size.
		PlaceFields(plate, fields, records, plateIsSynthetic);
		return plate;
	}

	/// <summary>
	/// The plate's pixel size: from the OME-XML of the first well image, else
	/// the original vendor metadata, else the TIFF resolution tags, else
	/// <see cref="PixelSizeFileName"/>. With none of these, 1 µm and no source.
	/// </summary>
	internal static PixelSizeResolution ResolvePixelSize(OmeDocument document)
	{
		// Only the first well sample that resolves to a known image is used, so one image's
		// calibration stands for the whole plate.
		var imageWithSize = document.Plates.SelectMany(p => Children(p, "Well")).SelectMany(w => Children(w, "WellSample"))
			.Select(s => document.Image(Attr(Child(s, "ImageRef"), "ID")))
			.FirstOrDefault(i => i is not null);
		if (imageWithSize is null)
		{
			return new PixelSizeResolution(1, 1, null);
		}

		if (imageWithSize.PixelWidthUm > 0)
		{
			// A missing or zero height takes the width, so a square pixel is assumed.
			return new PixelSizeResolution(imageWithSize.PixelWidthUm, imageWithSize.PixelHeightUm > 0 ? imageWithSize.PixelHeightUm : imageWithSize.PixelWidthUm, PixelSizeFromOmeXml);
		}

		if (TryOriginalMetadataPixelSize(document.Root, out var omeWidth, out var omeHeight, out var omeKey))
		{
			return new PixelSizeResolution(omeWidth, omeHeight, $"the original vendor metadata ('{omeKey}')");
		}

		var anyTiff = imageWithSize.Planes.Select(p => p.File).FirstOrDefault(f => f is not null);
		if (anyTiff is not null && TryTiffResolutionPixelSize(anyTiff, out var tiffWidth, out var tiffHeight))
		{
			return new PixelSizeResolution(tiffWidth, tiffHeight, "the TIFF resolution tags");
		}

		if (TryReadPixelSizeFile(document.BaseDir, out var storedWidth, out var storedHeight))
		{
			return new PixelSizeResolution(storedWidth, storedHeight, $"{PixelSizeFileName} (entered in Five)");
		}

		return new PixelSizeResolution(1, 1, null);
	}

	internal sealed record PixelSizeResolution(double WidthUm, double HeightUm, string? Source)
	{
		public bool Found => Source is not null;
	}

	/// <summary>Keys that give pixels per meter (checked first) and keys that say how big a pixel is.</summary>
	private static readonly Regex PerMeterKey = new(@"^pixels?\s*per\s*met(er|re)\s*\(?\s*(?<axis>[xy])\s*\)?$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex SizeKey = new(@"(physical\s*size\s*(?<axis>[xy])|pixel\s*(size|spacing)\s*(?<axis>[xy])?|pixel\s*(?<axis>width|height)|\b(?<axis>[xy])\s*calibration|scaling\|distance\|value\s*#(?<axis>[12]))",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	/// <summary>Camera/sensor/unit-cell sizes look just like a pixel size and must not win.</summary>
	private static readonly Regex SensorKey = new(@"(unit|camera|sensor|detector|chip|ccd|cmos)",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex NumberWithUnit = new(@"(?<number>[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?)\s*(?<unit>µm|μm|um|microns?|micrometers?|nm|mm|m\b)?",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Reads the pixel size from original-metadata key/value pairs such as "PhysicalSizeX" or "PixelWidth".</summary>
	internal static bool TryOriginalMetadataPixelSize(XElement root, out double widthUm, out double heightUm, out string sourceKey)
	{
		widthUm = heightUm = 0;
		sourceKey = "";
		var entries = root.Descendants().Where(e => e.Name.LocalName == "OriginalMetadata")
			.Select(e => (Key: Value(Child(e, "Key")), Value: Value(Child(e, "Value"))))
			// Short key/value blocks: <M K="PixelWidth">0.65</M>.
			.Concat(root.Descendants().Where(e => e.Name.LocalName == "M")
				.Select(e => (Key: Attr(e, "K"), Value: Value(e))))
			.Where(p => p.Key.Length > 0 && p.Value.Length > 0)
			.ToList();
		double width = 0, height = 0;
		string widthKey = "", heightKey = "";
		foreach (var (key, entryValue) in entries)
		{
			var text = key.Trim();
			var perMeter = PerMeterKey.Match(text);
			// 1e6 µm per meter divided by pixels per meter is µm per pixel.
			double value;
			string axis;
			if (perMeter.Success)
			{
				var pixelsPerMeter = Double(entryValue);
				// Pixels per meter turn into µm per pixel as 1e6 / value; for example 1538461.5
				// px/m gives 0.65 µm.
				value = pixelsPerMeter > 0 ? 1e6 / pixelsPerMeter : 0;
				axis = perMeter.Groups["axis"].Value;
			}
			else
			{
				var match = SizeKey.Match(text);
				// Keys that name a camera, sensor or detector are skipped even when they look like
				// a pixel size, since those describe the chip rather than the sample.
				if (!match.Success || SensorKey.IsMatch(text))
				{
					continue;
				}

				value = ParseMicrons(entryValue, text);
				axis = match.Groups["axis"].Success ? match.Groups["axis"].Value : "";
			}

			// Only values from 0.02 to 20 µm are taken as a pixel size; anything else is treated
			// as some other measurement.
			if (value is < MinPixelUm or > MaxPixelUm)
			{
				continue;
			}

			var isY = axis == "y" || axis == "Y" || axis == "2" || axis.Equals("height", StringComparison.OrdinalIgnoreCase);
			// A key without an axis serves both axes.
			if (!isY && width == 0)
			{
				width = value;
				widthKey = text;
			}

			if (isY || axis.Length == 0)
			{
				if (height == 0)
				{
					height = value;
					heightKey = text;
				}
			}
		}

		if (width <= 0 && height <= 0)
		{
			return false;
		}

		// When only one axis was found it stands for both, and the reported key is the width's
		// when there is one.
		widthUm = width > 0 ? width : height;
		heightUm = height > 0 ? height : width;
		sourceKey = width > 0 ? widthKey : heightKey;
		return true;
	}

	/// <summary>A value such as "0.32978 µm" or "653 nm" in micrometers; unit-less values are meters below 1e-4 and micrometers otherwise.</summary>
	private static double ParseMicrons(string value, string key)
	{
		var match = NumberWithUnit.Match(value);
		if (!match.Success || !double.TryParse(match.Groups["number"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || number <= 0)
		{
			return 0;
		}

		var unit = match.Groups["unit"].Success ? match.Groups["unit"].Value : "";
		// Without a unit after the number, a unit written in the key, such as "PixelSize (nm)", is
		// used instead.
		if (unit.Length == 0)
		{
			var keyUnit = Regex.Match(key, @"(µm|μm|\bum\b|micron|\bnm\b|\bmm\b)", RegexOptions.IgnoreCase);
			unit = keyUnit.Success ? keyUnit.Value : "";
		}

		return unit.ToLowerInvariant() switch
		{
			"nm" => number / 1000,
			"mm" => number * 1000,
			"m" => number * 1e6,
			"" => number < 1e-4 ? number * 1e6 : number,
			_ => number,
		};
	}

	/// <summary>Pixel size from the first TIFF's resolution tags (ResolutionUnit: 2 = inch, 3 = cm).</summary>
	internal static bool TryTiffResolutionPixelSize(string tiffPath, out double widthUm, out double heightUm)
	{
		widthUm = heightUm = 0;
		try
		{
			using var tiff = TiffStructure.Open(tiffPath, 4096);
			var directory = tiff.ReadDirectory(tiff.FirstDirectoryOffset);
			// Without a ResolutionUnit tag, inches (2) are assumed, as the TIFF standard says;
			// unit 1 (none) gives no pixel size.
			var unitMicrons = tiff.ReadInteger(directory, TiffStructure.TagResolutionUnit, 2) switch
			{
				2 => 25400.0, // inch
				3 => 10000.0, // cm
				_ => 0.0,
			};
			var xResolution = tiff.ReadRational(directory, TiffStructure.TagXResolution);
			var yResolution = tiff.ReadRational(directory, TiffStructure.TagYResolution);
			if (unitMicrons <= 0 || xResolution <= 0)
			{
				return false;
			}

			// Pixel size is the unit length divided by pixels per unit; for example 39062.5
			// px/inch gives 25400 / 39062.5 = 0.65 µm.
			var width = unitMicrons / xResolution;
			var height = yResolution > 0 ? unitMicrons / yResolution : width;
			// Either axis outside 0.02 to 20 µm discards both, so the common 72 dpi default (about
			// 353 µm) is never taken as a calibration.
			if (width is < MinPixelUm or > MaxPixelUm || height is < MinPixelUm or > MaxPixelUm)
			{
				return false;
			}

			widthUm = width;
			heightUm = height;
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
		{
			return false;
		}
	}

	/// <summary>Reads the pixel size a previous session stored in the plate folder.</summary>
	internal static bool TryReadPixelSizeFile(string plateFolder, out double widthUm, out double heightUm)
	{
		widthUm = heightUm = 0;
		var path = Path.Combine(plateFolder ?? "", PixelSizeFileName);
		if (!File.Exists(path))
		{
			return false;
		}

		try
		{
			using var json = JsonDocument.Parse(File.ReadAllText(path));
			var root = json.RootElement;
			widthUm = root.TryGetProperty("pixelWidth_um", out var widthElement) && widthElement.TryGetDouble(out var width) ? width : 0;
			// A missing height takes the width, so a file that stores only one number still gives
			// a square pixel.
			heightUm = root.TryGetProperty("pixelHeight_um", out var heightElement) && heightElement.TryGetDouble(out var height) ? height : widthUm;
			return widthUm > 0 && heightUm > 0 && double.IsFinite(widthUm) && double.IsFinite(heightUm);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			System.Diagnostics.Trace.WriteLine($"[OME-TIFF] Could not read {path}: {ex.Message}");
			return false;
		}
	}

	/// <summary>Stores a calibration entered in Five so the next open needs no question.</summary>
	internal static void WritePixelSizeFile(string plateFolder, double widthUm, double heightUm)
	{
		if (!(widthUm > 0) || !(heightUm > 0) || !double.IsFinite(widthUm) || !double.IsFinite(heightUm))
		{
			throw new ArgumentOutOfRangeException(nameof(widthUm), "The pixel size must be a positive number of micrometers.");
		}

		var target = Path.Combine(plateFolder, PixelSizeFileName);
		var json = JsonSerializer.Serialize(new
		{
			pixelWidth_um = widthUm,
			pixelHeight_um = heightUm,
			source = "Entered in Five because the plate's metadata has no pixel size",
			savedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
		}, new JsonSerializerOptions { WriteIndented = true });
		// Writing to a .part file and then moving it over the target means a reader never sees a
		// half-written calibration.
		var partial = target + ".part";
		File.WriteAllText(partial, json);
		File.Move(partial, target, overwrite: true);
	}

	/// <summary>
	/// Every well sample whose image the OME-XML knows becomes a field of its
	/// well, in the order of the samples' Index. Images without stage
	/// positions are laid out on a grid in <see cref="PlaceFields"/>.
	/// </summary>
	private static List<Field> ReadFields(XElement plate, OmeDocument document, List<string> notes)
	{
		var fields = new List<Field>();
		var unresolved = 0; var missingImage = 0;
		foreach (var well in Children(plate, "Well"))
		{
			var row = Attr(well, "Row"); var column = Attr(well, "Column");
			if (row.Length == 0 || column.Length == 0)
			{
				unresolved++;
				continue;
			}

			// OME-XML rows and columns start at 0, while Five's start at 1.
			var r = Int(row) + 1;
			var c = Int(column) + 1;
			int index = 0;
			// Samples are ordered by their Index attribute, samples without one come last, and
			// ties keep their document order; the field number then counts only samples whose
			// image exists, so it has no gaps.
			foreach (var sample in Children(well, "WellSample").Select((s, i) => (s, i))
				.OrderBy(p => Attr(p.s, "Index").Length > 0 ? Int(Attr(p.s, "Index")) : int.MaxValue)
				.ThenBy(p => p.i).Select(p => p.s))
			{
				var image = document.Image(Attr(Child(sample, "ImageRef"), "ID"));
				if (image is null)
				{
					missingImage++;
					continue;
				}

				fields.Add(new Field { Row = r, Column = c, Index = index++, WellSample = sample, Image = image });
			}
		}

		if (unresolved > 0)
		{
			notes.Add($"Skipped {unresolved} well(s) without a row and column.");
		}

		if (missingImage > 0)
		{
			notes.Add($"Skipped {missingImage} well sample(s) whose image is missing from the OME-XML or has no planes.");
		}

		return fields;
	}

	/// <summary>
	/// OME channels: an illumination that is transmitted light, a brightfield
	/// acquisition mode or a transmitted-light contrast method is a
	/// transmitted channel, and fluorophor names win over Channel-N labels.
	/// </summary>
	private static void AddChannels(VendorPlate plate, OmeImage reference, OmeDocument document)
	{
		for (var c = 0; c < reference.SizeC; c++)
		{
			var channel = c < reference.Channels.Count ? reference.Channels[c] : null;
			var contrast = Attr(channel, "ContrastMethod");
			var illumination = Attr(channel, "IlluminationType");
			var acquisition = Attr(channel, "AcquisitionMode");
			// Exposure is read from the plane at the middle z, first time point, of each channel
			// of the reference image, the same plane Five loads.
			var plane = reference.PlaneElement((reference.SizeZ - 1) / 2, c, 0);
			plate.Channels.Add(new VendorChannel
			{
				Index = c,
				Name = FirstNonEmpty(Attr(channel, "Name"), Attr(channel, "Fluor"), "Channel " + (c + 1).ToString(CultureInfo.InvariantCulture)),
				ExcitationNm = Wavelength(channel, "ExcitationWavelength"),
				EmissionNm = Wavelength(channel, "EmissionWavelength"),
				ExposureMs = Duration(plane, "ExposureTime") * 1000,
				TransmittedLight = illumination.Equals("Transmitted", StringComparison.OrdinalIgnoreCase)
					|| acquisition.Equals("BrightField", StringComparison.OrdinalIgnoreCase)
					|| contrast is "Brightfield" or "Phase" or "DIC" or "HoffmanModulation" or "ObliqueIllumination" or "PolarizedLight",
			});
		}

		// Binning comes from the first channel that has DetectorSettings and is kept only when it
		// reads like "2x2".
		var binning = Attr(reference.Channels.Select(ch => Child(ch, "DetectorSettings")).FirstOrDefault(d => d is not null), "Binning").Split('x', 'X');
		if (binning.Length == 2 && int.TryParse(binning[0], out var bx) && int.TryParse(binning[1], out var by))
		{
			plate.Binning = bx.ToString(CultureInfo.InvariantCulture) + " X " + by.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Objective magnification and reconstructed name, matched by the image's objective settings ID, then by a single Objective.</summary>
	private static void ApplyInstrument(VendorPlate plate, OmeImage reference, OmeDocument document)
	{
		var objectives = document.Root.Elements().Where(e => e.Name.LocalName == "Instrument")
			.SelectMany(i => Children(i, "Objective")).ToList();
		var objectiveId = Attr(Child(reference.Element, "ObjectiveSettings"), "ID");
		// An image's own ObjectiveSettings ID wins; with no match, an instrument that has exactly
		// one objective supplies it, and with several unmatched ones none is used.
		var objective = objectives.FirstOrDefault(o => Attr(o, "ID") == objectiveId && objectiveId.Length > 0)
			?? (objectives.Count == 1 ? objectives[0] : null);
		if (objective is null)
		{
			return;
		}

		plate.Magnification = Double(Attr(objective, "NominalMagnification"));
		var model = FirstNonEmpty(Attr(objective, "Model"), Attr(objective, "Manufacturer"));
		plate.ObjectiveName = plate.Magnification > 0
			? FirstNonEmpty(model, plate.Magnification.ToString("0.##", CultureInfo.InvariantCulture) + "X")
			: model;
		// With no NominalMagnification the value is parsed from the objective name, which may be
		// just the model text.
		if (plate.Magnification <= 0)
		{
			plate.Magnification = TiffTagReader.ParseMagnification(plate.ObjectiveName);
		}
	}

	/// <summary>Five reads raw strips; compression schemes it cannot decode are rejected.</summary>
	private static void CheckCompression(string file)
	{
		using var tiff = TiffStructure.Open(file, 4096);
		// With no Compression tag, 1 (no compression) is assumed, as the TIFF standard says. Only
		// the first listed file is checked, so all files are taken to share its compression.
		var compression = tiff.ReadInteger(tiff.ReadDirectory(tiff.FirstDirectoryOffset), TiffStructure.TagCompression, 1);
		if (!TiffSingleImageWriter.IsDecodableCompression(compression))
		{
			throw new InvalidDataException($"'{Path.GetFileName(file)}' uses TIFF compression {compression}, which Five cannot decode.");
		}
	}

	/// <summary>The declared bit depth when the TIFF agrees, else judged from the brightest pixel of the first field of each channel.</summary>
	private static int ResolveFullScale(OmeImage reference, List<Record> records, List<string> notes)
	{
		// Only uint16 gets a full scale; 0 is returned for 8-bit and signed data.
		if (!reference.PixelType.Equals("uint16", StringComparison.OrdinalIgnoreCase))
		{
			return 0;
		}

		var significant = reference.SignificantBits;
		// A recorded SignificantBits from 8 to 16 is trusted without reading any pixels.
		if (significant is >= 8 and <= 16)
		{
			return MicroplateGeometry.FullScaleForBits(reference.SignificantBits);
		}

		var brightest = 0;
		// Without a recorded bit depth, only the first image of each channel is read, which keeps
		// the opening time short; a dim first image can make the judged depth too low.
		foreach (var firstOfChannel in records.GroupBy(r => r.Channel).Select(g => g.First()))
		{
			using var frame = Cv2.ImRead(firstOfChannel.File, ImreadModes.Unchanged);
			if (frame.Empty())
			{
				continue;
			}

			Cv2.MinMaxLoc(frame, out _, out double max);
			brightest = Math.Max(brightest, (int)max);
		}

		var judged = MicroplateGeometry.FullScaleForBrightestPixel(brightest);
		if (judged is > 0 and < 65535)
		{
			// A judged value of 4095 is reported as 12-bit and any other value below 65535 as
			// 14-bit.
			notes.Add($"The OME-XML records no camera bit depth; the brightest pixel ({brightest}) suggests a {(judged == 4095 ? 12 : 14)}-bit camera.");
		}

		return judged;
	}

	/// <summary>
	/// Positions fields from their stage coordinates: a logical well centers
	/// them on their mean; on a plate, positions that step by more than half a
	/// well per grid step are plate coordinates (mirrored where the stage runs
	/// against rows or columns), smaller ones are offsets from the well center;
	/// positionless images are laid on a grid inside their well.
	/// </summary>
	private static void PlaceFields(VendorPlate plate, List<Field> fields, List<Record> records, bool logicalWell)
	{
		// The field size sets the grid spacing and the shift from a field's center to its corner
		// below, so it must already be final here.
		var pitch = plate.FieldWidthUm;
		var pitchHeight = plate.FieldHeightUm;
		// Stage positions in µm.
		var positions = new Dictionary<Field, (double X, double Y)>();
		foreach (var field in fields)
		{
			if (TryFieldPosition(field, plate.PixelWidthUm, out var x, out var y))
			{
				positions[field] = (x, y);
			}
		}

		var allHavePositions = positions.Count == fields.Count && fields.Count > 0;
		var someWellHoldsSeveralFields = fields.GroupBy(f => (f.Row, f.Column)).Any(g => g.Count() > 1);

		if (allHavePositions && logicalWell)
		{
			// A logical well A1 centers the stage positions on their mean.
			var meanX = 0.0; var meanY = 0.0;
			foreach (var position in positions.Values)
			{
				// Each position is divided by the count while it is added, which gives the mean
				// directly.
				meanX += position.X / fields.Count;
				meanY += position.Y / fields.Count;
			}

			var (centerX, centerY) = plate.WellCenterUm(1, 1);
			foreach (var field in fields)
			{
				field.OffsetXUm = positions[field].X - meanX;
				field.OffsetYUm = positions[field].Y - meanY;
				field.CenterXUm = centerX + field.OffsetXUm.Value;
				field.CenterYUm = centerY + field.OffsetYUm.Value;
			}
		}
		else if (allHavePositions)
		{
			// Decide whether the stage positions are plate coordinates or
			// offsets inside each well: plate coordinates move by more than half
			// a well pitch per row or column.
			var pitchUm = (plate.HasRecordedGeometry ? plate.WellPitchXMm : MicroplateGeometry.WellPitchMm(plate.Rows, plate.Columns)) * 1000;
			var columnsVary = fields.Select(f => f.Column).Distinct().Count() > 1;
			var rowsVary = fields.Select(f => f.Row).Distinct().Count() > 1;
			var directionX = columnsVary ? Slope(fields.Select(f => (X: (double)f.Column, V: positions[f].X))) : 0;
			var directionY = rowsVary ? Slope(fields.Select(f => (Y: (double)f.Row, V: positions[f].Y))) : 0;
			// When wells differ, the positions are plate coordinates if they rise by more than
			// half a pitch per row or column step; for example with a 9 mm pitch, 9000 µm per
			// column is plate coordinates and 300 µm is an offset. When all fields share one well,
			// any position farther than one pitch from 0 counts as plate coordinates.
			var platePositions = columnsVary || rowsVary
				? (columnsVary && Math.Abs(directionX) > pitchUm / 2) || (rowsVary && Math.Abs(directionY) > pitchUm / 2)
				: positions.Values.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))) > pitchUm;
			if (platePositions)
			{
				// Stage axes that run against the plate's columns or rows are
				// mirrored into Five's frame (x grows rightward, y grows down).
				var directionSignX = columnsVary && directionX < 0 ? -1.0 : 1.0;
				var directionSignY = rowsVary && directionY < 0 ? -1.0 : 1.0;
				if (directionSignX < 0 || directionSignY < 0)
				{
					plate.Notes.Add("Stage axes run opposite to plate rows/columns; positions were mirrored to Five's frame.");
				}

				if (!rowsVary && someWellHoldsSeveralFields)
				{
					plate.Notes.Add("All wells are in one row, so Five could not check the stage Y direction; it assumed Y grows toward later rows.");
				}

				foreach (var field in fields)
				{
					field.CenterXUm = directionSignX * positions[field].X;
					field.CenterYUm = directionSignY * positions[field].Y;
				}
			}
			else
			{
				if (someWellHoldsSeveralFields)
				{
					plate.Notes.Add("Field positions are offsets inside each well; Five assumed Y grows toward later rows.");
				}

				foreach (var field in fields)
				{
					var (centerX, centerY) = plate.WellCenterUm(field.Row, field.Column);
					field.OffsetXUm = positions[field].X;
					field.OffsetYUm = positions[field].Y;
					field.CenterXUm = centerX + positions[field].X;
					field.CenterYUm = centerY + positions[field].Y;
				}
			}
		}
		else
		{
			if (someWellHoldsSeveralFields)
			{
				plate.Notes.Add("Images carry no stage positions; Five laid each well's fields out on a grid.");
			}

			foreach (var group in fields.GroupBy(f => (f.Row, f.Column)))
			{
				var placed = group.Count();
				// A near-square grid of ceil(√n) columns, centered on the well.
				var columns = (int)Math.Ceiling(Math.Sqrt(placed));
				var rows = (int)Math.Ceiling((double)placed / columns);
				var (centerX, centerY) = plate.WellCenterUm(group.Key.Row, group.Key.Column);
				foreach (var field in group)
				{
					var column = field.Index % columns;
					var row = field.Index / columns;
					field.OffsetXUm = (column - (columns - 1) / 2.0) * pitch;
					field.OffsetYUm = (row - (rows - 1) / 2.0) * pitchHeight;
					field.CenterXUm = centerX + field.OffsetXUm.Value;
					field.CenterYUm = centerY + field.OffsetYUm.Value;
				}
			}
		}

		foreach (var record in records)
		{
			var field = record.Field;
			var image = field.Image;
			var plane = image.PlaneElement(record.Z, record.Channel, record.TimePoint);
			var deltaT = Duration(plane, "DeltaT");
			var exposureMs = Duration(plane, "ExposureTime") * 1000;
			plate.Images.Add(new VendorImage
			{
				FileName = Path.GetFileName(record.File),
				SubFolder = record.SubFolder,
				Row = field.Row,
				Column = field.Column,
				Field = field.Index,
				Channel = record.Channel,
				TimePoint = record.TimePoint,
				ZIndex = 0,
				PlateXUm = field.CenterXUm - pitch / 2,
				PlateYUm = field.CenterYUm - pitchHeight / 2,
				OffsetFromWellCenterXUm = field.OffsetXUm,
				OffsetFromWellCenterYUm = field.OffsetYUm,
				FocusZUm = Attr(plane, "PositionZ").Length > 0 ? Length(plane!, "PositionZ", plate.PixelWidthUm) : null,
				ExposureMs = exposureMs > 0 ? exposureMs : null,
				TimestampSec = image.Acquired is { } acquired ? (acquired - DateTime.UnixEpoch).TotalSeconds + deltaT : null,
			});
		}
	}

	/// <summary>Stage position of a field's image (reference frame, pixels or metres).</summary>
	private static bool TryFieldPosition(Field field, double pixelUm, out double x, out double y)
	{
		var image = field.Image;
		// The position is taken from the middle-z, first-channel, first-time plane, else from any
		// plane that has both coordinates, else from the well sample.
		var plane = image.PlaneElement((image.SizeZ - 1) / 2, 0, 0);
		if (Attr(plane, "PositionX").Length == 0 || Attr(plane, "PositionY").Length == 0)
		{
			plane = image.PlaneElements.Values.FirstOrDefault(p => Attr(p, "PositionX").Length > 0 && Attr(p, "PositionY").Length > 0);
		}

		var source = plane ?? (Attr(field.WellSample, "PositionX").Length > 0 && Attr(field.WellSample, "PositionY").Length > 0 ? field.WellSample : null);
		if (source is null)
		{
			x = y = 0; return false;
		}

		x = Length(source, "PositionX", pixelUm);
		y = Length(source, "PositionY", pixelUm);
		return true;
	}

	/// <summary>Least-squares slope of value against grid index.</summary>
	private static double Slope(IEnumerable<(double Index, double Value)> samples)
	{
		var list = samples.ToList();
		var meanIndex = list.Average(s => s.Index);
		var meanValue = list.Average(s => s.Value);
		var numerator = list.Sum(s => (s.Index - meanIndex) * (s.Value - meanValue));
		var denominator = list.Sum(s => (s.Index - meanIndex) * (s.Index - meanIndex));
		// When all indices are equal the denominator is 0 and the slope is 0.
		return denominator > 0 ? numerator / denominator : 0;
	}

	/// <summary>The smallest standard plate holding the layout, else the layout itself.</summary>
	internal static (int Rows, int Columns) StandardPlateFor(int rows, int columns)
	{
		var plates = new (int Rows, int Columns)[] { (2, 3), (3, 4), (4, 6), (6, 8), (8, 12), (16, 24), (32, 48) };
		foreach (var plate in plates)
		{
			// Formats are tried from smallest to largest, so the first that holds both rows and
			// columns wins; a layout larger than 32 x 48 keeps its own size.
			if (plate.Rows >= rows && plate.Columns >= columns)
			{
				return plate;
			}
		}

		return (rows, columns);
	}

	internal static IEnumerable<XElement> Children(XElement? element, string localName) =>
		element?.Elements().Where(e => e.Name.LocalName == localName) ?? [];

	internal static XElement? Child(XElement? element, string localName) => Children(element, localName).FirstOrDefault();

	internal static string Attr(XElement? element, string name) =>
		element?.Attribute(name)?.Value.Trim() ?? "";

	private static string Value(XElement? element) => element?.Value.Trim() ?? "";

	internal static int Int(string text) =>
		int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

	internal static double Double(string text) =>
		double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

	/// <summary>
	/// A time with no offset is read as UTC.
	/// </summary>
	private static DateTime? ParseTime(string text) =>
		DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed.UtcDateTime : null;

	/// <summary>Linear measurement in micrometers (OME-XML default unit; pixel-reference frames are pixels).</summary>
	internal static double Length(XElement element, string name, double pixelUm)
	{
		var value = Double(Attr(element, name));
		var unit = Attr(element, name + "Unit");
		var scale = unit switch
		{
			"µm" or "μm" or "um" or "reference frame" or "" => 1.0,
			"nm" => 1e-3,
			"pm" => 1e-6,
			"Å" => 1e-4,
			"mm" => 1e3,
			"cm" => 1e4,
			"m" => 1e6,
			"pixel" => pixelUm > 0 ? pixelUm : 1.0,
			_ => 1.0,
		};
		return value * scale;
	}

	private static double Wavelength(XElement? element, string name)
	{
		var value = Double(Attr(element, name));
		var scale = Attr(element, name + "Unit") switch
		{
			"nm" => 1.0,
			"µm" or "μm" or "um" => 1000.0,
			"Å" => 0.1,
			"pm" => 1e-3,
			_ => 1.0,
		};
		return value * scale;
	}

	private static double Duration(XElement? element, string name)
	{
		var value = Double(Attr(element, name));
		var scale = Attr(element, name + "Unit") switch
		{
			"s" => 1.0,
			"ms" => 1e-3,
			"µs" or "μs" or "us" => 1e-6,
			"ns" => 1e-9,
			"min" => 60.0,
			"h" => 3600.0,
			_ => 1.0,
		};
		return value * scale;
	}

	internal static string FirstNonEmpty(params string?[] values) =>
		values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

	internal static string NormalizeSeparators(string path) =>
		(path ?? "").Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

	private static string SafeFileName(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return "";
		}

		try
		{
			// A trailing separator is stripped first, so a folder path gives its own name rather
			// than an empty one.
			return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		}
		catch (ArgumentException)
		{
			return "";
		}
	}

	/// <summary>One well sample's image and the plate/well it belongs to.</summary>
	private sealed class Field
	{
		public int Row { get; init; }
		public int Column { get; init; }
		public int Index { get; init; }
		public XElement WellSample { get; init; } = null!;
		public OmeImage Image { get; init; } = null!;
		public double CenterXUm { get; set; }
		public double CenterYUm { get; set; }
		public double? OffsetXUm { get; set; }
		public double? OffsetYUm { get; set; }
	}

	/// <summary>One readable plane of a field at a (Z, channel, time) position.</summary>
	private sealed record Record(Field Field, string File, string SubFolder, int Z, int Channel, int TimePoint);
}
