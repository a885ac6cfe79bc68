using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// One image subblock of a CZI, as its directory entry describes it.
/// </summary>
internal sealed class CziBlock
{
    /// <summary>Index, size and stored size for each dimension that was present.</summary>
    public Dictionary<string, (int Index, int Width, int StoredWidth)> Dimensions { get; init; } = [];

    /// <summary>
    /// A code taken from the directory entry, not a bit count.
    /// </summary>
    public int     PixelType  { get; init; }
    public long    FilePosition { get; init; }
    public int     Compression { get; init; }
    public int     PyramidType { get; init; }
    /// <summary>The subblock entry's size, as the file gives it.</summary>
    public int     EntrySize  { get; init; }

    /// <summary>
    /// A dimension the block does not list counts as index 0.
    /// </summary>
    public int Index(string dimension) => Dimensions.TryGetValue(dimension, out var v) ? v.Index : 0;
    public int Width       => Dimensions.TryGetValue("X", out var v) ? v.Width       : 0;
    /// <summary>
    /// Height reuses the tuple's Width slot: for the Y entry that slot holds the size along Y.
    /// </summary>
    public int Height      => Dimensions.TryGetValue("Y", out var v) ? v.Width       : 0;
    /// <summary>Width as the file stores it — may differ from <see cref="Width"/>.</summary>
    public int StoredWidth => Dimensions.TryGetValue("X", out var v) ? v.StoredWidth : 0;

    /// <summary>
    /// The same slot reuse applies as in Height: StoredWidth of the Y entry is the stored height.
    /// </summary>
    public int StoredHeight => Dimensions.TryGetValue("Y", out var v) ? v.StoredWidth : 0;

    /// <summary>Whether the block is at the image's own resolution rather than a
    /// reduced copy of it.</summary>
    public bool IsFullResolution => PyramidType == 0 && Width == StoredWidth && Height == StoredHeight;
}

/// <summary>
/// One CZI file: its metadata part and every image block in it. Identified by
/// its <see cref="Path"/>, not by content.
/// </summary>
internal sealed class CziFile
{
    /// <summary>
    /// The file's identity; two CziFile objects with the same path are the same file.
    /// </summary>
    public string Path    { get; init; } = "";
    /// <summary>The file's ImageDocument/Metadata part, or null if malformed.</summary>
    public XElement? Metadata { get; init; }
    public List<CziBlock> Blocks { get; init; } = [];
}

/// <summary>
/// One field (scene × tile) of a plate, with its channels' image blocks.
/// </summary>
internal sealed class CziField
{
    /// <summary>
    /// The file the field's blocks are read from.
    /// </summary>
    public CziFile? File { get; init; }
    public int      Scene { get; init; }
    public int      Tile  { get; init; }
    /// <summary>(channel, z, t) → block.</summary>
    public Dictionary<(int C, int Z, int T), CziBlock> Planes { get; init; } = [];

    /// <summary>
    /// Settable after construction, since the well is assigned once the fields are laid out.
    /// </summary>
    public int Row   { get; set; }
    public int Column { get; set; }
    /// <summary>Stage position from the metadata, in µm. Null when the file has
    /// none.</summary>
    public double? StageXUm { get; set; }
    public double? StageYUm { get; set; }
}

/// <summary>
/// One channel of a plate: what it was stained with and how it was imaged.
/// </summary>
internal sealed class CziChannel
{
    public string Name             { get; init; } = "";
    /// <summary>
    /// Example values are shown in the trailing comments.
    /// </summary>
    public string IlluminationType { get; init; } = "";   // "Widefield"
    public string ContrastMethod   { get; init; } = "";   // "Fluorescence"
    public double ExcitationNm     { get; init; }
    public double EmissionNm       { get; init; }
    public double ExposureMs       { get; init; }
}

/// <summary>
/// A Zeiss CZI plate: a folder of files, each holding several fields, each field a
/// set of single-channel image planes, together with the channels, the plate
/// geometry and the pixel size.
/// </summary>
internal sealed class CziPlate
{
    public string Folder    { get; init; } = "";
    public string PlateId   { get; init; } = "";
    /// <summary>
    /// Width and height of a single plane, in pixels.
    /// </summary>
    public int Width        { get; init; }
    public int Height       { get; init; }
    /// <summary>
    /// Bits per pixel may be more than SignificantBits, for example 16 stored for 12 significant.
    /// </summary>
    public int BitsPerPixel    { get; init; }   // the block's declared pixel type
    public int SignificantBits { get; init; }   // as the acquisition software said
 
    /// <summary>
    /// The plate's channel, z and time counts.
    /// </summary>
    public int SizeC { get; init; }
    public int SizeZ { get; init; }
    public int SizeT { get; init; }

    public double PixelWidthUm  { get; init; }
    public double PixelHeightUm { get; init; }

    public List<CziChannel> Channels { get; init; } = [];
    public List<CziField>   Fields   { get; init; } = [];

    /// <summary>
    /// The plate geometry the document declared, 0 when it declared none.
    /// </summary>
    public int Rows { get; init; }
    public int Columns { get; init; }
    /// <summary>
    /// True when Rows and Columns were declared by the document, not derived from the fields.
    /// </summary>
    public bool WellsFromMetadata { get; init; }

    /// <summary>
    /// Why the plate could not be recognised, or null.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>How to make a plate this document describes recognisable.</summary>
    public string? PreparationInstructions { get; init; }
}
