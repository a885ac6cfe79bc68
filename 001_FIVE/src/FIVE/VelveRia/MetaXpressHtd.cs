using System.Globalization;
using System.IO;
using System.Text;

namespace FIVE.VelveRia;

/// <summary>
/// The plate definition of a MetaXpress experiment, read from its .htd file:
/// plate extent, selected wells, sites, time points, z-steps and wavelength names.
///
/// A comma-separated file: a record is one line, beginning with a quoted key
/// naming it ("HTSInfoFile"), and the rest of the line is that record's values.
/// Records that repeat per row, such as WellsSelection, carry the row number in
/// their key. Values that contain a comma appear in quotes.
/// </summary>
internal sealed class MetaXpressHtd
{
    /// <summary>
    /// Read one plate definition. Deliberately forgiving: lines without a key are
    /// skipped, and only a file without an HTSInfoFile header or a plate with no
    /// extent at all is an error.
    /// </summary>
    public static MetaXpressHtd Parse(string path)
    {
        var records = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Latin-1: a definition can carry characters outside ASCII.
        foreach (var line in File.ReadAllLines(path, Encoding.Latin1))
        {
            var values = Tokenize(line);
            // A line whose first cell is empty has no key and is dropped.
            if (values.Count == 0 || values[0].Length == 0) continue;
            // A repeated key keeps only its last line; keys compare without regard to case.
            records[values[0]] = values.Skip(1).ToList();
        }

        if (!records.ContainsKey("HTSInfoFile"))
            throw new InvalidDataException(
                $"'{System.IO.Path.GetFileName(path)}' is not a MetaXpress HTD file (no HTSInfoFile header).");

        var columns = Int(records, "XWells");
        var rows    = Int(records, "YWells");
        if (columns <= 0 || rows <= 0)
            throw new InvalidDataException(
                $"'{System.IO.Path.GetFileName(path)}' does not declare XWells/YWells.");

        // The plate lists which wells were selected.
        var selected = new HashSet<(int row, int column)>();
        for (var row = 1; row <= rows; row++)
        {
            // Wells are 1-based: the row number in the key and the stored (row, column) both start
            // at 1.
            if (!records.TryGetValue("WellsSelection" + row.ToString(CultureInfo.InvariantCulture),
                                     out var cells)) continue;
            // A selection line shorter than the plate leaves the missing columns unselected; extra
            // cells beyond XWells are ignored.
            for (var column = 1; column <= Math.Min(columns, cells.Count); column++)
                if (IsTrue(cells[column - 1])) selected.Add((row, column));
        }

        var hasSites  = Bool(records, "Sites");
        // Site, time and z counts are raised to at least 1, so an absent or zero value means a
        // single one.
        var xSites    = Math.Max(1, Int(records, "XSites"));
        var ySites    = Math.Max(1, Int(records, "YSites"));
        var siteGrid  = new List<(int x, int y)>();
        if (hasSites)
            for (var y = 0; y < ySites; y++)
            {
                records.TryGetValue("SiteSelection" + (y + 1).ToString(CultureInfo.InvariantCulture),
                                    out var cells);
                for (var x = 0; x < xSites; x++)
                    if (cells is null || (x < cells.Count && IsTrue(cells[x])))
                        siteGrid.Add((x, y));
            }
        // Sites off, or every site cleared, still yields one site so callers always have at least
        // one to iterate.
        if (siteGrid.Count == 0) siteGrid.Add((0, 0));

        var waveNames = new Dictionary<int, string>();
        var waves = Int(records, "NWavelengths");
        // Even with NWavelengths absent or zero, WaveName1 is still read.
        for (var wave = 1; wave <= Math.Max(waves, 1); wave++)
            if (records.TryGetValue("WaveName" + wave.ToString(CultureInfo.InvariantCulture),
                                    out var names) && names.Count > 0)
                waveNames[wave] = names[0].Trim();

        return new MetaXpressHtd
        {
            Path   = path,
            Description = Text(records, "Description").Replace("\u0082\u0081", "; ").Trim(),
            UniquePlateIdentifier = Text(records, "UniquePlateIdentifier"),
            Columns = columns,
            Rows    = rows,
            TimePoints = Math.Max(1, Int(records, "TimePoints")),
            ZSeries    = Bool(records, "ZSeries"),
            ZSteps     = Math.Max(1, Int(records, "ZSteps")),
            HasSites   = hasSites,
            XSites     = xSites,
            YSites     = ySites,
            SiteGrid   = siteGrid,
            SelectedWells = selected,
            HasWaves  = Bool(records, "Waves"),
            WaveNames = waveNames,
        };
    }

    /// <summary>
    /// Split one record's line on its commas, ignoring the ones inside quotes.
    /// An empty cell stays empty.
    /// </summary>
    private static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(line)) return tokens;

        var quoted  = false;
        var current = new StringBuilder();
        foreach (var ch in line)
            if      (ch == '"')                  quoted = !quoted;
            else if (ch == ',' && !quoted)       { tokens.Add(current.ToString().Trim()); current.Clear(); }
            else                                 current.Append(ch);
        // The last cell is always added, so a trailing comma yields a final empty cell and a
        // non-blank line gives at least one token.
        tokens.Add(current.ToString().Trim());
        return tokens;
    }

    private static bool IsTrue(string value)
        => value.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase);

    private static int Int(Dictionary<string, List<string>> records, string key, int fallback = 0)
    {
        // An unparsable or missing value gives the fallback, not an error.
        return records.TryGetValue(key, out var values) && values.Count > 0 &&
               int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
               ? value : fallback;
    }

    private static bool Bool(Dictionary<string, List<string>> records, string key, bool fallback = false)
        => records.TryGetValue(key, out var values) && values.Count > 0 ? IsTrue(values[0]) : fallback;

    private static string Text(Dictionary<string, List<string>> records, string key)
        => records.TryGetValue(key, out var values) && values.Count > 0 ? values[0] : "";

    public string   Path            { get; init; } = "";
    public string   Description     { get; init; } = "";
    public string   UniquePlateIdentifier { get; init; } = "";
    public int      Columns         { get; init; }   // XWells
    public int      Rows            { get; init; }   // YWells
    public int      TimePoints      { get; init; } = 1;
    public bool     ZSeries         { get; init; }
    public int      ZSteps          { get; init; } = 1;
    public bool     HasSites        { get; init; }
    public int      XSites          { get; init; } = 1;
    public int      YSites          { get; init; } = 1;
    /// <summary>Every selected site, row by row; (0,0) when sites are off.</summary>
    public List<(int x, int y)> SiteGrid { get; init; } = [];
    public HashSet<(int row, int column)> SelectedWells { get; init; } = [];
    public bool     HasWaves        { get; init; }
    /// <summary>Wavelength name per 1-based wavelength number.</summary>
    public Dictionary<int, string> WaveNames { get; init; } = [];
}
