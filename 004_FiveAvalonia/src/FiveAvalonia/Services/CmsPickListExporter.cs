/*
 * Builds CMS pick-list output from a list of pick rows: one spreadsheet plate map per pick
 * sub-plate and one tab-separated prep map covering all rows. PreviewPaths plans every output
 * path, checking the disk only for name collisions, and Export reuses that plan. Export fills each
 * plate map by copying an .xlsx template and rewriting its first worksheet and shared-string parts
 * inside the zip, then optionally copies results to a machine root and an experiment folder. The
 * worksheet edits run in a fixed order: drop row 1 and renumber, drop merges, trim columns past E,
 * then write headers and 96 data rows.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace FiveAvalonia.Services;

public static class CmsPickListExporter
{
    /// <summary>
    /// File name searched for under each candidate root by DefaultTemplateCandidates.
    /// </summary>
    public const string TemplateFileName = "Load From File Template2.xlsx";
    /// <summary>
    /// Added as the last default template candidate, after every relative location.
    /// </summary>
    public const string LegacyTemplatePath = @"R:\dB\CMS_Machine\Load From File Template2.xlsx";

    /// <summary>
    /// Every element lookup and every created element uses this namespace; a name without it would
    /// match nothing in the template's worksheet XML.
    /// </summary>
    private static readonly XNamespace SpreadsheetNs =
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Re-probes the disk on each access and returns the first existing candidate, or the first
    /// candidate even when none exists.
    /// </summary>
    public static string DefaultTemplatePath => ResolveDefaultTemplatePath();

    /// <summary>
    /// Plans paths without writing anything; empty or null rows give empty lists and empty strings.
    /// Example: fivId "F1", MlPlateIndex 3, sub-plate 2 gives "CMSPlateMap__A3_P2_{stamp}.xlsx" and
    /// "F1A3P2 NGSMap 001.txt". When stamp is blank, two separate calls can produce different
    /// stamps, so Export plans through this method once and reuses the result.
    /// </summary>
    public static CmsPickListPlannedPaths PreviewPaths(
        IReadOnlyList<CmsPickListRow> rows,
        string pickPlateName,
        string localPickFolder,
        string fivId,
        string? machinePickListRoot = null,
        string? experimentRoot = null,
        string? stamp = null)
    {
        if (rows == null || rows.Count == 0)
        {
            return new CmsPickListPlannedPaths(
                Array.Empty<string>(),
                Array.Empty<string>(),
                "",
                "");
        }

        stamp = string.IsNullOrWhiteSpace(stamp)
            ? DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            : stamp.Trim();
        var localPlateMapPaths = new List<string>();
        var machinePlateMapPaths = new List<string>();

        // Groups follow the order in which sub-plates first appear, and the A index in each file
        // name comes from the group's first row only.
        foreach (var group in rows.GroupBy(r => r.PickSubPlate))
        {
            var first = group.First();
            var localPath = UniquePath(
                localPickFolder,
                $"CMSPlateMap__A{first.MlPlateIndex}_P{group.Key}_{stamp}",
                ".xlsx");
            localPlateMapPaths.Add(localPath);

            // Machine paths are added only when a root is given, so the list is either empty or
            // parallel to the local list, reusing the local file name including any uniqueness
            // suffix.
            if (!string.IsNullOrWhiteSpace(machinePickListRoot))
            {
                var machineDir = Path.Combine(
                    machinePickListRoot!.Trim(),
                    fivId,
                    $"A{first.MlPlateIndex}");
                machinePlateMapPaths.Add(Path.Combine(machineDir, Path.GetFileName(localPath)));
            }
        }

        // The prep map name comes from the first row alone, even when rows span several
        // sub-plates.
        var prepFirst = rows[0];
        var prepFileName = $"{fivId}A{prepFirst.MlPlateIndex}P{prepFirst.PickSubPlate} NGSMap 001";
        // The base name already ends in " 001", so a collision yields names like "F1A3P2 NGSMap
        // 001 001.txt".
        var localPrepMapPath = UniquePath(localPickFolder, prepFileName, ".txt");
        var experimentPrepMapPath = "";

        if (!string.IsNullOrWhiteSpace(experimentRoot))
        {
            experimentPrepMapPath = Path.Combine(
                experimentRoot!.Trim(),
                "4 Mapping",
                "Prep Maps",
                Path.GetFileName(localPrepMapPath));
        }

        return new CmsPickListPlannedPaths(
            localPlateMapPaths,
            machinePlateMapPaths,
            localPrepMapPath,
            experimentPrepMapPath);
    }

    /// <summary>
    /// Returns Skipped for empty rows or a missing template; otherwise it writes files, and I/O
    /// errors or a group over 96 rows propagate as exceptions. Files written for earlier groups
    /// remain on disk when a later group throws.
    /// </summary>
    public static CmsPickListExportResult Export(
        IReadOnlyList<CmsPickListRow> rows,
        string pickPlateName,
        string localPickFolder,
        string fivId,
        string? machinePickListRoot = null,
        string? experimentRoot = null,
        string? templatePath = null,
        string? stamp = null)
    {
        if (rows == null || rows.Count == 0)
        {
            return CmsPickListExportResult.Skipped("No CMS plate-map rows were generated.");
        }

        // The checked list is the single explicit path, or every default candidate, and feeds the
        // skip message.
        templatePath = ResolveTemplatePath(templatePath, out var checkedTemplatePaths);
        if (!File.Exists(templatePath))
        {
            var checked1 = string.Join("; ", checkedTemplatePaths);
            return CmsPickListExportResult.Skipped($"CMS plate-map template was not found. Checked: {checked1}");
        }

        // The folder must exist before planning so that UniquePath probes the real folder
        // contents.
        Directory.CreateDirectory(localPickFolder);

        var plan = PreviewPaths(
            rows,
            pickPlateName,
            localPickFolder,
            fivId,
            machinePickListRoot,
            experimentRoot,
            stamp);

        // Grouping matches PreviewPaths, so every group has a planned local path.
        var groups = rows.GroupBy(r => r.PickSubPlate).ToList();

        foreach (var group in groups)
        {
            // The trailing underscore in "_P{key}_" stops key 1 from matching a "_P10_" file.
            // First throws if nothing matches.
            var localPath = plan.LocalPlateMapPaths
                .First(path => path.Contains($"_P{group.Key}_", StringComparison.OrdinalIgnoreCase));

            WritePlateMap(templatePath, localPath, group.ToList());

            if (!string.IsNullOrWhiteSpace(machinePickListRoot))
            {
                // Found by file name, which PreviewPaths made identical to the local file name; an
                // existing machine file is overwritten.
                var machinePath = plan.MachinePlateMapPaths
                    .FirstOrDefault(path => string.Equals(
                        Path.GetFileName(path),
                        Path.GetFileName(localPath),
                        StringComparison.OrdinalIgnoreCase)) ?? "";
                Directory.CreateDirectory(Path.GetDirectoryName(machinePath) ?? "");
                File.Copy(localPath, machinePath, overwrite: true);
            }
        }

        // One prep map covers all rows across every sub-plate.
        var localPrepMapPath = WritePrepMap(plan.LocalPrepMapPath, rows, fivId);

        if (!string.IsNullOrWhiteSpace(plan.ExperimentPrepMapPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.ExperimentPrepMapPath) ?? "");
            File.Copy(localPrepMapPath, plan.ExperimentPrepMapPath, overwrite: true);
        }

        // Example summary: "CMS plate map(s): 2; copied 2 to CMS pick root; prep map: F1A3P2
        // NGSMap 001.txt".
        var summary = new StringBuilder();
        summary.Append($"CMS plate map(s): {plan.LocalPlateMapPaths.Count}");
        if (plan.MachinePlateMapPaths.Count > 0)
        {
            summary.Append($"; copied {plan.MachinePlateMapPaths.Count} to CMS pick root");
        }

        summary.Append($"; prep map: {Path.GetFileName(localPrepMapPath)}");

        return new CmsPickListExportResult(
            plan.LocalPlateMapPaths,
            plan.MachinePlateMapPaths,
            localPrepMapPath,
            plan.ExperimentPrepMapPath,
            summary.ToString());
    }

    /// <summary>
    /// Order: base directory, current directory, a FiveAvalonia project layout under the current
    /// directory, then the base directory and up to seven parents in both layouts, then the legacy
    /// path. Duplicates are dropped case-insensitively.
    /// </summary>
    internal static IReadOnlyList<string> DefaultTemplateCandidates()
    {
        var candidates = new List<string>();
        AddTemplateCandidate(candidates, AppContext.BaseDirectory);
        AddTemplateCandidate(candidates, Directory.GetCurrentDirectory());
        candidates.Add(Path.Combine(
            Directory.GetCurrentDirectory(),
            "FiveAvalonia",
            "Templates",
            "CMS",
            TemplateFileName));

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The first pass (i = 0) is the base directory itself, so its candidate repeats and is
        // removed by Distinct.
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            AddTemplateCandidate(candidates, dir.FullName);
            candidates.Add(Path.Combine(dir.FullName, "FiveAvalonia", "Templates", "CMS", TemplateFileName));
        }

        candidates.Add(LegacyTemplatePath);

        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Same selection as the default branch of ResolveTemplatePath.
    /// </summary>
    private static string ResolveDefaultTemplatePath()
    {
        var candidates = DefaultTemplateCandidates();
        return candidates.FirstOrDefault(File.Exists) ?? candidates.First();
    }

    /// <summary>
    /// An explicit path is only trimmed, never probed here; Export checks existence afterwards.
    /// </summary>
    private static string ResolveTemplatePath(string? templatePath, out IReadOnlyList<string> checkedTemplatePaths)
    {
        if (!string.IsNullOrWhiteSpace(templatePath))
        {
            var explicitPath = templatePath!.Trim();
            checkedTemplatePaths = new[] { explicitPath };
            return explicitPath;
        }

        checkedTemplatePaths = DefaultTemplateCandidates();
        // Falling back to the first candidate makes Export's existence check fail and report every
        // checked path.
        return checkedTemplatePaths.FirstOrDefault(File.Exists) ?? checkedTemplatePaths.First();
    }

    /// <summary>
    /// Blank roots add nothing.
    /// </summary>
    private static void AddTemplateCandidate(List<string> candidates, string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        candidates.Add(Path.Combine(root, "Templates", "CMS", TemplateFileName));
    }

    /// <summary>
    /// Throws before copying anything when a sub-plate has more than 96 rows. The copy refuses to
    /// overwrite, so the output path must be new, which UniquePath normally ensures. All edits
    /// commit when the archive is disposed at the end of the method.
    /// </summary>
    private static void WritePlateMap(string templatePath, string outputPath, IReadOnlyList<CmsPickListRow> rows)
    {
        if (rows.Count > 96)
        {
            throw new InvalidOperationException(
                "CMS plate maps can contain at most 96 rafts per pick plate.");
        }

        File.Copy(templatePath, outputPath, overwrite: false);

        using var archive = ZipFile.Open(outputPath, ZipArchiveMode.Update);
        // Only the first worksheet part is edited; other sheets keep their template content.
        var sheetEntry = archive.GetEntry("xl/worksheets/sheet1.xml")
                         ?? throw new InvalidDataException(
                             "CMS template is missing xl/worksheets/sheet1.xml.");

        XDocument sheetDoc;
        using (var stream = sheetEntry.Open())
        {
            sheetDoc = XDocument.Load(stream);
        }

        var sheetData = sheetDoc.Root?.Element(SpreadsheetNs + "sheetData")
                        ?? throw new InvalidDataException("CMS template worksheet is missing sheetData.");

        // Removing row 1 shifts later template rows up by one, so the header should land on the
        // template's second row whatever the layout.
        var rafAreaLabelRowRemoved = RemoveFirstWorksheetRow(sheetDoc.Root!, sheetData);
        // Example: with row 1 removed, the header goes on row 1 and data fills rows 2 to 97;
        // otherwise the header is row 2 and data fills rows 3 to 98.
        var firstDataRow = rafAreaLabelRowRemoved ? 2 : 3;
        RemoveWorksheetMerges(sheetDoc.Root!);
        // Trims every existing row to columns A through E before anything is written.
        RemoveCellsPastColumn(sheetData, maxColumnIndex: 5);

        // This table replaces the template's shared-string part when the sheet is saved, so every
        // text cell written here must go through it.
        var sharedStrings = new SharedStringTable();
        var headerRowNumber = firstDataRow - 1;
        WritePlateMapHeaders(sheetData, headerRowNumber, sharedStrings);

        // Always 96 rows; rows past the input count still get a sample number and destination well
        // but blank array row and column.
        var dataRowCount = 96;
        for (var i = 0; i < dataRowCount; i++)
        {
            var rowNumber = i + firstDataRow;
            var rowElement = GetOrCreateRow(sheetData, rowNumber);
            RemoveRowCellsPastColumn(rowElement, maxColumnIndex: 5);
            // Example: i = 9 gives well "B2", so column D gets "B" and column E gets 2.
            var destinationWell = DestinationWell(i);
            SetNumber(rowElement, $"A{rowNumber}", (i + 1).ToString(CultureInfo.InvariantCulture));
            // A raft id splits into its first two characters for the array row and the remainder
            // for the array column.
            SetSharedString(rowElement, $"B{rowNumber}", i < rows.Count ? ArrayRow(rows[i].RaftId) : "", sharedStrings);
            SetSharedString(rowElement, $"C{rowNumber}", i < rows.Count ? ArrayColumn(rows[i].RaftId) : "", sharedStrings);
            SetSharedString(rowElement, $"D{rowNumber}", DestinationRow(destinationWell), sharedStrings);
            SetNumber(rowElement, $"E{rowNumber}", DestinationColumn(destinationWell));
        }
        // Example: data starting on row 2 gives a dimension of "A1:E97".
        SetWorksheetDimension(sheetDoc.Root!, firstDataRow + dataRowCount - 1);

        // Deleting and recreating the entry leaves none of the old sheet bytes behind, whatever
        // the new length.
        sheetEntry.Delete();
        using (var stream = archive.CreateEntry("xl/worksheets/sheet1.xml", CompressionLevel.Optimal).Open())
        {
            sheetDoc.Save(stream, SaveOptions.DisableFormatting);
        }

        // Written after the sheet so the table holds every string the sheet references.
        WriteSharedStrings(archive, sharedStrings);
    }

    /// <summary>
    /// Returns false, changing nothing, when no row has r exactly "1". Otherwise it renumbers rows
    /// and cells, and rewrites ref, sqref and activeCell attributes anywhere in the worksheet.
    /// Example: "B5" becomes "B4" and "A1:E10" becomes "A1:E9"; row 1 references stay at 1.
    /// </summary>
    private static bool RemoveFirstWorksheetRow(XElement worksheet, XElement sheetData)
    {
        var firstRow = sheetData.Elements(SpreadsheetNs + "row")
            .FirstOrDefault(r => string.Equals((string?)r.Attribute("r"), "1", StringComparison.Ordinal));
        if (firstRow == null)
        {
            return false;
        }

        firstRow.Remove();

        foreach (var row in sheetData.Elements(SpreadsheetNs + "row"))
        {
            if (int.TryParse((string?)row.Attribute("r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber)
                && rowNumber > 1)
            {
                row.SetAttributeValue("r", (rowNumber - 1).ToString(CultureInfo.InvariantCulture));
            }

            foreach (var cell in row.Elements(SpreadsheetNs + "c"))
            {
                var cellRef = cell.Attribute("r");
                if (cellRef != null)
                {
                    cellRef.Value = ShiftCellReference(cellRef.Value);
                }
            }
        }

        // Matches by local name only, so attributes in any namespace with these names are shifted
        // too.
        foreach (var attr in worksheet.DescendantsAndSelf().Attributes().ToList())
        {
            var localName = attr.Name.LocalName;
            if (localName is "ref" or "sqref" or "activeCell")
            {
                attr.Value = ShiftReferenceList(attr.Value);
            }
        }

        return true;
    }

    /// <summary>
    /// Removes every mergeCells block directly under the worksheet, so no merged range spans the
    /// rewritten cells.
    /// </summary>
    private static void RemoveWorksheetMerges(XElement worksheet)
    {
        foreach (var mergeCells in worksheet.Elements(SpreadsheetNs + "mergeCells").ToList())
        {
            mergeCells.Remove();
        }
    }

    /// <summary>
    /// Writes the five column titles into A to E of the header row, replacing whatever the template
    /// held there.
    /// </summary>
    private static void WritePlateMapHeaders(
        XElement sheetData,
        int headerRowNumber,
        SharedStringTable sharedStrings)
    {
        var headerRow = GetOrCreateRow(sheetData, headerRowNumber);
        var rowText = headerRowNumber.ToString(CultureInfo.InvariantCulture);
        SetSharedString(headerRow, $"A{rowText}", "Sample Number", sharedStrings);
        SetSharedString(headerRow, $"B{rowText}", "Array Row", sharedStrings);
        SetSharedString(headerRow, $"C{rowText}", "Array Column", sharedStrings);
        SetSharedString(headerRow, $"D{rowText}", "Plate Row", sharedStrings);
        SetSharedString(headerRow, $"E{rowText}", "Plate Column", sharedStrings);
    }

    /// <summary>
    /// Does nothing when the template has no dimension element; Math.Max keeps the range at least
    /// "A1:E1".
    /// </summary>
    private static void SetWorksheetDimension(XElement worksheet, int lastRow)
    {
        var dimension = worksheet.Element(SpreadsheetNs + "dimension");
        dimension?.SetAttributeValue(
            "ref",
            "A1:E" + Math.Max(1, lastRow).ToString(CultureInfo.InvariantCulture));
    }

    private static void RemoveCellsPastColumn(XElement sheetData, int maxColumnIndex)
    {
        foreach (var row in sheetData.Elements(SpreadsheetNs + "row"))
        {
            RemoveRowCellsPastColumn(row, maxColumnIndex);
        }
    }

    /// <summary>
    /// Iterates a snapshot so removing cells does not disturb the enumeration.
    /// </summary>
    private static void RemoveRowCellsPastColumn(XElement row, int maxColumnIndex)
    {
        foreach (var cell in row.Elements(SpreadsheetNs + "c").ToList())
        {
            var cellRef = (string?)cell.Attribute("r");
            if (GetColumnIndex(cellRef) > maxColumnIndex)
            {
                cell.Remove();
            }
        }
    }

    /// <summary>
    /// Reads the leading letters as base 26 with A = 1: "E7" gives 5 and "AA3" gives 27. A blank
    /// reference gives 0, so cells without r are never trimmed.
    /// </summary>
    private static int GetColumnIndex(string? cellReference)
    {
        if (string.IsNullOrWhiteSpace(cellReference))
        {
            return 0;
        }

        var index = 0;
        foreach (var ch in cellReference)
        {
            if (!char.IsLetter(ch))
            {
                break;
            }

            index = index * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }

        return index;
    }

    /// <summary>
    /// Handles space-separated reference lists as found in sqref values.
    /// </summary>
    private static string ShiftReferenceList(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return string.Join(" ", value
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(ShiftReferenceRange));
    }

    /// <summary>
    /// Values with more than one colon are returned unchanged.
    /// </summary>
    private static string ShiftReferenceRange(string value)
    {
        var parts = value.Split(':');
        if (parts.Length == 1)
        {
            return ShiftCellReference(value);
        }

        if (parts.Length == 2)
        {
            return ShiftCellReference(parts[0]) + ":" + ShiftCellReference(parts[1]);
        }

        return value;
    }

    /// <summary>
    /// Keeps everything before the first digit and decrements the row, so "$B$5" becomes "$B$4".
    /// Row 1 stays 1, and references with no digits or an unparsable row come back unchanged.
    /// </summary>
    private static string ShiftCellReference(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return reference;
        }

        var digitStart = -1;
        for (var i = 0; i < reference.Length; i++)
        {
            if (char.IsDigit(reference[i]))
            {
                digitStart = i;
                break;
            }
        }

        if (digitStart < 0)
        {
            return reference;
        }

        var letters = reference[..digitStart];
        if (!int.TryParse(reference[digitStart..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber))
        {
            return reference;
        }

        if (rowNumber > 1)
        {
            rowNumber--;
        }

        return letters + rowNumber.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes a header plus one tab-separated line per row in input order, overwriting any file at
    /// the path. The Score column receives Rank, and MlPlateIndex fills ArrayNumber, ArrayID and
    /// part of BlabLongID.
    /// </summary>
    private static string WritePrepMap(
        string path,
        IReadOnlyList<CmsPickListRow> rows,
        string fivId)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FIVNumber\tBlabLongID\tArrayNumber\tPickPlate\tmlClassLayout\tRaftID\tPredictedClass\tScore\tCellsPerRaft\tArrayID\tWell\tModelAtPick");

        // The Well counts within each sub-plate, matching the plate map written for that sub-plate.
        foreach (var (row, index) in rows.Select((row, index) => (row, index)))
        {
            // Example: sub-plates 1, 2, 1 in order give wells A1, A1 and B1.
            var well = DestinationWell(rows.Take(index).Count(r => Equals(r.PickSubPlate, row.PickSubPlate)));
            sb.Append(fivId).Append('\t')
                .Append(fivId).Append('A').Append(row.MlPlateIndex).Append('P').Append(row.PickSubPlate).Append('\t')
                .Append(row.MlPlateIndex).Append('\t')
                .Append(row.PickSubPlate).Append('\t')
                .Append(row.MlClassLayout).Append('\t')
                .Append(row.RaftId).Append('\t')
                .Append(row.PredictedClass).Append('\t')
                .Append(row.Rank).Append('\t')
                .Append(row.CellsPerRaft).Append('\t')
                .Append(row.MlPlateIndex).Append('\t')
                .Append(well).Append('\t')
                .Append(row.ModelAtPick).AppendLine();
        }

        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// Matches the r attribute as exact text; a missing row is appended after all existing rows
    /// rather than inserted in numeric order.
    /// </summary>
    private static XElement GetOrCreateRow(XElement sheetData, int rowNumber)
    {
        var rowText = rowNumber.ToString(CultureInfo.InvariantCulture);
        var existing = sheetData.Elements(SpreadsheetNs + "row")
            .FirstOrDefault(r => string.Equals((string?)r.Attribute("r"), rowText, StringComparison.Ordinal));
        if (existing != null)
        {
            return existing;
        }

        var row = new XElement(SpreadsheetNs + "row", new XAttribute("r", rowText));
        sheetData.Add(row);
        return row;
    }

    /// <summary>
    /// Clears any type attribute and all child content of an existing cell while leaving its other
    /// attributes, such as style, in place; new cells are appended at the end of the row.
    /// </summary>
    private static XElement GetOrCreateCell(XElement row, string cellRef)
    {
        var cell = row.Elements(SpreadsheetNs + "c")
            .FirstOrDefault(c => string.Equals((string?)c.Attribute("r"), cellRef, StringComparison.Ordinal));
        if (cell == null)
        {
            cell = new XElement(SpreadsheetNs + "c", new XAttribute("r", cellRef));
            row.Add(cell);
        }

        cell.Attribute("t")?.Remove();
        cell.Elements().Remove();
        return cell;
    }

    /// <summary>
    /// A blank value leaves the cell emptied with no type; otherwise the cell stores the string's
    /// table index with type "s".
    /// </summary>
    private static void SetSharedString(
        XElement row,
        string cellRef,
        string value,
        SharedStringTable sharedStrings)
    {
        var cell = GetOrCreateCell(row, cellRef);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        cell.SetAttributeValue("t", "s");
        cell.Add(new XElement(SpreadsheetNs + "v",
            sharedStrings.Intern(value).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Stores the text as a raw value without a type attribute; a blank value leaves the cell
    /// empty.
    /// </summary>
    private static void SetNumber(XElement row, string cellRef, string value)
    {
        var cell = GetOrCreateCell(row, cellRef);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        cell.Add(new XElement(SpreadsheetNs + "v", value));
    }

    /// <summary>
    /// count is every Intern call and uniqueCount the number of distinct strings; any existing
    /// shared-string part is deleted first.
    /// </summary>
    private static void WriteSharedStrings(
        ZipArchive archive,
        SharedStringTable sharedStrings)
    {
        var sst = new XElement(SpreadsheetNs + "sst",
            new XAttribute("count", sharedStrings.TotalReferences.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("uniqueCount", sharedStrings.Strings.Count.ToString(CultureInfo.InvariantCulture)));

        foreach (var value in sharedStrings.Strings)
        {
            sst.Add(new XElement(SpreadsheetNs + "si",
                new XElement(SpreadsheetNs + "t", value)));
        }

        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), sst);

        archive.GetEntry("xl/sharedStrings.xml")?.Delete();
        using var stream = archive.CreateEntry("xl/sharedStrings.xml", CompressionLevel.Optimal).Open();
        doc.Save(stream, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Example: "AB12" gives "AB"; an id of two characters or fewer yields no array column.
    /// </summary>
    private static string ArrayRow(string raftId)
    {
        return !string.IsNullOrWhiteSpace(raftId) && raftId.Length >= 2
                ? raftId[..2].Trim()
                : "";
    }

    /// <summary>
    /// Example: "AB12" gives "12"; ids of length two or less give "".
    /// </summary>
    private static string ArrayColumn(string raftId)
    {
        return !string.IsNullOrWhiteSpace(raftId) && raftId.Length > 2
                ? raftId[2..].Trim()
                : "";
    }

    /// <summary>
    /// Fills column-major, eight rows per column: 0 gives A1, 7 gives H1, 8 gives A2 and 95 gives
    /// H12. Negative input gives "".
    /// </summary>
    public static string DestinationWell(int zeroBasedIndex)
    {
        if (zeroBasedIndex < 0)
        {
            return "";
        }

        var rowIndex = zeroBasedIndex % 8;
        var colNumber = (zeroBasedIndex / 8) + 1;
        return ((char)('A' + rowIndex)).ToString() + colNumber.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Example: index 9 gives "B - 2".
    /// </summary>
    public static string DestinationWellLabel(int zeroBasedIndex)
    {
        var well = DestinationWell(zeroBasedIndex);
        return string.IsNullOrWhiteSpace(well) || well.Length <= 1
                ? well
                : well[..1] + " - " + well[1..];
    }

    /// <summary>
    /// Takes the first character of the trimmed well as the row letter.
    /// </summary>
    private static string DestinationRow(string well)
    {
        return !string.IsNullOrWhiteSpace(well)
                ? well.Trim()[..1]
                : "";
    }

    /// <summary>
    /// Takes everything after the first character as the column, so "H12" gives "12".
    /// </summary>
    private static string DestinationColumn(string well)
    {
        return !string.IsNullOrWhiteSpace(well) && well.Trim().Length > 1
                ? well.Trim()[1..]
                : "";
    }

    /// <summary>
    /// Example: "P1" with "B - 2" gives "P1-B2"; a blank side returns only the other.
    /// </summary>
    public static string FormatSourceName(string plateId, string wellLabel)
    {
        var source = plateId?.Trim() ?? "";
        var well = NormalizeWellLabel(wellLabel);
        if (string.IsNullOrWhiteSpace(source)) return well;
        if (string.IsNullOrWhiteSpace(well)) return source;
        return source + "-" + well;
    }

    /// <summary>
    /// "B - 2" splits into two parts and becomes "B2"; any other form just loses all spaces and
    /// dashes.
    /// </summary>
    private static string NormalizeWellLabel(string wellLabel)
    {
        var value = wellLabel?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var parts = value.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            return parts[0] + parts[1];
        }

        return value.Replace(" ", "", StringComparison.Ordinal)
                    .Replace("-", "", StringComparison.Ordinal);
    }

    /// <summary>
    /// Tries the bare name, then " 001", " 002" and onward until a path does not exist.
    /// </summary>
    private static string UniquePath(string folder, string baseName, string extension)
    {
        var path = Path.Combine(folder, baseName + extension);
        var suffix = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, baseName + " " + suffix++.ToString("000", CultureInfo.InvariantCulture) + extension);
        }

        return path;
    }

    /// <summary>
    /// Indexes strings in first-insert order with ordinal comparison, matching the si order written
    /// out.
    /// </summary>
    private sealed class SharedStringTable
    {
        private readonly List<string> _strings = new();
        private readonly Dictionary<string, int> _lookup = new(StringComparer.Ordinal);

        public IReadOnlyList<string> Strings => _strings;

        public int TotalReferences { get; private set; }

        /// <summary>
        /// Counts every call, including repeats, before returning the existing or new index.
        /// </summary>
        public int Intern(string value)
        {
            TotalReferences++;
            if (_lookup.TryGetValue(value, out var index))
            {
                return index;
            }

            index = _strings.Count;
            _strings.Add(value);
            _lookup[value] = index;
            return index;
        }
    }
}
