using System.Diagnostics;
using System.IO;
using OpenCvSharp;

namespace DORNEVIA;

/// <summary>
/// Shows debug-time <see cref="Mat"/>s as PNG images. When no debugger is attached, encoding and displaying a matrix is pure waste,
/// so nothing happens.
/// </summary>
public static class DebugImageViewer
{
	/// <summary>
	/// Optional viewer for the encoded images, set by the host. It receives the title and the labelled PNGs.
	/// </summary>
	/// <returns>Whether the window was shown, so the caller can fall back to another (e.g. saving to a file).</returns>
	public static Func<string, IReadOnlyList<(string Title, byte[] Png)>, bool>? ShowWindow { get; set; }

	/// <summary>
	/// Nothing runs without an attached debugger. Null, disposed and empty images are skipped, and
	/// if none can be encoded the call returns without showing anything.
	/// </summary>
	public static void Show(string title, params (string Title, Mat Image)[] images)
	{
		if (!Debugger.IsAttached || images == null) return;
		var pngs = new List<(string Title, byte[] Png)>();
		foreach (var (label, image) in images)
		{
			if (image == null || image.IsDisposed || image.Empty()) continue;
			var png = ToDisplayPng(image, out var stretched);
			if (png != null) pngs.Add((stretched ? label + " (stretched to min-max)" : label, png));
		}
		if (pngs.Count == 0) return;
		var showWindow = ShowWindow;
		// The host viewer comes first. Saving to temp files and breaking happen only when no
		// viewer is set or it reports it did not show the window.
		if (showWindow is not null && showWindow(title, pngs))
			return;
		SaveAndOpen(title, pngs);
		// Breaking after opening the files keeps the debugger paused while the saved images are
		// looked at.
		Debugger.Break();
	}

	/// <summary>
	/// PNG bytes that any external image viewer opens proportionately. 8-bit Mats encode as-is; other depths are stretched to min-max first,
	/// which a plain encode would clip at 255 and render solid white whenever pixels exceed it.
	/// </summary>
	/// <param name="stretched">Whether the image was stretched, so the caller can say so rather than show stretched pixels as if raw.</param>
	public static byte[]? ToDisplayPng(Mat image, out bool stretched)
	{
		// Only single-byte depths encode unchanged. Every other depth is reported as stretched,
		// even when encoding later fails.
		stretched = image.Depth() != MatType.CV_8U;
		try
		{
			if (!stretched)
			{
				return Cv2.ImEncode(".png", image, out var asis) ? asis : null;
			}
			using var stretched8 = new Mat();
			// Min-max maps the lowest pixel to 0 and the highest to 255. A 16-bit range of
			// 100..4100 becomes 0..255, so relative brightness survives but absolute values are
			// lost.
			Cv2.Normalize(image, stretched8, 0d, 255d, NormTypes.MinMax, MatType.CV_8U);
			return Cv2.ImEncode(".png", stretched8, out var png) ? png : null;
		}
		catch (OpenCVException ex)
		{
			//A pixel layout PNG cannot carry (e.g. half-float) must not crash the debug path.
			Trace.WriteLine($"[DebugImageViewer] Could not encode a {image.Type()} image: {ex.Message}");
			return null;
		}
	}

	static void SaveAndOpen(string title, IReadOnlyList<(string Title, byte[] Png)> pngs)
	{
		var directory = Path.Combine(Path.GetTempPath(), "Five debug images");
		Directory.CreateDirectory(directory);
		// Millisecond timestamps keep repeated calls with the same title from overwriting earlier
		// files.
		var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
		foreach (var image in pngs)
		{
			var path = Path.Combine(directory, stamp + " " + SafeFileName(title) + " - " + SafeFileName(image.Title) + ".png");
			File.WriteAllBytes(path, image.Png);
			try
			{
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); //The file association is the viewer, and shows the PNG proportionately.
			}
			catch (Exception e)
			{
				Trace.WriteLine($"[DebugImageViewer] Saved {path} but could not open it: {e.Message}");
			}
		}
	}

	static string SafeFileName(string text)
	{
		var invalid = Path.GetInvalidFileNameChars();
		// A null title becomes an empty name, and invalid characters are replaced rather than
		// removed, so names keep their length.
		return new string((text ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
	}
}
