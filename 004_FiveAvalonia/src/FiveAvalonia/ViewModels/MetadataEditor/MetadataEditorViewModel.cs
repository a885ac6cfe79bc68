/*
 * Pieces for a metadata table editor. Columns keep their original name and a scope beside an
 * editable name. Cells hold a string value and an optional read-only reason. Rows are tied to a
 * folder, plate, key and well, and own their cells. Columns, cells and external-map toggles raise
 * change notifications through ObservableObject, so bound views refresh.
 */
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels.MetadataEditor;

/// <summary>Column header: original name, scope and an editable name.</summary>
public sealed class MetadataColumnViewModel : ObservableObject
{
    /// <summary>
    /// Uses the display name as the original name too, so a new column starts out unrenamed.
    /// </summary>
    public MetadataColumnViewModel(string name, string scope) : this(name, name, scope)
    {
    }

    public MetadataColumnViewModel(string name, string originalName, string scope)
    {
        _name = name;
        OriginalName = originalName;
        Scope = scope;
    }

    public string OriginalName { get; }
    public string Scope { get; private set; }

    /// <summary>
    /// ScopeLabel is computed from Scope, so both notifications are raised; without the second one,
    /// a bound badge would keep showing the old scope.
    /// </summary>
    public void SetScope(string scope)
    {
        Scope = scope;
        OnPropertyChanged(nameof(Scope));
        OnPropertyChanged(nameof(ScopeLabel));
    }

    // Per-column badge: where this column's value really lives.
    public string ScopeLabel => Scope switch
    {
        "well" => "per well",
        "row" => "per row",
        "column" => "per column",
        _ => "whole plate",
    };

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }
}

public sealed class MetadataCellViewModel : ObservableObject
{
    /// <summary>
    /// Null values become empty strings here and in the Value setter. A reason passed for an
    /// editable cell is dropped, so ReadOnlyReason is empty whenever IsReadOnly is false.
    /// </summary>
    public MetadataCellViewModel(string value, bool isReadOnly = false, string readOnlyReason = "")
    {
        _value = value ?? "";
        IsReadOnly = isReadOnly;
        ReadOnlyReason = isReadOnly ? readOnlyReason : "";
    }

    public bool IsReadOnly { get; }
    /// <summary>Tooltip explaining why a non-editable cell is read-only.</summary>
    public string ReadOnlyReason { get; }

    private string _value;
    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value ?? "");
    }
}

public sealed class ExternalMapColumnViewModel : ObservableObject
{
    public ExternalMapColumnViewModel(string name, bool isIncluded)
    {
        Name = name;
        _isIncluded = isIncluded;
    }

    public string Name { get; }

    private bool _isIncluded;
    public bool IsIncluded
    {
        get => _isIncluded;
        set => SetProperty(ref _isIncluded, value);
    }
}

public sealed class MetadataRowViewModel : ObservableObject
{
    public MetadataRowViewModel(INCELL_Folder folder, string plateId, string key, string wellDisplay, string scope)
    {
        Folder = folder;
        PlateId = plateId;
        Key = key;
        WellDisplay = wellDisplay;
        Scope = scope;
        // Cells starts empty and is filled by the caller.
        Cells = new System.Collections.ObjectModel.ObservableCollection<MetadataCellViewModel>();
    }

    public INCELL_Folder Folder { get; }
    public string PlateId { get; }
    public string Key { get; }
    public string WellDisplay { get; }
    public string Scope { get; }
    public System.Collections.ObjectModel.ObservableCollection<MetadataCellViewModel> Cells { get; }
}

public sealed record MetadataSaveResult(int WrittenCount, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Success depends only on Errors: a result that wrote nothing and has no errors still counts
    /// as a success, and any error makes it a failure even when some values were written.
    /// </summary>
    public bool IsSuccess => Errors.Count == 0;
}
