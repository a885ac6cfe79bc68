/*
 * Checks for and installs updates on Linux by running a start-five.sh launcher, located in the
 * directory named by FIVE_LINUX_UPDATE_ROOT, through bash. CheckAndPromptAsync connects the dialog
 * service, the updater process and the restart to CheckAndPromptCoreAsync. That method runs check,
 * parse, compare, confirm, install and restart in that order, reporting status text along the way.
 * Failures from any step arrive as exceptions, which CheckAndPromptAsync logs and reports
 * differently depending on whether the user had already accepted the update.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

internal static class LinuxUpdateService
{
    internal static async Task CheckAndPromptAsync(
        IDialogService? dialogs,
        Action? onBeforeApply,
        Action<string>? reportStatus)
    {
        // Without a dialog service nothing happens, not even a status report.
        if (dialogs is null)
            return;
        // Only the exact value "0" pauses updates; an unset or any other value continues.
        if (Environment.GetEnvironmentVariable("FIVE_LINUX_AUTO_UPDATE") == "0")
        {
            reportStatus?.Invoke("Updates Paused");
            return;
        }
        // May be null; the lambdas pass it on with the null-forgiving operator, so
        // Path.GetFullPath throws inside the try and the failure is reported as "Update Check
        // Failed".
        var root = Environment.GetEnvironmentVariable("FIVE_LINUX_UPDATE_ROOT");
        // Set by the confirm callback, so the catch can tell a failed check from a failure after
        // the user chose Update Now.
        var accepted = false;
        try
        {
            var runningVersion = typeof(App).Assembly.GetName().Version!;
            await CheckAndPromptCoreAsync(
                runningVersion,
                () => RunUpdaterAsync(root!, "--check-update"),
                async version =>
                {
                    var result = await dialogs.ConfirmAsync(
                        "Update available",
                        $"FiveAvalonia {version} is available. You are running {runningVersion}.\n\n" +
                        "Updating now will download the new version and restart FiveAvalonia. Save any work before continuing.\n\n" +
                        "Choose Later to keep working -- you'll be asked again next time you start the app.",
                        confirmText: "Update Now",
                        cancelText: "Later");
                    accepted = result;
                    return accepted;
                },
                async version => await RunUpdaterAsync(root!, "--update-to", version.ToString()),
                () => Restart(root!, onBeforeApply),
                reportStatus);
        }
        catch (Exception exception)
        {
            UpdateService.Log("Linux update failed: " + exception);
            reportStatus?.Invoke(accepted ? "Update Not Applied" : "Update Check Failed");
            if (accepted)
            {
                await dialogs.ShowInfoAsync(
                    "Update not applied",
                    "Five could not complete the update. Your current session remains open.\n\n" + exception.Message);
            }
        }
    }

    /// <summary>
    /// Takes every side effect as a delegate, so the order of steps is fixed here. The check output
    /// must be JSON with a string "available" property; if it is missing, GetProperty throws.
    /// </summary>
    internal static async Task CheckAndPromptCoreAsync(
        Version runningVersion,
        Func<Task<string>> check,
        Func<Version, Task<bool>> confirm,
        Func<Version, Task> install,
        Action restart,
        Action<string>? reportStatus)
    {
        reportStatus?.Invoke("Checking for Updates...");
        var resultOutput = await check();

        using var result = JsonDocument.Parse(resultOutput);
        if (!Version.TryParse(result.RootElement.GetProperty("available").GetString(), out var version))
            throw new InvalidDataException("The Linux update feed returned an invalid version.");
        // For example, with "available" of 2.1.0 and a running 2.0.5 the update is offered, while
        // 2.0.5 against 2.0.5 reports "Latest Version".
        if (version <= runningVersion)
        {
            reportStatus?.Invoke("Latest Version");
            return;
        }

        reportStatus?.Invoke($"Update v{version} Available");
        // Choosing Later returns quietly, and the status stays at "Update vX Available".
        if (!await confirm(version))
            return;

        reportStatus?.Invoke("Installing Update...");
        await install(version);
        reportStatus?.Invoke($"Update v{version} Ready");
        // Reached only after install completes without throwing.
        restart();
    }

    /// <summary>
    /// Runs the launcher with the command as separate arguments, so no shell quoting is involved;
    /// returns standard output on exit code zero and otherwise throws with the trimmed stderr text.
    /// </summary>
    private static async Task<string> RunUpdaterAsync(string root, string command, string? version = null)
    {
        var launcher = Path.Combine(Path.GetFullPath(root), "start-five.sh");
        if (!File.Exists(launcher))
            throw new FileNotFoundException("The managed Linux launcher was not found.", launcher);
        var info = new ProcessStartInfo("bash")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        info.ArgumentList.Add(launcher);
        info.ArgumentList.Add(command);
        if (version is not null) info.ArgumentList.Add(version);
        using var process = Process.Start(info) ?? throw new IOException("Could not start the Linux updater.");
        // Both reads start before the wait, so a child that fills a redirected pipe cannot stall
        // while waiting for it to be drained.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // The check gets 90 seconds, while any other command, such as --update-to, gets 30
        // minutes.
        using var timeout = new CancellationTokenSource(command == "--check-update"
            ? TimeSpan.FromSeconds(90)
            : TimeSpan.FromMinutes(30));
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException if the process has already exited, so that
            // case is ignored before the timeout is reported.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new TimeoutException("The Linux update operation timed out; check the installation logs.");
        }
        var errorText = await errors.ConfigureAwait(false);
        UpdateService.Log($"Linux updater {command} exited {process.ExitCode}: {errorText}");
        if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(errorText) ? "Linux update failed." : errorText.Trim());
        return await output.ConfigureAwait(false);
    }

    private static void Restart(string root, Action? onBeforeApply)
    {
        // A restart needs a classic desktop lifetime to shut down; without one the update stays
        // installed but not running.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            throw new InvalidOperationException("Restart Five to use the installed update.");
        var info = new ProcessStartInfo("bash") { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add(Path.Combine(root, "start-five.sh"));
        // Runs before the new launcher starts and before shutdown, giving the caller a last chance
        // to act while the app is still up.
        onBeforeApply?.Invoke();
        using var updated = Process.Start(info) ?? throw new IOException("Could not restart FiveAvalonia.");
        lifetime.Shutdown();
    }
}
