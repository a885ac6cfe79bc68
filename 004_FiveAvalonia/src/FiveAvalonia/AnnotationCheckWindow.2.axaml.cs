using Avalonia.Controls;
using Avalonia.Interactivity;
using FiveAvalonia.ViewModels;
using FiveAvalonia.Views;

namespace FiveAvalonia;

public partial class AnnotationCheckWindow : Window
{
    /// <summary>
    /// The caller must set DataContext to an AnnotationCheckViewModel, which the XAML bindings
    /// expect.
    /// </summary>
    public AnnotationCheckWindow()
    {
        InitializeComponent();
    }
}
