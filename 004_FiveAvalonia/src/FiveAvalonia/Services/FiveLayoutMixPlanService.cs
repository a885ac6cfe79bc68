/*
 * Holds the data for a two-source mix plan and the settings used to lay it out on plates.
 * Immutable records describe the finished plan. Mutable import classes carry only names, source
 * wells and G2 percentages. The settings class holds plate geometry and dispensing options, and
 * derives well counts, run signatures and plate names from them.
 */
using FiveCore;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiveAvalonia.Services;

/// <summary>
/// One destination well of the plan: which mix goes into it and how much of its volume comes from
/// each of the G1 and G2 sources.
/// </summary>
public sealed record FiveLayoutMixPlanRow(
    string MixName,
    int PercentG2,
    string Plate,
    int PlateIndex,
    string Well,
    int Row,
    int Column,
    float TotalVolumeUl,
    string G1SourceName,
    string G1SourceWell,
    float G1VolumeUl,
    string G2SourceName,
    string G2SourceWell,
    float G2VolumeUl);

public sealed record FiveLayoutMixPlanDocument(
    string ExpName,
    string Signature,
    DateTime TimeStamp,
    bool AutoMixes,
    string G1SourceName,
    string G1SourceWell,
    string G2SourceName,
    string G2SourceWell,
    IReadOnlyList<FiveLayoutMixPlanRow> Rows);

/// <summary>
/// Import shape keeps strings nullable, and Rows starts as an empty list, so a document without
/// rows yields no rows rather than null.
/// </summary>
internal sealed class FiveLayoutMixPlanImportDocument
{
    public string? ExpName { get; set; }
    public bool AutoMixes { get; set; }
    public string? G1SourceName { get; set; }
    public string? G1SourceWell { get; set; }
    public string? G2SourceName { get; set; }
    public string? G2SourceWell { get; set; }
    public List<FiveLayoutMixPlanImportRow> Rows { get; set; } = [];
}

internal sealed class FiveLayoutMixPlanImportRow
{
    public string? MixName { get; set; }
    public int PercentG2 { get; set; }
}

public sealed class FiveLayoutSettings
{
    public string ExpName { get; set; } = "FIV999";
    public string Signature { get; set; } = "";
    public DateTime TimeStampRand { get; set; }

    public int RowFirst { get; set; } = 1;
    public int RowLast { get; set; } = 8;
    public int ColFirst { get; set; } = 1;
    public int ColLast { get; set; } = 12;

    /// <summary>
    /// Bounds are inclusive and 1-based: the defaults 1–8 and 1–12 give 8 rows by 12 columns, 96
    /// wells per plate.
    /// </summary>
    public int RowCount => 1 + RowLast - RowFirst;
    public int ColCount => 1 + ColLast - ColFirst;
    public int WellsPerPlate => RowCount * ColCount;

    public int SourcePlateActualRows { get; set; } = 3;
    public int SourcePlateActualCols { get; set; } = 4;
    public int SourcePlateMappedRows { get; set; } = 8;
    public int SourcePlateMappedCols { get; set; } = 12;

    public int DestStartPlate { get; set; } = 1;
    public int DestPlates { get; set; } = 2;
    /// <summary>
    /// With the defaults, 96 wells times 2 plates gives 192.
    /// </summary>
    public int WellsTotal => WellsPerPlate * DestPlates;

    public int RandEmpties { get; set; } = 1;
    public bool RandomizeOrdered { get; set; } = true;

    public float DispenseVolume { get; set; } = 100.0f;
    public float DispenseVolRand { get; set; }
    public bool BalancedRandomVolumes { get; set; } = true;
    public bool BalanceReplicatesTopBottom { get; set; } = true;

    public bool AutoMixes { get; set; }
    public bool AbPlateUse { get; set; }

    public int ActiveTips { get; set; } = 2;
    public int WellsPerAspirate { get; set; } = 2;
    public double FFactor { get; set; } = 1.1;
    public double MinVolSourceUl { get; set; } = 1200;
    public double MaxVolSourceUl { get; set; } = 6250;
    public int WellsPerAspirateMax { get; set; } = 12;
    public int TipsMaxCols { get; set; } = 12;
    public int TipsMaxRows { get; set; } = 8;

    public int AbPlateReps { get; set; } = 4;
    public int AbPlateStartCol { get; set; } = 2;

    public int CellsPerWell { get; set; } = 5000;
    public bool ConvertScriptSource12To96 { get; set; } = true;

    public string CreateSignature(Random random)
    {
        // The upper bounds of Random.Next are exclusive, so the result is one uppercase letter
        // plus five digits; for example, 67 and 12345 give "C12345".
        return char.ConvertFromUtf32(random.Next(65, 90)) + random.Next(10000, 99999).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string FullPlateName(int index0)
    {
        // index0 is a zero-based offset from DestStartPlate; with the defaults, index0 1 gives
        // "FIV999P2".
        return ExpName + "P" + (DestStartPlate + index0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
