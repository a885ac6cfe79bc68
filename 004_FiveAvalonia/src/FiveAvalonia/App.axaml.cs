/*
 * Builds the desktop app once the framework finishes initializing: a dialog service, then the main
 * window bound to a view model over the shared backend. It optionally hooks an update check to the
 * window's first open. It then registers the view model and window with the live registry, starts
 * the bridge, and disposes it on exit or through a callback given to the update check.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FiveAvalonia.Services;
using FiveAvalonia.Services.LiveMcp;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia;

public class App : Application
{
    public FiveAvalonia.Services.IDialogService Dialogs { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only classic desktop lifetimes get a window and bridge, and other lifetimes skip this
        // setup.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ConfigureDesktopLifetime(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    public BackendServices Backend { get; } = new(null);
    private LiveMcpBridgeService? _liveMcpBridge;

    internal LiveMcpBridgeService? LiveMcpBridge => _liveMcpBridge;

    /// <summary>
    /// Passing false leaves the Opened event unhooked, so no update check runs.
    /// </summary>
    internal void ConfigureDesktopLifetime(
        IClassicDesktopStyleApplicationLifetime desktop,
        bool enableUpdateCheck = true)
    {
        Dialogs = new AvaloniaDialogService(AvaloniaDialogService.CreateClassicDesktopOwnerLookup());
        var vm = new MainWindowViewModel(Backend, Dialogs);
        var window = new MainWindow { DataContext = vm };
        desktop.MainWindow = window;
        if (enableUpdateCheck)
        {
            // Captured in a local so the handler keeps this dialog service even if the property is
            // reassigned later.
            var dialogs = Dialogs;
            window.Opened += async (_, _) =>
                await UpdateService.CheckAndPromptAsync(
                    dialogs,
                    () => _liveMcpBridge?.Dispose(),
                    vm.ReportUpdateStatus);
        }
        LiveMcpAppRegistry.RegisterMain(vm, window);
        _liveMcpBridge = new LiveMcpBridgeService();
        _liveMcpBridge.Start();
        desktop.Exit += (_, _) => _liveMcpBridge?.Dispose();
    }
}
