/*
 * Represents one plate acquisition folder and builds it in one of three ways. The path constructor
 * reads an XDCE-style file, folder or archive. CreateWithImageFolderMetadata reads an image-folder
 * metadata file. CreateWithNoXDCE turns a plain folder of images into a synthetic XDCE.
 * GetFromFolder asks InCellPathResolver for candidate paths under a base folder, constructs
 * folders in parallel and returns them sorted by PlateID. Plate identity is taken by peeking at
 * the header of the vendor, .jdce, zip or XDCE file without loading images. Derived values such as
 * rafts, wavelength notes, PlateIndex and FIViD are cached lazily in private fields. ReAssociate
 * rewrites stored paths after BasePath_Current changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CoreImageLoader;
using FIVE.Geometry;
using FIVE.VelveRia;

namespace FIVE.VelveRia;

public class INCELL_Folder
{
    static public string XDCEFileContains = ".xdce";
    public static string DefaultMaskFolderName = "Masks";
    public static string DefaultMaskListName = "MaskList.txt";
    /// <summary>
    /// Set to true only by the factories that build a synthetic XDCE, and kept out of XML
    /// serialization.
    /// </summary>
    [XmlIgnore]
    public bool Type_NoXDCE;
    [XmlIgnore]
    public Tuple<short, double, int, string> NoXDCE_Params;

    private List<SEG_Analysis_Folder> _SegAnalysisFolders;
    /// <summary>
    /// Makes the getter set Parent on each list entry only once, for example after the list was
    /// assigned from outside.
    /// </summary>
    private bool _SegAnalysisFolders_ReAssignParents = false;
    /// <summary>
    /// Loads from disk on first read only when the backing field is null. The default and path
    /// constructors often assign an empty list, and an empty list suppresses that load.
    /// </summary>
    public List<SEG_Analysis_Folder> SegAnalysisFolders
    {
        get
        {
            if (_SegAnalysisFolders == null)
            {
                _SegAnalysisFolders = SEG_Analysis_Folder.GetFromFolder(this, 100);
            }
            else if (!_SegAnalysisFolders_ReAssignParents && _SegAnalysisFolders.Count > 0)
            {
                foreach (SEG_Analysis_Folder AF in _SegAnalysisFolders)
                {
                    AF.Parent = this;
                }
                _SegAnalysisFolders_ReAssignParents = true;
            }
            return _SegAnalysisFolders;
        }
        set { _SegAnalysisFolders = value; }
    }
    public int SegmentationRunCount
    {
        // Not cached: each read asks SEG_Analysis_Folder to count runs under FullPath again.
        get { return SEG_Analysis_Folder.GetRunCount(FullPath); }
    }
    /// <summary>
    /// Clearing both fields makes the next SegAnalysisFolders read reload from disk and reassign
    /// parents.
    /// </summary>
    public void RefreshSegAnalysisFolders()
    {
        _SegAnalysisFolders = null;
        _SegAnalysisFolders_ReAssignParents = false;
    }

    public string FullPath { get; set; }

    /// <summary>
    /// Set by the path constructor when its input is blank or names an archive.zip. A non-null
    /// value is what isNewFormat reports.
    /// </summary>
    public string timePointFullPath { get; set; } 
    public bool isNewFormat => timePointFullPath != null; 

    //TimePoints Path adjusted based on BasePath
    public string AdjustedPath => AdjustPathOverall(BasePath_Saved, BasePath_Current, FullPath);

    /// <summary>
    /// Built once from every well of XDCE. When two wells share a raft key, the first one
    /// enumerated is kept. Later changes to the wells are not reflected.
    /// </summary>
    private ConcurrentDictionary<string, XDCE_ImageGroup> _Rafts;
    [XmlIgnore]
    public ConcurrentDictionary<string, XDCE_ImageGroup> Rafts
    {
        get
        {
            // Needs XDCE to be loaded, since every well is read on first access.
            if (_Rafts is null)
            {
                _Rafts = new ConcurrentDictionary<string, XDCE_ImageGroup>();
                foreach (var well in XDCE.Wells.Values)
                    foreach (var raft in well.Rafts)
                        if (!_Rafts.ContainsKey(raft.Key))
                            _Rafts.TryAdd(raft.Key, raft.Value);
            }
            return _Rafts;
        }
    }

    public XDCE XDCE;

    /// <summary>
    /// Both mask paths hang off AdjustedPath, so they follow a relocated base path.
    /// </summary>
    public string MaskList_FullPath
    {
        get { return Path.Combine(MaskFolder, DefaultMaskListName); }
    }
    
    public string MaskFolder
    {
        get { return Path.Combine(AdjustedPath, DefaultMaskFolderName); }
    }

    /// <summary>
    /// Both overloads delegate to InCellPathResolver. The second one reads the saved and current
    /// base paths from the given folder.
    /// </summary>
    public static string AdjustPathOverall(string PrevBase, string NewBase, string PathToAdjust) =>
        InCellPathResolver.AdjustPathOverall(PrevBase, NewBase, PathToAdjust);
    public static string AdjustPathOverall(INCELL_Folder Folder, string PathToAdjust) =>
        InCellPathResolver.AdjustPathOverall(Folder.BasePath_Saved, Folder.BasePath_Current, PathToAdjust);


    public string AQP { get { return AcquisitionProtocol; } }
    public string AcquisitionProtocol { get; set; }

    public string PlateID_NoScanIndex
    {
        get
        {
            if (_PlateID_NoScanIndex == "|-`1|")
            {
                _PlateID_NoScanIndex = PlateID;
                // A trailing "_<integer>" is treated as a scan index and removed. For example,
                // "ABC_12_3" becomes "ABC_12". With no underscore, LastIndexOf gives -1 and the
                // id is kept whole.
                int HyphenPosition = PlateID.LastIndexOf("_");
                if (HyphenPosition >= 0 && int.TryParse(PlateID.Substring(HyphenPosition + 1), out int _))
                    _PlateID_NoScanIndex = PlateID.Substring(0, HyphenPosition);
            }
            return _PlateID_NoScanIndex;
        }
    }
    /// <summary>
    /// The initial value is a marker for "not yet computed". Later changes to PlateID are not
    /// reflected once the value is cached.
    /// </summary>
    private string _PlateID_NoScanIndex = "|-`1|";

    public string PlateIndex
    {
        get
        {
            // Computed once: rePlateIndex runs on the id without its scan index, and the trimmed
            // first capture group is cached.
            if (_PlateIndex == "|-1|")
            {
                Match m = INCELL_Helper.rePlateIndex.Match(PlateID_NoScanIndex);
                if (m == null)
                    _PlateIndex = "-1";
                else
                    _PlateIndex = m.Groups[1].Value.Trim();
            }
            return _PlateIndex;
        }
    }
    private string _PlateIndex = "|-1|"; // See if it ends in a number, _1 or _2, then sets them apart

    public string PlateID { get; set; }

    [XmlIgnore]
    public string BasePath_Current { get; set; }
    public string BasePath_Saved { get; set; } // Legacy for serialization

    /// <summary>
    /// Static shim over InCellPathResolver, so callers can keep using the INCELL_Folder name.
    /// </summary>
    public static ConcurrentQueue<(string, string)> TraverseDirectories(string BasePath, BackgroundWorker BW, string LimitSearch = "") => InCellPathResolver.TraverseDirectories(BasePath, BW, LimitSearch);
    /// <summary>
    /// Gets the candidate (metadata path, group path) pairs from the resolver's cache or a fresh
    /// traversal, builds one folder per distinct metadata path, and returns them sorted by PlateID.
    /// An empty queue for a missing base folder returns an empty list at once.
    /// </summary>
    public static List<INCELL_Folder> GetFromFolder(string BasePath, BackgroundWorker BW, string LimitSearch = "")
    {
        ConcurrentQueue<(string, string)> Q = InCellPathResolver.GetOrTraverseDirectories(BasePath, BW, LimitSearch);
        if (Q.IsEmpty && !Directory.Exists(BasePath))
            return new List<INCELL_Folder>();
        (string xdcePath, string groupPath)[] tuples = Q.DistinctBy(x => x.Item1).ToArray();

        // Each worker writes only its own slot, so no lock is needed. A failed construction leaves
        // its slot null.
        INCELL_Folder[] Folders = new INCELL_Folder[tuples.Length];

        var cts = new CancellationTokenSource();
        // Parallelism is capped at the resolver worker budget from CpuBudget.
        ParallelOptions pOptions = new ParallelOptions { MaxDegreeOfParallelism = CpuBudget.RecommendedIoWorkers, CancellationToken = cts.Token };

        Parallel.For(0, tuples.Length, pOptions, (i) =>
        {
            try
            {
                var tuple = tuples[i];
                string xdcePath = tuple.xdcePath;
                string groupPath = tuple.groupPath;

                // BasePath_Current is set to the scan root so that AdjustedPath and ReAssociate
                // resolve against it.
                var folder = new INCELL_Folder(xdcePath, groupPath) { BasePath_Current = BasePath };
                Folders[i] = folder;
            }
            catch (Exception e)
            {
                // A failure is logged with the tuple index and path. Only that folder is dropped,
                // and the loop goes on.
                ExceptionHelper.LogException(e);
                Trace.WriteLine($"Tuple #{i} ({tuples[i].xdcePath}): {e.ToString()}");
            }
            return;
        });
        // Runs only after every construction has finished, because Parallel.For blocks until all
        // workers are done.
        InCellPathResolver.ResetAfterFolderMaterialization();
        // Dropping the tuple array before the forced gen-2 collections lets the compacting pass
        // reclaim the scan's memory.
        tuples = Array.Empty<(string, string)>();
        GC.Collect(2, GCCollectionMode.Optimized);
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        if (BW != null)
            InCellPathResolver.TryReportProgress(BW, 100, "Processing complete.");
        // Null slots from failed constructions are removed before sorting.
        return Folders.Where(t => t != null).OrderBy(t => t.PlateID).ToList();
    }
    /// <summary>
    /// These static properties forward to InCellPathResolver, so setting one here changes the
    /// resolver's shared value.
    /// </summary>
    public static EnumerationOptions options { get => InCellPathResolver.options; set => InCellPathResolver.options = value; }
    public static EnumerationOptions RecurseSome { get => InCellPathResolver.RecurseSome; set => InCellPathResolver.RecurseSome = value; }
    public static EnumerationOptions RecurseAll { get => InCellPathResolver.RecurseAll; set => InCellPathResolver.RecurseAll = value; }
    public static string[] ImageHierarchy { get => InCellPathResolver.ImageHierarchy; set => InCellPathResolver.ImageHierarchy = value; }
    public static int GetRecursionDepth(string plateName, int baseDepth, int baseFolderCount, int subFolderCount) =>
        InCellPathResolver.GetRecursionDepth(plateName, baseDepth, baseFolderCount, subFolderCount);
    public static int GetDepth(string path) => InCellPathResolver.GetDepth(path);


    private List<INCARTA_Analysis_Folder> _AnalysisFolders;
    /// <summary>
    /// Unlike SegAnalysisFolders, this getter never loads from disk. It returns whatever was
    /// assigned, possibly null, and reparents a non-empty list once.
    /// </summary>
    public List<INCARTA_Analysis_Folder> AnalysisFolders
    {
        get
        {
            if (!_AnalysisFolder_ReAssignParents && _AnalysisFolders != null && _AnalysisFolders.Count > 0)
            {
                foreach (var AF in _AnalysisFolders)
                {
                    AF.Parent = this;
                }
                _AnalysisFolder_ReAssignParents = true;
            }
            return _AnalysisFolders;
        }
        set { _AnalysisFolders = value; }
    }
    private bool _AnalysisFolder_ReAssignParents = false;

    // This is a constructor that takes an ImageFolder.json / ImageFolder.txt and makes it "appear" to be a regular Folder with an .XDCE
    public static INCELL_Folder CreateWithNoXDCE(string Fldr, INCELL_WV_Notes WVNotes)
    {
        // A metadata file found in the folder takes precedence over every field of the supplied
        // notes.
        if (ImageFolderMetadata.TryFind(Fldr, out string metadataPath))
            return CreateWithImageFolderMetadata(metadataPath, Fldr, WVNotes);

        return CreateWithNoXDCE(Fldr, WVNotes.NoXDCE_ChannelCount,
            WVNotes.NoXDCE_WellLabel,
            WVNotes.NoXDCE_PixelWidthMicrons,
            WVNotes.NoXDCE_ImageWidthPixels,
            WVNotes.NoXDCE_ImageHeightPixels);
    }
    /// <summary>
    /// Without a metadata file, every non-hidden image in the folder becomes one image of a single
    /// well. Its field and channel come from a number in the file name. Height defaults to the
    /// width when zero or less.
    /// </summary>
    public static INCELL_Folder CreateWithNoXDCE(string Fldr, short Channels, string WellLabel = "A - 1",
            double PixelWidth_um = 0.325, int ImageWidth_Pixels = 2048, int ImageHeight_Pixels = 0)
    {
        if (ImageFolderMetadata.TryFind(Fldr, out string metadataPath))
        {
            // The arguments are packed into notes so that the metadata path can use them as
            // fallbacks.
            var notes = new INCELL_WV_Notes
            {
                NoXDCE_ChannelCount = Channels,
                NoXDCE_WellLabel = WellLabel,
                NoXDCE_PixelWidthMicrons = PixelWidth_um,
                NoXDCE_ImageWidthPixels = ImageWidth_Pixels,
                NoXDCE_ImageHeightPixels = ImageHeight_Pixels
            };
            return CreateWithImageFolderMetadata(metadataPath, Fldr, notes);
        }

        // Create a new INCELL_Folder instance
        INCELL_Folder AS_BF_Folder = new INCELL_Folder();

        // Create a fake INCELL_WellGroup
        XDCE_ImageGroup AS_BF_Well = new XDCE_ImageGroup() { NameAtLevel = WellLabel };

        // Fill out folder path and plate id (best effort with no metadata…)
        var di = new DirectoryInfo(Fldr);
        // PlateID is the folder's last path segment, for example "Scan7" for a folder ending in
        // "Scan7".
        AS_BF_Folder.PlateID = di.Name;
        AS_BF_Folder.FullPath = Fldr;

        // Assign ParentFolder and XDCE
        AS_BF_Folder.XDCE = new XDCE();
        // Marked loaded and valid with an empty key-value set, so it stands in for an XDCE that
        // was read from disk.
        AS_BF_Folder.XDCE.KVPs = new Dictionary<string, object>();
        AS_BF_Folder.XDCE.Loaded = true;
        AS_BF_Folder.XDCE.Valid = true;
        // The chained assignment points both the XDCE and the well back at the new folder.
        AS_BF_Folder.XDCE.ParentFolder = AS_BF_Well.ParentFolder = AS_BF_Folder;

        // Fill out XDCE_ImageGroup (FilePath+ParentDirectory)
        AS_BF_Folder.XDCE.FilePath = AS_BF_Well.FilePath = AS_BF_Folder.XDCE.FolderPath = AS_BF_Well.FolderPath = Fldr;

        // Create artificial wavelength KVPs
        AS_BF_Folder.XDCE.Wavelength_Count = Channels;

        // Pixel size in micrometers and image size in pixels
        AS_BF_Folder.XDCE.PixelWidth_in_um = AS_BF_Folder.XDCE.PixelHeight_in_um = PixelWidth_um;
        AS_BF_Folder.XDCE.ImageWidth_in_Pixels = ImageWidth_Pixels;
        // With the defaults, 2048 and 0, the image is treated as 2048 × 2048 pixels.
        AS_BF_Folder.XDCE.ImageHeight_in_Pixels = ImageHeight_Pixels > 0 ? ImageHeight_Pixels : ImageWidth_Pixels;

        AS_BF_Folder.XDCE.AddWellClean(AS_BF_Well);

        // Fill out INCELL_Folder information 
        AS_BF_Folder.Type_NoXDCE = true;
        AS_BF_Folder.NoXDCE_Params = new Tuple<short, double, int, string>(Channels, PixelWidth_um, ImageWidth_Pixels, WellLabel);

        // Declared outside the loop, so a file whose name does not match Reg reuses the number
        // parsed from the previous file. It is 0 before any match.
        int parsedWavelength = 0;
        // Maps each illumination field key to a field index in first-seen order.
        Dictionary<string, int> illumFieldIndices = new Dictionary<string, int>();
        int nextArtificialFieldIndex = 0;

        // Enumerate files in the folder
        foreach (string file in Directory.EnumerateFiles(Fldr))
        {
            string fileName = Path.GetFileName(file);
            string ext = Path.GetExtension(file).ToUpper();

            // Skips "._" resource-fork files and thumbs.db. The thumbs.db check is case-sensitive,
            // while the .txt and .xml checks use the upper-cased extension.
            if (fileName.StartsWith("._"))
                continue;
            if (fileName == "thumbs.db")
                continue;
            if (ext == ".TXT")
                continue;
            if (ext == ".XML")
                continue;

            int i;
            short wv;

            // Illumination files take their field from the first two underscore-separated tokens.
            // This needs at least one underscore in the name. The channel is 0 when the name
            // contains "DAPI" and 1 otherwise.
            if (fileName.EndsWith("Illum.tif"))
            {
                // Parse filename into Channel and Well
                string[] splits = fileName.Split('_');

                string IllumField = splits[0] + "_" + splits[1];

                if (!illumFieldIndices.ContainsKey(IllumField))
                    illumFieldIndices.Add(IllumField, illumFieldIndices.Count);

                i = illumFieldIndices[IllumField];
                wv = (short)(fileName.Contains("DAPI") ? 0 : 1);
            }
            else
            {
                // Parse the running image number from the file name
                Match m = INCELL_Helper.Reg.Match(fileName);
                // Groups.Count of 2 means the pattern matched with exactly one capture group. Its
                // value is the running image number.
                if (m.Success && m.Groups.Count == 2)
                    parsedWavelength = int.Parse(m.Groups[1].Value);

                // When i * channels + n assignment is made
                i = (parsedWavelength - 1) / (Channels > 0 ? Channels : 1);
                wv = (short)((parsedWavelength - 1) % (Channels > 0 ? Channels : 1));
            }

            if (wv < 0)
                wv = (short)0;
            // A negative field, for example number 0 with 1 channel giving -1, receives a
            // sequential field index starting at 0.
            if (i < 0)
            {
                i = nextArtificialFieldIndex;
                nextArtificialFieldIndex++;
            }

            // Field starts at 0
            XDCE_Image Img = new XDCE_Image(file, AS_BF_Folder.XDCE, AS_BF_Well.NameAtLevel, i, wv);
            // Each image is added both to the well and to the XDCE's own image set.
            AS_BF_Well.Add(Img, true);
            AS_BF_Folder.XDCE.Add(Img, true);
        }
        return AS_BF_Folder;
    }

    /// <summary>
    /// Loads the metadata, builds and validates image assignments, and resolves channel count and
    /// calibration. It then builds a synthetic XDCE with one group per well label and one
    /// positioned image per assignment. Throws when validation fails or no pixel calibration is
    /// found.
    /// </summary>
    public static INCELL_Folder CreateWithImageFolderMetadata(string metadataPath, string folderPath = null, INCELL_WV_Notes fallbackNotes = null)
    {
        ImageFolderMetadata metadata = ImageFolderMetadata.Load(metadataPath);
        // With no folder given, the metadata file's own directory is used.
        folderPath ??= Path.GetDirectoryName(metadataPath);
        fallbackNotes ??= new INCELL_WV_Notes();

        // A blank well label falls back to "A - 1", and a channel count of zero or less falls back
        // to 1.
        string defaultWell = string.IsNullOrWhiteSpace(fallbackNotes.NoXDCE_WellLabel) ? "A - 1" : fallbackNotes.NoXDCE_WellLabel;
        short initialChannels = fallbackNotes.NoXDCE_ChannelCount > 0 ? fallbackNotes.NoXDCE_ChannelCount : (short)1;

        List<ImageFolderImageAssignment> assignments = metadata.BuildAssignments(folderPath, initialChannels, defaultWell);
        // Validation runs before any folder object exists, so invalid metadata leaves nothing
        // half-built.
        metadata.ValidateAssignments(folderPath, assignments).ThrowIfInvalid();

        short channels = metadata.ResolveChannelCount(assignments, initialChannels);
        ImageFolderCalibrationResolution calibration = metadata.ResolveCalibration(folderPath);
        if (!calibration.Found)
            throw new InvalidDataException("FIV_ImageFolder.json needs imageMetadata.pixelWidth_um and imageMetadata.pixelHeight_um. The image does not contain a usable physical pixel calibration, so the user must enter it before loading.");
        metadata.ApplyCalibration(calibration, metadata.ImageMetadata.CalibrationVerified);

        double pixelWidthUm = calibration.PixelWidthUm;
        double pixelHeightUm = calibration.PixelHeightUm;
        // Size precedence is calibration, then fallback notes, then defaults: width falls back to
        // 2048 and height to the width. With nothing known, that gives 2048 × 2048.
        int imageWidth = calibration.ImageWidthPixels > 0 ? calibration.ImageWidthPixels
            : fallbackNotes.NoXDCE_ImageWidthPixels > 0 ? fallbackNotes.NoXDCE_ImageWidthPixels : 2048;
        int imageHeight = calibration.ImageHeightPixels > 0 ? calibration.ImageHeightPixels
            : fallbackNotes.NoXDCE_ImageHeightPixels > 0 ? fallbackNotes.NoXDCE_ImageHeightPixels : imageWidth;

        var folder = new INCELL_Folder
        {
            FullPath = folderPath,
            PlateID = metadata.ResolvePlateId(folderPath),
        };

        // FilePath points at the metadata file itself, because there is no XDCE file on disk.
        folder.XDCE = new XDCE
        {
            KVPs = new Dictionary<string, object>(),
            Loaded = true,
            Valid = true,
            ParentFolder = folder,
            FilePath = metadataPath,
            FolderPath = folderPath,
            NameString = folder.PlateID,
            Wavelength_Count = channels,
            PixelWidth_in_um = pixelWidthUm,
            PixelHeight_in_um = pixelHeightUm,
            ImageWidth_in_Pixels = imageWidth,
            ImageHeight_in_Pixels = imageHeight,
        };

        folder.Type_NoXDCE = true;
        folder.NoXDCE_Params = new Tuple<short, double, int, string>(channels, pixelWidthUm, imageWidth, defaultWell);
        AddImageFolderWavelengthKvp(folder.XDCE, metadata, channels);
        // Filling the backing field here means the lazy InCell_Wavelength_Notes getter never looks
        // for notes on disk for this folder.
        folder._InCell_Wavelength_Notes = CreateImageFolderWavelengthNotes(metadata, folderPath, channels);

        // Time points of zero or less count as 1. Points 0 and 1 therefore do not make a series,
        // while 1 and 2 do. The loop stops at the first difference.
        bool hasTimeSeries = false;
        for (int i = 1; i < assignments.Count && !hasTimeSeries; i++)
            hasTimeSeries = Math.Max(1, assignments[i].TimePoint) != Math.Max(1, assignments[0].TimePoint);

        // Case-insensitive keys, so "a - 1" and "A - 1" share one well group.
        Dictionary<string, XDCE_ImageGroup> wells = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < assignments.Count; i++)
        {
            ImageFolderImageAssignment assignment = assignments[i];
            if (!wells.TryGetValue(assignment.WellLabel, out XDCE_ImageGroup well))
            {
                well = new XDCE_ImageGroup
                {
                    NameAtLevel = assignment.WellLabel,
                    FilePath = metadataPath,
                    FolderPath = folderPath,
                    ParentFolder = folder
                };
                wells.Add(assignment.WellLabel, well);
                // Each well is registered with the XDCE once, when its label is first seen.
                folder.XDCE.AddWellClean(well);
            }

            // Without an explicit plate position, fields are laid side by side along X and wells
            // one image height apart along Y, in the order they first appear. For example, field 3
            // with 2048 px at 0.325 µm sits at x = 3*2048*0.325 = 1996.8 µm, and the first well at
            // y = 0.
            double xUm = assignment.PlateXUm ?? assignment.Fov * imageWidth * pixelWidthUm;
            double yUm = assignment.PlateYUm ?? wells.Keys.ToList().IndexOf(well.NameAtLevel) * imageHeight * pixelHeightUm;
            // The bounds size is the image size in µm, for example 2048 px × 0.325 µm = 665.6 µm
            // per side.
            FIVE.Geometry.RectangleF imageBoundsUm = new FIVE.Geometry.RectangleF((float)xUm, (float)yUm, (float)(imageWidth * pixelWidthUm), (float)(imageHeight * pixelHeightUm));
            XDCE_Image image = new XDCE_Image(assignment.FilePath, folder.XDCE, well.NameAtLevel, assignment.Fov, assignment.Wavelength, imageBoundsUm);
            // The order is 1-based, while the stored time index is 0-based: time point 3 gives
            // order 3 and IDENTIFIER_TIME_INDEX "2".
            image.TimeSeriesOrder = Math.Max(1, assignment.TimePoint);
            // When any time points differ, every image is flagged as time series, even those at
            // order 1.
            image.IsTimeSeries = hasTimeSeries || image.TimeSeriesOrder > 1;
            image.KVPs["IDENTIFIER_TIME_INDEX"] = (image.TimeSeriesOrder - 1).ToString(CultureInfo.InvariantCulture);
            well.Add(image, true);
            folder.XDCE.Add(image, true);
        }

        return folder;
    }

    /// <summary>
    /// Writes index, label, name and imaging mode keys for each channel. Channel 0 has no suffix
    /// and later ones get "_1", "_2" and so on. For example, 3 channels give WAVELENGTH_INDEX,
    /// WAVELENGTH_INDEX_1 and WAVELENGTH_INDEX_2. Does nothing when the XDCE or its key set is
    /// null.
    /// </summary>
    private static void AddImageFolderWavelengthKvp(XDCE xdce, ImageFolderMetadata metadata, short channels)
    {
        if (xdce?.KVPs == null)
            return;

        for (short i = 0; i < channels; i++)
        {
            string suffix = i == 0 ? "" : "_" + i.ToString(CultureInfo.InvariantCulture);
            string label = ResolveImageFolderWavelengthLabel(metadata, i);
            xdce.KVPs["WAVELENGTH_INDEX" + suffix] = i.ToString(CultureInfo.InvariantCulture);
            xdce.KVPs["WAVELENGTH_LABEL" + suffix] = label;
            xdce.KVPs["WAVELENGTH_NAME" + suffix] = label;
            xdce.KVPs["WAVELENGTH_IMAGING_MODE" + suffix] = "ImageFolder";
        }
    }

    /// <summary>
    /// Builds one wavelength note and one display parameter per channel. Only channel 0 is active
    /// and used for object analysis. Channel 0 gets brightness 1 and the rest get 2.
    /// </summary>
    private static INCELL_WV_Notes CreateImageFolderWavelengthNotes(ImageFolderMetadata metadata, string folderPath, short channels)
    {
        var notes = new INCELL_WV_Notes
        {
            XDCEFolder = folderPath,
            ParentFolder = folderPath,
            AQPNote = "Image folder metadata",
            AdditionalNote = "Artificial XDCE generated from FIV_ImageFolder.json",
            NoXDCE_ChannelCount = channels,
            NoXDCE_PixelWidthMicrons = metadata.ImageMetadata.PixelWidthUm,
            NoXDCE_ImageWidthPixels = metadata.ImageMetadata.ImageWidthPixels,
            NoXDCE_ImageHeightPixels = metadata.ImageMetadata.ImageHeightPixels,
            NoXDCE_WellLabel = metadata.FilenamePattern.DefaultWellLabel
        };

        wvDisplayParams displayParams = new wvDisplayParams
        {
            ColorCalcTypeStr = "Sum",
            UseClipping = false
        };

        for (short i = 0; i < channels; i++)
        {
            string label = ResolveImageFolderWavelengthLabel(metadata, i);
            notes.Add(new INCELL_WV_Note
            {
                WAVELENGTH_INDEX = i.ToString(CultureInfo.InvariantCulture),
                WAVELENGTH_LABEL = label,
                WAVELENGTH_NAME = label,
                WAVELENGTH_IMAGING_MODE = "ImageFolder",
                Abbrev = ResolveImageFolderWavelengthAbbreviation(label, i),
                Threshold = "90",
                Staining = "N/A",
                ExtraNote = "Artificial XDCE"
            });

            displayParams.Add(new wvDisplayParam
            {
                Active = i == 0,
                Brightness = i == 0 ? 1 : 2,
                Color = DefaultImageFolderWavelengthColor(i),
                wvIdx = i,
                ObjectAnalysis = i == 0,
                DI_Analysis = false,
                Threshold = 128
            });
        }

        notes.DisplayParams = displayParams;
        return notes;
    }

    /// <summary>
    /// Uses the metadata label when the index is in range and the label is not blank, trimmed.
    /// Otherwise it returns a 1-based name, so channel 0 becomes "WV 1".
    /// </summary>
    private static string ResolveImageFolderWavelengthLabel(ImageFolderMetadata metadata, short wavelength)
    {
        if (metadata?.ImageMetadata?.WavelengthLabels != null
            && wavelength >= 0
            && wavelength < metadata.ImageMetadata.WavelengthLabels.Count
            && !string.IsNullOrWhiteSpace(metadata.ImageMetadata.WavelengthLabels[wavelength]))
        {
            return metadata.ImageMetadata.WavelengthLabels[wavelength].Trim();
        }

        return "WV " + (wavelength + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Upper-cases the label, drops every character outside A–Z and 0–9, and keeps at most 8. For
    /// example, "Hoechst 33342" becomes "HOECHST3". A label with nothing left falls back to the
    /// 1-based channel number.
    /// </summary>
    private static string ResolveImageFolderWavelengthAbbreviation(string label, short wavelength)
    {
        string trimmed = (label ?? "").Trim();
        if (trimmed.Length == 0)
            return (wavelength + 1).ToString(CultureInfo.InvariantCulture);

        string alnum = Regex.Replace(trimmed.ToUpperInvariant(), "[^A-Z0-9]+", "");
        if (alnum.Length == 0)
            return (wavelength + 1).ToString(CultureInfo.InvariantCulture);

        return alnum.Length > 8 ? alnum.Substring(0, 8) : alnum;
    }

    /// <summary>
    /// Hex RGB by channel: blue, green, red, cyan, yellow, magenta, then white for channel 6 and
    /// above.
    /// </summary>
    private static string DefaultImageFolderWavelengthColor(short wavelength)
    {
        return wavelength switch
        {
            0 => "0000FF",
            1 => "00FF00",
            2 => "FF0000",
            3 => "00FFFF",
            4 => "FFFF00",
            5 => "FF00FF",
            _ => "FFFFFF"
        };
    }


    private DateTime _LatestEvent = DateTime.MinValue;
    public DateTime LatestEvent
    {
        get
        {
            // MinValue marks "not read yet". After that, the XDCE file's creation time is cached.
            if (_LatestEvent == DateTime.MinValue)
            {
                FileInfo FI = new FileInfo(XDCE.FilePath);
                _LatestEvent = FI.CreationTime;
            }
            return _LatestEvent;
        }
    }


    [XmlIgnore]
    public INCELL_WV_Notes InCell_Wavelength_Notes
    {
        get
        {
            // Tries saved notes in FullPath first, then derives them from the XDCE. A null result
            // is not cached, so the next read tries again.
            if (_InCell_Wavelength_Notes == null)
            {
                _InCell_Wavelength_Notes = INCELL_WV_Notes.Load_Folder(FullPath);
                if (_InCell_Wavelength_Notes == null)
                {
                    if (XDCE != null)
                        _InCell_Wavelength_Notes = INCELL_WV_Notes.GetFromXDCE(XDCE, FullPath);
                }
                else if (AnalysisFolders.Count > 0 && !AnalysisFolders[0].isNewFormat)
                    _InCell_Wavelength_Notes.XDCEFolder = XDCE.FolderPath; // To deal with path changes / reassigning
                // Only a single trailing entry whose imaging mode is null is dropped.
                if (_InCell_Wavelength_Notes != null && _InCell_Wavelength_Notes.List.Count > 0 && _InCell_Wavelength_Notes.List.Last().WAVELENGTH_IMAGING_MODE == null)
                    _InCell_Wavelength_Notes.List.RemoveAt(_InCell_Wavelength_Notes.Count-1);
            }
            return _InCell_Wavelength_Notes;
        }
    }
    private INCELL_WV_Notes _InCell_Wavelength_Notes;

    public override string ToString()
    {
        return PlateID;
    }
    public static string ErrorLog { get; set; }

    [XmlIgnore]
    public DateTime AcquisitionTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// An empty string means not computed. FIViD fills it on first read.
    /// </summary>
    private string _FIViD = "";

    /// <summary>
    /// Assigning empty lists here means the SegAnalysisFolders getter does not scan the disk for an
    /// object built this way.
    /// </summary>
    public INCELL_Folder()
    {
        FullPath = "";
        PlateID = "";
        AcquisitionProtocol = "";
        AnalysisFolders = new List<INCARTA_Analysis_Folder>();
        SegAnalysisFolders = new List<SEG_Analysis_Folder>();
    }

    /// <summary>
    /// Resolve PlateID and AcquisitionProtocol from folder name
    /// and <Header ...> of the XDCE -- no image data load.
    /// </summary>
    public void ResolveIdentity(string xdcePath)
    {
        // Blank FullPath leaves the identity unset.
        if (string.IsNullOrWhiteSpace(FullPath))
            return;
        // Trailing separators are trimmed so that GetFileName returns the last folder. For
        // "/data/ProtA/Plate7_1/" that gives baseFolderName "Plate7_1" and protocol "ProtA".
        string trimmed = FullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string baseFolderName = Path.GetFileName(trimmed);
        string acqProtocol = Path.GetFileName(Path.GetDirectoryName(trimmed));
        var header = PeekHeaderFromXml(xdcePath);
        string headerPlateId = header.PlateId;

        // Curated .jdce supplies its plate id directly; other headers
        // are combined with the folder name to get a unique id.
        string baseId = (header.IsCuratedFromJdce && !string.IsNullOrWhiteSpace(headerPlateId))
            ? headerPlateId
            : DeriveUniqueId(baseFolderName, headerPlateId);
        AcquisitionProtocol = acqProtocol;
        // PlateID is always upper-cased, whichever source it came from.
        PlateID = baseId.ToUpperInvariant();
        // Fall back to the file's last write time when the header
        // carries no creation timestamp.
        AcquisitionTime = header.AcquisitionTime != DateTime.MinValue
            ? header.AcquisitionTime
            : SafeFileMTime(xdcePath);
    }

    /// <summary>
    /// Returns the file's last write time in UTC, or MinValue when the file is missing or the query
    /// throws.
    /// </summary>
    private static DateTime SafeFileMTime(string filePath)
    {
        try
        {
            return File.Exists(filePath)
                ? File.GetLastWriteTimeUtc(filePath)
                : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Keeps the folder name from the first case-insensitive match of the header id onward. For
    /// example, folder "Run_P123_2" with id "p123" gives "P123_2". With no match the result is "Run
    /// (P9)" style, and an empty id leaves the folder name unchanged.
    /// </summary>
    private static string DeriveUniqueId(string folderName, string baseId)
    {
        if (string.IsNullOrEmpty(baseId))
            return folderName;
        int idx = folderName.IndexOf(baseId, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            return folderName.Substring(idx);
        return folderName + " (" + baseId + ")";
    }

    /// <summary>
    /// Dispatches by file kind: a missing file, a vendor metadata file, a .jdce JSON file, a .zip
    /// holding the first .xdce or .xml entry, and finally a plain text header. Any exception yields
    /// an empty header.
    /// </summary>
    private static PeekedHeader PeekHeaderFromXml(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return PeekedHeader.Empty;

            if (VendorPlateMetadata.IsVendorMetadataFile(filePath))
            {
                var (barcode, acquisition) = VendorPlateMetadata.PeekHeader(filePath);
                return new PeekedHeader(
                    string.IsNullOrWhiteSpace(barcode) ? null : barcode,
                    isCuratedFromJdce: false,
                    acquisitionTime: acquisition);
            }

            // Curated .jdce — header lives under JSON "ImageStack".
            if (Path.GetExtension(filePath).Equals(".jdce", StringComparison.OrdinalIgnoreCase))
            {
                // A non-string Date or Time in the JSON makes GetString throw, and the catch below
                // turns that into an empty header.
                using var doc = JsonDocument.Parse(File.ReadAllText(filePath));
                if (!doc.RootElement.TryGetProperty("ImageStack", out JsonElement iStack))
                    return PeekedHeader.Empty;
                string plateId = XDCE.ResolvePlateIdFromJdce(iStack, out bool curated);
                DateTime acquisition = ParseJdceCreation(iStack);
                return new PeekedHeader(
                    string.IsNullOrWhiteSpace(plateId) ? null : plateId,
                    curated,
                    acquisition);
            }

            if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(filePath);
                var innerEntry = zip.Entries.FirstOrDefault(e =>
                    e.FullName.EndsWith(".xdce", StringComparison.OrdinalIgnoreCase) ||
                    e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                if (innerEntry == null)
                    return PeekedHeader.Empty;
                using var innerStream = innerEntry.Open();
                return ReadHeaderFromStream(innerStream);
            }

            // FileShare.ReadWrite lets the header be read while another process still has the file
            // open for writing.
            using var rawFs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return ReadHeaderFromStream(rawFs);
        }
        catch
        {
            return PeekedHeader.Empty;
        }
    }

    /// <summary>
    /// Reads up to 1024 chars from the start of the XDCE stream and
    /// extracts the PlateID attribute and the Creation date+time.
    /// </summary>
    private static PeekedHeader ReadHeaderFromStream(Stream stream)
    {
        // Only the first 1024 characters are scanned, so a PlateID or Creation attribute further
        // in is not found.
        const int HeaderChunk = 1024;
        Span<char> buffer = stackalloc char[HeaderChunk];
        // leaveOpen keeps the caller's stream alive. The caller's own using statement disposes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: HeaderChunk, leaveOpen: true);
        int n = reader.ReadBlock(buffer);
        string text = new string(buffer.Slice(0, n));
        Match m = PlateRegex.Match(text);
        string plateId = m.Success ? m.Groups[1].Value : null;
        DateTime acquisition = ParseXdceCreation(text);
        return new PeekedHeader(plateId, isCuratedFromJdce: false, acquisitionTime: acquisition);
    }

    /// <summary>
    /// Captures the quoted PlateID attribute value, case-insensitive. NonBacktracking keeps
    /// matching time linear in the chunk length.
    /// </summary>
    private static readonly Regex PlateRegex = new Regex(@"PlateID=""([^""]+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    /// <summary>
    /// Plate id, origin and acquisition time read from a plate header.
    /// </summary>
    private readonly struct PeekedHeader
    {
        /// <summary>
        /// MinValue for the time is what callers test for "no timestamp".
        /// </summary>
        public static readonly PeekedHeader Empty = new PeekedHeader(null, false, DateTime.MinValue);

        public PeekedHeader(string plateId, bool isCuratedFromJdce, DateTime acquisitionTime)
        {
            PlateId = plateId;
            IsCuratedFromJdce = isCuratedFromJdce;
            AcquisitionTime = acquisitionTime;
        }

        public string PlateId { get; }
        /// <summary>True when PlateId came from a curated .jdce; such an id
        /// is used verbatim instead of being combined with the folder name.</summary>
        public bool IsCuratedFromJdce { get; }
        public DateTime AcquisitionTime { get; }
    }

    /// <summary>
    /// Date and time are matched by separate patterns, so their order inside the Creation element
    /// does not matter.
    /// </summary>
    private static readonly Regex CreationDateRegex = new Regex(@"<Creation\b[^>]*\bdate=""([^""]+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    private static readonly Regex CreationTimeRegex = new Regex(@"<Creation\b[^>]*\btime=""([^""]+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    private static DateTime ParseXdceCreation(string headerChunk)
    {
        if (string.IsNullOrEmpty(headerChunk))
            return DateTime.MinValue;
        Match mDate = CreationDateRegex.Match(headerChunk);
        if (!mDate.Success)
            return DateTime.MinValue;
        Match mTime = CreationTimeRegex.Match(headerChunk);
        string combined = mTime.Success
            ? mDate.Groups[1].Value + " " + mTime.Groups[1].Value
            : mDate.Groups[1].Value;
        // The timestamp is taken as UTC without conversion.
        return DateTime.TryParse(combined, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)
            ? dt
            : DateTime.MinValue;
    }

    private static DateTime ParseJdceCreation(JsonElement imageStack)
    {
        // Expects an object "Creation" with string "Date" and "Time" members. A missing or blank
        // date gives MinValue.
        if (!imageStack.TryGetProperty("Creation", out JsonElement creation) || creation.ValueKind != JsonValueKind.Object)
            return DateTime.MinValue;

        string date = creation.TryGetProperty("Date", out JsonElement d) ? d.GetString() ?? "" : "";
        string time = creation.TryGetProperty("Time", out JsonElement t) ? t.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(date))
            return DateTime.MinValue;
        // JDCE convention: joined as "date time", matching the XDCE parser
        // chunk so both sides feed identical CultureInfo parsing.
        string combined = string.IsNullOrWhiteSpace(time) ? date : date + " " + time;
        // The timestamp is taken as UTC without conversion.
        return DateTime.TryParse(combined, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)
            ? dt
            : DateTime.MinValue;
    }

    /// <summary>
    /// A supported metadata file is delegated to CreateWithImageFolderMetadata and its result
    /// copied in. Any other input must be an existing file or folder, because File.GetAttributes is
    /// called on it. FullPath is taken from parentFolder first, then the input file's directory,
    /// then the input folder itself.
    /// </summary>
    public INCELL_Folder(string XDCEFolder, string parentFolder = null)
    {
        if (ImageFolderMetadata.IsSupportedMetadataFile(XDCEFolder))
        {
            var metadataFolder = CreateWithImageFolderMetadata(XDCEFolder, parentFolder);
            CopyFromImageFolderMetadata(metadataFolder);
            return;
        }

        string inputPath = XDCEFolder;
        if (string.IsNullOrWhiteSpace(XDCEFolder) || XDCEFolder.Contains("archive.zip"))
        {
            // For an archive path the folder becomes parentFolder or the path with "archive.zip"
            // removed. For example, "/p/archive.zip" becomes "/p/".
            timePointFullPath = XDCEFolder; // save this information
            XDCEFolder = parentFolder ?? XDCEFolder.Replace("archive.zip", "", StringComparison.OrdinalIgnoreCase);
        }

        FileAttributes attr = File.GetAttributes(XDCEFolder);
        if (parentFolder != null)
            FullPath = parentFolder;
        else if(!attr.HasFlag(FileAttributes.Directory))
            FullPath = Path.GetDirectoryName(XDCEFolder);
        else
            FullPath = XDCEFolder;
        if (!string.IsNullOrWhiteSpace(FullPath))
        {
            // The XDCE is built from the original input path, not the adjusted folder.
            XDCE = new XDCE(inputPath);
            XDCE.ParentFolder = this;
            // A folder's identity is read from the metadata file it holds, as for a file input.
            ResolveIdentity(Directory.Exists(inputPath) ? XDCE.GetXDCEPaths(inputPath, INCELL_Helper.Recurse_Seg).FirstOrDefault() : inputPath);
            if (Directory.Exists(Path.Combine(FullPath, "Results")))
                AnalysisFolders = INCARTA_Analysis_Folder.GetAnalysesFromFolder(Path.Combine(FullPath, "Results"), this);
            else
                AnalysisFolders = new List<INCARTA_Analysis_Folder>();

            // With no Seg subfolder an empty list is assigned. Otherwise the field stays null, and
            // the SegAnalysisFolders getter loads on first read.
            if (!Directory.Exists(Path.Combine(FullPath, "Seg")))
                SegAnalysisFolders = new List<SEG_Analysis_Folder>();
        }
    }
    /// <summary>
    /// Copies references, so the XDCE object is shared with the source, then points its parent at
    /// this instance.
    /// </summary>
    private void CopyFromImageFolderMetadata(INCELL_Folder source)
    {
        FullPath = source.FullPath;
        PlateID = source.PlateID;
        BasePath_Current = source.BasePath_Current;
        BasePath_Saved = source.BasePath_Saved;
        AcquisitionProtocol = source.AcquisitionProtocol;
        XDCE = source.XDCE;
        AnalysisFolders = source.AnalysisFolders;
        SegAnalysisFolders = source.SegAnalysisFolders;
        Type_NoXDCE = source.Type_NoXDCE;
        NoXDCE_Params = source.NoXDCE_Params;
        _InCell_Wavelength_Notes = source._InCell_Wavelength_Notes;

        if (XDCE != null)
            XDCE.ParentFolder = this;
    }

    internal void RemoveAF(INCARTA_Analysis_Folder AF)
    {
        AnalysisFolders.Remove(AF);
    }

    /// <summary>
    /// BasePath_Current must be set first, because ReAssociatePath maps from BasePath_Saved to it.
    /// Only lists that are already loaded are rewritten, so no lazy disk load is triggered.
    /// </summary>
    internal void ReAssociate(string BasePath)
    {
        BasePath_Current = BasePath;
        FullPath = ReAssociatePath(FullPath);
        timePointFullPath = ReAssociatePath(timePointFullPath);
        if (XDCE != null)
        {
            XDCE.ParentFolder = this;
            XDCE.FilePath = ReAssociatePath(XDCE.FilePath);
            XDCE.FolderPath = ReAssociatePath(XDCE.FolderPath);
        }

        if (_AnalysisFolders != null)
        {
            foreach (INCARTA_Analysis_Folder AF in _AnalysisFolders)
            {
                AF.Parent = this;
                AF.FolderPath = ReAssociatePath(AF.FolderPath);
                AF.Path_CellExport = ReAssociatePath(AF.Path_CellExport);
                if (AF.newPaths_CellExport != null)
                {
                    for (int i = 0; i < AF.newPaths_CellExport.Count; i++)
                    {
                        AF.newPaths_CellExport[i] = ReAssociatePath(AF.newPaths_CellExport[i]);
                    }
                }
            }
        }

        if (_SegAnalysisFolders != null)
        {
            foreach (SEG_Analysis_Folder AF in _SegAnalysisFolders)
            {
                AF.Parent = this;
                AF.FolderPath = ReAssociatePath(AF.FolderPath);
            }
        }
    }
    private string ReAssociatePath(string path)
    {
        return AdjustPathOverall(BasePath_Saved, BasePath_Current, path); 
    }


    /// <summary>
    /// Creates a sibling folder named "&lt;protocol&gt;_&lt;PlateID&gt;" with an XDCE for a
    /// different objective. It reuses the source's key-value dictionary object and copies no wells
    /// or images. MemoryOnly skips creating the directory.
    /// </summary>
    public static INCELL_Folder CopyFrom(INCELL_Folder ToCopy, string PlateID, float Magnification, bool MemoryOnly = false)
    {
        INCELL_Folder NewFolder = new INCELL_Folder();

        string ParentFolder = Directory.GetParent(ToCopy.FullPath).FullName;
        NewFolder.FullPath = Path.Combine(ParentFolder, ToCopy.AcquisitionProtocol + "_" + PlateID);
        NewFolder.PlateID = PlateID;
        if (!MemoryOnly)
            Directory.CreateDirectory(NewFolder.FullPath);

        // Pixel size scales with the magnification ratio. For example, going from 20× to 10× gives
        // ratio 2, so 0.325 µm becomes 0.65 µm per pixel while the pixel counts stay the same.
        double FOVRatio = ToCopy.XDCE.ObjectiveMagnification / Magnification;

        NewFolder.XDCE = new XDCE();
        NewFolder.XDCE.ParentFolder = NewFolder;
        NewFolder.XDCE.KVPs = ToCopy.XDCE.KVPs;
        NewFolder.XDCE.FolderPath = NewFolder.FullPath;
        // Only the path is set here; no XDCE file is written.
        NewFolder.XDCE.FilePath = Path.Combine(ParentFolder, ToCopy.AcquisitionProtocol + "_" + PlateID, ToCopy.AcquisitionProtocol + "_" + PlateID + ".xdce");
        NewFolder.XDCE.ObjectiveMagnification = Magnification;
        NewFolder.XDCE.PixelWidth_in_um = ToCopy.XDCE.PixelWidth_in_um * FOVRatio;
        NewFolder.XDCE.PixelHeight_in_um = ToCopy.XDCE.PixelHeight_in_um * FOVRatio;
        NewFolder.XDCE.ImageWidth_in_Pixels = ToCopy.XDCE.ImageWidth_in_Pixels;
        NewFolder.XDCE.ImageHeight_in_Pixels = ToCopy.XDCE.ImageHeight_in_Pixels;

        NewFolder.AcquisitionProtocol = ToCopy.AcquisitionProtocol;

        return NewFolder;
    }

    public bool HasMasks
    {
        get { 
            // Checked on disk at every read, not cached.
            DirectoryInfo DirectoryInf = new DirectoryInfo(MaskFolder);
            return DirectoryInf.Exists;
        }
    }


    public string FIViD
    {
        get
        {
            if (_FIViD == "")
            {
                // Ids shorter than 6 characters are returned as they are and not cached.
                if (PlateID.Length < 6)
                    return PlateID;
                var FMatch = INCELL_Helper.RFiv.Match(PlateID);
                // Uses RFiv's first group when it matches. Otherwise the first 6 characters are
                // dropped, so "ABCDEF123" becomes "123".
                if (FMatch.Success)
                    _FIViD = FMatch.Groups[1].Value;
                else
                    _FIViD = PlateID.Substring(6);
            }
            return _FIViD;
        }
        // Setting a value overrides the derived one. Setting "" makes the next read derive it
        // again.
        set { _FIViD = value; }
    }
}
