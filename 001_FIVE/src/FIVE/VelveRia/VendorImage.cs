using System;

namespace FIVE.VelveRia;

/// <summary>
/// One image of a vendor plate, as written to an authored protocol: its well, field and plane
/// indices, its file, its stage position and its acquisition values (focus, exposure, timestamp).
/// </summary>
internal sealed class VendorImage
{
    /// <summary>Well indices (1-based row and column).</summary>
    public int Row { get; set; }
    /// <summary>
    /// Written as-is into Row/Column and the well label; no range check against the plate format
    /// here.
    /// </summary>
    public int Column { get; set; }

    /// <summary>Field (site) index within the well.</summary>
    public int Field { get; set; }

    /// <summary>Plane indices in the vendor identifier scheme.</summary>
    public int Channel { get; set; }
    /// <summary>
    /// Emitted verbatim as time_index and z_index of the Identifier.
    /// </summary>
    public int TimePoint { get; set; }
    public int ZIndex { get; set; }

    /// <summary>Image file name as it sits on disk.</summary>
    public string FileName { get; set; } = "";

    /// <summary>
    /// Left empty to omit the subfolder attribute.
    /// </summary>
    public string SubFolder { get; set; } = "";
    public string Guid { get; set; } = "";

    /// <summary>
    /// Plate position of the field centre, in micrometres, as written to the vendor's
    /// <c>PlatePosition_um</c> element.
    /// </summary>
    public double PlateXUm { get; set; }
    public double PlateYUm { get; set; }
    /// <summary>
    /// The offset element is written only when both axes are set.
    /// </summary>
    public double? OffsetFromWellCenterXUm { get; set; }
    public double? OffsetFromWellCenterYUm { get; set; }

    /// <summary>
    /// A missing focus is written as 0, a missing exposure falls back to the channel's, a missing
    /// timestamp becomes -1.
    /// </summary>
    public double? FocusZUm { get; set; }
    public double? ExposureMs { get; set; }
    public double? TimestampSec { get; set; }
}
