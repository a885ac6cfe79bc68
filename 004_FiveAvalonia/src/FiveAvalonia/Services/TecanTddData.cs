using FIVE_Tools_Main;
using static FIVE_Tools_Main.TecanFileProccessor;

namespace FiveAvalonia.Services;

/// <summary>
/// Decodes a Tecan D300 protocol (.tdd/.xml) into well layout CSVs: name_pre.csv holds the
/// protocol's layout and name_post.csv the layout after the plate's randomization moves each
/// well's contents from (R,C) to (ToR,ToC). A protocol with several plates writes one pair a plate
/// (name_P2_pre.csv …); the first plate's pair is returned.
/// </summary>
public static class TecanTddData
{
    public static TecanDecodeResult ParseFromXml(string path, string? outputDirectory)
    {
        Root root = DeserializeXml<Root>(path)
            ?? throw new InvalidDataException("The file is not a readable Tecan protocol: " + path);
        var plates = root.Protocol?.Plates ?? new List<Plate>();
        if (plates.Count == 0)
            throw new InvalidDataException("The Tecan protocol has no plates: " + path);

        var fluids = (root.Protocol!.Fluids ?? new List<Fluid>()).ToDictionary(f => f.ID);
        string folder = string.IsNullOrWhiteSpace(outputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(path))! : outputDirectory;
        Directory.CreateDirectory(folder);
        string name = Path.GetFileNameWithoutExtension(path);
        string firstPre = "", firstPost = "";
        for (int p = 0; p < plates.Count; p++)
        {
            Plate plate = plates[p];
            var wells = (plate.Wells ?? new List<Plate.Well>()).ToDictionary(w => (w.Row, w.Col));
            var pre = new WellPosition[plate.Rows, plate.Cols];
            for (int r = 0; r < plate.Rows; r++)
                for (int c = 0; c < plate.Cols; c++)
                    pre[r, c] = wells.TryGetValue((r, c), out var well) ? new WellPosition(r, c, well, fluids) : WellPosition.NewEmpty(r, c, fluids);

            var post = (WellPosition[,])pre.Clone();
            foreach (Plate.RandomizedWell move in plate.Randomize ?? new List<Plate.RandomizedWell>())
            {
                WellPosition moved = pre[move.R, move.C];
                post[move.ToR, move.ToC] = new WellPosition(move.ToR, move.ToC, moved.CompoundName, moved.CompoundDose, moved.CompoundName_NoDiluent)
                    { OtherCompounds = moved.OtherCompounds };
            }

            string basePath = Path.Combine(folder, name + (p == 0 ? "" : "_P" + (p + 1)) + ".csv");
            WriteAsCsv(basePath, Lines(pre), pre: true);
            WriteAsCsv(basePath, Lines(post), pre: false);
            if (p == 0)
            {
                firstPre = Path.ChangeExtension(basePath, null) + "_pre.csv";
                firstPost = Path.ChangeExtension(basePath, null) + "_post.csv";
            }
        }
        return new TecanDecodeResult(path, folder, firstPre, firstPost);
    }

    private static List<string> Lines(WellPosition[,] layout)
    {
        var lines = new List<string> { WellPosition.Headers };
        foreach (WellPosition position in layout)
            lines.Add(position.Line);
        return lines;
    }
}
