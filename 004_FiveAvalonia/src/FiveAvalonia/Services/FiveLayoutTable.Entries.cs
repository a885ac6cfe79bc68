/*
 * Models layout sources and the destination wells they dispense into. FiveLayoutEntry normalizes
 * its name and well and picks a random display colour kept apart from colours already used.
 * AddDest records each FiveLayoutDestination it creates, and each destination points back to it.
 * The two balance checks count this entry's destinations on one plate in the top and bottom
 * halves, using FiveLayoutTable.IsTopHalf, then add a proposed batch to the half the new row falls
 * in.
 */
using Avalonia.Media;

namespace FiveAvalonia.Services;

public sealed class FiveLayoutDestination
{
    /// <summary>
    /// B holds the same tuple passed to the constructor, alongside its unpacked Plate, Row and Col.
    /// </summary>
    public Tuple<int, int, int> B { get; }

    public int Plate { get; }

    public int Row { get; }

    public int Col { get; }

    public int Tip { get; }

    public float Volume { get; }

    public FiveLayoutEntry Source { get; }

    public FiveLayoutDestination(Tuple<int, int, int> plateRowCol, int tip, float volume, FiveLayoutEntry source)
    {
        Plate = plateRowCol.Item1;
        Row = plateRowCol.Item2;
        Col = plateRowCol.Item3;
        B = plateRowCol;
        Tip = tip;
        Volume = volume;
        Source = source;
    }
}

public sealed class FiveLayoutEntry
{
    public string Name { get; set; } = "";

    public string Well { get; set; } = "";

    public bool Main { get; private set; } = true;

    public float RelativeRepresentation { get; set; }

    public int Instances { get; set; }

    public List<FiveLayoutDestination> DestList { get; } = [];

    public Color Color { get; private set; } = Colors.Gray;

    internal FiveLayoutSettings? SourceLastSettings { get; set; }

    public string DisplayName => Name;

    /// <summary>
    /// SourceRow and SourceCol split Well after its first character, so both throw if Well is
    /// empty.
    /// </summary>
    public string SourceRow => Well.Substring(0, 1);

    public string SourceCol => Well.Substring(1);

    public override string ToString()
    {
        return DisplayName;
    }

    public void NormalizeName()
    {
        Name = (Name ?? "").Trim();
        Well = (Well ?? "").Trim().ToUpperInvariant();
        Main = true;

        // A leading underscore marks a non-main entry: "_Buffer" becomes "Buffer" with Main false.
        if (Name.StartsWith("_", StringComparison.Ordinal))
        {
            Name = Name.Substring(1);
            Main = false;
        }
    }

    public void AssignColor(Random? random, List<Color> colorsUsed)
    {
        // Only entries still gray get a colour, and only when a Random is given, so an assigned
        // colour is never replaced.
        if (!Color.Equals(Colors.Gray) || random == null)
        {
            return;
        }

        Color color;
        var attempt = 0;
        do
        {
            // Each channel stays at 231 or below. The loop retries until the candidate is at least
            // 150 in RGB distance from every used colour, and after about a hundred retries it
            // keeps the last candidate anyway.
            color = Color.FromRgb((byte)random.Next(232), (byte)random.Next(232), (byte)random.Next(232));
        } while (attempt++ <= 100 && ClosestColorDistance(color, colorsUsed) < 150f);

        Color = color;
        // Appending to the shared list makes later entries avoid this colour too.
        colorsUsed.Add(color);
    }

    public FiveLayoutDestination AddDest(Tuple<int, int, int> plateRowCol, int tip, float volume)
    {
        var destination = new FiveLayoutDestination(plateRowCol, tip, volume, this);
        DestList.Add(destination);
        return destination;
    }

    /// <summary>
    /// Returns the top/bottom difference on the plate as if ActiveTips destinations were added at
    /// row. For example, 3 top and 1 bottom with 2 tips added to a bottom row gives |3 - 3| = 0.
    /// </summary>
    public int TopBottomImbalanceAfter(int plate, int row, FiveLayoutSettings settings)
    {
        var top = DestList.Count(x => x.Plate == plate && FiveLayoutTable.IsTopHalf(x.Row, settings));
        var bottom = DestList.Count(x => x.Plate == plate && !FiveLayoutTable.IsTopHalf(x.Row, settings));
        if (FiveLayoutTable.IsTopHalf(row, settings))
        {
            top += settings.ActiveTips;
        }
        else
        {
            bottom += settings.ActiveTips;
        }

        return Math.Abs(top - bottom);
    }

    public bool WouldImbalanceRows(int plate, int row, FiveLayoutSettings settings, int addedCount)
    {
        // With fewer than two destinations, counted across all plates, or a single-row layout, no
        // addition counts as imbalancing.
        if (DestList.Count < 2 || settings.RowCount < 2)
        {
            return false;
        }

        var top = DestList.Count(x => x.Plate == plate && FiveLayoutTable.IsTopHalf(x.Row, settings));
        var bottom = DestList.Count(x => x.Plate == plate && !FiveLayoutTable.IsTopHalf(x.Row, settings));
        if (FiveLayoutTable.IsTopHalf(row, settings))
        {
            top += addedCount;
        }
        else
        {
            bottom += addedCount;
        }

        // The allowed difference is the larger of the tip count and the batch size. For example,
        // with 8 tips, 4 top and 0 bottom, adding 8 to the top gives 12 > 8, so the result is
        // true.
        return Math.Abs(top - bottom) > Math.Max(settings.ActiveTips, addedCount);
    }

    private static float ClosestColorDistance(Color color, IReadOnlyList<Color> colorsUsed)
    {
        // An empty list returns MaxValue, so the first colour is always accepted.
        if (colorsUsed.Count == 0)
        {
            return float.MaxValue;
        }

        var min = double.MaxValue;
        foreach (var used in colorsUsed)
        {
            // Euclidean distance in RGB space, keeping the nearest used colour.
            var dr = Math.Pow(used.R - color.R, 2);
            var dg = Math.Pow(used.G - color.G, 2);
            var db = Math.Pow(used.B - color.B, 2);
            min = Math.Min(min, Math.Sqrt(dr + dg + db));
        }

        return (float)min;
    }
}
