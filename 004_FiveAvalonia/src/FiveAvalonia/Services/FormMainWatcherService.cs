/*
 * Watches one folder, not its subfolders, and forwards created, deleted and renamed entries as
 * text messages. Only one watcher is held at a time, so starting again first stops the previous
 * one. If the watcher cannot be created, monitoring stays off and the start returns false.
 */
using System;
using System.IO;

namespace FiveAvalonia.Services;

public sealed class FormMainWatcherService
{
    private FileSystemWatcher? _watcher;

    public bool IsMonitoring => _watcher != null;

    public bool StartMonitoring(string root, Action<string> onMessage)
    {
        StopMonitoring();

        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            _watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            _watcher.Created += (_, e) => onMessage?.Invoke("Created: " + e.FullPath);
            _watcher.Deleted += (_, e) => onMessage?.Invoke("Deleted: " + e.FullPath);
            // A rename is reported by its new full path only.
            _watcher.Renamed += (_, e) => onMessage?.Invoke("Renamed: " + e.FullPath);

            return true;
        }
        catch
        {
            StopMonitoring();
            return false;
        }
    }

    public void StopMonitoring()
    {
        if (_watcher == null)
        {
            return;
        }

        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
    }
}
