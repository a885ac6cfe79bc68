using System;

namespace FIVE.VelveRia;

public class Non_XDCE_Image : XDCE_Image
{
    /// <summary>
    /// Full path of the TIFF or PNG file, contains the other file info as directories in the path. e.g. directory structure: directory/directory/timepoint/plate/FOV/well/filename
    /// </summary>
    public string FullPath { get; set; }

    /// <summary>
    /// Name of the file alone, as opposed to FullPath.
    /// </summary>
    public string             FileName  { get; set; }
    public CollectionData     Parent    { get; set; }
    public double             PlateX_um { get; set; }
    public double             PlateY_um { get; set; }
    public int                Width_Pixels { get; set; }
    public int                Height_Pixels { get; set; }
    public string             PlateId { get; set; }
    /// <summary>
    /// Narrows the id's value to ushort.
    /// </summary>
    public ushort             FOV => (ushort)FOVId.AsUShort;
    public WaveLength         WaveLengthId { get; set; }

    public FovId              FOVId { get; set; }
    public string             WellLabel { get; set; }
    public string             DirectoryPath { get; set; }

    // convert a max‐index into “columns per row”
    public static int ColumnsFromMaxFov(int maxFov) =>
        maxFov switch
        {
            6 or 5 or 7    => 3,    // 6-well / 5-well / 7-well
            12 or 11 or 13 => 4,    // 12-well / 11-well / 13-well
            24 or 23 or 25 => 6,    // 24-well / 23-well / 25-well
            48 or 47 or 49 => 8,    // 48-well / 47-well / 49-well
            96 or 95 or 97 => 12,   // 96-well / 95-well / 97-well
            384 or 383 or 385 => 24, // 384-well / 383-well / 385-well
            1536 or 1535 or 1537 => 48, // 1536-well / 1535-well / 1537-well
            _ => throw new ArgumentOutOfRangeException(nameof(maxFov),
                $"Unsupported plate format with {maxFov + 1} wells.")
        };

    // cache the “columns per row” for speed
    public int? _colsPerRow { get; set; }

    /// <summary>
    /// Returns (Row, Column) for a 0‐based fovIndex in a single‐plate GXL
    /// where maxFov = Plate.FOVCount – 1 (e.g. 95 for a 96‐well plate).
    /// </summary>
    public (int Row, int Column) Coordinates
    {
        get
        {
            // Computed once and reused; a MaxFOV.FlatIndex outside the listed formats throws
            // ArgumentOutOfRangeException on the first read of Coordinates.
            if (_colsPerRow == null)
                _colsPerRow = ColumnsFromMaxFov(Parent.MaxFOV.FlatIndex);

            // When the FOV id carries no packed row and column, they are derived from the flat
            // Index; for a 96-well plate (12 columns), Index 29 gives row 2, column 5.
            if (FOVId.IsPacked==false)
            {
                var row = Index / _colsPerRow.Value;
                var col = Index % _colsPerRow.Value;
                return (row, col);
            }

            else
            {
                // Packed ids already hold row and column, so the plate format is not used here.
                return ((int)FOVId.Row,(int)FOVId.Column);
            }

            }
    }

    public string   PlateY_umDirectory { get; set; }
    public byte     TimePoint { get; init; }

    /// <summary>
    /// Ignores this image's own FOVId and returns the flat index of the id passed in.
    /// </summary>
    public int GetIndex(FovId Fov)
    {
        return Fov.FlatIndex;
    }
}
