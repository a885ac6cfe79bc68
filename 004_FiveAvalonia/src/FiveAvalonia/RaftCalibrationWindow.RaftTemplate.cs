/*
 * Defines an immutable holder that pairs a grayscale image with a scale range, a threshold and a
 * name, plus a factory for a small badge control. The badge takes its colours and text from data
 * bindings that resolve against the DataContext it inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ImageMat = OpenCvSharp.Mat;
using FiveCore;

namespace FiveAvalonia;

public partial class RaftCalibrationWindow : Window
{
    /// <summary>
    /// Volatile, so a write from one thread is seen by reads on other threads without a lock.
    /// </summary>
    private static volatile int lastPreClickTicks;

    private sealed class RaftTemplate
    {
        public ImageMat Gray { get; }
        public double ScaleMin { get; }
        public double ScaleMax { get; }
        public double EffectiveThreshold { get; }
        public string Name { get; }

        public RaftTemplate(ImageMat gray, double scaleMin, double scaleMax, double effThreshold, string name)
        {
            // The reference is stored as given, not copied, so the caller's Mat and this template
            // share one native image.
            Gray = gray;
            ScaleMin = scaleMin;
            ScaleMax = scaleMax;
            EffectiveThreshold = effThreshold;
            Name = name;
        }
    }

    private static Control BuildBadge()
    {
        var border = new Border();
        // No binding source is set, so BadgeBackground, BadgeText and BadgeForeground all come
        // from the inherited DataContext.
        border.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));
        border.CornerRadius = new CornerRadius(2, 2, 2, 2);
        border.HorizontalAlignment = HorizontalAlignment.Stretch;
        border.Padding = new Thickness(1, 3, 1, 3);
        // Negative margins let the badge reach past its layout slot by 1 on each side and 2 on top
        // and bottom.
        border.Margin = new Thickness(-1, -2, -1, -2);

        var text = new TextBlock();
        border.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        text.FontSize = 11;
        text.FontWeight = FontWeight.Bold;
        text.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        text.VerticalAlignment = VerticalAlignment.Center;

        return border;
    }
}
