/*
 * Loads the metadata for one imaging plate and exposes it as a lazily loaded image group. The
 * input can be an XDCE XML file, a JDCE JSON file whose referenced CSV rows are converted into the
 * same XML layout, a zip archive holding an XDCE entry, a vendor metadata file, or image-folder
 * metadata. Construction only resolves paths. The first read of Images, KVPs or GetEnumerator runs
 * CheckLoad and LoadNow, which end in LoadFromXML. LoadFromXML builds one XDCE_Image per listed
 * file, checking each path against a set of files listed up front. Calibration values are parsed
 * from the upper-cased key/value table on first use and cached. A second set of methods finds
 * per-well region JSON files and keeps the results in lock-guarded caches. The static isZipped
 * flag is shared between the path-search and zip-reading methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace FIVE.VelveRia
{
    /// <summary>
    /// One plate's metadata. It owns the loaded key/value table, the cached calibration values, the
    /// plate extents and three region-file caches, and fills the image list it inherits from
    /// XDCE_ImageGroup.
    /// </summary>
    public class XDCE : XDCE_ImageGroup
    {
        /// <summary>
        /// This is static, so it is shared by every instance and thread. GetXDCEPaths resets it to
        /// false and GetXMLandPath sets it to true for zip inputs. findXDCEinZip reads it to decide
        /// whether its argument is the zip file itself or a folder to search for zips.
        /// </summary>
        public static bool isZipped = false;
        public static bool singlePathRule = false;
        /// <summary>
        /// Matches a token made of four digits, a dash, two digits, a dash and two digits, with
        /// word boundaries on both ends. ResolvePlateIdFromJdce treats a PlateId containing such a
        /// token as unsuitable and falls back to the project name.
        /// </summary>
        private static readonly Regex JdcePlateIdDatePattern = new(
@"\b\d{4}-\d{2}-\d{2}\b",
            RegexOptions.Compiled);
        /// <summary>
        /// Init sets this to false while it resolves paths and to true once they are resolved.
        /// LoadNow returns before reading any file when it is false, so an instance built with the
        /// parameterless constructor never loads from disk.
        /// </summary>
        public bool Valid;
        /// <summary>
        /// Keys are upper-cased by LoadFromXML. The field stays null until a load finds an
        /// AutoLeadAcquisitionProtocol element. The calibration getters treat null as "no metadata"
        /// and return their sentinel.
        /// </summary>
        private Dictionary<string, object> _KVPs;
        /// <summary>
        /// Set to the metadata file name without its extension, or to the vendor plate id when the
        /// vendor header provides one. ToString returns it.
        /// </summary>
        public string NameString;
        public bool Loaded;
        /// <summary>
        /// Twelve grid offsets: every (dx, dy) with |dx| + |dy| of 1 or 2, excluding (0, 0).
        /// Get_Adjacent_ZFocus_Average visits them to find neighbouring fields.
        /// </summary>
        public static List<System.Tuple<int, int>> SurroundIndices = new List<System.Tuple<int, int>>()
       {
            new (-2, 0),
            new (-1, -1), new (-1, 0), new (-1, 1),
            new (0, -2), new (0, -1), new (0, 1), new (0, 2),
            new (1, -1), new (1, 0), new (1, 1),
            new (2, 0)
       };

        public static List<System.Tuple<int, int>> SurroundIndices_Fancy = new List<System.Tuple<int, int>>()
        {            new (-2, -1), new (-2, 0), new (-2, 1),
            new (-1, -2), new (-1, -1), new (-1, 0), new (-1, 1), new (-1, 2),
            new (0, -2), new (0, -1), new (0, 1), new (0, 2),
            new (1, -1), new (1, 1),
            new (2, -1), new (2, 1)
        };
        private INCELL_MeasuredOffsets _MeasuredOffsets = new INCELL_MeasuredOffsets();
        [XmlIgnore]
        public INCELL_MeasuredOffsets MeasuredOffsets
        {
            get { return _MeasuredOffsets; }
            // Replacing the offsets recomputes plate coordinates for every image. Reading Images
            // here can trigger a full metadata load if nothing has been loaded yet.
            set
            {
                _MeasuredOffsets = value;
                foreach (XDCE_Image Image in Images) Image.RecalcPlateCoordinates();
            }
        }

        public void Dispose(bool disposing)
        {
            if (!disposing)
            {
                if (disposing)
                {
                    XMLProvided = null;
                    _KVPs?.Clear();
                    _Images?.Clear();
                    _Wells?.Clear();
                    _Rafts?.Clear();
                    _ImageByName?.Clear();
                }
                disposing = true;
            }
        }
        
        [XmlIgnore] public override List<XDCE_Image> Images
        {
            // CheckLoad runs before the base list is returned, so the first read of the image list
            // loads the metadata synchronously.
            get
            {
                CheckLoad();
                return base.Images;
            }
            
        }
        [XmlIgnore]
        public Dictionary<string, object> KVPs
        {
            get
            {
                // A null table triggers a load from XMLProvided, or from FilePath when that is
                // null. If the loaded document has no AutoLeadAcquisitionProtocol element, the
                // table can still be null afterwards, so callers must check the result.
                if (_KVPs == null) LoadNow(XMLProvided);
                return _KVPs;
            }
            set { _KVPs = value; }
        }
        public string timePointPaths { get; set; }
        /// <summary>
        /// These values mark "not read yet": "[-1]" for the name, NaN for the pixel sizes and
        /// magnification, and -1 for the pixel counts. Each getter parses its key from KVPs only
        /// while its field still holds the marker.
        /// </summary>
        private string _Plate_Name = "[-1]";
        private double _PixelHeight_in_um = double.NaN;
        private double _PixelWidth_in_um = double.NaN;
        private int _ImageWidth_in_Pixels = -1;
        private int _ImageHeight_in_Pixels = -1;
        private float _ObjectiveMagnification = float.NaN;



        public override string ToString()
        {
            return NameString;   
        }
        [XmlIgnore] public string Plate_Name
        {
            get
            {
                // When no table is available, "-1" is returned without caching, so a later call
                // can still pick up the name once KVPs has loaded. The key lookup and the string
                // cast both assume PLATE_NAME is present and stored as a string.
                if (KVPs == null) return "-1";
                if (_Plate_Name == "[-1]") _Plate_Name = (string)KVPs["PLATE_NAME"];
                return _Plate_Name;
            }
            set { _Plate_Name = value; }
        }
        /// <summary>
        /// um
        /// </summary>
        [XmlIgnore] public double PixelHeight_in_um
        {
            get
            {
                // The parsed value is cached in the field, so the key is read at most once. For
                // example, "0.65" parses as invariant. "0,65" fails the invariant parse because
                // NumberStyles.Float does not allow group separators, and is then parsed with the
                // current culture.
                if (double.IsNaN(_PixelHeight_in_um))
                { 
                    if (KVPs == null) return double.NaN;
                    string temp = (string)KVPs["OBJECTIVECALIBRATION_PIXEL_HEIGHT"];
                    // Parsed with the invariant culture first, then the current culture. A missing
                    // key throws, and a bad value throws FormatException.
                    _PixelHeight_in_um = double.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedHeight) ? parsedHeight : double.Parse(temp);
                }
                return _PixelHeight_in_um;
            }
            // The new value is cached and also written back into KVPs as a string formatted with
            // the current culture. Reading KVPs here can trigger a load first.
            set { _PixelHeight_in_um = value; KVPs["OBJECTIVECALIBRATION_PIXEL_HEIGHT"] = value.ToString(); }
        }
        /// <summary>
        /// um
        /// </summary>
        [XmlIgnore] public double PixelWidth_in_um
        {
            get
            {
                // Follows the same rules as PixelHeight_in_um, using the
                // OBJECTIVECALIBRATION_PIXEL_WIDTH key.
                if (double.IsNaN(_PixelWidth_in_um))
                {
                    if (KVPs == null) return double.NaN;
                    string temp = (string)KVPs["OBJECTIVECALIBRATION_PIXEL_WIDTH"];
                    _PixelWidth_in_um = double.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedWidth) ? parsedWidth : double.Parse(temp);
                }
                return _PixelWidth_in_um;
            }
            set { _PixelWidth_in_um = value; KVPs["OBJECTIVECALIBRATION_PIXEL_WIDTH"] = value.ToString(); }
        }
        [XmlIgnore] public int ImageWidth_in_Pixels
        {
            get
            {
                // The value is parsed with int.Parse under the current culture. A missing
                // SIZE_WIDTH key throws KeyNotFoundException, and a non-integer value throws
                // FormatException. Once parsed, the value is cached.
                if (_ImageWidth_in_Pixels == -1)
                {
                    if (KVPs == null) return -1;
                    string temp = (string)KVPs["SIZE_WIDTH"];
                    _ImageWidth_in_Pixels = int.Parse(temp);
                }
                return _ImageWidth_in_Pixels;
            }
            set { _ImageWidth_in_Pixels = value; KVPs["SIZE_WIDTH"] = value.ToString(); }
        }
        [XmlIgnore] public int ImageHeight_in_Pixels
        {
            get
            {
                // Follows the same rules as ImageWidth_in_Pixels, using the SIZE_HEIGHT key.
                if (_ImageHeight_in_Pixels == -1)
                {
                    if (KVPs == null) return -1;
                    string temp = (string)KVPs["SIZE_HEIGHT"];
                    _ImageHeight_in_Pixels = int.Parse(temp);
                }
                return _ImageHeight_in_Pixels;
            }
            set { _ImageHeight_in_Pixels = value; KVPs["SIZE_HEIGHT"] = value.ToString(); }
        }
        [XmlIgnore] public float ObjectiveMagnification
        {
            get
            {
                // When the table is missing or has no key, -1 is returned without caching. A parse
                // is attempted with the invariant culture and then with the current culture, and
                // both write straight into the cache field. A failed TryParse leaves 0 in the
                // field, so the explicit -1 below keeps an unparseable value from being cached as
                // 0.
                if (float.IsNaN(_ObjectiveMagnification))
                {
                    if (KVPs == null) return -1;
                    if (!KVPs.TryGetValue("OBJECTIVECALIBRATION_MAGNIFICATION", out object? rawMagnification) || rawMagnification == null)
                        return -1f;

                    string temp = Convert.ToString(rawMagnification, CultureInfo.InvariantCulture) ?? string.Empty;
                    if (!float.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out _ObjectiveMagnification) &&
                        !float.TryParse(temp, out _ObjectiveMagnification))
                    {
                        _ObjectiveMagnification = -1f;
                    }
                }
                return _ObjectiveMagnification;
            }
            // Unlike the other setters, this one creates an empty table when KVPs is still null
            // after the getter's load attempt, so the write-back cannot hit a null dictionary.
            set { _ObjectiveMagnification = value; if (KVPs == null) {KVPs = new Dictionary<string, object>();} KVPs["OBJECTIVECALIBRATION_MAGNIFICATION"] = value.ToString(); }
        }

        [XmlIgnore]
        public int CameraMaxIntensity
        {
            get
            {
                // A value is used only for vendor plates whose MAXINTENSITY_VALUE parses as an
                // invariant integer between 255 and 65535 inclusive. For example, "4095" returns
                // 4095. "100", a non-numeric value, or any non-vendor plate returns 65535.
                if (IsVendorPlate
                    && KVPs != null
                    && KVPs.TryGetValue("MAXINTENSITY_VALUE", out object? rawMaxIntensity)
                    && int.TryParse(Convert.ToString(rawMaxIntensity, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                    && parsed >= 255
                    && parsed <= 65535)
                {
                    return parsed;
                }

                return 65535;
            }
        }

        [XmlIgnore]
        public bool IsVendorPlate => VendorPlateMetadata.IsVendorMetadataFile(FilePath);

        [XmlIgnore]
        public IReadOnlySet<int> TransmittedLightChannels
        {
            get
            {
                // A new set is built on every call. For a vendor plate whose
                // TRANSMITTEDLIGHT_CHANNELS value is "1, 3,x" the result is {1, 3}: empty pieces
                // are dropped by the split, and "x" is skipped because it does not parse.
                HashSet<int> channels = [];

                if (IsVendorPlate
                    && KVPs != null
                    && KVPs.TryGetValue("TRANSMITTEDLIGHT_CHANNELS", out object? rawChannels))
                {
                    string[] parts = (Convert.ToString(rawChannels, CultureInfo.InvariantCulture) ?? string.Empty)
                        .Split(',', StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int channel))
                            channels.Add(channel);
                    }
                }

                return channels;
            }
        }

        [XmlIgnore]
        public bool VendorPixelSizeAssumed
        {
            get
            {
                // This is true only for a vendor plate whose
                // OBJECTIVECALIBRATION_PIXEL_SIZE_SOURCE value equals "assumed", ignoring case. It
                // is false in every other case, including a missing key.
                return IsVendorPlate
                       && KVPs != null
                       && KVPs.TryGetValue("OBJECTIVECALIBRATION_PIXEL_SIZE_SOURCE", out object? rawSource)
                       && string.Equals(Convert.ToString(rawSource, CultureInfo.InvariantCulture), "assumed", StringComparison.OrdinalIgnoreCase);
            }
        }

        [XmlIgnore]
        public IReadOnlyList<string> VendorPlateNotes
        {
            get
            {
                // The USERCOMMENT value is split on " | " with trimming and empty pieces removed.
                // For example, "a | b |  " gives ["a", "b"]. Non-vendor plates and a missing key
                // give an empty array.
                if (!IsVendorPlate || KVPs == null || !KVPs.TryGetValue("USERCOMMENT", out object? rawComment))
                    return Array.Empty<string>();

                return (Convert.ToString(rawComment, CultureInfo.InvariantCulture) ?? string.Empty)
                    .Split(" | ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
        }

        /// <summary>
        /// This starts true. CheckPlate_um clears it after the first extent computation, and every
        /// later read of the four extents returns the cached values.
        /// </summary>
        private bool CheckPlate_um_Dirty = true;
        /// <summary>
        /// Each extent getter runs CheckPlate_um first, so the first read of any of the four
        /// computes all of them.
        /// </summary>
        public double PlateXMax_um {
            get { CheckPlate_um(); return _PlateXMax_um; }
        }
        private double _PlateXMax_um;
        public double PlateXMin_um {
            get { CheckPlate_um(); return _PlateXMin_um; }
        }
        private double _PlateXMin_um;
        public double PlateYMax_um {
            get { CheckPlate_um(); return _PlateYMax_um; }
        }
        private double _PlateYMax_um;
        public double PlateYMin_um {
            get { CheckPlate_um(); return _PlateYMin_um; }
        }
        private double _PlateYMin_um;
        public string MaskFolder
        {
            // ParentFolder must be set. The path is built from its FullPath, not from this
            // object's FolderPath.
            get { return Path.Combine(ParentFolder.FullPath, INCELL_Folder.DefaultMaskFolderName); }
        }
        /// <summary>
        /// Each cache has its own lock. Building the well-region cache takes the seg-run lock while
        /// it holds the well lock, so code must never hold the seg-run lock while asking for the
        /// well cache, or the two can deadlock.
        /// </summary>
        private readonly object _wellRegionFileCacheLock = new();
        private readonly object _latestSegRunRegionFileCacheLock = new();
        private readonly object _latestSegRunSpotRegionFileCacheLock = new();
        /// <summary>
        /// Caps how many parsed Seg_* run folders AddNewestSegRunRegionCandidates examines, in
        /// sorted order. Folders without a Regions subfolder still count toward the cap.
        /// </summary>
        private const int LatestSegRunRegionFolderScanLimit = 10;
        private Dictionary<string, string> _wellRegionFileCache;
        private Dictionary<string, string> _latestSegRunRegionFileCache;
        private Dictionary<string, string> _latestSegRunSpotRegionFileCache;
        private ConcurrentDictionary<string, int> results = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Builds the cache now if it is missing, so a later FindWellRegionFile call does not pay
        /// for the directory scans.
        /// </summary>
        internal void EnsureWellRegionFileCache()
        {
            GetWellRegionFileCache();
        }

        public void EnsureLatestSegRunRegionFileCache()
        {
            GetLatestSegRunRegionFileCache();
        }

        public void EnsureLatestSegRunSpotRegionFileCache()
        {
            GetLatestSegRunSpotRegionFileCache();
        }

        /// <summary>
        /// Clears all three caches, each under its own lock. The next Find or Ensure call rebuilds
        /// its cache from disk.
        /// </summary>
        internal void InvalidateWellRegionFileCache()
        {
            lock (_wellRegionFileCacheLock)
            {
                _wellRegionFileCache = null;
            }

            lock (_latestSegRunRegionFileCacheLock)
            {
                _latestSegRunRegionFileCache = null;
            }

            lock (_latestSegRunSpotRegionFileCacheLock)
            {
                _latestSegRunSpotRegionFileCache = null;
            }
        }

        public void InvalidateRegionFileCaches()
        {
            InvalidateWellRegionFileCache();
        }

        /// <summary>
        /// A blank well name returns null without building the cache. Lookups ignore case because
        /// the cache uses an OrdinalIgnoreCase comparer, so "b03" finds "B03".
        /// </summary>
        internal string FindWellRegionFile(string wellName)
        {
            if (string.IsNullOrWhiteSpace(wellName))
                return null;

            Dictionary<string, string> cache = GetWellRegionFileCache();
            return cache.TryGetValue(wellName, out string filePath)
                ? filePath
                : null;
        }

        /// <summary>
        /// Returns the non-spot region file for the well from the scanned Seg run folders only.
        /// Legacy Regions_*.json files are not considered here.
        /// </summary>
        internal string FindLatestSegRunRegionFile(string wellName)
        {
            if (string.IsNullOrWhiteSpace(wellName))
                return null;

            Dictionary<string, string> cache = GetLatestSegRunRegionFileCache();
            return cache.TryGetValue(wellName, out string filePath)
                ? filePath
                : null;
        }

        /// <summary>
        /// Returns the well's region file whose name ends in "_Spots", found in the Seg run
        /// folders.
        /// </summary>
        internal string FindLatestSegRunSpotRegionFile(string wellName)
        {
            if (string.IsNullOrWhiteSpace(wellName))
                return null;

            Dictionary<string, string> cache = GetLatestSegRunSpotRegionFileCache();
            return cache.TryGetValue(wellName, out string filePath)
                ? filePath
                : null;
        }

        private Dictionary<string, string> GetWellRegionFileCache()
        {
            // Double-checked fast path: Volatile.Read sees a published cache without taking the
            // lock. The ??= inside the lock makes sure only one thread builds the cache when
            // several miss at once.
            Dictionary<string, string> cache = Volatile.Read(ref _wellRegionFileCache);
            if (cache is not null)
                return cache;

            lock (_wellRegionFileCacheLock)
            {
                _wellRegionFileCache ??= BuildWellRegionFileCache();
                return _wellRegionFileCache;
            }
        }

        /// <summary>
        /// Combines two sources. First, legacy Regions_*.json files in the XDCE folder and in the
        /// plate root, where the newest file per well wins. Then the latest seg-run entries are
        /// written over them, so a seg-run file replaces a legacy file for the same well.
        /// </summary>
        private Dictionary<string, string> BuildWellRegionFileCache()
        {
            Dictionary<string, FileInfo> candidates = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FileInfo> segRunCandidates = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

            string xdceFolder = FolderPath;
            AddLegacyRegionCandidates(candidates, xdceFolder);

            // A timepoint0 folder is stepped up to its parent so that the legacy scan and the Seg
            // folder are looked for at plate level. For example, ".../P1/timepoint0" becomes
            // ".../P1".
            string plateRoot = ParentFolder?.FullPath ?? FolderPath;
            if (!string.IsNullOrWhiteSpace(plateRoot) &&
                Path.GetFileName(plateRoot).Equals("timepoint0", StringComparison.OrdinalIgnoreCase))
            {
                plateRoot = Path.GetDirectoryName(plateRoot);
            }

            AddLegacyRegionCandidates(candidates, plateRoot);
            // This call takes the seg-run cache lock while the well lock is held, and it may build
            // that cache first.
            foreach (KeyValuePair<string, string> segRunFile in GetLatestSegRunRegionFileCache())
                segRunCandidates[segRunFile.Key] = new FileInfo(segRunFile.Value);

            Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, FileInfo> candidate in candidates)
                cache[candidate.Key] = candidate.Value.FullName;
            foreach (KeyValuePair<string, FileInfo> candidate in segRunCandidates)
                cache[candidate.Key] = candidate.Value.FullName;
            return cache;
        }

        private Dictionary<string, string> GetLatestSegRunRegionFileCache()
        {
            Dictionary<string, string> cache = Volatile.Read(ref _latestSegRunRegionFileCache);
            if (cache is not null)
                return cache;

            lock (_latestSegRunRegionFileCacheLock)
            {
                _latestSegRunRegionFileCache ??= BuildLatestSegRunRegionFileCache();
                return _latestSegRunRegionFileCache;
            }
        }

        private Dictionary<string, string> GetLatestSegRunSpotRegionFileCache()
        {
            Dictionary<string, string> cache = Volatile.Read(ref _latestSegRunSpotRegionFileCache);
            if (cache is not null)
                return cache;

            lock (_latestSegRunSpotRegionFileCacheLock)
            {
                _latestSegRunSpotRegionFileCache ??= BuildLatestSegRunSpotRegionFileCache();
                return _latestSegRunSpotRegionFileCache;
            }
        }

        private Dictionary<string, string> BuildLatestSegRunRegionFileCache()
        {
            Dictionary<string, FileInfo> candidates = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

            string plateRoot = ParentFolder?.FullPath ?? FolderPath;
            if (!string.IsNullOrWhiteSpace(plateRoot) &&
                Path.GetFileName(plateRoot).Equals("timepoint0", StringComparison.OrdinalIgnoreCase))
            {
                plateRoot = Path.GetDirectoryName(plateRoot);
            }

            // Expected wells come straight from the _Wells field without loading. When wells have
            // not been built, the set is empty, AllExpectedRegionCandidatesFound never reports
            // completion, and the scan runs to the folder cap.
            HashSet<string> expectedWells = _Wells?.Keys
                .Where(well => !string.IsNullOrWhiteSpace(well))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddNewestSegRunRegionCandidates(candidates, plateRoot, expectedWells, includeSpotRegions: false);

            Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, FileInfo> candidate in candidates)
                cache[candidate.Key] = candidate.Value.FullName;
            return cache;
        }

        private Dictionary<string, string> BuildLatestSegRunSpotRegionFileCache()
        {
            Dictionary<string, FileInfo> candidates = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

            string plateRoot = ParentFolder?.FullPath ?? FolderPath;
            if (!string.IsNullOrWhiteSpace(plateRoot) &&
                Path.GetFileName(plateRoot).Equals("timepoint0", StringComparison.OrdinalIgnoreCase))
            {
                plateRoot = Path.GetDirectoryName(plateRoot);
            }

            HashSet<string> expectedWells = _Wells?.Keys
                .Where(well => !string.IsNullOrWhiteSpace(well))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddNewestSegRunRegionCandidates(candidates, plateRoot, expectedWells, includeSpotRegions: true);

            Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, FileInfo> candidate in candidates)
                cache[candidate.Key] = candidate.Value.FullName;
            return cache;
        }

        /// <summary>
        /// Adds each non-spot Regions_*.json in one folder, keyed by well name and keeping the
        /// newest per well. A missing folder is skipped. Any exception during the scan is traced
        /// and swallowed, and whatever was gathered before it is kept.
        /// </summary>
        private static void AddLegacyRegionCandidates(Dictionary<string, FileInfo> candidates, string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                return;

            try
            {
                foreach (string filePath in Directory.EnumerateFiles(folderPath, "Regions_*.json", SearchOption.TopDirectoryOnly))
                {
                    if (IsSpotRegionFile(filePath))
                        continue;

                    string wellName = WellRegionNameFromFilePath(filePath);
                    AddNewestRegionCandidate(candidates, wellName, filePath);
                }
            }
            catch (Exception err)
            {
                Trace.WriteLine($"[LoadWellRegions] Unable to scan legacy regions folder '{folderPath}': {err.Message}");
            }
        }

        /// <summary>
        /// Collects the Seg_* folders whose names SEG_Analysis_Folder.TryParseFolderName accepts
        /// and sorts them with SEG_Analysis_Folder's own comparison. It then walks each folder's
        /// Regions subfolder in that order. Because AddFirstSegRunRegionCandidate keeps the first
        /// folder's file for a well, the sort order decides which run's region file wins.
        /// </summary>
        private static void AddNewestSegRunRegionCandidates(
            Dictionary<string, FileInfo> candidates,
            string plateRoot,
            HashSet<string> expectedWells,
            bool includeSpotRegions)
        {
            if (string.IsNullOrWhiteSpace(plateRoot))
                return;

            string segRoot = Path.Combine(plateRoot, "Seg");
            if (!Directory.Exists(segRoot))
                return;

            List<SEG_Analysis_Folder> versions = new List<SEG_Analysis_Folder>();
            try
            {
                foreach (string versionFolder in Directory.EnumerateDirectories(segRoot, "Seg_*", SearchOption.TopDirectoryOnly))
                {
                    string folderName = Path.GetFileName(versionFolder);
                    if (!SEG_Analysis_Folder.TryParseFolderName(folderName.AsSpan(), out string version, out int runNumber))
                        continue;

                    DirectoryInfo info = new DirectoryInfo(versionFolder);
                    versions.Add(new SEG_Analysis_Folder
                    {
                        FolderPath = versionFolder,
                        FolderName = folderName,
                        Version = version,
                        RunNumber = runNumber,
                        LastModified = info.LastWriteTime,
                    });
                }
            }
            catch (Exception err) when (err is DirectoryNotFoundException or IOException or UnauthorizedAccessException)
            {
                Trace.WriteLine($"[LoadWellRegions] Unable to scan Seg folder '{segRoot}': {err.Message}");
                return;
            }

            versions.Sort();
            int folderScanCount = 0;

            foreach (SEG_Analysis_Folder version in versions)
            {
                // The count is checked before it is incremented. With a cap of 10, the first ten
                // sorted folders are examined and the eleventh ends the scan.
                if (folderScanCount >= LatestSegRunRegionFolderScanLimit)
                    return;

                folderScanCount++;
                string regionsFolder = Path.Combine(version.FolderPath, "Regions");
                if (!Directory.Exists(regionsFolder))
                    continue;

                try
                {
                    foreach (string filePath in Directory.EnumerateFiles(regionsFolder, "*.json", SearchOption.TopDirectoryOnly))
                    {
                        bool isSpotRegionFile = IsSpotRegionFile(filePath);
                        // Spot and non-spot files are kept apart: a spot-region scan takes only
                        // "_Spots" files, and a normal scan takes only the others.
                        if (includeSpotRegions != isSpotRegionFile)
                            continue;

                        string wellName = WellRegionNameFromFilePath(filePath, includeSpotRegions);
                        AddFirstSegRunRegionCandidate(candidates, wellName, filePath);
                    }
                }
                catch (Exception err) when (err is DirectoryNotFoundException or IOException or UnauthorizedAccessException)
                {
                    Trace.WriteLine($"[LoadWellRegions] Unable to scan Seg regions folder '{regionsFolder}': {err.Message}");
                }

                // Stops early once every expected well has a file. This skips the remaining,
                // lower-priority run folders.
                if (AllExpectedRegionCandidatesFound(candidates, expectedWells))
                    return;
            }
        }

        private static bool AllExpectedRegionCandidatesFound(Dictionary<string, FileInfo> candidates, HashSet<string> expectedWells)
        {
            // A null or empty expected set returns false, because completeness cannot be judged
            // without a well list.
            if (expectedWells is not { Count: > 0 })
                return false;

            foreach (string wellName in expectedWells)
            {
                if (!candidates.ContainsKey(wellName))
                    return false;
            }

            return true;
        }

        private static bool IsSpotRegionFile(string filePath)
        {
            // Looks only at the file stem. For example, "Regions_B03_Spots.json" is a spot file
            // and "Regions_B03.json" is not.
            string fileStem = Path.GetFileNameWithoutExtension(filePath);
            return !string.IsNullOrWhiteSpace(fileStem) &&
                fileStem.EndsWith("_Spots", StringComparison.OrdinalIgnoreCase);
        }

        private static string WellRegionNameFromFilePath(string filePath, bool spotRegionFile = false)
        {
            // Strips an optional "Regions_" prefix, and the "_Spots" suffix only when
            // spotRegionFile is set. "Regions_B03.json" and "B03.json" both give "B03".
            // "Regions_B03_Spots.json" gives "B03" with the flag and "B03_Spots" without it. A
            // blank stem gives null, which the Add methods ignore.
            string fileStem = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrWhiteSpace(fileStem))
                return null;

            if (fileStem.StartsWith("Regions_", StringComparison.OrdinalIgnoreCase))
                fileStem = fileStem.Substring("Regions_".Length);

            if (spotRegionFile && fileStem.EndsWith("_Spots", StringComparison.OrdinalIgnoreCase))
                fileStem = fileStem.Substring(0, fileStem.Length - "_Spots".Length);

            return fileStem;
        }

        /// <summary>
        /// Keeps, per well, the file with the latest UTC write time. On an equal time the file seen
        /// first stays. Blank names and files that no longer exist are ignored.
        /// </summary>
        private static void AddNewestRegionCandidate(Dictionary<string, FileInfo> candidates, string wellName, string filePath)
        {
            if (string.IsNullOrWhiteSpace(wellName) || string.IsNullOrWhiteSpace(filePath))
                return;

            FileInfo info = new FileInfo(filePath);
            if (!info.Exists)
                return;

            if (!candidates.TryGetValue(wellName, out FileInfo existing) ||
                info.LastWriteTimeUtc > existing.LastWriteTimeUtc)
            {
                candidates[wellName] = info;
            }
        }

        /// <summary>
        /// The first file recorded for a well stays unless a newer file turns up in the same
        /// directory. A file from a folder scanned later never replaces it. For example,
        /// "Regions_B03.json" and "B03.json" in one Regions folder both map to "B03", and the newer
        /// one is kept.
        /// </summary>
        private static void AddFirstSegRunRegionCandidate(Dictionary<string, FileInfo> candidates, string wellName, string filePath)
        {
            if (string.IsNullOrWhiteSpace(wellName) || string.IsNullOrWhiteSpace(filePath))
                return;

            FileInfo info = new FileInfo(filePath);
            if (!info.Exists)
                return;

            if (!candidates.TryGetValue(wellName, out FileInfo existing))
            {
                candidates[wellName] = info;
                return;
            }

            if (string.Equals(existing.DirectoryName, info.DirectoryName, StringComparison.OrdinalIgnoreCase) &&
                info.LastWriteTimeUtc > existing.LastWriteTimeUtc)
            {
                candidates[wellName] = info;
            }
        }
        /// <summary>
        /// Each image covers PlateX_um to PlateX_um + PixelWidth_in_um * ImageWidth_in_Pixels, and
        /// the same for Y. For example, X 1000 with 0.65 µm pixels and 2048 pixels gives a right
        /// edge of 2331.2. FusedMultiplyAdd computes a*b+c with a single rounding. The min and max
        /// fields start from the sentinels LoadNow sets, so with no images they keep
        /// double.MaxValue and double.MinValue.
        /// </summary>
        private void CheckPlate_um()
        {
            if (!CheckPlate_um_Dirty) return;
            foreach (XDCE_Image Im in Images)
            {
                double PXMX = Math.FusedMultiplyAdd(PixelWidth_in_um, ImageWidth_in_Pixels, Im.PlateX_um);
                double PYMX = Math.FusedMultiplyAdd(PixelHeight_in_um, ImageHeight_in_Pixels, Im.PlateY_um);
                if (PXMX > _PlateXMax_um) _PlateXMax_um = PXMX;
                if (Im.PlateX_um < _PlateXMin_um) _PlateXMin_um = Im.PlateX_um;
                if (PYMX > _PlateYMax_um) _PlateYMax_um = PYMX;
                if (Im.PlateY_um < _PlateYMin_um) _PlateYMin_um = Im.PlateY_um;
            }
            CheckPlate_um_Dirty = false;
        }

        /// <summary>
        /// Resolves paths through Init. When LoadNow is true, the metadata is read immediately
        /// instead of on first access.
        /// </summary>
        public XDCE(string FilePath, bool LoadNow, string folderPath = null)
        {
            Init(FilePath, LoadNow, folderPath);
        }
        public XDCE(string FilePath, string folderPath=null)
        {
            Init(FilePath, false, folderPath);
        }
        public XDCE()
        {
            // Init does not run here, so FilePath, FolderPath and NameString stay unset and Valid
            // stays false. A later LoadNow without a document therefore reads nothing from disk.
            Loaded = false;
        }
        /// <summary>
        /// Returns at most one path. A path that is itself a metadata file is returned when it
        /// exists. Otherwise the search runs in order: the folder plus any XDCE_Info, JDCE_Info or
        /// XDCEInfo child; then timepoint child folders; then a vendor metadata file when
        /// includeVendor is set. Any exception is traced and gives an empty array.
        /// </summary>
        public static string[] GetXDCEPaths(string folderPath, EnumerationOptions? options, XDCE xdce = null, bool includeVendor = true)
        {
            try
            {
                // Resets the shared zip flag, so a later findXDCEinZip treats its argument as a
                // folder until GetXMLandPath sets the flag again.
                isZipped = false;

                if (string.IsNullOrWhiteSpace(folderPath))
                    return Array.Empty<string>();

                string extension = Path.GetExtension(folderPath);
                // A .zip counts only when its file name contains "archiv", ignoring case. Other
                // zips are treated as folders to search.
                bool explicitMetadataFile =
                    (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                     Path.GetFileName(folderPath).Contains("archiv", StringComparison.OrdinalIgnoreCase)) ||
                    extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase) ||
                    ImageFolderMetadata.IsSupportedMetadataFile(folderPath);
                if (explicitMetadataFile)
                    return File.Exists(folderPath) ? new[] { folderPath } : Array.Empty<string>();

                // Only the buffer size, inaccessible-entry handling, casing and match type come
                // from the caller. Recursion is always off, and AttributesToSkip is None, so
                // hidden and system files are listed too.
                EnumerationOptions queryOptions = new EnumerationOptions
                {
                    AttributesToSkip = FileAttributes.None,
                    BufferSize = options?.BufferSize ?? 16384,
                    IgnoreInaccessible = options?.IgnoreInaccessible ?? true,
                    MatchCasing = options?.MatchCasing ?? MatchCasing.CaseInsensitive,
                    MatchType = options?.MatchType ?? MatchType.Simple,
                    RecurseSubdirectories = false,
                    ReturnSpecialDirectories = false,
                };

                string best = PickBestMetadataFile(EnumerateMetadataSearchDirectories(folderPath, queryOptions, includeTimepoints: false), queryOptions);
                if (best is not null)
                    return [best];

                // Fall back to timepoint directories only when the plate root
                // itself has no direct metadata file.
                best = PickBestMetadataFile(EnumerateMetadataSearchDirectories(folderPath, queryOptions, includeTimepoints: true), queryOptions);
                if (best is not null)
                    return [best];

                if (includeVendor)
                {
                    string vendorMetadataFile = VendorPlateMetadata.FindMetadataFile(folderPath);
                    if (vendorMetadataFile is not null)
                        return [vendorMetadataFile];
                }

                return Array.Empty<string>();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Could not find path: " + folderPath + " - " + e.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Directory.GetFiles lists eagerly, so directory, access and IO errors are raised and
        /// caught here instead of during the caller's loop.
        /// </summary>
        private static IEnumerable<string> EnumerateMetadataFiles(string folderPath, string searchPattern, EnumerationOptions options)
        {
            try
            {
                return Directory.GetFiles(folderPath, searchPattern, options);
            }
            catch (DirectoryNotFoundException)
            {
                return Array.Empty<string>();
            }
            catch (UnauthorizedAccessException)
            {
                // The root folder may be non-readable while a timepoint child holds the actual metadata file.
                return Array.Empty<string>();
            }
            catch (IOException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Keeps the first file of each kind across the directories in the order given, and returns
        /// the first found in priority order: jdce, then archive zip, then xdce, then image-folder
        /// metadata. Scanning stops after the first directory that contains a jdce. For example, a
        /// root holding a.xdce with an XDCE_Info child holding b.jdce returns b.jdce. The else-if
        /// chain counts each file toward one kind only.
        /// </summary>
        private static string PickBestMetadataFile(IEnumerable<string> directories, EnumerationOptions options)
        {
            string jdce = null;
            string kvabArchive = null;
            string xdce = null;
            string imageFolderMetadata = null;

            foreach (string directory in directories)
            {
                foreach (string filePath in EnumerateMetadataFiles(directory, "*", options))
                {
                    string ext = Path.GetExtension(filePath);

                    if (jdce == null && ext.Equals(".jdce", StringComparison.OrdinalIgnoreCase))
                        jdce = filePath;
                    else if (kvabArchive == null && ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                             Path.GetFileName(filePath).Contains("archiv", StringComparison.OrdinalIgnoreCase))
                        kvabArchive = filePath;
                    else if (xdce == null && ext.Equals(".xdce", StringComparison.OrdinalIgnoreCase))
                        xdce = filePath;
                    else if (imageFolderMetadata == null && ImageFolderMetadata.IsSupportedMetadataFile(filePath))
                        imageFolderMetadata = filePath;
                }

                if (jdce is not null)
                    break;
            }

            return jdce ?? kvabArchive ?? xdce ?? imageFolderMetadata;
        }

        private static IEnumerable<string> EnumerateMetadataSearchDirectories(
            string folderPath,
            EnumerationOptions options,
            bool includeTimepoints)
        {
            // Without timepoints the root directory comes first, followed by metadata info folders;
            // with timepoints only the timepoint directories are returned.
            if (!includeTimepoints)
                yield return folderPath;

            // Timepoint folders are matched with INCELL_Helper.TimePointReg. Info folders are
            // matched by exact name (XDCE_Info, JDCE_Info or XDCEInfo), ignoring case.
            foreach (string subfolder in EnumerateChildDirectories(folderPath, options))
            {
                // Trailing separators are trimmed so GetFileName returns the last folder name
                // instead of an empty string.
                string folderName = Path.GetFileName(subfolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                bool matchesFilter = includeTimepoints
                    ? INCELL_Helper.TimePointReg.IsMatch(folderName)
                    : IsMetadataInfoFolder(folderName);
                if (matchesFilter)
                    yield return subfolder;
            }
        }

        private static IEnumerable<string> EnumerateChildDirectories(string folderPath, EnumerationOptions options)
        {
            try
            {
                return Directory.EnumerateDirectories(folderPath, "*", options);
            }
            catch (DirectoryNotFoundException)
            {
                return Array.Empty<string>();
            }
            catch (UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
            catch (IOException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns the parsed document and the path it came from, or (null, "") after tracing the
        /// reason. Explicit zip, XDCE, JDCE and vendor files are handled first. Anything else is
        /// treated as a folder and resolved through GetXDCEPaths, and the file found there goes
        /// through the same branches.
        /// </summary>
        public static (XDocument, string) GetXMLandPath(string FileOrFolder, XDCE xdce = null)
        {
            if (string.IsNullOrWhiteSpace(FileOrFolder))
                return (null, string.Empty);

            if (Path.GetExtension(FileOrFolder).Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                FileOrFolder.Contains("archiv", StringComparison.OrdinalIgnoreCase))
            {
                // Set before reading, so findXDCEinZip opens this path as the zip itself instead
                // of searching a folder.
                isZipped = true;
                (XDocument, string) ResTuple = findXDCEinZip(FileOrFolder);
                if (!String.IsNullOrWhiteSpace(ResTuple.Item2))
                {
                    isZipped = true;
                    return ResTuple;
                }
                Trace.WriteLine("Found Zip Archive but failed to find XDCE metadata inside it");
                return (null, string.Empty);
            }

            if (FileOrFolder.EndsWith(".XDCE", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Any read or parse failure is swallowed here and reported only through the
                    // trace.
                    return (ReadXdceXml(FileOrFolder), FileOrFolder);
                }
                catch
                {
                    Trace.WriteLine("Found XDCE but failed to parse Data likely corrupted XDCE");
                    return (null, string.Empty);
                }
            }

            if (FileOrFolder.EndsWith(".JDCE", StringComparison.OrdinalIgnoreCase))
            {
                // Converts the JSON and its CSV rows into the XDCE XML layout. The JDCE path is
                // returned as the source path.
                if (TryBuildXdceFromJdce(FileOrFolder, out XDocument? jdceDocument, out string? jdceError))
                    return (jdceDocument, FileOrFolder);

                Trace.WriteLine(jdceError);
                return (null, string.Empty);
            }

            if (VendorPlateMetadata.IsVendorMetadataFile(FileOrFolder) && File.Exists(FileOrFolder))
                return GetVendorXmlAndPath(FileOrFolder);

            // Fallback: search the provided folder for a metadata file
            try
            {
                // GetXDCEPaths resets isZipped to false before searching, and the zip branch below
                // sets it back to true.
                string Fallback = GetXDCEPaths(FileOrFolder, INCELL_Folder.RecurseSome, null).FirstOrDefault();
                if (Fallback == null)
                {
                    Trace.WriteLine("No XDCE, Zip Archive, or JDCE metadata set was found in this directory");
                    return (null, string.Empty);
                }
                else if (VendorPlateMetadata.IsVendorMetadataFile(Fallback))
                {
                    return GetVendorXmlAndPath(Fallback);
                }
                else if (Path.GetExtension(Fallback).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    isZipped = true;
                    (XDocument, string) ResTuple = findXDCEinZip(Fallback);
                    if (!String.IsNullOrWhiteSpace(ResTuple.Item2))
                    {
                        isZipped = true;
                        return ResTuple;
                    }
                    Trace.WriteLine("Found Zip Archive but failed to find XDCE metadata inside it");
                    return (null, string.Empty);
                }
                else if (Path.GetExtension(Fallback).Equals(".jdce", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryBuildXdceFromJdce(Fallback, out XDocument? jdceDocument, out string? jdceError))
                        return (jdceDocument, Fallback);

                    Trace.WriteLine(jdceError);
                    return (null, string.Empty);
                }
                else if (Path.GetExtension(Fallback).Equals(".xdce", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        return (ReadXdceXml(Fallback), Fallback);
                    }
                    catch
                    {
                        Trace.WriteLine("Found XDCE but failed to parse Data likely corrupted XDCE");
                        return (null, string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Could not search for metadata fallback: " + FileOrFolder + " — " + e.Message);
            }
            // Reached when the fallback search throws, or when the file it finds has an extension
            // that none of the branches above handles.
            Trace.WriteLine("No XDCE, Zip Archive, or JDCE metadata set was found in this directory");
            return (null, string.Empty);
        }

        private static (XDocument, string) GetVendorXmlAndPath(string metadataPath)
        {
            // On failure, VendorPlateMetadata's error message is traced and (null, "") is
            // returned.
            if (VendorPlateMetadata.TryBuildXdce(metadataPath, out XDocument? vendorDocument, out string? vendorError))
                return (vendorDocument, metadataPath);

            Trace.WriteLine(vendorError);
            return (null, string.Empty);
        }

        private static XDocument ReadXdceXml(string filePath)
        {
            using StreamReader stream = new StreamReader(filePath);
            // The whole file is read as text and then parsed, so the encoding is decided by
            // StreamReader's detection, not by the XML declaration.
            return XDocument.Parse(stream.ReadToEnd());
        }

        /// <summary>
        /// Never throws. Every failure, including a missing "ImageStack" property or malformed
        /// JSON, becomes errorMessage with a false return. The CSV paths listed in the JSON are
        /// resolved against the JDCE file's own folder.
        /// </summary>
        private static bool TryBuildXdceFromJdce(string jdcePath, out XDocument? document, out string errorMessage)
        {
            document = null;
            errorMessage = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(jdcePath) || !File.Exists(jdcePath))
                {
                    errorMessage = "JDCE metadata file was not found.";
                    return false;
                }

                using JsonDocument jdce = JsonDocument.Parse(File.ReadAllText(jdcePath));
                JsonElement imageStack = GetRequiredProperty(jdce.RootElement, "ImageStack");
                string jdceFolder = Path.GetDirectoryName(jdcePath) ?? string.Empty;
                List<Dictionary<string, string>> imageRows = ReadJdceMetadataRows(imageStack, jdceFolder, out string metadataError);
                // ReadJdceMetadataRows reports problems only through its message. A non-blank
                // message means the rows cannot be used.
                if (!string.IsNullOrWhiteSpace(metadataError))
                {
                    errorMessage = metadataError;
                    return false;
                }

                XElement root = BuildXdceRootFromJdce(imageStack, imageRows, jdceFolder);
                // The ISO-8859-1 declaration is only recorded on the in-memory document. Nothing
                // is written to disk here.
                document = new XDocument(new XDeclaration("1.0", "ISO-8859-1", "yes"), root);
                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"Found JDCE but failed to convert it with the referenced ImageMetadata CSV files.\r\n\r\n{e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Copies PascalCase JSON properties into the XDCE element and attribute names. A missing
        /// section yields a default JsonElement, GetString turns that into an empty string, and
        /// Attr writes an empty attribute. So absent data gives blank attributes, not missing
        /// elements.
        /// </summary>
        private static XElement BuildXdceRootFromJdce(
            JsonElement imageStack,
            List<Dictionary<string, string>> imageRows,
            string jdceFolder)
        {
            JsonElement protocol = GetPropertyOrDefault(imageStack, "AutoLeadAcquisitionProtocol");
            JsonElement camera = GetPropertyOrDefault(protocol, "Camera");
            JsonElement size = GetPropertyOrDefault(camera, "Size");
            JsonElement objective = GetPropertyOrDefault(protocol, "ObjectiveCalibration");
            JsonElement plate = GetPropertyOrDefault(protocol, "Plate");
            JsonElement wellParameters = GetPropertyOrDefault(plate, "WellParameters");
            JsonElement topLeftOffset = GetPropertyOrDefault(plate, "TopLeftWellCenterOffset");
            JsonElement wellSpacing = GetPropertyOrDefault(plate, "WellSpacing");
            JsonElement plateMap = GetPropertyOrDefault(protocol, "PlateMap");
            JsonElement timeSchedule = GetPropertyOrDefault(plateMap, "TimeSchedule");
            JsonElement zDimension = GetPropertyOrDefault(plateMap, "ZDimensionParameters");
            JsonElement projectInformation = GetPropertyOrDefault(protocol, "ProjectInformation");
            JsonElement specimenHolder = GetPropertyOrDefault(imageStack, "SpecimenHolder");
            JsonElement creation = GetPropertyOrDefault(imageStack, "Creation");
            JsonElement application = GetPropertyOrDefault(imageStack, "Application");
            JsonElement operatorInfo = GetPropertyOrDefault(imageStack, "Operator");

            string plateId = ResolvePlateIdFromJdce(imageStack);
            string objectiveName = GetString(objective, "ObjectiveName");
            string magnification = GetString(objective, "Magnification");
            // When no magnification is given, it is inferred from the objective name, for example
            // "Objective 20X" gives "20". With no match it falls back to "1".
            if (string.IsNullOrWhiteSpace(magnification))
                magnification = TryInferMagnification(objectiveName);

            // The resolved plate id is used both as the root PlateID attribute and as the protocol
            // name.
            return new XElement("ImageStack",
                new XAttribute("PlateID", plateId),
                new XElement("UUID", Attr("value", GetString(imageStack, "Uuid"))),
                new XElement("Application",
                    Attr("name", GetString(application, "Name")),
                    Attr("software_label", GetString(application, "SoftwareLabel")),
                    OptionalAttr("software_version", GetString(application, "SoftwareVersion"))),
                new XElement("Creation",
                    Attr("date", GetString(creation, "Date")),
                    Attr("time", GetString(creation, "Time")),
                    Attr("timezoneoffset", DefaultIfBlank(GetString(creation, "TimeZoneOffset"), "0"))),
                new XElement("AutoLeadAcquisitionProtocol",
                    Attr("name", plateId),
                    new XElement("Camera",
                        new XElement("Binning", Attr("value", GetString(camera, "Binning"))),
                        new XElement("Size",
                            Attr("height", GetString(size, "Height")),
                            Attr("width", GetString(size, "Width")))),
                    new XElement("ObjectiveCalibration",
                        Attr("pixel_width", FormatDoubleString(GetString(objective, "PixelWidth"))),
                        Attr("pixel_height", FormatDoubleString(GetString(objective, "PixelHeight"))),
                        Attr("unit", DefaultIfBlank(GetString(objective, "Unit"), "um")),
                        Attr("objective_name", objectiveName),
                        Attr("magnification", magnification)),
                    new XElement("Plate",
                        Attr("columns", GetString(plate, "Columns")),
                        Attr("rows", GetString(plate, "Rows")),
                        Attr("name", GetString(plate, "Name")),
                        new XElement("WellParameters",
                            Attr("width", GetString(wellParameters, "Width")),
                            Attr("unit", DefaultIfBlank(GetString(wellParameters, "Unit"), "mm")),
                            Attr("height", GetString(wellParameters, "Height")),
                            Attr("size", GetString(wellParameters, "Size")),
                            Attr("shape", GetString(wellParameters, "Shape"))),
                        new XElement("TopLeftWellCenterOffset",
                            Attr("horizontal", FormatDoubleString(GetString(topLeftOffset, "Horizontal"))),
                            Attr("vertical", FormatDoubleString(GetString(topLeftOffset, "Vertical"))),
                            Attr("unit", DefaultIfBlank(GetString(topLeftOffset, "Unit"), "mm"))),
                        new XElement("WellSpacing",
                            Attr("horizontal", FormatDoubleString(GetString(wellSpacing, "Horizontal"))),
                            Attr("vertical", FormatDoubleString(GetString(wellSpacing, "Vertical"))),
                            Attr("unit", DefaultIfBlank(GetString(wellSpacing, "Unit"), "mm")))),
                    BuildPlateMap(timeSchedule, zDimension),
                    BuildWavelengths(protocol),
                    new XElement("ProjectInformation",
                        new XElement("User", Attr("name", GetNestedString(projectInformation, "User", "Name"))),
                        new XElement("Project", Attr("name", GetNestedString(projectInformation, "Project", "Name"))))),
                new XElement("Operator", Attr("name", GetOperatorName(operatorInfo))),
                new XElement("SpecimenHolder",
                    Attr("label", GetString(specimenHolder, "Label")),
                    Attr("type", GetString(specimenHolder, "Type"))),
                BuildImagesElement(imageRows, jdceFolder));
        }

        /// <summary>
        /// Writes one TimePoint per entry of TimeSchedule.Times, numbered from 0 whatever the
        /// entries contain. For example, three entries give indexes 0, 1 and 2. An absent or empty
        /// list still gives a single TimePoint with index 0.
        /// </summary>
        private static XElement BuildPlateMap(JsonElement timeSchedule, JsonElement zDimension)
        {
            XElement times = new XElement("Times");
            if (timeSchedule.ValueKind == JsonValueKind.Object &&
                timeSchedule.TryGetProperty("Times", out JsonElement timesArray) &&
                timesArray.ValueKind == JsonValueKind.Array)
            {
                int index = 0;
                foreach (JsonElement _ in timesArray.EnumerateArray())
                    times.Add(new XElement("TimePoint", Attr("index", index++.ToString(CultureInfo.InvariantCulture))));
            }

            if (!times.Elements().Any())
                times.Add(new XElement("TimePoint", Attr("index", "0")));

            return new XElement("PlateMap",
                new XElement("TimeSchedule",
                    Attr("enabled", GetLowerBoolString(timeSchedule, "Enabled")),
                    times),
                new XElement("ZDimensionParameters",
                    Attr("enabled", GetLowerBoolString(zDimension, "Enabled")),
                    Attr("number_of_slices", DefaultIfBlank(GetString(zDimension, "NumberOfSlices"), "1")),
                    Attr("step", FormatDoubleString(DefaultIfBlank(GetString(zDimension, "Step"), "1")))));
        }

        /// <summary>
        /// Writes one Wavelength element per array entry. A missing or non-array Wavelengths
        /// property gives an empty Wavelengths element.
        /// </summary>
        private static XElement BuildWavelengths(JsonElement protocol)
        {
            XElement wavelengths = new XElement("Wavelengths");
            if (!protocol.TryGetProperty("Wavelengths", out JsonElement wavelengthArray) ||
                wavelengthArray.ValueKind != JsonValueKind.Array)
            {
                return wavelengths;
            }

            foreach (JsonElement wavelength in wavelengthArray.EnumerateArray())
            {
                JsonElement excitation = GetPropertyOrDefault(wavelength, "ExcitationFilter");
                JsonElement emission = GetPropertyOrDefault(wavelength, "EmissionFilter");
                XElement element = new XElement("Wavelength",
                    Attr("index", GetString(wavelength, "Index")),
                    Attr("imaging_mode", GetString(wavelength, "ImagingMode")),
                    Attr("z_slice", DefaultIfBlank(GetString(wavelength, "ZSlice"), "1")),
                    Attr("z_step", FormatDoubleString(DefaultIfBlank(GetString(wavelength, "ZStep"), "1"))));

                // An ExcitationFilter is added only when the JSON has one as an object. An
                // EmissionFilter is always added, with blank name and wavelength when absent.
                if (excitation.ValueKind == JsonValueKind.Object)
                {
                    element.Add(new XElement("ExcitationFilter",
                        Attr("name", GetString(excitation, "Name")),
                        Attr("wavelength", GetString(excitation, "Wavelength")),
                        Attr("unit", DefaultIfBlank(GetString(excitation, "Unit"), "nm"))));
                }

                element.Add(new XElement("EmissionFilter",
                    Attr("name", GetString(emission, "Name")),
                    Attr("wavelength", GetString(emission, "Wavelength")),
                    Attr("unit", DefaultIfBlank(GetString(emission, "Unit"), "nm"))));
                wavelengths.Add(element);
            }

            return wavelengths;
        }

        private static XElement BuildImagesElement(List<Dictionary<string, string>> imageRows, string jdceFolder)
        {
            // The image format is always TIFF. The path attribute is the JDCE folder, so image
            // file names are read relative to it.
            XElement images = new XElement("Images",
                Attr("image_format", "TIFF"),
                Attr("path", jdceFolder));
            foreach (Dictionary<string, string> row in imageRows)
                images.Add(BuildImageElement(row));
            return images;
        }

        /// <summary>
        /// Maps one CSV row to an Image element. Missing columns become empty attributes through
        /// GetCsvValue, and the combined filter column is split into its excitation and emission
        /// parts.
        /// </summary>
        private static XElement BuildImageElement(Dictionary<string, string> row)
        {
            (string excitation, string emission) = SplitExcitationEmission(GetCsvValue(row, "ExcitationEmissionFilter"));

            return new XElement("Image",
                Attr("GUID", GetCsvValue(row, "FovUuid")),
                Attr("filename", GetCsvValue(row, "ImageFileName")),
                Attr("timestamp_sec", GetCsvValue(row, "TimeStampSec")),
                new XElement("Well",
                    Attr("label", GetCsvValue(row, "Well")),
                    new XElement("Row", Attr("number", GetCsvValue(row, "Row"))),
                    new XElement("Column", Attr("number", GetCsvValue(row, "Column")))),
                new XElement("FocusPosition",
                    Attr("unit", "um"),
                    Attr("z", FormatDoubleString(GetCsvValue(row, "PositionZUm")))),
                new XElement("PlatePosition_um",
                    Attr("x", FormatDoubleString(GetCsvValue(row, "PositionXUm"))),
                    Attr("y", FormatDoubleString(GetCsvValue(row, "PositionYUm")))),
                new XElement("Exposure",
                    Attr("time", GetCsvValue(row, "ExposureTimeMs")),
                    Attr("unit", "ms")),
                new XElement("EmissionFilter", Attr("name", emission)),
                new XElement("ExcitationFilter", Attr("name", excitation)),
                new XElement("Identifier",
                    Attr("field_index", GetCsvValue(row, "Field")),
                    Attr("time_index", GetCsvValue(row, "Timepoint")),
                    Attr("wave_index", GetCsvValue(row, "Wavelength")),
                    Attr("z_index", GetCsvValue(row, "ZIndex"))),
                new XElement("MinMaxMean",
                    Attr("max", GetCsvValue(row, "MaxIntensity")),
                    Attr("mean", GetCsvValue(row, "MeanIntensity")),
                    Attr("min", GetCsvValue(row, "MinIntensity"))));
        }

        /// <summary>
        /// Rows from every listed CSV are appended in order. A listed file that does not exist
        /// clears all rows gathered so far and sets a message. Zero rows in total also sets a
        /// message, so the caller must check errorMessage, not the row count.
        /// </summary>
        private static List<Dictionary<string, string>> ReadJdceMetadataRows(JsonElement imageStack, string jdceFolder, out string errorMessage)
        {
            errorMessage = string.Empty;
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();

            if (!imageStack.TryGetProperty("ImageMetadataFiles", out JsonElement metadataFiles) ||
                metadataFiles.ValueKind != JsonValueKind.Array)
            {
                errorMessage = "Found JDCE but it does not reference any ImageMetadata CSV files.";
                return rows;
            }

            foreach (JsonElement metadataFile in metadataFiles.EnumerateArray())
            {
                string relativePath = metadataFile.GetString() ?? string.Empty;
                // Absolute paths are used as given. Relative paths are combined with the JDCE
                // folder.
                string metadataPath = Path.IsPathRooted(relativePath) ? relativePath : Path.Combine(jdceFolder, relativePath);
                if (!File.Exists(metadataPath))
                {
                    errorMessage = $"Found JDCE but the referenced metadata CSV was missing:\r\n{metadataPath}";
                    rows.Clear();
                    return rows;
                }
                rows.AddRange(ReadMetadataCsv(metadataPath));
            }

            if (rows.Count == 0)
                errorMessage = "Found JDCE and ImageMetadata CSV files, but no image metadata rows were found.";

            return rows;
        }

        /// <summary>
        /// The first line supplies the headers. Blank lines are skipped. A short row is padded with
        /// empty strings and extra values are dropped. Because lines are read one at a time, each
        /// record must fit on one physical line.
        /// </summary>
        private static List<Dictionary<string, string>> ReadMetadataCsv(string metadataPath)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            using StreamReader reader = new StreamReader(metadataPath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string? headerLine = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(headerLine))
                return rows;

            List<string> headers = ParseCsvLine(headerLine);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                List<string> values = ParseCsvLine(line);
                // The row dictionary ignores case, so lookups like "Well" match a "WELL" header.
                // If two headers differ only in case, the later column overwrites the earlier one.
                Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < headers.Count; i++)
                {
                    string value = i < values.Count ? values[i] : string.Empty;
                    row[headers[i]] = value;
                }
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Splits on commas outside quotes. A doubled quote inside a quoted field becomes one quote
        /// character, and other quotes only toggle the quoted state. For example, a,"b,c","d""e"
        /// gives [a] [b,c] [d"e]. An empty line gives one empty value, and a trailing comma adds a
        /// final empty value.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                if (c == ',' && !inQuotes)
                {
                    values.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            values.Add(current.ToString());
            return values;
        }

        private static XAttribute Attr(string name, string value)
        {
            // A null value becomes an empty attribute, so the attribute is always present.
            return new XAttribute(name, value ?? string.Empty);
        }

        private static XAttribute OptionalAttr(string name, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new XAttribute(name, value);
        }

        private static JsonElement GetRequiredProperty(JsonElement element, string propertyName)
        {
            // The element must be a JSON object, otherwise TryGetProperty throws. A missing
            // property throws InvalidDataException, which TryBuildXdceFromJdce turns into its
            // error message.
            if (!element.TryGetProperty(propertyName, out JsonElement value))
                throw new InvalidDataException($"JDCE is missing required property '{propertyName}'.");
            return value;
        }

        private static JsonElement GetPropertyOrDefault(JsonElement element, string propertyName)
        {
            // A non-object input or a missing property returns default, whose ValueKind is
            // Undefined. Chained lookups on a missing section therefore stay empty instead of
            // throwing.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out JsonElement value)
                ? value
                : default;
        }

        private static string GetNestedString(JsonElement element, string propertyName, string nestedPropertyName)
        {
            return GetString(GetPropertyOrDefault(element, propertyName), nestedPropertyName);
        }

        /// <summary>
        /// PlateId is kept unless it is blank or contains a date-shaped token. In those cases the
        /// protocol's ProjectInformation.Project.Name is used when it is non-blank, and
        /// fellBackToProjectName is set. With no project name, the original PlateId is returned
        /// even when it is blank.
        /// </summary>
        internal static string ResolvePlateIdFromJdce(JsonElement imageStack, out bool fellBackToProjectName)
        {
            fellBackToProjectName = false;
            string plateId = GetString(imageStack, "PlateId");

            if (string.IsNullOrWhiteSpace(plateId) || JdcePlateIdDatePattern.IsMatch(plateId))
            {
                JsonElement protocol = GetPropertyOrDefault(imageStack, "AutoLeadAcquisitionProtocol");
                JsonElement projectInformation = GetPropertyOrDefault(protocol, "ProjectInformation");
                string projectName = GetNestedString(projectInformation, "Project", "Name");
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    fellBackToProjectName = true;
                    return projectName;
                }
            }

            return plateId;
        }

        internal static string ResolvePlateIdFromJdce(JsonElement imageStack)
        {
            return ResolvePlateIdFromJdce(imageStack, out _);
        }

        private static string GetString(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out JsonElement value))
                return string.Empty;

            // Numbers keep their raw JSON text, for example "1.50" stays "1.50", until
            // FormatDoubleString normalises them. Objects, arrays and null give an empty string.
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => string.Empty
            };
        }

        private static string GetLowerBoolString(JsonElement element, string propertyName)
        {
            string value = GetString(element, propertyName);
            // A blank value gives "false". Any other value is lower-cased, for example "True"
            // becomes "true".
            return string.IsNullOrWhiteSpace(value) ? "false" : value.ToLowerInvariant();
        }

        private static string GetCsvValue(Dictionary<string, string> row, string columnName)
        {
            return row.TryGetValue(columnName, out string value) ? value : string.Empty;
        }

        private static string DefaultIfBlank(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        private static string FormatDoubleString(string value)
        {
            // Only invariant-culture numbers are rewritten, with at most six decimals and trailing
            // zeros removed. For example, "1.500000" gives "1.5", "0.12345678" gives "0.123457"
            // and "1e3" gives "1000". Non-numeric text is returned unchanged.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                return parsed.ToString("0.######", CultureInfo.InvariantCulture);
            return value ?? string.Empty;
        }

        private static string TryInferMagnification(string objectiveName)
        {
            if (!string.IsNullOrWhiteSpace(objectiveName))
            {
                // Takes the first number, with an optional decimal part, that is followed by
                // optional spaces and an x or X. For example, "10.0 x" gives "10".
                Match match = Regex.Match(objectiveName, @"(?<mag>\d+(?:\.\d+)?)\s*[xX]");
                if (match.Success && double.TryParse(match.Groups["mag"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    return parsed.ToString("0.######", CultureInfo.InvariantCulture);
            }

            return "1";
        }

        private static string GetOperatorName(JsonElement operatorInfo)
        {
            // The operator's Name is used, falling back to Login. When both are blank the result
            // is empty.
            return DefaultIfBlank(GetString(operatorInfo, "Name"), GetString(operatorInfo, "Login"));
        }

        private static (string Excitation, string Emission) SplitExcitationEmission(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return (string.Empty, string.Empty);

            // Splits on " - " with spaces on both sides. "A - B" gives ("A", "B"). With three or
            // more parts only the first two are used. A value without the separator is used for
            // both filters.
            string[] parts = value.Split(new[] { " - " }, StringSplitOptions.None);
            if (parts.Length >= 2)
                return (parts[0], parts[1]);

            return (value, value);
        }

        /// <summary>
        /// When isZipped is false, an "archive.zip" segment is stripped and the folder's top-level
        /// zips are searched. When it is true, the argument is opened as the zip itself. The first
        /// entry ending in .XDCE, in the first zip that has one, is parsed and returned with that
        /// zip's path.
        /// </summary>
        public static (XDocument, string) findXDCEinZip(string directory)
        {
            // For example, ".../P1/archive.zip" becomes ".../P1", the folder that is then searched
            // for *.zip files.
            if (!isZipped && directory.Contains("archive.zip", StringComparison.OrdinalIgnoreCase))
                directory = directory.Replace(@"\archive.zip", "", StringComparison.OrdinalIgnoreCase).Replace("/archive.zip", "", StringComparison.OrdinalIgnoreCase);


            string[] zipFilePaths;
            if (!isZipped)
                zipFilePaths = Directory.GetFiles(directory, "*.zip");
            else
                zipFilePaths = [directory];

            if (zipFilePaths.Length == 0)
                return (null, String.Empty);

            for (int zipIdx = 0; zipIdx < zipFilePaths.Length; zipIdx++)
            {
                var zipPath = zipFilePaths[zipIdx];
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    for (var i = 0; i < archive.Entries.Count; i++)
                    {
                        ZipArchiveEntry entry = archive.Entries[i];
                        if (entry.Name.EndsWith(".XDCE", StringComparison.OrdinalIgnoreCase) )
                        {

                            XDocument container = XDocument.Load(XmlReader.Create(entry.Open()));
                            return (container, zipPath);
                        }
                    }
                }
            }

            return (null, String.Empty);
        }
        /// <summary>
        /// Extracts the first .XDCE entry of the folder's first matching zip to a sibling XDCE_info
        /// tree and returns that path. For example, the folder ".../Plates/P1" gives
        /// ".../Plates/XDCE_info/P1/P1.xdce". An existing file there is returned without being
        /// overwritten. A missing folder, or no entry found, gives "". DI.Parent must not be null.
        /// </summary>
        public static string findXDCEinZip(DirectoryInfo DI)
        {
            if (!DI.Exists) return "";
            FileInfo[] zipFiles = DI.GetFiles("*.zip", SearchOption.TopDirectoryOnly);
            if (zipFiles.Length > 0)
            {
                foreach (var zipFile in zipFiles)
                {
                    using (ZipArchive archive = ZipFile.OpenRead(zipFile.FullName))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            if (entry.Name.EndsWith(".XDCE", StringComparison.OrdinalIgnoreCase))
                            {
                                string parentTargetFolder = Path.Combine(DI.Parent.FullName, "XDCE_info", DI.Name);
                                string targetFileName = DI.Name + ".xdce";
                                string tempFullPath = Path.Combine(parentTargetFolder, targetFileName);

                                Directory.CreateDirectory(parentTargetFolder);
                                if (File.Exists(tempFullPath)) return tempFullPath;
                                entry.ExtractToFile(tempFullPath);
                                return tempFullPath;
                            }
                        }
                    }
                }

            }
            return "";
        }
        /// <summary>
        /// Resolves FolderPath before any loading. A vendor file defers to VendorPlateMetadata. An
        /// .xdce or .jdce file uses its folder, or the folder argument, switching to a timepoint0
        /// child when one exists. Any other path is treated as the plate folder itself.
        /// </summary>
        private void Init(string FilePath, bool LoadNow, string folder = null, XDocument xmlProvided = null)
        {
            Level = "XDCE";
            Valid = false;
            Loaded = false;
            this.FilePath = FilePath;

            string extension = Path.GetExtension(FilePath);
            bool isMetadataFile = extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase) ||
                                  extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase);
            bool isVendorMetadataFile = VendorPlateMetadata.IsVendorMetadataFile(FilePath);

            if (isVendorMetadataFile)
            {
                FolderPath = VendorPlateMetadata.ResolveImageFolder(FilePath);
            }
            else if (isMetadataFile)
            {
                string metadataFolder = Path.GetDirectoryName(FilePath);
                // A folder argument, when given, wins over the metadata file's own directory.
                string fallbackFolder = folder ?? metadataFolder ?? FilePath;
                string timepoint0 = Path.Combine(fallbackFolder, "timepoint0");
                FolderPath = Directory.Exists(timepoint0) ? timepoint0 : fallbackFolder;
            }
            else
            {
                string fileOrFolder = FilePath ?? folder;
                string timepoint0 = Path.Combine(fileOrFolder, "timepoint0");
                FolderPath = Directory.Exists(timepoint0) ? timepoint0 : fileOrFolder;
            }
            
            NameString = Path.GetFileNameWithoutExtension(FilePath);
            // For vendor files, the plate id from the file header replaces the file name when it
            // is not blank.
            if (isVendorMetadataFile)
            {
                string plateName = VendorPlateMetadata.PeekHeader(FilePath).PlateId;
                if (!string.IsNullOrWhiteSpace(plateName))
                    NameString = plateName;
            }
            Valid = true;

            // This loads immediately only on request or when a document is supplied. Otherwise
            // CheckLoad does it on first access.
            if (LoadNow || xmlProvided is not null)
            {
                XMLProvided = xmlProvided;
                this.LoadNow(xmlProvided);
                Loaded = true;
            }
        }

        public void CheckLoad(XDocument doc=null)
        {
            // A load happens when nothing is loaded yet. For image-folder metadata it also happens
            // when the image list is still null, even if Loaded was already set.
            if (!Loaded || (ImageFolderMetadata.IsSupportedMetadataFile(FilePath) && _Images is null))
                LoadNow(XMLProvided);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsAsciiDigit(char c) => (uint)(c - '0') <= 9u;
        // Accepts names starting with 'T' or 't', except those whose second character is '1' and whose third is not a digit.
        private static bool IsAllowedMissingTimePointFileName(string fileName)
        {
            // Names need at least three characters. For example, "T2_a" and "T12" are allowed,
            // "T1_a" and "T1" are not, and any name not starting with T or t is not.
            if (fileName.Length > 2 && (fileName[0] == 'T' || fileName[0] == 't'))
                return fileName[1] != '1' || IsAsciiDigit(fileName[2]);
            return false;
        }

        /// <summary>
        /// Lists each candidate directory once so that the per-image existence checks in
        /// LoadFromXML become set lookups instead of disk calls. Vendor plates use
        /// VendorPlateMetadata.PathComparer for the directory set and also include each image's
        /// subfolder attribute. Directories that cannot be listed are skipped, with a trace for
        /// access and IO errors.
        /// </summary>
        private FrozenSet<string> BuildExistingFilePathSet(XElement[] imageElements)
        {
            bool caseInsensitiveVendorPaths = IsVendorPlate;
            StringComparer pathComparer = caseInsensitiveVendorPaths
                ? VendorPlateMetadata.PathComparer
                : StringComparer.OrdinalIgnoreCase;
            HashSet<string> searchDirectories = new HashSet<string>(pathComparer);
            AddImageSearchDirectories(searchDirectories, FolderPath);
            AddImageSearchDirectories(searchDirectories, FilePath);

            if (ParentFolder is not null)
            {
                AddImageSearchDirectories(searchDirectories, ParentFolder.FullPath);
                AddImageSearchDirectories(searchDirectories, ParentFolder.timePointFullPath);
            }

            if (caseInsensitiveVendorPaths)
            {
                foreach (XElement imageElement in imageElements)
                {
                    string subfolder = imageElement.Attribute("subfolder")?.Value;
                    if (!String.IsNullOrWhiteSpace(subfolder))
                        searchDirectories.Add(NormalizeFullPath(Path.Combine(FolderPath, subfolder)));
                }
            }

            HashSet<string> existingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string directory in searchDirectories)
            {
                try
                {
                    foreach (string filePath in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
                        existingFiles.Add(NormalizeFullPath(filePath));
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (UnauthorizedAccessException e)
                {
                    Trace.WriteLine($"Unable to enumerate image directory '{directory}': {e.Message}");
                }
                catch (IOException e)
                {
                    Trace.WriteLine($"Unable to enumerate image directory '{directory}': {e.Message}");
                }
            }

            // The file set always ignores case, whatever comparer the directory set used.
            return existingFiles.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        }

        private static void AddImageSearchDirectories(HashSet<string> directories, string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return;

            // A path with an extension is treated as a file and replaced by its directory.
            string directory = Path.HasExtension(path) ? Path.GetDirectoryName(path) : path;
            AddDirectoryAndTimepointSiblings(directories, directory);
            
            // For a metadata-info folder, the directory with the info segment removed is searched
            // as well. For example, ".../P1/XDCE_Info" also adds ".../P1" and its timepoint
            // folders.
            if (!String.IsNullOrWhiteSpace(directory) && ContainsMetadataInfoSegment(directory))
            {
                string sourceDirectory = RemoveXdceInfoSegment(directory);
                AddDirectoryAndTimepointSiblings(directories, sourceDirectory);
            }
        }

        private static bool ContainsMetadataInfoSegment(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return false;

            // Matches the three info-folder names as path segments after either separator,
            // ignoring case, or as the final folder name.
            return path.Contains("\\XDCE_Info", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("/XDCE_Info", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("\\JDCE_Info", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("/JDCE_Info", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("\\XDCEInfo", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("/XDCEInfo", StringComparison.OrdinalIgnoreCase) ||
                IsMetadataInfoFolder(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        }

        private static string RemoveXdceInfoSegment(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return path;

            // Removes every occurrence of each info segment. For example, ".../P1/XDCE_Info/x"
            // becomes ".../P1/x".
            return path
                .Replace("\\XDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("/XDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("\\JDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("/JDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("\\XDCEInfo", "", StringComparison.OrdinalIgnoreCase)
                .Replace("/XDCEInfo", "", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMetadataInfoFolder(string folderName)
        {
            return folderName.Equals("XDCE_Info", StringComparison.OrdinalIgnoreCase) ||
                folderName.Equals("JDCE_Info", StringComparison.OrdinalIgnoreCase) ||
                folderName.Equals("XDCEInfo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the directory and its plate-level parent when they exist, plus every timepoint*
        /// child of that parent. For example, ".../P1/timepoint0" adds itself, ".../P1", and each
        /// of ".../P1/timepoint0" and ".../P1/timepoint1" that exists.
        /// </summary>
        private static void AddDirectoryAndTimepointSiblings(HashSet<string> directories, string directory)
        {
            if (String.IsNullOrWhiteSpace(directory))
                return;

            string normalizedDirectory = NormalizeFullPath(directory);
            string folderName = Path.GetFileName(normalizedDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (Directory.Exists(normalizedDirectory))
                directories.Add(normalizedDirectory);

            string plateDirectory = normalizedDirectory;
            // Only folders whose name starts with "timepoint" are stepped up to the parent. Any
            // other folder counts as the plate folder.
            if (folderName.StartsWith("timepoint", StringComparison.OrdinalIgnoreCase))
                plateDirectory = Path.GetDirectoryName(normalizedDirectory);

            if (String.IsNullOrWhiteSpace(plateDirectory))
                return;

            if (Directory.Exists(plateDirectory))
                directories.Add(plateDirectory);

            try
            {
                foreach (string subdirectory in Directory.EnumerateDirectories(plateDirectory, "timepoint*", SearchOption.TopDirectoryOnly))
                    directories.Add(NormalizeFullPath(subdirectory));
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.WriteLine($"Unable to enumerate timepoint directories in '{plateDirectory}': {e.Message}");
            }
            catch (IOException e)
            {
                Trace.WriteLine($"Unable to enumerate timepoint directories in '{plateDirectory}': {e.Message}");
            }
        }

        private static bool KnownFileExists(FrozenSet<string> existingFilePaths, string path)
        {
            // The path is normalised the same way the set's entries were, so relative or "..\"
            // forms still match. Blank paths count as missing.
            return !String.IsNullOrWhiteSpace(path) && existingFilePaths.Contains(NormalizeFullPath(path));
        }

        private static string NormalizeFullPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return String.Empty;

            try
            {
                // Resolves a relative path against the process's current directory and collapses
                // "." and "..". A path that GetFullPath rejects is returned unchanged instead of
                // throwing.
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }
        /// <summary>
        /// Rebuilds the image list from an XDCE-layout document. Protocol key/value pairs are
        /// upper-cased into _KVPs, and each Image element becomes an XDCE_Image when its file is
        /// found or its name passes IsAllowedMissingTimePointFileName. Image rows are processed in
        /// parallel, and the survivors are added in document order.
        /// </summary>
        public void LoadFromXML(XDocument doc)
        {
            base.Images = new List<XDCE_Image>();
            if (doc.Root == null)
                return;

            XElement root = doc.Root;
            _ = root.Attribute("PlateID")?.Value.ToUpper();
            XElement temp = root.Element("AutoLeadAcquisitionProtocol");
            if (temp != null)
            {
                _ = temp.Element("UserComment")?.Value;
              _KVPs = XDCE_Image.XML_Extract_KVPs(temp);
              // If two keys differ only in case, upper-casing makes them collide and ToDictionary
              // throws ArgumentException.
              _KVPs = _KVPs.ToDictionary(t => t.Key.ToUpper(), t => t.Value);
            }
      
            // File existence is checked against a prebuilt set of known files,
            // and the image rows are processed in parallel.
            XElement[] imageElements = doc.Descendants("Image").ToArray();
            // The file set is built once before the parallel loop, and the loop bodies only read
            // it.
            FrozenSet<string> existingFilePaths = BuildExistingFilePathSet(imageElements);
            // Each slot is written only by the iteration for its index, so no locking is needed,
            // and the final add keeps document order.
            XDCE_Image[] goodValues = new XDCE_Image[imageElements.Length];
            int missCount = 0;
            int goodCount = 0;

            Parallel.For(0, imageElements.Length, (imageIndex, state) =>
            {
                XElement image = imageElements[imageIndex];
                string guid = image.Attribute("GUID")?.Value;
                string rawFileName = image.Attribute("filename")?.Value ?? "";

                if (string.IsNullOrWhiteSpace(rawFileName))
                {
                    // Rows with no filename share the missing-image counter with rows whose file
                    // is not found.
                    int count = Interlocked.Increment(ref missCount);

                    // The first 25 misses are logged individually and the 26th logs a single
                    // suppression notice. After that, misses are silent.
                    if (count <= 25)
                        Trace.WriteLine($"Image metadata row missing filename.");
                    else if (count == 26)
                        Trace.WriteLine("Suppressing additional missing-image messages after 25" +
                                        " misses.");

                    // At 500 misses, Stop prevents new iterations from starting. Iterations
                    // already running finish, and images accepted so far are kept.
                    if (count >= 500)
                        state.Stop();

                    return;
                }
                XDCE_Image Image = new XDCE_Image(image, imageIndex, this);

                string fullPath = Image.FullPath ?? Image.Parent.FolderPath;

                // Images whose path runs through an info folder are redirected to the image
                // folder. For example, ".../P1/XDCE_Info/a.tif" records ".../P1/XDCE_Info" as the
                // parent's timePointFullPath, and then checks ".../P1/timepoint0/a.tif".
                if (ContainsMetadataInfoSegment(fullPath))
                {
                    string xdceResultsFolder = Path.GetDirectoryName(fullPath);
                    if (Image.Parent is not null && Image.Parent.ParentFolder is not null)
                        Image.Parent.ParentFolder.timePointFullPath = xdceResultsFolder;
                    xdceResultsFolder = RemoveXdceInfoSegment(xdceResultsFolder);
                    if(!xdceResultsFolder.Contains("timepoint0", StringComparison.OrdinalIgnoreCase))
                        fullPath = Path.Combine(Path.Combine(xdceResultsFolder, "timepoint0"), Image.FileName);
                    else 
                        fullPath = Path.Combine(xdceResultsFolder, Image.FileName);
                    
                }

                // Archive segments are removed from the path. For example,
                // ".../P1/archive.zip/a.tif" becomes ".../P1/a.tif", and ".../X/Archive/a.tif"
                // becomes ".../X/a.tif".
                if (fullPath.Contains("Archive.zip", StringComparison.OrdinalIgnoreCase))
                    fullPath = fullPath.Replace(@"\archive.zip", "", StringComparison.OrdinalIgnoreCase).Replace("/archive.zip", "", StringComparison.OrdinalIgnoreCase);
                if (fullPath.Contains("Archive", StringComparison.OrdinalIgnoreCase))
                    fullPath = fullPath.Replace("\\Archive\\", "\\", StringComparison.OrdinalIgnoreCase).Replace("/Archive/", "/", StringComparison.OrdinalIgnoreCase).Replace("//Archive","", StringComparison.OrdinalIgnoreCase);


                bool exists = KnownFileExists(existingFilePaths, fullPath);

                if ( !exists)
                {
                    // The second attempt inserts timepoint0 under the same parent. For example,
                    // ".../P1/a.tif" is retried as ".../P1/timepoint0/a.tif". This is skipped when
                    // the parent is already timepoint0.
                    string parent = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrWhiteSpace(parent) && 
                        !Path.GetFileName(parent).Equals("timepoint0", StringComparison.OrdinalIgnoreCase))
                    {
                        // Some metadata entries omit the "\\timepoint0\\" segment; try it
                        fullPath = Path.Combine(parent, "timepoint0", Image.FileName);
                        exists = KnownFileExists(existingFilePaths, fullPath);
                    }
                }

                // Names passing the timepoint rule are kept even when no file was found on disk.
                bool allowedMissing = IsAllowedMissingTimePointFileName(XDCE_Image.ImageFileNameOnly(rawFileName));

                if (exists || allowedMissing)
                {
                    goodValues[imageIndex] = Image;
                    if (Interlocked.Increment(ref goodCount) >= int.MaxValue)
                        state.Stop();
                    return;
                }

                // Counts a file that was not found. This uses the same 25-line logging cap and
                // 500-miss stop as the missing-filename case.
                int missingCount = Interlocked.Increment(ref missCount);
                if (missingCount <= 25)
                {
                    Trace.WriteLine("Image not found: " + (Image?.FileName ?? Image?.FullPath));
                    Trace.WriteLine("Checked path: " + fullPath);
                }
                else if (missingCount == 26)
                {
                    Trace.WriteLine("Suppressing additional missing-image messages after 25 misses.");
                }

                if (missingCount >= 500)
                {
                    Trace.WriteLine($"Stopping metadata scan after {missingCount} missing images.");
                    state.Stop();
                }
            });

            // Added one by one after the parallel loop, in document order. Rejected rows left null
            // slots, which are skipped.
            foreach (XDCE_Image image in goodValues)
            {
                if (image is not null)
                    Add(image);
            }
            
            Loaded = true;
        }

        /// <summary>
        /// With a document, only that document is parsed. Without one, the order is: image-folder
        /// metadata, then a path containing ".XDCE" anywhere (case-insensitive) loaded directly,
        /// then GetXMLandPath for zips, JDCE, vendor files and folder searches. Loaded is set even
        /// when nothing was found, so CheckLoad will not retry except in its image-folder case.
        /// </summary>
        public void LoadNow(XDocument doc=null)
        {
            if (doc is not null)
            {
                // The extents are seeded with opposite extremes so that the first real coordinate
                // in CheckPlate_um replaces them.
                _PlateXMax_um = _PlateYMax_um = double.MinValue;
                _PlateXMin_um = _PlateYMin_um = double.MaxValue;
                LoadFromXML(doc);
                Loaded = true;
                return;
            }
            base.Images = new List<XDCE_Image>();
            _PlateXMax_um = _PlateYMax_um = double.MinValue;
            _PlateXMin_um = _PlateYMin_um = double.MaxValue;
            if (TryLoadFromImageFolderMetadata())
            {
                Loaded = true;
                return;
            }
            // An instance that never went through Init stops here with an empty image list.
            if (!Valid) return;

            if (FilePath is not null && FilePath.Contains(".XDCE", StringComparison.OrdinalIgnoreCase))
            {
                XDocument xdocument = XDocument.Load(FilePath);
                LoadFromXML(xdocument);
                Loaded = true;
                return;
            }
            (XDocument, string) results = GetXMLandPath(FilePath);
            // A document that cannot be found or converted leaves the image list empty and _KVPs
            // unchanged.
            if (results.Item1 is not null)
                LoadFromXML(results.Item1);
            Loaded = true;
        }

        /// <summary>
        /// Imports image-folder metadata through a separate INCELL_Folder. It copies the imported
        /// object's table, paths and calibration values, and re-parents its images onto this
        /// instance. Reading the imported calibration properties makes that object parse them
        /// first, so a missing key there can throw here.
        /// </summary>
        private bool TryLoadFromImageFolderMetadata()
        {
            if (!ImageFolderMetadata.IsSupportedMetadataFile(FilePath))
                return false;

            string imageFolder = String.IsNullOrWhiteSpace(FolderPath)
                ? Path.GetDirectoryName(FilePath)
                : FolderPath;
            if (String.IsNullOrWhiteSpace(imageFolder))
                return false;

            INCELL_Folder metadataFolder = INCELL_Folder.CreateWithImageFolderMetadata(FilePath, imageFolder);
            XDCE? importedXdce = metadataFolder.XDCE;
            if (importedXdce is null)
                return false;

            Valid = true;
            // The table is copied into a new dictionary, so later edits here do not reach the
            // imported object's table.
            _KVPs = importedXdce.KVPs is null
                ? new Dictionary<string, object>()
                : new Dictionary<string, object>(importedXdce.KVPs);
            NameString = importedXdce.NameString;
            FolderPath = importedXdce.FolderPath;
            FilePath = importedXdce.FilePath;
            timePointPaths = importedXdce.timePointPaths;
            _PixelWidth_in_um = importedXdce.PixelWidth_in_um;
            _PixelHeight_in_um = importedXdce.PixelHeight_in_um;
            _ImageWidth_in_Pixels = importedXdce.ImageWidth_in_Pixels;
            _ImageHeight_in_Pixels = importedXdce.ImageHeight_in_Pixels;
            _ObjectiveMagnification = importedXdce.ObjectiveMagnification;

            base.Images = new List<XDCE_Image>();
            foreach (XDCE_Image image in importedXdce.Images)
            {
                image.Parent = this;
                // Images are re-parented to this object and added without marking dirty each time. The
                // well, raft and image-group dirty flags are set so they are rebuilt from the new list.
                Add(image, makeDirty: false);
            }

            // Wells, rafts and the image grouping are marked dirty so they are rebuilt from the
            // new list on next use.
            Dirty = true;
            DirtyWells = true;
            DirtyRafts = true;
            return true;
        }
        /// <summary>
        /// Writes plate key/value pairs and one IMAGE element per image, walking the wells, as text
        /// through XDCE_Image.KVP_TO_XML. Image keys starting with "IMAGE_" are left out of each
        /// IMAGE element. When FilePath is empty, the file goes into a fixed application folder
        /// under the user's documents and is named after NameString, or "ImageStack.xdce" when that
        /// is blank. An existing file is overwritten.
        /// </summary>
        public void SaveFile()
        {
            DirtyWells = false; DirtyRafts = false;
            CalibrationRaftSettings = null;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<?XML VERSION=\"1.0\" ENCODING=\"ISO-8859-1\" STANDALONE=\"NO\"?>\r\n");
            foreach (KeyValuePair<string, object> kvp in KVPs)
            {
                // Keys starting with IMAGESTACK_PLATEID are passed to KVP_TO_XML with false. Every
                // other key uses its default.
                if (kvp.Key.StartsWith("IMAGESTACK_PLATEID"))
                    stringBuilder.Append(XDCE_Image.KVP_TO_XML(kvp.Key, kvp.Value.ToString(), false));
                else
                    stringBuilder.Append(XDCE_Image.KVP_TO_XML(kvp.Key, kvp.Value.ToString()));
            }
            stringBuilder.Append("<AUTOLEADACQUISITIONPROTOCOL><PLATEMAP><ACQUISITIONMODE><FIELDOFFSETS>\r\n<offset_point index=\"0\" x=\"-4269.720\" y=\"4269.720\"/>\r\n</FIELDOFFSETS></ACQUISITIONMODE></PLATEMAP></AUTOLEADACQUISITIONPROTOCOL>\r\n");

            foreach (XDCE_ImageGroup well in Wells.Values)
            {
                foreach (XDCE_Image image in well.Images)
                {
                    stringBuilder.Append("<IMAGE GUID=\"9AC27986-764C-47D9-9EE8-9A86EEA5904B\" ACQUISITION_TIME_MS=\"-1\" CELL_COUNT=\"-1\" FILENAME=\"" +
                                         image.FileName + "\" TIMESTAMP_SEC=\"-1\" VERSION=\"1.1\">\r\n");
                    foreach (KeyValuePair<string, object> kvp in image.KVPs)
                        if (!kvp.Key.StartsWith("IMAGE_"))
                            stringBuilder.Append("    " + XDCE_Image.KVP_TO_XML(kvp.Key, kvp.Value.ToString()));
                    stringBuilder.Append("</IMAGE>\r\n");
                }
            }
            stringBuilder.Append("</IMAGESTACK>");

            if (string.IsNullOrEmpty(FilePath))
            {
                string outputFile = GetDefaultUserFolder();
                Directory.CreateDirectory(outputFile);
                string outputFileName = string.IsNullOrWhiteSpace(NameString) ? "ImageStack.xdce" : NameString + ".xdce";
                FilePath = Path.Combine(outputFile, outputFileName);
            }

            File.WriteAllText(FilePath, stringBuilder.ToString());
        }

        /// <summary>
        /// Tries the Documents folder, then the user profile, then the temp path, and appends a
        /// fixed application subfolder name.
        /// </summary>
        private static string GetDefaultUserFolder()
        {
            string outputFile = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(outputFile))
                outputFile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(outputFile))
                outputFile = Path.GetTempPath();
            return Path.Combine(outputFile, "FiveAvalonia");
        }

        /// <summary>
        /// Averages the z of the first image found at each of the twelve SurroundIndices offsets.
        /// An offset counts only when GetAdjacent returns a non-empty list. For example, three
        /// neighbours with z 10, 12 and 14 give 12. No neighbours gives 0.
        /// </summary>
        internal double Get_Adjacent_ZFocus_Average(XDCE_Image Image, int XIndex, int YIndex)
        {
            double Count = 0;
            double Sum = 0;
            foreach (System.Tuple<int, int> SurroundIndice in SurroundIndices)
            {
                List<XDCE_Image> Adj = GetAdjacent(XIndex, YIndex, SurroundIndice.Item1, SurroundIndice.Item2);
                if (Adj.Count == 0) continue;
                Count += 1;
                Sum += Adj[0].z;
            }
            if (Count > 0) return Sum / Count;
            return 0;
        }

        bool _SetupFocusDev_Done = false;
        /// <summary>
        /// Runs once per instance. For each grid cell with images, the neighbour average is
        /// computed from the cell's first image and stored on every image in that cell under
        /// ColName_AdjacentFocusAvg. Dictionary.Add throws on an existing key, and the done flag
        /// keeps a second call from adding the column again.
        /// </summary>
        internal void SetupFocusDeviation()
        {
            CheckLoad();
            if (_SetupFocusDev_Done) return;
            string ColName = XDCE_Image.ColName_AdjacentFocusAvg;
            for (int xIndex = 0; xIndex < X_to_Index.Count; xIndex++)
            {
                for (int yIndex = 0; yIndex < Y_to_Index.Count; yIndex++)
                {
                    Tuple<int, int> key = new Tuple<int, int>(xIndex, yIndex);
                    if (_ImageByIndices.ContainsKey(key))
                    { 
                        List<XDCE_Image> List = _ImageByIndices[key];
                        double adjFocus = Get_Adjacent_ZFocus_Average(List[0], xIndex, yIndex);

                        foreach (XDCE_Image image in List)
                            image.KVPs.Add(ColName, adjFocus);
                    }
                }
            }
            _SetupFocusDev_Done = true;
        }
        public IEnumerator<XDCE_Image> GetEnumerator()
        {
            return Images.GetEnumerator();
        }

        /// <summary>
        /// Document passed to LoadNow by the KVPs getter and CheckLoad. When it is null, metadata
        /// is read from FilePath.
        /// </summary>
        [XmlIgnore]
        public XDocument XMLProvided { get; set; }
            
        
        public static XmlReader Reader;
    }
}
