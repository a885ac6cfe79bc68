using Avalonia;
using System;
using CoreImageLoader;
using Velopack;
using FiveAvalonia.Services;


namespace FiveAvalonia;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run first: during install, update or uninstall hooks it can handle the
        // event and exit before any child-mode or UI code starts.
        VelopackApp.Build().Run();

        // Each child mode returns right after its check, so a helper process never sets up
        // logging, error upload, native libraries or a window.
        if (PathProbe.TryRunChild(args, out var probeExit))
        {
            Environment.ExitCode = probeExit;
            return;
        }

        if (DatabaseRefreshWorker.TryRunChild(args, out var refreshExit))
        {
            Environment.ExitCode = refreshExit;
            return;
        }

        // 子进程模式。
        if (UsageLogService.TryRunChild(args))
        {
            return;
        }

        // 入口处尽早 Init 持久化日志
        ExceptionHelper.InitPersistentTraceLog("FiveAvalonia");
        // 异常上报
        ExceptionHelper.InitExceptionUploadFromConfig(appName: "FiveAvalonia");
        // Global handlers go after persistent logging and upload setup so any exception they catch
        // can already be recorded and reported.
        ExceptionHelper.InitGlobalExceptionHandlers();
        OpenCvSharpNativeLoader.Initialize();
        DebugImageWindow.Register();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
