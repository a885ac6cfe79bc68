/*
 * Stores ellipse columns for each image, keyed by well, field of view and timepoint, and turns
 * them into scaled polyline draw commands. MatchesSource lets a caller reuse a loaded table only
 * while the file's path (compared case-insensitively), length and last-write time still match.
 * TryGetColumns puts the well label into canonical form through the loader and folds the timepoint
 * to 1 when the table has no timepoint column. BuildDrawCommands looks up those columns, doubles
 * the radii, rotates a shared unit circle for each object, and maps source pixel coordinates onto
 * the target size.
 */
using System.IO;
using FIVE.Geometry;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using Size = FIVE.Geometry.Size;

namespace FiveAvalonia.Services;

/// <summary>
/// TryGetColumns builds its lookup key from the canonical well key, so stored keys must use that
/// same form to be found.
/// </summary>
internal readonly record struct SegEllipseImageKey(
    string WellKey,
    int Fov,
    int Timepoint);

/// <summary>
/// Immutable view over ellipse columns for one image. Keeping columns as typed
/// arrays (not per-row objects) preserves the memory win of the SEG fast path.
/// </summary>
internal sealed class SegEllipseColumns
{
    internal SegEllipseColumns(
        float[] centerX,
        float[] centerY,
        float[] majorRadius,
        float[] minorRadius,
        float[] angleRadians)
    {
        CenterX = centerX;
        CenterY = centerY;
        MajorRadius = majorRadius;
        MinorRadius = minorRadius;
        AngleRadians = angleRadians;
    }

    public float[] CenterX { get; }
    public float[] CenterY { get; }
    public float[] MajorRadius { get; }
    public float[] MinorRadius { get; }
    public float[] AngleRadians { get; }
    /// <summary>
    /// Count comes from CenterX alone, and BuildDrawCommands indexes all five arrays with the same
    /// i, so none of them may be shorter.
    /// </summary>
    public int Count => CenterX.Length;
}

/// <summary>
/// Lightweight 2SD ellipse lookup table parsed from an expandedObjectFeatures CSV.
/// It owns only point/radius/orientation columns; rendering translates these into
/// translucent FRP draw primitives without retaining the corresponding DataTable rows.
/// A table intentionally belongs to one SEG source file because an experiment may
/// legitimately contain multiple SEG tables (for example, overlapping run suffixes).
/// </summary>
internal sealed class SegEllipseGeometryTable
{
    /// <summary>
    /// The outline arrays hold EllipseSegments + 1 points, because the last point repeats the first
    /// (angle 2π) to close the polyline.
    /// </summary>
    private const int EllipseSegments = 32;
    /// <summary>
    /// Column radii are multiplied by this value, so a stored major radius of 5 is drawn as 10.
    /// </summary>
    private const float CovarianceSigmaRadius = 2f;

    private readonly Dictionary<SegEllipseImageKey, SegEllipseColumns> _columnsByImage;

    internal SegEllipseGeometryTable(
        string sourcePath,
        long sourceLength,
        DateTime sourceWriteUtc,
        string objectPrefix,
        bool hasTimepointColumn,
        int rowsRead,
        int rowsLoaded,
        int skippedRows,
        Dictionary<SegEllipseImageKey, SegEllipseColumns> columnsByImage)
    {
        SourcePath = sourcePath;
        SourceLength = sourceLength;
        SourceWriteUtc = sourceWriteUtc;
        ObjectPrefix = objectPrefix;
        HasTimepointColumn = hasTimepointColumn;
        RowsRead = rowsRead;
        RowsLoaded = rowsLoaded;
        SkippedRows = skippedRows;
        _columnsByImage = columnsByImage;
    }

    public string SourcePath { get; }
    public long SourceLength { get; }
    public DateTime SourceWriteUtc { get; }
    public string ObjectPrefix { get; }
    public bool HasTimepointColumn { get; }
    public int RowsRead { get; }
    public int RowsLoaded { get; }
    public int SkippedRows { get; }
    public int ImageCount => _columnsByImage.Count;

    /// <summary>
    /// An IOException or UnauthorizedAccessException counts as a mismatch rather than an error, and
    /// a missing file also returns false.
    /// </summary>
    public bool MatchesSource(string path)
    {
        if (!string.Equals(SourcePath, path, StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            FileInfo info = new(path);
            return info.Exists &&
                info.Length == SourceLength &&
                info.LastWriteTimeUtc == SourceWriteUtc;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool TryGetColumns(
        string wellLabel,
        int fov,
        int timepoint,
        out SegEllipseColumns columns)
    {
        string wellKey = SegEllipseGeometryLoader.CanonicalWellKey(wellLabel);
        // Timepoint is totally optional. Absent timepoint == 1 across the dataset.
        int effectiveTimepoint = HasTimepointColumn ? Math.Max(1, timepoint) : 1;
        return _columnsByImage.TryGetValue(
            new SegEllipseImageKey(wellKey, fov, effectiveTimepoint),
            out columns);
    }

    public IReadOnlyList<DrawCommand> BuildDrawCommands(
        string wellLabel,
        int fov,
        int timepoint,
        int sourceWidth,
        int sourceHeight,
        Size targetSize)
    {
        // An unknown image or a non-positive size yields an empty list, which also keeps the scale
        // divisions below from dividing by zero.
        if (!TryGetColumns(wellLabel, fov, timepoint, out SegEllipseColumns columns) ||
            sourceWidth <= 0 || sourceHeight <= 0 ||
            targetSize.Width <= 0 || targetSize.Height <= 0)
        {
            return Array.Empty<DrawCommand>();
        }

        // Scale example: a source 2048 pixels wide drawn into a target 512 wide gives scaleX =
        // 0.25.
        float scaleX = targetSize.Width / (float)sourceWidth;
        float scaleY = targetSize.Height / (float)sourceHeight;
        List<DrawCommand> commands = new(columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            float cx = columns.CenterX[i];
            float cy = columns.CenterY[i];
            float areaMajorRadius = columns.MajorRadius[i] * CovarianceSigmaRadius;
            float areaMinorRadius = columns.MinorRadius[i] * CovarianceSigmaRadius;

            float theta = columns.AngleRadians[i];
            float cos = MathF.Cos(theta);
            float sin = MathF.Sin(theta);
            Point2f[] points = new Point2f[EllipseSegments + 1];
            for (int j = 0; j <= EllipseSegments; j++)
            {
                Point2f unit = EllipseUnitCircle[j];
                float localX = areaMajorRadius * unit.X;
                float localY = areaMinorRadius * unit.Y;
                // The local point is rotated by theta and then shifted to the center. Scaling
                // happens afterwards, so unequal scaleX and scaleY stretch the rotated ellipse in
                // target space.
                float dataX = cx + localX * cos - localY * sin;
                float dataY = cy + localX * sin + localY * cos;
                points[j] = new Point2f(dataX * scaleX, dataY * scaleY);
            }

            // Every ellipse shares the same near-opaque white stroke with a width of 1.25.
            commands.Add(new DrawPolyline(
                points,
                EllipseStroke,
                1.25f,
                LineStyle.Solid));
        }

        return commands;
    }

    private static Point2f[] CreateEllipseUnitCircle()
    {
        Point2f[] points = new Point2f[EllipseSegments + 1];
        for (int i = 0; i <= EllipseSegments; i++)
        {
            // Each step is 2π/32 ≈ 0.196 rad, and i = 32 reaches 2π, which lands back on (1, 0).
            float angle = i * (MathF.PI * 2f / EllipseSegments);
            points[i] = new Point2f(MathF.Cos(angle), MathF.Sin(angle));
        }

        return points;
    }
    private static readonly ColorRgba EllipseStroke = new(255, 255, 255, 235);
    /// <summary>
    /// Built once when the type initializes and shared read-only by every BuildDrawCommands call;
    /// it depends only on the EllipseSegments constant.
    /// </summary>
    private static readonly Point2f[] EllipseUnitCircle = CreateEllipseUnitCircle();
}
