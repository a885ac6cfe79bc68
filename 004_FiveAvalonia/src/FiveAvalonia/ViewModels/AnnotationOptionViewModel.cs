using System.Threading.Channels;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

/// <summary>
/// Represents one candidate shown in the left annotation sidebar.
/// </summary>
public sealed record AnnotationOptionViewModel(
    string Label,
    int UsageCount,
    bool IsCommon,
    char? Shortcut,
    RelayCommand SelectCommand)
{
    /// <summary>
    /// Counts of zero or below both count as unused, so a negative count never makes a label look
    /// in use.
    /// </summary>
    public bool IsUnused => UsageCount <= 0;

    /// <summary>
    /// Only an unused common label can be removed, and never one the catalog reports as required.
    /// </summary>
    public bool CanRemove => IsCommon && IsUnused && !AnnotationCatalog.IsRequiredLabel(Label);
}
