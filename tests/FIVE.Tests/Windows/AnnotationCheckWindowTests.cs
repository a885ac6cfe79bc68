/*
 * Opens AnnotationCheckWindow on the Avalonia headless platform and checks that its named controls
 * follow the view model. The status TextBox tracks StatusText, and the scope ComboBox tracks
 * RefreshDefaultScopeOptions. The test shares the headless session of MainWindowStartupTests, and
 * the xUnit collection attribute keeps tests in that collection from running in parallel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using FIVE.ImageCheck;
using FiveAvalonia;
using FiveAvalonia.ViewModels;

namespace FIVE.Tests.Windows;

[Collection("Avalonia headless")]
public class AnnotationCheckWindowTests
{
    /// <summary>
    /// Registers the Fluent theme and puts a plain gray brush under each key the window's XAML
    /// looks up.
    /// </summary>
    public sealed class HeadlessApp : Application
    {
        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
            // The window's StaticResources, as App.axaml declares them.
            foreach (var key in new[] { "BrandBackgroundBrush", "BrandSurfaceBrush", "BrandSurfaceAltBrush",
                         "BrandBorderBrush", "BrandTextBrush", "BrandTextMutedBrush" })
                Resources[key] = new SolidColorBrush(Colors.Gray);
        }

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Reuses the session held by MainWindowStartupTests rather than creating a second one, and all
    /// UI work below runs through its Dispatch.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = FIVE.Tests.App.MainWindowStartupTests.Session;

    [Fact]
    public Task Window_opens_with_its_view_model_and_its_named_controls_follow_it() =>
        Session.Dispatch(() =>
        {
            var viewModel = new AnnotationCheckViewModel();
            var window = new AnnotationCheckWindow { DataContext = viewModel };
            window.Show();

            var status = window.FindControl<TextBox>("StatusTextBox")!;
            Assert.Equal(viewModel.StatusText, status.Text);
            viewModel.ReportClipboardStatus("Copied export folder path.");
            Assert.Equal("Copied export folder path.", status.Text);

            // Raft is always offered; the scopes the query found follow in the fixed order.
            var scopes = window.FindControl<ComboBox>("DefaultScopeComboBox")!;
            Assert.Equal(new[] { ImageCheckScope.Raft }, scopes.Items.Cast<ImageCheckScope>());
            viewModel.DefaultScope = ImageCheckScope.Raft;
            // DefaultScope is set first, then the found scopes are passed out of order. The combo
            // is expected to list Raft, then Well, Cell and Plate, whatever the input order.
            viewModel.RefreshDefaultScopeOptions(new[] { ImageCheckScope.Plate, ImageCheckScope.Cell, ImageCheckScope.Well });
            Assert.Equal(new[] { ImageCheckScope.Raft, ImageCheckScope.Well, ImageCheckScope.Cell, ImageCheckScope.Plate },
                scopes.Items.Cast<ImageCheckScope>());
            window.Close();
        }, CancellationToken.None);
}
