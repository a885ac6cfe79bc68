/*
 * Sets up and holds the shared state of a segmentation run. GetRunFolderPath creates a numbered
 * run folder under a Seg directory and caches its path and subfolders in static fields until
 * ClearSegFolders resets them. CreateRunSettingsCore sanitizes the crop and wavelength settings,
 * applies the degeneration-index-only output policy to a copy of the crop when that mode is on,
 * and flattens every option into a case-insensitive string table. CreateChannelLabels and
 * ApplyChannelLabels copy channel labels out of wavelength notes and back onto them.
 * EvaluateResultSpill decides, at the end of a well or every 250 processed fields, whether
 * retained result rows should be spilled, using row counts and the load reported by
 * CurrentMemoryLoadPercent.
 */
using CoreImageLoader;
using FIVE.VelveRia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DORNEVIA.Seg
{
    public static partial class Segmentation
    {
        /// <summary>
        /// Retained object rows at or above this count trigger a spill at the next safe boundary,
        /// whatever the memory load.
        /// </summary>
        internal const int ResultSpillObjectRowThreshold = 150_000;
        /// <summary>
        /// Memory load in percent at or above which the memory rule can spill. That rule also needs
        /// one of the two row minimums below. For example, 75,000 object rows at 82 percent load
        /// spills, but 74,999 object rows and 299,999 spot rows at 95 percent do not.
        /// </summary>
        internal const uint ResultSpillMemoryLoadPercent = 80;
        /// <summary>
        /// Reaching either this object-row count or the spot-row minimum on the next line satisfies
        /// the row side of the memory rule.
        /// </summary>
        internal const int ResultSpillMemoryMinimumObjectRows = 75_000;
        internal const int ResultSpillMemoryMinimumSpotRows = 300_000;
        /// <summary>
        /// Only the exact value "1" counts for this variable and the force variable below; values
        /// such as "true" or "yes" are ignored.
        /// </summary>
        internal const string DisableResultSpillEnvironmentVariable = "FIVE_SEG_DISABLE_RESULT_SPILL";
        /// <summary>
        /// When set, spills at every safe boundary that is not the last field, reported with the
        /// ObjectRows reason. It has no effect off a boundary or on the last field.
        /// </summary>
        internal const string ForceResultSpillEnvironmentVariable = "FIVE_SEG_FORCE_RESULT_SPILL";
        /// <summary>
        /// Number of processed fields between periodic spill checks. EvaluateResultSpill treats
        /// every positive multiple of this value as a safe boundary.
        /// </summary>
        internal const int ResultSpillCheckIntervalFovs = 250;
        internal const int TimelapseCheckpointIntervalTimepoints = 25;
        public static ImageQueue ImgQueue;
        public static SegResults LastRunResults;
        public const string MeasurementGuideFileName = "Seg_Measurements.md";
        internal const string MeasurementGuideSourceMatch = "LBG5P51-LV3";

        public const int MinimumNuclearMinAbove = 5;
        public const int MinimumNuclearMinAboveOverride = 4;
        private const string RecordedFailureKey = "FIVE.Segmentation.RecordedInProblemReport";
        internal static Action<string, XDCE_Image, SegObject> FaultInjectionForTests;
        internal static int LastFieldsInFlight;

        /// <summary>
        /// Plate-level output names are delegated: bins, objects, aggregates and spots come from
        /// SegmentationUtils, and the degeneration-index name comes from DegenerationIndex.
        /// </summary>
        public static string NameBins(string PlateID) => SegmentationUtils.NameBins(PlateID);
        public static string NameObj(string PlateID) => SegmentationUtils.NameObj(PlateID);
        public static string NameAgg(string PlateID) => SegmentationUtils.NameAgg(PlateID);
        public static string NameDI(string PlateID) => DegenerationIndex.NameDI(PlateID);
        public static string NameSpots(string PlateID) => SegmentationUtils.NameSpots(PlateID);

        //GLOBALS
        public static string _destDir;
        public static string _tempRoot;
        public static string _batchDir;
        public static int _tempFileCount;
        public static int _batchNumber;
        internal static bool _localDrive;
        private static int plateCount;
        private static CropWritePipeline cropWritePipeline;
        public const string UnknownFolder = "Unknown";
        public const string UnclassifiedFolder = "Unclassified";

        /// <summary>
        /// Clears the cached run folder and its subfolder paths. Without this, GetRunFolderPath
        /// keeps returning the previous run folder instead of creating a new numbered one.
        /// </summary>
        public static void ClearSegFolders()
        {
            RegionsFolder = string.Empty;
            ImageFolder = string.Empty;
            TextDataFolder = string.Empty;
            _runFolderPath = string.Empty;
        }

        /// <summary>
        /// Returns the memory load as a whole percent from 0 to 100. It prefers the SystemMemory
        /// reading and falls back to the runtime's GC memory info when that read fails.
        /// </summary>
        internal static uint CurrentMemoryLoadPercent()
        {
            if (SystemMemory.TryRead(out var snapshot))
            {
                return snapshot.LoadPercent;
            }

            // A zero or negative total or load returns 0. That value can never reach the 80
            // percent threshold, so only the object-row rule can then cause a spill.
            var memoryInfo = GC.GetGCMemoryInfo();
            if (memoryInfo.TotalAvailableMemoryBytes <= 0 || memoryInfo.MemoryLoadBytes <= 0)
            {
                return 0;
            }

            // Load bytes divided by total available bytes, times 100, rounded and clamped. For
            // example, 13 GB of 16 GB gives 81.25, which rounds to 81. The clamp keeps a load
            // above the total from producing a value over 100.
            return (uint)Math.Clamp(
                Math.Round(
                    memoryInfo.MemoryLoadBytes
                    * 100.0
                    / memoryInfo.TotalAvailableMemoryBytes),
                0.0,
                100.0);
        }

        /// <summary>
        /// A safe boundary is the end of a well or any positive multiple of
        /// ResultSpillCheckIntervalFovs processed fields. For example, 500 is a boundary, 499 is
        /// one only if it ends a well, and 0 is never one on its own. The decision then follows the
        /// boundary rules.
        /// </summary>
        internal static ResultSpillReason EvaluateResultSpill(
            bool lastFov,
            bool endOfWell,
            int processedFovs,
            int retainedObjectRows,
            int retainedSpotRows,
            uint memoryLoadPercent)
        {
            var safeBoundary = endOfWell
                || (processedFovs > 0
                    && processedFovs % ResultSpillCheckIntervalFovs == 0);
            return EvaluateResultSpillAtBoundary(
                lastFov,
                safeBoundary,
                retainedObjectRows,
                retainedSpotRows,
                memoryLoadPercent);
        }

        /// <summary>
        /// Applies the rules in a fixed order, and the first match decides: disable variable, last
        /// field, safe boundary, force variable, object-row threshold, then the memory rule. Moving
        /// a check changes which setting wins when several apply.
        /// </summary>
        internal static ResultSpillReason EvaluateResultSpillAtBoundary(
            bool lastFov,
            bool safeBoundary,
            int retainedObjectRows,
            int retainedSpotRows,
            uint memoryLoadPercent)
        {
            // Checked first, so disabling wins even when the force variable is also set, and even
            // when rows or memory are far over their limits.
            if (string.Equals(
                Environment.GetEnvironmentVariable(
                    DisableResultSpillEnvironmentVariable),
                "1",
                StringComparison.Ordinal))
            {
                return ResultSpillReason.None;
            }

            // The last field always returns None, even on a boundary with retained rows above
            // every threshold.
            if (lastFov)
            {
                return ResultSpillReason.None;
            }

            // Off a boundary no rule applies, however many rows are retained. Spills can therefore
            // happen only at well ends or at check intervals.
            if (!safeBoundary)
            {
                return ResultSpillReason.None;
            }

            if (string.Equals(
                Environment.GetEnvironmentVariable(
                    ForceResultSpillEnvironmentVariable),
                "1",
                StringComparison.Ordinal))
            {
                // Forced spills reuse the ObjectRows reason, so a caller cannot tell them apart
                // from a real row-count spill.
                return ResultSpillReason.ObjectRows;
            }

            // Retained object rows spill on count alone. For example, 150,000 rows spill, while
            // 149,999 rows fall through to the memory rule.
            if (retainedObjectRows >= ResultSpillObjectRowThreshold)
            {
                return ResultSpillReason.ObjectRows;
            }

            // The memory rule needs both enough retained rows (75,000 objects or 300,000 spots)
            // and at least 80 percent load. High memory with few rows never spills, and many rows
            // at low load never spill either.
            if ((retainedObjectRows >= ResultSpillMemoryMinimumObjectRows
                    || retainedSpotRows >= ResultSpillMemoryMinimumSpotRows)
                && memoryLoadPercent >= ResultSpillMemoryLoadPercent)
            {
                return ResultSpillReason.Memory;
            }

            return ResultSpillReason.None;
        }

        /// <summary>
        /// Formats bytes with one decimal place: in GB from 1024^3 bytes upward, otherwise in MB.
        /// For example, 1,610,612,736 bytes gives 1.5 GB and 524,288 bytes gives 0.5 MB. The
        /// decimal separator follows the current culture.
        /// </summary>
        private static string FormatByteCount(long bytes)
        {
            return bytes >= 1024d * 1024 * 1024
                ? $"{bytes / (1024d * 1024 * 1024):0.0} GB"
                : $"{bytes / (1024d * 1024):0.0} MB";
        }

        /// <summary>
        /// Sets global path folder string.  Typically placed beside first directory found
        /// </summary>
        public static string GetRunFolderPath(
            string imagePath,
            bool createImageFolder = true,
            bool createRegionsFolder = true)
        {
            // Reuse an existing run folder if it has already been created
            if (!string.IsNullOrEmpty(_runFolderPath))
                return _runFolderPath;

            // imagePath must include a directory part, because parentPath is trimmed and its name
            // read below without a null check.
            var parentPath = Path.GetDirectoryName(imagePath);
            string containingFolderPath = "";

            var parentName = Path.GetFileName(
                parentPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));

            // When the parent folder's name contains "timepoint" in any letter case, or it is a
            // vendor image folder, output goes one level up. For example,
            // C:\Plate1\Timepoint_3\img.tif resolves to C:\Plate1, so sibling timepoint folders
            // share one Seg folder. The ?? keeps parentPath when it has no parent.
            if (parentName.Contains(
                    "timepoint",
                    StringComparison.OrdinalIgnoreCase)
                || VendorPlateMetadata.IsVendorImageFolder(parentPath))
            {
                containingFolderPath = Path.GetDirectoryName(parentPath)
                    ?? parentPath;
            }
            else
            {
                containingFolderPath = parentPath;
            }

            // When FIVE_SEG_OUTPUT_ROOT is set, the Seg folder moves under that root inside a
            // subfolder named after the sanitized containing folder. For example, root D:\Out with
            // containing folder C:\Plate1 gives D:\Out\Plate1\Seg if SanitizeDirName keeps the
            // name. Otherwise the result is C:\Plate1\Seg.
            var outputRoot = Environment.GetEnvironmentVariable(
                "FIVE_SEG_OUTPUT_ROOT");
            var segBaseFolderPath = string.IsNullOrWhiteSpace(outputRoot)
                ? Path.Combine(containingFolderPath, "Seg")
                : Path.Combine(
                    outputRoot,
                    SegmentationUtils.SanitizeDirName(
                        Path.GetFileName(
                            containingFolderPath.TrimEnd(
                                Path.DirectorySeparatorChar,
                                Path.AltDirectorySeparatorChar))),
                    "Seg");
            // Created before numbering so the existence checks below look inside a real folder.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(segBaseFolderPath);

            // Application version number
            var version = ResolveApplicationVersion();
            // Run folders are named Seg_<version>_<n>, where n is the lowest number from 1 upward
            // that is not taken. With _1 and _2 present, _3 is created. If only _2 exists, _1 is
            // chosen, so gaps are filled first.
            var runBaseName = "Seg_" + version;
            var runIndex = 1;
            string runCandidate;

            do
            {
                runCandidate = runBaseName + "_" + (runIndex++);
            }
            while (Directory.Exists(
                Path.Combine(segBaseFolderPath, runCandidate)));

            var runFolderPath = Path.Combine(segBaseFolderPath, runCandidate);
            Directory.CreateDirectory(runFolderPath);

            // The Images and Regions folders can be switched off, which leaves their paths empty.
            // TextData is always created.
            ImageFolder = createImageFolder
                ? Path.Combine(runFolderPath, "Images")
                : string.Empty;
            TextDataFolder = Path.Combine(runFolderPath, "TextData");
            RegionsFolder = createRegionsFolder
                ? Path.Combine(runFolderPath, "Regions")
                : string.Empty;

            Directory.CreateDirectory(TextDataFolder);
            if (createImageFolder) Directory.CreateDirectory(ImageFolder);
            if (createRegionsFolder) Directory.CreateDirectory(RegionsFolder);

            // Once cached, later calls return this folder even when given a different imagePath or
            // different folder flags, until ClearSegFolders runs.
            _runFolderPath = runFolderPath;
            return _runFolderPath;
        }

        /// <summary>
        /// Snapshot the wavelength names and labels of the given notes, one entry per note.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<Segmentation.ChannelLabel> CreateChannelLabels(
            INCELL_WV_Notes wvNotes)
        {
            // Returns null rather than an empty list when the notes are missing or empty.
            // ApplyChannelLabels treats null and empty the same way.
            var list = wvNotes?.List;
            if (list == null || list.Count <= 0) return null;

            var labels = new System.Collections.Generic.List<Segmentation.ChannelLabel>(wvNotes.List.Count);
            foreach (var note in wvNotes.List)
            {
                // Null text fields become empty strings, except Abbrev, which becomes "-".
                // ApplyChannelLabels treats "-" as a placeholder and does not restore it.
                labels.Add(new Segmentation.ChannelLabel(
                    note.Index1,
                    note.WAVELENGTH_NAME ?? "",
                    note.WAVELENGTH_LABEL ?? "",
                    note.Staining ?? "",
                    note.Abbrev ?? "-",
                    note.QuickName ?? ""));
            }

            return labels;
        }

        /// <summary>
        /// Re-applies the wavelength names captured in saved run settings back onto the in-memory
        /// notes, but only where the saved value actually carries information.
        /// </summary>
        /// <remarks>
        /// The wavelength name is a free-text box that is empty simply because nobody typed one —
        /// a blank entry is not a meaningful preference. Restoring a blank would erase whatever
        /// real wavelength names the rest of the pipeline has already resolved, so blanks are
        /// skipped rather than applied. Identical reasoning holds for the other labels.
        /// </remarks>
        public static void ApplyChannelLabels(Segmentation.RunSettings settings, INCELL_WV_Notes wvNotes)
        {
            // A null settings object passes null channels, which the overload below ignores.
            ApplyChannelLabels(settings?.Channels, wvNotes);
        }

        /// <summary>
        /// As <see cref="ApplyChannelLabels(Segmentation.RunSettings, INCELL_WV_Notes)"/>, but for a
        /// bare label list.
        /// </summary>
        public static void ApplyChannelLabels(
            System.Collections.Generic.IReadOnlyList<Segmentation.ChannelLabel> channels,
            INCELL_WV_Notes wvNotes)
        {
            // Does nothing when either side is null or empty. Each label is matched to a note by
            // Index1; labels with no matching note are skipped, and when several notes share an
            // Index1 only the first is updated.
            if (channels == null || channels.Count <= 0) return;
            var list = wvNotes?.List;
            if (list == null || list.Count <= 0) return;

            foreach (var channel in channels)
            {
                var note = wvNotes.List.FirstOrDefault(n => n.Index1 == channel.Index1);
                if (note == null) continue;

                // A field is copied only when it holds real text. For Abbrev, "-" counts as blank,
                // and for Stain, "N/A" does, so placeholders never overwrite values already
                // resolved on the note.
                if (!string.IsNullOrWhiteSpace(channel.Abbrev) && channel.Abbrev != "-")
                    note.Abbrev = channel.Abbrev;
                if (!string.IsNullOrWhiteSpace(channel.Stain) && channel.Stain != "N/A")
                    note.Staining = channel.Stain;
                if (!string.IsNullOrWhiteSpace(channel.Label))
                    note.WAVELENGTH_LABEL = channel.Label;
                // WAVELENGTH_NAME is the free-text box.
                if (!string.IsNullOrWhiteSpace(channel.Name))
                    note.WAVELENGTH_NAME = channel.Name;
            }
        }

        /// <summary>
        /// These are pass-throughs to SegmentationUtils. The crop and wavelength versions return
        /// nothing, so any change they make lands on the object passed in.
        /// </summary>
        public static Segmentation.RunSettings SanitizeRunSettings(
            Segmentation.RunSettings settings)
        {
            return SegmentationUtils.SanitizeRunSettings(settings);
        }

        public static void SanitizeCropSettings(CropImageSettings crop)
        {
            SegmentationUtils.SanitizeCropSettings(crop);
        }

        public static void SanitizeWavelengthInfo(wvDisplayParams displayParams)
        {
            SegmentationUtils.SanitizeWavelengthInfo(displayParams);
        }

        /// <summary>
        /// Built from display parameters alone, so the resulting settings carry no channel labels.
        /// </summary>
        public static Segmentation.RunSettings CreateRunSettings(
            CropImageSettings crop,
            wvDisplayParams wv)
        {
            return CreateRunSettingsCore(crop, wv, null);
        }

        public static Segmentation.RunSettings CreateRunSettings(
            CropImageSettings crop,
            INCELL_WV_Notes wvNotes)
        {
            // A null notes object is replaced with a new empty one, so the call below still runs.
            // Its display parameters then go through the null defaults in CreateRunSettingsCore,
            // and no labels are produced.
            if (wvNotes == null) wvNotes = new INCELL_WV_Notes();

            return CreateRunSettingsCore(crop, wvNotes.DisplayParams, CreateChannelLabels(wvNotes));
        }

        private static Segmentation.RunSettings CreateRunSettingsCore(
            CropImageSettings crop,
            wvDisplayParams wv,
            System.Collections.Generic.IReadOnlyList<Segmentation.ChannelLabel> channels)
        {
            // Missing inputs get defaults before sanitizing, so the table below can read crop and
            // wv without null checks. ClipConfig is filled because it is later copied onto the
            // output crop.
            if (crop == null) crop = new CropImageSettings(false, true);
            if (wv == null) wv = new wvDisplayParams();
            if (wv.ClipConfig == null) wv.ClipConfig = new ClippingConfig();

            // Sanitizing comes before the degeneration-index check, so that check sees the cleaned
            // wavelength info.
            SanitizeCropSettings(crop);
            SanitizeWavelengthInfo(wv);

            // In degeneration-index-only mode, the output policy is applied to a copy made with
            // the CropImageSettings copy constructor rather than to the caller's crop. The copy is
            // sanitized again after the policy has changed it. In every other case outputCrop is
            // the caller's own object.
            var outputCrop = crop;
            if (IsDegenerationIndexOnly(wv))
            {
                outputCrop = new CropImageSettings(crop);
                ApplyDegenerationIndexOnlyOutputPolicy(
                    outputCrop,
                    wv);
                SanitizeCropSettings(outputCrop);
            }

            // The wavelength clip settings go onto the crop that is written out. In the normal
            // path this also sets ClipConfig on the caller's crop.
            outputCrop.ClipConfig = wv.ClipConfig;

            // Every option is stored as a string under a fixed label, looked up
            // case-insensitively. Flags are "y" or empty, and unset wavelengths are written as -1.
            // Blank values fall back to defaults: Extension to jpeg, Object_Name to Nuclei, and
            // Extended_Units to px when the reach is zero. Spot and cell-mask channel lists keep
            // only non-null entries with a positive wavelength. The R format on the adaptive Otsu
            // doubles writes values that parse back to the same double.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Well Dictionary"] = outputCrop.WellLookUp_WellLabel_Comma_Folder_Semicolon ?? "",
                ["Crop Width"] = outputCrop.CropSize.Width.ToString(),
                ["Crop Height"] = outputCrop.CropSize.Height.ToString(),
                ["Extension"] = string.IsNullOrWhiteSpace(outputCrop.SaveTypeExtension_NoDot) ? "jpeg" : outputCrop.SaveTypeExtension_NoDot,
                ["Min Area"] = outputCrop.MinAreaPixels.ToString(),
                ["Max Area"] = outputCrop.MaxAreaPixels.ToString(),
                ["Max Overlap %"] = outputCrop.MaxOverlapAllowed.ToString(),
                ["DI_Fragmented_CompactnessThresh"] = outputCrop.DI_Fragmented_CompactnessThresh.ToString(),
                ["DI_Max_Area_Bounding"] = outputCrop.DI_Max_Area_Bounding.ToString(),
                ["DI_MinPerimeterDensity"] = outputCrop.DI_MinPerimeterDensity.ToString(),
                ["DI_Slice_ModulusFactor_PreBin"] = outputCrop.DI_Slice_ModulusFactor_PreBin.ToString(),
                ["DI_Remove_Debris"] = outputCrop.DI_Remove_Debris.ToString(),
                ["DI_Debris_Wavelength"] = outputCrop.DI_Debris_Wavelength.ToString(),
                ["DI_Filter_Particles"] = outputCrop.DI_Filter_Particles?.ToString() ?? "",
                ["DI_Particle_Max_Pixels"] = outputCrop.DI_Particle_Max_Pixels.ToString(),
                ["DI_Mask_Aggregates"] = outputCrop.DI_Mask_Aggregates.ToString(),
                ["DI_Baseline_Start_Timepoint"] = outputCrop.DI_Baseline_Start_Timepoint.ToString(),
                ["DI_BinFactor"] = outputCrop.DI_BinFactor?.ToString(CultureInfo.InvariantCulture) ?? "",
                ["DI_Save_Images"] = outputCrop.DI_Save_Images.ToString(),
                ["DI_Image_Format"] = outputCrop.DI_Image_Format ?? "",
                ["Only Assign Regions(y)"] = outputCrop.OnlyForRegionAssignment ? "y" : "",
                ["Also Assign Regions(y)"] = outputCrop.AlsoAssignRegions ? "y" : "",
                ["Save Cropped Images(y)"] = outputCrop.SaveCroppedImages ? "y" : "",
                ["Export Histogram(y)"] = outputCrop.ExportHistogram ? "y" : "",
                ["Run_Watershed(y)"] = outputCrop.Run_Watershed.ToString(),
                ["Nuclear Splitting Algorithm"] = outputCrop.SplittingAlgorithm?.ToString() ?? "",
                ["SegDI_BinFactor"] = outputCrop.SegDI_BinFactor.ToString(),
                ["Spot_BinFactor"] = outputCrop.Spot_BinFactor?.ToString(CultureInfo.InvariantCulture) ?? "",
                ["RunLength_GreyShift"] = outputCrop.RunLength_GreyShift.ToString(),
                ["Seg_Padding_Budget(0.X)"] = outputCrop.Seg_Padding_Budget.ToString(),
                ["Seg_Collar_Pixels"] = outputCrop.Seg_Collar_Pixels.ToString(),
                ["Seg_Nucleus_Offset"] = outputCrop.Seg_Nucleus_Offset.ToString(CultureInfo.InvariantCulture),
                ["Seg_Nucleus_Units"] = outputCrop.Seg_Nucleus_Units,
                ["Seg_Collar_Offset"] = outputCrop.Seg_Collar_Offset?.ToString(CultureInfo.InvariantCulture) ?? "",
                ["Seg_Collar_Units"] = outputCrop.Seg_Collar_Units,
                ["Minimum_Threshold"] = outputCrop.Min_Threshold.ToString(),
                ["Max Height/Width Ratio"] = outputCrop.Height_Width_Ratio.ToString(),
                ["Minimum Nuclei Fill"] = outputCrop.Min_Nuclei_Fill.ToString(CultureInfo.InvariantCulture),
                ["Auto_Correlation(y)"] = outputCrop.Auto_Correlation.ToString(),
                ["Pearson Correlation Within Mask(y)"] = outputCrop.Pearson_Correlation_Within_Mask ? "y" : "",
                ["Pearson Correlation WV A(1-5)"] = outputCrop.Pearson_Correlation_Wavelength_A > 0 ? outputCrop.Pearson_Correlation_Wavelength_A.ToString() : "-1",
                ["Pearson Correlation WV B(1-5)"] = outputCrop.Pearson_Correlation_Wavelength_B > 0 ? outputCrop.Pearson_Correlation_Wavelength_B.ToString() : "-1",
                ["Class_Min_Confidence"] = outputCrop.Class_Min_Confidence.ToString(),
                ["Cell_Mask_Wavelength(1-5)"] = outputCrop.Cell_Mask_Wavelength > 0 ? outputCrop.Cell_Mask_Wavelength.ToString() : "-1",
                ["Cell_Mask_Threshold"] = outputCrop.Cell_Mask_Threshold ?? "",
                ["Spot_Detection_Wavelength(1-5)"] = outputCrop.Spot_Detection_Wavelength > 0 ? outputCrop.Spot_Detection_Wavelength.ToString() : "-1",
                ["Spot_Detection_Threshold"] = string.IsNullOrWhiteSpace(outputCrop.Spot_Detection_Threshold_Raw) ? outputCrop.Spot_Detection_Threshold.ToString(CultureInfo.InvariantCulture) : outputCrop.Spot_Detection_Threshold_Raw,
                ["Spot_Min_Area"] = outputCrop.Spot_Min_Area.ToString(CultureInfo.InvariantCulture),
                ["Spot_Max_Area"] = outputCrop.Spot_Max_Area.ToString(CultureInfo.InvariantCulture),

                ["Export_Spots(y)"] = ShouldExportSpots(outputCrop, null) ? "y" : "",
                ["Spot_Name"] = ResolveSpotName(outputCrop, null),
                ["Object_Name"] = string.IsNullOrWhiteSpace(outputCrop.Object_Name) ? "Nuclei" : outputCrop.Object_Name.Trim(),

                ["Cell_Mask_Channels"] = string.Join(
                    ",",
                    (outputCrop.Cell_Mask_Channels ?? new System.Collections.Generic.List<ChannelThreshold>())
                        .Where(c => c != null && c.Wavelength > 0)
                        .Select(c => c.ToToken())),
                ["Extended_Enabled(y)"] = outputCrop.Extended_Enabled ? "y" : "",
                ["Extended_Reach"] = outputCrop.FormatExtendedReach(),
                ["Extended_Units"] = outputCrop.Extended_Reach == 0.0 ? "px" : outputCrop.Extended_Units,
                ["Cell_Mask_Fallback"] = outputCrop.Cell_Mask_Fallback != null && outputCrop.Cell_Mask_Fallback.Wavelength > 0 ? outputCrop.Cell_Mask_Fallback.ToToken() : "",

                // Spot masks (per-channel list).  Empty when there are no declared spot channels.
                ["Spot_Channels"] = string.Join(
                    ",",
                    (outputCrop.Spot_Channels ?? new System.Collections.Generic.List<ChannelThreshold>())
                        .Where(c => c != null && c.Wavelength > 0)
                        .Select(c => c.ToToken())),

                ["Classification_Model_Name"] = outputCrop.Seg_Classification_Model ?? "",
                ["Classification_Model_Meta"] = outputCrop.Seg_Classification_Metadata ?? "",
                ["Classification_Model_Display_Name"] = ClassifierDisplayName(outputCrop.Seg_Classification_Model),
                ["Classification_Model_File"] = Path.GetFileName(outputCrop.Seg_Classification_Model ?? ""),
                ["Classification_Model_Meta_File"] = Path.GetFileName(outputCrop.Seg_Classification_Metadata ?? ""),
                ["Object_Detection_Model"] = outputCrop.Seg_Object_Detection_Model ?? "",
                ["Object_Detection_Metadata"] = outputCrop.Seg_Object_Detection_Metadata ?? "",
                ["Object_Detection_Tile_Size"] = outputCrop.Seg_Object_Detection_Tile_Size.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Tile_Overlap"] = outputCrop.Seg_Object_Detection_Tile_Overlap.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Pre_Resize_Size"] = outputCrop.Seg_Object_Detection_Pre_Resize_Size.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Confidence"] = outputCrop.Seg_Object_Detection_Confidence.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_IoU"] = outputCrop.Seg_Object_Detection_IoU.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Dedup_IoU"] = outputCrop.Seg_Object_Detection_Dedup_IoU.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Max_Detections"] = outputCrop.Seg_Object_Detection_Max_Detections.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Classes"] = outputCrop.Seg_Object_Detection_Classes ?? "",
                ["Object_Detection_Wells"] = outputCrop.Seg_Object_Detection_Wells ?? "",
                ["Object_Detection_FOVs"] = outputCrop.Seg_Object_Detection_Fovs ?? "",
                ["Object_Detection_Fixed_Black_Point"] = outputCrop.Seg_Object_Detection_Fixed_Black_Point.ToString(CultureInfo.InvariantCulture),
                ["Object_Detection_Fixed_White_Point"] = outputCrop.Seg_Object_Detection_Fixed_White_Point.ToString(CultureInfo.InvariantCulture),
                ["Use_Single_Directory(y)"] = outputCrop.Use_Single_Directory ? "y" : "",
                ["UseFillCloseEllipses(y)"] = outputCrop.UseFillCloseEllipses ? "y" : "",
                ["ClipPostThresh(y)"] = outputCrop.ClipPostThresh ? "y" : "",
                ["Legacy 8-bit Thresholding(y)"] = outputCrop.Legacy8BitThresholding ? "y" : "",
                ["BGMinAbove(y)"] = NormalizeBgMinAboveOverrideOrDefault(
                    outputCrop.BGMinAboveOverride),
                ["Dense Nuclei Mode(y)"] = outputCrop.DenseNucleiMode ? "y" : "",
                ["Dense Nuclei Background Correction (%)"] =
                    NormalizeDenseBackgroundCorrectionOverrideOrDefault(
                        outputCrop.DenseNucleiBackgroundCorrectionOverride),
                ["Dense Nuclei Edge Delta"] = NormalizeDenseDeltaOverrideOrDefault(
                    outputCrop.DenseNucleiEdgeDeltaOverride),
                ["Dense Nuclei Core Delta"] = NormalizeDenseDeltaOverrideOrDefault(
                    outputCrop.DenseNucleiCoreDeltaOverride),
                ["Dense Nuclei Wells"] = outputCrop.DenseNucleiWells ?? "",
                ["Dense Nuclei FOVs"] = outputCrop.DenseNucleiFovs ?? "",
                ["Adaptive Otsu Mode(y)"] = outputCrop.AdaptiveOtsuMode ? "y" : "",
                ["Adaptive Otsu Window (px)"] = outputCrop.AdaptiveOtsuWindow
                    .ToString(CultureInfo.InvariantCulture),
                ["Adaptive Otsu Smoothing Scale"] = outputCrop.AdaptiveOtsuSmoothingScale
                    .ToString("R", CultureInfo.InvariantCulture),
                ["Adaptive Otsu Correction Factor"] = outputCrop.AdaptiveOtsuCorrectionFactor
                    .ToString("R", CultureInfo.InvariantCulture),
                ["Adaptive Otsu Lower Bound"] = outputCrop.AdaptiveOtsuLowerBound
                    .ToString("R", CultureInfo.InvariantCulture),
                ["Adaptive Otsu Upper Bound"] = outputCrop.AdaptiveOtsuUpperBound
                    .ToString("R", CultureInfo.InvariantCulture),
                ["Adaptive Otsu Multi-Level(y)"] = outputCrop.AdaptiveOtsuMultiLevel
                    ? "y"
                    : "",
                ["Adaptive Otsu Background Subtraction (px)"] =
                    outputCrop.AdaptiveOtsuBackgroundRadius
                        .ToString(CultureInfo.InvariantCulture),
                ["Adaptive Otsu Minimum Floor (%)"] = outputCrop.AdaptiveOtsuFloorPercent
                    .ToString("R", CultureInfo.InvariantCulture),
                ["Adaptive Otsu Clump Limit (x largest nucleus)"] =
                    outputCrop.AdaptiveOtsuClumpLimit
                        .ToString("R", CultureInfo.InvariantCulture),
            };

            // The table is built as the arguments dictionary with no argument array. Channels may
            // be null when the settings came from display parameters alone.
            var settingsObject = new Segmentation.RunSettings(
                DictArgs: settings,
                ArrArgs: null,
                WavelengthInfo: wv)
            {
                Channels = channels
            };
            return settingsObject;
        }

        /// <summary>
        /// Forwards the degeneration-index-only check to DegenerationIndex, for either notes or
        /// display parameters.
        /// </summary>
        public static bool IsDegenerationIndexOnly(INCELL_WV_Notes wvNotes)
        {
            return DegenerationIndex.IsDegenerationIndexOnly(wvNotes);
        }

        public static bool IsDegenerationIndexOnly(wvDisplayParams displayParams)
        {
            return DegenerationIndex.IsDegenerationIndexOnly(displayParams);
        }

        /// <summary>
        /// Forwards the notes-based output policy to DegenerationIndex and returns its result
        /// unchanged.
        /// </summary>
        public static bool ApplyDegenerationIndexOnlyOutputPolicy(
            CropImageSettings crop,
            INCELL_WV_Notes wvNotes)
        {
            return DegenerationIndex.ApplyDegenerationIndexOnlyOutputPolicy(crop, wvNotes);
        }

    }
    
}
