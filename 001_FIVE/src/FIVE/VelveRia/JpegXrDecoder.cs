using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FIVE.VelveRia;

/// <summary>
/// Bindings to the five_jxr native library, which decodes JPEG XR compressed
/// blocks of CZI files.
///
/// The library is optional. It is looked for at the path given in the
/// FIVE_JXR_LIBRARY variable, next to this assembly (also under
/// runtimes/{rid}/native), and through the runtime's own search. A copy without
/// it refuses compressed CZIs with <see cref="MissingLibraryText"/>.
/// </summary>
internal static partial class JpegXrDecoder
{
    private const int ExpectedApiVersion = 1;

    /// <summary>Test only: behave exactly as a copy that lost its library.</summary>
    internal static bool SimulateMissingLibrary { get; set; }

    /// <summary>The message given when the decoder is missing, with the load error if there was one.</summary>
    public static string MissingLibraryText =>
        $"this copy of Five is missing its JPEG XR decoder ({NativeFileName})" +
        (SimulateMissingLibrary || Library.Value.error is null ? "" : ": " + Library.Value.error);

    /// <summary>
    /// Loaded once, on first use, and cached for the process, including a failed result.
    /// </summary>
    private static readonly Lazy<(nint handle, string? error)> Library = new(Load);

    /// <summary>True when the native library was loaded and is not being simulated as missing.</summary>
    public static bool IsAvailable => !SimulateMissingLibrary && Library.Value.handle != 0;

    /// <summary>The per-platform file name of the native library.</summary>
    public static string NativeFileName =>
        OperatingSystem.IsWindows() ? "five_jxr.dll" :
        OperatingSystem.IsMacOS()   ? "libfive_jxr.dylib" : "libfive_jxr.so";

    /// <summary>
    /// Negative results map to plain messages; any unlisted code is reported by its number. With 2
    /// bytes per pixel, -4 reads "16-bit gray".
    /// </summary>
    private static string Describe(int result, int width, int height, int bytesPerPixel) => result switch
    {
        -2 => "out of memory",
        -3 => "the block is not a JPEG XR image",
        -4 => $"its pixels are not {8 * bytesPerPixel}-bit gray, as the CZI directory says",
        -5 => $"its size differs from the {width} x {height} pixels the CZI directory gives",
        -6 => "the JPEG XR data is damaged",
        -7 => "the JPEG XR data is cut short (a damaged or incompletely copied file)",
        _  => $"error {result}",
    };

    private static (nint handle, string? error) Load()
    {
        string? lastError = null;
        foreach (var candidate in Candidates())
        {
            if (!File.Exists(candidate) ||
                !NativeLibrary.TryLoad(candidate, out var handle)) continue;
            var (symbols, error) = Exports(handle, candidate);
            // A library that loads but lacks the expected exports is skipped, and the next
            // candidate is tried; its error is kept for the message.
            if (symbols != 0) return (symbols, null);
            lastError = error;
        }

        // When no candidate file loaded, the runtime's own search by bare name is tried last, so
        // an explicit path or a copy beside the assembly wins over one found elsewhere.
        if (NativeLibrary.TryLoad("five_jxr", typeof(JpegXrDecoder).Assembly,
                                  DllImportSearchPath.AssemblyDirectory, out var dllHandle))
        {
            var (symbols, error) = Exports(dllHandle, "five_jxr");
            if (symbols != 0) return (symbols, null);
            lastError = error;
        }

        System.Diagnostics.Trace.WriteLine("[CZI] JPEG XR decoder not available: " +
            (lastError ?? NativeFileName + " was not found") + ".");
        // A zero handle means unavailable; the error may still be null when no file was ever
        // found.
        return (0, lastError);
    }

    private static IEnumerable<string> Candidates()
    {
        // An empty or blank variable is ignored rather than treated as a path.
        if (Environment.GetEnvironmentVariable("FIVE_JXR_LIBRARY") is { } path &&
            !string.IsNullOrWhiteSpace(path))
            yield return path;

        foreach (var folder in new[] { AppContext.BaseDirectory,
                                       Path.GetDirectoryName(typeof(JpegXrDecoder).Assembly.Location) })
        {
            // The assembly location can be empty, for example in a single-file bundle, and is then
            // skipped.
            if (string.IsNullOrEmpty(folder)) continue;
            yield return Path.Combine(folder, NativeFileName);
            yield return Path.Combine(folder, "runtimes",
                                      RuntimeInformation.RuntimeIdentifier,
                                      "native",
                                      NativeFileName);
        }
    }
}
