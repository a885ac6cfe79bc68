using System.Collections.Generic;

namespace FIVE.VelveRia;

/// <summary>Result of converting a .2tif/.htd plate to an OME-TIFF folder (for the post-step
/// offer).</summary>
public sealed class OmeTiffConversionResult
{
    public int SourceFiles { get; init; }
    public int ImagesWritten { get; init; }
    public long BytesWritten { get; init; }
    public double Seconds { get; init; }
    /// <summary>
    /// Guards against division by zero: a run with no measured time reports 0 instead of infinity
    /// or NaN. Example: 500,000,000 bytes in 4 seconds gives 125 MB/s, using decimal megabytes.
    /// </summary>
    public double MegabytesPerSecond => Seconds > 0 ? (BytesWritten / 1e6) / Seconds : 0;

    /// <summary>Images converted directly by the fast path.
    /// 0 if the plate wasn't convertible by that path.</summary>
    public int ImagesFiveLoads { get; init; }
    public string SourceMetadata { get; init; } = "";   // "metaxpress" | "index_xml" | "htd+imagexml" | "htd+sizes" | "inferred"
    public string OutputFolder { get; init; } = "";
    public string CompanionFile { get; init; } = "";    // the _ome.ome.xml path
    public string PlateId { get; init; } = "";
    /// <summary>
    /// Initialized to an empty list, so callers can add notes without a null check.
    /// </summary>
    public List<string> Notes { get; init; } = new();
}

/// <summary>Progress for the OME-TIFF conversion.</summary>
public readonly record struct OmeTiffConversionProgress(int Done, int Total, long BytesWritten);

/// <summary>What the post-step offer needs to decide OFFER / ALREADY-HAVE / CANNOT list — kept
/// separate from the conversion result so the offer can be shown without converting first.</summary>
public sealed class OmeTiffConversionOffer
{
    public string Format { get; init; } = "";           // "InCell" | "MetaXpress" | other | unknown
    public string Reason { get; init; } = "";           // why OFFER/CANNOT
    public string PlateFolder { get; init; } = "";
    public string PlateId { get; init; } = "";
    public int Images { get; init; }
    public int SourceFiles { get; init; }
    public long SourceBytes { get; init; }
    public string SuggestedOutput { get; init; } = "";
    /// <summary>
    /// Null when no earlier copy was found; otherwise the offer can point to that folder instead of
    /// converting again.
    /// </summary>
    public string? ExistingCopy { get; init; }          // output folder that already has *_ome.ome.xml
    /// <summary>
    /// Null when free space could not be measured, which is distinct from zero bytes free.
    /// </summary>
    public long? FreeBytes { get; init; }
    /// <summary>
    /// Null is what marks the plate as convertible, so any non-null text, even empty, turns an
    /// offer into a cannot.
    /// </summary>
    public string? CannotConvertReason { get; init; }   // null = OFFER
    public string? PreparationInstructions { get; init; }   // what to do to make the plate convertible
    public double? PixelWidthUm { get; init; }          // source um-per-pixel
    public double? PixelHeightUm { get; init; }
    public string? PixelSizeSource { get; init; }
    /// <summary>True when converting only writes a plate file beside the source images instead of copying them.</summary>
    public bool WritesPlateFileInPlace { get; init; }
}
