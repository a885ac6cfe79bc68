/*
 * Wraps analysis folders as selectable list items that hold a display label and an IsSelected flag
 * raised through SetProperty, and opens a folder in the platform's file manager through a shared
 * launcher. SegItem's label can be replaced later through UpdateDisplay, while IncartaItem's is
 * fixed at construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using FIVE.VelveRia;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels;

public sealed class IncartaItem : ObservableObject
{
    private bool _isSelected;

    public IncartaItem(INCARTA_Analysis_Folder folder, string display)
    {
        Folder = folder;
        Display = display;
    }

    public INCARTA_Analysis_Folder Folder { get; }
    public string Display { get; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// A null Folder passes null on, and Launch answers that with false.
    /// </summary>
    public bool OpenInExplorer() => AnalysisItemExplorerLauncher.Launch(Folder?.FolderPath);
}

public sealed class SegItem : ObservableObject
{
    private bool _isSelected;
    private string _display;

    public SegItem(SEG_Analysis_Folder folder, string display)
    {
        Folder = folder;
        // Null labels are stored as empty strings, here and in the setter, so Display never
        // returns null.
        _display = display ?? "";
    }

    public SEG_Analysis_Folder Folder { get; }
    public string Display
    {
        get => _display;
        private set => SetProperty(ref _display, value ?? "");
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public void UpdateDisplay(string display) => Display = display;

    public bool OpenInExplorer() => AnalysisItemExplorerLauncher.Launch(Folder?.FolderPath);
}

internal static class AnalysisItemExplorerLauncher
{
    public static bool Launch(string path)
    {
        // Blank paths and paths that are not existing directories return false before any process
        // starts.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return false;

        try
        {
            var fileName = OperatingSystem.IsWindows()
                ? "explorer.exe"
                : OperatingSystem.IsMacOS()
                    ? "open"
                    : "xdg-open";

            // ArgumentList hands the path over as one argument, so paths with spaces need no
            // quoting; a true result means only that the process started.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                ArgumentList = { path }
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
