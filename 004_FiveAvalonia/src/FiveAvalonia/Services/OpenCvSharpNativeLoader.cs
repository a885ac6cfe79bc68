/*
 * On macOS, registers a DllImport resolver for the OpenCvSharp assembly so that requests for its
 * OpenCvSharpExtern native library are answered from an ordered list of candidate files rather
 * than the default search. Initialize runs at most once per process. When allowed, it preloads
 * Homebrew OpenCV libraries, then eagerly loads the extern. Both the resolver callback and that
 * eager load go through TryLoadOpenCvSharpExtern, which caches the first successful handle and
 * path under a lock, so later calls reuse them. Environment variables supply an explicit path and
 * a Homebrew prefix, switch the Homebrew and library-path fallbacks on, and enable verbose
 * tracing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace FiveAvalonia.Services;

/// <summary>
/// Resolves OpenCvSharp's macOS extern by candidate path.
/// </summary>
/// <remarks>
/// The extern is looked up as <c>libOpenCvSharpExtern.dylib</c> next to the app and
/// under its runtimes folder; Homebrew locations are only probed when allowed.
/// </remarks>
public static class OpenCvSharpNativeLoader
{
    private const string ExternLibraryFileName = "libOpenCvSharpExtern.dylib";

    private static readonly object Sync = new();

    /// <summary>
    /// Set to 1 by the first Initialize call through Interlocked.Exchange. The flag is set even on
    /// non-macOS systems, so later calls never retry.
    /// </summary>
    private static int _initialized;
    /// <summary>
    /// Non-zero once a candidate has loaded. It is read and written only inside the Sync lock.
    /// </summary>
    private static nint _loadedHandle;
    private static string? _loadedPath;

    /// <summary>
    /// Null until a candidate has loaded successfully; afterwards it holds the file that produced
    /// the cached handle.
    /// </summary>
    internal static string? LoadedLibraryPath => _loadedPath;

    /// <summary>
    /// Registers the OpenCvSharp extern resolver once for this process.
    /// </summary>
    public static void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        if (!OperatingSystem.IsMacOS()) return;

        // The resolver is keyed on the assembly that declares Mat, so only that assembly's
        // DllImports are routed through it.
        var assembly = typeof(OpenCvSharp.Mat).Assembly;

        try
        {
            NativeLibrary.SetDllImportResolver(assembly, ResolveOpenCvSharpExtern);
        }
        catch (InvalidOperationException)
        {
            // A resolver is already registered. Keep the existing resolver and
            // still prewarm candidates so failures move to startup/diagnostics.
        }

        // This runs before the extern load so that the OpenCV dylibs found under Homebrew are
        // already loaded when the extern is probed.
        if (AllowHomebrewFallback())
            TryPreloadHomebrewOpenCvDependencies();

        // The result is ignored. A failure caches nothing, so the resolver callback searches the
        // candidates again on the first real DllImport.
        TryLoadOpenCvSharpExtern(out _);
    }

    /// <summary>
    /// Test hook that takes the base directory, explicit path and prefix as arguments. The Homebrew
    /// switch, current directory, user profile and library-path variables are still read from the
    /// environment.
    /// </summary>
    internal static IReadOnlyList<string> GetMacCandidatePathsForTest(
        string baseDirectory,
        string? explicitExternPath = null,
        string? homebrewPrefix = null)
    {
        return BuildCandidatePaths(baseDirectory, explicitExternPath, homebrewPrefix).ToArray();
    }

    private static nint ResolveOpenCvSharpExtern(
        string libraryName,
        System.Reflection.Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Returning zero hands any other library name back to the runtime's default probing.
        if (!IsOpenCvSharpExternName(libraryName)) return IntPtr.Zero;
        return TryLoadOpenCvSharpExtern(out var handle) ? handle : IntPtr.Zero;
    }

    private static bool TryLoadOpenCvSharpExtern(out nint handle)
    {
        lock (Sync)
        {
            if (_loadedHandle != IntPtr.Zero)
            {
                handle = _loadedHandle;
                return true;
            }

            // FIVE_OPENCVSHARP_EXTERN wins; OPENCVSHARP_EXTERN_PATH is consulted only when the
            // first variable is unset.
            foreach (var candidate in BuildCandidatePaths(
                         AppContext.BaseDirectory,
                         Environment.GetEnvironmentVariable("FIVE_OPENCVSHARP_EXTERN")
                         ?? Environment.GetEnvironmentVariable("OPENCVSHARP_EXTERN_PATH"),
                         Environment.GetEnvironmentVariable("HOMEBREW_PREFIX")))
            {
                // Candidates are produced lazily, so enumeration stops at the first file that
                // loads. Paths that do not exist are skipped without a load attempt.
                if (!File.Exists(candidate)) continue;

                if (NativeLibrary.TryLoad(candidate, out handle))
                {
                    _loadedHandle = handle;
                    _loadedPath = candidate;
                    System.Diagnostics.Trace.WriteLine("[OpenCvSharp] Loaded native extern: " + _loadedPath);
                    return true;
                }

                // Failed loads are traced only when FIVE_OPENCV_NATIVE_TRACE is "1", while a
                // successful load is always traced.
                TraceIfEnabled("[OpenCvSharp] Could not load native extern candidate: " + candidate);
            }

            handle = IntPtr.Zero;
            return false;
        }
    }

    /// <summary>
    /// The order is: explicit entries, then three app-relative locations, then (only if Homebrew
    /// fallback is allowed) the current directory, ~/.local/lib, each Homebrew prefix,
    /// DYLD_LIBRARY_PATH and LD_LIBRARY_PATH. Duplicates are not removed.
    /// </summary>
    private static IEnumerable<string> BuildCandidatePaths(
        string? baseDirectory,
        string? explicitExternPath,
        string? homebrewPrefix)
    {
        foreach (var path in ExpandExplicitExternPath(explicitExternPath))
            yield return path;

        if (!string.IsNullOrWhiteSpace(baseDirectory))
        {
            yield return Path.Combine(baseDirectory, ExternLibraryFileName);
            yield return Path.Combine(
                baseDirectory,
                "runtimes",
                "osx-arm64",
                "native",
                ExternLibraryFileName);
            yield return Path.Combine(
                baseDirectory,
                "MacOsNative",
                "osx-arm64",
                ExternLibraryFileName);
        }

        if (AllowHomebrewFallback())
        {
            var currentDirectory = Environment.CurrentDirectory;
            if (!string.IsNullOrWhiteSpace(currentDirectory))
                yield return Path.Combine(
                    currentDirectory,
                    "MacOsNative",
                    "osx-arm64",
                    ExternLibraryFileName);

            // Optional user-local fallback.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
                yield return Path.Combine(userProfile, ".local", "lib", ExternLibraryFileName);

            foreach (var prefix in HomebrewPrefixes(homebrewPrefix))
            {
                yield return Path.Combine(prefix, "lib", ExternLibraryFileName);
                yield return Path.Combine(
                    prefix,
                    "opt",
                    "opencvsharp",
                    "lib",
                    ExternLibraryFileName);
            }

            foreach (var path in SplitPathList(Environment.GetEnvironmentVariable("DYLD_LIBRARY_PATH")))
                yield return Path.Combine(path, ExternLibraryFileName);

            foreach (var path in SplitPathList(Environment.GetEnvironmentVariable("LD_LIBRARY_PATH")))
                yield return Path.Combine(path, ExternLibraryFileName);
        }
    }

    /// <summary>
    /// An entry already ending in the extern file name (compared case-insensitively) is used as is;
    /// any other entry is treated as a directory. For example,
    /// "/x/lib:/y/libOpenCvSharpExtern.dylib" yields "/x/lib/libOpenCvSharpExtern.dylib" and then
    /// "/y/libOpenCvSharpExtern.dylib".
    /// </summary>
    private static IEnumerable<string> ExpandExplicitExternPath(string? explicitExternPath)
    {
        foreach (var value in SplitPathList(explicitExternPath))
        {
            if (Path.GetFileName(value).Equals(
                    ExternLibraryFileName,
                    StringComparison.OrdinalIgnoreCase))
            {
                yield return value;
            }
            else
            {
                yield return Path.Combine(value, ExternLibraryFileName);
            }
        }
    }

    /// <summary>
    /// The explicit prefix comes first when it is non-blank. If it equals one of the two fixed
    /// prefixes, that prefix is yielded twice.
    /// </summary>
    private static IEnumerable<string> HomebrewPrefixes(string? explicitPrefix)
    {
        if (!string.IsNullOrWhiteSpace(explicitPrefix))
            yield return explicitPrefix;

        yield return "/opt/homebrew";
        yield return "/usr/local";
    }

    private static IEnumerable<string> SplitPathList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            yield break;

        // Entries are trimmed and empty ones dropped, so "a::b " splits into "a" and "b".
        var separator = OperatingSystem.IsWindows() ? ';' : ':';
        foreach (var part in value.Split(
                     separator,
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return part;
        }
    }

    /// <summary>
    /// Loads each listed library that exists under &lt;prefix&gt;/opt/opencv/lib, for every prefix
    /// directory present. Results and handles are discarded.
    /// </summary>
    private static void TryPreloadHomebrewOpenCvDependencies()
    {
        var opencvLibDirs = HomebrewPrefixes(Environment.GetEnvironmentVariable("HOMEBREW_PREFIX"))
            .Select(prefix => Path.Combine(prefix, "opt", "opencv", "lib"))
            .Where(Directory.Exists);

        foreach (var libDir in opencvLibDirs)
        {
            foreach (var library in CommonOpenCvLibraries())
            {
                var path = Path.Combine(libDir, library);
                if (!File.Exists(path)) continue;

                NativeLibrary.TryLoad(path, out _);
            }
        }
    }

    private static IEnumerable<string> CommonOpenCvLibraries()
    {
        yield return "libopencv_core.dylib";
        yield return "libopencv_imgproc.dylib";
        yield return "libopencv_imgcodecs.dylib";
        yield return "libopencv_highgui.dylib";
        yield return "libopencv_videoio.dylib";
        yield return "libopencv_features2d.dylib";
        yield return "libopencv_calib3d.dylib";
        yield return "libopencv_dnn.dylib";
        yield return "libopencv_flann.dylib";
        yield return "libopencv_ml.dylib";
        yield return "libopencv_objdetect.dylib";
        yield return "libopencv_photo.dylib";
        yield return "libopencv_stitching.dylib";
        yield return "libopencv_video.dylib";
    }

    /// <summary>
    /// "libOpenCvSharpExtern.dylib" becomes "libOpenCvSharpExtern", then "OpenCvSharpExtern" and
    /// matches. A bare "OpenCvSharpExtern" matches as well.
    /// </summary>
    private static bool IsOpenCvSharpExternName(string libraryName)
    {
        var name = Path.GetFileNameWithoutExtension(libraryName);
        if (name.StartsWith("lib", StringComparison.OrdinalIgnoreCase))
            name = name[3..];

        return name.Equals("OpenCvSharpExtern", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the exact value "1" enables the fallback; "true" or " 1" do not.
    /// </summary>
    private static bool AllowHomebrewFallback()
        => string.Equals(
            Environment.GetEnvironmentVariable("FIVE_OPENCV_ALLOW_HOMEBREW"),
            "1",
            StringComparison.Ordinal);

    private static void TraceIfEnabled(string message)
    {
        if (string.Equals(
                Environment.GetEnvironmentVariable("FIVE_OPENCV_NATIVE_TRACE"),
                "1",
                StringComparison.Ordinal))
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
