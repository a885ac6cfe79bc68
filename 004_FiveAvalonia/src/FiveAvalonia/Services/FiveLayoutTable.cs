/*
 * Lays out sample entries across destination plates and turns the layout into a liquid-handler
 * script, a G1/G2 mix plan and text stats. Entries are added through Add, which sets their name
 * and color and keeps every entry in ListFull and only the Main ones in List. FillPlates must run
 * before Script, Stats or the mix plan, because those read each entry's DestList and the Signature
 * and timestamp that FillPlates writes. Placement works in blocks of ActiveTips adjacent wells in
 * one row, and the shared FillPlates result tracks which wells are taken. Mix entries named MixNN
 * can be split into G1 and G2 dispenses instead of being dispensed as their own source.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FiveAvalonia.Services;

public sealed class FiveLayoutTable : System.Collections.Generic.IEnumerable<FiveLayoutEntry>
{
    /// <summary>
    /// Every entry's AssignColor receives this same list, so color choice can take earlier entries'
    /// colors into account.
    /// </summary>
    private readonly List<Color> _colorsUsed = new();
    /// <summary>
    /// Used only for random tie-breaks in BuildTopBottomQuotas; FillPlates takes its own Random for
    /// everything else.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// The settings object whose DestPlates the last FillPlates raised for the AB plate, plus the
    /// raised value, so a repeat call can take the extra plate back off.
    /// </summary>
    private FiveLayoutSettings? _abPlateSettings;
    private int _abPlateDestPlates;

    /// <summary>
    /// Main entries only; these are what the table enumerates and what regular plates, Stats and
    /// the mix plan use.
    /// </summary>
    public List<FiveLayoutEntry> List { get; } = new();
    /// <summary>
    /// Every entry accepted by Add, main or not; destinations are cleared over this list and the AB
    /// plate draws from it.
    /// </summary>
    public List<FiveLayoutEntry> ListFull { get; } = new();

    public FiveLayoutTable(Random random)
    {
        _random = random;
    }

    public FiveLayoutSettings? LastSettings { get; private set; }

    public int Count => List.Count;

    public float RelativeRepresentationSum => List.Sum(x => x.RelativeRepresentation);

    public int InstancesTotalCount => List.Sum(x => x.Instances);

    /// <summary>
    /// Entries named MixHL or MixLH are dropped before a color is spent on them or they reach
    /// either list.
    /// </summary>
    public void Add(FiveLayoutEntry entry)
    {
        entry.NormalizeName();
        if (IsDeprecatedMixName(entry.DisplayName))
            return;
        entry.AssignColor(_random, _colorsUsed);
        ListFull.Add(entry);
        if (entry.Main)
            List.Add(entry);
    }

    public FiveLayoutFilledPlates FillPlates(FiveLayoutSettings settings, Random random)
    {
        // Undoes the AB-plate increment from the previous call: a first call with DestPlates 3
        // leaves 4 and records 4, so a second call with the same object sees 4 and drops back to
        // 3. If the caller has since changed DestPlates, no decrement happens.
        if (ReferenceEquals(settings, _abPlateSettings) && settings.DestPlates == _abPlateDestPlates)
            settings.DestPlates--;
        _abPlateSettings = null;
        LastSettings = settings;
        // Destinations are cleared on every entry in ListFull, so entries that were main before
        // are also left without stale wells.
        ClearDestinations();
        var filled = new FiveLayoutFilledPlates(settings, this);
        settings.Signature = settings.CreateSignature(random);
        settings.TimeStampRand = DateTime.Now;
        // The planner is sized by block count, since one volume is drawn per placed block and not
        // per well.
        var estimatedSteps = EstimateDispenseStepCount(settings);
        var volumePlanner = BalancedVolumePlanner.Create(settings, estimatedSteps, random);

        int plates = settings.DestPlates;
        for (int p = 0; p < plates; p++)
        {
            // With randomized placement, RandEmpties wells are held back from the instance count
            // so that many wells stay empty.
            var selectableWells = settings.RandomizeOrdered
                ? settings.WellsPerPlate - settings.RandEmpties
                : settings.WellsPerPlate;
            // Instances are recomputed for each plate, so the random correction in SetInstances
            // can differ from plate to plate.
            SetInstances(selectableWells, settings.ActiveTips, random);
            // The ordered cursor starts one row above RowFirst because TryFindOrderedPlacement
            // advances the row before testing it; it carries on across all entries of this plate.
            int orderedRow = settings.RowFirst - 1;
            int orderedCol = settings.ColFirst;
            IReadOnlyDictionary<FiveLayoutEntry, FiveLayoutTopBottomQuota> topBottomQuotas = settings.BalanceReplicatesTopBottom
                ? BuildTopBottomQuotas(settings)
                : new Dictionary<FiveLayoutEntry, FiveLayoutTopBottomQuota>();

            foreach (var entry in this)
            {
                // Integer division: instances left over past a whole multiple of ActiveTips get no
                // block.
                int replicateBlocks = entry.Instances / settings.ActiveTips;
                for (int b = 0; b < replicateBlocks; b++)
                {
                    // A block with no room is skipped, and no volume is drawn from the planner for
                    // it.
                    if (!TryFindPlacement(filled, entry, settings, p, topBottomQuotas, ref orderedRow, ref orderedCol, out int row, out int col, random))
                        continue;
                    float volume = volumePlanner.Next();
                    AddDestinations(filled, entry, settings, p, row, col, volume);
                }
            }
        }

        if (settings.AbPlateUse)
        {
            // The AB plate takes the index right after the regular plates, for example index 3
            // when there are three regular plates.
            int abPlate = plates;
            // This changes the settings object itself; calling FillPlates again with the same
            // settings first takes this extra plate back off.
            settings.DestPlates++;
            _abPlateSettings = settings;
            _abPlateDestPlates = settings.DestPlates;
            int orderedRow = settings.RowFirst - 1;
            int orderedCol = settings.AbPlateStartCol;
            foreach (var entry in ListFull)
            {
                // Every entry in ListFull, main or not, gets AbPlateReps / ActiveTips blocks, for
                // example 8 / 4 = 2 blocks, or 6 / 4 = 1.
                int replicateBlocks = settings.AbPlateReps / settings.ActiveTips;
                for (int b = 0; b < replicateBlocks; b++)
                {
                    // The AB plate is always filled in order from AbPlateStartCol, even when
                    // regular plates are randomized.
                    if (!TryFindOrderedPlacement(filled, settings, abPlate, ref orderedRow, ref orderedCol, out int row, out int col))
                        continue;
                    float volume = volumePlanner.Next();
                    AddDestinations(filled, entry, settings, abPlate, row, col, volume);
                }
            }
        }

        return filled;
    }

    public string Stats
    {
        get
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(InstancesTotalCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Total\r\n");
            foreach (var entry in List)
            {
                // Each entry line shows its instance count and the average zero-based plate index,
                // row and column of its destination wells.
                builder.Append(entry.DisplayName + ": " + entry.Instances.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (plt,row,col) ");
                if (entry.DestList.Count == 0)
                {
                    builder.Append("(none)\r\n");
                    continue;
                }
                builder.Append("(" + entry.DestList.Average(x => x.Plate).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", ");
                builder.Append(entry.DestList.Average(x => x.Row).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", ");
                builder.Append(entry.DestList.Average(x => x.Col).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")\r\n");
            }
            AppendTopBottomBalanceStats(builder);
            return builder.ToString();
        }
    }

    private void AppendTopBottomBalanceStats(System.Text.StringBuilder builder)
    {
        // Needs a previous FillPlates (LastSettings) and at least one placed main entry; otherwise
        // no balance section is written.
        if (LastSettings == null || !List.Any(x => x.DestList.Count > 0))
            return;

        bool balanced = true;
        // Top and bottom well counts on a plate may differ by up to one block's width before the
        // header shows "!" instead of "✓".
        var tolerance = Math.Max(1, LastSettings.ActiveTips);
        var lines = new List<string>();
        foreach (var entry in List.Where(x => x.DestList.Count > 0))
        {
            var platePieces = new List<string>();
            foreach (var plate in entry.DestList.Select(x => x.Plate).Distinct().OrderBy(x => x))
            {
                int top = entry.DestList.Count(x => x.Plate == plate && IsTopHalf(x.Row, LastSettings));
                int bottom = entry.DestList.Count(x => x.Plate == plate && !IsTopHalf(x.Row, LastSettings));
                if (Math.Abs(top - bottom) > tolerance)
                    balanced = false;
                // Plate indices are zero-based internally; adding DestStartPlate gives the number
                // shown, for example index 0 with DestStartPlate 1 shows P1.
                int displayPlate = LastSettings.DestStartPlate + plate;
                platePieces.Add($"P{displayPlate.ToString(CultureInfo.InvariantCulture)} {top.ToString(CultureInfo.InvariantCulture)}/{bottom.ToString(CultureInfo.InvariantCulture)}");
            }
            if (platePieces.Count > 0)
                lines.Add($"{entry.DisplayName} {string.Join(" ", platePieces)}");
        }
        if (lines.Count == 0)
            return;

        builder.AppendLine();
        builder.AppendLine($"Top/Bottom Balance {(balanced ? "✓" : "!")}");
        foreach (var line in lines)
            builder.AppendLine(line);
    }

    public string Script(FiveLayoutSettings settings)
    {
        int loopId = 1;
        bool tipUnload = false;
        // Tips are taken from the right end of the last rack row, for example TipsMaxCols 12 and
        // ActiveTips 4 start at column 9.
        int startCol = 1 + settings.TipsMaxCols - settings.ActiveTips;
        int startRow = settings.TipsMaxRows;
        int endCol = startCol;
        int endRow = startRow;
        // Each group is one source and uses one tip load; with AutoMixes on, mix wells come
        // through as extra G1 and G2 steps.
        var scriptGroups = BuildScriptStepGroups(settings);

        var builder = new System.Text.StringBuilder();
        builder.Append(
"'" + settings.ExpName + "\r\n" +
"'Sig: " + settings.Signature + "\r\n" +
"'Timestamp: " + settings.TimeStampRand.ToString() + "\r\n\r\n" +
(settings.AutoMixes ? "'Auto Mixes: numeric Mix## rows are dispensed from G1/G2 at the destination.\r\n\r\n" : "") +
"option explicit\r\n" +
"\r\n" +
"'''Important > Make sure to use the 384-well Offset Plate with all these plates'''\r\n" +
"\r\n" +
"dim TipUnload\r\n" +
"dim TipLoad\r\n" +
"dim SourceRow\r\n" +
"dim SourceCol\r\n" +
"dim Plate\r\n" +
"dim Row\r\n" +
"dim Col\r\n" +
"dim VolAspirate\r\n" +
"dim VolDispense\r\n" +
"dim NumDispensesPerAspirate\r\n" +
"dim tipStartCol\r\n" +
"dim tipStartRow\r\n" +
"dim tipEndCol\r\n" +
"dim tipEndRow\r\n" +
"dim breakOut\r\n" +
"breakOut = False\r\n" +
"\r\n" +
"Select case loopv\r\n");

        foreach (var sourceGroup in scriptGroups)
        {
            var entry = sourceGroup.Source;
            bool tipLoad = true;
            int destinationIndex = -1;
            // Only the tip-0 destination of each block becomes a case, because one case moves the
            // whole ActiveTips-wide head across the block.
            var sourceDestinations = sourceGroup.Steps.Where(x => x.Destination.Tip == 0).ToList();
            foreach (var step in sourceDestinations)
            {
                destinationIndex++;
                // Dispenses per aspirate are capped by both settings and by the steps left; with a
                // limit of 3 and five steps the cases get 3, 3, 3, 2 and 1.
                int wellsPerAspirate = Math.Min(settings.WellsPerAspirateMax, settings.WellsPerAspirate);
                wellsPerAspirate = Math.Min(wellsPerAspirate, sourceDestinations.Count - destinationIndex);
                float volume = step.Volume;
                // The aspirate volume is the sum of the dispense volumes in the window that starts
                // at this step.
                float aspirateVolume = sourceDestinations.Skip(destinationIndex).Take(wellsPerAspirate).Sum(x => x.Volume);

                FiveLayoutPlateHelper.Convert12To96(entry.SourceRow, entry.SourceCol, settings.ConvertScriptSource12To96, out string sourceRow, out int sourceCol);

                // Every emitted step gets the next loopv number, counting up across all groups.
                builder.Append("  case " + loopId++ + "\r\n");
                if (!string.IsNullOrWhiteSpace(step.Note))
                    builder.Append($"     '{step.Note}\r\n");
                // C# writes the booleans as True or False, which the script reads as its own
                // boolean literals.
                builder.Append($"     SourceRow = \"{sourceRow}\" : SourceCol = {sourceCol} : Plate = {step.Destination.Plate} : Row = {step.Destination.Row} : Col = {step.Destination.Col} : TipLoad = {tipLoad} : TipUnload = {tipUnload} \r\n");
                builder.Append($"     VolAspirate = {FormatVolume(aspirateVolume)} : VolDispense = {FormatVolume(volume)} : NumDispensesPerAspirate = {wellsPerAspirate} \r\n");
                builder.Append($"     tipStartCol = {startCol} : tipStartRow = {startRow} : tipEndCol = {endCol} : tipEndRow = {endRow} \r\n");
                // After a case that unloads tips, the end position moves to the current pickup
                // spot, so the next unload names the tips loaded for this group.
                if (tipUnload)
                {
                    endCol = startCol;
                    endRow = startRow;
                }
                tipLoad = false;
                tipUnload = false;
            }
            // The first case of the next group unloads the tips used here, and the next pickup
            // shifts one head width left.
            tipUnload = true;
            startCol -= settings.ActiveTips;
            // On running off the left edge the pickup wraps to the right end of the row above, for
            // example with ActiveTips 4 the column goes 9, 5, 1, then back to 9 one row higher.
            if (startCol < 1)
            {
                startCol = 13 - settings.ActiveTips;
                startRow--;
            }
        }

        builder.Append(
"  case Else\r\n" +
"     breakOut = True\r\n" +
"End select\r\n" +
"\r\n" +
"Extend \"TipLoad\",TipLoad\r\n" +
"Extend \"TipUnload\",TipUnload\r\n" +
"Extend \"SourceRow\",SourceRow\r\n" +
"Extend \"SourceCol\",SourceCol\r\n" +
"Extend \"Plate\",Plate\r\n" +
"Extend \"Row\",Row\r\n" +
"Extend \"Col\",Col\r\n" +
"Extend \"VolAspirate\",VolAspirate\r\n" +
"Extend \"VolDispense\",VolDispense\r\n" +
"Extend \"NumDispensesPerAspirate\",NumDispensesPerAspirate\r\n" +
"Extend \"breakOut\",breakOut\r\n" +
"Extend \"tipStartCol\",tipStartCol\r\n" +
"Extend \"tipStartRow\",tipStartRow\r\n" +
"Extend \"tipEndCol\",tipEndCol\r\n" +
"Extend \"tipEndRow\",tipEndRow\r\n");
        return builder.ToString();
    }

    public string BuildMixPlan(FiveLayoutSettings settings)
    {
        // Returns an empty string when AutoMixes is off, when G1 or G2 is not a main entry, or
        // when no main entry has a MixNN name with destinations.
        if (!settings.AutoMixes)
            return "";

        if (!TryFindMainSource("G1", out var sourceOne) || !TryFindMainSource("G2", out var sourceTwo))
            return "";

        var rows = BuildMixPlanRows(settings, sourceOne!, sourceTwo!);

        if (rows.Count == 0)
            return "";

        var builder = new System.Text.StringBuilder();
        char tab = '\t';
        // Tab-separated with CRLF line ends: one header line, then one line per mix destination
        // well.
        builder.Append("Mix" + tab + "Percent G2" + tab + "Plate" + tab + "Well" + tab + "G1 Source" + tab + "G1 uL" + tab + "G2 Source" + tab + "G2 uL" + tab + "Total uL\r\n");
        foreach (var row in rows)
        {
            builder.Append(row.MixName + tab +
                row.PercentG2 + tab +
                row.Plate + tab +
                row.Well + tab +
                row.G1SourceWell + tab +
                FormatVolume(row.G1VolumeUl) + tab +
                row.G2SourceWell + tab +
                FormatVolume(row.G2VolumeUl) + tab +
                FormatVolume(row.TotalVolumeUl) + "\r\n");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Unlike BuildMixPlan this always returns a document; the rows are empty unless AutoMixes is
    /// on and both sources exist, and missing sources fall back to the names G1 and G2 with an
    /// empty well.
    /// </summary>
    public FiveLayoutMixPlanDocument BuildMixPlanDocument(FiveLayoutSettings settings)
    {
        FiveLayoutEntry? sourceOne = null;
        FiveLayoutEntry? sourceTwo = null;
        TryFindMainSource("G1", out sourceOne);
        TryFindMainSource("G2", out sourceTwo);

        var rows = settings.AutoMixes && sourceOne != null && sourceTwo != null
            ? BuildMixPlanRows(settings, sourceOne, sourceTwo)
            : new List<FiveLayoutMixPlanRow>();

        return new FiveLayoutMixPlanDocument(
            settings.ExpName,
            settings.Signature,
            settings.TimeStampRand,
            settings.AutoMixes,
            sourceOne?.DisplayName ?? "G1",
            sourceOne?.Well ?? "",
            sourceTwo?.DisplayName ?? "G2",
            sourceTwo?.Well ?? "",
            rows);
    }

    /// <summary>
    /// Only main entries with a valid MixNN name are read, and each destination well gives one row.
    /// </summary>
    private List<FiveLayoutMixPlanRow> BuildMixPlanRows(FiveLayoutSettings settings, FiveLayoutEntry g1, FiveLayoutEntry g2)
    {
        var rows = new List<FiveLayoutMixPlanRow>();
        foreach (var mix in List.Where(x => TryParseMixPercent(x.DisplayName, out _)))
        {
            TryParseMixPercent(mix.DisplayName, out int percentG2);
            foreach (var destination in mix.DestList)
            {
                string well = new FiveLayoutWell(destination.Row, destination.Col).Well;
                // The well volume is split by the percent in the name: Mix25 with 20 uL gives 15
                // uL of G1 and 5 uL of G2.
                float g1Volume = destination.Volume * (100 - percentG2) / 100f;
                float g2Volume = destination.Volume * percentG2 / 100f;
                rows.Add(new FiveLayoutMixPlanRow(
                    mix.DisplayName,
                    percentG2,
                    settings.FullPlateName(destination.Plate),
                    destination.Plate,
                    well,
                    destination.Row,
                    destination.Col,
                    destination.Volume,
                    g1.DisplayName,
                    g1.Well,
                    g1Volume,
                    g2.DisplayName,
                    g2.Well,
                    g2Volume));
            }
        }
        return rows;
    }

    private List<FiveLayoutScriptStepGroup> BuildScriptStepGroups(FiveLayoutSettings settings)
    {
        // With an AB plate, non-main entries are scripted too, since they have AB plate
        // destinations.
        var entries = settings.AbPlateUse ? ListFull : List;
        var groups = entries
            .Where(source => !settings.AutoMixes || !TryParseMixPercent(source.DisplayName, out _))
            .Select(source => new FiveLayoutScriptStepGroup(source))
            .ToList();
        var groupByEntry = groups.ToDictionary(x => x.Source, x => x);

        foreach (var entry in entries)
        {
            if (settings.AutoMixes && TryParseMixPercent(entry.DisplayName, out _))
                continue;
            foreach (var destination in entry.DestList)
                groupByEntry[entry].Steps.Add(new FiveLayoutScriptStep(destination, destination.Volume, ""));
        }

        // Mix wells are scripted only if G1 and G2 are both main entries with groups; otherwise
        // those wells get no steps at all.
        if (settings.AutoMixes
            && TryFindMainSource("G1", out var g1)
            && TryFindMainSource("G2", out var g2)
            && groupByEntry.TryGetValue(g1!, out var g1Group)
            && groupByEntry.TryGetValue(g2!, out var g2Group))
        {
            foreach (var mix in entries.Where(x => TryParseMixPercent(x.DisplayName, out _)))
            {
                TryParseMixPercent(mix.DisplayName, out int percentG2);
                foreach (var destination in mix.DestList)
                {
                    float g1Volume = destination.Volume * (100 - percentG2) / 100f;
                    float g2Volume = destination.Volume * percentG2 / 100f;
                    // Zero portions are skipped, so Mix0 adds no G2 step and Mix100 adds no G1
                    // step; each step carries a note that Script writes as a script comment.
                    if (g1Volume > 0)
                        g1Group.Steps.Add(new FiveLayoutScriptStep(destination, g1Volume, $"{mix.DisplayName}: {100 - percentG2}% G1 into destination"));
                    if (g2Volume > 0)
                        g2Group.Steps.Add(new FiveLayoutScriptStep(destination, g2Volume, $"{mix.DisplayName}: {percentG2}% G2 into destination"));
                }
            }
        }

        // Groups with no steps are dropped so that no tip load is spent on them.
        return groups.Where(x => x.Steps.Count > 0).ToList();
    }

    /// <summary>
    /// Finds the first main entry whose name matches, ignoring case; non-main entries are never
    /// returned.
    /// </summary>
    internal bool TryFindMainSource(string name, out FiveLayoutEntry? source)
    {
        source = List.FirstOrDefault(x => string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        return source != null;
    }

    /// <summary>
    /// Matches any trimmed name that starts with Mix, including names such as MixHL that
    /// TryParseMixPercent rejects.
    /// </summary>
    public static bool IsMixName(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && name.Trim().StartsWith("Mix", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDeprecatedMixName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var trimmed = name.Trim();
        return trimmed.Equals("MixHL", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("MixLH", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The whole trimmed name must be Mix followed by one to three digits, ignoring case, with a
    /// value from 0 to 100: mix050 gives 50, while Mix150 and Mix1000 return false. After a failed
    /// range check percentG2 may still hold the parsed number, so callers go by the return value.
    /// </summary>
    public static bool TryParseMixPercent(string name, out int percentG2)
    {
        percentG2 = 0;
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var match = Regex.Match(name.Trim(), @"^Mix(?<pct>\d{1,3})$", RegexOptions.IgnoreCase);
        return match.Success
            && int.TryParse(match.Groups["pct"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out percentG2)
            && percentG2 >= 0 && percentG2 <= 100;
    }

    /// <summary>
    /// Invariant culture with at most three decimals, for example 2.5 gives "2.5" and 1.23456 gives
    /// "1.235".
    /// </summary>
    private static string FormatVolume(float volume)
    {
        return volume.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Enumeration yields only main entries (List), which is what the per-plate loop in FillPlates
    /// walks.
    /// </summary>
    public System.Collections.Generic.IEnumerator<FiveLayoutEntry> GetEnumerator() => List.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private void ClearDestinations()
    {
        foreach (var entry in ListFull)
            entry.DestList.Clear();
    }

    /// <summary>
    /// Mirrors FillPlates' block count so the volume planner knows how many draws to expect: 384
    /// wells with 10 held empty and 4 tips give 374, rounded down to 372, so 93 blocks per plate
    /// times DestPlates, plus the AB plate blocks.
    /// </summary>
    private int EstimateDispenseStepCount(FiveLayoutSettings settings)
    {
        int viableWells = settings.RandomizeOrdered
            ? settings.WellsPerPlate - settings.RandEmpties
            : settings.WellsPerPlate;
        viableWells = Math.Max(0, settings.ActiveTips * (int)Math.Floor(viableWells / (double)settings.ActiveTips));
        int replicateStepsPerPlate = settings.ActiveTips <= 0
            ? 0
            : viableWells / settings.ActiveTips * settings.DestPlates;
        int abSteps = settings.AbPlateUse && settings.ActiveTips > 0
            ? ListFull.Count * (settings.AbPlateReps / settings.ActiveTips)
            : 0;
        return replicateStepsPerPlate + abSteps;
    }

    /// <summary>
    /// Shares the rounded-down well count among main entries by RelativeRepresentation in whole
    /// blocks of activeTips; a non-positive weight counts as 1 for that entry, and a non-positive
    /// total falls back to the entry count.
    /// </summary>
    private void SetInstances(int totalWells, int activeTips, Random random)
    {
        if (Count == 0 || activeTips <= 0)
            return;

        totalWells = activeTips * (int)Math.Floor(totalWells / (double)activeTips);
        float sum = RelativeRepresentationSum;
        if (sum <= 0)
            sum = Count;

        foreach (var entry in List)
        {
            float rel = entry.RelativeRepresentation <= 0 ? 1f : entry.RelativeRepresentation;
            // With 96 wells and 4 tips, weights 1, 1 and 2 give 24, 24 and 48 wells; five equal
            // entries each round 4.8 blocks up to 5, giving 100 wells.
            entry.Instances = activeTips * (int)Math.Round(totalWells * rel / (sum * activeTips), MidpointRounding.AwayFromZero);
        }

        // Random main entries then gain or lose one block at a time until the total matches; in
        // the five-entry case one entry drops to 16 wells, bringing the total to 96.
        while (InstancesTotalCount != totalWells)
        {
            var entry = List[random.Next(0, Count)];
            if (InstancesTotalCount > totalWells)
                entry.Instances = Math.Max(0, entry.Instances - activeTips);
            else
                entry.Instances += activeTips;
        }
    }

    /// <summary>
    /// Splits each main entry's blocks into top-half and bottom-half targets in proportion to the
    /// free block positions in each half, using a largest-remainder rounding so that the total top
    /// target matches a plate-wide figure.
    /// </summary>
    private Dictionary<FiveLayoutEntry, FiveLayoutTopBottomQuota> BuildTopBottomQuotas(FiveLayoutSettings settings)
    {
        var quotas = new Dictionary<FiveLayoutEntry, FiveLayoutTopBottomQuota>();
        int span = Math.Max(1, settings.ActiveTips);
        int topCandidates = CountCandidateBlocks(settings, true);
        int bottomCandidates = CountCandidateBlocks(settings, false);
        int totalCandidates = topCandidates + bottomCandidates;
        if (totalCandidates <= 0)
            return quotas;

        var plans = new List<FiveLayoutTopBottomQuotaPlan>();
        foreach (var entry in List)
        {
            int blocks = Math.Max(0, entry.Instances / span);
            double exactTopBlocks = blocks * (double)topCandidates / totalCandidates;
            plans.Add(new FiveLayoutTopBottomQuotaPlan(entry, blocks, exactTopBlocks));
        }

        int totalBlocks = plans.Sum(x => x.Blocks);
        // The top total is clamped so the bottom half can still hold the rest, then kept within
        // the top capacity and the block total; the lower bound is applied last and wins any
        // conflict.
        int minimumBottomCapacity = Math.Max(0, totalBlocks - bottomCandidates);
        int targetTopBlocks = (int)Math.Round(totalBlocks * (double)topCandidates / totalCandidates, MidpointRounding.AwayFromZero);
        targetTopBlocks = Math.Max(minimumBottomCapacity, Math.Min(topCandidates, Math.Min(totalBlocks, targetTopBlocks)));

        int assignedTopBlocks = plans.Sum(x => x.TargetTopBlocks);
        int remainder = targetTopBlocks - assignedTopBlocks;
        // Missing top blocks go first to plans with the largest fractional share that are still
        // below their rounded-up share, ties broken at random; once none is left, any plan with
        // blocks still below its block count can take one.
        while (remainder > 0)
        {
            var plan = plans
                .Where(x => x.TargetTopBlocks < x.MaxTargetTopBlocks)
                .OrderByDescending(x => x.Fraction)
                .ThenBy(_ => _random.Next())
                .FirstOrDefault();
            if (plan == null)
            {
                plan = plans
                    .Where(x => x.TargetTopBlocks < x.Blocks)
                    .OrderByDescending(x => x.Fraction)
                    .ThenBy(_ => _random.Next())
                    .FirstOrDefault();
            }
            if (plan == null)
                break;
            plan.TargetTopBlocks++;
            remainder--;
        }

        // Surplus top blocks are taken back from plans with the smallest fractional share that
        // still have a top block.
        while (remainder < 0)
        {
            var plan = plans
                .Where(x => x.TargetTopBlocks > 0)
                .OrderBy(x => x.Fraction)
                .ThenBy(_ => _random.Next())
                .FirstOrDefault();
            if (plan == null)
                break;
            plan.TargetTopBlocks--;
            remainder++;
        }

        foreach (var plan in plans)
            quotas[plan.Entry] = new FiveLayoutTopBottomQuota(plan.TargetTopBlocks, plan.Blocks - plan.TargetTopBlocks);
        return quotas;
    }

    /// <summary>
    /// Counts block positions of ActiveTips width that fit fully between ColFirst and ColLast in
    /// the given half: columns 1 to 24 with 4 tips allow starts 1, 5, …, 21, six per row, while
    /// ColLast 22 allows five.
    /// </summary>
    private static int CountCandidateBlocks(FiveLayoutSettings settings, bool topHalf)
    {
        int count = 0;
        int span = Math.Max(1, settings.ActiveTips);
        for (int row = settings.RowFirst; row <= settings.RowLast; row++)
        {
            if (IsTopHalf(row, settings) != topHalf)
                continue;
            for (int col = settings.ColFirst; col <= settings.ColLast; col += span)
            {
                if (col + span - 1 <= settings.ColLast)
                    count++;
            }
        }
        return count;
    }

    private static bool TryFindPlacement(FiveLayoutFilledPlates filled, FiveLayoutEntry source, FiveLayoutSettings settings, int plate, IReadOnlyDictionary<FiveLayoutEntry, FiveLayoutTopBottomQuota> topBottomQuotas, ref int orderedRow, ref int orderedCol, out int row, out int col, Random random)
    {
        if (settings.RandomizeOrdered)
            return TryFindRandomPlacement(filled, source, settings, plate, topBottomQuotas, out row, out col, random);
        return TryFindOrderedPlacement(filled, settings, plate, ref orderedRow, ref orderedCol, out row, out col);
    }

    /// <summary>
    /// When placement fails, row and col are left at RowFirst and ColFirst and the method returns
    /// false.
    /// </summary>
    private static bool TryFindRandomPlacement(FiveLayoutFilledPlates filled, FiveLayoutEntry source, FiveLayoutSettings settings, int plate, IReadOnlyDictionary<FiveLayoutEntry, FiveLayoutTopBottomQuota> topBottomQuotas, out int row, out int col, Random random)
    {
        row = settings.RowFirst;
        col = settings.ColFirst;

        // In balanced mode every free block start is scored; lower is better: quota score first,
        // then the entry's imbalance after placing there, then random order.
        if (settings.BalanceReplicatesTopBottom)
        {
            topBottomQuotas.TryGetValue(source, out var quota);
            int currentTopBlocks = CountPlacedBlocks(source, plate, settings, true);
            int currentBottomBlocks = CountPlacedBlocks(source, plate, settings, false);
            var candidates = new List<(int Quota, int ImbalanceAfter, int Row, int Col)>();
            for (int r = settings.RowFirst; r <= settings.RowLast; r++)
            {
                for (int c = settings.ColFirst; c <= settings.ColLast; c += settings.ActiveTips)
                {
                    if (!KeysFree(filled, settings, plate, r, c))
                        continue;
                    candidates.Add((
                        TopBottomQuotaScore(r, settings, quota, currentTopBlocks, currentBottomBlocks),
                        source.TopBottomImbalanceAfter(plate, r, settings),
                        r,
                        c));
                }
            }
            if (candidates.Count == 0)
                return false;
            var best = candidates
                .OrderBy(x => x.Quota)
                .ThenBy(x => x.ImbalanceAfter)
                .ThenBy(_ => random.Next())
                .First();
            row = best.Row;
            col = best.Col;
            return true;
        }

        // Without balancing, up to 3000 random rows and block starts are tried; the number of
        // block starts is at least 1.
        int blockStarts = Math.Max(1, settings.ColCount / settings.ActiveTips);
        for (int attempt = 0; attempt < 3000; attempt++)
        {
            int r = random.Next(settings.RowFirst, settings.RowLast + 1);
            int c = settings.ColFirst + (random.Next(0, blockStarts) * settings.ActiveTips);
            if (!KeysFree(filled, settings, plate, r, c))
                continue;
            row = r;
            col = c;
            return true;
        }

        // If the random tries all hit taken wells, a row-by-row scan takes the first free block so
        // a free spot is not missed.
        for (int r = settings.RowFirst; r <= settings.RowLast; r++)
        {
            for (int c = settings.ColFirst; c <= settings.ColLast; c += settings.ActiveTips)
            {
                if (!KeysFree(filled, settings, plate, r, c))
                    continue;
                row = r;
                col = c;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts the entry's wells on that plate in the chosen half and divides by the block width to
    /// get whole blocks.
    /// </summary>
    private static int CountPlacedBlocks(FiveLayoutEntry entry, int plate, FiveLayoutSettings settings, bool topHalf)
    {
        int span = Math.Max(1, settings.ActiveTips);
        return entry.DestList.Count(x => x.Plate == plate && IsTopHalf(x.Row, settings) == topHalf) / span;
    }

    /// <summary>
    /// Entries without a quota score 0 everywhere. Overshooting a target costs 100,000 per block,
    /// and choosing the half with less remaining need costs 1000 per block of difference. With
    /// targets top 3 and bottom 2 and current 3 and 0, a top spot scores 102,000 and a bottom spot
    /// 0.
    /// </summary>
    private static int TopBottomQuotaScore(int row, FiveLayoutSettings settings, FiveLayoutTopBottomQuota? quota, int currentTopBlocks, int currentBottomBlocks)
    {
        if (quota == null)
            return 0;
        bool topHalf = IsTopHalf(row, settings);
        int nextTopBlocks = currentTopBlocks + (topHalf ? 1 : 0);
        int nextBottomBlocks = currentBottomBlocks + (!topHalf ? 1 : 0);
        int topOver = Math.Max(0, nextTopBlocks - quota.TargetTopBlocks);
        int bottomOver = Math.Max(0, nextBottomBlocks - quota.TargetBottomBlocks);
        int topUnder = Math.Max(0, quota.TargetTopBlocks - currentTopBlocks);
        int bottomUnder = Math.Max(0, quota.TargetBottomBlocks - currentBottomBlocks);
        int selectedUnder = topHalf ? topUnder : bottomUnder;
        int oppositeUnder = Math.Max(topUnder, bottomUnder);
        return (topOver + bottomOver) * 100_000 + (oppositeUnder - selectedUnder) * 1000;
    }

    /// <summary>
    /// Walks down the rows of the current block column, then moves right by one block width and
    /// starts again at RowFirst; with rows 1 to 16 and 4 tips it visits (1,1) to (16,1), then
    /// (1,5). The ref cursor keeps the position between calls.
    /// </summary>
    private static bool TryFindOrderedPlacement(FiveLayoutFilledPlates filled, FiveLayoutSettings settings, int plate, ref int row, ref int col, out int placedRow, out int placedCol)
    {
        // The guard bounds the walk to about one plate's worth of steps; the walk also stops once
        // a block would pass ColLast.
        for (int guard = 0; guard < settings.WellsPerPlate + 10; guard++)
        {
            row++;
            if (row > settings.RowLast)
            {
                row = settings.RowFirst;
                col += settings.ActiveTips;
            }
            if (col + settings.ActiveTips - 1 > settings.ColLast)
                return NoPlacement(out placedRow, out placedCol);
            if (KeysFree(filled, settings, plate, row, col))
            {
                placedRow = row;
                placedCol = col;
                return true;
            }
        }
        return NoPlacement(out placedRow, out placedCol);
    }

    /// <summary>
    /// A block is free only if it lies fully inside the row and column range and none of its
    /// ActiveTips wells is in FillHash; Tuple keys compare by value, so a new key matches a stored
    /// one.
    /// </summary>
    private static bool KeysFree(FiveLayoutFilledPlates filled, FiveLayoutSettings settings, int plate, int row, int col)
    {
        if (row < settings.RowFirst || row > settings.RowLast || col < settings.ColFirst || col + settings.ActiveTips - 1 > settings.ColLast)
            return false;
        for (int t = 0; t < settings.ActiveTips; t++)
        {
            var key = new System.Tuple<int, int, int>(plate, row, col + t);
            if (filled.FillHash.ContainsKey(key))
                return false;
        }
        return true;
    }

    private static void AddDestinations(FiveLayoutFilledPlates filled, FiveLayoutEntry source, FiveLayoutSettings settings, int plate, int row, int col, float volume)
    {
        // Records on the source which settings it was last placed with.
        source.SourceLastSettings = settings;
        for (int t = 0; t < settings.ActiveTips; t++)
        {
            var key = new System.Tuple<int, int, int>(plate, row, col + t);
            if (filled.FillHash.ContainsKey(key))
                continue;
            // Each well stores its tip index t, and Script emits a case only for tip 0, the
            // block's first well.
            filled.FillHash.Add(key, source.AddDest(key, t, volume));
        }
    }

    /// <summary>
    /// Rows whose offset from RowFirst is below half of RowCount are top: 16 rows put rows 1 to 8
    /// on top, and 15 rows also put 8 on top (offset under 7.5). RowCount 0 is treated as 1, so
    /// only RowFirst counts as top.
    /// </summary>
    internal static bool IsTopHalf(int row, FiveLayoutSettings settings)
    {
        return row - settings.RowFirst < Math.Max(1, settings.RowCount) / 2d;
    }

    internal static bool NoPlacement(out int outRow, out int outCol)
    {
        outRow = 0;
        outCol = 0;
        return false;
    }

    /// <summary>
    /// Final per-entry block targets for each half; bottom is the entry's blocks minus its top
    /// target.
    /// </summary>
    private sealed class FiveLayoutTopBottomQuota
    {
        public FiveLayoutTopBottomQuota(int targetTopBlocks, int targetBottomBlocks)
        {
            TargetTopBlocks = targetTopBlocks;
            TargetBottomBlocks = targetBottomBlocks;
        }

        public int TargetTopBlocks { get; }
        public int TargetBottomBlocks { get; }
    }

    /// <summary>
    /// Working state for one entry during quota rounding: the top target starts at the floor of the
    /// exact share, may rise to the ceiling capped at the block count, and Fraction orders who gets
    /// rounded up first; an entry with 5 blocks and equal halves has share 2.5, floor 2, cap 3 and
    /// fraction 0.5.
    /// </summary>
    private sealed class FiveLayoutTopBottomQuotaPlan
    {
        public FiveLayoutTopBottomQuotaPlan(FiveLayoutEntry entry, int blocks, double exactTopBlocks)
        {
            Entry = entry;
            Blocks = blocks;
            TargetTopBlocks = (int)Math.Floor(exactTopBlocks);
            MaxTargetTopBlocks = Math.Min(blocks, (int)Math.Ceiling(exactTopBlocks));
            Fraction = exactTopBlocks - TargetTopBlocks;
        }

        public FiveLayoutEntry Entry { get; }
        public int Blocks { get; }
        public int TargetTopBlocks { get; set; }
        public int MaxTargetTopBlocks { get; }
        public double Fraction { get; }
    }
}
