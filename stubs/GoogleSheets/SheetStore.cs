// Part of the Google Sheets stand-in: keeps each sheet's cells as a CSV file in the local store.
using System.Text;
using System.Text.RegularExpressions;

namespace Google.Apis.Sheets.v4;

/// <summary>
/// Values are written on from the range's first cell with no check against its end cell here, while
/// the Sheets API rejects an update whose values do not fit the given range.
/// </summary>
internal static class SheetStore
{
    private static readonly object Gate = new();
    private static readonly Regex CellRegex = new(@"^([A-Za-z]*)(\d*)$", RegexOptions.CultureInvariant);

    /// <summary>Clears the range (values null) or writes values from the range's first cell.</summary>
    public static void Write(string spreadsheetId, string range, IList<IList<object>>? values)
    {
        if (string.IsNullOrWhiteSpace(spreadsheetId))
            throw new ArgumentException("Spreadsheet id is empty.", nameof(spreadsheetId));

        var (sheet, c0, r0, c1, r1) = ParseRange(range);
        lock (Gate)
        {
            var path = SheetPath(spreadsheetId, sheet);
            var rows = Read(path);
            if (values is null)
            {
                for (var r = r0; r < rows.Count && r <= r1; r++)
                    for (var c = c0; c < rows[r].Count && c <= c1; c++)
                        rows[r][c] = "";
            }
            else
            {
                for (var i = 0; i < values.Count; i++)
                {
                    var row = values[i] ?? new List<object>();
                    for (var j = 0; j < row.Count; j++)
                    {
                        while (rows.Count <= r0 + i) rows.Add(new List<string>());
                        var target = rows[r0 + i];
                        while (target.Count <= c0 + j) target.Add("");
                        target[c0 + j] = Convert.ToString(row[j], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, rows.Select(r => string.Join(",", r.Select(Quote))), Encoding.UTF8);
        }
    }

    public static string SheetPath(string spreadsheetId, string sheet)
    {
        static string Safe(string s) => string.Concat(s.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        return Path.Combine(SheetsService.StoreFolder, Safe(spreadsheetId), Safe(sheet) + ".csv");
    }

    /// <summary>A1 notation: "'Sheet'!A3:E" or "Sheet!B2"; zero-based bounds, open ends as int.MaxValue.</summary>
    internal static (string Sheet, int Col0, int Row0, int Col1, int Row1) ParseRange(string range)
    {
        var bang = range.LastIndexOf('!');
        // A range with no sheet name goes to a sheet named Sheet1 in this stub, while the Sheets
        // API uses the first visible sheet.
        var sheet = bang < 0 ? "Sheet1" : range[..bang];
        if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[^1] == '\'')
            sheet = sheet[1..^1].Replace("''", "'");
        var cells = (bang < 0 ? range : range[(bang + 1)..]).Split(':');
        var (c0, r0) = ParseCell(cells[0], 0);
        var (c1, r1) = cells.Length > 1 ? ParseCell(cells[1], int.MaxValue) : (int.MaxValue, int.MaxValue);
        return (sheet, c0, r0, c1, r1);
    }

    private static (int Col, int Row) ParseCell(string cell, int open)
    {
        var m = CellRegex.Match(cell.Trim());
        if (!m.Success)
            throw new FormatException($"Bad cell reference '{cell}'.");
        var col = open;
        if (m.Groups[1].Length > 0)
        {
            col = 0;
            foreach (var ch in m.Groups[1].Value.ToUpperInvariant())
                col = col * 26 + (ch - 'A' + 1);
            col--;
        }
        var row = m.Groups[2].Length > 0 ? int.Parse(m.Groups[2].Value) - 1 : open;
        return (col, row);
    }

    private static List<List<string>> Read(string path)
    {
        var rows = new List<List<string>>();
        if (!File.Exists(path))
            return rows;
        var text = File.ReadAllText(path, Encoding.UTF8);
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else field.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n')
            {
                row.Add(field.ToString().TrimEnd('\r')); field.Clear();
                rows.Add(row); row = new List<string>();
            }
            else field.Append(ch);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }

    private static string Quote(string s)
        => s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
