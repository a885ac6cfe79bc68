/*
 * Builds a per-well ROI editor. It keeps the regions whose well label matches, orders them by Id
 * and wraps each in a row that edits a name and a class. One ClassChoices collection, headed by
 * the empty no-class choice, is shared by the view model and every row, so a class added through
 * AddClassCommand appears in every row's list at once.
 */
using System.Collections.ObjectModel;
using FIVE.VelveRia.TimeRegions;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels;

/// <summary>
/// An editable choice for ROI class. Every option in a plate shares the same
/// wrapper instance.
/// "" is the no-class choice.
/// </summary>
public sealed record TimeRegionClassChoice(string Value)
{
    public string Label => Value.Length == 0 ? "None" : Value;
}

/// <summary>One editable row. Mutating properties raises PropertyChanged.</summary>
public sealed class TimeRegionLabelRow : ObservableObject
{
    /// <summary>
    /// Starts on choices[0], which is the no-class choice when built by TimeRegionLabelsViewModel.
    /// It then takes the first choice equal to the region's trimmed class, ignoring case, so a
    /// class " live " matches a "Live" choice. The choices list must not be empty.
    /// </summary>
    internal TimeRegionLabelRow(TimeRegion region, ObservableCollection<TimeRegionClassChoice> choices)
    {
        Region = region;
        _name = region.Name;
        ClassChoices = choices;
        _selectedClass = choices[0];
        foreach (var c in choices)
            if (string.Equals(c.Value, region.Class.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _selectedClass = c;
                break;
            }
    }

    internal TimeRegion Region { get; }
    public int Id => Region.Id;
    public string RoiLabel => "ROI " + Id;
    public int Fov => Region.Fov;
    public ObservableCollection<TimeRegionClassChoice> ClassChoices { get; }

    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? "");
    }

    private TimeRegionClassChoice _selectedClass;
    public TimeRegionClassChoice SelectedClass
    {
        get => _selectedClass;
        // Null falls back to the first choice, so a row never holds a null class.
        set => SetProperty(ref _selectedClass, value ?? ClassChoices[0]);
    }
}

/// <summary>
/// One-well editor: each ROI gets a name + class.
/// </summary>
public sealed class TimeRegionLabelsViewModel : ObservableObject
{
    /// <summary>Invoked when the selected row changes, for overlay focus.</summary>
    public event Action<TimeRegion?>? SelectionChanged;

    public TimeRegionLabelsViewModel(
        string well,
        IEnumerable<TimeRegion> regions,
        IEnumerable<string>? classes = null)
    {
        Well = well;
        AddClassCommand = new RelayCommand(AddClass, () => !string.IsNullOrWhiteSpace(NewClassName));

        // Ordered by ROI number ascending.
        var forWell = regions.Where(r => string.Equals(r.WellLabel, well, StringComparison.OrdinalIgnoreCase)).ToList();
        forWell.Sort((a, b) => a.Id.CompareTo(b.Id));

        // The empty choice goes first so that index 0 is the fallback that each row's constructor
        // and the SelectedClass setter rely on.
        ClassChoices.Add(new TimeRegionClassChoice(""));
        foreach (var cls in TimeRegionClasses.Build(classes, forWell))
            ClassChoices.Add(new TimeRegionClassChoice(cls));

        // Rows are built only after ClassChoices is complete, so each row's constructor can find
        // its region's class; rows built earlier would all start on the no-class choice.
        foreach (var region in forWell)
            Rows.Add(new TimeRegionLabelRow(region, ClassChoices));
    }

    public string Well { get; }
    public string Summary => $"Well {Well} · {Rows.Count} ROIs · ordered by ROI number";
    /// <summary>
    /// A plain list, because rows are fixed after construction; Summary reads its count.
    /// </summary>
    public List<TimeRegionLabelRow> Rows { get; } = new();
    public ObservableCollection<TimeRegionClassChoice> ClassChoices { get; } = new();

    private TimeRegionLabelRow? _selectedRow;
    public TimeRegionLabelRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // SetProperty reports whether the value changed, so reselecting the same row raises no
            // SelectionChanged event; clearing the selection passes null.
            if (SetProperty(ref _selectedRow, value))
                SelectionChanged?.Invoke(value?.Region);
        }
    }

    private string _newClassName = "";
    public string NewClassName
    {
        get => _newClassName;
        set
        {
            // Refreshes the command's enabled state whenever the text changes, because its
            // can-execute test reads NewClassName.
            if (SetProperty(ref _newClassName, value ?? "")) AddClassCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand AddClassCommand { get; }

    private string _classStatus = "";
    public string ClassStatus
    {
        get => _classStatus;
        private set => SetProperty(ref _classStatus, value);
    }

    /// <summary>
    /// Returns class values in list order, skipping the empty no-class choice.
    /// </summary>
    public List<string> ClassNames()
    {
        var names = new List<string>();
        foreach (TimeRegionClassChoice choice in ClassChoices)
            if (choice.Value.Length > 0)
                names.Add(choice.Value);
        return names;
    }

    private void AddClass()
    {
        var cls = NewClassName.Trim();
        if (cls.Length == 0)
            return;

        // Matches existing classes ignoring case, so typing " dead " when "Dead" exists reuses the
        // "Dead" choice instead of adding a near-duplicate.
        TimeRegionClassChoice? existing = null;
        foreach (var choice in ClassChoices)
        {
            if (string.Equals(choice.Value, cls, StringComparison.OrdinalIgnoreCase))
            {
                existing = choice;
                break;
            }
        }

        bool added = existing is null;
        existing ??= new TimeRegionClassChoice(cls);
        if (added)
            ClassChoices.Add(existing);
        // The added or reused choice is applied to the selected row, if there is one.
        if (SelectedRow is not null)
            SelectedRow.SelectedClass = existing;

        ClassStatus = added ? $"Added {existing.Label} to this plate's classes." : $"Using the existing {existing.Label} class.";
        // Clearing the text also disables the command through the NewClassName setter.
        NewClassName = "";
    }
}
