using System.IO;
using System.Text.Json;
using FIVE.VelveRia.TimeRegions;

namespace FiveAvalonia.Services;

/// <summary>
/// The ROI-definition file from which the FIVE CLI (datasetBuildercs2_flatglass.run_rois) reproduces the
/// ROIs deterministically across a timelapse - pinocchio's AddOn_TimePoint_Definition. It carries the
/// regions (in an earliest-acquired reference timepoint's pixels), the class names, the collar percent
/// and the image-processing settings (folders are recorded by well label and acquisition order, not
/// absolute paths) that the CLI reads
/// - the schema shared with ORCA's TimeRegionSet so the consolidated region store can label ROIs from it
/// later, without the FAITH Live fields (pinocchio's zoom / stack position) that are meaningless for a
/// pre-recorded folder.
/// </summary>
public sealed class TimePointDefinition
{
    public List<TimeRegion> Regions { get; } = new();
    public List<string> Classes { get; } = TimeRegionClasses.Build();
    // Object-size limits carried into the .run_rois CLI so its object generator discards the same
    // specks FIVE Live filters; default = none.
    public TimeRegionSizeLimits SizeLimits { get; set; } = new();

    // The bottom-of-raft percentage for the ROI CLI's collar detection (between 0 and 20).
    // Old files without a percentage read back as the default.
    public double CollarPercent { get; set; }

    // The ImageProcessing JSON (a .json.txt CPSettings array) carrying FIVE's preprocessing + brightfield
    // zstacks settings (background / focus / outlier-weight and more), handed to the ROI CLI as
    // --settings-json for exact reproduction. Unless rooted, it is relative to the folder of the definition
    // file. Null = the CLI's defaults.
    public string? SettingsJson { get; set; }

    // The plate folder whose acquired images pinned the ROIs: the frame source for the ROI CLI's
    // stack-projection parity with FIVE.exe (--plate-folder) - the stack-anchored wells project the acquired
    // zstacks, so saved ROIs must be drawn on that same projection. Null = the regions are computed on a
    // flat acquisition.
    public string? PlateFolder { get; set; }

    // Alignment between time-lapse acquisitions. Saved in the same ROI_Metadata.json so the
    // definition artifact remains the one reproducible CLI input.
    public TimeRegionDriftOptions Drift { get; set; } = new();

    public static TimePointDefinition Load(string path)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        if (!json.RootElement.TryGetProperty("Regions", out var regions) ||
            regions.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("ROI definition needs a Regions array (a saved ROI_Metadata.json is also accepted).");
        }
        // Validate every region's shape before trusting the file as reproducibility metadata.
        foreach (var entry in regions.EnumerateArray())
        {
            string? shape = entry.TryGetProperty("Shape", out var shapeElement) ? shapeElement.GetString() : null;
            // "NGon" is accepted by name even if TimeRegionShape has no such member; IsDefined
            // also rejects numeric strings like "42" that Enum.TryParse would otherwise accept.
            if (!string.Equals(shape, "NGon", StringComparison.OrdinalIgnoreCase) &&
                (!Enum.TryParse<TimeRegionShape>(shape, ignoreCase: true, out var parsedShape) || !Enum.IsDefined(parsedShape)))
                throw new InvalidDataException("Every ROI needs a recognized Shape.");
        }

        var definition = new TimePointDefinition
        {
            CollarPercent = TimeRegionExport.ReadCollarPercent(path),
            SizeLimits = TimeRegionExport.ReadSizeLimits(path),
            Drift = TimeRegionExport.ReadDriftOptions(path) ?? new TimeRegionDriftOptions()
        };
        definition.SettingsJson = json.RootElement.TryGetProperty("SettingsJson", out var settingsJson) ? settingsJson.GetString() : null;
        definition.PlateFolder = json.RootElement.TryGetProperty("PlateFolder", out var plateFolder) ? plateFolder.GetString() : null;
        definition.Regions.AddRange(TimeRegionExport.ReadRegions(path));
        foreach (var name in TimeRegionExport.ReadClasses(path))
            TimeRegionClasses.GetOrAdd(definition.Classes, name);
        // An explicit Collar.Percent overrides the value from ReadCollarPercent; a file without it
        // keeps that value, which Validate then checks against 0-20.
        if (json.RootElement.TryGetProperty("Collar", out var collar) &&
            collar.ValueKind == JsonValueKind.Object && collar.TryGetProperty("Percent", out var percent))
        {
            definition.CollarPercent = percent.GetDouble();
        }
        // Drift is read after the TimeRegionExport defaults, so any field present here overrides
        // them; absent fields keep whatever ReadDriftOptions returned.
        if (json.RootElement.TryGetProperty("Drift", out var drift) &&
            drift.ValueKind == JsonValueKind.Object)
        {
            if (drift.TryGetProperty("Followed", out var followed))
                definition.Drift.Enabled = followed.GetBoolean();
            if (drift.TryGetProperty("EveryTimepoints", out var every))
                definition.Drift.EveryTimepoints = every.GetInt32();
            if (drift.TryGetProperty("Scope", out var scope))
            {
                // GetString throws if Scope is not a JSON string; an unknown name or undefined
                // number fails with InvalidDataException.
                if (!Enum.TryParse<TimeRegionDriftScope>(scope.GetString(), ignoreCase: true, out var parsedScope) ||
                    !Enum.IsDefined(parsedScope))
                    throw new InvalidDataException("Unknown drift scope in the ROI definition.");
                definition.Drift.Scope = parsedScope;
            }
            if (drift.TryGetProperty("Model", out var model))
            {
                if (!Enum.TryParse<TimeRegionDriftModel>(model.GetString(), ignoreCase: true, out var parsedModel) ||
                    !Enum.IsDefined(parsedModel))
                    throw new InvalidDataException("Unknown drift model in the ROI definition.");
                definition.Drift.Model = parsedModel;
            }
            if (drift.TryGetProperty("MatchDistancePixels", out var searchRadius))
                definition.Drift.MatchDistancePixels = searchRadius.GetDouble();
            if (drift.TryGetProperty("MaxObjectCorrectionPixels", out var maxCorrection))
                definition.Drift.MaxObjectCorrectionPixels = maxCorrection.GetDouble();
        }

        // ReadRegions can return fewer entries than the raw array holds; a count mismatch rejects
        // the whole file rather than importing a partial set.
        if (definition.Regions.Count != regions.GetArrayLength())
            throw new InvalidDataException("A region has incomplete vertices; no regions were imported.");

        // A relative SettingsJson is resolved against the definition file's own folder, not the
        // working directory. For example, "cp.json.txt" beside /data/a/ROI_Metadata.json becomes
        // /data/a/cp.json.txt.
        if (!string.IsNullOrWhiteSpace(definition.SettingsJson) && !Path.IsPathRooted(definition.SettingsJson))
            definition.SettingsJson = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, definition.SettingsJson));

        // Validate runs last so that the merged values, after all overrides and path resolution,
        // are what gets checked.
        definition.Validate();
        return definition;
    }

    public void Validate()
    {
        SizeLimits.Validate();
        if (!double.IsFinite(CollarPercent) || CollarPercent < 0 || CollarPercent > 20)
            throw new ArgumentException("CollarPercent must be between 0 and 20.");
        int every = Drift.EveryTimepoints;
        // EveryTimepoints is checked even when drift is disabled, so it must stay between 1 and
        // 10000.
        if (every is < 1 or > 10000
            || !Enum.IsDefined(Drift.Scope) || !Enum.IsDefined(Drift.Model))
            throw new ArgumentException("Invalid drift sampling, scope or model.");
        if (!double.IsFinite(Drift.MatchDistancePixels) || Drift.MatchDistancePixels < 0
            || !double.IsFinite(Drift.MaxObjectCorrectionPixels) || Drift.MaxObjectCorrectionPixels < 0)
            throw new ArgumentException("Drift distances must be finite and nonnegative.");

        var ids = new HashSet<int>();
        foreach (var region in Regions)
        {
            // Ids must be positive and unique across all regions, not just within a well or FOV.
            if (region.Id < 1 || !ids.Add(region.Id)) throw new InvalidDataException("Every ROI needs a unique positive Id.");
            // Zero widths and heights pass; only negative values are rejected.
            if (string.IsNullOrWhiteSpace(region.WellLabel) || region.Fov < 0 || region.ImageWidth < 0 || region.ImageHeight < 0 ||
                region.Vertices.Count < TimeRegionGeometry.MinimumPoints(region.Shape))
                throw new InvalidDataException($"ROI {region.Id} has invalid field or geometry information.");
            foreach (var point in region.Vertices)
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) throw new InvalidDataException($"ROI {region.Id} contains a non-finite coordinate.");
        }
    }

    public void Save(string path)
    {
        // Save validates first, so an invalid definition never overwrites an existing file.
        Validate();

        var regions = new List<object>();
        foreach (var region in Regions)
        {
            var vertices = new List<double[]>();
            foreach (var vertex in region.Vertices) vertices.Add(new[] { vertex.X, vertex.Y });
            regions.Add(new
            {
                region.Id, region.Name, Label = region.Name, region.Class, Shape = region.Shape.ToString(),
                Well = region.WellLabel, region.Fov, region.ImageWidth, region.ImageHeight, Vertices = vertices,
                region.GeneratedOutline
            });
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            PlateFolder, SettingsJson,
            Classes = TimeRegionClasses.Build(Classes, Regions),
            MaskFinding = SizeLimits,
            FrameMetadata = "Full-resolution image pixels at the earliest acquired timepoint of each field. "
                + "Fov is zero-based metadata FOV; wavelength inputs are one-based. "
                + "No correspondence between different FOVs is assumed.",
            Collar = new { Percent = CollarPercent, DisplayOnly = true },
            Drift = Drift.Enabled ? new
            {
                Followed = true,
                EveryTimepoints = Drift.EveryTimepoints,
                Scope = Drift.Scope.ToString(),
                Model = Drift.Model.ToString(),
                MatchDistancePixels = Drift.MatchDistancePixels,
                MaxObjectCorrectionPixels = Drift.MaxObjectCorrectionPixels
            } : null,
            Regions = regions
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
