using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FiveAvalonia.Services;

/// <summary>
/// One name read off the clipboard, with the well it was read from (so a pasted grid keeps its
/// positions) and the relative representation that positional import would give it. Empty Well and
/// RelativeText mean "not supplied" — the caller falls back to positional pasting and relative 1.
/// </summary>
public sealed record FiveLayoutPastedEntry(string Name, string Well, string RelativeText);

public sealed record FiveLayoutPasteResult(IReadOnlyList<FiveLayoutPastedEntry> Entries, string? Error)
{
    public bool Success => Error == null && Entries.Count > 0;

    public static FiveLayoutPasteResult Failed(string error)
    {
        return new FiveLayoutPasteResult(Array.Empty<FiveLayoutPastedEntry>(), error);
    }
}

/// <summary>
/// Turns clipboard text into source names (and optionally wells and relative representations).
/// Pure text handling: no UI, no database, nothing to restore on failure.
/// </summary>
public static class FiveLayoutNamePaste
{
    private static readonly string[] NameHeaders = { "name", "source", "source name", "sourcename", "condition", "sample", "sample name" };
    private static readonly string[] WellHeaders = { "well", "source well", "sourcewell" };
    private static readonly string[] RelativeHeaders = { "relative", "relative representation", "relativerepresentation", "rel", "reps" };

    public static FiveLayoutPasteResult Parse(string? clipboardText, int sourceRows, int sourceCols)
    {
        if (string.IsNullOrWhiteSpace(clipboardText))
        {
            return FiveLayoutPasteResult.Failed("The clipboard has no text to paste.");
        }
        if (sourceCols <= 0 || sourceRows <= 0)
        {
            return FiveLayoutPasteResult.Failed("Set a valid physical source plate size (rows and columns) before pasting names.");
        }

        var grid = BuildGrid(clipboardText);
        if (grid.Count == 0)
        {
            return FiveLayoutPasteResult.Failed("The clipboard has no names to paste.");
        }

        // A table with a recognized name header wins; otherwise every non-empty cell becomes a
        // name, so header text itself would then be read as a name.
        var entries = TryReadHeaderedTable(grid, out var wellsSupplied) ?? ReadEveryCell(grid);
        if (entries.Count == 0)
        {
            return FiveLayoutPasteResult.Failed("The clipboard has no names to paste.");
        }

        // Checked before any wells are assigned, so an oversized paste fails as a whole and
        // returns no entries.
        var capacity = sourceRows * sourceCols;
        if (entries.Count > capacity)
        {
            return FiveLayoutPasteResult.Failed(
                $"Pasted {entries.Count} names but the physical source plate holds only {capacity} " +
                $"({sourceRows} x {sourceCols}). Nothing was changed — enlarge the source plate or paste fewer names.");
        }

        // Supplied wells are passed through as typed and are not checked against the plate size
        // here.
        if (!wellsSupplied)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                entries[i] = entries[i] with { Well = WellAt(i, sourceCols) };
            }
        }

        return new FiveLayoutPasteResult(entries, null);
    }

    public static string WellAt(int zeroBasedIndex, int sourceCols)
    {
        // Row-major from A1, for example index 13 with 12 columns gives row 1, column 1, which is
        // B2. Past row Z the letter runs on into other characters.
        var row = zeroBasedIndex / Math.Max(1, sourceCols);
        var col = zeroBasedIndex % Math.Max(1, sourceCols);
        return $"{(char)('A' + row)}{(col + 1).ToString(CultureInfo.InvariantCulture)}";
    }

    // Splits clipboard text into rows of cells. A proper delimited table (Excel, Numbers, Google
    // Sheets copy tab-separated text; a CSV exported from those is comma separated) is honored;
    // anything else falls back to one name per line.
    private static List<string[]> BuildGrid(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // One tab anywhere makes the whole paste tab-separated, so commas inside names survive;
        // commas are only delimiters when no line has a tab.
        var usesTabs = lines.Any(line => line.Contains('\t'));
        var usesCommas = !usesTabs && lines.Any(line => line.Contains(','));

        var grid = new List<string[]>();
        foreach (var line in lines)
        {
            var cells = usesTabs
                ? line.Split('\t')
                : usesCommas
                    ? SplitCsv(line)
                    : new[] { line };
            grid.Add(cells.Select(cell => cell.Trim()).ToArray());
        }
        // Trailing blank lines, such as the final newline spreadsheets add, are dropped; blank
        // lines in the middle stay as rows.
        while (grid.Count > 0 && grid[^1].All(string.IsNullOrWhiteSpace))
        {
            grid.RemoveAt(grid.Count - 1);
        }
        return grid;
    }

    // Minimal RFC 4180 reader: quoted fields may contain delimiters and doubled quotes.
    private static string[] SplitCsv(string line)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var character = line[i];
            if (inQuotes)
            {
                if (character == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(character);
                }
            }
            else if (character == '"')
            {
                inQuotes = true;
            }
            else if (character == ',')
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
        cells.Add(current.ToString());
        return cells.ToArray();
    }

    // A clipboard carrying its own headers (a copied "Name | Well | Relative Representation"
    // table) declares its own columns; everything below the header row is data.
    private static List<FiveLayoutPastedEntry>? TryReadHeaderedTable(List<string[]> grid, out bool wellsSupplied)
    {
        wellsSupplied = false;
        // A single row cannot be a header plus data, so it is read as plain names.
        if (grid.Count < 2)
        {
            return null;
        }

        var header = grid[0];
        var nameColumn = IndexOfHeader(header, NameHeaders);
        if (nameColumn < 0)
        {
            return null;
        }

        var wellColumn = IndexOfHeader(header, WellHeaders);
        var relativeColumn = IndexOfHeader(header, RelativeHeaders);
        // A well column in the header counts as supplying wells even where its cells are blank, so
        // those entries keep an empty Well.
        wellsSupplied = wellColumn >= 0;

        var entries = new List<FiveLayoutPastedEntry>();
        for (var i = 1; i < grid.Count; i++)
        {
            var row = grid[i];
            var name = Cell(row, nameColumn);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            var well = wellColumn >= 0 ? Cell(row, wellColumn) : "";
            var relative = relativeColumn >= 0 ? Cell(row, relativeColumn) : "";
            // A blank or absent relative cell defaults to 1, matching positional import.
            entries.Add(new FiveLayoutPastedEntry(name, well, string.IsNullOrWhiteSpace(relative) ? "1" : relative));
        }

        // A header with no named rows falls back to reading every cell, header included.
        return entries.Count > 0 ? entries : null;
    }

    // No headers: every non-empty cell is one name, stacked in row-major order from 1A.
    private static List<FiveLayoutPastedEntry> ReadEveryCell(List<string[]> grid)
    {
        var entries = new List<FiveLayoutPastedEntry>();
        foreach (var cell in grid.SelectMany(row => row))
        {
            if (!string.IsNullOrWhiteSpace(cell))
            {
                entries.Add(new FiveLayoutPastedEntry(cell, "", "1"));
            }
        }
        return entries;
    }

    private static int IndexOfHeader(string[] header, string[] candidates)
    {
        for (var i = 0; i < header.Length; i++)
        {
            var normalized = header[i].Trim().ToLowerInvariant();
            // Header matching ignores case and surrounding spaces but needs the exact wording, and
            // the first matching column wins.
            if (candidates.Contains(normalized))
            {
                return i;
            }
        }
        return -1;
    }

    private static string Cell(string[] row, int index)
    {
        // Short rows give an empty cell instead of failing.
        return index < 0 || index >= row.Length ? "" : row[index].Trim();
    }
}
