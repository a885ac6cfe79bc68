/*
 * Draws region outlines for time-point previews onto a microscopy image, and runs wavelength
 * display-settings operations from a JSON spec. `RenderTimePointPreview` loads a
 * brightness-adjusted image and draws each region, shifted by the per-field drift for that time
 * point, with a collar outline and a label, then writes the picture to disk. `RunWavelengthOp`
 * reads the spec and picks an op by name: analyze, colorize, montage, composite or write. Each op
 * calls `WavelengthSettingsBuilder`, reports progress lines and returns an anonymous result
 * object. The small helpers below check the well and FOV, build panel captions, turn channel specs
 * into choices and pick composite fields spread over several wells.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CommunityToolkit.HighPerformance;
using FIVE;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using DORNEVIA.Utilities;
using FuzzySharp;
using FuzzySharp.SimilarityRatio;
using FuzzySharp.SimilarityRatio.Scorer;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

#pragma warning disable CA1416


namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Throws IOException when the source image loads empty or the file cannot be written. Nothing
    /// is written before all regions are drawn, rotated and scaled.
    /// </summary>
    private static void RenderTimePointPreview(
        XDCE_Image image,
        wvDisplayParam? channel,
        TimePointDefinition definition,
        IReadOnlyDictionary<string, TimeRegionFieldDrift>? drift,
        string path,
        int rotateDegrees = 0)
    {
        // Brightness falls back to 1 when no display channel is given.
        using var source = DrawingUtils.GetAdjustedImageMat(image, channel?.Brightness ?? 1f, algorithmicBrightness: true);
        if (source.Empty())
            throw new IOException("The preview image could not be loaded.");
        using var canvas = new Mat();
        // This local function captures `canvas`. It is declared before the canvas is filled but is
        // only called once the canvas holds the image. Outline points are rounded to whole pixels.
        // Only the Line shape is drawn open; every other shape is closed back to its first vertex.
        void Draw(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> vertices, Scalar color)
        {
            var outline = TimeRegionGeometry.Outline(shape, vertices);
            var points = new Point[outline.Count];
            for (var i = 0; i < points.Length; i++)
            {
                points[i] = new Point(
                    (int)Math.Round(outline[i].X),
                    (int)Math.Round(outline[i].Y));
            }
            Cv2.Polylines(canvas, [points], isClosed: shape != TimeRegionShape.Line, color, 1, LineTypes.AntiAlias);
        }
        // A single-channel (grayscale) image is widened to BGR so the green and orange overlays
        // show in colour. Otherwise the source is copied unchanged.
        if (source.Channels() == 1)
            Cv2.CvtColor(source, canvas, ColorConversionCodes.GRAY2BGR);
        else
            source.CopyTo(canvas);
        TimeRegionFieldDrift? fieldDrift = null;
        // `fieldDrift` stays null when there is no drift dictionary or no entry for this well and
        // FOV. Every region then uses a zero offset.
        drift?.TryGetValue(TimeRegionExport.DriftKey(image.WellLabel, image.FOV), out fieldDrift);
        foreach (var region in definition.Regions)
        {
            // The offset depends on both the region and the image's time-series order, so the same
            // region can shift differently in each time point.
            var (dx, dy) = fieldDrift?.Offset(region, image.TimeSeriesOrder) ?? (0d,0d);
            // The copy keeps the region's reference width and height, so `VerticesFor` can rescale
            // the translated vertices to the loaded image size. Shape is not copied, which is why
            // `region.Shape` is passed to `Draw` below.
            var shifted = new TimeRegion
            {
                ImageWidth = region.ImageWidth, ImageHeight = region.ImageHeight,
                Vertices = TimeRegionGeometry.Translate(region.Vertices, dx, dy),
            };
            var vertices = shifted.VerticesFor(source.Width, source.Height);
            Draw(region.Shape, vertices, new Scalar(0, 255, 0));
            // The collar is an outer ring sized by the definition's `CollarPercent`. It is skipped
            // when `OuterVertices` returns no points.
            var collarVertices = TimeRegionCollar.OuterVertices(region.Shape, vertices, definition.CollarPercent);
            if (collarVertices.Count > 0)
                Draw(region.Shape, collarVertices, new Scalar(255, 205, 80));
            var centroid = TimeRegionGeometry.Centroid(vertices);
            var label = region.DisplayName;
            // The centroid is truncated to ints and used as the text origin (bottom-left), so the
            // label starts at the centroid rather than being centred on it.
            Cv2.PutText(canvas, label, new Point((int)centroid.X, (int)centroid.Y),
                HersheyFonts.HersheySimplex, 0.45, new Scalar(0, 255, 0), 1, LineTypes.Link8, false);
        }

        // Rotation runs after drawing, so outlines and labels turn with the image. 90 rotates
        // clockwise, 180 gives a half-turn, and any other nonzero value rotates counterclockwise.
        if (rotateDegrees != 0)
            Cv2.Rotate(canvas, canvas, rotateDegrees == 90
                ? RotateFlags.Rotate90Clockwise
                : rotateDegrees == 180 ? RotateFlags.Rotate180 : RotateFlags.Rotate90Counterclockwise);

        // The longer side is capped at 1400 px while keeping the aspect ratio. For example,
        // 2048×1536 gives a scale of 1400/2048 ≈ 0.684, which yields about 1400×1050. Area
        // interpolation suits this downscaling.
        if (canvas.Width > 1400 || canvas.Height > 1400)
        {
            var scale = 1400d / Math.Max(canvas.Width, canvas.Height);
            Cv2.Resize(canvas, canvas, new Size(), scale, scale, InterpolationFlags.Area);
        }
        if (!Cv2.ImWrite(path, canvas))
            throw new IOException("Could not save ROI preview.");
    }

    /// <summary>
    /// Cancellation is checked only once, before any work, so a running op is not interrupted.
    /// Whatever is returned is an anonymous object whose fields differ per op.
    /// </summary>
    public object RunWavelengthOp(string imageDir, string specJsonPath, string defaultOutputDir, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(imageDir) || !Directory.Exists(imageDir))
            throw new DirectoryNotFoundException($"Provide the plate or timepoint folder with the raw .tif files: {imageDir}");
        WavelengthOpSpec spec;
        // A blank or missing spec path gives a default spec, as does JSON that deserializes to
        // null. Property names match case-insensitively.
        if (!string.IsNullOrWhiteSpace(specJsonPath) && File.Exists(specJsonPath))
        {
            var json = File.ReadAllText(specJsonPath);
            spec = System.Text.Json.JsonSerializer.Deserialize<WavelengthOpSpec>(json,
                       new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new WavelengthOpSpec();
        }
        else
            spec = new WavelengthOpSpec();

        // Output goes to the image folder when no output directory is given; the directory is
        // created if absent.
        var outDir = !string.IsNullOrWhiteSpace(defaultOutputDir) ? defaultOutputDir : imageDir;
        Directory.CreateDirectory(outDir);
        // Op names are trimmed and lower-cased, so " Montage " selects montage. A missing op means
        // analyze.
        var op = (spec.Op ?? "analyze").Trim().ToLowerInvariant();
        switch (op)
        {
            case "analyze":
            {
                // `excludedFields` stays null when the spec has no exclude list. A fixed field is
                // passed only when both well and fov are present; otherwise `Analyze` chooses the
                // representative field itself.
                var excludedFields = spec.Exclude?.Select(e => new WvFieldRef(e.Well, e.Fov)).ToList();
                var wellFov = !string.IsNullOrWhiteSpace(spec.Well) && spec.Fov.HasValue
                    ? new WvFieldRef(spec.Well!, spec.Fov.Value) : null;
                var analysis = WavelengthSettingsBuilder.Analyze(imageDir, excludedFields, wellFov);
                // Each panel carries the well and FOV its levels came from, so the per-field
                // render can draw each channel from its own source field.
                var panels = analysis.Channels.Select(c => (new WvGrayPanel(c.WvIdx, c.Gain, c.Black, PanelLabel(c.WvIdx, c.Abbrev, c.Name, c.Gain, c.Black)), c.SourceWell, c.SourceFov)).ToList();
                var montage = WavelengthSettingsBuilder.RenderLeveledChannelsPerField(imageDir, panels, outDir, 560);
                var montageFile = Path.Combine(outDir, "wv_leveled_montage.jpg");
                // Channels that were rescued or lack signal are listed by file wavelength, for
                // example "w3".
                var rescued = analysis.Channels.Where(c => c.Rescued || !c.HasSignal).Select(c => $"w{c.FileWavelength}").ToList();
                var metaSource = analysis.MetadataFound ? $"names from {Path.GetFileName(analysis.MetadataSource)}" : "no JDCE/archive.zip/XDCE found — channels labelled w1..wN";
                progress?.Report($"Images: {analysis.ImageFolder}");
                progress?.Report($"Representative FOV: {analysis.Field.Well}/s{analysis.Field.Fov} ({analysis.Channels.Count} channels; {metaSource}). Montage: {montageFile}");
                foreach (var c in analysis.Channels)
                {
                    var dyeLabel = string.IsNullOrEmpty(c.Abbrev) ? c.Name : $"{c.Abbrev} · {c.Name}";
                    var emSuffix = c.EmissionNm > 0 ? $", {c.EmissionNm}nm" : "";
                    // Gain is printed with at most one decimal in invariant culture: 1.5 shows as
                    // "1.5" and 4.0 as "4".
                    progress?.Report($"  w{c.FileWavelength}{emSuffix} {dyeLabel}: {c.Gain.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}/{c.Black}");
                }
                // Besides paths and channel data, the result carries instruction strings
                // (`imageScale`, `workflowGuidance`, `fovSelection`) for the caller.
                // `compositeFields` takes up to three ranked candidates, spread over different
                // wells where possible. The suggested colour fields all derive from the same hex
                // suggested from each channel's emission wavelength.
                return new
                {
                    op,
                    displayImage = montageFile,
                    standardDisplayImagePath = montageFile,
                    presentationHint = PreviewPresentationHint,
                    reshuffled = analysis.Reshuffled,
                    rescuedChannels = rescued,
                    imageScale = "Each channel's 'gain' is a DISPLAY-STRETCH divisor (white point = 65535/gain), so a HIGHER gain = BRIGHTER image; 'black' is the raw 16-bit black point. This is NOT camera gain and is never negative — lowering gain just stretches less (dimmer). Judge each channel from the montage and recommend brightness changes in plain terms based on what you SEE, then translate to gain/black when re-leveling with op 'montage'. Do not just copy fixed target numbers.",
                    workflowGuidance = new[]
                    {
                        "Step 1 - Confirm leveling: review the montage and confirm each channel is leveled well. To re-level a channel, run op 'montage' for this field with adjusted gain/black. To view a different field, re-run op 'analyze' (see fovSelection). Do NOT continue to colours until the user is happy with the leveling.",
                        "Step 2 - Colours: run op 'colorize' with each channel's chosen colour to review the tinted channels (suggestedColorLabel is a starting point the user can override).",
                        "Step 3 - Active channels (REQUIRED - never skip): ASK THE USER which wavelengths are ACTIVE before any composite or write. Active = overlaid in the composite and enabled in WavelengthSettings.XML; inactive channels are still written but not overlaid/enabled. Do NOT assume all channels are active.",
                        "Step 4 - Composites: run op 'composite' with the chosen colours and the active flag set per the user's Step 3 answer, across the fields in compositeFields.",
                        "Step 5 - Write: run op 'write' to save WavelengthSettings.XML once the user approves.",
                    },
                    fovSelection = new
                    {
                        current = new { well = analysis.Field.Well, fov = analysis.Field.Fov },
                        advance = "Re-run op 'analyze' with exclude set to the field(s) already shown to advance to the next-best of the 12 ranked candidates.",
                        manual = "Re-run op 'analyze' with well + fov set to level a specific field (any field, or one from candidates).",
                    },
                    updatedImagePaths = montage,
                    imageFolder = analysis.ImageFolder,
                    metadataSource = analysis.MetadataSource,
                    metadataFound = analysis.MetadataFound,
                    analyzedField = new { well = analysis.Field.Well, fov = analysis.Field.Fov },
                    candidates = analysis.RankedCandidates.Select(r => new { well = r.Well, fov = r.Fov }).ToList(),
                    compositeFields = PickSpreadFields(analysis.RankedCandidates, 3).Select(f => new { well = f.Well, fov = f.Fov }).ToList(),
                    channels = analysis.Channels.Select(c => new
                    {
                        wv = c.WvIdx, fileWavelength = c.FileWavelength, name = c.Name, abbrev = c.Abbrev, emissionNm = c.EmissionNm,
                        gain = c.Gain, black = c.Black, source = new { well = c.SourceWell, fov = c.SourceFov },
                        rescued = c.Rescued, brightEnough = c.HasSignal,
                        suggestedColorName = WavelengthSettingsBuilder.NameForHex(WavelengthSettingsBuilder.SuggestColorHex(c.EmissionNm)),
                        suggestedColorLabel = WavelengthSettingsBuilder.ColorLabel(WavelengthSettingsBuilder.SuggestColorHex(c.EmissionNm)),
                        suggestedHex = WavelengthSettingsBuilder.SuggestColorHex(c.EmissionNm),
                    }).ToList(),
                };
            }
            case "colorize":
            {
                // Colorize needs both a well and a fov, and a non-empty channels array through
                // `ToChoices`.
                var (well, fov) = RequireField(spec);
                var choices = ToChoices(spec.Channels);
                var previews = WavelengthSettingsBuilder.RenderColoredChannels(imageDir, well, fov, choices, outDir, 560);
                progress?.Report($"Rendered {previews.Count} coloured channel image(s) for {well}/s{fov}.");
                // The returned montage path is the fixed name in the output folder, not one of the
                // returned preview paths.
                var cMontage = Path.Combine(outDir, "wv_colored_montage.jpg");
                return new
                {
                    op,
                    displayImage = cMontage,
                    standardDisplayImagePath = cMontage,
                    presentationHint = PreviewPresentationHint,
                    updatedImagePaths = previews,
                    field = new { well, fov },
                };
            }
            case "montage":
            {
                var (well, fov) = RequireField(spec);
                // Montage builds its panels straight from the channel specs instead of through
                // `ToChoices`, so it checks for a missing array here.
                if (spec.Channels == null)
                    throw new ArgumentException("montage requires a \"channels\" array.");
                // No abbreviation is passed, so the caption uses the channel name.
                var panels = spec.Channels.Select(c => new WvGrayPanel(c.Wv, c.Gain, c.Black, PanelLabel(c.Wv, null, c.Name, c.Gain, c.Black))).ToList();
                var rendered = WavelengthSettingsBuilder.RenderLeveledChannels(imageDir, well, fov, panels, outDir, 560);
                progress?.Report($"Re-rendered {rendered.Count} channel image(s) for {well}/s{fov}.");
                var luMontage = Path.Combine(outDir, "wv_leveled_montage.jpg");
                return new
                {
                    op,
                    displayImage = luMontage,
                    standardDisplayImagePath = luMontage,
                    presentationHint = PreviewPresentationHint,
                    updatedImagePaths = rendered,
                    field = new { well, fov },
                };
            }
            case "composite":
            {
                var choices = ToChoices(spec.Channels);
                // A non-empty fields list switches to the batch render and a stitched montage.
                // Otherwise the single-field path below needs well and fov.
                if (spec.Fields is { Count: > 0 })
                {
                    var batchFields = spec.Fields.Select(f => new WvFieldRef(f.Well, f.Fov)).ToList();
                    var images = WavelengthSettingsBuilder.RenderComposites(imageDir, batchFields, choices, outDir);
                    progress?.Report($"Rendered {images.Count} composite(s) in parallel across {batchFields.Count} field(s).");
                    var cMontage = WavelengthSettingsBuilder.StitchMontage(images, Path.Combine(outDir, "composite_montage.jpg"), 512);
                    return new
                    {
                        op,
                        imagePaths = images,
                        displayImage = cMontage,
                        standardDisplayImagePath = cMontage,
                        presentationHint = PreviewPresentationHint,
                        fields = batchFields.Select(f => new { well = f.Well, fov = f.Fov }).ToList(),
                    };
                }
                var (well, fov) = RequireField(spec);
                // An explicit `out` in the spec replaces the default composite file name.
                var cOut = spec.Out ?? Path.Combine(outDir, "wv_composite.jpg");
                WavelengthSettingsBuilder.RenderComposite(imageDir, well, fov, choices, cOut);
                progress?.Report($"Composite rendered for {well}/s{fov}: {cOut}");
                return new { op, displayImage = cOut, standardDisplayImagePath = cOut, presentationHint = PreviewPresentationHint, field = new { well, fov } };
            }
            case "write":
            {
                var choices = ToChoices(spec.Channels);
                var xmlOut = spec.Out ?? Path.Combine(outDir, "WavelengthSettings.XML");
                // An `out` without an .xml extension (compared ignoring case) is treated as a
                // folder. For example, "D:\run" becomes "D:\run\WavelengthSettings.XML".
                if (!Path.GetExtension(xmlOut).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    xmlOut = Path.Combine(xmlOut, "WavelengthSettings.XML");
                WavelengthSettingsBuilder.WriteXml(choices, xmlOut);
                progress?.Report("WavelengthSettings.XML written: " + xmlOut);
                return new { op, writtenFile = xmlOut };
            }
            default:
                // Reached for any op name not matched above after trimming and lower-casing.
                throw new ArgumentException($"Unknown wavelength op '{spec.Op}'. Use analyze | montage | composite | write.");
        }
    }

    /// <summary>
    /// Whitespace-only wells count as missing. Both values are checked before either is returned.
    /// </summary>
    private static (string Well, int Fov) RequireField(WavelengthOpSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.Well) || !spec.Fov.HasValue)
            throw new ArgumentException("This op requires \"well\" and \"fov\" in the spec.");
        return (spec.Well!, spec.Fov!.Value);
    }

    /// <summary>First <paramref name="count"/> candidates, on different wells when possible.
    /// Falls back to plain order if there aren't enough distinct wells.</summary>
    private static List<WvFieldRef> PickSpreadFields(IReadOnlyList<WvFieldRef> ranked, int count)
    {
        // The first pass takes the first candidate from each well not seen yet, comparing well
        // names case-insensitively and treating a null well as "". The second pass fills the
        // remaining slots in rank order. For ranked A1/1, A1/2, B2/1 and count 3, the first pass
        // picks A1/1 and B2/1, then the second adds A1/2. The result is therefore not strictly in
        // rank order.
        var picked = new List<WvFieldRef>(count);
        var seenWells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ranked)
        {
            if (picked.Count >= count) break;
            if (seenWells.Add(f.Well ?? "")) picked.Add(f);
        }
        // This loop only adds anything when there are fewer distinct wells than `count`. It stops
        // at `count` or when the candidates run out.
        foreach (var f in ranked)
        {
            if (picked.Count >= count) break;
            if (!picked.Contains(f)) picked.Add(f);
        }
        return picked;
    }

    /// <summary>Panel caption: "w2 DAPI  1/3200", falling back to the canonical name when the
    /// dye abbreviation is unknown.</summary>
    private static string PanelLabel(int wv, string? abbrev, string? name, double gain, int black)
    {
        var gainLabel = gain.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        // The abbreviation wins when it is non-blank; otherwise the trimmed name is used. For wv
        // 2, name " DAPI ", gain 3200 and black 100, the caption is "w2 DAPI  3200/100". With no
        // dye at all it is "w2  3200/100".
        var dye = !string.IsNullOrWhiteSpace(abbrev) ? abbrev! : (name ?? "").Trim();
        return string.IsNullOrEmpty(dye) ? $"w{wv}  {gainLabel}/{black}" : $"w{wv} {dye}  {gainLabel}/{black}";
    }

    private static IReadOnlyList<WvChannelChoice> ToChoices(List<WavelengthChannelSpec>? channels)
    {
        if (channels == null || channels.Count == 0)
            throw new ArgumentException("This op requires a \"channels\" array in the spec.");
        // A missing hex defaults to white "FFFFFF". Active and Invert pass through unchanged, and
        // a null or empty list throws before any choice is built.
        return channels.Select(c => new WvChannelChoice(c.Wv, c.Gain, c.Black, c.Hex ?? "FFFFFF", c.Active, c.Invert)).ToList();
    }
}
