/*
 * Turns a filled layout into the files and pictures a user works from: a tab-separated plating
 * setup sheet with spreadsheet formulas, a tab-separated plate map, OpenCV images of destination
 * plates, a legend and a source-plate summary, and a JSON dump. FillHash maps (plate, row, column)
 * to a destination that carries its source entry and tip, and every output reads it together with
 * the shared Settings and Table. The Mat-returning image methods hand ownership of the Mat to the
 * caller, while the Png variants encode and dispose it themselves. MakeSourceImage takes images
 * made by MakePlateImage and scales them into a row beneath the source plate.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Avalonia.Media;
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed class FiveLayoutFilledPlates
{
    public FiveLayoutSettings Settings { get; set; }

    public FiveLayoutTable Table { get; set; }

    /// <summary>
    /// Key parts are plate index (zero-based, since PlateMap adds 1), row (1-based, since PlateMap
    /// adds 64 to get 'A') and column, in that order. PlateMap sorts on them and MakePlateImage
    /// looks wells up by them.
    /// </summary>
    public Dictionary<Tuple<int, int, int>, FiveLayoutDestination> FillHash { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public int TotalSteps => FillHash.Count;

    public FiveLayoutFilledPlates(FiveLayoutSettings settings, FiveLayoutTable table)
    {
        Settings = settings;
        Table = table;
    }

    /// <summary>
    /// Spreadsheet rows 1 to 5 are header, so the formulas can point at fixed cells: E1 uL/Well, H1
    /// Min uL, E2 FF, H2 Max uL. Data rows start at 6 with columns A Condition through J Note, and
    /// each row's formulas refer to its own row number.
    /// </summary>
    public string PlatingSetup()
    {
        StringBuilder builder = new StringBuilder();
        char tab = '\t';
        builder.Append("Date:" + tab + Settings.TimeStampRand.ToString("d", CultureInfo.CurrentCulture) + tab + tab + "uL/Well:" + tab + Settings.DispenseVolume + tab + tab + "Min uL:" + tab + Settings.MinVolSourceUl + "\r\n");
        builder.Append("Exp:" + tab + Settings.ExpName + tab + tab + "FF:" + tab + Settings.FFactor + tab + tab + "Max uL:" + tab + Settings.MaxVolSourceUl + "\r\n");
        builder.Append("Plates:" + tab + Settings.DestPlates + tab + "\r\n");
        builder.Append(Settings.Signature + tab + tab + tab + "Change Me" + tab + tab + tab + "Enter Count Below\r\n");
        builder.Append("Condition" + tab + "Source Well" + tab + "Dest Wells" + tab + "Cells/Well" + tab + "Cells Total" + tab + "uL Total" + tab + "Cells/uL" + tab + "uL Media" + tab + "uL Cells" + tab + "Note\r\n");
        int row = 6;
        foreach (FiveLayoutPlatingSetupRow item in BuildPlatingSetupRows())
        {
            // Flags the row when its total volume in F exceeds the Max uL held in H2; any row note
            // is appended to this formula's text.
            string note = "=if(F" + row + ">$H$2,\"**Over Volume**\",\"\")";
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                // Quotes in the note are doubled so they stay inside the spreadsheet string
                // literal joined on with &.
                note += "&\" " + item.Note.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
            }

            // Only row 6 holds the literal cells-per-well value and later rows point to D6, so one
            // edit changes every row. Total uL is Min uL plus FF × uL/Well × dest wells, e.g. 20 +
            // 1.1 × 10 × 24 = 284; cells total is uL total × cells/well ÷ uL/well; uL cells is
            // cells total ÷ the 300 in G; uL media is the remainder.
            builder.Append(item.Name + tab + item.Well + tab + FormatDestWells(item.DestWells) + tab + ((row == 6) ? Settings.CellsPerWell.ToString(CultureInfo.InvariantCulture) : $"=D{6}") + tab + "=F" + row + "*D" + row + "/$E$1" + tab + $"=$H$1+($E$2*$E$1*C{row})" + tab + "300" + tab + "=F" + row + "-I" + row + tab + $"=E{row}/G{row}" + tab + note + "\r\n");
            row++;
        }

        // Lists each entry of Table.List whose name parses as a mix percent, which is taken as the
        // G2 share.
        if (Settings.AutoMixes)
        {
            List<FiveLayoutEntry> mixes = Table.List.Where(x => FiveLayoutTable.TryParseMixPercent(x.DisplayName, out _)).ToList();
            if (mixes.Count > 0)
            {
                builder.Append("\r\nAutomated Mixes at Destination\r\n");
                builder.Append("Mix" + tab + "% G2" + tab + "Dest Wells" + tab + "Per Well\r\n");
                foreach (FiveLayoutEntry mix in mixes)
                {
                    FiveLayoutTable.TryParseMixPercent(mix.DisplayName, out int pct);
                    // A percent of 30 prints "70% G1 / 30% G2".
                    builder.Append(mix.DisplayName + tab + pct + tab + mix.DestList.Count + tab + (100 - pct) + "% G1 / " + pct + "% G2\r\n");
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// AbPlateUse picks the full list over the shorter one. Without auto mixes or without both G1
    /// and G2 main sources, each entry becomes one row with its own destination count. Otherwise
    /// mix entries get no row, and their wells are charged to G1 and G2 by share.
    /// </summary>
    private List<FiveLayoutPlatingSetupRow> BuildPlatingSetupRows()
    {
        List<FiveLayoutEntry> needed = Settings.AbPlateUse ? Table.ListFull : Table.List;
        List<FiveLayoutPlatingSetupRow> rows = new List<FiveLayoutPlatingSetupRow>();
        if (!Settings.AutoMixes || !Table.TryFindMainSource("G1", out var g1Source) || !Table.TryFindMainSource("G2", out var g2Source))
        {
            foreach (FiveLayoutEntry entry in needed)
            {
                rows.Add(new FiveLayoutPlatingSetupRow(entry.DisplayName, entry.Well, entry.DestList.Count, ""));
            }

            return rows;
        }

        foreach (FiveLayoutEntry entry in needed)
        {
            if (FiveLayoutTable.TryParseMixPercent(entry.DisplayName, out _))
            {
                continue;
            }

            double wells = entry.DestList.Count;
            string note = "";
            // Example: a 30% mix on 10 wells adds 7 wells to the G1 row and 3 to the G2 row, so
            // counts may be fractional.
            if (entry == g1Source || entry == g2Source)
            {
                foreach (FiveLayoutEntry mix in needed.Where(x => FiveLayoutTable.TryParseMixPercent(x.DisplayName, out _)))
                {
                    FiveLayoutTable.TryParseMixPercent(mix.DisplayName, out int pct);
                    double fraction = entry == g1Source ? (100 - pct) / 100.0 : pct / 100.0;
                    wells += mix.DestList.Count * fraction;
                }

                note = "Includes Auto Mix shares.";
            }

            rows.Add(new FiveLayoutPlatingSetupRow(entry.DisplayName, entry.Well, wells, note));
        }

        return rows;
    }

    /// <summary>
    /// Values within 0.0001 of a whole number print with no decimals (7.0 gives "7"); others keep
    /// up to three (3.33333 gives "3.333").
    /// </summary>
    private static string FormatDestWells(double value)
    {
        return value.ToString(Math.Abs(value - Math.Round(value)) < 0.0001 ? "0" : "0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes one line per filled well, ordered by plate, then row, then column, so the running
    /// counts below follow that order.
    /// </summary>
    public string PlateMap()
    {
        StringBuilder builder = new StringBuilder();
        char tab = '\t';
        builder.Append("### " + Settings.ExpName + " " + Settings.TimeStampRand.ToString() + "  " + Settings.Signature + " ###\r\n");
        builder.Append("Plate" + tab + "PlateIdx" + tab + "Well" + tab + "Well Proper" + tab + "WELL LABEL" + tab + "Well Idx" + tab + "Row" + tab + "Column" + tab + "Name" + tab + "SourceWell" + tab + "Replicate" + tab + "Tip" + tab + "DispenseIdx\r\n");
        Dictionary<string, int> plateCounts = new Dictionary<string, int>();
        Dictionary<string, int> sourceCounts = new Dictionary<string, int>();
        foreach (KeyValuePair<Tuple<int, int, int>, FiveLayoutDestination> item in from k in FillHash
                                                                                   orderby k.Key.Item1, k.Key.Item2, k.Key.Item3
                                                                                   select k)
        {
            string plateNumber = (item.Key.Item1 + 1).ToString(CultureInfo.InvariantCulture);
            string plate = Settings.FullPlateName(item.Key.Item1);
            // Row 1 gives 'A' because 65 is the character code of 'A'.
            char rowLetter = Convert.ToChar(item.Key.Item2 + 64);
            string rowName = rowLetter.ToString();
            int row = item.Key.Item3;
            string well = rowName + row.ToString(CultureInfo.InvariantCulture);
            // Pads the column to two digits, so A1 becomes A01.
            string wellProper = rowName + row.ToString("00", CultureInfo.InvariantCulture);
            string wellLabel = rowName + " - " + row.ToString(CultureInfo.InvariantCulture);
            // Well Idx counts wells within each plate. Replicate counts wells per source display
            // name across all plates, so entries sharing a name share one count.
            plateCounts.TryAdd(plateNumber, 0);
            Dictionary<string, int> plateCounter = plateCounts;
            string key = plateNumber;
            plateCounter[key]++;
            sourceCounts.TryAdd(item.Value.Source.DisplayName, 0);
            Dictionary<string, int> sourceCounter = sourceCounts;
            key = item.Value.Source.DisplayName;
            sourceCounter[key]++;
            // Groups replicates into batches of ActiveTips and cycles through WellsPerAspirate.
            // With 8 tips and 3 wells per aspirate, replicates 1 to 8 give 0, 9 to 16 give 1, 17
            // to 24 give 2 and 25 starts again at 0.
            int dispenseIndex = (int)(Math.Floor((double)(sourceCounts[item.Value.Source.DisplayName] - 1) / (double)Settings.ActiveTips) % (double)Settings.WellsPerAspirate);
            builder.Append(plate + tab + plateNumber + tab + well + tab + wellProper + tab + wellLabel + tab + plateCounts[plateNumber] + tab + rowName + tab + row + tab + item.Value.Source.DisplayName + tab + item.Value.Source.Well + tab + sourceCounts[item.Value.Source.DisplayName] + tab + item.Value.Tip + tab + dispenseIndex + "\r\n");
        }

        return builder.ToString();
    }

    public byte[] MakePlatePreviewPng(int plateIndex, int width, int height)
    {
        using Mat mat = MakePlateImage(plateIndex, width, height);
        Cv2.ImEncode(".png", mat, out var buf);
        return buf;
    }

    /// <summary>
    /// Splits the image into a grid of ColCount by RowCount cells and centres each well at (index +
    /// 0.5) / count of the size. Wells are 88% of the smaller cell side, at least 3 px. For a
    /// 600×400 image with 12 columns and 8 rows, cells are 50 px, wells 44 px and radius 22. Only
    /// wells found in FillHash for this plate are drawn, in their source colour.
    /// </summary>
    public Mat MakePlateImage(int plateIndex, int width, int height)
    {
        Mat mat = new Mat(height, width, MatType.CV_8UC3, Scalar.White);
        // Inset by one pixel so the border falls inside the image.
        Cv2.Rectangle(mat, new Rect(0, 0, Math.Max(1, width - 1), Math.Max(1, height - 1)), Scalar.DarkGray, 1, LineTypes.Link8);
        int wellSize = Math.Max(3, (int)(Math.Min((float)width / (float)Settings.ColCount, (float)height / (float)Settings.RowCount) * 0.88f));
        int radius = Math.Max(2, wellSize / 2);
        for (int i = Settings.ColFirst; i <= Settings.ColLast; i++)
        {
            for (int j = Settings.RowFirst; j <= Settings.RowLast; j++)
            {
                float fractionX = (float)(i - Settings.ColFirst + 0.5f) / (float)Settings.ColCount;
                float fractionY = (float)(j - Settings.RowFirst + 0.5f) / (float)Settings.RowCount;
                int x = (int)((float)width * fractionX);
                int y = (int)((float)height * fractionY);
                if (FillHash.TryGetValue(new Tuple<int, int, int>(plateIndex, j, i), out var value))
                {
                    // OpenCV expects colours as blue, green, red, so Avalonia colours go through
                    // ToBgr.
                    Cv2.Circle(mat, new Point(x, y), radius, ToBgr(value.Source.Color), -1, LineTypes.AntiAlias);
                }
            }
        }

        return mat;
    }

    public byte[] MakeLegendPng(int width, int height)
    {
        using Mat mat = MakeLegend(width, height);
        Cv2.ImEncode(".png", mat, out var buf);
        return buf;
    }

    /// <summary>
    /// Lays names out in columns of 12. An empty table is counted as one entry so that the
    /// divisions below stay nonzero. For example, 5 entries give one column of 5 rows and 30
    /// entries give three columns. The font scale is 0.72 divided by the column count, clamped to
    /// 0.32 to 0.72.
    /// </summary>
    public Mat MakeLegend(int width, int height)
    {
        Mat mat = new Mat(height, width, MatType.CV_8UC3, Scalar.White);
        int index = 0;
        int perColumn = 12;
        int count = Math.Max(1, Table.Count);
        int columns = 1 + count / perColumn;
        int rows = Math.Min(perColumn, count);
        int lineHeight = Math.Max(18, (int)((double)height / (double)rows * 0.92));
        int columnWidth = Math.Max(60, (int)((double)width / (double)columns * 0.92));
        double scale = Math.Clamp(0.72 / columns, 0.32, 0.72);

        foreach (FiveLayoutEntry item in Table)
        {
            int row = index % perColumn;
            int column = index / perColumn;
            int x = 4 + column * columnWidth;
            // Caps the baseline at 6 px above the bottom edge so text stays inside the image.
            int y = Math.Min(height - 6, 18 + row * lineHeight);
            Cv2.PutText(mat, item.DisplayName, new Point(x, y), HersheyFonts.HersheySimplex, scale, ToBgr(item.Color), 2, LineTypes.AntiAlias);
            index++;
        }

        return mat;
    }

    /// <summary>
    /// The source plate takes 57% of the width, and each well cell is a square of that width
    /// divided by the column count. With width 1600 and 12 columns that gives 912 px, cells of 76
    /// px and, for 8 rows, a plate 608 px high. Below it come three settings lines, then the plate
    /// previews in one row.
    /// </summary>
    public Mat MakeSourceImage(int width, int height, IReadOnlyList<Mat> plateImages)
    {
        Mat mat = new Mat(height, width, MatType.CV_8UC3, Scalar.White);
        int sourcePlateActualRows = Settings.SourcePlateActualRows;
        int sourcePlateActualCols = Settings.SourcePlateActualCols;
        int margin = width / 16;
        int top = height / 10;
        int maxPlateWidth = (int)((float)width * 0.57f);
        int plateHeight = Math.Max(1, maxPlateWidth * sourcePlateActualRows / sourcePlateActualCols);
        int maxPlateHeight = Math.Max(1, maxPlateWidth / sourcePlateActualCols);
        Cv2.Rectangle(mat, new Rect(margin, top, maxPlateWidth, plateHeight), Scalar.Black, 1, LineTypes.Link8);

        for (int i = 0; i < sourcePlateActualRows; i++)
        {
            for (int j = 0; j < sourcePlateActualCols; j++)
            {
                string wellPoint = new FiveLayoutWell(i + 1, j + 1).Well;
                // Wells are matched to entries of the full list by well name, ignoring case, and
                // the first match wins.
                FiveLayoutEntry? entry = Table.ListFull.FirstOrDefault(x => string.Equals(x.Well, wellPoint, StringComparison.OrdinalIgnoreCase));
                int cellX = margin + j * maxPlateHeight;
                int cellY = top + i * maxPlateHeight;
                Point point = new Point(cellX + maxPlateHeight / 2, cellY + maxPlateHeight / 2);
                int radius = Math.Max(4, maxPlateHeight / 2 - 5);
                // A matched well gets a lightened fill, a small dot in its true colour and the
                // entry name. Every well gets an outline and its well label drawn in red (BGR 0,
                // 0, 220).
                if (entry != null)
                {
                    Cv2.Circle(mat, point, radius, ToBgr(Lighten(entry.Color, 3f)), -1, LineTypes.AntiAlias);
                    Cv2.Circle(mat, new Point(cellX + maxPlateHeight / 2, cellY + 10), Math.Max(2, maxPlateHeight / 10), ToBgr(entry.Color), -1, LineTypes.AntiAlias);
                    Cv2.PutText(mat, entry.DisplayName, new Point(cellX + 8, cellY + maxPlateHeight / 2), HersheyFonts.HersheySimplex, 0.72, Scalar.Black, 2, LineTypes.AntiAlias);
                }

                Cv2.Circle(mat, point, radius, Scalar.Black, 1, LineTypes.AntiAlias);
                Cv2.PutText(mat, wellPoint, new Point(cellX + maxPlateHeight / 3, cellY + (int)(maxPlateHeight * 0.78)), HersheyFonts.HersheySimplex, 0.45, new Scalar(0.0, 0.0, 220.0), 1, LineTypes.AntiAlias);
            }
        }

        int y = top + plateHeight + 80;
        Cv2.PutText(mat, $"Date: {Settings.TimeStampRand:d}  uL/Well: {Settings.DispenseVolume:0.###}  Min uL: {Settings.MinVolSourceUl:0.###}", new Point(margin, y), HersheyFonts.HersheySimplex, 0.55, new Scalar(90.0, 40.0, 0.0), 1, LineTypes.AntiAlias);
        Cv2.PutText(mat, $"Exp: {Settings.ExpName}  FF: {Settings.FFactor:0.###}  Max uL: {Settings.MaxVolSourceUl:0.###}", new Point(margin, y + 24), HersheyFonts.HersheySimplex, 0.55, new Scalar(90.0, 40.0, 0.0), 1, LineTypes.AntiAlias);
        Cv2.PutText(mat, $"Plates: {Settings.DestPlates}  Signature: {Settings.Signature}", new Point(margin, y + 48), HersheyFonts.HersheySimplex, 0.55, new Scalar(90.0, 40.0, 0.0), 1, LineTypes.AntiAlias);

        if (plateImages.Count > 0)
        {
            int y2 = y + 115;
            // All previews get one shared width, and their heights keep each image's aspect ratio.
            int maxWidth = Math.Max(80, (width - margin * 2) / plateImages.Count - margin);

            for (int k = 0; k < plateImages.Count; k++)
            {
                int previewHeight = Math.Max(1, plateImages[k].Rows * maxWidth / Math.Max(1, plateImages[k].Cols));
                int x = margin + k * (maxWidth + margin);
                // Stops at the first preview that would run past the right edge.
                if (x + maxWidth > width)
                {
                    break;
                }

                // Shrinks a preview that would reach the bottom so it ends 4 px above it.
                if (y2 + previewHeight >= height)
                {
                    previewHeight = Math.Max(1, height - y2 - 4);
                }

                // Labels each preview with its plate number, counting up from DestStartPlate.
                Cv2.PutText(mat, (Settings.DestStartPlate + k).ToString(CultureInfo.InvariantCulture), new Point(x, y2 - 18), HersheyFonts.HersheySimplex, 0.56, new Scalar(0.0, 120.0, 0.0), 1, LineTypes.AntiAlias);
                using Mat resized = new Mat();
                Cv2.Resize(plateImages[k], resized, new OpenCvSharp.Size(maxWidth, previewHeight));
                // A Mat made over a Rect shares the canvas's pixels, so CopyTo paints the preview
                // straight into the result.
                resized.CopyTo(new Mat(mat, new Rect(x, y2, maxWidth, previewHeight)));
            }
        }

        return mat;
    }

    public string Serialize()
    {
        JsonSerializerOptions options = new JsonSerializerOptions
        {
            WriteIndented = true,
            // Each destination points back to its source entry, whose list holds the destination,
            // so repeated objects are written once and then referenced by id.
            ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.Preserve,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };
        // JSON keys must be text, so each (plate, row, column) key is written as "plate,row,column".
        // TotalSteps is left out because it is derived from FillHash.
        return JsonSerializer.Serialize(new { Settings, Table, FillHash = FillHash.ToDictionary(x => string.Join(",", x.Key.Item1, x.Key.Item2, x.Key.Item3), x => x.Value) }, options);
    }

    private static Scalar ToBgr(Color color)
    {
        // Alpha is dropped; OpenCV wants blue, green, red order.
        return new Scalar(color.B, color.G, color.R);
    }

    /// <summary>
    /// Scales each channel and caps it at 235, so a fill never reaches pure white. For example,
    /// (40, 80, 100) × 3 gives (120, 235, 235), and black stays black.
    /// </summary>
    private static Color Lighten(Color color, float multiplier)
    {
        byte r = (byte)Math.Min(235, (int)((float)color.R * multiplier));
        byte g = (byte)Math.Min(235, (int)((float)color.G * multiplier));
        byte b = (byte)Math.Min(235, (int)((float)color.B * multiplier));
        return Color.FromRgb(r, g, b);
    }

}
