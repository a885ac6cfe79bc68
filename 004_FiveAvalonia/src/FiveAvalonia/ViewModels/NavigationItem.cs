/*
 * Describes one entry in the navigation menu. Title, glyph and description are fixed at
 * construction, and only IsSelected can change; it raises change notification so bound views can
 * track the current entry.
 */
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels;

public sealed class NavigationItem : ObservableObject
{
    private bool _isSelected;

    public NavigationItem(string title, string glyph, string description)
    {
        Title = title;
        Glyph = glyph;
        Description = description;
    }

    public string Title { get; }
    public string Glyph { get; }
    public string Description { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
