/*
 * One checkable label in an annotation filter. When the selection changes, IsSelected runs the
 * owner's callback, and the constructor turns a null label into an empty string.
 */
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels;

public sealed class AnnotationFilterOptionViewModel : ObservableObject
{
    private readonly Action _onChanged;
    private bool _isSelected;

    public AnnotationFilterOptionViewModel(string label, bool isSelected, Action onChanged)
    {
        Label = label ?? "";
        _isSelected = isSelected;
        _onChanged = onChanged;
    }

    public string Label { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                _onChanged?.Invoke();
            }
        }
    }
}
