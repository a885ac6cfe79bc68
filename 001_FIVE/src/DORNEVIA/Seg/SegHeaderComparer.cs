/*
 * Orders result-table column headers into a fixed layout: known base columns, then per-wavelength
 * region metrics, polarity columns, ACF intensity columns, ACF mask columns, and last anything
 * unrecognised. Compare parses each trimmed header into a HeaderKey and compares its fields in
 * turn, so category outweighs everything else. Parse tries its recognisers in a fixed sequence and
 * takes the first match.
 */
namespace DORNEVIA.Seg;

internal sealed class SegHeaderComparer : IComparer<string>
{
    /// <summary>
    /// Category 0. A header must equal a key after trimming, ignoring case, and its value is its
    /// rank.
    /// </summary>
    private static readonly Dictionary<string, int> BaseHeaderOrder =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["PlateID"] = 0,
            ["PLATE ID"] = 1,
            ["ResultsID"] = 2,
            ["WELL LABEL"] = 3,
            ["ROW"] = 4,
            ["COLUMN"] = 5,
            ["FOV"] = 6,
            ["FOCUS Z POS"] = 7,
            ["IMAGENAME"] = 8,
            ["CROPIMAGENAME"] = 9,
            ["OBJECT ID"] = 10,
            ["CELLSPERFIELD"] = 11,
            ["WELL X UM"] = 12,
            ["WELL Y UM"] = 13,
            ["PLATE X UM"] = 14,
            ["PLATE Y UM"] = 15,
            ["NEARESTNEIGHBOR ID"] = 16,
            ["NEARESTNEIGHBOR DISTANCE UM"] = 17,
            ["KDE 48 UM"] = 18,
            ["KDE 96 UM"] = 19,
            ["SEGMENTATION_ENGINE"] = 20,
            ["IS WATERSHED SPLIT"] = 21,
            ["CLASS NAME"] = 22,
            ["CLASS PROBABILITY"] = 23
        };

    /// <summary>
    /// Region names serve as prefixes of region-metric headers, and their rank orders those headers
    /// after the wavelength.
    /// </summary>
    private static readonly Dictionary<string, int> RegionOrder =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["NUCLEI"] = 0,
            ["COLLAR"] = 1,
            ["CELL"] = 2,
            ["DISTAL"] = 3
        };

    /// <summary>
    /// A metric missing from this table ranks 999, after all listed ones.
    /// </summary>
    private static readonly Dictionary<string, int> RegionMetricOrder =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CENTER OF GRAVITY X"] = 0,
            ["CENTER OF GRAVITY Y"] = 1,
            ["AREA"] = 2,
            ["BOUNDING AREA"] = 3,
            ["MAJOR AXIS"] = 4,
            ["MINOR AXIS"] = 5,
            ["MAJOR MINOR RATIO"] = 6,
            ["MAJOR AXIS ANGLE"] = 7,
            ["GYRATION RADIUS"] = 8,
            ["PERIMETER"] = 9,
            ["EQUIVALENT DIAMETER"] = 10,
            ["COMPACTNESS"] = 11,
            ["FORM FACTOR"] = 12,
            ["SOLIDITY"] = 13,
            ["MEAN RADIUS"] = 14,
            ["MEDIAN RADIUS"] = 15,
            ["TO CELL AREA RATIO"] = 16,
            ["MEAN INTENSITY"] = 20,
            ["TOTAL INTENSITY"] = 21,
            ["AREA PX INTENSITY"] = 22,
            ["MAX INTENSITY"] = 23,
            ["MIN INTENSITY"] = 24,
            ["Q1 INTENSITY"] = 25,
            ["MEDIAN INTENSITY"] = 26,
            ["Q3 INTENSITY"] = 27,
            ["SD INTENSITY"] = 28,
            ["CV INTENSITY"] = 29,
            ["KURTOSIS INTENSITY"] = 30,
            ["ENTROPY INTENSITY"] = 31,
            ["ENERGY INTENSITY"] = 32,
            ["LOW GREY LEVEL RUN EMPHASIS"] = 33,
            ["LOCAL VARIATION"] = 34
        };

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        var hx = Parse(x);
        var hy = Parse(y);

        int c = hx.Category.CompareTo(hy.Category);
        if (c != 0) return c;

        c = hx.BaseOrder.CompareTo(hy.BaseOrder);
        if (c != 0) return c;

        // Wavelengths compare ordinally as text, so WV1000 sorts before WV405, and upper case
        // sorts before lower.
        c = string.Compare(hx.Wavelength, hy.Wavelength, StringComparison.Ordinal);
        if (c != 0) return c;

        c = hx.RegionOrder.CompareTo(hy.RegionOrder);
        if (c != 0) return c;

        c = hx.MetricOrder.CompareTo(hy.MetricOrder);
        if (c != 0) return c;

        c = hx.Index.CompareTo(hy.Index);
        if (c != 0) return c;

        // Headers with identical keys, such as two unrecognised ones, fall back to ordinal order,
        // so 0 results only for equal strings.
        return string.Compare(x, y, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts 'ACF_MASK_' or 'NUCLEI ACF MASK ' followed by an integer; 'NUCLEI ACF MASK 2' gives
    /// index 2.
    /// </summary>
    private static bool TryParseAcfMask(string h, out int index)
    {
        index = -1;
        const string p1 = "ACF_MASK_";
        const string p2 = "NUCLEI ACF MASK ";

        if (h.StartsWith(p1, StringComparison.OrdinalIgnoreCase))
            return int.TryParse(h[p1.Length..], out index);
        if (h.StartsWith(p2, StringComparison.OrdinalIgnoreCase))
            return int.TryParse(h[p2.Length..].Trim(), out index);

        return false;
    }

    private static HeaderKey Parse(string header)
    {
        string h = header.Trim();

        if (BaseHeaderOrder.TryGetValue(h, out int baseOrder))
            return new HeaderKey(0, baseOrder, "", -1, -1, -1);

        // An ACF intensity header begins with "NUCLEI " and ends in a WV token, so it would
        // otherwise parse as a NUCLEI metric; excluding it lets TryParseAcf handle it.
        if (!h.StartsWith("NUCLEI ACF INTENSITY ", StringComparison.OrdinalIgnoreCase)
            && TryParseRegionMetric(h, out var wavelength, out var region, out var metric))
        {
            int ro = RegionOrder.TryGetValue(region, out var r) ? r : 999;
            int mo = RegionMetricOrder.TryGetValue(metric, out var m) ? m : 999;
            return new HeaderKey(1, 0, wavelength, ro, mo, -1);
        }

        // The kind match is case-sensitive: only upper-case kinds rank 0 to 3, carried in the
        // region slot, and others rank 999.
        if (TryParsePolarity(h, out wavelength, out string kind))
        {
            int ko = kind switch
            {
                "MASK" => 0,
                "COLLAR" => 1,
                "CELL" => 2,
                "DISTAL" => 3,
                _ => 999
            };
            return new HeaderKey(2, 0, wavelength, ko, 0, -1);
        }

        if (TryParseAcf(h, out wavelength, out int acfIndex))
            return new HeaderKey(3, 0, wavelength, 0, 0, acfIndex);

        if (TryParseAcfMask(h, out int maskIndex))
            return new HeaderKey(4, 0, "", 0, 0, maskIndex);

        // Unrecognised headers tie on every field, leaving the final ordinal comparison to order
        // them.
        return new HeaderKey(9, 9999, "", 9999, 9999, 9999);
    }

    /// <summary>
    /// For 'CELL MEAN INTENSITY WV488' this gives wavelength 'WV488', region 'CELL' and metric
    /// 'MEAN INTENSITY'. It fails when there is no inner space or the last token does not start
    /// with WV.
    /// </summary>
    private static bool TryParseRegionMetric(string h, out string wavelength, out string region, out string metric)
    {
        wavelength = "";
        region = "";
        metric = "";

        int lastSpace = h.LastIndexOf(' ');
        if (lastSpace <= 0 || lastSpace >= h.Length - 1)
            return false;

        string wv = h[(lastSpace + 1)..];
        if (!wv.StartsWith("WV", StringComparison.OrdinalIgnoreCase))
            return false;

        wavelength = wv;
        string left = h[..lastSpace];

        // Region is set to the dictionary key, so a lower-case header still finds its rank. No
        // region name plus a space begins another, so at most one matches.
        foreach (string r in RegionOrder.Keys)
        {
            if (left.StartsWith(r + " ", StringComparison.OrdinalIgnoreCase))
            {
                region = r;
                metric = left[(r.Length + 1)..].Trim();
                return true;
            }
        }

        return false;
    }

    private static bool TryParsePolarity(string h, out string wavelength, out string kind)
    {
        const string polaritySuffix = "_POLARITY";
        wavelength = "";
        kind = "";

        if (!h.EndsWith(polaritySuffix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The first underscore splits wavelength from kind, so 'WV405_MASK_POLARITY' gives 'WV405'
        // and 'MASK'. The bound rejects 'X_POLARITY', whose only underscore belongs to the suffix.
        int us = h.IndexOf('_');
        if (us <= 0 || us >= h.Length - polaritySuffix.Length) return false;

        wavelength = h[..us];
        kind = h[(us + 1)..^polaritySuffix.Length];
        return true;
    }

    private static bool TryParseAcf(string h, out string wavelength, out int index)
    {
        const string acfPrefix = "NUCLEI ACF INTENSITY ";
        wavelength = "";
        index = -1;

        // For 'WV405_ACF_INT_3' the wavelength is the text before the first underscore and the
        // index the text after the last one.
        if (h.Contains("_ACF_INT_", StringComparison.OrdinalIgnoreCase))
        {
            int us = h.IndexOf('_');
            if (us <= 0) return false;

            wavelength = h[..us];
            int last = h.LastIndexOf('_');
            if (last < 0 || last >= h.Length - 1) return false;

            return int.TryParse(h[(last + 1)..], out index);
        }

        // For 'NUCLEI ACF INTENSITY 3 WV405' the index lies between the prefix and ' WV', and the
        // wavelength is the text after ' WV', here '405', without the WV.
        if (h.StartsWith(acfPrefix, StringComparison.OrdinalIgnoreCase))
        {
            int wvPos = h.IndexOf(" WV", acfPrefix.Length, StringComparison.OrdinalIgnoreCase);
            if (wvPos < 0) return false;

            wavelength = h[(wvPos + " WV".Length)..].Trim();

            return int.TryParse(h[acfPrefix.Length..wvPos].Trim(), out index);
        }

        return false;
    }

    private readonly record struct HeaderKey(
        int Category,
        int BaseOrder,
        string Wavelength,
        int RegionOrder,
        int MetricOrder,
        int Index);
}
