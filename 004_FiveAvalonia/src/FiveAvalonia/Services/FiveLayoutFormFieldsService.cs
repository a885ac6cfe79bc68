/*
 * Result and input records for layout form work: entries pair a name and well with a float share,
 * and separate records carry validation messages, export paths, import results and loaded form
 * values.
 */
namespace FiveAvalonia.Services;

public sealed record FiveLayoutInputEntry(
	string Name,
	string Well,
	float RelativeRepresentation);

public sealed record FiveLayoutValidationResult(
	IReadOnlyList<string> Errors,
	IReadOnlyList<string> Warnings)
{
	/// <summary>
	/// Only errors make a result invalid; warnings alone leave it valid.
	/// </summary>
	public bool IsValid => Errors.Count == 0;

	public string Format()
	{
		List<string> lines = new();
		lines.AddRange(Errors.Select(e => $"ERROR: {e}"));
		lines.AddRange(Warnings.Select(w => $"WARNING: {w}"));
		return string.Join(Environment.NewLine, lines);
	}
}

public sealed record FiveLayoutExportResult(
	string OutputFolder,
	string PlateMapPath,
	string MixPlanPath);

public sealed record FiveLayoutImportResult(
	FiveLayoutSettings Settings,
	IReadOnlyList<FiveLayoutInputEntry> Entries,
	FiveLayoutFilledPlates Filled,
	string Message);

public sealed record FiveLayoutFormFieldsLoadResult(
	FiveLayoutSettings Settings,
	IReadOnlyList<FiveLayoutInputEntry> Entries,
	string ExportFolder);
