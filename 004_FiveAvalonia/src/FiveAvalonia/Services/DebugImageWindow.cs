/*
 * Assigns Show as DebugImageViewer's ShowWindow callback. Show builds a window with Create from
 * named PNG byte arrays, showing them side by side with captions giving each image's pixel size.
 * The window's Closed handler disposes the decoded bitmaps.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using DORNEVIA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FiveAvalonia.Services;

// Shows the window on the UI dispatcher and, when called from another thread, blocks until it is closed.
internal static class DebugImageWindow
{
    /// <summary>
    /// How long an off-UI-thread caller waits for the dispatcher to begin the posted work before
    /// returning false.
    /// </summary>
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(2);

    public static void Register()
    {
        DebugImageViewer.ShowWindow = Show;
    }

    private static bool Show(string title, IReadOnlyList<(string Name, byte[] PngBytes)> images)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            try
            {
                Create(title, images).Show();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[DebugImageWindow] Could not show debug images: {ex.Message}");
                return false;
            }
        }

        // 0 means undecided, 1 means the posted work started, and 2 means the caller gave up.
        // CompareExchange lets exactly one side claim the state.
        var state = 0;
        var opening = new ManualResetEventSlim();
        var closed = new ManualResetEventSlim();
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The caller already timed out and returned false, so no window opens that nobody
            // waits for.
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
            {
                return;
            }

            opening.Set();
            try
            {
                var window = Create(title, images);
                window.Closed += (_, _) => closed.Set();
                window.Show();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[DebugImageWindow] Could not show debug images: {ex.Message}");
                // Releases the waiting caller even though no window opened. Show still returns
                // true in that case.
                closed.Set();
            }
        });
        // Give up if the UI dispatcher does not start the posted work in time.
        if (!opening.Wait(OpenTimeout) && Interlocked.CompareExchange(ref state, 2, 0) == 0)
        {
            return false;
        }

        // No timeout here: the calling thread stays blocked until the user closes the window.
        closed.Wait();
        return true;
    }

    internal static Window Create(string title, IReadOnlyList<(string Name, byte[] PngBytes)> images)
    {
        // A single row puts every image side by side in equal-width cells.
        var panel = new UniformGrid { Rows = 1 };
        var bitmaps = new List<Bitmap>();
        foreach (var (name, bytes) in images)
        {
            var bitmap = new Bitmap(new MemoryStream(bytes));
            // Kept so the Closed handler can dispose each bitmap once the window no longer
            // displays it.
            bitmaps.Add(bitmap);
            var caption = new TextBlock { Text = $"{name}  ({bitmap.PixelSize.Width} x {bitmap.PixelSize.Height})", Margin = new Avalonia.Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(caption, Dock.Top);
            panel.Children.Add(new DockPanel
            {
                Margin = new Avalonia.Thickness(4),
                Children = { caption, new Image { Source = bitmap, Stretch = Avalonia.Media.Stretch.Uniform } }
            });
        }

        var window = new Window { Title = title, Width = 1400, Height = 600, Content = panel };
        window.Closed += (_, _) =>
        {
            foreach (var bitmap in bitmaps)
            {
                bitmap.Dispose();
            }
        };
        return window;
    }
}
