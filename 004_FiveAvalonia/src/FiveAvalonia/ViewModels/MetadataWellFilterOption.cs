/*
 * Holds one choice in a well filter built from metadata: a display label, the column and value it
 * matches, and the wells that match it.
 */
namespace FiveAvalonia.ViewModels;

public sealed class MetadataWellFilterOption
{
    /// <summary>
    /// Null arguments become an empty string or an empty array, so readers never need null checks.
    /// isAll defaults to false unless the caller sets it.
    /// </summary>
    public MetadataWellFilterOption(string displayName, string column, string value, IReadOnlyList<string> matchingWells, bool isAll = false)
    {
        DisplayName = displayName ?? "";
        Column = column ?? "";
        Value = value ?? "";
        MatchingWells = matchingWells ?? Array.Empty<string>();
        IsAll = isAll;
    }

    public string DisplayName { get; }
    public string Column { get; }
    public string Value { get; }
    public IReadOnlyList<string> MatchingWells { get; }
    public bool IsAll { get; }

    /// <summary>
    /// Returning the label lets list controls that show items through ToString display the option
    /// without a template.
    /// </summary>
    public override string ToString() => DisplayName;
}
