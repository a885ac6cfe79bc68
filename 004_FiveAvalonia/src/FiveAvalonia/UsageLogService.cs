using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

/// <summary>
/// Writes one line per user action (Open, Refresh, Compilation …) to a usage log in the log
/// folder chosen in settings. The folder may be a network share, so the write runs in a child
/// process of the host executable (like PathProbe), and a stuck share cannot pin the UI.
/// </summary>
public static class UsageLogService
{
    public const string ChildCommand = "--fiveavalonia-usage-log";
    private const string LogFileName = "FiveAvalonia_usage.log";

    public static string DefaultLogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveAvalonia", "Logs");

    /// <summary>Records the event; never throws and never waits for the write.</summary>
    public static void LogEvent(string eventName, string? logDirectory)
    {
        string directory = string.IsNullOrWhiteSpace(logDirectory) ? DefaultLogDirectory : logDirectory;
        string line = string.Join('\t', DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Environment.UserName, Environment.MachineName, eventName);
        try
        {
            ProcessStartInfo? startInfo = PathProbe.CreateChildStartInfo([ChildCommand, directory, line]);
            if (startInfo != null)
            {
                using var child = Process.Start(startInfo);
                if (child != null) return;
            }
        }
        catch
        {
        }
        // No host to start: write from a worker thread instead.
        _ = Task.Run(() => Append(directory, line));
    }

    /// <summary>Returns true when args ask for a usage-log write (command, folder, line), after doing it.</summary>
    public static bool TryRunChild(string[] args)
    {
        if (args is not { Length: >= 3 } || !args[0].Equals(ChildCommand, StringComparison.OrdinalIgnoreCase))
            return false;
        Append(args[1], args[2]);
        return true;
    }

    private static bool Append(string directory, string line)
    {
        try
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, LogFileName), line + Environment.NewLine);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
