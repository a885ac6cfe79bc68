/*
 * Builds segmentation and Degeneration Index settings JSON files from a template settings file
 * without a UI, and runs Degeneration Index previews over a set of folders. Each creator loads the
 * template, derives crop settings and a cloned set of wavelength display parameters, and applies
 * option overrides that fall back to template values or fixed defaults. It then writes the file
 * through SaveSuggestedSegmentationSettings and loads the written file back to list what changed
 * from the template. The segmentation creator and the preview task end by disabling and clearing
 * HybridCache's decoded disk cache.
 */
using FIVE;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Seg;
using FiveAvalonia.ViewModels;
using Velopack;
using OpenCvSharp;
using System.IO.Compression;
using System.Text.Json;
using System.Numerics;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Returns the written path, its JSON text, the effective values and a list of changed
    /// settings; the template file is passed as the baseline to both the save call and the
    /// changed-settings comparison.
    /// </summary>
    public HeadlessSegmentationSettingsCreatorResult CreateSegmentationSettingsJson(
        string settingsJsonPath,
        string outputJsonPath,
        SegmentationSettingsCreatorOptions? options = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before any work starts; once loading begins the
        // method runs to completion or throws.
        cancellationToken.ThrowIfCancellationRequested();
        // The try exists for the finally below, so the cache reset also runs when validation,
        // loading or saving throws.
        try
        {
            var templatePath = ValidateJsonFile(settingsJsonPath, "Segmentation settings JSON");
            var templateSettings = DORNEVIA.Seg.Segmentation.RunSettings.Load(templatePath);
            var settings = DORNEVIA.Seg.Segmentation.CreateCropSettings(templateSettings);
            NormalizePreviewCropSettings(settings);

            // The display parameters are edited in place below, and these edited copies are what
            // get saved.
            var displayParams = CloneDisplayParams(templateSettings.WavelengthInfo);
            // With no wavelength given this picks a default target; it may be replaced by
            // ApplyObjectAnalysisWavelength further down.
            var targetParam = ResolveObjectAnalysisParam(displayParams, null);

            options ??= new SegmentationSettingsCreatorOptions();
            // Runs before any override is written into settings, so the checks see the original
            // option values.
            ValidateSegmentationObjectOverrides(settings, options.CropWidth, options.MinArea, options.MaxArea, options.MaxOverlap, options.MaxHeightWidthRatio);

            // A given crop width makes the crop square and is floored at 1; for example CropWidth
            // 128 gives 128x128 whatever the template height, and CropWidth 0 gives 1x1. Without
            // it, the template width and height are kept, each floored at 1.
            var cropWidth = Math.Max(1, options.CropWidth ?? settings.CropSize.Width);
            var cropHeight = options.CropWidth.HasValue
                ? cropWidth
                : Math.Max(1, settings.CropSize.Height);
            settings.CropSize = new FIVE.Geometry.Size(cropWidth, cropHeight);
            // Area overrides are copied as given; unlike the Degeneration Index creator, nothing
            // here floors them or keeps max at or above min.
            settings.MinAreaPixels = options.MinArea ?? settings.MinAreaPixels;
            settings.MaxAreaPixels = options.MaxArea ?? settings.MaxAreaPixels;
            // An override is clamped to 0..1, so 1.5 becomes 1.0. With no override, a template
            // value outside 0..1 is reset to 0.99 and an in-range one is kept.
            if (options.MaxOverlap is { } maxOverlap)
            {
                settings.MaxOverlapAllowed = (float)Math.Clamp(maxOverlap, 0.0, 1.0);
            }
            else if (settings.MaxOverlapAllowed < 0 || settings.MaxOverlapAllowed > 1)
            {
                settings.MaxOverlapAllowed = 0.99f;
            }
            // An override is clamped to 0.001..1, so 0 becomes 0.001. With no override, a template
            // ratio of 0 or less, or above 1, becomes 0.25.
            if (options.MaxHeightWidthRatio is { } ratio)
            {
                settings.Height_Width_Ratio = (float)Math.Clamp(ratio, 0.001, 1.0);
            }
            else if (settings.Height_Width_Ratio <= 0 || settings.Height_Width_Ratio > 1)
            {
                settings.Height_Width_Ratio = 0.25f;
            }

            // Must run before the threshold is chosen, because the fallback threshold is read from
            // whichever parameter this returns.
            targetParam = ApplyObjectAnalysisWavelength(displayParams, options.ObjectWavelength, targetParam);
            // Threshold precedence is the option, then the target's own raw threshold, then "90";
            // a value that normalizes to null falls through to the next choice.
            var objectThreshold = NormalizePreviewThresholdOverride(options.ObjectThreshold)
                ?? NormalizePreviewThresholdOverride(targetParam.Threshold_Raw)
                ?? "90";
            SetObjectThreshold(displayParams, targetParam.wvIdx, objectThreshold);

            ApplyCreatorSegmentationModel(
                settings,
                options.SegmentationModel,
                options.SegmentationModelMetadata);
            ApplyCreatorSegmentationMode(settings, options.SegmentationMode);
            if (!string.IsNullOrWhiteSpace(options.ObjectName))
            {
                settings.Object_Name = options.ObjectName.Trim();
            }

            ApplyMaskAdjustmentOptions(settings, options.NucleusAdjustment, options.CollarAdjustment, options.CollarPixels);
            ApplyCreatorCellMaskOptions(settings, options);
            ApplyCreatorSpotOptions(settings, options);
            ApplyMinimumForegroundAboveBackgroundOverride(
                settings,
                options.MinimumForegroundAboveBackground,
                "Minimum foreground above background");
            // The same AdvancedSettings are also turned into extra save arguments by
            // BuildSegmentationAdvancedArgs at the save call.
            ApplyCreatorSegmentationAdvancedOptions(settings, options.AdvancedSettings);
            ApplyWavelengthDisplayOptions(displayParams, options.WavelengthDisplay);
            if (options.SplittingAlgorithm != null)
            {
                settings.SplittingAlgorithm = DORNEVIA.Seg.NuclearSplitting.Parse(options.SplittingAlgorithm);
            }
            if (options.SpotBinFactor.HasValue)
            {
                // Only applied when a bin factor was given; the value is resolved against the
                // current SegDI_BinFactor.
                settings.Spot_BinFactor = DORNEVIA.Seg.CropImageSettings.ResolveSpotBinFactor(options.SpotBinFactor, settings.SegDI_BinFactor);
            }
            ApplyExtendedOptions(settings, options.ExtendedEnabled, options.ExtendedReach, options.ExtendedUnits);
            if (options.UseFillCloseEllipses is { } useFillCloseEllipses)
            {
                settings.UseFillCloseEllipses = useFillCloseEllipses;
            }
            if (!string.IsNullOrWhiteSpace(options.OutputFormat))
            {
                // A blank output format leaves the template's extension in place.
                settings.SaveTypeExtension_NoDot = NormalizePreviewOutputFormat(options.OutputFormat);
            }

            var outputPath = ResolveSegmentationSettingsCreatorOutputPath(outputJsonPath);
            // The file is read back both as raw text for the result and through RunSettings.Load,
            // so the change summary reflects what was actually persisted rather than the in-memory
            // settings.
            SaveSuggestedSegmentationSettings(templateSettings, settings, displayParams, outputPath, null, BuildSegmentationAdvancedArgs(settings, options.AdvancedSettings));
            var outputJson = File.ReadAllText(outputPath);
            var changedSettings = BuildChangedSettingsSummary(templateSettings, DORNEVIA.Seg.Segmentation.RunSettings.Load(outputPath));

            progress?.Report($"Segmentation settings JSON written to {outputPath}");
            // Two messages go out: the output path, then either a no-change notice or the count
            // and semicolon-joined list of changes.
            progress?.Report(changedSettings.Count == 0
                ? "No changes from the template defaults."
                : $"Changed {changedSettings.Count} setting(s): {string.Join("; ", changedSettings)}");

            // The wavelength is reported as wvIdx + 1, and null string settings are reported as
            // empty strings.
            return new HeadlessSegmentationSettingsCreatorResult(
                templatePath,
                outputPath,
                outputJson,
                settings.CropSize.Width,
                settings.MinAreaPixels,
                settings.MaxAreaPixels,
                settings.MaxOverlapAllowed,
                settings.Height_Width_Ratio,
                targetParam.wvIdx + 1,
                objectThreshold,
                settings.Seg_Collar_Pixels,
                settings.Cell_Mask_Wavelength,
                settings.Cell_Mask_Threshold ?? "",
                settings.Spot_Detection_Wavelength,
                settings.Spot_Name ?? "",
                settings.Spot_Min_Area,
                settings.Spot_Max_Area,
                settings.Spot_Detection_Threshold_Raw ?? "",
                settings.UseFillCloseEllipses,
                settings.SaveTypeExtension_NoDot,
                FormatChannelThresholdTokens(settings.Cell_Mask_Channels),
                FormatChannelThresholdTokens(settings.Spot_Channels),
                changedSettings,
                ResolveMinimumForegroundAboveBackground(settings),
                DescribeMaskAdjustment(settings.Seg_Nucleus_Offset, settings.Seg_Nucleus_Units),
                DescribeMaskAdjustment(DORNEVIA.Seg.SegmentationMaskAdjustments.CollarOffset(settings), settings.Seg_Collar_Units));
        }
        finally
        {
            // Runs on success and on failure, and leaves the decoded disk cache disabled whatever
            // its earlier state was.
            HybridCache.DecodedDiskCacheEnabled = false;
            HybridCache.ClearDecodedDiskCache();
        }
    }

    /// <summary>
    /// Builds a Degeneration Index settings file; unlike the segmentation creator it does no
    /// override validation and no cache reset, and it clamps or defaults most numeric values
    /// itself.
    /// </summary>
    public HeadlessDegenerationIndexSettingsCreatorResult CreateDegenerationIndexSettingsJson(
        string settingsJsonPath,
        string outputJsonPath,
        DegenerationIndexSettingsCreatorOptions? options = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var templatePath = ValidateJsonFile(settingsJsonPath, "Degeneration Index settings JSON");
        var templateSettings = DORNEVIA.Seg.Segmentation.RunSettings.Load(templatePath);
        var settings = DORNEVIA.Seg.Segmentation.CreateCropSettings(templateSettings);
        NormalizePreviewCropSettings(settings);

        var displayParams = CloneDisplayParams(templateSettings.WavelengthInfo);
        options ??= new DegenerationIndexSettingsCreatorOptions();

        var cropWidth = Math.Max(1, options.CropWidth ?? settings.CropSize.Width);
        var cropHeight = options.CropWidth.HasValue
            ? cropWidth
            : Math.Max(1, settings.CropSize.Height);
        settings.CropSize = new FIVE.Geometry.Size(cropWidth, cropHeight);
        // Min area is the option, else a positive template value, else
        // DefaultSegmentationPreviewMinArea, floored at 1.
        settings.MinAreaPixels = Math.Max(1, options.MinArea ?? (settings.MinAreaPixels > 0 ? settings.MinAreaPixels : DefaultSegmentationPreviewMinArea));
        // Max area is never below min area; for example min 500 with a max option of 200 gives
        // 500.
        settings.MaxAreaPixels = Math.Max(settings.MinAreaPixels, options.MaxArea ?? (settings.MaxAreaPixels > 0 ? settings.MaxAreaPixels : DefaultSegmentationPreviewMaxArea));
        // A template value of 0 or less becomes 0.99 before clamping; a template value of 1.4 is
        // positive, so it is kept and then clamped to 1.0.
        settings.MaxOverlapAllowed = (float)Math.Clamp(options.MaxOverlap ?? (settings.MaxOverlapAllowed > 0 ? settings.MaxOverlapAllowed : 0.99), 0.0, 1.0);

        // Also marks this wavelength as the only Degeneration Index target and clears object
        // analysis on every listed parameter.
        var targetParam = ResolveDegenerationIndexParam(displayParams, options.DiWavelength);
        var diThreshold = NormalizePreviewThresholdOverride(options.DiThreshold)
            ?? NormalizePreviewThresholdOverride(targetParam.Threshold_Raw)
            ?? "90";
        // _parsed is cleared together with the raw threshold, as ResolveDegenerationIndexParam
        // does whenever it rewrites Threshold_Raw.
        targetParam.Threshold_Raw = diThreshold;
        targetParam._parsed = false;

        // Each DI value is the option, else a positive template value, else a fixed default (0.3,
        // 5000, 0.4, 64); for example a template slice modulus of 0 with no option gives 64.
        // Bounding area and slice modulus are floored at 1.
        var fragmentedCompactness = options.FragmentedCompactnessThresh ?? (settings.DI_Fragmented_CompactnessThresh > 0 ? settings.DI_Fragmented_CompactnessThresh : 0.3);
        var maxBounding = Math.Max(1, options.MaxAreaBounding ?? (settings.DI_Max_Area_Bounding > 0 ? settings.DI_Max_Area_Bounding : 5000));
        var minPerimeterDensity = options.MinPerimeterDensity ?? (settings.DI_MinPerimeterDensity > 0 ? settings.DI_MinPerimeterDensity : 0.4);
        var sliceModulus = Math.Max(1, options.SliceModulusFactorPreBin ?? (settings.DI_Slice_ModulusFactor_PreBin > 0 ? settings.DI_Slice_ModulusFactor_PreBin : 64));

        settings.DI_Fragmented_CompactnessThresh = fragmentedCompactness;
        settings.DI_Max_Area_Bounding = maxBounding;
        settings.DI_MinPerimeterDensity = minPerimeterDensity;
        settings.DI_Slice_ModulusFactor_PreBin = sliceModulus;
        // Must run before the argument dictionary below, which reads the debris, particle and
        // other DI fields from settings after this call.
        ApplyDegenerationIndexSourceOptions(settings, displayParams, options);
        // Without an option the template's extension is used, and either way the value goes
        // through NormalizePreviewOutputFormat.
        settings.SaveTypeExtension_NoDot = NormalizePreviewOutputFormat(options.OutputFormat ?? settings.SaveTypeExtension_NoDot);

        // Invariant culture keeps decimals with a dot, so 0.3 is written as "0.3" on any machine
        // locale.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // Keys match case-insensitively, and nullable settings with no value are written as empty
        // strings.
        var advancedArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DI_Fragmented_CompactnessThresh"] = fragmentedCompactness.ToString(culture),
            ["DI_Max_Area_Bounding"] = maxBounding.ToString(culture),
            ["DI_MinPerimeterDensity"] = minPerimeterDensity.ToString(culture),
            ["DI_Slice_ModulusFactor_PreBin"] = sliceModulus.ToString(culture),
            ["DI_Remove_Debris"] = settings.DI_Remove_Debris.ToString(culture),
            ["DI_Debris_Wavelength"] = settings.DI_Debris_Wavelength.ToString(culture),
            ["DI_Filter_Particles"] = settings.DI_Filter_Particles?.ToString(culture) ?? "",
            ["DI_Particle_Max_Pixels"] = settings.DI_Particle_Max_Pixels.ToString(culture),
            ["DI_Mask_Aggregates"] = settings.DI_Mask_Aggregates.ToString(culture),
            ["DI_Baseline_Start_Timepoint"] = settings.DI_Baseline_Start_Timepoint.ToString(culture),
            ["DI_BinFactor"] = settings.DI_BinFactor?.ToString(culture) ?? "",
            ["DI_Save_Images"] = settings.DI_Save_Images.ToString(culture),
            ["DI_Image_Format"] = settings.DI_Image_Format ?? ""
        };
        // Receives the dictionary after the base DI keys are filled in.
        AddDegenerationIndexAdvancedArgs(advancedArgs, settings, options.AdvancedSettings);

        var outputPath = ResolveDegenerationIndexSettingsCreatorOutputPath(outputJsonPath);
        SaveSuggestedSegmentationSettings(templateSettings, settings, displayParams, outputPath, null, advancedArgs);
        var outputJson = File.ReadAllText(outputPath);
        // Compares the template with the reloaded output file, so only values that were actually
        // persisted count as changes.
        var changedSettings = BuildChangedSettingsSummary(templateSettings, DORNEVIA.Seg.Segmentation.RunSettings.Load(outputPath));

        progress?.Report($"Degeneration Index settings JSON written to {outputPath}");
        progress?.Report(changedSettings.Count == 0
            ? "No changes from the template defaults."
            : $"Changed {changedSettings.Count} setting(s): {string.Join("; ", changedSettings)}");

        return new HeadlessDegenerationIndexSettingsCreatorResult(
            templatePath,
            outputPath,
            outputJson,
            settings.CropSize.Width,
            settings.MinAreaPixels,
            settings.MaxAreaPixels,
            settings.MaxOverlapAllowed,
            targetParam.wvIdx + 1,
            diThreshold,
            fragmentedCompactness,
            maxBounding,
            minPerimeterDensity,
            sliceModulus,
            settings.SaveTypeExtension_NoDot,
            changedSettings);
    }

    /// <summary>
    /// Chooses the Degeneration Index wavelength in this order: the requested wavelength, adding it
    /// if absent; the first parameter already flagged DI_Analysis; the first Active one; the first
    /// in the list; and failing all those a new wvIdx 0 entry. It then flags only the chosen one
    /// for DI analysis and repairs its brightness, color and threshold.
    /// </summary>
    private static FIVE.VelveRia.wvDisplayParam ResolveDegenerationIndexParam(FIVE.VelveRia.wvDisplayParams displayParams, int? displayWavelength)
    {
        FIVE.VelveRia.wvDisplayParam? target = null;
        if (displayWavelength.HasValue)
        {
            // The caller's wavelength number is converted to the internal index that wvIdx holds
            // before the lookup.
            var wavelength = ToInternalWavelength(displayWavelength.Value, nameof(displayWavelength));
            target = displayParams.List.FirstOrDefault(p => p.wvIdx == wavelength);
            if (target == null)
            {
                // A requested wavelength that is missing gets a new entry with default display
                // values, added to displayParams so it is saved with the rest.
                target = new FIVE.VelveRia.wvDisplayParam
                {
                    wvIdx = wavelength,
                    Brightness = 2f,
                    Color = "FFFFFF",
                    Threshold_Raw = "90"
                };
                displayParams.Add(target);
            }
        }

        target ??= displayParams.List.FirstOrDefault(p => p.DI_Analysis)
            ?? displayParams.List.FirstOrDefault(p => p.Active)
            ?? displayParams.List.FirstOrDefault();
        if (target == null)
        {
            target = new FIVE.VelveRia.wvDisplayParam
            {
                wvIdx = 0,
                Active = true,
                Brightness = 2f,
                Color = "FFFFFF",
                Threshold_Raw = "90"
            };
            displayParams.Add(target);
        }

        // Null entries are skipped; every other parameter loses ObjectAnalysis, and all but the
        // target lose DI_Analysis.
        foreach (var param in displayParams.List)
        {
            if (param == null)
            {
                continue;
            }

            param.ObjectAnalysis = false;
            if (!ReferenceEquals(param, target))
            {
                param.DI_Analysis = false;
            }
        }

        target.Active = true;
        target.DI_Analysis = true;
        target.ObjectAnalysis = false;
        if (target.Brightness <= 0)
        {
            target.Brightness = 2f;
        }
        if (string.IsNullOrWhiteSpace(target.Color))
        {
            target.Color = "FFFFFF";
        }
        // A blank threshold, or one that normalizes to 0 or less, is reset to "90" and its parsed
        // state cleared.
        if (string.IsNullOrWhiteSpace(target.Threshold_Raw) || NormalizeThreshold(target.Threshold) <= 0)
        {
            target.Threshold_Raw = "90";
            target._parsed = false;
        }

        return target;
    }

    /// <summary>
    /// A blank path yields a timestamped file in a temp folder (a fixed folder on Windows, the
    /// system temp path elsewhere). A path ending in .json is used as the file, creating its parent
    /// folder. Any other path is treated as a folder, so "out/run" becomes
    /// out/run/DegenerationIndexSettings_yyyyMMdd_HHmmss.json.
    /// </summary>
    private static string ResolveDegenerationIndexSettingsCreatorOutputPath(string outputJsonPath)
    {
        var output = outputJsonPath?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(output))
        {
            var generatedDirectory = OperatingSystem.IsWindows()
                ? @"C:\Temp\FiveAvaloniaDegenerationIndexSettings"
                : Path.Combine(Path.GetTempPath(), "FiveAvaloniaDegenerationIndexSettings");
            Directory.CreateDirectory(generatedDirectory);
            return Path.Combine(generatedDirectory, "DegenerationIndexSettings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
        }

        output = Path.GetFullPath(output);
        if (Path.GetExtension(output).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            // GetDirectoryName returns null for a root path, in which case the current directory
            // is created instead, which already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(output) ?? Environment.CurrentDirectory);
            return output;
        }

        Directory.CreateDirectory(output);
        return Path.Combine(output, "DegenerationIndexSettings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
    }

    /// <summary>
    /// The settings path is validated and the folders loaded on the calling thread, so those errors
    /// are thrown directly by this method rather than through the returned task.
    /// </summary>
    public Task<HeadlessDegenerationIndexPreviewResult> PreviewDegenerationIndexAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        string? outputRootOverride = null,
        int? diWavelengthOverride = null,
        string? diThresholdOverride = null,
        int? cropWidthOverride = null,
        int? minAreaOverride = null,
        int? maxAreaOverride = null,
        double? maxOverlapOverride = null,
        double? compactnessOverride = null,
        int? maxBoundingOverride = null,
        double? minPerimeterDensityOverride = null,
        int? sliceModulusOverride = null,
        string? preferredFieldOverride = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool? debrisRemovalSeg = null,
        bool? filterParticles = null,
        WavelengthDisplayOptions? wavelengthDisplay = null,
        DegenerationIndexAdvancedSettingsOptions? advancedSettings = null,
        int? debrisWavelength = null)
    {
        var settingsPath = ValidateJsonFile(settingsJsonPath, "Degeneration Index preview settings JSON");
        var folders = LoadMetadataFolders(folderPaths);

        // Because the token is also passed to Task.Run, a token cancelled before the task starts
        // cancels it without running the body, so the finally block below does not run in that
        // case.
        return Task.Run(() =>
        {
            try
            {
                var results = new List<HeadlessDegenerationIndexPreviewFolderResult>(folders.Count);
                // Folders are processed one after another, with a cancellation check before each
                // folder.
                for (var index = 0; index < folders.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var folder = folders[index];
                    // A folder with no full path is labeled by its one-based position, such as
                    // "Folder 2".
                    var plateId = DerivePlateId(folder.FullPath ?? $"Folder {index + 1}");
                    progress?.Report($"[{index + 1}/{folders.Count}] Building Degeneration Index preview for {plateId}...");
                    // The options record carries only the advanced, debris, particle and
                    // wavelength-display settings; the other overrides are passed as separate
                    // arguments.
                    results.Add(BuildDegenerationIndexPreview(
                        folder,
                        settingsPath,
                        outputRootOverride,
                        diWavelengthOverride,
                        diThresholdOverride,
                        cropWidthOverride,
                        minAreaOverride,
                        maxAreaOverride,
                        maxOverlapOverride,
                        compactnessOverride,
                        maxBoundingOverride,
                        minPerimeterDensityOverride,
                        sliceModulusOverride,
                        preferredFieldOverride,
                        progress,
                        cancellationToken,
                        new DegenerationIndexSettingsCreatorOptions(AdvancedSettings: advancedSettings, DebrisRemovalSeg: debrisRemovalSeg,
                            FilterParticles: filterParticles, WavelengthDisplay: wavelengthDisplay, DebrisWavelength: debrisWavelength)));
                }

                return new HeadlessDegenerationIndexPreviewResult(results.Count, results);
            }
            finally
            {
                // Runs after every folder is done, and also when a folder throws or cancellation
                // interrupts the loop.
                HybridCache.DecodedDiskCacheEnabled = false;
                HybridCache.ClearDecodedDiskCache();
            }
        }, cancellationToken);
    }
}
