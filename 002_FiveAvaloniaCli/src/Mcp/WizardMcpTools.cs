/*
 * Exposes headless wizard steps as Model Context Protocol tools, each returning JSON. Every tool
 * method normalizes its folder and settings arguments through the private path helpers, writing
 * any inline JSON to a temp file first. It then hands everything to the injected
 * HeadlessToolRunner, or to the injected session store for raw image-folder metadata, and passes
 * the returned object to BuildResult. BuildResult serializes the command label, collected progress
 * messages and result into one indented JSON text block. It then searches that JSON for
 * displayImage fields and appends up to eight of the referenced files as inline image blocks. The
 * class itself holds only the two injected services and the shared serializer options.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using FiveAvalonia.Services;
using FIVE.VelveRia;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace FiveAvalonia.Cli.Mcp;

/// <summary>
/// MCP tools that expose each headless wizard step as its own tool, so an agent can drive a
/// wizard exactly the way the GUI walks through it: run a step, inspect the answers it
/// returns, then decide the next step. Each step here is a separate, JSON-returning call.
/// </summary>
[McpServerToolType]
public sealed class WizardMcpTools(HeadlessToolRunner runner, ImageFolderMetadataWizardSessionStore imageFolderMetadataSessions)
{
    /// <summary>
    /// Shared by every BuildResult call. No naming policy is set, so properties keep their C#
    /// casing: the envelope's lowercase names and the result types' own names. Null-valued
    /// properties are omitted, so an unset member of a result does not appear in the tool text at
    /// all. WriteIndented makes the text block multi-line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Primary-constructor parameters are copied into readonly fields. Every tool call on this
    /// instance goes through the same runner and session store.
    /// </summary>
    private readonly HeadlessToolRunner _runner = runner;
    /// <summary>
    /// Preview and create both pass the caller's sessionId to this store, so anything carried from
    /// one metadata call to the next is held there, not in this class.
    /// </summary>
    private readonly ImageFolderMetadataWizardSessionStore _imageFolderMetadataSessions = imageFolderMetadataSessions;

    /// <summary>
    /// Montages larger than this are skipped as inline images (they are still linked by path
    /// in the JSON), keeping the tool result well under a model context window.
    /// </summary>
    private const long MaxInlineImageBytes = 18 * 1024 * 1024;

    /// <summary>
    /// Single-op entry for the wavelength wizard. The op spec arrives as inline JSON text, and the
    /// runner receives a temp-file path instead of the text. The Description strings are what the
    /// client sees as tool and parameter help, so a change to the flow must be mirrored there.
    /// </summary>
    [McpServerTool(Name = "wavelength_settings_op")]
    [Description("Wavelength settings wizard (create-wavelength-settings). Runs ONE op against a plate/timepoint folder of raw .tif files and returns its JSON plus an inline montage. FLOW (do in order — the analyze result also returns this as nextSteps): (1) 'analyze' (default) auto-levels every channel and picks a representative FOV, then STOP and have the user confirm the leveling looks right BEFORE anything else — re-level a channel with op 'montage' at adjusted gain/black, or view another FOV by re-running 'analyze' (set exclude=[fields already shown] for the next-best, or well+fov for a specific field). (2) 'colorize' tints each channel by its chosen colour for review. (3) 'composite' renders colour composites across the compositeFields. (4) 'write' saves WavelengthSettings.XML once the user approves. Do NOT skip the leveling-confirmation step, and ALWAYS ask the user which wavelengths are ACTIVE before any composite or write (never assume all are active). Note: 'gain' is a display-stretch divisor (higher = brighter), not camera gain, and is never negative. Each channel also accepts invert=true/false for inversion AFTER leveling; use it consistently in montage/colorize/composite/write. Confirm polarity before detection tuning.")]
    public CallToolResult WavelengthSettingsOp(
        [Description("Plate or timepoint folder containing the raw .tif files, e.g. K:\\NRP\\FIW107P10")]
        string imageFolder,
        [Description("Inline op-spec JSON (WavelengthOpSpec). Omit for the default 'analyze' op. For analyze, set \"exclude\":[{\"well\":\"B02\",\"fov\":1}] to advance to the next-best FOV, or \"well\"+\"fov\" to level a specific FOV. For colorize/composite/montage, set the field plus a channels array (channel colour is \"hex\", not a name), e.g. {\"op\":\"composite\",\"fields\":[{\"well\":\"B-2\",\"fov\":1}],\"channels\":[{\"wv\":1,\"gain\":2.0,\"black\":40,\"hex\":\"00FFFF\",\"active\":true}]}")]
        string? opSpecJson = null,
        [Description("Output folder for montages/XML. Defaults to a temp folder if omitted.")]
        string? outputFolder = null,
        CancellationToken cancellationToken = default)
    {
        // A fresh collector per call, so progress from one tool call never shows up in another
        // call's envelope.
        var progress = new ListProgress();
        // The default folder comes from the raw imageFolder text, before FullPath. For example,
        // '/data/Plate01/' yields <temp>/FiveAvaloniaMcp/wavelength/Plate01. An explicit
        // outputFolder is fully resolved instead.
        var output = ResolveOutputFolder(outputFolder, "wavelength", imageFolder);
        // Null when opSpecJson is blank or whitespace, and the runner then receives a null spec
        // path. Otherwise the JSON lands unparsed in a uniquely named temp file, so malformed JSON
        // is not detected at this point.
        var opSpec = WriteInlineToTemp(opSpecJson, "wavelength-op", ".json");
        // A synchronous call. Only the image folder is normalized here; the spec and output paths
        // are already full paths from the helpers above.
        var result = _runner.RunWavelengthOp(FullPath(imageFolder), opSpec, output, progress, cancellationToken);
        // The envelope's command field carries the kebab-case command name, not the snake_case
        // tool name.
        return BuildResult("create-wavelength-settings", result, progress);
    }

    /// <summary>
    /// A pass-through preview: each optional tool argument becomes an ...Override or same-named
    /// argument of PreviewSegmentationAsync, and a null argument is forwarded as null. Only the
    /// folder, the settings source and the two model paths are path-normalized. Threshold strings
    /// such as '90/10', the preview field and the option objects reach the runner exactly as typed.
    /// </summary>
    [McpServerTool(Name = "segmentation_preview")]
    [Description("Segmentation preview wizard (segmentation-preview). First checks wavelength visibility: readable XML and at least 1% of pixels strictly above 15/255 in a sampled field for the segmentation channel, with usable contrast and no near-total white clipping. Checks XML and effective settings JSON levels; no automatic normalization. Failed checks require reviewing wavelength levels or choosing a populated previewField; show optional-channel warnings to the user. Builds the review packet: representative field, object/cell-mask/collar comparisons and unbinned per-row spot comparisons (returned inline), and the ordered questions to ask the user. FIRST confirm Invert Pixels from the first question; re-preview any polarity change. Then show DisplayImage (also Images.AlgorithmComparisonPath): five images on the same field, Traditional at thresholds 80/90/100/110 and ONE automatic Adaptive result, all with splitting off. Ask for ONE image choice: Traditional sets segmentationMode plus objectThreshold together; Adaptive sets segmentationMode=Adaptive. Do not ask another threshold question. Re-run with the accepted choice, show Images.SegmentationModeComparisonPath (the selected Algorithm's four splitting methods), then ask splittingAlgorithm (None, ShapeWatershed, LegacyDense, or IntensityWatershed). Suggest Shape Watershed for new wizard setups; preserve loaded choices, including None. Re-run with the chosen splitter before continuing the remaining questions. Neural Network remains available on request with its model, metadata and separate preview. Adaptive asks whether to keep Bounding Box Size, pixel Min/Max Area and Height/Width Ratio defaults; Minimum Threshold (8) and Padding Budget (0.25) are Advanced, not routine tuning questions. Adaptive also renders its optional Multi-Level (off by default) on and off on the representative field, as a whole-field image and a zoomed one with object counts, and asks whether to turn it on (suggested at about 20X when it finds noticeably more nuclei; show both images first). Offer Background Subtraction only if the user asks for it, then re-run with adaptiveBackground (a radius in segmentation-grid pixels) to show it on the same field. Minimum Floor (%) is Advanced. Skip fixed sensitivity/background and Fill/Close questions for Adaptive. Re-run with previewField to score a different Well/FOV. Feed the accepted answers to segmentation_settings_create. Ask about Extended after the cell mask, then use segmentation_spot_preview for each row's Bounding Off/On, then background and ThresholdScale choices on automatic spot rows. RawCounts=true is the compatibility flag: Puncta uses raw + reshape; Mito uses leveled masks. Automatic rows have no separate SpotMinAbove or growth controls; only older display-level rows tune MinAbove and growth. Wavelengths are user-facing 1-8; use 0/NONE to disable cell-mask or spots. Thresholds are presented Incarta-style as 'Sensitivity N T(threshold/255)' (higher Sensitivity = lower threshold); pass the raw threshold from inside T(.../255) to objectThreshold/cellMaskThreshold/spotThreshold. CRITICAL — this is a HUMAN-IN-THE-LOOP wizard for a delicate, domain-expert decision: present the 'questions' to the user ONE AT A TIME, IN ORDER, show the crop/montage linked in each, and WAIT for the user's answer before moving on. NEVER skip, batch, condense, or auto-answer a question from its suggested value — suggested values are starting points, not decisions. Do NOT infer answers to save the user steps; the user must visually confirm every gate.")]
    public async Task<CallToolResult> SegmentationPreview(
        [Description("Plate folder, e.g. K:\\NRP\\FIW107P10")]
        string folder,
        [Description("Path to a Segmentation settings JSON (the checked-in example or a prior suggested-settings.json).")]
        string? settingsJson = null,
        [Description("Inline Segmentation settings JSON content (used instead of settingsJson if provided).")]
        string? settingsJsonInline = null,
        [Description("Output folder for the preview packet. Defaults to a temp folder if omitted.")]
        string? outputFolder = null,
        [Description("Object threshold, e.g. '67.2', '90', or '90/10' (the /N suffix is local background subtraction). Fractional values retain 16-bit precision.")]
        string? objectThreshold = null,
        [Description("Object/segmentation wavelength, user-facing 1-8.")]
        int? objectWavelength = null,
        [Description("Crop box width in px (default 320).")]
        int? cropWidth = null,
        [Description("Min object area in px (default 100).")]
        int? minArea = null,
        [Description("Max object area in px (default 2000).")]
        int? maxArea = null,
        [Description("Max overlap fraction 0..1 (default 0.99 = keep almost all objects; lower it to split heavily-overlapping ones).")]
        double? maxOverlap = null,
        [Description("Max height/width ratio 0..1 (e.g. 0.25 rejects objects more elongated than 4:1).")]
        double? maxHeightWidthRatio = null,
        [Description("Legacy signed segmentation-grid pixels: negative contracts, zero is Off, positive expands. Use collarAdjustment for explicit operation, fractional amounts, µm or %. Do not supply both.")]
        int? collarPixels = null,
        [Description("Cell-mask wavelength 1-8, or 0/NONE to disable; it may match the object wavelength.")]
        int? cellMaskWavelength = null,
        [Description("Cell-mask threshold, optionally with local-background radius, e.g. 80, 80/12, or 90/10.")]
        string? cellMaskThreshold = null,
        [Description("Non-negative brightness margin above local background; fractional values are supported. Omit to preserve the template/default AUTO behavior max(0, threshold - 75). Value 0 is allowed but may create noisy masks.")]
        float? minimumForegroundAboveBackground = null,
        [Description("Spot wavelength 1-8, or 0/NONE to disable; it may match the object or cell-mask wavelength.")]
        int? spotWavelength = null,
        [Description("Spot feature name, e.g. 'Mito'.")]
        string? spotName = null,
        [Description("Spot min area in spot-map pixels (new rows default to 2).")]
        int? spotMinArea = null,
        [Description("Spot max area in spot-map pixels (new automatic rows default to 3200, display-level rows to 200; 50 at bin 2 corresponds to 200 at bin 1).")]
        int? spotMaxArea = null,
        [Description("Spot threshold for a display-level row, e.g. '10/2+8' for fine+broad subtraction. Omit it for a new automatic row; Puncta background follows the plate (2+8 at 40x, 4+16 at 20x), while Mito defaults to 4+16 at both resolutions.")]
        string? spotThreshold = null,
        [Description("Optional ONNX segmentation-model path. Supply together with segmentationModelMetadata; use model_conversion first for PT/PTH/Keras/H5 files.")]
        string? segmentationModel = null,
        [Description("Optional metadata JSON path for segmentationModel.")]
        string? segmentationModelMetadata = null,
        [Description("Score thresholds on a specific field instead of the auto-selected one, e.g. 'B05/3'.")]
        string? previewField = null,
        [Description("Object algorithm: Traditional, Adaptive, or Neural Network; then choose splittingAlgorithm (None, ShapeWatershed, LegacyDense, or IntensityWatershed). OTSU remains an alias for Adaptive.")]
        string? segmentationMode = null,
        [Description("Adaptive only, and only when the user asks for it: Background Subtraction radius in segmentation-grid pixels (like Core's BS). Adds panels with it to the Multi-Level comparison so the user can judge it on the same field.")]
        int? adaptiveBackground = null,
        [Description("Independent splitting: None, ShapeWatershed (new wizard default), LegacyDenseIntensity, or HybridWatershed. The wizard compares all four on the selected Algorithm. Omit to preserve the template. Older LegacyDense/IntensityWatershed names remain accepted; HYBRID remains a legacy segmentationMode alias for Dense + Neural.")]
        string? splittingAlgorithm = null,
        CancellationToken cancellationToken = default,
        [Description("Nucleus mask adjustment: Operation Off/Expand/Contract, non-negative Amount, Units Pixels/µm/%. Applied after detection and before Collar. Pixels use the segmentation grid; µm needs calibration; % uses equivalent radius. Omit to preserve the template.")]
        SegmentationMaskAdjustmentOptions? nucleusAdjustment = null,
        [Description("Collar adjustment: Operation Off/Expand/Contract, non-negative Amount, Units Pixels/µm/%. Expand is an outer ring; Contract moves an inner rim out of the primary mask. % uses the adjusted nucleus's equivalent radius. Omit to preserve; cannot combine with collarPixels.")]
        SegmentationMaskAdjustmentOptions? collarAdjustment = null,
        [Description("Display overrides shared with GUI: InvertedWavelengths is a 1-based list/range, All or None; omit to preserve. WavelengthSettingsXml imports reviewed gain/black/color/inversion without changing thresholds, clipping or analysis roles.")]
        WavelengthDisplayOptions? wavelengthDisplay = null,
        [Description("Accepted Advanced overrides; preview and saved JSON use the same values. Omit to preserve the source.")]
        SegmentationAdvancedSettingsOptions? advancedSettings = null,
        bool? fillCloseEllipses = null)
    {
        // One collector per preview call; its messages are serialized only after the awaited run
        // returns.
        var progress = new ListProgress();
        // Inline settings win when both settingsJson and settingsJsonInline are given. Supplying
        // neither throws ArgumentException before the runner is called.
        var settings = ResolveSettings(settingsJson, settingsJsonInline, "segmentation");
        // Defaults to <temp>/FiveAvaloniaMcp/segmentation-preview/<folder leaf>, so repeated
        // previews of one plate without outputFolder write into the same folder.
        var output = ResolveOutputFolder(outputFolder, "segmentation-preview", folder);
        // The folder goes in as a one-element collection expression because this runner parameter
        // takes a collection of folders. ConfigureAwait(false) lets the continuation resume on any
        // thread; BuildResult uses no context-bound state.
        var result = await _runner
            .PreviewSegmentationAsync(
                [FullPath(folder)],
                settings,
                output,
                objectThresholdOverride: objectThreshold,
                objectWavelengthOverride: objectWavelength,
                cropWidthOverride: cropWidth,
                minAreaOverride: minArea,
                maxAreaOverride: maxArea,
                maxOverlapOverride: maxOverlap,
                maxHeightWidthRatioOverride: maxHeightWidthRatio,
                collarPixelsOverride: collarPixels,
                cellMaskWavelengthOverride: cellMaskWavelength,
                cellMaskThresholdOverride: cellMaskThreshold,
                minimumForegroundAboveBackgroundOverride: minimumForegroundAboveBackground,
                spotWavelengthOverride: spotWavelength,
                spotNameOverride: spotName,
                spotMinAreaOverride: spotMinArea,
                spotMaxAreaOverride: spotMaxArea,
                spotThresholdOverride: spotThreshold,
                segmentationModelOverride: NullablePath(segmentationModel),
                segmentationModelMetadataOverride: NullablePath(segmentationModelMetadata),
                preferredFieldOverride: previewField,
                progress: progress,
                cancellationToken: cancellationToken,
                segmentationModeOverride: segmentationMode,
                adaptiveBackgroundOverride: adaptiveBackground,
                splittingAlgorithmOverride: splittingAlgorithm,
                nucleusAdjustment: nucleusAdjustment,
                collarAdjustment: collarAdjustment,
                wavelengthDisplay: wavelengthDisplay,
                advancedSettings: advancedSettings,
                fillCloseEllipses: fillCloseEllipses)
            .ConfigureAwait(false);
        // Messages reported up to this point are included in the envelope.
        return BuildResult("segmentation-preview", result, progress);
    }

    /// <summary>
    /// All row-level spot choices arrive in one SpotTuningOptions object, which is forwarded to the
    /// runner unchanged; a null options object is forwarded as null.
    /// </summary>
    [McpServerTool(Name = "segmentation_spot_preview")]
    [Description("Continue spot tuning after cell-mask setup. Ask about Extended EARLY, before spot tuning. Shows an unbinned FOV FIRST, then a representative crop from that same FOV, then comparisons with yellow detected seeds, translucent red rejected spots (including outside compartments), and green added growth. NEW ROWS USE AUTOMATIC METHOD SELECTION (RawCounts is the compatibility flag): Puncta uses raw-count detection + reshape at both resolutions, independent of display levels. Mito uses the existing display-leveled masks, optional DoG splitting, and conditional one-pixel tracing at 40x-like resolution. Correctly level the Mito channel first. Ask the user whether each row's spots are Puncta (SpotType Puncta or Mito; never decided from the wavelength); Pixel metadata selects resolution. DenseSpots controls split clumps independently. For automatic rows compare fine+broad backgrounds 1+4, 2+8, 3+10, 4+16, 6+20 (Puncta default 4+16 at 20x, 2+8 at 40x; Mito default 4+16), then ThresholdScale x0.7/x1.0/x1.3 (suggested 1.0 = Auto). Show each choice's Benchmark precision, recall, F1 and crop count for both stages when available. These are FIW152 raw-seed reference scores before reshape, not outline scores or current-plate scores. Mito has no matching reference for its mask method; never invent scores when Benchmark is null. Users may prefer higher recall and filter extras downstream. Custom pairs, a single radius, or 0/Off are also accepted; With background Off, Puncta compares raw counts with its noise-derived cutoff; Mito uses the fixed display threshold, so ThresholdScale no longer changes that foreground cutoff. For Puncta ThresholdScale multiplies field noise/texture; for Mito it multiplies the existing MinAbove (normally 8). Outline recovery is automatic, with no growth knob. Older display-level rows keep their stages: fine+broad backgrounds, then MinAbove 5/8/12/16 at spot bin 1 (new display rows 8), then per-row growth 0/1/2 px (default 0; more than 2 px only on request; growth happens only inside crop boxes, never in Extended). Dense splitting is per spot row (default on; automatic Mito uses DoG splitting at either resolution; automatic Puncta uses it at 20x-like resolution). No classifier is run. BOUNDING is a per-row Off/On stage right after Extended (first when there is no cell mask): it keeps spots inside a cell's bounding box that no mask covers (the box minus nucleus, collar and cell mask), red when Off and yellow when On; it matters most for large crop boxes or no cell mask. New rows start with Bounding On; saved settings and explicit compartment selections keep their choice. Pass the answer as Bounding true/false. STAGES ARE ENFORCED IN ORDER: automatic rows extended (when a cell mask exists) > bounding > background > threshold > review; display-level rows extended > bounding > background > min-above > growth > review. A stage is refused until every earlier stage has been shown with the current choices; changing an earlier choice means re-showing the later stages. Each result's NextStage names the stage to show next. Present each choice with its comparison image and wait for the answer. Re-run each next stage using the returned SettingsJson, the same PreviewField and ObjectId, and the accepted override; other choices are preserved. Stage=all makes an initial review packet, not a sequence of accepted choices. Extended is shared by all rows; Bounding belongs to each row. EVERY step, including Extended, Bounding, background pairs, MinAbove, growth, and final review, shows the whole FOV above the same close crop with matching columns. Present both views for network coverage and spot detail; separate FullFovDisplayImage and CropDisplayImage sheets and native FullFovPreviewPath images are also available. The result states DetectionMethod, DisplayLevelsAffectDetection, Bounding, and Compartments; RawCounts is a compatibility flag, not a guarantee of raw-intensity detection. Inspect outline extent and splits in the final review; accepted counts and reference F1 do not measure outline accuracy. After row approval, explicitly ask whether to configure another spot channel. Yes repeats row tuning while preserving completed rows and Extended; when adding via segmentation_settings_create, include all completed rows in SpotChannels because it replaces the list; No finishes spot setup and returns to the remaining segmentation-wizard questions using the latest SettingsJson.")]
    public async Task<CallToolResult> SegmentationSpotPreview(
        [Description("Plate folder.")] string folder,
        [Description("Settings file returned by the preceding wizard step.")] string? settingsJson = null,
        [Description("Inline settings, instead of settingsJson.")] string? settingsJsonInline = null,
        [Description("Output folder for PNG comparisons and the updated settings snapshot.")] string? outputFolder = null,
        [Description("Wavelength selects a spot row. Stage: extended, bounding, background, threshold, min-above, growth, review, or all (the result's NextStage names the next one for this row). PreviewField is Well/FOV (zero-based FOV); ObjectId pins a detected object. To choose the next generally representative crop, add rejected object IDs to ExcludeObjectIds and omit ObjectId. If ObjectId/RepresentativeObjectPath is null, say no other representative crop is available in that FOV. Background accepts fine+broad (comparison choices 1+4/2+8/3+10/4+16/6+20), a custom pair, one radius, or 0/Off. SpotType (Puncta or Mito) is the user's answer for any row. Automatic rows (RawCounts=true): ThresholdScale 0.1-10 (1.0 = Auto), no separate MinAbove or growth control. It scales noise/texture for Puncta and the saved display MinAbove for Mito. Display-level rows: MinAbove (new rows 8) and MaxGrowth per row (default 0). Omitted overrides preserve previous choices. Bounding (true/false) is this row's Bounding compartment. ExtendedEnabled, ExtendedReach (Auto or number), ExtendedUnits (px/µm) are shared compartment settings. Area overrides use unbinned pixels.")]
        SpotTuningOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // A fresh collector, as in the other tools, so each stage's messages stay separate.
        var progress = new ListProgress();
        // Same settings rule as the other segmentation tools: non-blank inline content first, then
        // the path, otherwise ArgumentException.
        var settings = ResolveSettings(settingsJson, settingsJsonInline, "segmentation");
        // The output folder is resolved inline, defaulting to
        // <temp>/FiveAvaloniaMcp/spot-preview/<folder leaf>. Unlike SegmentationPreview, the
        // folder is passed as a single full path rather than a collection.
        var result = await _runner.PreviewSpotTuningAsync(FullPath(folder), settings, ResolveOutputFolder(outputFolder, "spot-preview", folder), options, progress, cancellationToken).ConfigureAwait(false);
        // The envelope is labelled segmentation-spot-preview whatever stage the options asked for.
        return BuildResult("segmentation-spot-preview", result, progress);
    }

    /// <summary>
    /// Builds a SegmentationSettingsCreatorOptions record from the tool arguments and lets the
    /// runner write the file. Some argument names differ from the record's members, such as
    /// fillCloseEllipses → UseFillCloseEllipses and format → OutputFormat. Renaming a parameter
    /// therefore means updating its mapping below.
    /// </summary>
    [McpServerTool(Name = "segmentation_settings_create")]
    [Description("Create a FiveAvalonia Segmentation settings JSON from the accepted preview answers (segmentation-settings-create). Writes the file to outputPath and returns the JSON text plus the list of changed settings. Run after segmentation_preview. Wavelengths are user-facing 1-8; cellMaskWavelength/spotWavelength accept 0/NONE and may reuse the object wavelength. MULTI-WAVELENGTH is the current reality — prefer the structured rows over the legacy scalars (which still work). cellMaskChannels is one primary row plus up to one folded row combined by OR (union), AND (intersection), EXCEPT (subtract this channel), or THEN (rescue — add this channel only where the running mask is still empty); it produces one mask per FOV. spotChannels is repeatable: rows that share a Name fold into ONE detection via their Combine op, while different Names are INDEPENDENT parallel detections (e.g. Mito on WV2 + Cytoplasm on WV5 emit separate 'Mito Count WV*' and 'Cytoplasm Count WV*' columns); the default Combine SEPARATE makes each row its own group. Every threshold accepts high-pass 'T' (e.g. 90), background-subtracted 'T/bg' (e.g. 90/10), or band-pass 'min..max/bg' (e.g. 90..200/10) which also drops pixels brighter than max.")]
    public CallToolResult SegmentationSettingsCreate(
        [Description("Path to the template Segmentation settings JSON (the preview's suggested-settings.json carries plate channel names).")]
        string? settingsJson = null,
        [Description("Inline template Segmentation settings JSON (used instead of settingsJson if provided).")]
        string? settingsJsonInline = null,
        [Description("Output path for the created settings JSON (file or folder).")]
        string? outputPath = null,
        [Description("Crop box width in px (default 320).")]
        int? cropWidth = null,
        [Description("Min object area in px (default 100).")]
        int? minArea = null,
        [Description("Max object area in px (default 2000).")]
        int? maxArea = null,
        [Description("Max overlap fraction 0..1 (default 0.99).")]
        double? maxOverlap = null,
        [Description("Max height/width ratio 0..1.")]
        double? maxHeightWidthRatio = null,
        [Description("Object/segmentation wavelength 1-8.")]
        int? objectWavelength = null,
        [Description("Object threshold: high-pass '67.2' or '90', background-subtracted '90/10', or band-pass '90..200/10'. Fractional values retain 16-bit precision.")]
        string? objectThreshold = null,
        [Description("Legacy signed segmentation-grid pixels: negative contracts, zero is Off, positive expands. Use collarAdjustment for explicit operation, fractional amounts, µm or %. Do not supply both.")]
        int? collarPixels = null,
        [Description("Cell-mask wavelength 1-8, or 0/NONE; it may match the object wavelength.")]
        int? cellMaskWavelength = null,
        [Description("Cell-mask threshold: '90', '90/10', or band-pass '90..200/10'.")]
        string? cellMaskThreshold = null,
        [Description("Non-negative brightness margin above local background; fractional values are supported. Omit to preserve the template/default AUTO behavior max(0, threshold - 75). Value 0 is allowed but may create noisy masks.")]
        float? minimumForegroundAboveBackground = null,
        [Description("Spot wavelength 1-8, or 0/NONE; it may match the object or cell-mask wavelength.")]
        int? spotWavelength = null,
        [Description("Spot feature name, e.g. 'Mito'.")]
        string? spotName = null,
        [Description("Spot min area in spot-map pixels (new rows default to 2).")]
        int? spotMinArea = null,
        [Description("Spot max area in spot-map pixels (new automatic rows default to 3200, display-level rows to 200; 50 at bin 2 corresponds to 200 at bin 1).")]
        int? spotMaxArea = null,
        [Description("Spot threshold for a display-level row: '90', '90/9', or band-pass '90..200/9'. Omit it for a new automatic row, whose method is selected by SpotType (Puncta raw + reshape; Mito leveled masks + tracing).")]
        string? spotThreshold = null,
        [Description("true = spherical/elliptical (Fill/Close Ellipses on, for nuclei); false = elongated (off, for tubulin).")]
        bool? fillCloseEllipses = null,
        [Description("Crop output format: png, jpg, or tiff.")]
        string? format = null,
        [Description("Optional structured cell-mask rows (one mask per FOV). One primary row plus up to one folded row whose Combine is OR (union), AND (intersection), EXCEPT (subtract this channel), or THEN (rescue where the mask is still empty). Threshold per row: '90', '90/10', or band-pass '90..200/10'.")]
        SegmentationCellMaskChannelOption[]? cellMaskChannels = null,
        [Description("Optional structured spot rows. Each row has Wavelength, Name, MinArea/MaxArea (unbinned spot-map pixels; writing rows moves an older template's spots to Spot BinFactor 1), Combine, DenseSpots (default true), and optional Compartments (PRIMARY, COLLAR, DISTAL, ALL, and/or BOUNDING; BOUNDING keeps spots inside a cell's bounding box that no mask covers, the box minus nucleus, collar and cell mask, and is never part of ALL). New rows use automatic routing (RawCounts default true): ask the user for SpotType. Puncta uses raw-count detection + reshape; Mito uses display-leveled masks + optional DoG splitting and conditional one-pixel tracing at 40x-like resolution. DenseSpots controls splitting independently. ThresholdScale multiplies field noise/texture for Puncta or the existing MinAbove (normally 8) for Mito; MaxArea defaults to 3200, ThresholdScale defaults to 1.0 (Auto; 0.1-10), and their fine+broad background defaults to 2+8 at 40x or 4+16 at 20x for Puncta, and 4+16 for Mito unless Threshold gives one with RawCounts=true, e.g. '10/3+12'. Every row takes SpotType: Puncta or Mito, as the user answers (automatic rows default from the Name). Existing legacy rows keep their detection method when SpotType changes. A row that gives Threshold, SpotMinAbove or MaxSeedGrowth is a display-level row unless RawCounts=true: Threshold '10/4+16', '90/10' or '90..200/10', MaxArea default 200, SpotMinAbove (default 8), MaxSeedGrowth (default 0 = off; growth stays inside crop boxes). Rows sharing a Name fold into one detection via their Combine (OR/AND/EXCEPT/THEN); different Names are independent detections. Default Combine SEPARATE = each row is its own detection. When Compartments is omitted, new rows default to PRIMARY|COLLAR|DISTAL|BOUNDING with a cell mask, otherwise PRIMARY|COLLAR|BOUNDING. An explicit ALL keeps its previous meaning and excludes BOUNDING; include BOUNDING explicitly to search it.")]
        SegmentationSpotChannelOption[]? spotChannels = null,
        [Description("Optional Advanced overrides. Supply this object only after the required advanced-settings question is answered Yes; omitted properties preserve the template exactly.")]
        SegmentationAdvancedSettingsOptions? advancedSettings = null,
        [Description("Primary object engine: Traditional, Adaptive, or Neural Network; then choose splittingAlgorithm (None, ShapeWatershed, LegacyDenseIntensity, or HybridWatershed). CORE/OTSU/NEURAL remain aliases. Omit to preserve the template. Adaptive automatically thresholds raw intensities; splitting follows the separate selection. New Adaptive selections default MinimumThreshold to 8 on the 0-255 scale. MinimumThreshold and SegmentationPaddingBudget (default 0.25) are expert settings available via advancedSettings. Bounding box uses cropWidth; Min/Max Area remain pixels and must be positive with Max greater than Min; invalid overrides are rejected. Neural Network requires model and metadata paths; Traditional and Adaptive clear neural model selection.")]
        string? segmentationMode = null,
        [Description("Optional object label used in segmentation output (for example Nuclei or Neurons). Omit to preserve the template.")]
        string? objectName = null,
        [Description("Optional ONNX segmentation-model path. Supply together with segmentationModelMetadata; use model_conversion first for PT/PTH/Keras/H5 files.")]
        string? segmentationModel = null,
        [Description("Optional metadata JSON path for segmentationModel.")]
        string? segmentationModelMetadata = null,
        [Description("Independent spot binning; 1 searches unbinned pixels. Omit to preserve the template.")]
        int? spotBinFactor = null,
        [Description("Extended compartment, chosen immediately after cell-mask setup.")]
        bool? extendedEnabled = null,
        [Description("Extended reach: Auto or a non-negative number.")]
        string? extendedReach = null,
        [Description("Extended reach units: px or µm.")]
        string? extendedUnits = null,
        [Description("Independent splitting: None, ShapeWatershed (new wizard default), LegacyDenseIntensity, or HybridWatershed. Omit to preserve the template. Older LegacyDense/IntensityWatershed names remain accepted.")]
        string? splittingAlgorithm = null,
        CancellationToken cancellationToken = default,
        [Description("Accepted nucleus mask adjustment: Operation Off/Expand/Contract, non-negative Amount, Units Pixels/µm/%. Nucleus is adjusted after detection, before Collar. % means equivalent radius. Omit to preserve the template.")]
        SegmentationMaskAdjustmentOptions? nucleusAdjustment = null,
        [Description("Accepted collar adjustment: Operation Off/Expand/Contract, non-negative Amount, Units Pixels/µm/%. Expand adds an outer ring; Contract removes an inner rim from the primary mask. Omit to preserve; cannot combine with collarPixels. Preview µm values on a calibrated image before saving.")]
        SegmentationMaskAdjustmentOptions? collarAdjustment = null,
        [Description("Display overrides shared with GUI: InvertedWavelengths is a 1-based list/range, All or None; omit to preserve. WavelengthSettingsXml imports reviewed gain/black/color/inversion without changing thresholds, clipping or analysis roles.")]
        WavelengthDisplayOptions? wavelengthDisplay = null)
    {
        // The collector is created before settings resolution; an ArgumentException from
        // ResolveSettings ends the call before the collector is used.
        var progress = new ListProgress();
        // The label 'segmentation' sets the temp-file prefix for inline content
        // (segmentation-settings-<guid>.json) and the wording of the error when no settings are
        // given.
        var settings = ResolveSettings(settingsJson, settingsJsonInline, "segmentation");
        // Named arguments bind each tool argument to its record member regardless of declaration
        // order. A null member stands for an omitted answer and is forwarded as null. Only the two
        // model paths are normalized; the other strings, arrays and option objects are copied as
        // given.
        var options = new SegmentationSettingsCreatorOptions(
            CropWidth: cropWidth,
            MinArea: minArea,
            MaxArea: maxArea,
            MaxOverlap: maxOverlap,
            MaxHeightWidthRatio: maxHeightWidthRatio,
            ObjectWavelength: objectWavelength,
            ObjectThreshold: objectThreshold,
            CollarPixels: collarPixels,
            CellMaskWavelength: cellMaskWavelength,
            CellMaskThreshold: cellMaskThreshold,
            SpotWavelength: spotWavelength,
            SpotName: spotName,
            SpotMinArea: spotMinArea,
            SpotMaxArea: spotMaxArea,
            SpotThreshold: spotThreshold,
            UseFillCloseEllipses: fillCloseEllipses,
            OutputFormat: format,
            CellMaskChannels: cellMaskChannels,
            SpotChannels: spotChannels,
            MinimumForegroundAboveBackground: minimumForegroundAboveBackground,
            AdvancedSettings: advancedSettings,
            SegmentationMode: segmentationMode,
            ObjectName: objectName,
            SegmentationModel: NullablePath(segmentationModel),
            SegmentationModelMetadata: NullablePath(segmentationModelMetadata),
            SpotBinFactor: spotBinFactor,
            ExtendedEnabled: extendedEnabled,
            ExtendedReach: extendedReach,
            ExtendedUnits: extendedUnits,
            SplittingAlgorithm: splittingAlgorithm,
            NucleusAdjustment: nucleusAdjustment,
            CollarAdjustment: collarAdjustment,
            WavelengthDisplay: wavelengthDisplay);
        // outputPath goes through NullablePath, so a blank value becomes null rather than a temp
        // default as in the preview tools. Where the file lands when it is omitted is left to the
        // runner.
        var result = _runner.CreateSegmentationSettingsJson(
            settings,
            NullablePath(outputPath),
            options,
            progress,
            cancellationToken);
        // Synchronous, so the envelope is built on the calling thread right after the file step
        // returns.
        return BuildResult("segmentation-settings-create", result, progress);
    }

    /// <summary>
    /// Same pass-through shape as SegmentationPreview, with several names changing on the way:
    /// diCompactness → compactnessOverride, diMaxBounding → maxBoundingOverride,
    /// diMinPerimeterDensity → minPerimeterDensityOverride, diSliceModulus → sliceModulusOverride,
    /// previewField → preferredFieldOverride. The option objects and debrisWavelength pass through
    /// unchanged.
    /// </summary>
    [McpServerTool(Name = "degeneration_index_preview")]
    [Description("Degeneration Index preview wizard (degeneration-index-preview). DI scores the WHOLE field (no crops) and is a threshold plus background decision: it picks a representative field, scores each candidate threshold (80/90/100/110/140) by DI = fragmented-area/total-area, then asks a follow-up background choice at the accepted threshold. New settings use DI bin 1, Max Area Bounding 20000, Min Perimeter Density 0.2 and threshold/background 90/20. Compare OFF, /10, /16, /20 at explicit DI bin 1; otherwise OFF, /5, /8, /10. Include custom saved values. Existing settings without DI_BinFactor inherit SegDI_BinFactor and retain stored values; never upgrade them automatically. GATED on a leveled WavelengthSettings.XML — run the wavelength wizard first if the folder has none. Thresholds are shown Incarta-style as 'Sensitivity N T(threshold/255)'; pass the raw threshold from inside T(.../255) to diThreshold, or pass threshold/radius (for example 90/20) after the background choice. Mask Aggregates is Advanced and off by default; IAA and IAA RETAINED require it. Ask the Advanced Yes/No question. Debris Removal Seg is a regular question: recommend Yes for fewer than three acquired channels, but wait for the user's choice. Use debrisRemovalSeg; leave it off when Hoechst/DAPI or CellBrite clipping suffices. With 2+ channels also ask which wavelength the cell search runs on (debrisWavelength; default DI = the DI wavelength, unchanged results); do not pick another channel for the user. Particle Filter is separate, defaults on for new settings, and removes tiny noise objects without cell segmentation; use filterParticles. Preserve old settings. Feed answers to degeneration_index_settings_create, then re-preview that output JSON after any Advanced changes. Use the accepted output unchanged for batch-di. CRITICAL — this is a HUMAN-IN-THE-LOOP wizard: present the 'questions' to the user ONE AT A TIME, IN ORDER, show the linked comparison montage for each, and WAIT for each answer. NEVER skip, batch, condense, or auto-answer from a suggested value — suggestions are starting points, not decisions. Do NOT infer answers to save the user steps.")]
    public async Task<CallToolResult> DegenerationIndexPreview(
        [Description("Plate folder, e.g. K:\\NRP\\FIW107P10")]
        string folder,
        [Description("Path to a DI settings JSON (the checked-in example or a prior suggested-di-settings.json).")]
        string? settingsJson = null,
        [Description("Inline DI settings JSON content (used instead of settingsJson if provided).")]
        string? settingsJsonInline = null,
        [Description("Output folder for the preview packet. Defaults to a temp folder if omitted.")]
        string? outputFolder = null,
        [Description("DI wavelength, user-facing 1-8.")]
        int? diWavelength = null,
        [Description("DI threshold/background choice, e.g. '90' for OFF or '90/20' for local background subtraction at bin 1. Omit to preserve the saved value.")]
        string? diThreshold = null,
        [Description("Crop box width in px (default 320).")]
        int? cropWidth = null,
        [Description("Min object area in px (default 100).")]
        int? minArea = null,
        [Description("Max object area in px (default 2000).")]
        int? maxArea = null,
        [Description("Max overlap fraction 0..1 (default 0.99).")]
        double? maxOverlap = null,
        [Description("DI fragmented-compactness threshold (default 0.3).")]
        double? diCompactness = null,
        [Description("DI max area bounding (new settings 20000; omit to preserve saved values, including legacy 5000).")]
        int? diMaxBounding = null,
        [Description("DI min perimeter density (new settings 0.2; omit to preserve saved values, including legacy 0.4).")]
        double? diMinPerimeterDensity = null,
        [Description("DI slice modulus pre-bin (default 64).")]
        int? diSliceModulus = null,
        [Description("Score on a specific field instead of the auto-selected one, e.g. 'B05/3'.")]
        string? previewField = null,
        CancellationToken cancellationToken = default,
        [Description("Regular option: optional cell segmentation for debris removal. Recommend true for 1-2 acquired channels; omit to preserve saved choice. Independent of channel clipping and Particle Filter.")]
        bool? debrisRemovalSeg = null,
        [Description("Regular Particle Filter option: remove tiny noise particles independently of cell segmentation. New settings default on; omit to preserve saved behavior.")]
        bool? filterParticles = null,
        [Description("Display overrides: InvertedWavelengths is a 1-based list/range, All or None; omit to preserve. WavelengthSettingsXml imports reviewed gain/black/color/inversion without changing thresholds, clipping or analysis roles.")]
        WavelengthDisplayOptions? wavelengthDisplay = null,
        [Description("Accepted Advanced overrides; preview and saved JSON use the same values. Omit to preserve the source.")]
        DegenerationIndexAdvancedSettingsOptions? advancedSettings = null,
        [Description("Debris Removal Seg wavelength, user-facing 1-8; 0 = the DI wavelength (default). The chosen channel uses its own display levels and Invert Pixels with the DI threshold numbers. Omit to preserve the saved choice.")]
        int? debrisWavelength = null)
    {
        // A per-call collector, as in every runner-backed tool here.
        var progress = new ListProgress();
        // The label 'degeneration-index' gives inline content the temp name
        // degeneration-index-settings-<guid>.json and appears in the error text when neither
        // settings argument is given.
        var settings = ResolveSettings(settingsJson, settingsJsonInline, "degeneration-index");
        // Defaults to <temp>/FiveAvaloniaMcp/di-preview/<folder leaf>, kept apart from
        // segmentation previews of the same plate.
        var output = ResolveOutputFolder(outputFolder, "di-preview", folder);
        // The folder is passed as a one-element collection, as in SegmentationPreview, and awaited
        // without capturing the context.
        var result = await _runner
            .PreviewDegenerationIndexAsync(
                [FullPath(folder)],
                settings,
                output,
                diWavelengthOverride: diWavelength,
                diThresholdOverride: diThreshold,
                cropWidthOverride: cropWidth,
                minAreaOverride: minArea,
                maxAreaOverride: maxArea,
                maxOverlapOverride: maxOverlap,
                compactnessOverride: diCompactness,
                maxBoundingOverride: diMaxBounding,
                minPerimeterDensityOverride: diMinPerimeterDensity,
                sliceModulusOverride: diSliceModulus,
                preferredFieldOverride: previewField,
                progress: progress,
                cancellationToken: cancellationToken,
                debrisRemovalSeg: debrisRemovalSeg,
                filterParticles: filterParticles,
                wavelengthDisplay: wavelengthDisplay,
                advancedSettings: advancedSettings,
                debrisWavelength: debrisWavelength)
            .ConfigureAwait(false);
        // The envelope label matches the CLI command name for this preview.
        return BuildResult("degeneration-index-preview", result, progress);
    }

    /// <summary>
    /// Maps arguments onto DegenerationIndexSettingsCreatorOptions, where the DI-specific names
    /// become longer record members: diCompactness → FragmentedCompactnessThresh, diMaxBounding →
    /// MaxAreaBounding, diMinPerimeterDensity → MinPerimeterDensity, diSliceModulus →
    /// SliceModulusFactorPreBin, format → OutputFormat.
    /// </summary>
    [McpServerTool(Name = "degeneration_index_settings_create")]
    [Description("Create a FiveAvalonia Degeneration Index settings JSON from the accepted preview answers (degeneration-index-settings-create). DI is a threshold decision followed by a background decision, with no cell-mask/spot/collar. New settings start at independent DI bin 1, Max Area Bounding 20000, Min Perimeter Density 0.2 and threshold/background 90/20. Omitted choices preserve saved values, including legacy settings that inherit the segmentation bin. Mask Aggregates is Advanced, default off; IAA and IAA RETAINED require it. Writes the file to outputPath and returns the JSON text plus the changed settings. Debris Removal Seg is a regular option, recommended for 1-2 acquired channels, optional when channel clipping suffices; debrisWavelength picks the channel its cell search uses (0 = the DI wavelength, the default). Particle Filter is separate and defaults on for new settings; neither switch changes the other. Its Advanced cutoff is advancedSettings.ParticleMaxPixels (image pixels, default 4). Advanced Save DI Images (advancedSettings.SaveImages, ImageFormat PNG/TIFF/JPEG) makes batch-di write each field's result image to TextData\\DI_Images. Run after degeneration_index_preview; re-preview the created JSON after Advanced changes, then pass the accepted file to batch-di.")]
    public CallToolResult DegenerationIndexSettingsCreate(
        [Description("Path to the template DI settings JSON.")]
        string? settingsJson = null,
        [Description("Inline template DI settings JSON (used instead of settingsJson if provided).")]
        string? settingsJsonInline = null,
        [Description("Output path for the created settings JSON (file or folder).")]
        string? outputPath = null,
        [Description("Crop box width in px (default 320).")]
        int? cropWidth = null,
        [Description("Min object area in px (default 100).")]
        int? minArea = null,
        [Description("Max object area in px (default 2000).")]
        int? maxArea = null,
        [Description("Max overlap fraction 0..1 (default 0.99).")]
        double? maxOverlap = null,
        [Description("DI wavelength 1-8.")]
        int? diWavelength = null,
        [Description("DI threshold/background choice, e.g. '90' for OFF or '90/20' for local background subtraction at bin 1. Omit to preserve the saved value.")]
        string? diThreshold = null,
        [Description("DI fragmented-compactness threshold (default 0.3).")]
        double? diCompactness = null,
        [Description("DI max area bounding (new settings 20000; omit to preserve saved values, including legacy 5000).")]
        int? diMaxBounding = null,
        [Description("DI min perimeter density (new settings 0.2; omit to preserve saved values, including legacy 0.4).")]
        double? diMinPerimeterDensity = null,
        [Description("DI slice modulus pre-bin (default 64).")]
        int? diSliceModulus = null,
        [Description("Crop output format: png, jpg, or tiff.")]
        string? format = null,
        [Description("Optional Advanced overrides. Supply this object only after the required advanced-settings question is answered Yes; omitted properties preserve the template exactly.")]
        DegenerationIndexAdvancedSettingsOptions? advancedSettings = null,
        CancellationToken cancellationToken = default,
        [Description("Regular Debris Removal Seg option. Pass the user's answer; recommend true for 1-2 acquired channels. Independent of channel clipping and Particle Filter.")]
        bool? debrisRemovalSeg = null,
        [Description("Regular Particle Filter option. New settings default on; omit to preserve saved behavior. Does not run cell segmentation.")]
        bool? filterParticles = null,
        [Description("Display overrides: InvertedWavelengths is a 1-based list/range, All or None; omit to preserve. WavelengthSettingsXml imports reviewed gain/black/color/inversion without changing thresholds, clipping or analysis roles.")]
        WavelengthDisplayOptions? wavelengthDisplay = null,
        [Description("Debris Removal Seg wavelength, user-facing 1-8; 0 = the DI wavelength (default). Pass the user's answer to the di-debris-wavelength question; omit to preserve the saved choice.")]
        int? debrisWavelength = null)
    {
        // A per-call collector; this create step reports into it synchronously.
        var progress = new ListProgress();
        // Same settings label as the DI preview, so inline templates from either tool share one
        // temp-file prefix.
        var settings = ResolveSettings(settingsJson, settingsJsonInline, "degeneration-index");
        // Null members carry omitted answers through unchanged; nothing is defaulted in this
        // method.
        var options = new DegenerationIndexSettingsCreatorOptions(
            CropWidth: cropWidth,
            MinArea: minArea,
            MaxArea: maxArea,
            MaxOverlap: maxOverlap,
            DiWavelength: diWavelength,
            DiThreshold: diThreshold,
            FragmentedCompactnessThresh: diCompactness,
            MaxAreaBounding: diMaxBounding,
            MinPerimeterDensity: diMinPerimeterDensity,
            SliceModulusFactorPreBin: diSliceModulus,
            OutputFormat: format,
            AdvancedSettings: advancedSettings,
            DebrisRemovalSeg: debrisRemovalSeg,
            FilterParticles: filterParticles,
            WavelengthDisplay: wavelengthDisplay,
            DebrisWavelength: debrisWavelength);
        // As with segmentation settings, a blank outputPath becomes null, with no temp default.
        var result = _runner.CreateDegenerationIndexSettingsJson(
            settings,
            NullablePath(outputPath),
            options,
            progress,
            cancellationToken);
        // The envelope label matches the CLI command name for this create step.
        return BuildResult("degeneration-index-settings-create", result, progress);
    }

    /// <summary>
    /// The plates string is passed untouched inside a one-element array, not through FullPath,
    /// because it may hold several ';'- or newline-separated entries or a name prefix, and this
    /// method does not split it. No settings file or temp file is involved in this tool.
    /// </summary>
    [McpServerTool(Name = "pick_plate_preview")]
    [Description("Pick-plate preview wizard (pick-plate-preview). Builds the next CMS 96-well pick plate from annotated CellRaft plates in at most four questions — it is fast and mostly automated, so DON'T over-ask. FLOW: (1) resolve the plates from 'plates' (a plate folder, a parent folder, or a name prefix like I:\\IDS\\FIW138 that matches sibling plate folders); the result lists every class with its raft count. (2) Ask the user WHICH CLASS to pick (offer the 'classes' list; they may also choose all). (3) Call pick_plate_preview AGAIN with that 'className' — it returns an inline montage of ~8 representative rafts spread across FOVs so the user can eyeball the class, plus the eligible raft count and the planned output paths. Then ask (question 3) whether to RANDOMIZE and (question 4) whether to INCLUDE ALREADY-PICKED rafts. This op writes NOTHING. When the user approves, call pick_plate_create with the SAME plates, className and randomSeed. HUMAN-IN-THE-LOOP: show the montage and get the class confirmed before creating; never auto-pick the class or skip the randomize/include-picked questions.")]
    public CallToolResult PickPlatePreview(
        [Description("Plate folder(s): a single plate folder, a parent folder (expanded to its plates), or a name prefix like I:\\IDS\\FIW138. Separate multiple entries with ';' or newlines.")]
        string plates,
        [Description("Class/annotation to restrict the pick list to (from the returned 'classes' list). Omit on the first call to just list the classes.")]
        string? className = null,
        [Description("Include rafts already marked as picked when counting/rendering (default false). Mirror the answer to question 4.")]
        bool includePicked = false,
        [Description("Random seed for the sanity montage; reuse the SAME seed in pick_plate_create so the preview matches the created plate. Omit to have one generated and returned.")]
        int? randomSeed = null,
        [Description("Output folder override for the pick plate (defaults to the plate's Pick folder). Only affects the planned paths shown here.")]
        string? outputFolder = null,
        CancellationToken cancellationToken = default)
    {
        // A per-call collector for the pick-plate preview.
        var progress = new ListProgress();
        // Synchronous. className, includePicked and randomSeed pass through unchanged; only
        // outputFolder is normalized, and a blank value becomes null.
        var result = _runner.PreviewPickPlate(
            [plates],
            className,
            includePicked,
            randomSeed,
            NullablePath(outputFolder),
            progress,
            cancellationToken);
        // Any seed the runner generates comes back only inside the serialized result.
        return BuildResult("pick-plate-preview", result, progress);
    }

    /// <summary>
    /// Builds the pick plate from the same inputs as the preview, passing them positionally to
    /// MakePickPlateFromAnnotations. As in the preview, plates is forwarded raw as a one-element
    /// array.
    /// </summary>
    [McpServerTool(Name = "pick_plate_create")]
    [Description("Pick-plate create wizard (pick-plate-create). Writes the next CMS pick plate from the approved answers: the CMSPlateMap .xlsx (shared-string text + numeric Sample Number/Plate Column, the format the CellRaft loader accepts), the NGS prep map, and tags the chosen rafts as picked. Run AFTER pick_plate_preview once the user has confirmed the class from the montage and answered randomize + include-picked. Pass the SAME plates, className and randomSeed used in the preview so the created plate matches what the user saw. This step commits changes (tags rafts picked) — only call it on explicit user approval.")]
    public CallToolResult PickPlateCreate(
        [Description("Same plates as the preview: a plate folder, parent folder, or name prefix. Separate multiple entries with ';' or newlines.")]
        string plates,
        [Description("Class/annotation to pick (from the preview). Omit to pick across all classes.")]
        string? className = null,
        [Description("Randomize raft order before export (question 3). true shuffles which raft lands in which well; false keeps class-ranked order.")]
        bool randomize = true,
        [Description("Include rafts already marked as picked (question 4, default false).")]
        bool includePicked = false,
        [Description("Reuse the randomSeed returned by pick_plate_preview so the created plate matches the montage. Omit to generate one.")]
        int? randomSeed = null,
        [Description("Wells per pick plate (default 96).")]
        int wellsPerPlate = 96,
        [Description("Output folder for the pick plate (defaults to the plate's Pick folder).")]
        string? outputFolder = null,
        [Description("Optional CMS machine pick-list root to also copy the .xlsx into (e.g. Z:\\PickLists). Omit to skip the copy.")]
        string? cmsMachineCopyFolder = null,
        [Description("Optional explicit pick plate name (like FIW138A5-A1P7). Omit to auto-number the next plate.")]
        string? pickPlateName = null,
        CancellationToken cancellationToken = default)
    {
        // A per-call collector for the create step.
        var progress = new ListProgress();
        // The runner's argument order differs from this method's: randomSeed comes before
        // includePicked. randomize and includePicked are both bool, so swapping those two would
        // still compile. A blank pickPlateName becomes null and a non-blank one is trimmed, e.g. '
        // Plate-07 ' → 'Plate-07'. Both folder arguments go through NullablePath.
        var result = _runner.MakePickPlateFromAnnotations(
            [plates],
            className,
            randomize,
            randomSeed,
            includePicked,
            wellsPerPlate,
            NullablePath(outputFolder),
            NullablePath(cmsMachineCopyFolder),
            string.IsNullOrWhiteSpace(pickPlateName) ? null : pickPlateName.Trim(),
            progress,
            cancellationToken);
        // The envelope label matches the CLI command name for this create step.
        return BuildResult("pick-plate-create", result, progress);
    }

    /// <summary>
    /// Unlike the runner-backed tools, this one calls the injected session store directly and gives
    /// it no progress reporter. Every answer argument is forwarded on every call, including nulls,
    /// and sessionId is null only when the caller omits it.
    /// </summary>
    [McpServerTool(Name = "image_folder_metadata_preview")]
    [Description("Analyze a raw image folder that has no XDCE/JDCE and build a draft FIV_ImageFolder.json. The result reports every inferred value with evidence/confidence and an ordered 'questions' list for metadata that filenames, TIFF/OME tags, and supported sidecars cannot establish. FLOW: call preview first, present questions ONE AT A TIME, rerun preview with accepted answers, then call image_folder_metadata_create only when readyToCreate is true. Do not invent pixel calibration, well identity, or whether files are FOVs/channels/timepoints. Optional wavelength-name questions may retain generic ch00 labels when the biological stain name is genuinely unavailable. This wizard only creates metadata for raw folders and does not alter legacy XDCE/JDCE path behavior. The first call returns a sessionId. Reuse it for every answer. To accept a suggested/default value, pass that question's key as acceptQuestionKey.")]
    public CallToolResult ImageFolderMetadataPreview(
        [Description("Raw image folder containing top-level TIFF/PNG/JPEG/BMP files.")] string folder,
        [Description("Wizard session returned by the first preview call. Omit only on the first call.")] string? sessionId = null,
        [Description("Key of one unresolved returned question whose suggested value the user explicitly accepts.")] string? acceptQuestionKey = null,
        [Description("Confirmed plate ID. Omit to use the folder name.")] string? plateId = null,
        [Description("Confirmed well label, such as A - 1 or B02. Required when filenames/metadata do not identify wells.")] string? defaultWellLabel = null,
        [Description("What changes between ambiguous files: fovs, wavelengths, timepoints, or explicit. Use explicit with fileAssignments.")] string? fileRole = null,
        [Description("Internal zero-based FOV assigned to the first file when fileRole=fovs. Default 0.")] int? fovStart = null,
        [Description("Physical pixel width in micrometers/pixel. Supply only when preview cannot detect calibration; one axis is mirrored when pixels are square.")] double? pixelWidthUm = null,
        [Description("Physical pixel height in micrometers/pixel. Supply only when preview cannot detect calibration; may differ from width.")] double? pixelHeightUm = null,
        [Description("Channel/stain names in internal channel order, for example [\"Hoechst\",\"GFP\"]. Generic labels are allowed when names are unknown.")] string[]? wavelengthLabels = null,
        [Description("Optional exact per-file metadata. Use when fileRole=explicit or to override inferred well/FOV/wavelength/timePoint/Z/stage positions.")] ImageFolderFileOverride[]? fileAssignments = null)
    {
        // Only the folder is normalized. Numeric calibration, labels and per-file overrides reach
        // the store as given, in the store's positional order.
        var result = _imageFolderMetadataSessions.Preview(
            FullPath(folder), sessionId, acceptQuestionKey, plateId, defaultWellLabel, fileRole, fovStart,
            pixelWidthUm, pixelHeightUm, wavelengthLabels, fileAssignments);
        // An empty ListProgress is created only to satisfy BuildResult, so this tool's envelope
        // always has an empty messages array.
        return BuildResult("image-folder-metadata-preview", result, new ListProgress());
    }

    /// <summary>
    /// The create step carries no answers of its own. It forwards only folder, sessionId and
    /// overwrite, so what gets written is whatever the named session holds.
    /// </summary>
    [McpServerTool(Name = "image_folder_metadata_create")]
    [Description("Create and validate FIV_ImageFolder.json from answers accepted through image_folder_metadata_preview. Creation is rejected until every question returned during that server-side session was answered or explicitly accepted. The saved JSON is validated by constructing the synthetic XDCE and reporting image/well/FOV/channel counts. Existing metadata is never replaced unless overwrite=true. Pass the sessionId from the final preview; answers cannot be supplied directly to this create call.")]
    public CallToolResult ImageFolderMetadataCreate(
        [Description("Raw image folder containing top-level TIFF/PNG/JPEG/BMP files.")] string folder,
        [Description("Required wizard session returned by image_folder_metadata_preview.")] string sessionId,
        [Description("Replace an existing FIV_ImageFolder.json only after reviewing the returned draft. Default false.")] bool overwrite = false)
    {
        // sessionId is non-nullable here, unlike in preview. The folder goes through the same
        // FullPath as in preview, so both calls name the same path for the same input text.
        var result = _imageFolderMetadataSessions.Create(FullPath(folder), sessionId, overwrite);
        // As with preview, the envelope's messages array is always empty.
        return BuildResult("image-folder-metadata-create", result, new ListProgress());
    }

    /// <summary>
    /// Wraps one step's output as a tool result: a JSON text block followed by inline images.
    /// success is hard-coded true, and this method is reached only after the step returned without
    /// throwing, so any failure a step reports without throwing appears only inside result. It is
    /// internal and static, so it is callable elsewhere in the assembly without an instance.
    /// </summary>
    internal static CallToolResult BuildResult(string command, object result, ListProgress progress)
    {
        // An anonymous type, so its names serialize exactly as written. result is typed object, so
        // System.Text.Json serializes it by its runtime type with all of that type's public
        // properties.
        var envelope = new
        {
            command,
            success = true,
            messages = progress.Messages,
            result,
        };
        // JsonOptions indents the output and drops null properties anywhere in the tree, including
        // inside result.
        var json = JsonSerializer.Serialize(envelope, JsonOptions);
        // The JSON text is always the first content block; any images follow it in the order their
        // paths were found.
        var content = new List<ContentBlock>
        {
            new TextContentBlock { Text = json },
        };
        // Image paths are read back from the serialized text rather than from the result object,
        // so a displayImage at any depth is found without knowing the result's type. For example,
        // a top-level DisplayImage plus a nested Stage.DisplayImage yield two candidates.
        foreach (var path in CollectDisplayImages(json))
        {
            // Files that are absent, empty, over the size limit, of an unknown type or unreadable
            // give null and are skipped. Their paths still appear in the JSON text.
            var image = TryLoadImage(path);
            if (image is not null) content.Add(image);
        }
        // Only Content is set on the returned result.
        return new CallToolResult { Content = content };
    }

    /// <summary>Every field named <c>displayImage</c> in the envelope, in order of appearance.</summary>
    private static IReadOnlyList<string> CollectDisplayImages(string json)
    {
        // Paths in order of appearance, duplicates included, until the pass below.
        var found = new List<string>();
        try
        {
            // A parse failure leaves the list empty, so the result carries the text block and no
            // images.
            Walk(JsonNode.Parse(json), found);
        }
        catch
        {
            // Anything the reader cannot place is simply not rendered as an image.
        }
        // De-duplication keeps first-appearance order and compares case-insensitively, so
        // 'C:\out\a.png' and 'c:\OUT\a.png' count once. Blank values are dropped. With eleven
        // distinct paths, only the first eight are kept.
        var distinct = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in found)
            if (!string.IsNullOrWhiteSpace(path) && seen.Add(path))
                distinct.Add(path);
        // A run can hand back many sheets; more than a handful per step is noise.
        return distinct.Count <= 8 ? distinct : distinct.GetRange(0, 8);
    }

    /// <summary>
    /// Depth-first over objects and arrays in document order. A key equal to displayImage in any
    /// casing, holding a string, is collected and not descended into. The same key holding an
    /// object, array or non-string value is walked like any other value. Scalars and nulls match no
    /// case, which ends recursion. JsonOptions sets no naming policy, so a C# property DisplayImage
    /// serializes as 'DisplayImage' and is caught only by the case-insensitive match.
    /// </summary>
    internal static void Walk(JsonNode? node, List<string> sink)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj)
                {
                    // TryGetValue<string> fails for numbers and booleans. Those values take the
                    // else branch, where Walk on a JsonValue does nothing.
                    if (pair.Key.Equals("displayImage", StringComparison.OrdinalIgnoreCase)
                        && pair.Value is JsonValue text
                        && text.TryGetValue<string>(out var value))
                    {
                        sink.Add(value);
                    }
                    else
                    {
                        // Any other key's value is searched, so a displayImage nested inside it is
                        // still found.
                        Walk(pair.Value, sink);
                    }
                }
                break;

            case JsonArray array:
                // Array elements are visited in index order, so paths inside a list come out in
                // list order.
                foreach (var child in array)
                    Walk(child, sink);
                break;
        }
    }

    /// <summary>The file as MCP image content, or null if it is absent or too large to inline.</summary>
    private static ImageContentBlock? TryLoadImage(string path)
    {
        // Every failure path returns null instead of throwing, so one bad image cannot fail the
        // whole tool call.
        try
        {
            // A relative path is checked against the process's current directory.
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            // Zero-byte files and files over MaxInlineImageBytes (18 × 1024 × 1024 = 18,874,368
            // bytes) are left as paths only, so a 20 MB montage is not inlined.
            if (info.Length == 0 || info.Length > MaxInlineImageBytes) return null;

            // The match ignores case through ToLowerInvariant, so 'Sheet.PNG' maps to image/png.
            // Only the last extension counts, so 'x.png.bak' falls to the default arm.
            var mimeType = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".bmp" => "image/bmp",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".tif" or ".tiff" => "image/tiff",
                _ => "application/octet-stream",
            };
            // Unknown formats are not inlined; the JSON still carries the disk path.
            if (mimeType == "application/octet-stream") return null;

            // The whole file is read into memory in one call; the size check above keeps that to
            // at most MaxInlineImageBytes as measured a moment earlier.
            return ImageContentBlock.FromBytes(File.ReadAllBytes(path), mimeType);
        }
        catch
        {
            // Covers I/O and permission errors raised by the read or by the size lookup.
            return null;
        }
    }

    /// <summary>
    /// Turns the two settings arguments into one full path for the runner. Non-blank inline content
    /// takes precedence and is written to a temp file, and settingsJson is then ignored even if
    /// also given. A whitespace-only inline value counts as absent. Example: label 'segmentation'
    /// with inline text gives &lt;temp&gt;/FiveAvaloniaMcp/inline/segmentation-settings-&lt;32 hex
    /// digits&gt;.json.
    /// </summary>
    private static string ResolveSettings(string? path, string? inline, string label)
    {
        // The null-forgiving operator holds because WriteInlineToTemp returns null only for blank
        // content, which this check has already excluded.
        if (!string.IsNullOrWhiteSpace(inline))
            return WriteInlineToTemp(inline, label + "-settings", ".json")!;
        // A path argument is trimmed, unquoted and resolved, but not checked for existence here.
        if (!string.IsNullOrWhiteSpace(path))
            return FullPath(path);
        // The message names the label, e.g. 'Provide a degeneration-index settings JSON ...'. It
        // is thrown before any runner call.
        throw new ArgumentException($"Provide a {label} settings JSON via 'settingsJson' (path) or 'settingsJsonInline' (content).");
    }

    /// <summary>Writes inline content to a temp file the headless runner can read; null when empty.</summary>
    private static string? WriteInlineToTemp(string? content, string prefix, string extension)
    {
        // Blank or whitespace-only content gives null. WavelengthSettingsOp forwards that null as
        // its op spec path.
        if (string.IsNullOrWhiteSpace(content)) return null;
        // All inline files share one folder under the temp path. CreateDirectory succeeds when the
        // folder already exists, so every call can run it.
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FiveAvaloniaMcp", "inline");
        Directory.CreateDirectory(root);
        // A GUID in 'N' format (32 hex digits, no hyphens) gives each call a new name, so two
        // calls with the same prefix never write the same file.
        var path = System.IO.Path.Combine(root, $"{prefix}-{Guid.NewGuid():N}{extension}");
        // Written as-is; the content is not parsed or validated.
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// An explicit request is fully resolved and returned. Otherwise the result is
    /// &lt;temp&gt;/FiveAvaloniaMcp/&lt;command&gt;/&lt;leaf&gt;, where leaf is the last segment of
    /// sourceFolder after trailing '\' and '/' are trimmed. Trimming matters: GetFileName of
    /// '/data/Plate01/' is empty, while for '/data/Plate01' it is 'Plate01'. Nothing is created on
    /// disk here.
    /// </summary>
    private static string ResolveOutputFolder(string? requested, string command, string? sourceFolder)
    {
        if (!string.IsNullOrWhiteSpace(requested)) return FullPath(requested);
        // A blank source, or one whose last segment trims to empty such as a bare '/', falls back
        // to 'run'.
        var leaf = string.IsNullOrWhiteSpace(sourceFolder)
            ? "run"
            : System.IO.Path.GetFileName(sourceFolder.TrimEnd('\\', '/'));
        return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FiveAvaloniaMcp", command,
            string.IsNullOrWhiteSpace(leaf) ? "run" : leaf);
    }

    /// <summary>
    /// Outer whitespace is trimmed first, then surrounding double quotes, so '  "/data/run"  '
    /// becomes /data/run, while spaces just inside the quotes stay. Relative paths resolve against
    /// the current directory. A blank result makes GetFullPath throw ArgumentException, and a null
    /// argument throws NullReferenceException at Trim.
    /// </summary>
    private static string FullPath(string path) => System.IO.Path.GetFullPath(path.Trim().Trim('"'));

    /// <summary>
    /// Blank or whitespace-only input becomes null rather than an error. Optional paths such as
    /// model files, outputPath and pick-plate folders use this form.
    /// </summary>
    private static string? NullablePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : FullPath(path);

    /// <summary>Collects non-blank progress messages reported by a wizard step.</summary>
    internal sealed class ListProgress : IProgress<string>
    {
        /// <summary>
        /// ConcurrentQueue allows Report from several threads at once and keeps enqueue order.
        /// </summary>
        private readonly ConcurrentQueue<string> _messages = new();

        /// <summary>
        /// Exposes the queue itself. Serializing it in BuildResult enumerates a moment-in-time
        /// snapshot, in enqueue order.
        /// </summary>
        public IReadOnlyCollection<string> Messages => _messages;

        public void Report(string value)
        {
            // Null, empty and whitespace-only reports are dropped, so the envelope's messages hold
            // only text with content.
            if (!string.IsNullOrWhiteSpace(value))
                _messages.Enqueue(value);
        }
    }
}
