using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORNEVIA;

/// <summary>
/// Maps wells to class layouts (the class folder names used for crops and classification). Keys
/// are "PlateIndex|WellLabel", or a bare well label that matches every plate.
/// </summary>
public sealed class ClassDefinition
{
    private static readonly Regex WellRegex = new(@"^\s*([A-Za-z]{1,2})\s*-?\s*0*(\d{1,3})\s*$", RegexOptions.CultureInvariant);

    public Dictionary<string, string> Dict_PlateIndex_WellLabel_to_ClassLayout { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The mapping in the crop settings' "well,class;well,class" form.</summary>
    public string WellLookUp_WellLabel_Comma_Folder_Semicolon =>
        string.Join(";", (Dict_PlateIndex_WellLabel_to_ClassLayout ?? new()).Select(x => x.Key + "," + x.Value));

    public static ClassDefinition Load(string path)
        => JsonSerializer.Deserialize<ClassDefinition>(File.ReadAllText(path)) ?? new ClassDefinition();

    /// <summary>
    /// Reads a plate map with one well a line, tab or comma separated: "well, class" or
    /// "plate index, well, class". Blank lines, '#' comments and a header whose last column is
    /// "Class" or "Layout" are skipped. Wells such as "A01" or "A1" are written "A - 1".
    /// </summary>
    public static ClassDefinition LoadfromPlatemap(string text)
    {
        var definition = new ClassDefinition();
        foreach (string rawLine in (text ?? "").Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            string[] fields = line.Split(line.Contains('\t') ? '\t' : ',').Select(f => f.Trim()).ToArray();
            if (fields.Length < 2 || fields[^1].Equals("Class", StringComparison.OrdinalIgnoreCase)
                || fields[^1].Equals("Layout", StringComparison.OrdinalIgnoreCase))
                continue;
            string well = NormalizeWell(fields[^2]);
            string key = fields.Length >= 3 && fields[^3].Length > 0 ? fields[^3] + "|" + well : well;
            if (well.Length > 0 && fields[^1].Length > 0)
                definition.Dict_PlateIndex_WellLabel_to_ClassLayout[key] = fields[^1];
        }
        return definition;
    }

    private static string NormalizeWell(string well)
    {
        Match m = WellRegex.Match(well);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() + " - " + int.Parse(m.Groups[2].Value) : well.Trim();
    }
}
