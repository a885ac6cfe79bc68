using System.Globalization;
using System.IO;

namespace FiveAvalonia.Services;

/// <summary>
/// Finds and reads the SEG object table (TextData/SegObjsCell_PLATE.txt, tab separated, one row an
/// object) into a <see cref="SegEllipseGeometryTable"/>. The segmentation writes each object's
/// centroid in source pixels and its second-moment ellipse as 1-sigma radii and a major-axis
/// angle in radians; the table keeps those radii and draws them at 2 sigma.
/// </summary>
internal static class SegEllipseGeometryLoader
{
    /// <summary>
    /// Each column name is an object prefix plus one of these suffixes; all five must share the
    /// prefix.
    /// </summary>
    private const string CenterXSuffix = " CENTER OF GRAVITY X WVH";
    private const string CenterYSuffix = " CENTER OF GRAVITY Y WVH";
    private const string MajorSuffix = " MAJOR AXIS WVH";
    private const string MinorSuffix = " MINOR AXIS WVH";
    private const string AngleSuffix = " MAJOR AXIS ANGLE WVH";

    /// <summary>Same rule as the region files' well keys: no white space, upper case (" b 02 " gives "B02").</summary>
    internal static string CanonicalWellKey(string? wellLabel)
        => string.IsNullOrWhiteSpace(wellLabel)
            ? string.Empty
            : new string(wellLabel.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// The plate's own object table first, then any other object table in the folder; only a
    /// table whose header holds the ellipse columns counts.
    /// </summary>
    internal static bool TryFindSource(string? textDataFolder, string? plateId, out string path)
    {
        // Stays empty whenever false is returned.
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(textDataFolder) || !Directory.Exists(textDataFolder))
            return false;
        // An I/O or access error counts as no table found.
        try
        {
            var candidates = new List<string>();
            // The plate's own file may come up again in the listing below; it is read at most
            // twice.
            if (!string.IsNullOrWhiteSpace(plateId))
                candidates.Add(Path.Combine(textDataFolder, "SegObjsCell_" + plateId.Trim() + ".txt"));
            // The others are tried in name order, ignoring case.
            candidates.AddRange(Directory.EnumerateFiles(textDataFolder, "SegObjsCell_*", SearchOption.TopDirectoryOnly)
                .Concat(Directory.EnumerateFiles(textDataFolder, "SegObjectsResults*", SearchOption.TopDirectoryOnly))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            foreach (string candidate in candidates)
            {
                if (!File.Exists(candidate))
                    continue;
                string? header = File.ReadLines(candidate).FirstOrDefault();
                if (header != null && FindColumns(SplitLine(header, DelimiterOf(header))) != null)
                {
                    path = candidate;
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }

    internal static SegEllipseGeometryTable Load(string path, CancellationToken token)
    {
        var info = new FileInfo(path);
        using var reader = new StreamReader(path);
        string header = reader.ReadLine() ?? throw new InvalidDataException("The SEG object table is empty: " + path);
        // A tab anywhere in the header makes every row tab separated; otherwise commas.
        char delimiter = DelimiterOf(header);
        string[] names = SplitLine(header, delimiter);
        Columns columns = FindColumns(names)
            ?? throw new InvalidDataException("The SEG object table has no ellipse columns: " + path);
        // WELL LABEL and FOV are required; TIMEPOINT is optional.
        int wellIndex = IndexOf(names, "WELL LABEL");
        int fovIndex = IndexOf(names, "FOV");
        int timepointIndex = IndexOf(names, "TIMEPOINT");
        if (wellIndex < 0 || fovIndex < 0)
            throw new InvalidDataException("The SEG object table has no WELL LABEL or FOV column: " + path);

        // Five parallel lists per image, in the order x, y, major, minor, angle that the columns
        // record below expects.
        var builders = new Dictionary<SegEllipseImageKey, List<float>[]>();
        int rowsRead = 0, rowsLoaded = 0, skipped = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0)
                continue;
            // Cancellation is checked every 4096 non-empty rows, i.e. at rows 4096, 8192 and so
            // on.
            if ((++rowsRead & 4095) == 0)
                token.ThrowIfCancellationRequested();
            string[] cells = SplitLine(line, delimiter);
            string wellKey = CanonicalWellKey(Cell(cells, wellIndex));
            int timepoint = 1;
            // Any unreadable cell, a missing timepoint when the column exists, or a radius of zero
            // or less skips the whole row.
            if (wellKey.Length == 0
                || !int.TryParse(Cell(cells, fovIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fov)
                || (timepointIndex >= 0 && !int.TryParse(Cell(cells, timepointIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out timepoint))
                || !TryFloat(cells, columns.CenterX, out float cx) || !TryFloat(cells, columns.CenterY, out float cy)
                || !TryFloat(cells, columns.Major, out float major) || !TryFloat(cells, columns.Minor, out float minor)
                || !TryFloat(cells, columns.Angle, out float angle)
                || major <= 0 || minor <= 0)
            {
                skipped++;
                continue;
            }

            // A timepoint below 1 becomes 1, as does a table without the column.
            var key = new SegEllipseImageKey(wellKey, fov, timepointIndex >= 0 ? Math.Max(1, timepoint) : 1);
            if (!builders.TryGetValue(key, out List<float>[]? lists))
                builders[key] = lists = [new(), new(), new(), new(), new()];
            lists[0].Add(cx);
            lists[1].Add(cy);
            lists[2].Add(major);
            lists[3].Add(minor);
            lists[4].Add(angle);
            rowsLoaded++;
        }

        token.ThrowIfCancellationRequested();
        var byImage = builders.ToDictionary(kv => kv.Key, kv => new SegEllipseColumns(
            kv.Value[0].ToArray(), kv.Value[1].ToArray(), kv.Value[2].ToArray(), kv.Value[3].ToArray(), kv.Value[4].ToArray()));
        return new SegEllipseGeometryTable(path, info.Length, info.LastWriteTimeUtc, columns.Prefix,
            timepointIndex >= 0, rowsRead, rowsLoaded, skipped, byImage);
    }

    private sealed record Columns(string Prefix, int CenterX, int CenterY, int Major, int Minor, int Angle);

    /// <summary>
    /// The first CENTER OF GRAVITY X column whose prefix has all four sibling columns is used.
    /// </summary>
    private static Columns? FindColumns(string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            if (!names[i].EndsWith(CenterXSuffix, StringComparison.OrdinalIgnoreCase))
                continue;
            // "CELL CENTER OF GRAVITY X WVH" gives the prefix "CELL".
            string prefix = names[i][..^CenterXSuffix.Length];
            int y = IndexOf(names, prefix + CenterYSuffix);
            int major = IndexOf(names, prefix + MajorSuffix);
            int minor = IndexOf(names, prefix + MinorSuffix);
            int angle = IndexOf(names, prefix + AngleSuffix);
            if (y >= 0 && major >= 0 && minor >= 0 && angle >= 0)
                return new Columns(prefix, i, y, major, minor, angle);
        }
        return null;
    }

    private static char DelimiterOf(string header) => header.Contains('\t') ? '\t' : ',';

    private static string[] SplitLine(string line, char delimiter)
        => line.Split(delimiter).Select(cell => cell.Trim().Trim('"')).ToArray();

    private static int IndexOf(string[] names, string name)
        => Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Missing trailing cells read as empty, which fails parsing and skips the row.
    /// </summary>
    private static string Cell(string[] cells, int index) => index < cells.Length ? cells[index] : "";

    /// <summary>
    /// NaN and infinities count as unreadable.
    /// </summary>
    private static bool TryFloat(string[] cells, int index, out float value)
        => float.TryParse(Cell(cells, index), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);
}
