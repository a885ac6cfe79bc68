using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.PL;
using System.Threading.Tasks;


namespace DORNEVIA.Seg
{
    public class CropImageSettings
    {
        /// <summary>
        /// Built lazily from the persisted string; null means it has not been parsed yet.
        /// </summary>
        private ConcurrentDictionary<string, string>? _WellDict;

        /// <summary>
        /// Default bin factor for non-nuclear detectors (Spot) when the loaded
        /// parameters do not specify one.
        /// </summary>
        public const int DefaultSpotBinFactor = 1;

        #region Overrides
        /// <summary>
        /// Not serialized; the string property below is what persists, so call
        /// String_FromWellDictionary after editing this map.
        /// </summary>
        [XmlIgnore]
        public ConcurrentDictionary<string, string> WellDict
        {
            get
            {
                if (_WellDict == null)
                    WellDictionary_Refresh_FromString();

                return _WellDict;
            }
            set
            {
                _WellDict = value;
            }
        }
        [XmlIgnore]
        public MLSettings_PL MLSettings { get; set; }

        public string? WellLookUp_WellLabel_Comma_Folder_Semicolon { get; set; }
        private int _segCollarPixels;

        /// <summary>
        /// Probes the preferred share with a time limit so an unreachable mapped drive cannot stall
        /// construction; otherwise uses a local folder.
        /// </summary>
        private static string ResolveTrainingSaveFolder()
        {
            if (TryEnsureDirectory(@"K:\_Training\Leica MFN2\", TimeSpan.FromSeconds(3)))
                return @"K:\_Training\Leica MFN2\";

            var fallback = Path.Combine(Store_Validation_Parameters.GetLastResortFolder(), "_Training", "Leica MFN2");
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        /// <summary>
        /// The directory call runs on a worker so a hung network path only costs the timeout; the
        /// worker keeps running after a timeout but its result is ignored.
        /// </summary>
        private static bool TryEnsureDirectory(string folder, TimeSpan timeout)
        {
            try
            {
                var task = Task.Run(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                });

                // GetResult is only reached after Wait returns true, so it does not block.
                return task.Wait(timeout) && task.GetAwaiter().GetResult();
            }
            catch
            {
                return false;
            }
        }

        public bool WellDictionary_Refresh_FromString()
        {
            // Kept so that a failure mid-parse restores the last good map instead of leaving a
            // partial one.
            var previous = _WellDict;
            try
            {
                _WellDict = new ConcurrentDictionary<string, string>();
                // Format is "label,folder;label,folder". Empty segments are skipped.
                var Pairs = (WellLookUp_WellLabel_Comma_Folder_Semicolon ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < Pairs.Count(); i++)
                {
                    var splits = Pairs[i].Split(',');
                    // A pair with no comma or more than one comma is skipped; a repeated label
                    // keeps its first folder.
                    if (splits.Length == 2)
                        _WellDict.TryAdd(splits[0], splits[1]);
                }
                return true;
            }
            catch
            {
                _WellDict = previous;
                return false;
            }
        }

        /// <summary>
        /// Tries the bare well label first, then the label prefixed with plate ID, plate ID without
        /// scan index, and plate index, each joined by '|'; the first hit wins.
        /// </summary>
        public string WellDictMatch(XDCE_Image xI)
        {
            string wellKey = xI.WellLabel;

            if (WellDict.ContainsKey(wellKey))
                return WellDict[wellKey]; //Folder Name format = Pclass C2RX

            wellKey = xI.Parent.PlateID + "|" + xI.WellLabel; //In case you are using an index instead on Folder index

            if (WellDict.ContainsKey(wellKey))
                return WellDict[wellKey]; //Folder Name format = Pclass C1

            wellKey = xI.Parent.ParentFolder.PlateID_NoScanIndex + "|" + xI.WellLabel; //In case you are using an index instead on Folder index

            if (WellDict.ContainsKey(wellKey))
                return WellDict[wellKey]; //Folder Name format = PClass C1#1

            wellKey = xI.Parent.ParentFolder.PlateIndex + "|" + xI.WellLabel; //In case you are using an index instead on Folder index

            if (WellDict.ContainsKey(wellKey))
                return WellDict[wellKey]; //Folder Name format = PClass C1#1

            // Wells with no entry in any form are sent to the "UNK" class.
            return "UNK";
        }

        public void String_FromWellDictionary()
        {
            // Order follows the dictionary's enumeration, so the string may differ between runs
            // for the same entries.
            WellLookUp_WellLabel_Comma_Folder_Semicolon =
                string.Join(";", WellDict.Select(x => x.Key + "," + x.Value));
        }
        #endregion

        public bool AlsoAssignRegions { get; set; } = true;
        public string DenseNucleiBackgroundCorrectionOverride { get; set; } = "y";
        public string DenseNucleiEdgeDeltaOverride { get; set; } = "y";
        public string DenseNucleiCoreDeltaOverride { get; set; } = "y";

        /// <summary>
        /// When non-empty, dense nuclei overrides apply only when the XDCE well
        /// label (e.g. E7) matches one of these comma/space-separated tokens.
        /// Empty = overrides apply to every selected row when Dense mode is on.
        /// </summary>
        public string DenseNucleiWells { get; set; } = "";

        /// <summary>
        /// When non-empty, dense nuclei overrides apply only when the field/FOV
        /// label (e.g. 001, 18) matches one of these comma/space-separated tokens.
        /// FOV tokens compare by trailing-digit value (001 → 1).
        /// </summary>
        public string DenseNucleiFovs { get; set; } = "";
        public int AdaptiveOtsuWindow { get; set; } = 150;
        public double AdaptiveOtsuSmoothingScale { get; set; } = 1.3488;
        public double AdaptiveOtsuCorrectionFactor { get; set; } = 1.0;
        public double AdaptiveOtsuUpperBound { get; set; } = 1.0;
        public double AdaptiveOtsuFloorPercent { get; set; } = 70d;
        public double AdaptiveOtsuClumpLimit { get; set; } = 20d;
        public string BGMinAboveOverride { get; set; } = "y";
        public string Seg_Nucleus_Units { get; set; } = "px";
        [JsonPropertyOrder(1)] // written after Seg_Collar_Pixels, whose setter resets it to px on load
        public string Seg_Collar_Units { get; set; } = "px";
        public string Seg_Object_Detection_Model { get; set; } = "";
        public string Seg_Object_Detection_Metadata { get; set; } = "";
        /// <summary>
        /// -1 here and in the fields below marks the value as unset.
        /// </summary>
        public int Seg_Object_Detection_Tile_Overlap { get; set; } = -1;
        public int Seg_Object_Detection_Pre_Resize_Size { get; set; } = -1;
        public float Seg_Object_Detection_Confidence { get; set; } = -1f;
        public float Seg_Object_Detection_IoU { get; set; } = -1f;
        public float Seg_Object_Detection_Dedup_IoU { get; set; } = -1f;
        public string Seg_Object_Detection_Classes { get; set; } = "";
        public string Seg_Object_Detection_Wells { get; set; } = "";
        public string Seg_Object_Detection_Fovs { get; set; } = "";
        public int Seg_Object_Detection_Fixed_Black_Point { get; set; } = -1;
        public int Seg_Object_Detection_Fixed_White_Point { get; set; } = -1;

        public string Extended_Units { get; set; } = "px";
        public int Spot_Min_Area { get; set; } = 2;
        public int Spot_Max_Area { get; set; } = 50;

        /// <summary>Default object-detector label for spots.</summary>
        public string Spot_Name { get; set; } = "Spot";

        /// <summary>Default object-detector label for nuclei.</summary>
        public string Object_Name { get; set; } = "Nuclei";
        public List<ChannelThreshold> Cell_Mask_Channels { get; set; } = new();
        public List<ChannelThreshold> Spot_Channels { get; set; } = new();

        //Not adding these to param file
        public bool StoreResults = true;

        #region Constructors
        /// <summary>
        /// Reads CropSize and discards it; its default is an empty size until a preset is loaded.
        /// </summary>
        public CropImageSettings()
        {
            ParallelizeSegmentation = false;
            var temp = CropSize.Height;
        }
        /// <summary>
        /// Copies every public property by reference, so the copy shares WellDict, channel lists
        /// and MLSettings with the source; public fields such as StoreResults are not copied.
        /// </summary>
        public CropImageSettings(CropImageSettings CopyFrom)
        {
            foreach (PropertyInfo pi in typeof(CropImageSettings).GetProperties())
                pi.SetValue(this, pi.GetValue(CopyFrom));
            // The pixel-collar setter resets the collar offset and units, so both are copied again after it.
            Seg_Collar_Offset = CopyFrom.Seg_Collar_Offset;
            Seg_Collar_Units = CopyFrom.Seg_Collar_Units;
        }
        /// <summary>
        /// LoadSomeDefaults sets the same values as LoadDefaults except SaveFolder, which stays
        /// null so no share is probed.
        /// </summary>
        public CropImageSettings(bool LoadDefaults, bool LoadSomeDefaults = false)// previously called this function copy constructor... 
        {
            if (LoadDefaults)
            {
                // Builds the map first and then writes it back to the string, so both forms agree.
                WellDict = new ConcurrentDictionary<string, string>();
                WellDict.TryAdd("A - 1", "WT C1");
                WellDict.TryAdd("B - 2", "MU C1");
                String_FromWellDictionary();

                CropSize = new Size(100, 100);
                SaveFolder = ResolveTrainingSaveFolder();
                MinAreaPixels = 70;
                MaxAreaPixels = 1000;
                SaveTypeExtension_NoDot = "tiff";
                RandomizeImageIntensity_Min = 1f;
                RunMLProcessing = "";
                Version = 3;
                ParallelizeSegmentation = false; // Turned off as the gui does not support it.
                MaxOverlapAllowed = 0.99f;
                DI_Fragmented_CompactnessThresh = 0.30;
                DI_MinPerimeterDensity = 0.40;
                DI_Max_Area_Bounding = 5000;
                DI_Slice_ModulusFactor_PreBin = 64;
                SaveCroppedImages = true;
                Run_Watershed = false;
                DenseNucleiMode = false;
                AdaptiveOtsuMode = false;
                SegDI_BinFactor = 2;
                Spot_BinFactor = new int?(DefaultSpotBinFactor);
                RunLength_GreyShift = 10;
                Seg_Padding_Budget = 0.25f;
                Seg_Collar_Pixels = 5;
                Min_Threshold = 40;
                Height_Width_Ratio = 0.25f;
                Pearson_Correlation_Within_Mask = false;
                Pearson_Correlation_Wavelength_A = 1;
                Pearson_Correlation_Wavelength_B = 2;
                Class_Min_Confidence = 0.0f;
                Spot_Name = "Spot";
                Object_Name = "Nuclei";
                Spot_Min_Area = 2;
                // Overrides the property initializer of 50.
                Spot_Max_Area = 200;
            }

            if(LoadSomeDefaults) // for TimeSeries right now
            {
                WellDict = new ConcurrentDictionary<string, string>();
                WellDict.TryAdd("A - 1", "WT C1");
                WellDict.TryAdd("B - 2", "MU C1");
                String_FromWellDictionary();

                CropSize = new Size(100, 100);
                MinAreaPixels = 70;
                MaxAreaPixels = 1000;
                SaveTypeExtension_NoDot = "tiff";
                RandomizeImageIntensity_Min = 1f;
                RunMLProcessing = "";
                Version = 3;
                ParallelizeSegmentation = false; // Turned off as the gui does not support it.
                MaxOverlapAllowed = 0.99f;
                DI_Fragmented_CompactnessThresh = 0.30;
                DI_MinPerimeterDensity = 0.40;
                DI_Max_Area_Bounding = 5000;
                DI_Slice_ModulusFactor_PreBin = 64;
                Run_Watershed = false;
                DenseNucleiMode = false;
                AdaptiveOtsuMode = false;
                SegDI_BinFactor = 2;
                Spot_BinFactor = new int?(DefaultSpotBinFactor);
                RunLength_GreyShift = 10;
                Seg_Padding_Budget = 0.25f;
                Seg_Collar_Pixels = 5;
                SaveCroppedImages = true;
                Min_Threshold = 40;
                Height_Width_Ratio = 0.25f;
                Pearson_Correlation_Within_Mask = false;
                Pearson_Correlation_Wavelength_A = 1;
                Pearson_Correlation_Wavelength_B = 2;
                Class_Min_Confidence = 0.0f;
                Spot_Name = "Spot";
                Object_Name = "Nuclei";
                Spot_Min_Area = 2;
                Spot_Max_Area = 200;
            }

        }

        #endregion

        #region Seg Setting Related
        public int Version { get; set; } // 2.5.11 

        public Size CropSize { get; set; }
        public string? SaveFolder { get; set; }
        public int MinAreaPixels { get; set; }
        public int MaxAreaPixels { get; set; }
        public float MaxOverlapAllowed { get; set; }
        public double DI_Fragmented_CompactnessThresh { get; set; }
        public double DI_MinPerimeterDensity { get; set; }
        public int DI_Max_Area_Bounding { get; set; }
        public int DI_Slice_ModulusFactor_PreBin { get; set; }
        /// <summary>First timepoint of the DI baseline (0-based).</summary>
        public int DI_Baseline_Start_Timepoint { get; set; }
        /// <summary>Fragments centred in large aggregates are left out of the DI.</summary>
        public bool DI_Mask_Aggregates { get; set; }
        /// <summary>Round cells (debris) are detected and their fragments left out of the DI.</summary>
        public bool DI_Remove_Debris { get; set; }
        /// <summary>1-based wavelength round cells are detected on; 0 uses the DI wavelength.</summary>
        public int DI_Debris_Wavelength { get; set; }
        /// <summary>Small particles are left out of the DI; unset follows the particle cutoffs.</summary>
        public bool? DI_Filter_Particles { get; set; }
        /// <summary>Particle cutoff in image pixels before DI binning; 0 means the default of 4.</summary>
        public int DI_Particle_Max_Pixels { get; set; }
        /// <summary>Older particle cutoff in square microns, used while DI_Particle_Max_Pixels is unset.</summary>
        public double DI_Debris_Max_Particle_um2 { get; set; }
        /// <summary>DI analysis bin; unset follows SegDI_BinFactor.</summary>
        public int? DI_BinFactor { get; set; }
        /// <summary>Batch DI writes each field's DI result image to TextData/DI_Images.</summary>
        public bool DI_Save_Images { get; set; }
        /// <summary>Format of the saved DI images: PNG, TIFF or JPEG; blank is PNG.</summary>
        public string? DI_Image_Format { get; set; }

        /// <summary>Default minimum perimeter density of a DI fragment (the presets' 0.40).</summary>
        public double ResolveDefaultDiMinPerimeterDensity() => 0.40;
        /// <summary>Default largest bounding area of a DI fragment (the presets' 5000).</summary>
        public int ResolveDefaultDiMaxAreaBounding() => 5000;
        public int ResolveDiDebrisWavelengthIndex(int diWavelengthIndex) =>
            DI_Debris_Wavelength > 0 ? DI_Debris_Wavelength - 1 : diWavelengthIndex;
        public bool ResolveDiFilterParticles() =>
            DI_Filter_Particles ?? (DI_Particle_Max_Pixels > 0 || DI_Debris_Max_Particle_um2 > 0);
        public int ResolveDiParticleMaxPixels() => DI_Particle_Max_Pixels > 0 ? DI_Particle_Max_Pixels : 4;
        public int ResolveDiBinFactor() => DI_BinFactor is > 0 ? DI_BinFactor.Value : SegDI_BinFactor;
        public string ResolveDiImageExtension() => DI_Image_Format switch { "TIFF" => ".tif", "JPEG" => ".jpg", _ => ".png" };
        public bool OnlyForRegionAssignment { get; set; }
        public float RandomizeImageIntensity_Min { get; set; }
        public bool SaveCroppedImages { get; set; }
        public bool ExportHistogram { get; set; }
        public bool Run_Watershed { get; set; }

        /// <summary>
        /// Nuclear fragment-merge algorithm selected for this workflow. Optional
        /// for older parameter files and migrated from the legacy Run_Watershed
        /// boolean when absent.
        /// </summary>
        public NuclearSplittingAlgorithm? SplittingAlgorithm { get; set; }
        public bool DenseNucleiMode { get; set; }
        public bool AdaptiveOtsuMode { get; set; }
        public double AdaptiveOtsuLowerBound { get; set; }

        /// <summary>
        /// Debug toggle: when true, the adaptive threshold uses Otsu values on
        /// the float-normalized AoI (0..1) directly, skipping the 8-bit
        /// quantization and the exact-rank remap. Not persisted — always off
        /// unless set programmatically for experiments.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public bool AdaptiveOtsuRawPixels { get; set; }

        /// <summary>
        /// Debug-only: artificially enables each otherwise-disabled Otsu
        /// threshold value (Binary mRank > 2, Ternary mRank > 3) on normal
        /// full-FOV segmentation paths. Off by default.
        /// </summary>
        public bool AdaptiveOtsuMultiLevel { get; set; }

        /// <summary>
        /// Diameter in pixels of the disk used to estimate the background for
        /// local thresholding. 0 = global (whole-field) background.
        /// </summary>
        public int AdaptiveOtsuBackgroundRadius { get; set; }
        public bool UseFillCloseEllipses { get; set; }
        public bool ClipPostThresh { get; set; }

        /// <summary>
        /// Debug-only granularity-control lever: single-wavelength masks threshold the
        /// legacy 8-bit pipeline (BGS to 8-bit, minValue-256.0 cutoff) instead of the
        /// 10-bit detector scale. Fragmented settings (AD7f, 10 <= T <= 50) behave as-is;
        /// on unfragmented full-FOV T <= 8 configurations this recovers more aggressive
        /// splitting comparable to the historical behavior.
        /// </summary>
        public bool Legacy8BitThresholding { get; set; }
        public int SegDI_BinFactor { get; set; }

        /// <summary>
        /// Bin factor used by the spot detector Skim/Scan passes. Null means the
        /// parameter file did not specify one and <see cref="ResolveSpotBinFactor"/>
        /// will fall back to the nuclear bin so legacy files keep the previous
        /// single-bin behavior.
        /// </summary>
        public int? Spot_BinFactor { get; set; }

        /// <summary>
        /// Returns the bin factor for the spot detector, preferring an explicit
        /// <see cref="Spot_BinFactor"/> and otherwise preserving the nuclear bin
        /// for backward compatibility.
        /// </summary>
        public int ResolveSpotBinFactor() => ResolveSpotBinFactor(Spot_BinFactor, SegDI_BinFactor);

        /// <summary>
        /// A spot with no wavelength cannot detect anything, so leaving
        /// <see cref="Spot_BinFactor"/> null lets an arbitrary row's nuclear bin (e.g. 2) leak into the
        /// resolved bin and makes a blank spot channel look like it was set to the
        /// nuclear bin. Re-default it to the spot default when no spot channel is
        /// actually configured. Run before the settings validator so it is applied
        /// even when that validator's model check is skipped.
        /// </summary>
        public void ResolveBlankSpotBinFactor()
        {
            // An explicit bin is kept even with no spot channel; only an unset bin is defaulted.
            if (!Spot_BinFactor.HasValue && !HasSpotWavelengths())
                Spot_BinFactor = new int?(DefaultSpotBinFactor);
        }

        /// <summary>
        /// True when at least one spot channel has a detection wavelength. A spot with no
        /// wavelength cannot detect anything, so its bin factor is treated as unspecified and
        /// defaults to <see cref="DefaultSpotBinFactor"/>.
        /// </summary>
        public bool HasSpotWavelengths()
        {
            // The single-wavelength setting takes priority; the channel list is only checked when
            // it is zero or less.
            if (Spot_Detection_Wavelength > 0)
                return true;
            return Spot_Channels is not null && Spot_Channels.Any(c => c != null && c.Wavelength > 0);
        }

        /// <summary>Pure bin-factor resolution (no state) for unit testing.</summary>
        public static int ResolveSpotBinFactor(int? spotBin, int nuclearBin)
        {
            // A nuclear bin of zero or less is treated as 1.
            int nuc = Math.Max(1, nuclearBin);
            int sp = spotBin ?? 0;
            // A spot bin is used only if it is 1, 2, 4 or 8 and divides the nuclear bin, e.g. spot
            // 2 with nuclear 4 gives 2, but spot 4 with nuclear 2 falls back to 2.
            if (sp > 0 && (sp == 1 || sp == 2 || sp == 4 || sp == 8) && nuc % sp == 0)
                return sp;
            return nuc;
        }

        public int RunLength_GreyShift { get; set; }
        public string? SaveTypeExtension_NoDot { get; set; }
        public string? RunMLProcessing { get; set; }
        public bool ParallelizeSegmentation { get; set; }
        public ClippingConfig? ClipConfig { get; set; }
        public float Seg_Padding_Budget { get; set; } // Portion of the 1/2 of the size of the crop image set aside for the transformation corrections.  i.e. .25 = 75% of the crop is for the initial signal and the space around it is padded.  A .25f is equal to a 320x320 initial segmentation region for a 500 final 250x250.. x1.25 = 500x500 initial region for a 500x500 output - not ideal but no rotations. 
        /// <summary>
        /// Setting a pixel collar always clears any offset and switches the units back to pixels,
        /// so assign this before Seg_Collar_Offset or Seg_Collar_Units when loading.
        /// </summary>
        public int Seg_Collar_Pixels
        {
            get => _segCollarPixels;
            set
            {
                _segCollarPixels = value;
                Seg_Collar_Offset = null;
                Seg_Collar_Units = "px";
            }
        }
        public double Seg_Nucleus_Offset { get; set; }
        public double? Seg_Collar_Offset { get; set; }
        public string? Seg_Classification_Model { get; set; }
        public string? Seg_Classification_Metadata { get; set; }
        public int Seg_Object_Detection_Tile_Size { get; set; }
        public int Seg_Object_Detection_Max_Detections { get; set; }
        public float Seg_ { get; set; } // original value used with YoloV12.. not sure how to go from Confidence to IOU
        public int Min_Threshold { get; set; }
        public float Height_Width_Ratio { get; set; }
        public float Min_Nuclei_Fill { get; set; }
        public bool Auto_Correlation { get; set; }
        public bool Cross_Correlation { get; set; }
        public bool Pearson_Correlation_Within_Mask { get; set; }
        public int Pearson_Correlation_Wavelength_A { get; set; }
        public int Pearson_Correlation_Wavelength_B { get; set; }
        public int Cell_Mask_Wavelength { get; set; }
        public bool Extended_Enabled { get; set; }

        /// <summary>
        /// Empty/absent means the automatic rule. A finite positive value
        /// means a fixed reach: pixels when Extended_Units is px, microns when it is um.
        /// </summary>
        public double? Extended_Reach { get; set; }

        public string FormatExtendedReach()
        {
            // Null is the automatic rule and shows as "Auto", which ParseExtendedReach reads back
            // as null.
            if (Extended_Reach is null) return "Auto";
            if (Extended_Reach.Value == 0)
            {
                // Legacy files persist 0. Show the runtime's actual fallback reach
                // rather than collapsing it to 1 px.
                var (legacyX, _) = ResolveExtendedReach(0, 0);
                // With CropSize 100x100 this shows 25.
                return legacyX.ToString(CultureInfo.InvariantCulture);
            }
            return Extended_Reach.Value.ToString(CultureInfo.InvariantCulture);
        }

        public static double? ParseExtendedReach(string? text)
        {
            if (string.Equals(text?.Trim(), "Auto", StringComparison.OrdinalIgnoreCase))
                return null;
            // Zero and negative values are rejected here, so a 0 from old files can only come from
            // loading, never from the text box.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var reach)
                || !double.IsFinite(reach) || reach <= 0)
            {
                throw new FormatException("Extended growth must be Auto or a positive number.");
            }
            return reach;
        }

        /// <summary>
        /// A fixed reach ignores the field and center; Auto finds the smallest reach whose
        /// crop-sized ellipse grown by that reach covers the farthest field corner from the center.
        /// </summary>
        public (int X, int Y) ResolveExtendedReachForCell(
            int fieldWidth,
            int fieldHeight,
            double centerX,
            double centerY,
            double pixelWidthMicrons = 0,
            double pixelHeightMicrons = 0)
        {
            if (Extended_Reach is not null)
                return ResolveExtendedReach(pixelWidthMicrons, pixelHeightMicrons);
            if (fieldWidth <= 0 || fieldHeight <= 0 || !double.IsFinite(centerX) || !double.IsFinite(centerY))
            {
                throw new ArgumentException(
                    "Auto Extended growth requires valid FOV dimensions and a nucleus center.");
            }

            // Distance from the center to the farther edge on each axis, e.g. center 300 in a
            // 1000-wide field gives dx = 700.
            var dx = Math.Max(Math.Abs(centerX), Math.Abs(fieldWidth - centerX));
            var dy = Math.Max(Math.Abs(centerY), Math.Abs(fieldHeight - centerY));
            // The corner distance is an upper bound: an envelope that large on both axes always
            // contains the corner, so the search ends with low equal to the smallest passing
            // reach.
            int low = 0, high = checked((int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy)));
            while (low < high)
            {
                var midpoint = low + (high - low) / 2;
                // Half the crop is floored at 0.5 so a zero crop size does not divide by zero.
                var envelopeX = Math.Max(0.5, CropSize.Width / 2.0) + midpoint;
                var envelopeY = Math.Max(0.5, CropSize.Height / 2.0) + midpoint;
                if (dx * dx / (envelopeX * envelopeX) + dy * dy / (envelopeY * envelopeY) <= 1)
                    high = midpoint;
                else
                    low = midpoint + 1;
            }
            // The same reach is returned for both axes.
            return (low, low);
        }

        public static bool HasPixelCalibration(double widthMicrons, double heightMicrons)
            => double.IsFinite(widthMicrons) && double.IsFinite(heightMicrons)
               && widthMicrons > 0 && heightMicrons > 0;

        /// <summary>
        /// Any missing or unusable calibration comes back as (0, 0), which HasPixelCalibration
        /// rejects.
        /// </summary>
        public static (double Width, double Height) ReadPixelCalibration(XDCE? source)
        {
            if (source is null)
                return (0, 0);
            try
            {
                var width = source.PixelWidth_in_um;
                var height = source.PixelHeight_in_um;
                return HasPixelCalibration(width, height)
                    ? (width, height)
                    : (0, 0);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or FormatException
                or InvalidCastException or ArgumentException)
            {
                return (0, 0);
            }
        }

        public (int X, int Y) ResolveExtendedReach(
            double pixelWidthMicrons = 0,
            double pixelHeightMicrons = 0)
        {
            // Auto reach needs a nucleus position, so callers must go through
            // ResolveExtendedReachForCell.
            if (Extended_Reach is null)
            {
                throw new InvalidOperationException(
                    "Auto Extended growth requires the FOV dimensions and nucleus center.");
            }
            var reach = Extended_Reach.Value;
            if (!double.IsFinite(reach) || reach < 0)
                throw new ArgumentOutOfRangeException(nameof(Extended_Reach), "Extended reach must be finite and non-negative.");
            if (reach == 0)
            {
                // Absent in current UI/defaults. Keep obsolete parameter files on the v2 rule.
                var fallback = Math.Max(1, (int)Math.Round(
                    Math.Min(CropSize.Width, CropSize.Height) / 4.0, MidpointRounding.AwayFromZero));
                return (fallback, fallback);
            }
            // Both "µm" and "um" mean microns; any other value besides "px" is an error.
            var microns = Extended_Units == "µm" || Extended_Units == "um";
            if (!microns && Extended_Units != "px")
                throw new ArgumentException("Extended units must be px or µm.");
            if (microns && !HasPixelCalibration(pixelWidthMicrons, pixelHeightMicrons))
                throw new ArgumentException("Extended reach in µm requires valid pixel width and height calibration.");

            // Microns become pixels per axis, e.g. 10 µm at 0.65 µm per pixel gives 15.38, rounded
            // to 15.
            var reachX = microns ? reach / pixelWidthMicrons : reach;
            var reachY = microns ? reach / pixelHeightMicrons : reach;
            // Caps the reach well below int.MaxValue so the rounded result and later sums with
            // crop size stay in range.
            if (reachX > 536870911.75 || reachY > 536870911.75)
                throw new ArgumentOutOfRangeException(nameof(Extended_Reach), "Extended reach is too large.");
            return ((int)Math.Round(reachX, MidpointRounding.AwayFromZero),
                (int)Math.Round(reachY, MidpointRounding.AwayFromZero));
        }

        public string? Cell_Mask_Threshold { get; set; }
        public int Cell_Mask_Thresh { get; set; } // Retained for fallback only — not the default
        public bool Cell_Mask_Bg_Use { get; set; }
        public int Cell_Mask_bgRadius { get; set; }
        public int Cell_Mask_Bg_MinAbove { get; set; }
        public int Spot_Detection_Wavelength { get; set; }
        public string? Spot_Detection_Threshold_Raw { get; set; }
        public int Spot_Detection_Threshold { get; set; }
        public bool Spot_Bg_Use { get; set; }
        public int Spot_BgRadius { get; set; }
        public int Spot_Bg_MinAbove { get; set; }
        public int ResolveSpotMinArea(int rowMinArea = 0)
        {
            // A positive per-row area overrides the settings; otherwise a non-positive setting
            // falls back to 2.
            if (rowMinArea > 0)
                return rowMinArea;

            return Spot_Min_Area > 0 ? Spot_Min_Area : 2;
        }

        public bool Export_Spots { get; set; }
        public ChannelThreshold? Cell_Mask_Fallback { get; set; }

        /// <summary>
        /// Keep spot candidates at or above this model probability.
        /// 0 = keep every candidate mask (no confidence filter).
        /// </summary>
        public float Class_Min_Confidence { get; set; }

        public bool Use_Single_Directory { get; set; }

        /// <summary>
        /// Static, so counters are shared by all settings instances and continue across runs in the
        /// same process.
        /// </summary>
        public static ConcurrentDictionary<string, int> _fileCounters = new();
        /// <summary>
        /// Static and set once, so every image in the process writes into the first folder chosen,
        /// whatever its source directory.
        /// </summary>
        private static string? _SavePath = null;

        public string? GetBasePath(XDCE_Image xI)
        {
            if (_SavePath == null) // Single Dump Directory (unless re-processing directories)
            {
                var xDir = Path.GetDirectoryName(xI.FullPath)!;
                // The Seg folder sits beside the image folder, in its parent directory.
                string scanPath = Path.Combine(Path.GetDirectoryName(xDir) ?? xDir, "Seg");

                if (!Directory.Exists(scanPath))
                    Directory.CreateDirectory(scanPath);

                // Output folders are named after the running program's version, and a numeric
                // suffix is added so an earlier run is never overwritten.
                string version = Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
                string segBase = Path.Combine(scanPath, "Seg_" + version);

                string uniqueBasePath = segBase;
                int count = 1;
                while (Directory.Exists(uniqueBasePath))
                {
                    uniqueBasePath = segBase + "_" + count;
                    count++;
                }

                Directory.CreateDirectory(uniqueBasePath);
                string imagesPath = Path.Combine(uniqueBasePath, "Images");

                // The CSVData folder is created only for the first base path in the process.
                if (first)
                {
                    Directory.CreateDirectory(Path.Combine(uniqueBasePath, "CSVData"));
                    first = false;
                }

                Directory.CreateDirectory(imagesPath);
                _SavePath = imagesPath;
            }

            return _SavePath;
        }

        private static bool first = true;

        public string GetSavePath(XDCE_Image xI, SegObject obj, string imageFolder)
        {
            // The first file in a folder gets 0, then 1, 2 and so on; updates are atomic so
            // parallel saves get distinct numbers.
            int uniqueId = _fileCounters.AddOrUpdate(imageFolder, 0, (_, old) => old + 1);

            // A time index is added for time series, or for any image past the first time point,
            // e.g. order 7 becomes ".T007".
            string seriesSegment = xI.IsTimeSeries || xI.TimeSeriesOrder > 1
                ? $".T{xI.TimeSeriesOrder:D3}"
                : string.Empty;
            // The counter is zero-padded to six digits, e.g. plate P1, field B2_3, object 12, id 5
            // gives "P1.B2_3_12_000005.tiff".
            string fileName =
                $"{xI.Parent.PlateID}.{xI.WellField}{seriesSegment}_{obj.ObjID}_{uniqueId:D6}.{SaveTypeExtension_NoDot}";
            return Path.Combine(imageFolder, fileName);
        }
        #endregion
    }
}
