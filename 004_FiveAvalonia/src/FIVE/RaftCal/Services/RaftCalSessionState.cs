/*
 * An immutable snapshot of one calibration session's folder, well, field of view, display
 * parameters and calibration data. Changes are made by creating copies with `with`, as
 * WithDisplayedImages does.
 */
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.VelveRia;

namespace FIVE.RaftCal.Services;

public sealed record RaftCalSessionState
{
    public INCELL_Folder? ICFolder { get; init; }
    public string FolderPath { get; init; } = "";

    public XDCE_ImageGroup? CurrentWell { get; init; }
    public string WellLabel { get; init; } = "";
    public int CurrentFOV { get; init; }
    public int TimeSeriesOrder { get; init; } = 1;
    public int Row { get; init; }
    public int Col { get; init; }
    public short Wavelength { get; init; }

    public XDCE_Image? PrimaryImage { get; init; }
    public wvDisplayParams? CurrentWvParams { get; init; }
    public wvDisplayParams? ReferenceWvParams { get; init; }

    public CalibrationRafts Calibration { get; init; } = new();
    public ImageCheck_PointList? ImageCheckPoints { get; init; }
    public RaftCalBrightnessState BrightnessState { get; init; } = new();

    public bool RaftMode { get; init; }
    public DateTime LastUpdated { get; init; }

    public IReadOnlyList<XDCE_Image> DisplayedImages { get; init; } = Array.Empty<XDCE_Image>();

    /// <summary>
    /// Null entries are dropped and the sequence is copied to an array. Later changes to the
    /// caller's collection therefore do not reach the state, and a null argument yields an empty
    /// list.
    /// </summary>
    public RaftCalSessionState WithDisplayedImages(IEnumerable<XDCE_Image>? images)
    {
        return this with
        {
            DisplayedImages = images?.Where(i => i != null).ToArray() ?? Array.Empty<XDCE_Image>()
        };
    }
}
