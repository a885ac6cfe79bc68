using System.IO;
using System.Text;
using System.Text.Json;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using Size = FIVE.Geometry.Size;

namespace FiveAvalonia.ViewModels;

/// <summary>
/// The exact object masks of one well, read from the "{well}_Masks.json" file a segmentation run
/// writes (Kind "SegObjectMasks"; per field: FOV, TimePoint, ShapeGridWidth/Height and, per object,
/// Runs as [y, x, length] on the shape grid). Drawn as one outline per object.
/// </summary>
internal sealed class SegMaskGeometryTable
{
    private static readonly ColorRgba MaskStroke = new(255, 255, 255, 235);

    /// <summary>One field: its shape grid and, per object, the runs as flat (y, x, length) triples.</summary>
    internal sealed record Field(int GridWidth, int GridHeight, List<int[]> ObjectRuns);

    private readonly Dictionary<(int Fov, int TimePoint), Field> _fields;

    internal SegMaskGeometryTable(string sourcePath, long sourceLength, DateTime sourceWriteUtc,
        Dictionary<(int Fov, int TimePoint), Field> fields)
    {
        SourcePath = sourcePath;
        SourceLength = sourceLength;
        SourceWriteUtc = sourceWriteUtc;
        _fields = fields;
        ObjectCount = fields.Values.Sum(f => f.ObjectRuns.Count);
        RunCount = fields.Values.Sum(f => f.ObjectRuns.Sum(r => r.Length / 3));
    }

    public string SourcePath { get; }
    public long SourceLength { get; }
    public DateTime SourceWriteUtc { get; }
    public int ObjectCount { get; }
    public int RunCount { get; }
    public int ImageCount => _fields.Count;

    /// <summary>Same file (path ignoring case) with the same length and UTC write time.</summary>
    public bool MatchesSource(string path)
    {
        if (!string.Equals(SourcePath, path, StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            FileInfo info = new(path);
            return info.Exists && info.Length == SourceLength && info.LastWriteTimeUtc == SourceWriteUtc;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Object outlines of one field scaled from its shape grid to the target size.</summary>
    public IReadOnlyList<DrawCommand> BuildDrawCommands(int fov, int timepoint, Size targetSize)
    {
        // A file without time points writes TimePoint 1, as the ellipse tables assume.
        if ((!_fields.TryGetValue((fov, timepoint), out Field? field)
                && !_fields.TryGetValue((fov, Math.Max(1, timepoint)), out field))
            || field.GridWidth <= 0 || field.GridHeight <= 0
            || targetSize.Width <= 0 || targetSize.Height <= 0)
        {
            return Array.Empty<DrawCommand>();
        }

        float scaleX = targetSize.Width / (float)field.GridWidth;
        float scaleY = targetSize.Height / (float)field.GridHeight;
        List<DrawCommand> commands = new(field.ObjectRuns.Count);
        foreach (int[] runs in field.ObjectRuns)
        {
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            for (int i = 0; i + 2 < runs.Length; i += 3)
            {
                minY = Math.Min(minY, runs[i]);
                maxY = Math.Max(maxY, runs[i]);
                minX = Math.Min(minX, runs[i + 1]);
                maxX = Math.Max(maxX, runs[i + 1] + runs[i + 2] - 1);
            }
            if (minX > maxX || minY > maxY)
                continue;

            // One pixel of margin keeps contours of objects touching the box edge closed.
            using Mat mask = new(maxY - minY + 3, maxX - minX + 3, MatType.CV_8UC1, Scalar.All(0));
            for (int i = 0; i + 2 < runs.Length; i += 3)
            {
                int y = runs[i] - minY + 1, x = runs[i + 1] - minX + 1;
                Cv2.Line(mask, new OpenCvSharp.Point(x, y), new OpenCvSharp.Point(x + runs[i + 2] - 1, y), Scalar.All(255));
            }
            Cv2.FindContours(mask, out OpenCvSharp.Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            foreach (OpenCvSharp.Point[] contour in contours)
            {
                var points = new Point2f[contour.Length + 1];
                for (int j = 0; j <= contour.Length; j++)
                {
                    OpenCvSharp.Point p = contour[j % contour.Length];
                    // Pixel centres: grid pixel gx covers [gx, gx + 1) in grid units.
                    points[j] = new Point2f((p.X + minX - 1 + 0.5f) * scaleX, (p.Y + minY - 1 + 0.5f) * scaleY);
                }
                commands.Add(new DrawPolyline(points, MaskStroke, 1.25f, LineStyle.Solid));
            }
        }
        return commands;
    }
}

internal static class SegMaskGeometryLoader
{
    private const string Kind = "SegObjectMasks";

    /// <summary>True when the file starts like a mask file ("Kind":"SegObjectMasks" near the top).</summary>
    public static bool TryProbe(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] head = new byte[512];
            int read = stream.Read(head, 0, head.Length);
            string text = Encoding.UTF8.GetString(head, 0, read);
            return text.Contains("\"Kind\":\"" + Kind + "\"", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static SegMaskGeometryTable Load(string path, CancellationToken token)
    {
        FileInfo info = new(path);
        long length = info.Length;
        DateTime writeUtc = info.LastWriteTimeUtc;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("Kind", out JsonElement kind) || kind.GetString() != Kind)
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a segmentation mask file.");

        var fields = new Dictionary<(int Fov, int TimePoint), SegMaskGeometryTable.Field>();
        foreach (JsonElement field in root.GetProperty("Fields").EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            var key = (field.GetProperty("FOV").GetInt32(), field.GetProperty("TimePoint").GetInt32());
            var objects = new List<int[]>();
            foreach (JsonElement obj in field.GetProperty("Objects").EnumerateArray())
            {
                var runs = new List<int>();
                foreach (JsonElement run in obj.GetProperty("Runs").EnumerateArray())
                {
                    runs.Add(run[0].GetInt32());
                    runs.Add(run[1].GetInt32());
                    runs.Add(run[2].GetInt32());
                }
                if (runs.Count > 0)
                    objects.Add(runs.ToArray());
            }
            // A field written twice (a rerun appended to the well) keeps its last objects.
            fields[key] = new SegMaskGeometryTable.Field(
                field.GetProperty("ShapeGridWidth").GetInt32(),
                field.GetProperty("ShapeGridHeight").GetInt32(),
                objects);
        }
        return new SegMaskGeometryTable(path, length, writeUtc, fields);
    }
}
