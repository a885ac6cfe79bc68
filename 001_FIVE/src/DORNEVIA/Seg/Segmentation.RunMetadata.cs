/*
 * Writes the files that go with a segmentation run and turns display and threshold settings into
 * spot-detection parameters. SaveMetadata serializes the crop settings, display parameters and
 * channel labels into the run folder. Each RunSettings helper copies the argument dictionary
 * case-insensitively, may copy model or metadata files into a folder, and returns a record copy
 * whose DictArgs holds the new dictionary and whose ArrArgs is cleared.
 * BuildMeasurementGuideMarkdown composes a Markdown guide to the exported columns, and
 * WriteMeasurementGuide writes it to disk. SpotSplitProminence and CreateSpotSeedGrowth map
 * byte-scale thresholds into 16-bit levels through the display black and white points.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FIVE.VelveRia;

using OpenCvSharp;
using static System.Math;
using System.Diagnostics.Metrics;
using System.Xml.XPath;
using System.Linq;
using CoreImageLoader;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'TIFFPage' is unsupported on: 'ios', 'maccatalyst', 'tvos'

namespace DORNEVIA.Seg;

public static partial class Segmentation
{
  public static bool ApplyDegenerationIndexOnlyOutputPolicy(CropImageSettings crop, wvDisplayParams displayParams)
  {
    return DegenerationIndex.ApplyDegenerationIndexOnlyOutputPolicy(crop, displayParams);
  }

    public static string ResolveSpotName(CropImageSettings settings, INCELL_WV_Notes wvNotes = null)
    {
        return SegmentationUtils.ResolveSpotName(settings, wvNotes);
    }

    public static bool ShouldExportSpots(CropImageSettings settings, INCELL_WV_Notes wvNotes = null)
    {
        return SegmentationUtils.ShouldExportSpots(settings, wvNotes);
  }

  /// <summary>
  /// Overload without channel notes, so CreateChannelLabels receives null.
  /// </summary>
  public static void SaveMetadata(CropImageSettings settings, wvDisplayParams Parameters)
  {
    SaveMetadata(settings, Parameters, null);
  }

  /// <summary>
  /// Overwrites Metadata.json in the class-level _runFolderPath, so that folder must be set before
  /// this is called; Path.Combine throws ArgumentNullException if it is null.
  /// </summary>
  public static void SaveMetadata(CropImageSettings settings, wvDisplayParams Parameters, INCELL_WV_Notes wvNotes)
    {
    //save crop settings to metadata file for convenience
    string metaPath = Path.Combine(_runFolderPath, "Metadata.json");
    // WhenWritingNull drops null properties, so settings that were never set are left out of the
    // file rather than written as null.
    var options = new JsonSerializerOptions
    {
      WriteIndented = true,
      DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

        // The anonymous type's property names (Crops, Parameters, Channels) become the top-level
        // JSON keys, so renaming them changes the file layout.
        var payload = new
    {
      Crops = settings,
      Parameters = Parameters,
            Channels = CreateChannelLabels(wvNotes),
        };

        string json = JsonSerializer.Serialize(payload, options);
    // Unlike the sidecar helpers below, this has no try/catch, so serialization or I/O errors
    // reach the caller.
    File.WriteAllText(metaPath, json);
    }

    /// <summary>
    /// Records the classifier display name, model file name and metadata file name in the run
    /// arguments. If the metadata file exists, it is also copied into runFolder as a .meta.json
    /// sidecar and the arguments are pointed at that copy. The caller's runSettings and its Args
    /// are not changed, because all writes go to a new dictionary inside a new record.
    /// </summary>
    private static RunSettings AddClassifierMetadataSidecar(RunSettings runSettings, CropImageSettings crop, string runFolder)
    {
        // Case-insensitive copy, so keys differing only in case map to the same entry and
        // overwrite it rather than add a duplicate.
        var args = new Dictionary<string, string>(runSettings.Args, StringComparer.OrdinalIgnoreCase);
        string classifierName = ClassifierDisplayName(crop?.Seg_Classification_Model);
        if (!string.IsNullOrWhiteSpace(classifierName))
        {
            args["Classification_Model_Display_Name"] = classifierName;
        }

        // The ?? "" makes a null model path give an empty name, which skips the key. For example,
        // C:\models\net.onnx gives net.onnx.
        string modelFileName = Path.GetFileName(crop?.Seg_Classification_Model ?? "");
        if (!string.IsNullOrWhiteSpace(modelFileName))
        {
            args["Classification_Model_File"] = modelFileName;
        }

        string metaSource = crop?.Seg_Classification_Metadata;
        if (!string.IsNullOrWhiteSpace(metaSource))
        {
            // Set to the source file name first. It is replaced by the sidecar name only when the
            // copy below succeeds, so after a failed copy this original name remains.
            args["Classification_Model_Meta_File"] = Path.GetFileName(metaSource);
        }

        if (!string.IsNullOrWhiteSpace(metaSource)
            && File.Exists(metaSource)
            && !string.IsNullOrWhiteSpace(runFolder))
        {
            Directory.CreateDirectory(runFolder);
            // The sidecar is named after the classifier display name, or after the metadata file's
            // stem when there is none. For example, metadata D:\x\cls.json with no display name
            // gives cls plus .meta.json, after SanitizeClassifierSidecarName.
            string sidecarName = SanitizeClassifierSidecarName(
                string.IsNullOrWhiteSpace(classifierName)
                    ? Path.GetFileNameWithoutExtension(metaSource)
                    : classifierName) + ".meta.json";
            string destination = Path.Combine(runFolder, sidecarName);
            try
            {
                // When the source already resolves to the destination, for example on a rerun in
                // the same folder, the copy is skipped but the arguments are still set to the
                // local file.
                if (!string.Equals(Path.GetFullPath(metaSource), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(metaSource, destination, overwrite: true);
                }

                // Reached only when the copy succeeded or was not needed, so Meta_Local always
                // names a file that is in the run folder.
                args["Classification_Model_Meta_File"] = sidecarName;
                args["Classification_Model_Meta_Local"] = destination;
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown. The run continues with the source file
                // name and no Classification_Model_Meta_Local key.
                CoreImageLoader.ExceptionHelper.LogException("Could not copy classifier metadata into SEG run folder", ex);
            }
        }

        // Clears ArrArgs and supplies the merged dictionary as DictArgs on a copy of the record.
        return runSettings with { ArrArgs = null, DictArgs = args };
    }

    /// <summary>
    /// Re-points the object-detection model and metadata paths at files of the same name in the
    /// folder that holds the settings file. This lets a settings file kept beside copied models
    /// resolve to those copies instead of their original source paths.
    /// </summary>
    internal static RunSettings ResolveRunLocalArtifacts(RunSettings settings, string settingsPath)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        var args = new Dictionary<string, string>(settings.Args, StringComparer.OrdinalIgnoreCase);
        // A null or blank settingsPath leaves the arguments unchanged. GetFullPath resolves a
        // relative path against the current directory before the folder is taken.
        string settingsFolder = string.IsNullOrWhiteSpace(settingsPath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(settingsPath));
        if (!string.IsNullOrWhiteSpace(settingsFolder))
        {
            ResolveRunLocalArtifact(args, settingsFolder,
                "Object_Detection_Model", "Object_Detection_Model_File", "Object_Detection_Model_Local");
            ResolveRunLocalArtifact(args, settingsFolder,
                "Object_Detection_Metadata", "Object_Detection_Metadata_File", "Object_Detection_Metadata_Local");
        }

        return settings with { ArrArgs = null, DictArgs = args };
    }

    /// <summary>
    /// Builds candidate file names from fileKey, then localKey, then pathKey, and uses the first
    /// one found in settingsFolder, rewriting all three keys. For example, with _File =
    /// P1_SegmentationModel.onnx and Model = C:\src\net.onnx, the candidates are
    /// [P1_SegmentationModel.onnx, net.onnx]. If the first exists in the folder, Model and _Local
    /// become that folder path. If no candidate exists, args is left untouched.
    /// </summary>
    private static void ResolveRunLocalArtifact(
        Dictionary<string, string> args,
        string settingsFolder,
        string pathKey,
        string fileKey,
        string localKey)
    {
        var candidates = new List<string>(3);
        AddArtifactFileName(args, fileKey, candidates);
        AddArtifactFileName(args, localKey, candidates);
        AddArtifactFileName(args, pathKey, candidates);

        foreach (string fileName in candidates)
        {
            string local = Path.Combine(settingsFolder, fileName);
            if (!File.Exists(local))
            {
                continue;
            }

            args[pathKey] = local;
            args[localKey] = local;
            args[fileKey] = fileName;
            return;
        }
    }

    /// <summary>
    /// Adds the bare file name of args[key] to candidates. Missing or blank values are skipped, as
    /// are values that yield no file name, such as a path ending in a separator. Names already
    /// present, compared case-insensitively, are skipped so the same file is not probed twice.
    /// </summary>
    private static void AddArtifactFileName(IReadOnlyDictionary<string, string> args, string key, List<string> candidates)
    {
        if (!args.TryGetValue(key, out string value) || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Trimming first keeps surrounding whitespace out of the file name that is looked up.
        string fileName = Path.GetFileName(value.Trim());
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        foreach (var existing in candidates)
        {
            if (string.Equals(existing, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        candidates.Add(fileName);
    }

    /// <summary>
    /// Copies the object-detection model and its metadata into runFolder as
    /// &lt;plate&gt;_&lt;version&gt;_SegmentationModel&lt;ext&gt; and
    /// &lt;plate&gt;_&lt;version&gt;_SegmentationModel.meta.json. It then records both the source
    /// and local paths in the arguments. Unlike the classifier helper, a null runSettings throws.
    /// </summary>
    internal static RunSettings AddNeuralModelSidecars(
        RunSettings runSettings,
        CropImageSettings crop,
        string runFolder,
        string plateId,
        string? applicationVersion = null)
    {
        if (runSettings == null) throw new ArgumentNullException(nameof(runSettings));
        var args = new Dictionary<string, string>(runSettings.Args, StringComparer.OrdinalIgnoreCase);
        string modelPath = crop?.Seg_Object_Detection_Model?.Trim() ?? "";
        string metadataPath = crop?.Seg_Object_Detection_Metadata?.Trim() ?? "";
        // Both files must exist, together with a run folder. If any is missing, nothing is copied
        // and only the argument copy is returned.
        if (string.IsNullOrWhiteSpace(runFolder)
            || string.IsNullOrWhiteSpace(modelPath)
            || string.IsNullOrWhiteSpace(metadataPath)
            || !File.Exists(modelPath)
            || !File.Exists(metadataPath))
        {
            return runSettings with { ArrArgs = null, DictArgs = args };
        }

        string safePlate = SanitizeClassifierSidecarName(
            string.IsNullOrWhiteSpace(plateId) ? "Plate" : plateId);
        string safeVersion = SanitizeClassifierSidecarName(
            string.IsNullOrWhiteSpace(applicationVersion)
                ? ResolveApplicationVersion()
                : applicationVersion);
        string baseName = safePlate + "_" + safeVersion + "_SegmentationModel";
        string extension = Path.GetExtension(modelPath);
        // A model path without an extension gets .onnx, so the copy always has one.
        if (string.IsNullOrWhiteSpace(extension)) extension = ".onnx";
        Directory.CreateDirectory(runFolder);

        string fileName = baseName + extension;
        string metadataName = baseName + ".meta.json";
        string localModel = Path.Combine(runFolder, fileName);
        string localMeta = Path.Combine(runFolder, metadataName);
        // The keys are written only after both copies succeed. If the metadata copy fails, the
        // model copy stays in the folder but the arguments keep the source paths.
        try
        {
            CopySidecar(modelPath, localModel);
            CopySidecar(metadataPath, localMeta);
            // The _Source keys keep the original locations. The plain keys and the _Local keys
            // both point at the copies, and the _File keys hold bare names, which
            // ResolveRunLocalArtifacts checks first.
            args["Object_Detection_Model_Source"] = modelPath;
            args["Object_Detection_Metadata_Source"] = metadataPath;
            args["Object_Detection_Model"] = localModel;
            args["Object_Detection_Metadata"] = localMeta;
            args["Object_Detection_Model_File"] = fileName;
            args["Object_Detection_Metadata_File"] = metadataName;
            args["Object_Detection_Model_Local"] = localModel;
            args["Object_Detection_Metadata_Local"] = localMeta;
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogException("Could not copy neural segmentation model into SEG run folder", ex);
        }
        return runSettings with { ArrArgs = null, DictArgs = args };
    }

    /// <summary>
    /// Skips copying when both paths resolve to the same file, compared case-insensitively, and
    /// otherwise overwrites the destination. Exceptions go to the caller's catch.
    /// </summary>
    private static void CopySidecar(string sourcePath, string destinationPath)
    {
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        File.Copy(sourcePath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// Uses the entry assembly's version, then the executing assembly's version, then 0.0.0.0.
    /// GetEntryAssembly can return null under some hosts, and Version can be null.
    /// </summary>
    private static string ResolveApplicationVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
           ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
           ?? "0.0.0.0";

    /// <summary>
    /// Does nothing for a blank folder. Errors while creating the folder or writing the file are
    /// logged, not thrown, so a failed guide does not stop the run.
    /// </summary>
    private static void WriteMeasurementGuide(string runFolder, CropImageSettings settings, INCELL_WV_Notes wvNotes)
    {
        if (string.IsNullOrWhiteSpace(runFolder))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(runFolder);
            string guidePath = Path.Combine(runFolder, MeasurementGuideFileName);
            File.WriteAllText(guidePath, BuildMeasurementGuideMarkdown(settings, wvNotes), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            CoreImageLoader.ExceptionHelper.LogException("Could not write SEG measurement guide", ex);
        }
    }

    /// <summary>
    /// Most of the text is fixed. Only the channel-token list and the Pearson enabled or disabled
    /// line depend on the inputs, and the timestamp makes every call's output different. Column
    /// names described here must match what the exporters write.
    /// </summary>
    internal static string BuildMeasurementGuideMarkdown(CropImageSettings settings, INCELL_WV_Notes wvNotes)
    {
        var sb = new StringBuilder(8192);
        sb.AppendLine("# SEG Measurements");
        sb.AppendLine();
        // UTC with the invariant culture keeps the timestamp format independent of the machine's
        // time zone and locale.
        sb.AppendLine("Generated: " + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
        sb.AppendLine("Settings file: `Seg_Metadata.json`");
        sb.AppendLine("This guide documents the current exported SEG measurement families: object rows, aggregate rows, optional histogram-bin rows, optional spot rows, optional degeneration-index rows, and optional classifier columns.");
        sb.AppendLine();

        sb.AppendLine("## Channel Tokens");
        sb.AppendLine();
        // The property pattern treats null notes, a null List and an empty List alike and falls
        // through to the else branch.
        if (wvNotes?.List is { Count: > 0 })
        {
            // Sorted by Index1 so the tokens follow display-wavelength order whatever the list
            // order.
            foreach (var note in wvNotes.List.OrderBy(n => n.Index1))
            {
                // A blank or "-" abbreviation falls back to the zero-based index. For example,
                // Index1 3 with Abbrev "-" gives `WV2`, while Abbrev "H" gives `WVH`.
                string abbrev = string.IsNullOrWhiteSpace(note.Abbrev) || note.Abbrev == "-"
                    ? (note.Index1 - 1).ToString(CultureInfo.InvariantCulture)
                    : note.Abbrev.Trim();
                // Takes the first non-blank of the candidate labels. The final "WV"+Index1 gives a
                // label even when every note field is empty.
                string label = FirstNonBlank(note.QuickName, note.Staining, note.WAVELENGTH_LABEL, note.WAVELENGTH_NAME, "WV" + note.Index1);
                sb.AppendLine($"- `WV{abbrev}`: display wavelength {note.Index1.ToString(CultureInfo.InvariantCulture)} ({label})");
            }
        }
        else
        {
            sb.AppendLine("- Channel abbreviations were not available in this run metadata.");
        }
        sb.AppendLine();

        sb.AppendLine("## Region Prefixes");
        sb.AppendLine();
        sb.AppendLine("- `NUCLEI`: the primary measurement mask. Optional Nucleus Expand/Contract adjusts the detected mask after acceptance and size filtering; an inward collar then removes its rim. Detected object identities are retained.");
        sb.AppendLine("- `COLLAR`: the outer ring for Expand, or the removed inner rim for Contract. Off omits the collar. Nucleus adjustment is applied first. Legacy signed `Seg_Collar_Pixels` settings retain their original behavior.");
        sb.AppendLine("- Mask adjustment units: Pixels are segmentation-grid pixels; µm uses the image's X/Y pixel calibration and bin factor; % is a fraction of each nucleus's equivalent radius (sqrt(area/pi)). Offsets round to grid pixels independently on each axis. Contraction preserves the deepest nonempty core.");
        sb.AppendLine("- `CELL`: union of nuclei, collar, and distal cell-mask pixels when a cell mask is enabled.");
        sb.AppendLine("- `DISTAL`: cell-mask pixels excluding the nuclei/collar region.");
        sb.AppendLine("- `EXTENDED`: optional owned shell outside the original crop and inside the radial cap. Semi-axes are crop width/2 + reach X and crop height/2 + reach Y. Pixels are source-image pixels; µm reach is rounded independently on both calibrated axes.");
        sb.AppendLine("Ownership: Mask > Collar > Distal > Extended. Existing-region overlaps use nearest nuclear centroid, then stable object ID. A stable field-wide frontier grows through connected foreground from the owned masks; remaining pixels use the nearest owned mask frontier. Maximum reach only clips that fixed partition, so increasing reach cannot remove or transfer already owned pixels. One whole-field detection per configured group/channel is assigned to one cell by footprint majority, then one compartment; ties prefer stable object ID and the innermost compartment.");
        sb.AppendLine("Extended is off by default. With Extended off and no new mask adjustments, runs retain the original per-object masks and spot attribution. Enabling Extended adds separate EXTENDED AREA PX2 / UM2, per-source POSITIVE AREA / FRACTION WV<channel>, intensity features, and configured spot counts. Fractions use the entire owned shell as denominator; an empty shell has an undefined fraction. No channel is assumed to be Tubulin.");
        sb.AppendLine("- `SPOT`: accepted connected spot pixels when spot detection is enabled.");
        sb.AppendLine("Hessian candidate rejection is retired. Legacy HESSIAN tokens remain readable but are ignored and are removed when settings are saved again; candidate filtering can be applied downstream.");
        sb.AppendLine();

        sb.AppendLine("## Identity And Run Columns");
        sb.AppendLine();
        sb.AppendLine("The object table starts with image and object identity columns such as `PlateID`, `PLATE ID`, `ResultsID`, `WELL LABEL`, `ROW`, `COLUMN`, `FOV`, `FOCUS Z POS`, `IMAGENAME`, `TIMEPOINT`, `RaftID`, `RegionID`, `OBJECT ID`, and `CROPIMAGENAME`.");
        sb.AppendLine("`CELLSPERFIELD` is the number of accepted segmented objects in the field. `SEGMENTATION_ENGINE` records whether the row was produced by the Core, Dense, AdaptiveOtsu (CellProfiler-compatible threshold with shape declumping), or Neural Network engine. `IS_DENSE` records whether the object was produced by a Dense Mode split, while `DENSE_REASON` records the image-derived split classification. `IS WATERSHED SPLIT` and its alias `Is_Watershed_Split` identify all children created by any splitting method, including Legacy Dense. `SPLITTING ALGORITHM` names the method that created a split child; unsplit objects have None. The number of flagged children is not the net number of additional nuclei.");
        sb.AppendLine("The aggregate table averages numeric measurements across each aggregate key and carries stable identity columns forward. Object-only columns such as `OBJECT ID`, `CROPIMAGENAME`, and classifier outputs are intentionally omitted from aggregate rows.");
        sb.AppendLine();

        sb.AppendLine("## Shape And Spatial Features");
        sb.AppendLine();
        sb.AppendLine("Shape columns are written in full-resolution pixel units after reversing analysis binning: `NUCLEI CENTER OF GRAVITY X WVH`, `NUCLEI CENTER OF GRAVITY Y WVH`, `NUCLEI AREA WVH`, `BOUNDING AREA WVH`, `NUCLEI MAJOR AXIS WVH`, `NUCLEI MINOR AXIS WVH`, `NUCLEI FILL WVH`, `NUCLEI MAJOR MINOR RATIO WVH`, `NUCLEI MAJOR AXIS ANGLE WVH`, and `NUCLEI GYRATION RADIUS WVH`.");
        sb.AppendLine("`NUCLEI FILL WVH = area / (4 * pi * major axis * minor axis)`. It measures how completely the segmentation occupies its second-moment ellipse; joined or lobed multiplets have lower values than compact single nuclei. It is distinct from the legacy Feret-circle compactness calculation.");
        sb.AppendLine("The following follow CellProfiler's MeasureObjectSizeShape definitions, measured on the segmentation grid (so they are coarser than full-resolution measurements when binning is used):");
        sb.AppendLine("- `NUCLEI PERIMETER WVH` (pixels): scikit-image's perimeter, 1 per straight step and sqrt 2 per diagonal step along the boundary.");
        sb.AppendLine("- `NUCLEI EQUIVALENT DIAMETER WVH` (pixels): `2 * sqrt(area / pi)`, the diameter of a circle with the same area.");
        sb.AppendLine("- `NUCLEI COMPACTNESS WVH`: `2 * pi * gyration radius^2 / area`, the mean squared distance of the object's pixels from its centroid relative to its area, as CellProfiler's manual defines it; 1 for a filled circle, higher for elongated objects or objects with holes. CellProfiler 4's own Compactness column is instead `perimeter^2 / (4 * pi * area)`, the reciprocal of form factor, so the two do not match.");
        sb.AppendLine("- `NUCLEI FORM FACTOR WVH`: `4 * pi * area / perimeter^2`; about 1 for a circle, lower for ragged or elongated outlines.");
        sb.AppendLine("- `NUCLEI SOLIDITY WVH`: `area / convex hull area`; 1 for convex shapes, lower for lobed, notched or clumped objects.");
        sb.AppendLine("- `NUCLEI MEAN RADIUS WVH`, `NUCLEI MEDIAN RADIUS WVH` (pixels): mean and median distance from the object's pixels to the nearest pixel outside it. The image edge does not count as outside.");
        sb.AppendLine("- With a cell mask: `CELL AREA WVH` (pixels^2, nucleus + collar + distal), `CELL SOLIDITY WVH` (cell area / its convex hull area), and `NUCLEI TO CELL AREA RATIO WVH` (nucleus area / cell area).");
        sb.AppendLine("Spatial columns use image, well, and plate calibration metadata: `WELL X UM`, `WELL Y UM`, `PLATE X UM`, `PLATE Y UM`, `NEARESTNEIGHBOR ID`, `NEARESTNEIGHBOR DISTANCE UM`, `KDE 48 UM`, and `KDE 96 UM`.");
        sb.AppendLine("For example, `NUCLEI AREA WVH = binned object pixel count * bin^2`, and plate/well positions are centroid pixel positions multiplied by pixel size and offset by image or well origin.");
        sb.AppendLine();

        sb.AppendLine("## Intensity Features");
        sb.AppendLine();
        sb.AppendLine("For each region/channel pair, columns are named like ``{REGION} MEAN INTENSITY WV{channel}``.");
        sb.AppendLine("Available summaries are `MEAN`, `TOTAL`, `MAX`, `MIN`, `Q1`, `MEDIAN`, `Q3`, `SD`, `CV`, `KURTOSIS`, `ENTROPY`, `ENERGY`, `LOW GREY LEVEL RUN EMPHASIS`, `HIGH GREY LEVEL RUN EMPHASIS`, `GREY LEVEL NON UNIFORMITY`, and `LOCAL VARIATION`.");
        sb.AppendLine("With pixel intensities `x` in the mask and `n` valid pixels: `MEAN = sum(x) / n`, `TOTAL = sum(x)`, `SD = sqrt(sum((x - mean)^2) / n)`, `CV = SD / MEAN`, `KURTOSIS = sum((x - mean)^4) / (n * variance^2) - 3`, `ENTROPY = -sum(p * log2(p))`, and `ENERGY = sum(p^2)`, where `p` is the histogram probability for an intensity value.");
        sb.AppendLine("`Q1`, `MEDIAN`, and `Q3` are histogram-derived intensity quartiles. The grey-level run features are computed from a quantized, four-direction gray-level run-length matrix over the mask. `LOCAL VARIATION` is the mean squared intensity difference across horizontal and vertical in-mask neighbors divided by twice the region variance. It is a short-range spatial texture value: near zero is smooth, about one is shuffled/random, and above one is alternating or highly granular.");
        sb.AppendLine("When `Export Histogram(y)` is enabled, the optional companion histogram table records fixed-width linear bins named like ``WV{channel}_{REGION}_BI_Linear{bin}``. Quantile-bin blocks are not emitted; `Q1`, `MEDIAN`, and `Q3` remain separate scalar intensity summaries regardless of this export setting.");
        sb.AppendLine();

        sb.AppendLine("## Local Background");
        sb.AppendLine();
        sb.AppendLine("`LOCALBG INTENSITY WV{channel}` is a per-object estimate of local background. It is the fifth percentile of eligible pixels on the inner perimeter of the object's crop box. Eligible pixels must not belong to the cell-mask foreground (when a cell mask is configured) and must not lie inside another accepted object's crop box.");
        sb.AppendLine("If that perimeter contains fewer than 50 eligible pixels, the centred crop box doubles in width and height and its inner perimeter is sampled again. Expansion stops after at least 50 eligible pixels are found or the box reaches the field-of-view boundary. If fewer valid pixels exist at that boundary they are used; if none exist, the raw field-of-view fifth percentile is the terminal fallback so this column is always populated.");
        sb.AppendLine("**Do not use `LOCALBG INTENSITY WV{channel}` directly in machine-learning models.** It is deliberately sensitive to non-biological well, field, plate, and acquisition background differences and can leak those technical differences into a model. It is provided only as a user-controlled subtractor or divisor when deriving other features.");
        sb.AppendLine();

        sb.AppendLine("## Cell-Mask Source Diagnostics");
        sb.AppendLine();
        sb.AppendLine("When multiple cell-mask wavelengths are combined, the canonical `CELL` region still uses the combined mask. Lightweight source diagnostics explain that composite without duplicating all `CELL` feature families.");
        sb.AppendLine("`CELL MASK AREA CONTRIBUTION WV{channel} PERCENT` is the percent of the final cell region supported by that source mask. `CELL MASK INTENSITY CONTRIBUTION WV{channel} PERCENT` is the percent of the final `CELL TOTAL INTENSITY WV{channel}` contributed by pixels supported by that same source mask.");
        sb.AppendLine("`CELL MASK OVERLAP WV{channelA} WV{channelB} PERCENT` is pairwise source-mask intersection divided by pairwise source-mask union inside the final cell region.");
        sb.AppendLine();

        sb.AppendLine("## Pearson Correlation Within Mask");
        sb.AppendLine();
        // Comparing with true treats null settings as disabled.
        if (settings?.Pearson_Correlation_Within_Mask == true)
        {
            // A wavelength of zero or less is reported as unset. For example, A = 2 and B = 0 give
            // "WV2 and unset".
            string wavelengthA = settings.Pearson_Correlation_Wavelength_A > 0
                ? "WV" + settings.Pearson_Correlation_Wavelength_A.ToString(CultureInfo.InvariantCulture)
                : "unset";
            string wavelengthB = settings.Pearson_Correlation_Wavelength_B > 0
                ? "WV" + settings.Pearson_Correlation_Wavelength_B.ToString(CultureInfo.InvariantCulture)
                : "unset";
            sb.AppendLine($"Pearson correlation within mask was enabled for {wavelengthA} and {wavelengthB}.");
        }
        else
        {
            sb.AppendLine("Pearson correlation within mask was disabled for this run.");
        }

        // The text from here on is written whether or not the correlation was enabled.
        sb.AppendLine("When enabled, each available region emits ``{REGION} PEARSON CORRELATION WV{channelA} WV{channelB}``.");
        sb.AppendLine("The value is the Pearson correlation coefficient across paired pixels in that mask. A value near `1` means bright pixels in the two channels occur together; near `0` means little linear relationship; near `-1` means one channel is bright where the other is dim.");
        sb.AppendLine("This is a channel-vs-channel colocalization-style measurement and is separate from `Auto_Correlation(y)`, which exports radial ACF profile measurements.");
        sb.AppendLine("Equation: `r = (n * sum(xy) - sum(x) * sum(y)) / sqrt((n * sum(x^2) - sum(x)^2) * (n * sum(y^2) - sum(y)^2))`.");
        sb.AppendLine("Masks with fewer than two valid paired pixels, or with zero variance in either channel, export `0`.");
        sb.AppendLine();

        sb.AppendLine("## Polarity And ACF");
        sb.AppendLine();
        sb.AppendLine("`NUCLEI POLARITY WV{channel}`, `COLLAR POLARITY WV{channel}`, `CELL POLARITY WV{channel}`, `DISTAL POLARITY WV{channel}`, and `{spotName} POLARITY WV{channel}` describe radial intensity bias within the corresponding region.");
        sb.AppendLine("When `Auto_Correlation(y)` is enabled, `NUCLEI ACF MASK {bin}` describes the object-mask radial support (wavelength-agnostic shape ACF) and `NUCLEI ACF INTENSITY {bin} WV{channel}` describes the per-channel mask-corrected radial intensity autocorrelation profile.");
        sb.AppendLine();

        sb.AppendLine("## Spot Features");
        sb.AppendLine();
        sb.AppendLine("Spot detection runs per spot wavelength and emits per-channel object-level columns ``{spotName} Count WV{channel}``, ``{spotName} Total Area WV{channel}``, ``{spotName} Mean/Median Area WV{channel}``, ``{spotName} Mean Perimeter WV{channel}``, ``{spotName} Gyration Radius WV{channel}``, ``{spotName} Displacement WV{channel}``, ``{spotName} Normalized Displacement WV{channel}``, ``{spotName} Spatial Polarity WV{channel}``, and ``{spotName} Mean Intensity WV{channel}`` (one set per detection channel). Spatial polarity is the normalized displacement of the area-weighted puncta centroid from the nuclear centroid; zero is balanced placement. Full spot-region intensity, texture, intensity-polarity, and Pearson statistics are emitted per ``{spotName}``, not as a merged ``SPOT`` union.");
        sb.AppendLine("`SPOT TOTAL INTENSITY` integrates every full-resolution source pixel represented by the binned spot footprint, and `SPOT MEAN INTENSITY` is that total divided by the same raw-pixel count reported as `SPOT AREA PIXELS`. Compatibility note: runs produced before this correction sampled one source pixel per binned spot pixel, so total spot intensity was under-reported by approximately the square of the segmentation bin factor (approximately 4x at bin 2); use the segmentation run version when comparing historical and corrected outputs.");
        sb.AppendLine("The optional `SegSpots_*.txt` table records one row per connected spot with `SPOT NAME`, `SPOT WV`, `SPOT INDEX`, `SPOTS PER OBJECT`, `SPOT AREA PIXELS`, `AREA`, `SPOT PERIMETER PIXELS`, `SPOT MEAN INTENSITY`, `SPOT TOTAL INTENSITY`, `SPOT X`, `SPOT Y`, `WELL X UM`, `WELL Y UM`, `PLATE X UM`, and `PLATE Y UM`, plus parent object and image identity columns.");
        sb.AppendLine();

        sb.AppendLine("## Degeneration Index Output");
        sb.AppendLine();
        sb.AppendLine("When degeneration-index analysis is enabled, the `SegDI_*.txt` table records one row per field/channel with `PlateID`, `WELL LABEL`, `FOV`, `TIMEPOINT`, `Ch`, `FAA`, `TAA`, and `DI`.");
        sb.AppendLine("`FAA` is fragmented accepted area, `TAA` is total accepted area, and `DI = FAA / TAA` after the configured perimeter-density, bounding-area, and compactness filters.");
        sb.AppendLine();

        sb.AppendLine("## Classifier Features");
        sb.AppendLine();
        sb.AppendLine("If a classifier model is configured, the object table includes `CLASS NAME`, `CLASS PROBABILITY`, and `CLASS PROBABILITIES`; otherwise those columns are omitted.");
        sb.AppendLine();
        sb.AppendLine("Match to Source Code: `LBG5P51-LV3`");
        return sb.ToString();
    }

    /// <summary>
    /// These forwarders add no logic; behaviour lives in SegmentationUtils.
    /// </summary>
    public static CropImageSettings CreateCropSettings(RunSettings settings)
        => SegmentationUtils.CreateCropSettings(settings);

    public static bool TryNormalizeBgMinAboveOverride(string value, out string normalized)
        => SegmentationUtils.TryNormalizeBgMinAboveOverride(value, out normalized);

    public static string NormalizeBgMinAboveOverrideOrDefault(string value)
        => SegmentationUtils.NormalizeBgMinAboveOverrideOrDefault(value);

    public static void ApplyBgMinAboveOverride(CropImageSettings settings, ref int bgMinAbove)
        => SegmentationUtils.ApplyBgMinAboveOverride(settings, ref bgMinAbove);

    public static void ApplyBgMinAboveOverride(CropImageSettings settings, ref float bgMinAbove)
        => SegmentationUtils.ApplyBgMinAboveOverride(settings, ref bgMinAbove);

    /// <summary>
    /// Turns the byte-scale EffectiveSpotMinAbove into 16-bit levels scaled to the display window.
    /// Example: black 1000, white 9000, EffectiveSpotMinAbove 10 gives 2560 × 8000 / 65535 ≈ 312.5,
    /// which rounds to 313. Null input returns 0, while any real input returns at least 1.
    /// </summary>
    public static int SpotSplitProminence(wvDisplayParam displayParameter, ChannelThreshold channel)
    {
        if (displayParameter == null || channel == null) return 0;
        ResolveDisplayLevelPoints(displayParameter, out ushort blackPoint, out ushort whitePoint);
        // Keeps min at least 1 and max above min, so the window width is never zero or negative.
        int min = Math.Max(1, (int)blackPoint);
        int max = Math.Max(min + 1, whitePoint);
        // Multiplying by 256 moves the byte-scale threshold onto the 16-bit scale before it is
        // scaled by the window fraction.
        double reliefLevels = channel.EffectiveSpotMinAbove * 256.0;
        return Math.Max(1, (int)Math.Round(reliefLevels * (max - min) / 65535.0));
    }

    /// <summary>
    /// Returns null when an input is missing, when seed growth is off (zero or less), or when no
    /// background pass sizes can be found. Otherwise it builds the growth settings from the pass
    /// sizes, the split prominence and an intensity floor derived from Thresh.
    /// </summary>
    public static SpotSeedGrowth CreateSpotSeedGrowth(wvDisplayParam displayParameter, ChannelThreshold channel)
    {
        if (displayParameter == null || channel == null || channel.EffectiveMaxSeedGrowth <= 0)
        {
            return null;
        }
        if (!channel.TryGetBackgroundPasses(out int nearPass, out int farPass))
        {
            // Without explicit passes, an enabled background with a positive radius uses that
            // radius for both passes.
            if (!channel.BgUse || channel.BgRadius <= 0) return null;
            nearPass = farPass = channel.BgRadius;
        }
        ResolveDisplayLevelPoints(displayParameter, out ushort blackPoint, out ushort whitePoint);
        int min = Math.Max(1, (int)blackPoint);
        int max = Math.Max(min + 1, whitePoint);
        double levelsPerByte = (max - min) / 65535.0;
        // Example: black 1000, white 9000 give 8000/65535 ≈ 0.12207 levels per step. Thresh 20.3
        // gives floor(5196.8) = 5196, times 0.12207 ≈ 634.3, rounded up to 635, so the floor is
        // 1635. A Thresh of zero or less gives floor 0.
        int floor = channel.Thresh > 0
            ? min + (int)Math.Ceiling(Math.Floor(channel.Thresh * 256f) * levelsPerByte)
            : 0;
        // The prominence is computed from the same display parameter and channel, so both values
        // rest on the same black and white points.
        return new SpotSeedGrowth(channel.EffectiveMaxSeedGrowth, nearPass, farPass,
            SpotSplitProminence(displayParameter, channel), floor);
    }

    /// <summary>
    /// The black point is Brightness_Low clamped to 0..65534. The white point is 65535 /
    /// Brightness, with Brightness held at no less than 0.0001 to avoid dividing by zero, then
    /// clamped between black+1 and 65535 and truncated. Example: Brightness 4 gives 16383.75, which
    /// becomes 16383, while Brightness 0.5 gives 131070, which is clamped to 65535.
    /// </summary>
    private static void ResolveDisplayLevelPoints(wvDisplayParam displayParameter, out ushort blackPoint, out ushort whitePoint)
    {
        // Visible brightness_low is the zero byte and the maximum 16-bit level crosses full white.
        blackPoint = (ushort)Math.Clamp((int)displayParameter.Brightness_Low, 0, 65534);
        whitePoint = (ushort)Math.Clamp(65535f / Math.Max(0.0001f, displayParameter.Brightness), blackPoint + 1, 65535);
    }
}
