/*
 * Appends text to a file, creating a missing parent directory first, and reports success or the
 * kind of failure through Trace instead of throwing, so a failed write never reaches the caller as
 * an exception.
 */
using System.Diagnostics;

namespace DORNEVIA;

public static class FileHandler
{
	public static void SafelyWrite(string path, string text = "")
	{
		try
		{
			var directoryPath = Path.GetDirectoryName(path);
			// An empty directory part means a bare file name in the current directory, so no
			// directory is created for it.
			if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}
			File.AppendAllText(path, text);
			Trace.WriteLine($"Text has been successfully written to '{path}'.");
		}
		catch (UnauthorizedAccessException ex)
		{
			Trace.WriteLine($"Error: Permission denied to write to '{path}'. {ex.Message}");
		}
		catch (PathTooLongException ex)
		{
			Trace.WriteLine($"Error: The file path is too long. {ex.Message}");
		}
		catch (DirectoryNotFoundException ex)
		{
			Trace.WriteLine($"Error: The directory was not found. {ex.Message}");
		}
		catch (IOException ex)
		{
			Trace.WriteLine($"Error: An I/O error occurred while writing to the file. {ex.Message}");
		}
		catch (Exception ex)
		{
			Trace.WriteLine($"An unexpected error occurred: {ex.Message}");
		}
	}
}
