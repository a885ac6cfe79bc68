/*
 * Carries a copied plate map into a paste step and holds the choices made for each copied column.
 * PlateMapCopyPayload keeps a layout copy with its source folder, plate id and cleaned well list.
 * PlateMapScopeOption pairs a key with a display label. Each column view model starts with all
 * three of its scopes set to its source scope and stores later edits through SetProperty.
 */
using FiveAvalonia.Mvvm;
using FIVE.VelveRia;

namespace FiveAvalonia.ViewModels.MetadataEditor;

public sealed class PlateMapCopyPayload
{
    public PlateMapCopyPayload(ScanLayout layout, string sourceFolder, string sourcePlateId, IEnumerable<string> sourceWells)
    {
        // A null layout throws; the stored layout is what DeepClone returns, not the caller's
        // instance.
        Layout = (layout ?? throw new ArgumentNullException(nameof(layout))).DeepClone();
        SourceFolder = sourceFolder ?? "";
        SourcePlateId = sourcePlateId ?? "";
        // Blank or whitespace wells are dropped, and case-only duplicates keep their first
        // spelling, so "A1", "a1", " " becomes ["A1"].
        SourceWells = (sourceWells ?? [])
            .Where(well => !string.IsNullOrWhiteSpace(well))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public ScanLayout Layout { get; }
    public string SourceFolder { get; }
    public string SourcePlateId { get; }
    public IReadOnlyList<string> SourceWells { get; }
}

public sealed class PlateMapScopeOption(string key, string label)
{
    public string Key { get; } = key;
    public string Label { get; } = label;

    /// <summary>
    /// Any control that shows an option as plain text displays its label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class PlateMapPasteColumnViewModel : ObservableObject
{
    private PlateMapScopeOption _sourceJoinScope;
    private PlateMapScopeOption _destinationJoinScope;
    private PlateMapScopeOption _destinationScope;
    /// <summary>
    /// Every column starts out included.
    /// </summary>
    private bool _isIncluded = true;

    internal PlateMapPasteColumnViewModel(
        string name,
        PlateMapScopeOption sourceScope,
        IReadOnlyList<PlateMapScopeOption> scopeOptions)
    {
        Name = name;
        SourceScope = sourceScope;
        ScopeOptions = scopeOptions;
        _sourceJoinScope = sourceScope;
        _destinationJoinScope = sourceScope;
        _destinationScope = sourceScope;
    }

    public string Name { get; }
    public PlateMapScopeOption SourceScope { get; }
    public string SourceScopeLabel => SourceScope.Label;
    public IReadOnlyList<PlateMapScopeOption> ScopeOptions { get; }

    public bool IsIncluded
    {
        get => _isIncluded;
        set => SetProperty(ref _isIncluded, value);
    }

    /// <summary>
    /// Assigning null to any of the three scopes falls back to SourceScope instead.
    /// </summary>
    public PlateMapScopeOption SourceJoinScope
    {
        get => _sourceJoinScope;
        set => SetProperty(ref _sourceJoinScope, value ?? SourceScope);
    }

    public PlateMapScopeOption DestinationJoinScope
    {
        get => _destinationJoinScope;
        set => SetProperty(ref _destinationJoinScope, value ?? SourceScope);
    }

    public PlateMapScopeOption DestinationScope
    {
        get => _destinationScope;
        set => SetProperty(ref _destinationScope, value ?? SourceScope);
    }
}
