/*
 * Plain data shapes for a saved set of layout form values: a wrapper with a format marker, a
 * version number and an export time, one object of field values, and a list of named well entries.
 * Numeric settings are held as strings, so form text is kept unparsed; toggles are nullable, so
 * null marks one never set.
 */
using System.Text.Json;

namespace FiveAvalonia.Services;

public sealed class FiveLayoutFormFieldsDocument
{
	/// <summary>
	/// New documents start with this fixed marker and version 1; ExportedAt has no default and
	/// stays DateTime's default value until assigned.
	/// </summary>
	public string Format { get; set; } = "FivLayoutsFormFields";
	public int Version { get; set; } = 1;
	public DateTime ExportedAt { get; set; }
	public FiveLayoutFormFields Fields { get; set; } = new();
	public List<FiveLayoutFormFieldsEntry> Entries { get; set; } = new();
}

public sealed class FiveLayoutFormFields
{
	public string ExpName { get; set; }
	public string ExportFolder { get; set; }
	public string PlateStart { get; set; }
	public string PlateCount { get; set; }
	public string RandomEmpty { get; set; }
	public string RowFirst { get; set; }
	public string RowLast { get; set; }
	public string ColFirst { get; set; }
	public string ColLast { get; set; }
	public bool? RandomizeOrdered { get; set; }
	public string ActiveTips { get; set; }
	public string WellsPerAspirate { get; set; }
	public string FFactor { get; set; }
	public string MinSourceVolume { get; set; }
	public string DispenseVolume { get; set; }
	public string DispenseVolRand { get; set; }
	public bool? AbPlateUse { get; set; }
	public string AbPlateReps { get; set; }
	public string AbPlateStartCol { get; set; }
	public string CellsPerWell { get; set; }
	public string SourcePlateActualRows { get; set; }
	public string SourcePlateActualCols { get; set; }
	public string SourcePlateMappedRows { get; set; }
	public string SourcePlateMappedCols { get; set; }
	public bool? BalancedRandomVolumes { get; set; }
	public bool? AutoMixes { get; set; }
	public bool? BalanceTopBottom { get; set; }
}

public sealed class FiveLayoutFormFieldsEntry
{
	public string Name { get; set; }
	public string Well { get; set; }
	public string RelativeRepresentation { get; set; }
}
