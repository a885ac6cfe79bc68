/*
 * Builds parts of the window's UI in code: a converter factory, an item template that shows a
 * bound Title in small, trimmed text with an optional theme brush, and a panel template that lays
 * items out in a two-by-two grid. Two small nested helpers hold state for later checks. One
 * focuses and selects a text box unless the window is closing or the box is hidden. The other
 * picks out the visible brightness-edit box bound to a given row.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using FiveAvalonia.Converters;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia
{
    public partial class RaftCalibrationWindow : Avalonia.Controls.Window
    {
        private static HexColorEditorBrushConverter CreateHexColorEditorBrushConverter()
        {
            return new HexColorEditorBrushConverter();
        }

        private FuncDataTemplate<object> CreateTitleTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
                textBlock.FontSize = 11;
                // The foreground is set only when the "BrandTextBrush" resource is found and is a
                // brush; otherwise the inherited default stays.
                if (this.TryFindResource("BrandTextBrush", out var resource) && resource is IBrush brush)
                {
                    textBlock.Foreground = brush;
                }
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            });
        }

        private static FuncTemplate<Panel?> CreateTwoByTwoPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var grid = new UniformGrid();
                // Template priority lets a local value set on the panel override these dimensions.
                grid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
                grid.SetValue(UniformGrid.RowsProperty, 2, BindingPriority.Template);
                return grid;
            });
        }

        private sealed class FocusTextBoxRequest
        {
            public global::FiveAvalonia.RaftCalibrationWindow owner;
            public global::Avalonia.Controls.TextBox textBox;

            internal void Run()
            {
                // Both conditions are read when Run executes, so a closing window or a hidden box
                // is left without focus.
                if (!this.owner._isClosing && this.@textBox.IsVisible)
                {
                    this.@textBox.Focus();
                    this.@textBox.SelectAll();
                }
            }
        }

        private sealed class BrightnessEditMatch
        {
            public FiveAvalonia.ViewModels.WavelengthRow row;

            internal bool Matches(Avalonia.Controls.TextBox tb)
            {
                // All three must hold: the very same row object by reference, visibility, and a
                // Tag equal to "BrightnessEdit" by ordinal comparison; a non-string Tag fails.
                return ReferenceEquals(tb.DataContext, row) && tb.IsVisible
                       && string.Equals(tb.Tag as string, "BrightnessEdit", StringComparison.Ordinal);
            }
        }
    }
}
