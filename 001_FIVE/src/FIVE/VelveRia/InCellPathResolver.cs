/*
 * Finds imaging plate folders under a base directory, and separately maps stored paths from one
 * base onto another. Traversal walks the base's immediate subfolders in parallel and asks
 * XDCE.GetXDCEPaths for metadata files in each folder or its children. Each file is resolved to
 * the plate folder it describes and queued as a (metadata path, plate folder) pair; pairs found
 * under JDCE_Info/XDCE_Info folders are held back and promoted only when no plate with the same
 * name was found elsewhere. Unrestricted results are cached per base path, and on Windows a
 * FileSystemWatcher evicts that entry when files change. Per-folder metadata lookups and
 * folder-count statistics are static state, reset when a traversal starts on a different drive
 * root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;

namespace FIVE.VelveRia
{
    public static class InCellPathResolver
    {
        /// <summary>
        /// One watcher per base path that has a cached traversal, keyed by the exact BasePath
        /// string passed to GetOrTraverseDirectories; its presence stops SetupWatcher from creating
        /// a second one.
        /// </summary>
        public static ConcurrentDictionary<string, FileSystemWatcher> _watchers = new ConcurrentDictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Mapping of base paths to the leaf directories that should be returned for traversal requests
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentQueue<(string key, string value)>> CachedSearches = new ConcurrentDictionary<string, ConcurrentQueue<(string key, string value)>>();

        /// <summary>
        /// Re-maps a (windows) path from one base back to a new base
        /// </summary>
        /// <returns></returns>
        public static string AdjustPathOverall(string PrevBase, string NewBase, string PathToAdjust)
        {
            // Null inputs become empty strings so the later comparisons and Replace calls never
            // see null.
            PrevBase = PrevBase?.Trim() ?? "";
            NewBase = NewBase?.Trim() ?? "";
            PathToAdjust = PathToAdjust?.Trim() ?? "";

            // With nothing to map, or no new base to map onto, the input is returned as trimmed.
            if (string.IsNullOrWhiteSpace(PathToAdjust) || string.IsNullOrWhiteSpace(NewBase))
                return PathToAdjust;

            string previousBase = TrimTrailingPathSeparators(PrevBase);
            string newBase = TrimTrailingPathSeparators(NewBase);

            // Bases are compared without trailing separators and ignoring case, so "D:\Images\"
            // and "d:\images" count as the same base and the path is left alone.
            if (string.Equals(previousBase, newBase, StringComparison.OrdinalIgnoreCase))
                return PathToAdjust;

            // Preferred route: the path sits under the previous base on a separator boundary.
            // Example: PrevBase "D:\Images\", NewBase "E:\Archive", path "D:\Images\Plate1\a.xdce"
            // gives suffix "Plate1\a.xdce" and result "E:\Archive\Plate1\a.xdce".
            if (TryGetRelativePathSuffix(PathToAdjust, previousBase, out string? suffix))
                return CombineBaseAndSuffix(newBase, suffix);

            // Second route, tried when the path is not under the previous base: a drive-letter or
            // UNC path is moved onto a new base that is a forward-slash absolute path.
            if (TryRebaseWindowsPathToUnixMount(PathToAdjust, newBase, out string? rebased))
                return rebased;

            // Last resort: every case-insensitive occurrence of the untrimmed previous base is
            // replaced, and separators are then switched to the style of the new base. If nothing
            // was replaced the input comes back unchanged.
            if (!string.IsNullOrWhiteSpace(PrevBase))
            {
                string replaced = PathToAdjust.Replace(PrevBase, NewBase, StringComparison.OrdinalIgnoreCase);
                if (!string.Equals(replaced, PathToAdjust, StringComparison.OrdinalIgnoreCase))
                    return NormalizeSeparatorsForBase(replaced, newBase);
            }

            return PathToAdjust;
        }

        /// <summary>
        /// Succeeds only when basePath is a whole-segment prefix of fullPath. "D:\Img" matches
        /// "D:\Img\x" (suffix "x") and "D:\Img" itself (empty suffix), but not "D:\Images\x",
        /// because the character after the prefix must be a separator.
        /// </summary>
        private static bool TryGetRelativePathSuffix(string fullPath, string basePath, out string suffix)
        {
            suffix = "";
            if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(basePath))
                return false;
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return false;
            if (fullPath.Length == basePath.Length)
                return true;

            char separator = fullPath[basePath.Length];
            if (!IsPathSeparator(separator))
                return false;

            suffix = fullPath.Substring(basePath.Length + 1);
            return true;
        }

        /// <summary>
        /// Drops the drive letter or UNC server from a Windows path and appends the rest to a
        /// Unix-style base. A base with any backslash, or not starting with '/', is refused.
        /// </summary>
        private static bool TryRebaseWindowsPathToUnixMount(string path, string newBase, out string adjusted)
        {
            adjusted = "";
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(newBase))
                return false;
            if (!newBase.StartsWith("/", StringComparison.Ordinal) || newBase.Contains('\\'))
                return false;

            string suffix = "";
            // Drive-letter form: "D:\data\x" leaves suffix "data\x".
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                suffix = path.Substring(2).TrimStart('\\', '/');
            }
            else if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                string[] uncParts = path.TrimStart('\\', '/')
                    .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

                // For a file mounted directly as //server/share/dataset.zarr:
                // ["server", "share", "dataset.zarr"]. Keep only dataset.zarr
                // so it can be combined with /Volumes/share.
                if (uncParts.Length < 3)
                    return false;
                // The server segment is dropped and the share is kept for now:
                // "//server/share/a/b" gives "share/a/b". Fewer than three segments, which is a
                // bare server or share, is refused.
                suffix = string.Join("/", uncParts.Skip(1));
            }
            else
            {
                return false;
            }

            // The path named only a drive root, so it maps to the new base itself.
            if (string.IsNullOrWhiteSpace(suffix))
            {
                adjusted = newBase;
                return true;
            }

            // If the first suffix segment equals the mount's last folder name, that segment is
            // removed so it is not doubled. Example: suffix "share/a/b" with base "/Volumes/share"
            // becomes "a/b", giving "/Volumes/share/a/b"; "D:\data\x" onto "/Volumes/data" gives
            // "/Volumes/data/x".
            string inferredDomainCheck = suffix.Split(new[] { '\\', '/' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            string selectedMountName = Path.GetFileName(newBase.TrimEnd('\\', '/'));
            if (!string.IsNullOrWhiteSpace(inferredDomainCheck) &&
                string.Equals(inferredDomainCheck, selectedMountName, StringComparison.OrdinalIgnoreCase))
            {
                suffix = suffix.Length == inferredDomainCheck.Length ? "" : suffix.Substring(inferredDomainCheck.Length + 1);
            }

            adjusted = CombineBaseAndSuffix(newBase, suffix);
            return true;
        }

        /// <summary>
        /// Joins with exactly one separator, chosen from the base's own style, and rewrites the
        /// other separator kind in the suffix to match. An empty or blank suffix returns the base
        /// untouched.
        /// </summary>
        private static string CombineBaseAndSuffix(string basePath, string suffix)
        {
            if (string.IsNullOrWhiteSpace(suffix))
                return basePath;

            char preferred = PreferredSeparatorForBase(basePath);
            string trimmedBase = TrimTrailingPathSeparators(basePath);
            string normalizedSuffix = suffix.TrimStart('\\', '/').Replace(preferred == '/' ? '\\' : '/', preferred);
            return trimmedBase + preferred + normalizedSuffix;
        }

        /// <summary>
        /// Strips trailing slashes but never reduces a root to nothing. "E:\Archive\" becomes
        /// "E:\Archive", while on Windows "D:\" stays "D:\" because its trimmed form equals the
        /// trimmed root; "/" stays "/" because trimming leaves an empty string.
        /// </summary>
        private static string TrimTrailingPathSeparators(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path ?? "";

            string root = Path.GetPathRoot(path) ?? "";
            string trimmed = path.TrimEnd('\\', '/');
            if (!string.IsNullOrWhiteSpace(trimmed) && !string.Equals(trimmed, root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return trimmed;
            return path;
        }

        private static bool IsPathSeparator(char value)
        {
            return value == '/' || value == '\\';
        }

        /// <summary>
        /// A base using only '/' or only '\' sets the style; a base with both kinds, or with
        /// neither, falls back to the running platform's separator.
        /// </summary>
        private static char PreferredSeparatorForBase(string basePath)
        {
            if (basePath.Contains('/') && !basePath.Contains('\\'))
                return '/';
            if (basePath.Contains('\\') && !basePath.Contains('/'))
                return '\\';
            return Path.DirectorySeparatorChar;
        }

        private static string NormalizeSeparatorsForBase(string path, string basePath)
        {
            char preferred = PreferredSeparatorForBase(basePath);
            return path.Replace(preferred == '/' ? '\\' : '/', preferred);
        }

        /// <summary>
        /// Single-level listing used for top-level folders, child folders and the metadata search
        /// in shallow bases; hidden, system, offline and similar entries are skipped and unreadable
        /// folders are ignored instead of throwing.
        /// </summary>
        public static EnumerationOptions options = new EnumerationOptions
        {
            ReturnSpecialDirectories = false,
            BufferSize = 16384,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.Hidden |
                               FileAttributes.System |
                               FileAttributes.Device |
                               FileAttributes.Temporary |
                               FileAttributes.SparseFile |
                               FileAttributes.Offline
        };
        /// <summary>
        /// Same filters but recursing up to three levels, handed to the metadata search for
        /// children of bases at depth 3.
        /// </summary>
        public static EnumerationOptions RecurseSome = new EnumerationOptions
        {
            ReturnSpecialDirectories = false,
            BufferSize = 16384,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MaxRecursionDepth = 3,
            AttributesToSkip = FileAttributes.Hidden |
                               FileAttributes.System |
                               FileAttributes.Device |
                               FileAttributes.Temporary |
                               FileAttributes.SparseFile |
                               FileAttributes.Offline
        };
        /// <summary>
        /// Recurses up to six levels, used for children of bases at depth 4 or more.
        /// </summary>
        public static EnumerationOptions RecurseAll = new EnumerationOptions
        {
            ReturnSpecialDirectories = false,
            BufferSize = 16384,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MaxRecursionDepth = 6,
            AttributesToSkip = FileAttributes.Hidden |
                               FileAttributes.System |
                               FileAttributes.Device |
                               FileAttributes.Temporary |
                               FileAttributes.SparseFile |
                               FileAttributes.Offline
        };
        /// <summary>
        /// Per-folder metadata file lists from earlier traversals, one cache for standard searches
        /// and one for vendor-inclusive searches. Only folders that contained metadata are stored,
        /// so folders without it are searched again each time. Both are cleared when the drive root
        /// changes.
        /// </summary>
        public static ConcurrentDictionary<string, string[]> seenPaths = new ConcurrentDictionary<string, string[]>();
        private static readonly ConcurrentDictionary<string, string[]> seenVendorPaths = new ConcurrentDictionary<string, string[]>();

        /// <summary>
        /// Plate-format tokens that GetRecursionDepth looks for inside a plate name.
        /// </summary>
        public static string[] ImageHierarchy = new string[] { "20", "96", "384", "QUAD", "WELL" };

        /// <summary>
        /// Sets up the file system watcher if it has not been created yet, logging any failure
        /// </summary>
        private static void SetupWatcher(string drivePath)
        {
            // One watcher per path; a repeated call for a watched path does nothing.
            if (_watchers.ContainsKey(drivePath))
                return;

            if (!ShouldSetupWatcher(drivePath))
                return;

            try
            {
                var watcher = new FileSystemWatcher(drivePath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true
                };

                // The extra name patterns are added only if a non-public instance property called
                // Filters is found and yields a Collection<string>; otherwise the watcher keeps
                // its default filter.
                var filtersProperty = typeof(FileSystemWatcher).GetProperty(
                            "Filters",
                            BindingFlags.NonPublic | BindingFlags.Instance
                 );

                if (filtersProperty != null)
                {
                    if (filtersProperty.GetValue(watcher) is Collection<string> filters)
                    {
                        filters.Add("*.zip");
                        filters.Add("*.xdce");
                        filters.Add("*.jdce");
                        filters.Add("*.tif");
                    }
                }

                // Any matching file system event drops the cached traversal for this base, so the
                // next GetOrTraverseDirectories call rescans instead of returning stale results.
                watcher.Changed += (s, e) => { CachedSearches.TryRemove(drivePath, out _); };
                watcher.Created += (s, e) => { CachedSearches.TryRemove(drivePath, out _); };
                watcher.Deleted += (s, e) => { CachedSearches.TryRemove(drivePath, out _); };
                watcher.Renamed += (s, e) => { CachedSearches.TryRemove(drivePath, out _); };

                _watchers[drivePath] = watcher;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException)
            {
                Trace.WriteLine($"[Traversal] Skipping filesystem watcher for '{drivePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Watchers are only created on Windows and never for /Volumes mount paths.
        /// </summary>
        private static bool ShouldSetupWatcher(string drivePath)
        {
            if (!OperatingSystem.IsWindows())
                return false;

            return !IsUnixVolumePath(drivePath);
        }

        /// <summary>
        /// Records the plates described by the metadata files found in or under folderPath. The
        /// return value is true only when one of those files resolves to folderPath itself, which
        /// tells the traversal this folder is a plate and need not be descended into. Metadata info
        /// folders and timepoint folders are refused outright so they never stand in for the plate.
        /// </summary>
        private static bool TryAddXDCEPath(
            string folderPath,
            ConcurrentQueue<(string key, string value)> filesBag,
            ConcurrentQueue<string> progressBatch,
            EnumerationOptions options,
            ConcurrentQueue<(string key, string value)>? metadataFallbackBag = null,
            bool includeVendor = false)
        {
            try
            {
                // VALIDATION: Does this folder have plate metadata?
                string folderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (IsMetadataInfoFolder(folderName) || INCELL_Helper.TimePointReg.IsMatch(folderName) || (includeVendor && MetaXpressPlateReader.IsMetaXpressTimePointFolder(folderPath)))
                    return false;
                var cache = includeVendor ? seenVendorPaths : seenPaths;
                // The folder path string, as given, is the cache key, so the same folder reached
                // through a differently spelled path is searched again.
                if (!cache.TryGetValue(folderPath, out var xdcePaths))
                {
                    xdcePaths = XDCE.GetXDCEPaths(folderPath, options, null, includeVendor);
                    if (xdcePaths.Length > 0)
                    {
                        cache.TryAdd(folderPath, xdcePaths);
                    }
                    else
                    {
                        return false; // NOT A PLATE
                    }
                }

                bool matchedCurrentFolder = false;
                // Pairs found while the folder lies inside an info folder go to the fallback bag,
                // to be promoted only later if no other copy of the plate was found.
                bool metadataIsInsideInfoFolder = metadataFallbackBag != null && IsInsideMetadataInfoFolder(folderPath);
                foreach (var xdcePath in xdcePaths)
                {
                    string platePath = ResolvePlateFolderForMetadata(folderPath, xdcePath);
                    if (IsSameDirectory(folderPath, platePath))
                        matchedCurrentFolder = true;

                    if (metadataIsInsideInfoFolder)
                    {
                        Trace.WriteLine("[Traversal] Deferring metadata mirror candidate: " + xdcePath + " -> " + platePath);
                        metadataFallbackBag!.Enqueue((xdcePath, platePath));
                    }
                    else
                    {
                        filesBag.Enqueue((xdcePath, platePath));
                    }
                    // Each plate path is also counted in the progress batch; the traversal reports
                    // progress once this batch grows past 50.
                    progressBatch.Enqueue(platePath);
                }

                return matchedCurrentFolder;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error checking " + folderPath + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps a metadata file to the folder to show as the plate. Vendor formats decide for
        /// themselves; otherwise the choice is a mirrored sibling plate folder, then the parent of
        /// an info or timepoint0 folder, then the metadata file's own folder.
        /// </summary>
        private static string ResolvePlateFolderForMetadata(string searchFolder, string metadataPath)
        {
            if (VendorPlateMetadata.IsVendorMetadataFile(metadataPath))
                return VendorPlateMetadata.ResolvePlateFolder(metadataPath);

            string metadataFolder = Path.GetDirectoryName(metadataPath) ?? searchFolder;
            string metadataFolderName = Path.GetFileName(metadataFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            // Example: for "P/JDCE_Info/Plate1/x.jdce", the metadata folder "Plate1" sits inside
            // JDCE_Info, so "P/Plate1" is returned if that directory exists.
            if (TryResolveMetadataMirrorSibling(metadataFolder, metadataFolderName, out string siblingPlateFolder))
                return siblingPlateFolder;

            // Modern R3D plates may expose metadata from the timepoint folder or
            // from <plate>/JDCE_Info|XDCE_Info. Those containers should never be
            // returned as the selectable plate.
            if (IsMetadataContainerFolder(metadataFolderName))
            {
                // Example: "P/XDCE_Info/x.xdce" resolves to "P". A container at a root with no
                // parent falls through and is returned as is.
                DirectoryInfo? parent = Directory.GetParent(metadataFolder);
                if (parent != null)
                    return parent.FullName;
            }

            return metadataFolder;
        }

        /// <summary>
        /// Succeeds only when metadataFolder's parent is an info folder and a folder of the same
        /// name exists beside that info folder; it checks the disk for that folder.
        /// </summary>
        private static bool TryResolveMetadataMirrorSibling(string metadataFolder, string metadataFolderName, out string siblingPlateFolder)
        {
            siblingPlateFolder = "";
            if (string.IsNullOrWhiteSpace(metadataFolder) || string.IsNullOrWhiteSpace(metadataFolderName))
                return false;

            DirectoryInfo? container;
            // Failures while reading the parent are treated as "no mirror".
            try { container = Directory.GetParent(metadataFolder); }
            catch { return false; }
            if (container == null || !IsMetadataInfoFolder(container.Name))
                return false;

            var parentContainer = container.Parent;
            if (parentContainer == null)
                return false;
            string candidate = Path.Combine(parentContainer.FullName, metadataFolderName);
            if (!Directory.Exists(candidate))
                return false;

            siblingPlateFolder = candidate;
            return true;
        }

        /// <summary>
        /// Matches the three metadata info folder names, ignoring case.
        /// </summary>
        private static bool IsMetadataInfoFolder(string folderName)
        {
            return folderName.Equals("JDCE_Info", StringComparison.OrdinalIgnoreCase)
                || folderName.Equals("XDCE_Info", StringComparison.OrdinalIgnoreCase)
                || folderName.Equals("XDCEInfo", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMetadataContainerFolder(string folderName)
        {
            return IsMetadataInfoFolder(folderName) || folderName.Equals("timepoint0", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both paths are made absolute, stripped of trailing separators and compared ignoring
        /// case; a path that GetFullPath cannot expand is compared as written.
        /// </summary>
        private static bool IsSameDirectory(string left, string right)
        {
            static string Normalize(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return string.Empty;
                try { value = Path.GetFullPath(value); } catch { }
                return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the folder itself and every ancestor up to the root, so any depth below an info
        /// folder counts. Errors from malformed paths give false.
        /// </summary>
        private static bool IsInsideMetadataInfoFolder(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return false;
            try
            {
                var current = new DirectoryInfo(folderPath);
                while (current != null)
                {
                    if (IsMetadataInfoFolder(current.Name)) return true;
                    current = current.Parent;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Moves deferred info-folder pairs into the results, skipping any that share a plate name
        /// or metadata file name with a result already present. Example: results hold
        /// ("X/Plate1/Plate1.xdce", "X/Plate1"), so the key "Plate1" is taken and the fallback
        /// ("X/XDCE_Info/Plate1/Plate1.xdce", "X/XDCE_Info/Plate1") is skipped.
        /// </summary>
        private static void PromoteMetadataFallbacks(
            ConcurrentQueue<(string key, string value)> filesBag,
            ConcurrentQueue<(string key, string value)>? metadataFallbackBag)
        {
            if (metadataFallbackBag == null || metadataFallbackBag.IsEmpty)
                return;

            // Keys are compared ignoring case, so "plate1" and "Plate1" count as the same plate.
            var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in filesBag.ToArray())
                AddPlateIdentityKeys(existingKeys, item.key, item.value);

            var seenFallback = new HashSet<(string key, string value)>();
            foreach (var item in metadataFallbackBag.ToArray())
            {
                // Identical fallback pairs, which can arise when overlapping recursive searches
                // report the same file, are handled once.
                if (!seenFallback.Add(item))
                    continue;

                if (HasPlateIdentityKey(existingKeys, item.key, item.value))
                {
                    Trace.WriteLine("[Traversal] Skipping metadata mirror candidate because plate metadata already exists: " + item.key + " -> " + item.value);
                    continue;
                }

                filesBag.Enqueue(item);
                // Keys of each promoted entry are registered at once, so a later fallback for the
                // same plate is skipped too.
                AddPlateIdentityKeys(existingKeys, item.key, item.value);
                Trace.WriteLine("[Traversal] Promoted metadata mirror fallback: " + item.key + " -> " + item.value);
            }
        }

        private static bool HasPlateIdentityKey(HashSet<string> keys, string metadataPath, string platePath)
        {
            foreach (var key in EnumeratePlateIdentityKeys(metadataPath, platePath))
            {
                if (keys.Contains(key))
                    return true;
            }
            return false;
        }

        private static void AddPlateIdentityKeys(HashSet<string> keys, string metadataPath, string platePath)
        {
            foreach (var key in EnumeratePlateIdentityKeys(metadataPath, platePath))
                keys.Add(key);
        }

        /// <summary>
        /// Yields up to two keys: the plate folder's name and the metadata file name without
        /// extension. The name "archive" is left out because it does not identify a plate.
        /// </summary>
        private static IEnumerable<string> EnumeratePlateIdentityKeys(string metadataPath, string platePath)
        {
            string plateName = SafeFileName(platePath);
            if (!string.IsNullOrWhiteSpace(plateName))
                yield return plateName;

            string metadataName = Path.GetFileNameWithoutExtension(metadataPath ?? "");
            if (!string.IsNullOrWhiteSpace(metadataName) && !metadataName.Equals("archive", StringComparison.OrdinalIgnoreCase))
                yield return metadataName;
        }

        private static string SafeFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            try { return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Maps a base path depth and folder counts to a recursion depth. Below 3 it is 0; at 5 or
        /// more it is 5 while fewer than 400 subfolders, else 0; at 3 or 4 it is baseDepth - 1
        /// whatever the counts or plate name, for example 4 gives 3.
        /// </summary>
        public static int GetRecursionDepth(string plateName, int baseDepth, int baseFolderCount, int subFolderCount)
        {
            if (baseDepth < 3)
            {
                // Need to handle situations in which the files are directly in the path, namely
                // D:/Projects/SampleImages/20220818-hgnd-s1-exp1/
                return 0;
            }

            // Main plate situation
            // D:/Projects/SampleImages/20220818-hgnd-s1-exp1/Well_A02
            if (baseDepth >= 5)
            {
                if (subFolderCount < 400)
                    return 5;
                return 0;
            }

            else if (baseDepth == 3 || baseDepth == 4)
            {
                if (subFolderCount < 25 || subFolderCount > (baseFolderCount / 2))
                    return baseDepth - 1;
                //Single folder expansion for plate name containment in list

                for (int ihNum = 0; ihNum < ImageHierarchy.Length; ihNum++)
                {
                    if (plateName.Contains(ImageHierarchy[ihNum]))
                        return baseDepth - 1;
                }
                return baseDepth - 1;
            }

            return 0; // Default fallback
        }

        /// <summary>
        /// Running totals across traversals on the same drive: child folders seen and parents that
        /// had at least one child. They feed GetRunningAverage and the percentage reported
        /// mid-scan, and are reset when the drive root changes.
        /// </summary>
        private static long _totalSubFoldersObserved = 0;
        private static long _totalParentsScanned = 0;

        /// <summary>
        /// Average child folders per scanned parent, using 50 until five parents have been counted.
        /// Example: 1200 children over 10 parents gives 120; integer division is floored at 1.
        /// </summary>
        private static int GetRunningAverage()
        {
            long parents = Interlocked.Read(ref _totalParentsScanned);
            // Protect against the first folder being weird
            if (parents < 5) return 50;

            long total = Interlocked.Read(ref _totalSubFoldersObserved);
            return (int)Math.Max(1, total / parents);
        }

        /// <summary>
        /// Returns false only when the report threw; having no worker, progress reporting turned
        /// off, or a pending cancellation return true without reporting, so callers keep trying.
        /// </summary>
        internal static bool TryReportProgress(BackgroundWorker? BW, int percent, object? message)
        {
            // Refresh is async and directory traversal may race with page navigation.
            // If the watcher has gone away, stop reporting rather than crashing the walk.
            if (BW == null || !BW.WorkerReportsProgress || BW.CancellationPending)
                return true;

            try
            {
                BW.ReportProgress(percent, message);
                return true;
            }
            catch (InvalidAsynchronousStateException ex)
            {
                Trace.WriteLine("[Progress] BackgroundWorker target is no longer available; suppressing refresh progress. " + ex.Message);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                Trace.WriteLine("[Progress] BackgroundWorker target was disposed; suppressing refresh progress. " + ex.Message);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                Trace.WriteLine("[Progress] BackgroundWorker progress ignored. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs a standard metadata search first and falls back to a vendor-inclusive search only
        /// when it found nothing, so vendor formats never mix into a non-empty standard result.
        /// </summary>
        public static ConcurrentQueue<(string key, string value)> TraverseDirectories(
                string BasePath,
                BackgroundWorker BW,
                string LimitSearch = "")
        {
            var results = TraverseDirectories(BasePath, BW, LimitSearch, includeVendor: false);
            if (!results.IsEmpty)
                return results;

            return TraverseDirectories(BasePath, BW, LimitSearch, includeVendor: true);
        }

        /// <summary>
        /// One full scan of BasePath's immediate subfolders. Progress reporting, the
        /// metadata-content cache, the drive-change reset, the parallel folder checks, the
        /// base-path failsafe and fallback promotion run in that order.
        /// </summary>
        private static ConcurrentQueue<(string key, string value)> TraverseDirectories(
                string BasePath,
                BackgroundWorker BW,
                string LimitSearch,
                bool includeVendor)
        {
            // Latch shared across worker threads: once a report throws, all later reports from
            // this traversal are skipped.
            int progressUnavailable = 0;
            void ReportTraversalProgress(int percent, string message)
            {
                if (Volatile.Read(ref progressUnavailable) != 0)
                    return;

                if (!TryReportProgress(BW, percent, message))
                    Volatile.Write(ref progressUnavailable, 1);
            }

            var filesBag = new ConcurrentQueue<(string key, string value)>();
            var metadataFallbackBag = new ConcurrentQueue<(string key, string value)>();
            var progressBatch = new ConcurrentQueue<string>();
            // Cache content indexes for the duration of this traversal so the
            // metadata/mirror/fallback resolution below doesn't re-read them.
            SEG_Analysis_Folder.ClearContentCache();

            // LimitSearch filters only the second-level child folders; top-level folders are
            // always all enumerated. "P1" becomes "*P1*".
            string searchPattern = string.IsNullOrWhiteSpace(LimitSearch) ? "*" : "*" + LimitSearch + "*";

            // The first character of the path root stands in for the drive: 'D' for "D:\...", '/'
            // for Unix paths, '\0' for a relative path.
            char myBaseP = Path.GetPathRoot(BasePath)?.FirstOrDefault() ?? '\0';
            if (BaseP != myBaseP)
            {
                // On a different drive the per-folder caches and folder statistics from the
                // previous drive are discarded before scanning.
                seenPaths.Clear();
                seenVendorPaths.Clear();
                BaseP = myBaseP;
                Interlocked.Exchange(ref _totalSubFoldersObserved, 0);
                Interlocked.Exchange(ref _totalParentsScanned, 0);
            }
            // 2. GATHER PHASE
            ReportTraversalProgress(0, "Gathering root folders...");

            // Check at the top level if the BasePath is itself an XDCE folder
            bool basePathIsPlate = false;
            bool basePathIsInsideMetadataInfo = false;
            // Decides whether BasePath is itself a plate, used by the failsafe after the parallel
            // scan. The info-folder flag is set when the base has metadata files that resolve
            // elsewhere and the base lies under an info folder.
            foreach (var xdce in XDCE.GetXDCEPaths(BasePath, options, null, includeVendor))
            {
                if (IsSameDirectory(BasePath, ResolvePlateFolderForMetadata(BasePath, xdce)))
                {
                    basePathIsPlate = true;
                    break;
                }
                if (IsInsideMetadataInfoFolder(BasePath))
                    basePathIsInsideMetadataInfo = true;
            }

            // The parallel work list is only the base's immediate, non-hidden subfolders.
            var directories = Directory.GetDirectories(BasePath, "*", options);
            int TotalWork = directories.Length;

            int completedTopLevelFolders = 0;
            long lastTopLevelProgress = Stopwatch.GetTimestamp();

            // Throttles progress to about once a second, with the last folder always reported.
            // CompareExchange lets only the thread that still sees the previous timestamp report,
            // so concurrent finishers don't report twice. Example: 10 of 40 folders done reports
            // 25%.
            void ReportCompletedTopLevelFolder()
            {
                int completed = Interlocked.Increment(ref completedTopLevelFolders);
                long now = Stopwatch.GetTimestamp();
                long last = Interlocked.Read(ref lastTopLevelProgress);
                if (completed < TotalWork && Stopwatch.GetElapsedTime(last, now) < TimeSpan.FromSeconds(1))
                    return;
                if (Interlocked.CompareExchange(ref lastTopLevelProgress, now, last) != last)
                    return;
                // An empty folder list reports 100%, avoiding division by zero.
                int percent = TotalWork == 0 ? 100 : Math.Clamp((int)((completed * 100L) / TotalWork), 0, 100);
                ReportTraversalProgress(percent, $"Scanning {completed}/{TotalWork} acquisition folders; found {filesBag.Count} plates.");
            }

            ReportTraversalProgress(0, $"Found {TotalWork} acquisition folders. Starting Parallel Scan...");

            var po = new ParallelOptions
            {
                MaxDegreeOfParallelism = CoreImageLoader.CpuBudget.RecommendedIoWorkers
            };

            try
            {
                int BaseDepth = GetDepth(BasePath);
                // Folder failures are swallowed inside the loop body, so one unreadable folder
                // doesn't stop the others; the finally still counts it as completed.
                Parallel.ForEach(directories, po, DIsubPath =>
                {
                    try
                    {
                        string folderName = Path.GetFileName(DIsubPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        // Timepoint folders belong to a plate and are never treated as acquisition
                        // folders.
                        if (INCELL_Helper.TimePointReg.IsMatch(folderName) || (includeVendor && MetaXpressPlateReader.IsMetaXpressTimePointFolder(DIsubPath)))
                            return;

                        // 1. ROOT CHECK: Is this folder itself a plate?
                        // If yes, we stop and do not look into its children.
                        if (TryAddXDCEPath(DIsubPath, filesBag, progressBatch, options, metadataFallbackBag, includeVendor))
                        {
                            return;
                        }

                        // 2. SCAN CHILDREN
                        int childRows = 0;

                        // The deeper the base path, the deeper the metadata search below each
                        // child: single level up to depth 2, three levels at depth 3, six levels
                        // at depth 4 or more.
                        foreach (var sDIsubDir in Directory.EnumerateDirectories(DIsubPath, searchPattern, options))
                        {
                            childRows++;
                            if (BaseDepth <= 2)
                            {
                                TryAddXDCEPath(sDIsubDir, filesBag, progressBatch, options, metadataFallbackBag, includeVendor);
                            }
                            else if (BaseDepth == 3)
                            {
                                TryAddXDCEPath(sDIsubDir, filesBag, progressBatch, RecurseSome, metadataFallbackBag, includeVendor);
                            }
                            else if (BaseDepth >= 4)
                            {
                                TryAddXDCEPath(sDIsubDir, filesBag, progressBatch, RecurseAll, metadataFallbackBag, includeVendor);
                            }
                        }

                        // Only parents with children count towards the running average.
                        if (childRows > 0)
                        {
                            Interlocked.Add(ref _totalSubFoldersObserved, childRows);
                            Interlocked.Increment(ref _totalParentsScanned);
                        }

                        if (progressBatch.Count > 50)
                        {
                            // Percentage here is parents scanned so far against this traversal's
                            // top-level folder count, and the drained batch restarts the count
                            // towards the next report.
                            int computedPer = (int)(((double)Interlocked.Read(ref _totalParentsScanned) / TotalWork) * 100);
                            ReportTraversalProgress(computedPer, $"Scanning... Found {filesBag.Count} plates.");
                            while (progressBatch.TryDequeue(out _)) { }
                        }

                    }
                    catch (Exception) { }
                    finally
                    {
                        ReportCompletedTopLevelFolder();
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Critical Traversal Error: " + ex.Message);
            }

            // Failsafe
            // If nothing was found below the Base Path, the metadata may sit at its root
            if (basePathIsPlate && filesBag.IsEmpty)
            {
                TryAddXDCEPath(BasePath, filesBag, progressBatch, options, metadataFallbackBag, includeVendor);
            }
            else if (basePathIsInsideMetadataInfo && filesBag.IsEmpty)
            {
                TryAddXDCEPath(BasePath, filesBag, progressBatch, options, metadataFallbackBag, includeVendor);
            }

            // Promotion runs after every worker has finished, so the deferred copies are compared
            // against the complete result set.
            PromoteMetadataFallbacks(filesBag, metadataFallbackBag);

            ReportTraversalProgress(100, $"Traversal Complete. Found {filesBag.Count} items.");

            return filesBag;
        }

        /// <summary>
        /// Cached entry point. A missing path returns a new empty queue after two progress
        /// messages. Cache lookups and stores happen only for unrestricted searches, since a
        /// LimitSearch result covers only part of the tree.
        /// </summary>
        public static ConcurrentQueue<(string key, string value)> GetOrTraverseDirectories(
                            string BasePath,
                            BackgroundWorker BW,
                            string LimitSearch = "")
        {
            if (!Directory.Exists(BasePath))
            {
                TryReportProgress(BW, 0, "Path Does not exist or is Malformed");
                TryReportProgress(BW, 0, "Exiting Traversal");
                return new ConcurrentQueue<(string key, string value)>();
            }

            if (string.IsNullOrWhiteSpace(LimitSearch) && CachedSearches.TryGetValue(BasePath, out var retrieved))
            {
                TryReportProgress(BW, 100, "Retrieving From Cache...");
                // The queue handed out is the one held in the cache, so anything a caller dequeues
                // is gone for later cache hits as well.
                return retrieved;
            }

            var traversed = TraverseDirectories(BasePath, BW, LimitSearch);
            // The watcher is set up before the result is stored; if another caller stored a result
            // first, TryAdd keeps that one and this traversal's queue is returned uncached.
            if (string.IsNullOrWhiteSpace(LimitSearch) && !CachedSearches.ContainsKey(BasePath))
            {
                // Set up the observer to listen when anything occurs here
                SetupWatcher(BasePath);

                CachedSearches.TryAdd(BasePath, traversed);
            }

            return traversed;
        }

        /// <summary>
        /// Drops every cached traversal so the next request rescans. Watcher entries are cleared
        /// only when more than two are held; afterwards SetupWatcher creates new watchers for those
        /// paths.
        /// </summary>
        public static void ResetAfterFolderMaterialization()
        {
            CachedSearches.Clear();
            CachedSearches = new ConcurrentDictionary<string, ConcurrentQueue<(string key, string value)>>();
            if (_watchers.Count > 2)
            {
                _watchers.Clear();
            }
        }

        /// <summary>
        /// Root character of the drive used by the most recent traversal; '\0' before the first
        /// one.
        /// </summary>
        public static char BaseP = '\0';

        /// <summary>
        /// Counts path segments with either separator kind. "D:\Projects\SampleImages\Exp1" is 4; a
        /// trailing separator adds nothing; a path under /Volumes counts one less, so
        /// "/Volumes/share/data" is 3 and matches the drive-letter form. Blank input gives 0 and
        /// anything else at least 1.
        /// </summary>
        public static int GetDepth(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return 0;

            // Count separators manually (fastest for long strings)
            int separatorCount = 0;
            for (int i = 0; i < path.Length; i++)
            {
                if (IsSep(path[i]))
                    separatorCount++;
            }

            // If path ends with a separator, reduce by 1
            if (path.Length > 0 && IsSep(path[path.Length - 1]))
                separatorCount--;

            int depth = separatorCount + 1;
            if (IsUnixVolumePath(path))
                depth--;
            return Math.Max(1, depth);
        }

        static bool IsSep(char c) => c == '/' || c == '\\';

        /// <summary>
        /// Backslashes are read as slashes and trailing slashes ignored; the match on "/Volumes" is
        /// case-sensitive.
        /// </summary>
        private static bool IsUnixVolumePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string normalized = path.Replace('\\', '/').TrimEnd('/');
            return normalized.Equals("/Volumes", StringComparison.Ordinal) ||
                   normalized.StartsWith("/Volumes/", StringComparison.Ordinal);
        }
    }

}
