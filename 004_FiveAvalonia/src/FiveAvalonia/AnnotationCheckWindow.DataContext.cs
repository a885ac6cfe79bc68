using Avalonia.Controls;
using Avalonia.Interactivity;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public partial class AnnotationCheckWindow : Window
{
    // The caller must set DataContext to an AnnotationCheckViewModel, which the XAML bindings
    // expect. (The constructor is in AnnotationCheckWindow.axaml.cs.)
}
