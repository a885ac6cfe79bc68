using Avalonia.Controls;

namespace FiveAvalonia.Views;

/// <summary>The group view the Annotation Check window's group list shows for each group.</summary>
public partial class AnnotationCheckGroupView : UserControl
{
    public AnnotationCheckGroupView()
    {
        InitializeComponent();
    }
}
