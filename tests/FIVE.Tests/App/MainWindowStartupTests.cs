/*
 * Starts the one headless Avalonia session, built on the program's App with Skia rendering, and
 * checks that configuring a desktop lifetime gives a main window that is bound to its view model
 * and can be shown. The window tests in this namespace dispatch on this same session.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using FiveAvalonia;
using FiveAvalonia.ViewModels;
using Xunit;

namespace FIVE.Tests.App;

public class MainWindowStartupTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<FiveAvalonia.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Avalonia allows one Application a process, so every headless test dispatches here.</summary>
    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(MainWindowStartupTests));

    [Fact]
    public async Task Desktop_lifetime_gets_the_main_window_with_its_view_model()
    {
        await Session.Dispatch(() =>
        {
            var app = (FiveAvalonia.App)Application.Current!;
            var desktop = new ClassicDesktopStyleApplicationLifetime();
            // The update check is off so the test starts no background check, and the live MCP
            // bridge the app may create is disposed in finally so it does not outlive the test.
            app.ConfigureDesktopLifetime(desktop, enableUpdateCheck: false);
            try
            {
                var window = Assert.IsType<MainWindow>(desktop.MainWindow);
                Assert.IsType<MainWindowViewModel>(window.DataContext);
                window.Show();
                Assert.True(window.IsVisible);
                window.Close();
            }
            finally
            {
                app.LiveMcpBridge?.Dispose();
            }
        }, CancellationToken.None);
    }
}
