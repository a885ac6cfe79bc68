/*
 * Turns a VendorPlate into an IN Cell .xdce XDocument in a single pass. Build first settles the
 * well geometry, either as recorded or derived from the plate format through MicroplateGeometry.
 * It then assembles the acquisition protocol from the camera, objective, plate, plate map,
 * wavelengths and project elements, plus optional comment and transmitted-light elements. After
 * that it adds one Image element per image and wraps everything in an ImageStack. Each helper
 * reads only the plate or image it is given, and every double goes through Format, so output never
 * depends on the locale.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Serialises a <see cref="VendorPlate"/> to an <c>.xdce</c> authored protocol for IN Cell
/// Analyzer.
///
/// The root is <c>&lt;ImageStack&gt;</c>; the acquisition settings sit in
/// <c>&lt;AutoLeadAcquisitionProtocol&gt;</c>, and the data is <c>&lt;Image&gt;</c> inside
/// <c>&lt;Images&gt;</c>.
///
/// <c>&lt;Camera&gt;</c> carries the pixel geometry, <c>&lt;Plate&gt;</c> the well layout and
/// <c>&lt;PlateMap&gt;</c> the time and z schedule.
/// </summary>
internal static class VendorPlateXdceBuilder
{
    /// <summary>
    /// Notes are serialised as a single <c>&lt;UserComment&gt;</c> joined by this separator — the
    /// vendor element is a string, not a list.
    /// </summary>
    internal const string NoteSeparator = " | ";

    /// <summary>
    /// Child elements are written in the order they are constructed here, so moving a block changes
    /// the element order in the emitted document.
    /// </summary>
    public static XDocument Build(VendorPlate plate)
    {
        if (plate is null) throw new ArgumentNullException(nameof(plate));

        // Geometry: the recorded pitch means the emitted layout reproduces the parsed plate rather
        // than a well-count default; a plate recorded without geometry falls back to the footprint.
        (double topLeftX, double topLeftY) = plate.HasRecordedGeometry
            ? (plate.TopLeftWellCenterXMm, plate.TopLeftWellCenterYMm)
            : MicroplateGeometry.TopLeftWellCenterMm(plate.Rows, plate.Columns);
        // Without recorded geometry the pitch comes from the format table: 8 × 12 gives 9.0 mm,
        // and an unlisted 10-column plate gives 108 / 10 = 10.8 mm.
        double pitchX = plate.HasRecordedGeometry
            ? plate.WellPitchXMm : MicroplateGeometry.WellPitchMm(plate.Rows, plate.Columns);
        // The format table yields one pitch, so an unrecorded plate gets square well spacing with
        // vertical equal to horizontal.
        double pitchY = plate.HasRecordedGeometry ? plate.WellPitchYMm : pitchX;

        // A missing creation time becomes DateTime.MinValue, which the Creation element later
        // turns into empty date and time attributes; a plate whose Created really is MinValue is
        // blanked the same way.
        DateTime created = plate.Created ?? DateTime.MinValue;

        // <Camera>: binning and image size, plus the maximum intensity when it is known.
        var camera = new XElement("Camera",
            new XElement("Binning", new XAttribute("value", plate.Binning ?? "")),
            new XElement("Size",
                new XAttribute("height", plate.ImageHeight.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("width", plate.ImageWidth.ToString(CultureInfo.InvariantCulture))));
        // MaxIntensity is only written when positive, so a zero or unmeasured value leaves the
        // element out entirely.
        if (plate.MaxIntensity > 0)
            camera.Add(new XElement("MaxIntensity",
                new XAttribute("value", plate.MaxIntensity.ToString(CultureInfo.InvariantCulture))));

        var acquisition = new XElement("AutoLeadAcquisitionProtocol",
            new XAttribute("name", plate.PlateId ?? ""),
            camera,
            BuildObjective(plate),
            new XElement("Plate",
                new XAttribute("columns", plate.Columns.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("rows", plate.Rows.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("name", plate.PlateTypeName ?? ""),
                new XElement("TopLeftWellCenterOffset",
                    new XAttribute("horizontal", Format(topLeftX)),
                    new XAttribute("vertical", Format(topLeftY)),
                    new XAttribute("unit", "mm")),
                new XElement("WellSpacing",
                    new XAttribute("horizontal", Format(pitchX)),
                    new XAttribute("vertical", Format(pitchY)),
                    new XAttribute("unit", "mm"))),
            BuildPlateMap(plate),
            BuildWavelengths(plate),
            // Names the user and the project (the plate id) the protocol belongs to.
            new XElement("ProjectInformation",
                new XElement("User", new XAttribute("name", plate.User ?? "")),
                new XElement("Project", new XAttribute("name", plate.PlateId ?? ""))));

        // All notes collapse into one string; for example, notes "a" and "b" become "a | b".
        if (plate.Notes.Count > 0)
            acquisition.Add(new XElement("UserComment",
                string.Join(NoteSeparator, plate.Notes)));

        // Which channels are transmitted light, as a comma-separated list of channel indices.
        int[] transmitted = plate.Channels
            .Where(c => c.TransmittedLight)
            .Select(c => c.Index)
            .OrderBy(i => i)
            .ToArray();
        // Indices are sorted ascending, so transmitted channels 3 and 1 are written as "1,3"; the
        // element is omitted when no channel is flagged.
        if (transmitted.Length > 0)
            acquisition.Add(new XElement("TransmittedLight",
                new XAttribute("channels", string.Join(",", transmitted))));

        var images = new XElement("Images",
            new XAttribute("image_format", "TIFF"),
            new XAttribute("path", plate.ImageFolder ?? ""));
        // Images are emitted in the plate's own list order, without sorting by well, field or
        // plane.
        foreach (VendorImage image in plate.Images)
            images.Add(BuildImage(plate, image));

        // The element order inside ImageStack is UUID, Application, Creation, the acquisition
        // protocol, Operator, SpecimenHolder, then Images; the timezone offset is written as 0.
        var stack = new XElement("ImageStack",
            new XAttribute("PlateID", plate.PlateId ?? ""),
            new XElement("UUID", new XAttribute("value", plate.Uuid ?? "")),
            new XElement("Application",
                new XAttribute("name", plate.ApplicationName ?? ""),
                new XAttribute("software_label", plate.Vendor ?? ""),
                new XAttribute("software_version", plate.ApplicationVersion ?? "")),
            new XElement("Creation",
                new XAttribute("date", created == DateTime.MinValue ? "" : created.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XAttribute("time", created == DateTime.MinValue ? "" : created.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("timezoneoffset", "0")),
            acquisition,
            new XElement("Operator", new XAttribute("name", plate.User ?? "")),
            new XElement("SpecimenHolder",
                new XAttribute("label", plate.PlateTypeName ?? ""),
                new XAttribute("type", "plate")),
            images);

        return new XDocument(new XDeclaration("1.0", "ISO-8859-1", "yes"), stack);
    }

    /// <summary>
    /// Writes the pixel size exactly as the plate holds it; no consistency check against the chip
    /// or magnification happens here.
    /// </summary>
    private static XElement BuildObjective(VendorPlate plate)
    {
        var calibration = new XElement("ObjectiveCalibration",
            new XAttribute("pixel_width", Format(plate.PixelWidthUm)),
            new XAttribute("pixel_height", Format(plate.PixelHeightUm)),
            new XAttribute("unit", "um"),
            new XAttribute("objective_name", plate.ObjectiveName ?? ""));
        // A zero or negative magnification leaves the attribute out rather than writing a
        // meaningless value.
        if (plate.Magnification > 0)
            calibration.Add(new XAttribute("magnification", Format(plate.Magnification)));

        // Mark a calibration that was not measured, so an authored protocol can be distinguished
        // from one read off a real instrument export.
        if (plate.PixelSizeAssumed)
            calibration.Add(new XAttribute("pixel_size_source", "assumed"));

        return calibration;
    }

    private static XElement BuildPlateMap(VendorPlate plate)
    {
        var times = new XElement("Times");
        // Math.Max guarantees at least one TimePoint, so a count of 0 still writes index 0; a
        // count of 3 writes indices 0, 1 and 2.
        for (int i = 0; i < Math.Max(1, plate.TimePointCount); i++)
            times.Add(new XElement("TimePoint", new XAttribute("index", i.ToString(CultureInfo.InvariantCulture))));

        return new XElement("PlateMap",
            new XElement("TimeSchedule",
                new XAttribute("enabled", plate.TimePointCount > 1 ? "true" : "false"),
                times),
            new XElement("ZDimensionParameters",
                new XAttribute("enabled", "false"),
                new XAttribute("number_of_slices", "1"),
                new XAttribute("step", "1")));
    }

    private static XElement BuildWavelengths(VendorPlate plate)
    {
        var wavelengths = new XElement("Wavelengths");
        // Channels are sorted by index, and duplicate indices each produce their own Wavelength
        // element.
        foreach (VendorChannel channel in plate.Channels.OrderBy(c => c.Index))
        {
            var wavelength = new XElement("Wavelength",
                new XAttribute("index", channel.Index.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("imaging_mode", "2-D"),
                new XAttribute("z_slice", "1"),
                new XAttribute("z_step", "1"));

            // The excitation filter appears only for a positive wavelength, while the emission
            // filter is always written, with an empty wavelength when it is unknown.
            if (channel.ExcitationNm > 0)
                wavelength.Add(new XElement("ExcitationFilter",
                    new XAttribute("name", channel.Name ?? ""),
                    new XAttribute("wavelength", Format(channel.ExcitationNm)),
                    new XAttribute("unit", "nm")));

            wavelength.Add(new XElement("EmissionFilter",
                new XAttribute("name", channel.Name ?? ""),
                new XAttribute("wavelength", channel.EmissionNm > 0 ? Format(channel.EmissionNm) : ""),
                new XAttribute("unit", "nm")));

            wavelengths.Add(wavelength);
        }
        return wavelengths;
    }

    private static XElement BuildImage(VendorPlate plate, VendorImage image)
    {
        // The first channel with a matching index supplies the filter name and the fallback
        // exposure; with no match, both filter names are empty.
        VendorChannel? channel = plate.Channels.FirstOrDefault(c => c.Index == image.Channel);
        string filterName = channel?.Name ?? "";

        // XElement skips null content, so an empty SubFolder omits the attribute. A missing
        // timestamp is written as -1 and a missing focus as 0.
        var element = new XElement("Image",
            new XAttribute("GUID", image.Guid ?? ""),
            new XAttribute("filename", image.FileName),
            new XAttribute("timestamp_sec", image.TimestampSec.HasValue ? Format(image.TimestampSec.Value) : "-1"),
            string.IsNullOrEmpty(image.SubFolder) ? null : new XAttribute("subfolder", image.SubFolder),
            new XElement("Well",
                new XAttribute("label", MicroplateGeometry.WellLabel(image.Row, image.Column)),
                new XElement("Row", new XAttribute("number", image.Row.ToString(CultureInfo.InvariantCulture))),
                new XElement("Column", new XAttribute("number", image.Column.ToString(CultureInfo.InvariantCulture)))),
            new XElement("FocusPosition",
                new XAttribute("unit", "um"),
                new XAttribute("z", Format(image.FocusZUm ?? 0))),
            new XElement("PlatePosition_um",
                new XAttribute("x", Format(image.PlateXUm)),
                new XAttribute("y", Format(image.PlateYUm))));

        // The offset is written only when both axes are present; a single known axis is dropped.
        if (image.OffsetFromWellCenterXUm is not null && image.OffsetFromWellCenterYUm is not null)
            element.Add(new XElement("OffsetFromWellCenter",
                new XAttribute("x", Format(image.OffsetFromWellCenterXUm.Value)),
                new XAttribute("y", Format(image.OffsetFromWellCenterYUm.Value)),
                new XAttribute("unit", "um")));

        // Exposure falls back from the image to its channel to 0. For example, an image without
        // exposure on a 50 ms channel writes "50", and any non-positive result writes an empty
        // time.
        double exposureMs = image.ExposureMs ?? channel?.ExposureMs ?? 0;
        element.Add(
            new XElement("Exposure",
                new XAttribute("time", exposureMs > 0 ? Format(exposureMs) : ""),
                new XAttribute("unit", "ms")),
            new XElement("EmissionFilter", new XAttribute("name", filterName)),
            new XElement("ExcitationFilter", new XAttribute("name", filterName)),
            new XElement("Identifier",
                new XAttribute("field_index", image.Field.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("time_index", image.TimePoint.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("wave_index", image.Channel.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("z_index", image.ZIndex.ToString(CultureInfo.InvariantCulture))));
        return element;
    }

    /// <summary>Invariant formatting — an authored protocol must not vary with the locale.</summary>
    internal static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
