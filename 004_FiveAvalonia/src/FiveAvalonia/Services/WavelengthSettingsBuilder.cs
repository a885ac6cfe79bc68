/*
 * Turns a folder of 16-bit channel images into per-channel display settings, preview tiles, colour
 * composites and a settings XML. Analyze indexes the files through BuildIndex, samples fields,
 * auto-levels and scores every channel of each, and picks a representative field. BuildChannels
 * then turns that field's black and white points into rounded black levels and gains. The
 * renderers take black and gain back from the caller, resolve the field again through BuildIndex,
 * convert gain to a white point and level each file with LevelToGray8. Static caches keyed by
 * image folder or metadata path are shared by all calls, and VendorIndexFor only sees what
 * BuildIndex cached first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using OpenCvSharp;
using CoreImageLoader;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

// Builds the wavelength display settings (per-channel black level and gain) for an image folder.
// The channel images are indexed from the image-folder metadata, the vendor plate metadata or the
// *_<WELL>_s<FOV>_w<N>_*.tif file names. A sample of fields is auto-leveled per channel (KDE, or the
// transmitted-light variant) and scored by foreground coverage, and a representative field is picked.
// The same leveling (CoreLogic.LevelingFast) drives the leveled, coloured and composite previews.
public static class WavelengthSettingsBuilder
{
    // Number of fields scored per analysis, spread over at most WellsToSample wells.
    private const int CandidateCount = 12;
    /// <summary>
    /// SampleCandidateFields divides CandidateCount by the number of wells actually sampled and
    /// rounds up. Three wells give up to ceil(12/3) = 4 fields each and two wells up to 6, so the
    /// total falls short of 12 when wells have few complete fields.
    /// </summary>
    private const int WellsToSample = 3;

    /// <summary>
    /// Both gray renderers write their montage under this one name in outDir, so a later render
    /// replaces the earlier montage; the coloured renderer uses the separate name below.
    /// </summary>
    public const string MontageFileName = "wv_leveled_montage.jpg";
    public const string ColoredMontageFileName = "wv_colored_montage.jpg";
    // Below this fraction of pixels above the black point a channel counts as dark in a field.
    internal const double WavelengthSignalFloor = 0.005;

    // Suggests a display colour (RRGGBB) for an emission wavelength in nm.
    public static string SuggestColorHex(int emissionNm) => emissionNm switch
    {
        > 0 and < 470 => "0000FF",        // Blue
        >= 470 and < 500 => "00FFFF",     // Cyan
        >= 500 and < 545 => "00FF00",     // Green
        >= 545 and < 580 => "FFFF00",     // Yellow
        >= 580 and < 620 => "FF8000",     // Orange
        >= 620 and < 680 => "FF0000",     // Red
        >= 680 and < 740 => "FF00FF",     // Far-red / Magenta
        _ => "FFFFFF",                    // unknown / out of range
    };

    /// <summary>
    /// Normalizes before matching by trimming blanks and a leading '#' and uppercasing, so '#ff8000
    /// ' and 'FF8000' both give 'Orange'. Any value outside the table comes back as '#' plus the
    /// normalized text, e.g. '12ab34' becomes '#12AB34'.
    /// </summary>
    public static string NameForHex(string hex)
    {
        var clean = (hex ?? "").Trim().TrimStart('#').ToUpperInvariant();
        return clean switch
        {
            "FF0000" => "Red",
            "00FF00" => "Green",
            "0000FF" => "Blue",
            "00FFFF" => "Cyan",
            "FF00FF" => "Magenta",
            "FFFF00" => "Yellow",
            "FF8000" => "Orange",
            "8000FF" or "800080" => "Purple",
            "FFFFFF" => "White",
            "000000" => "Black",
            "808080" => "Gray",
            _ => "#" + clean,
        };
    }

    public static string ColorLabel(string hex)
    {
        // Named colours get their normalized hex appended, e.g. 'ff0000' gives 'Red (FF0000)'. An
        // unnamed colour is returned only in NameForHex's '#' form, so the hex is not shown twice.
        var name = NameForHex(hex);
        if (name.StartsWith("#", StringComparison.Ordinal)) return name;
        return $"{name} ({(hex ?? "").Trim().TrimStart('#').ToUpperInvariant()})";
    }

    // Label showing the sensitivity together with the underlying 0..255 threshold.
    public static string SensitivityLabel(int threshold) =>
        $"Sensitivity {ViewModels.WavelengthRow.ThresholdToSensitivity(threshold)} T({threshold}/255)";

    // ---- helpers --------------------------------------------------------
    // JPEG writer at quality 90.
    private static void WriteJpeg(Mat image, string path) =>
        Cv2.ImWrite(path, image, new ImageEncodingParam(ImwriteFlags.JpegQuality, 90));

    // ---- analysis -------------------------------------------------------
    public static WavelengthAnalysis Analyze(string imageDir, IReadOnlyList<WvFieldRef>? exclude = null, WvFieldRef? preferred = null)
    {
        // BuildIndex runs first because, for vendor metadata, it fills VendorIndexCache, and
        // VendorIndexFor below only reads that cache. Reversing the order would lose the camera
        // range and the transmitted-light channels.
        var index = BuildIndex(imageDir, out var scanDir, out var wavelengths);
        var (metadata, metadataFile) = LoadChannelMetadata(imageDir);
        var vendor = VendorIndexFor(imageDir);
        // The set is looked up with wv - 1, i.e. by zero-based wavelength index. Without vendor
        // metadata, no channel uses the transmitted-light leveling.
        IReadOnlySet<int> transmitted = vendor?.TransmittedLightChannels ?? new HashSet<int>();

        // Score a sample of fields (busyness = mean foreground fraction across the channels).
        var candidates = SampleCandidateFields(index, wavelengths);
        // Scoring decodes every channel of every candidate, so this is the costly step. The result
        // order depends on thread scheduling, and every consumer below sorts by busyness or
        // fraction before picking.
        var scored = ScoreCandidates(candidates, wavelengths, transmitted);

        // The field list holds every scored field plus an explicitly requested one.
        var coverage = new List<CandidateScore>(scored);
        CandidateScore? representative;
        bool anyDark = false;

        // A requested field skips the exclusion list entirely. Its score is reused when it was
        // already sampled, which keeps a single object in coverage because the Contains check
        // compares references. Otherwise it is scored on its own, which throws when a wavelength
        // file is missing.
        if (preferred is not null)
        {
            representative = scored.FirstOrDefault(s => string.Equals(s.Well, preferred.Well, StringComparison.OrdinalIgnoreCase)
                && s.Fov == preferred.Fov) ?? ScoreSpecificField(imageDir, preferred.Well, preferred.Fov, wavelengths, transmitted);
            if (!coverage.Contains(representative)) coverage.Add(representative);
        }
        else
        {
            var excluded = new HashSet<(string Well, int Fov)>((exclude ?? Array.Empty<WvFieldRef>()).Select(e => (e.Well, e.Fov)));
            representative = SelectRepresentative(scored.Where(s => !excluded.Contains((s.Well, s.Fov))).ToList(), wavelengths);

            // No non-excluded field of the first sample has signal in every channel. A second
            // sample is drawn from other wells, preferring wells that share neither row nor column
            // with the first sample's wells, and it is added to the field list.
            if (representative is null)
            {
                var wellList = scored.Select(s => s.Well).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var wideCandidates = SampleCandidateFields(index, wavelengths, avoidWells: wellList, diversifyFromWells: wellList);
                var wideScored = ScoreCandidates(wideCandidates, wavelengths, transmitted);
                coverage.AddRange(wideScored);
                // anyDark is set as soon as the first sample fails, even when the wider sample
                // then yields a representative.
                anyDark = true;
                // This is the last resort when neither sample has a field lit in every channel. It
                // takes the field with the most channels at or above the floor, breaking ties by
                // busyness, from both samples and ignoring the exclusion list. coverage cannot be
                // empty here because SampleCandidateFields throws when no complete field exists.
                representative = SelectRepresentative(wideScored.Where(s => !excluded.Contains((s.Well, s.Fov))).ToList(), wavelengths)
                    ?? coverage.OrderByDescending(s => wavelengths.Count(wv => s.Fracs[wv] >= WavelengthSignalFloor)).ThenByDescending(s => s.Busyness).First();
            }
        }
        // Without vendor metadata, the full 16-bit range of 65535 is passed as the camera maximum
        // for the gain calculation.
        var channels = BuildChannels(representative, coverage, wavelengths, metadata, vendor?.CameraMaxIntensity ?? 65535);

        // Every scored field is returned, busiest first, so the caller can offer other fields; the
        // representative is also returned separately.
        var fields = coverage.OrderByDescending(s => s.Busyness).Select(s => new WvFieldRef(s.Well, s.Fov)).ToList();
        // anyDark: no field of the first sample had signal in every channel.
        return new WavelengthAnalysis(scanDir, metadataFile, metadata.Count > 0,
            new WvFieldRef(representative.Well, representative.Fov), fields, channels, anyDark);
    }

    /// <summary>
    /// Each parallel task builds its own level and fraction dictionaries, so the ConcurrentBag is
    /// the only shared state. Busyness is the plain mean of the channel fractions: fractions 0.02
    /// and 0.30 give 0.16.
    /// </summary>
    private static List<CandidateScore> ScoreCandidates(
        List<(string Well, int Fov, Dictionary<int, string> Wvs)> candidates, int[] wavelengths,
        IReadOnlySet<int> transmitted)
    {
        var bag = new ConcurrentBag<CandidateScore>();
        Parallel.ForEach(candidates, c =>
        {
            var levels = new Dictionary<int, (ushort black, ushort white)>();
            var fracs = new Dictionary<int, double>();
            foreach (var wv in wavelengths)
            {
                // Indexing c.Wvs[wv] cannot miss because SampleCandidateFields keeps only fields
                // that contain every wavelength.
                var (black, white, frac) = LevelAndForeground(c.Wvs[wv], transmitted.Contains(wv - 1));
                levels[wv] = (black, white);
                fracs[wv] = frac;
            }
            bag.Add(new CandidateScore
            {
                Well = c.Well,
                Fov = c.Fov,
                Wvs = c.Wvs,
                Levels = levels,
                Fracs = fracs,
                Busyness = fracs.Count > 0 ? fracs.Values.Average() : 0,
            });
        });
        return bag.ToList();
    }

    /// <summary>
    /// Resolves the field through a full index build, so an unknown well or FOV throws
    /// InvalidOperationException from ResolveField. A field lacking one of the wavelengths throws
    /// ArgumentException below. Otherwise it scores exactly like ScoreCandidates, but sequentially.
    /// </summary>
    private static CandidateScore ScoreSpecificField(
        string imageDir, string well, int fov, int[] wavelengths,
        IReadOnlySet<int> transmitted)
    {
        var wvs = ResolveField(imageDir, well, fov);
        if (wvs is null || wvs.Count == 0)
            throw new ArgumentException($"Requested FOV {well}/s{fov} was not found (or has no channel images) under {imageDir}.");

        var levels = new Dictionary<int, (ushort black, ushort white)>();
        var fracs = new Dictionary<int, double>();
        foreach (var wv in wavelengths)
        {
            if (!wvs.TryGetValue(wv, out var path))
                throw new ArgumentException($"Requested FOV {well}/s{fov} is missing wavelength w{wv}.");
            var (black, white, frac) = LevelAndForeground(path, transmitted.Contains(wv - 1));
            levels[wv] = (black, white);
            fracs[wv] = frac;
        }
        return new CandidateScore
        {
            Well = well,
            Fov = fov,
            Wvs = wvs,
            Levels = levels,
            Fracs = fracs,
            Busyness = fracs.Count > 0 ? fracs.Values.Average() : 0,
        };
    }

    private static CandidateScore? SelectRepresentative(IReadOnlyList<CandidateScore> scored, int[] wavelengths)
    {
        // Among candidates that have signal in every channel, take the busiest third and return its median.
        var live = scored
            .Where(s => wavelengths.All(wv => s.Fracs.TryGetValue(wv, out var f) && f >= WavelengthSignalFloor))
            .OrderByDescending(s => s.Busyness)
            .ToList();
        // Returning null tells Analyze to widen the search; an empty or all-dark list ends here.
        if (live.Count == 0)
            return null;

        // Seven live candidates give take = ceil(7/3) = 3, and index 3/2 = 1 picks the middle of
        // the three busiest. With four live, take = 2 and index 1 picks the less busy of the two;
        // a single live candidate is returned as is. A missing fraction counts as no signal.
        int take = Math.Max(1, (int)Math.Ceiling(live.Count / 3.0));
        var representatives = live.Take(take).ToList();
        return representatives[representatives.Count / 2];
    }

    /// <summary>
    /// Builds one settings row per wavelength in file order. Names and emission come from metadata
    /// keyed by the zero-based index wv - 1, falling back to 'w&lt;N&gt;' and 0 nm. Gain comes from
    /// the white point via WavelengthRow.ResolveAutoGain and the camera maximum, and black comes
    /// from RoundBlack. The last two constructor flags are (false, true) for a channel lit in the
    /// chosen field, (true, true) for borrowed levels and (false, false) for a dark channel kept as
    /// is.
    /// </summary>
    private static List<WvChannelLevel> BuildChannels(
        CandidateScore chosen, IReadOnlyList<CandidateScore> allScored, int[] wavelengths,
        Dictionary<int, ChannelMeta> meta, int cameraMaxIntensity)
    {
        // When exactly one channel is dark in the chosen field, its levels are taken from the scored
        // field where that channel has the most signal.
        bool isDark = wavelengths.Count(wv => chosen.Fracs[wv] < WavelengthSignalFloor) == 1;
        var channels = new List<WvChannelLevel>();
        foreach (var wv in wavelengths)
        {
            var widx = wv - 1;
            meta.TryGetValue(widx, out var m);
            var name = m?.Name ?? $"w{wv}";
            var abbrev = NormalizeChannelAbbreviation(m?.Abbrev, name, widx);
            var emission = m?.EmissionNm ?? 0;
            // With two or more dark channels isDark is false, so every dark channel keeps the
            // chosen field's own levels and gets no donor.
            if (chosen.Fracs[wv] >= WavelengthSignalFloor)
            {
                var (black, white) = chosen.Levels[wv];
                channels.Add(new WvChannelLevel(wv, wv, name, abbrev, emission,
                    FiveAvalonia.ViewModels.WavelengthRow.ResolveAutoGain(white, cameraMaxIntensity), RoundBlack(black), chosen.Well, chosen.Fov, false, true));
            }
            else
            {
                // The donor is the scored field with the highest fraction for this channel. When
                // no scored field reached the floor there is no donor, and the chosen field's
                // levels are used.
                CandidateScore? donor = isDark
                    ? allScored.Where(s => s.Fracs[wv] >= WavelengthSignalFloor).OrderByDescending(s => s.Fracs[wv]).FirstOrDefault()
                    : null;
                if (donor is not null)
                {
                    var (black, white) = donor.Levels[wv];
                    channels.Add(new WvChannelLevel(wv, wv, name, abbrev, emission,
                        FiveAvalonia.ViewModels.WavelengthRow.ResolveAutoGain(white, cameraMaxIntensity), RoundBlack(black), donor.Well, donor.Fov, true, true));
                }
                else
                {
                    var (black, white) = chosen.Levels[wv];
                    channels.Add(new WvChannelLevel(wv, wv, name, abbrev, emission,
                        FiveAvalonia.ViewModels.WavelengthRow.ResolveAutoGain(white, cameraMaxIntensity), RoundBlack(black), chosen.Well, chosen.Fov, false, false));
                }
            }
        }
        return channels;
    }

    /// <summary>
    /// Rounds the black point to the nearest 100, with Math.Round's default round-to-even rule on
    /// exact halves: 1249 gives 1200, 1250 gives 1200 and 1350 gives 1400.
    /// </summary>
    private static int RoundBlack(ushort black) =>
        (int)(Math.Round(black / 100.0) * 100);

    /// <summary>
    /// The leading letters form the row and the digits after them the column: 'B07' gives 'B' and
    /// 7, and 'AA12' gives 'AA' and 12. A label with no digits after its letters gets column 0.
    /// </summary>
    internal static string WellRow(string well) => new((well ?? "").TakeWhile(char.IsLetter).ToArray());
    internal static int WellColumn(string well) =>
        int.TryParse(new string((well ?? "").SkipWhile(char.IsLetter).TakeWhile(char.IsDigit).ToArray()), out int col) ? col : 0;

    // ---- previews -------------------------------------------------------
    // Leveled gray tiles of one field (one per panel), plus a side-by-side montage.
    public static IReadOnlyList<string> RenderLeveledChannels(string imageDir, string well, int fov, IReadOnlyList<WvGrayPanel> panels, string outDir, int panel = 560)
    {
        // Switches on the shared decoded-image disk cache for the whole process; nothing here
        // turns it off again.
        EnableDecodedCache();
        var wvs = ResolveField(imageDir, well, fov);
        // Pings one file of the field before the parallel loop. DecodeGray16Cached pings again
        // only while CoreLogic.ByteCache is null or Template_Width is 0.
        WarmDecodedCache(wvs.Values.FirstOrDefault());
        Directory.CreateDirectory(outDir);
        // Panels for wavelengths the field lacks are dropped without error, and sorting by
        // wavelength fixes the left-to-right order of the montage.
        var ordered = panels.Where(p => wvs.ContainsKey(p.FileWavelength)).OrderBy(p => p.FileWavelength).ToList();
        var tiles = new Mat?[ordered.Count];
        var paths = new string?[ordered.Count];
        // Each iteration writes only slot i of tiles and paths, so the arrays need no locking.
        Parallel.For(0, ordered.Count, i =>
        {
            var grayPanel = ordered[i];
            // GainToWhite turns the caller's gain back into a white point, reversing how gain was
            // derived from white, before the image is leveled to 8 bits.
            using var leveled = LevelToGray8(wvs[grayPanel.FileWavelength], (ushort)grayPanel.Black, GainToWhite(grayPanel.Gain, grayPanel.Black), cached: true);
            var tile = ResizeToFitCanvas(leveled, panel, panel);
            // Converting to three channels lets DrawBlueLabel draw a coloured caption and gives
            // every tile the same type for HConcat.
            Cv2.CvtColor(tile, tile, ColorConversionCodes.GRAY2BGR);
            DrawBlueLabel(tile, grayPanel.Label);
            var path = Path.Combine(outDir, $"leveled_w{grayPanel.FileWavelength}.jpg");
            WriteJpeg(tile, path);
            tiles[i] = tile;
            paths[i] = path;
        });
        var built = tiles.OfType<Mat>().ToArray();
        try
        {
            if (built.Length != 0)
            {
                using var montage = new Mat();
                // HConcat needs equal heights and types. Every tile is a panel x panel BGR canvas
                // from ResizeToFitCanvas, so this holds.
                Cv2.HConcat(built, montage);
                WriteJpeg(montage, Path.Combine(outDir, MontageFileName));
            }
            // Only the per-channel tile paths are returned; the montage goes to the fixed
            // MontageFileName.
            return paths.OfType<string>().ToList();
        }
        finally
        {
            // This method owns the tiles and disposes them even when the montage write throws.
            foreach (var tile in tiles)
                tile?.Dispose();
        }
    }

    // Leveled gray tiles where each panel may come from its own field, plus a side-by-side montage.
    public static IReadOnlyList<string> RenderLeveledChannelsPerField(string imageDir, IReadOnlyList<(WvGrayPanel Panel, string Well, int Fov)> items, string outDir, int panel = 560)
    {
        EnableDecodedCache();
        Directory.CreateDirectory(outDir);
        var ordered = items.OrderBy(it => it.Panel.FileWavelength).ToList();
        // Each distinct field is resolved once, but every ResolveField call builds a full index of
        // imageDir, so many distinct fields cost several scans.
        var fieldCache = ordered.Select(it => (it.Well, it.Fov)).Distinct()
            .ToDictionary(f => f, f => ResolveField(imageDir, f.Well, f.Fov));
        WarmDecodedCache(fieldCache.Values.FirstOrDefault()?.Values.FirstOrDefault());
        var tiles = new Mat?[ordered.Count];
        var paths = new string?[ordered.Count];
        Parallel.For(0, ordered.Count, i =>
        {
            var (grayPanel, fieldWell, fieldFov) = ordered[i];
            // A panel whose field lacks its wavelength is skipped and leaves a null slot, which
            // the OfType filters below drop.
            if (!fieldCache[(fieldWell, fieldFov)].TryGetValue(grayPanel.FileWavelength, out var file))
                return;
            using var leveled = LevelToGray8(file, (ushort)grayPanel.Black, GainToWhite(grayPanel.Gain, grayPanel.Black), cached: true);
            var tile = ResizeToFitCanvas(leveled, panel, panel);
            Cv2.CvtColor(tile, tile, ColorConversionCodes.GRAY2BGR);
            DrawBlueLabel(tile, grayPanel.Label);
            // Tile names carry only the wavelength, not the field, and follow the same naming as
            // RenderLeveledChannels.
            var path = Path.Combine(outDir, $"leveled_w{grayPanel.FileWavelength}.jpg");
            WriteJpeg(tile, path);
            tiles[i] = tile;
            paths[i] = path;
        });
        var built = tiles.OfType<Mat>().ToArray();
        try
        {
            if (built.Length != 0)
            {
                using var montage = new Mat();
                Cv2.HConcat(built, montage);
                WriteJpeg(montage, Path.Combine(outDir, MontageFileName));
            }
            return paths.OfType<string>().ToList();
        }
        finally
        {
            foreach (var tile in tiles)
                tile?.Dispose();
        }
    }

    // Leveled tiles tinted with each channel's display colour, plus a side-by-side montage.
    public static IReadOnlyList<string> RenderColoredChannels(string imageDir, string well, int fov, IReadOnlyList<WvChannelChoice> channels, string outDir, int panel = 560)
    {
        EnableDecodedCache();
        var wvs = ResolveField(imageDir, well, fov);
        WarmDecodedCache(wvs.Values.FirstOrDefault());
        Directory.CreateDirectory(outDir);
        // Choices for wavelengths missing from the field are dropped, as in the gray renderer.
        var ordered = channels.Where(c => wvs.ContainsKey(c.FileWavelength)).OrderBy(c => c.FileWavelength).ToList();
        var tiles = new Mat?[ordered.Count];
        var paths = new string?[ordered.Count];
        Parallel.For(0, ordered.Count, i =>
        {
            var choice = ordered[i];
            var (r, g, b) = HexToRgb(choice.ColorHex);
            using var leveled = LevelToGray8(wvs[choice.FileWavelength], (ushort)choice.Black, GainToWhite(choice.Gain, choice.Black), cached: true);
            using var blueMat = new Mat();
            using var greenMat = new Mat();
            using var redMat = new Mat();
            // Tints by scaling the leveled gray into each BGR plane by colour component / 255. For
            // orange FF8000, a gray value of 200 becomes R 200, G about 100 (200 x 128 / 255) and
            // B 0; ConvertTo rounds and saturates to 8 bits.
            leveled.ConvertTo(blueMat, MatType.CV_8UC1, b / 255.0);
            leveled.ConvertTo(greenMat, MatType.CV_8UC1, g / 255.0);
            leveled.ConvertTo(redMat, MatType.CV_8UC1, r / 255.0);
            using var merged = new Mat();
            // OpenCV keeps colour images in BGR order, so the planes are merged blue, green, red.
            Cv2.Merge(new[] { blueMat, greenMat, redMat }, merged);
            var tile = ResizeToFitCanvas(merged, panel, panel);
            // The caption shows the file wavelength and the colour name with its hex, e.g. 'w2
            // Green (00FF00)'.
            DrawBlueLabel(tile, $"w{choice.FileWavelength}  {ColorLabel(choice.ColorHex)}");
            var path = Path.Combine(outDir, $"colored_w{choice.FileWavelength}.jpg");
            WriteJpeg(tile, path);
            tiles[i] = tile;
            paths[i] = path;
        });
        var built = tiles.OfType<Mat>().ToArray();
        try
        {
            if (built.Length != 0)
            {
                using var montage = new Mat();
                Cv2.HConcat(built, montage);
                WriteJpeg(montage, Path.Combine(outDir, ColoredMontageFileName));
            }
            return paths.OfType<string>().ToList();
        }
        finally
        {
            foreach (var tile in tiles)
                tile?.Dispose();
        }
    }

    // Joins existing images side by side, each scaled to the panel height. Returns "" when none could be read.
    public static string StitchMontage(IReadOnlyList<string> imagePaths, string outPath, int panel = 512)
    {
        // Every readable image is scaled to exactly panel pixels high with its aspect kept, so
        // 1024 x 768 at panel 512 becomes 683 x 512. Missing, blank-named and undecodable paths
        // are skipped. scaled owns the resized Mats, and the finally block disposes them even on
        // an exception.
        var scaled = new List<Mat>();
        try
        {
            foreach (var path in imagePaths ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    continue;
                var image = Cv2.ImRead(path, ImreadModes.Color);
                if (image.Empty())
                {
                    image.Dispose();
                    continue;
                }
                var resized = new Mat();
                // Math.Max(1, Height) guards the division, and the outer Math.Max keeps very
                // narrow images at least one pixel wide.
                int width = Math.Max(1, (int)Math.Round(image.Width * ((double)panel / Math.Max(1, image.Height))));
                Cv2.Resize(image, resized, new Size(width, panel), 0, 0, InterpolationFlags.Linear);
                image.Dispose();
                scaled.Add(resized);
            }
            if (scaled.Count == 0)
                return "";
            using var montage = new Mat();
            Cv2.HConcat(scaled.ToArray(), montage);
            // A bare file name has no directory part, so the current folder '.' is used.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath) ?? ".");
            WriteJpeg(montage, outPath);
            return outPath;
        }
        finally
        {
            foreach (var mat in scaled)
                mat.Dispose();
        }
    }

    // Scales the source to fit inside width x height (aspect kept) and centres it on a black canvas.
    internal static Mat ResizeToFitCanvas(Mat source, int width, int height)
    {
        // An empty input yields an empty Mat, not a black canvas.
        if (source is null || source.Empty())
            return new Mat();
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // For 2048 x 1536 into 560 x 560, scale = min(0.273, 0.365) = 0.273. The result is a 560 x
        // 420 image placed 70 pixels down on the black canvas.
        double scale = Math.Min((double)width / source.Width, (double)height / source.Height);
        // Clamping to the canvas size stops rounding from producing a rectangle one pixel larger
        // than the canvas, which the ROI below would reject.
        int scaledWidth = Math.Max(1, Math.Min(width, (int)Math.Round(source.Width * scale)));
        int scaledHeight = Math.Max(1, Math.Min(height, (int)Math.Round(source.Height * scale)));
        var canvas = new Mat(height, width, source.Type(), Scalar.All(0));
        using var resized = new Mat();
        // Area interpolation is used when shrinking and linear interpolation when enlarging.
        Cv2.Resize(source, resized, new Size(scaledWidth, scaledHeight), 0, 0, scale < 1 ? InterpolationFlags.Area : InterpolationFlags.Linear);
        int x = (width - scaledWidth) / 2;
        int y = (height - scaledHeight) / 2;
        // The ROI shares the canvas pixels, so copying into it writes the image into the returned
        // canvas.
        using var roi = new Mat(canvas, new Rect(x, y, scaledWidth, scaledHeight));
        resized.CopyTo(roi);
        return canvas;
    }

    // Blue caption with a black outline in the tile's top-left corner.
    private static void DrawBlueLabel(Mat tile, string text)
    {
        // The origin is the left end of the text baseline. Black text five pixels thick is drawn
        // first and the same text two pixels thick on top, leaving a black rim. Scalar(255, 90, 0)
        // is blue because OpenCV colours are BGR.
        var origin = new Point(12, 34);
        Cv2.PutText(tile, text, origin, HersheyFonts.HersheySimplex, 0.7, new Scalar(0, 0, 0), 5, LineTypes.AntiAlias);
        Cv2.PutText(tile, text, origin, HersheyFonts.HersheySimplex, 0.7, new Scalar(255, 90, 0), 2, LineTypes.AntiAlias);
    }

    // ---- composites -----------------------------------------------------
    public static void RenderComposite(string imageDir, string well, int fov, IReadOnlyList<WvChannelChoice> channels, string outPng)
    {
        // Resolves a single field and writes its composite. WriteJpeg passes a JPEG quality, but
        // OpenCV's ImWrite picks the encoder from the path's extension, so outPng decides the
        // format.
        EnableDecodedCache();
        var wvs = ResolveField(imageDir, well, fov);
        WarmDecodedCache(wvs.Values.FirstOrDefault());
        RenderCompositeFromFiles(wvs, channels, outPng);
    }

    public static IReadOnlyList<string> RenderComposites(string imageDir, IReadOnlyList<WvFieldRef> fields, IReadOnlyList<WvChannelChoice> channels, string outDir)
    {
        EnableDecodedCache();
        // The index is built once for all fields instead of once per field through ResolveField.
        var index = BuildIndex(imageDir, out _, out _);
        Directory.CreateDirectory(outDir);
        // Warms the cache with the first file of the first requested field that exists in the
        // index.
        foreach (var field in fields)
        {
            if (index.TryGetValue(field.Well, out var fovs) && fovs.TryGetValue(field.Fov, out var wvs) && wvs.Count > 0)
            {
                WarmDecodedCache(wvs.Values.First());
                break;
            }
        }
        var outPaths = new string?[fields.Count];
        // Fields absent from the index leave a null slot and no file. Each slot is written by one
        // iteration only, so no locking is needed. Output names look like composite_B07s3.jpg.
        Parallel.For(0, fields.Count, i =>
        {
            var target = fields[i];
            if (!index.TryGetValue(target.Well, out var targetFovs) || !targetFovs.TryGetValue(target.Fov, out var targetWvs))
                return;
            var path = Path.Combine(outDir, $"composite_{target.Well}s{target.Fov}.jpg");
            RenderCompositeFromFiles(targetWvs, channels, path);
            outPaths[i] = path;
        });
        return outPaths.OfType<string>().ToList();
    }

    // Sums the active channels, each leveled and tinted with its colour, into one image.
    private static void RenderCompositeFromFiles(Dictionary<int, string> wvs, IReadOnlyList<WvChannelChoice> channels, string outPng)
    {
        // Adds the tinted channels with 8-bit saturation, so overlaps clip at 255: red FF0000 at
        // 200 plus yellow FFFF00 at 100 gives R 255 (300 clipped), G 100, B 0. Inactive choices
        // and wavelengths missing from the field are skipped. When none remain, nothing is written
        // and any existing file is left as it was.
        Mat? composite = null;
        try
        {
            foreach (var choice in channels.Where(c => c.Active))
            {
                if (!wvs.TryGetValue(choice.FileWavelength, out var file))
                    continue;
                var (r, g, b) = HexToRgb(choice.ColorHex);
                using var leveled = LevelToGray8(file, (ushort)choice.Black, GainToWhite(choice.Gain, choice.Black), cached: true);
                using var blueMat = new Mat();
                using var greenMat = new Mat();
                using var redMat = new Mat();
                leveled.ConvertTo(blueMat, MatType.CV_8UC1, b / 255.0);
                leveled.ConvertTo(greenMat, MatType.CV_8UC1, g / 255.0);
                leveled.ConvertTo(redMat, MatType.CV_8UC1, r / 255.0);
                using var merged = new Mat();
                Cv2.Merge(new[] { blueMat, greenMat, redMat }, merged);
                // The first channel is cloned because merged is disposed at the end of the
                // iteration; later channels are added into composite in place.
                if (composite is null)
                    composite = merged.Clone();
                else
                    Cv2.Add(composite, merged, composite);
            }
            if (composite is null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(outPng) ?? ".");
            WriteJpeg(composite, outPng);
        }
        finally
        {
            composite?.Dispose();
        }
    }

    // ---- decoded image cache --------------------------------------------
    private static void EnableDecodedCache()
    {
        // This is a static flag, so it applies to every HybridCache user in the process, not only
        // to these renders.
        HybridCache.DecodedDiskCacheEnabled = true;
    }

    private static void WarmDecodedCache(string? anyFileInFolder)
    {
        // A null or empty path, e.g. from a field with no files, skips warming.
        if (string.IsNullOrEmpty(anyFileInFolder))
            return;
        var file = new FileInfo(anyFileInFolder);
        CoreLogic.PingForTemplate(file.FullName, file);
    }

    private static Mat DecodeGray16Cached(string path)
    {
        // Decodes through CoreLogic.ByteCache when it is available, pinging the template first
        // while the cache or template width is not set. A missing cache or a null cache entry
        // falls back to a plain decode. The cache entry is disposed once CoreLogic.ToMat has built
        // the Mat.
        var file = new FileInfo(path);
        if (CoreLogic.ByteCache is null || CoreLogic.Template_Width == 0)
            CoreLogic.PingForTemplate(file.FullName, file);
        var cache = CoreLogic.ByteCache;
        if (cache is null)
            return CoreLogic.DecodeToGray16(file);
        var bytes = cache.GetOrAdd(file, false, -1);
        if (bytes is null)
            return CoreLogic.DecodeToGray16(file);
        try
        {
            return CoreLogic.ToMat(bytes);
        }
        finally
        {
            bytes.Dispose();
        }
    }

    // ---- settings file --------------------------------------------------
    public static void WriteXml(IReadOnlyList<WvChannelChoice> channels, string outXml)
    {
        // Writes one entry per channel in file-wavelength order, with colour mode 'Sum' and
        // clipping off. Each entry stores the zero-based index FileWavelength - 1, the colour
        // without '#', the gain as Brightness and the black level as Brightness_Low. Wavelength 2
        // with gain 1.5 and black 300 becomes wvIdx 1, Brightness 1.5, Brightness_Low 300. A null
        // colour is saved as FFFFFF.
        var parameters = new wvDisplayParams { ColorCalcTypeStr = "Sum", UseClipping = false };
        foreach (var channel in channels.OrderBy(c => c.FileWavelength))
        {
            parameters.Add(new wvDisplayParam
            {
                wvIdx = (short)(channel.FileWavelength - 1),
                Color = (channel.ColorHex ?? "FFFFFF").TrimStart('#'),
                Brightness = (float)channel.Gain,
                Brightness_Low = (float)channel.Black,
                Active = channel.Active,
                Invert = channel.Invert,
                ObjectAnalysis = false,
            });
        }
        Directory.CreateDirectory(Path.GetDirectoryName(outXml) ?? ".");
        parameters.Save(outXml);
    }

    // ---- indexing -------------------------------------------------------
    // well -> fov -> file wavelength (1-based) -> image path.
    private static Dictionary<string, Dictionary<int, Dictionary<int, string>>> BuildIndex(string imageDir, out string scanDir, out int[] wavelengths)
    {
        // Tries three sources in order: image-folder metadata, vendor plate metadata, then file
        // names. Every source keys wells case-insensitively and uses 1-based file wavelengths. The
        // two metadata sources keep only the earliest timepoint themselves.
        if (!Directory.Exists(imageDir))
            throw new DirectoryNotFoundException("Image folder not found: " + imageDir);
        if (TryBuildImageFolderMetadataIndex(imageDir, out var metadataIndex, out wavelengths))
        {
            scanDir = imageDir;
            return metadataIndex;
        }
        // scanDir here is the image folder recorded in the vendor index.
        if (TryBuildVendorMetadataIndex(imageDir, out metadataIndex, out wavelengths, out scanDir))
            return metadataIndex;

        scanDir = ResolveImageScanDir(imageDir);
        var index = new Dictionary<string, Dictionary<int, Dictionary<int, string>>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, RepeatedChannelFiles>? repeated = null;
        foreach (var file in EnumerateTiffFiles(scanDir))
        {
            // Files whose names lack the _<well>_s<fov>_w<n>_ pattern are ignored.
            // 'plate_B07_s3_w2_x.tif' gives well B07, FOV 3, wavelength 2.
            var match = NamePattern.Match(Path.GetFileName(file));
            if (!match.Success)
                continue;
            var well = match.Groups["well"].Value;
            int fov = int.Parse(match.Groups["fov"].Value, CultureInfo.InvariantCulture);
            int wv = int.Parse(match.Groups["wv"].Value, CultureInfo.InvariantCulture);
            if (!index.TryGetValue(well, out var fovs))
                index[well] = fovs = new Dictionary<int, Dictionary<int, string>>();
            if (!fovs.TryGetValue(fov, out var channels))
                fovs[fov] = channels = new Dictionary<int, string>();
            // A second file for the same well, FOV and wavelength marks a time series. The entry
            // keeps the first file seen, every later one, and a reference to this field's live
            // dictionary, so KeepFirstTimepoint can correct it in place.
            if (channels.TryGetValue(wv, out var existing))
            {
                repeated ??= new Dictionary<string, RepeatedChannelFiles>(StringComparer.OrdinalIgnoreCase);
                var key = well + "|" + fov.ToString(CultureInfo.InvariantCulture) + "|" + wv.ToString(CultureInfo.InvariantCulture);
                if (!repeated.TryGetValue(key, out var entry))
                {
                    entry = new RepeatedChannelFiles(channels, wv, new List<string> { existing });
                    repeated.Add(key, entry);
                }
                entry.Paths.Add(file);
            }
            // The file enumerated last stays in the index unless KeepFirstTimepoint finds an
            // earlier timepoint.
            channels[wv] = file;
        }
        if (index.Count == 0)
            throw new InvalidOperationException("No images matching *_<WELL>_s<FOV>_w<N>_*.tif were found under " + imageDir);
        if (repeated is not null)
            KeepFirstTimepoint(imageDir, repeated.Values);
        // Every wavelength seen in any field is listed, sorted. Fields missing some of them are
        // left out later by SampleCandidateFields.
        wavelengths = index.Values.SelectMany(f => f.Values).SelectMany(v => v.Keys).Distinct().OrderBy(x => x).ToArray();
        return index;
    }

    // Where a channel has several files (time series), keep the earliest timepoint.
    private static void KeepFirstTimepoint(string imageDir, IEnumerable<RepeatedChannelFiles> repeated)
    {
        // Timepoints come from the metadata's time-series order per file name when that metadata
        // can be read, otherwise from a leading t<N>_ in the file name. Writing to entry.Channels
        // updates the index itself because it is the same dictionary object.
        bool haveMetadata = TryGetMetadataTimepoints(imageDir, out var metadataTimepoints);
        foreach (var entry in repeated)
        {
            var earliest = haveMetadata
                ? EarliestTimepointFile(entry.Paths, path => MetadataTimepoint(metadataTimepoints, path))
                : EarliestTimepointFile(entry.Paths, FileNameTimepoint);
            // A null result means the timepoints could not decide, so the file enumerated last is
            // kept.
            if (earliest is not null)
                entry.Channels[entry.Wavelength] = earliest;
        }
    }

    /// <summary>
    /// Returns the path with the smallest timepoint, or null when there is nothing to choose. It
    /// returns null when all known timepoints are equal and none is unknown, or when none is known.
    /// Ties go to the later path because of &lt;=. Timepoints 3, 1, 1 return the third path; 2, 2
    /// return null; 2 followed by an unknown returns the first path.
    /// </summary>
    internal static string? EarliestTimepointFile(IReadOnlyList<string> paths, Func<string, int?> timepointOf)
    {
        string? earliest = null;
        int earliestTimepoint = int.MaxValue;
        int? first = null;
        bool differ = false;
        bool anyUnknown = false;
        for (int i = 0; i < paths.Count; i++)
        {
            var timepoint = timepointOf(paths[i]);
            if (timepoint is null)
            {
                anyUnknown = true;
                continue;
            }
            if (first is null)
                first = timepoint;
            else if (first != timepoint)
                differ = true;
            if (timepoint.Value <= earliestTimepoint)
            {
                earliestTimepoint = timepoint.Value;
                earliest = paths[i];
            }
        }
        if (!differ && (!anyUnknown || earliest is null))
            return null;
        return earliest;
    }

    /// <summary>
    /// Parses a leading t&lt;digits&gt;_ from the file name, ignoring case, so 't02_B07_s1_w1_.tif'
    /// gives 2. A name without the prefix, or digits too large for int, gives null.
    /// </summary>
    internal static int? FileNameTimepoint(string path)
    {
        var match = FileNameTimepointPattern.Match(Path.GetFileName(path) ?? "");
        if (!match.Success || !int.TryParse(match.Groups["t"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timepoint))
            return null;
        return timepoint;
    }

    /// <summary>
    /// Looks up by file name alone, ignoring case; paths not in the metadata give null.
    /// </summary>
    private static int? MetadataTimepoint(Dictionary<string, int>? timepoints, string path)
    {
        if (timepoints is null || !timepoints.TryGetValue(Path.GetFileName(path) ?? "", out var timepoint))
            return null;
        return timepoint;
    }

    private static bool TryGetMetadataTimepoints(string imageDir, out Dictionary<string, int>? earliestByFileName)
    {
        earliestByFileName = null;
        var metadataPath = MetadataPathFor(imageDir);
        if (string.IsNullOrWhiteSpace(metadataPath) || !File.Exists(metadataPath))
            return false;
        // Results are cached per metadata path and rebuilt only when the file's last write time
        // changes.
        var writeTime = File.GetLastWriteTimeUtc(metadataPath);
        if (MetadataTimepointCache.TryGetValue(metadataPath, out var cached) && cached.MetadataWriteTimeUtc == writeTime)
        {
            earliestByFileName = cached.EarliestByFileName;
            return true;
        }
        if (!INCELL_Helper.TryLoadXDCE(imageDir, out var xdce, out _) || xdce?.Images is null)
            return false;
        Dictionary<string, int>? earliest = null;
        // Only images flagged as time series are collected, keeping the lowest order per file
        // name. If none are flagged, the method still returns true with a null dictionary, so
        // every lookup gives null and the file enumerated last stays.
        foreach (var image in xdce.Images)
        {
            if (image is null || !image.IsTimeSeries)
                continue;
            var fileName = image.FileName;
            if (string.IsNullOrEmpty(fileName))
                continue;
            earliest ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!earliest.TryGetValue(fileName, out var order) || image.TimeSeriesOrder < order)
                earliest[fileName] = image.TimeSeriesOrder;
        }
        MetadataTimepointCache[metadataPath] = new MetadataTimepoints(writeTime, earliest);
        earliestByFileName = earliest;
        return true;
    }

    private static bool TryBuildImageFolderMetadataIndex(string imageDir, out Dictionary<string, Dictionary<int, Dictionary<int, string>>> index, out int[] wavelengths)
    {
        // Builds the index from image-folder metadata, keeping only images of the first timepoint.
        // Orders below 1 count as 1, so untimed images fall into timepoint 1.
        index = new Dictionary<string, Dictionary<int, Dictionary<int, string>>>(StringComparer.OrdinalIgnoreCase);
        wavelengths = Array.Empty<int>();
        if (!ImageFolderMetadata.TryFind(imageDir, out var metadataPath))
            return false;
        var folder = INCELL_Folder.CreateWithImageFolderMetadata(metadataPath, imageDir, (INCELL_WV_Notes?)null);
        var images = folder.XDCE.Images;
        int firstTimepoint = int.MaxValue;
        for (int i = 0; i < images.Count; i++)
        {
            int timepoint = Math.Max(1, images[i].TimeSeriesOrder);
            if (timepoint < firstTimepoint)
                firstTimepoint = timepoint;
        }
        for (int i = 0; i < images.Count; i++)
        {
            var image = images[i];
            if (Math.Max(1, image.TimeSeriesOrder) != firstTimepoint)
                continue;
            var well = image.WellLabel;
            // Metadata wavelengths are zero-based; adding one matches the file-name numbering.
            int wv = image.wavelength + 1;
            if (!index.TryGetValue(well, out var fovs))
            {
                fovs = new Dictionary<int, Dictionary<int, string>>();
                index.Add(well, fovs);
            }
            if (!fovs.TryGetValue(image.FOV, out var channels))
            {
                channels = new Dictionary<int, string>();
                fovs.Add(image.FOV, channels);
            }
            // Dictionary.Add throws if one field lists the same wavelength twice at the first
            // timepoint.
            channels.Add(wv, image.FullPath);
        }
        var found = new List<int>();
        foreach (var fovs in index.Values)
            foreach (var channels in fovs.Values)
                foreach (var wv in channels.Keys)
                    if (!found.Contains(wv))
                        found.Add(wv);
        found.Sort();
        wavelengths = found.ToArray();
        // An empty index returns false, and BuildIndex then tries vendor metadata.
        return index.Count > 0;
    }

    /// <summary>
    /// Caches the first metadata file path the lookup returns, or an empty path when there is none,
    /// per image folder for the life of the process.
    /// </summary>
    private static string MetadataPathFor(string imageDir) =>
        MetadataPathByImageDir.GetOrAdd(imageDir, dir =>
            XDCE.GetXDCEPaths(dir, INCELL_Helper.Recurse_Seg, (XDCE?)null, true).FirstOrDefault() ?? "");

    private static bool TryBuildVendorMetadataIndex(string imageDir, out Dictionary<string, Dictionary<int, Dictionary<int, string>>> index, out int[] wavelengths, out string scanDir)
    {
        index = null!;
        wavelengths = Array.Empty<int>();
        scanDir = imageDir;
        var metadataPath = MetadataPathFor(imageDir);
        // Used only when the metadata file is recognised as vendor plate metadata.
        if (string.IsNullOrWhiteSpace(metadataPath) || !VendorPlateMetadata.IsVendorMetadataFile(metadataPath))
            return false;
        var writeTime = File.GetLastWriteTimeUtc(metadataPath);
        // The vendor index is cached by metadata path and rebuilt when the file's write time
        // changes.
        if (!VendorIndexCache.TryGetValue(metadataPath, out var vendor) || vendor.MetadataWriteTimeUtc != writeTime)
        {
            if (!INCELL_Helper.TryLoadXDCE(VendorPlateMetadata.ResolvePlateFolder(metadataPath), out var xdce, out _))
                return false;
            var images = xdce.Images;
            int firstTimepoint = images.Count == 0 ? 1 : images.Min(image => Math.Max(1, image.TimeSeriesOrder));
            var built = new Dictionary<string, Dictionary<int, Dictionary<int, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var image in images)
            {
                if (Math.Max(1, image.TimeSeriesOrder) != firstTimepoint)
                    continue;
                // Well labels join the row with a two-digit column, so row B, column 7 gives
                // 'B07'. One is added to FOV and to wavelength, and a later image with the same
                // keys overwrites the earlier one.
                var well = image.Well_Row + image.Well_Column.ToString("00", CultureInfo.InvariantCulture);
                if (!built.TryGetValue(well, out var fovs))
                    built[well] = fovs = new Dictionary<int, Dictionary<int, string>>();
                if (!fovs.TryGetValue(image.FOV + 1, out var channels))
                    fovs[image.FOV + 1] = channels = new Dictionary<int, string>();
                channels[image.wavelength + 1] = image.FullPath;
            }
            var found = built.Values.SelectMany(f => f.Values).SelectMany(v => v.Keys).Distinct().OrderBy(x => x).ToArray();
            vendor = new VendorIndex(writeTime, built, found, xdce.FolderPath, xdce.CameraMaxIntensity, xdce.TransmittedLightChannels);
            VendorIndexCache[metadataPath] = vendor;
        }
        index = vendor.Index;
        wavelengths = vendor.Wavelengths;
        scanDir = vendor.ImageFolder;
        // An empty vendor index returns false, and BuildIndex falls back to the file-name scan,
        // which sets scanDir again.
        return index.Count > 0;
    }

    private static VendorIndex? VendorIndexFor(string imageDir)
    {
        // Only reads the cache that TryBuildVendorMetadataIndex filled, so it returns null for
        // folders indexed another way or not indexed yet.
        var metadataPath = MetadataPathFor(imageDir);
        if (string.IsNullOrWhiteSpace(metadataPath) || !VendorIndexCache.TryGetValue(metadataPath, out var vendor))
            return null;
        return vendor;
    }

    // Picks up to CandidateCount fields that have every channel, spread evenly over up to WellsToSample wells.
    private static List<(string Well, int Fov, Dictionary<int, string> Wvs)> SampleCandidateFields(
        Dictionary<string, Dictionary<int, Dictionary<int, string>>> index, int[] wavelengths,
        IReadOnlyCollection<string>? avoidWells = null, IReadOnlyCollection<string>? diversifyFromWells = null)
    {
        // A field qualifies only if it has a file for every wavelength. Wells are sorted ignoring
        // case and FOVs ascending, so the same index always yields the same sample.
        var wells = index
            .Select(wk => (Well: wk.Key, Fields: wk.Value
                .Where(fk => wavelengths.All(x => fk.Value.ContainsKey(x)))
                .OrderBy(fk => fk.Key)
                .Select(fk => (Fov: fk.Key, Wvs: fk.Value))
                .ToList()))
            .Where(w => w.Fields.Count > 0)
            .OrderBy(w => w.Well, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (wells.Count == 0)
            throw new InvalidOperationException("No FOV contains all channels; cannot build settings.");

        // The avoid list is dropped when it would leave no wells.
        if (avoidWells is not null && avoidWells.Count > 0)
        {
            var avoid = new HashSet<string>(avoidWells, StringComparer.OrdinalIgnoreCase);
            var remaining = wells.Where(w => !avoid.Contains(w.Well)).ToList();
            if (remaining.Count > 0)
                wells = remaining;
        }

        var candidates = new List<(string Well, int Fov, Dictionary<int, string> Wvs)>();
        // With one well, up to CandidateCount FOVs are spread across that well.
        if (wells.Count == 1)
        {
            var (onlyWell, onlyFields) = wells[0];
            foreach (var (fov, wvs) in TakeEvenly(onlyFields, Math.Min(CandidateCount, onlyFields.Count)))
                candidates.Add((onlyWell, fov, wvs));
            return candidates;
        }

        int wellCount = Math.Min(WellsToSample, wells.Count);
        // Without a diversify list, the wells are spread over the sorted list: 8 wells and 3 picks
        // give indices 0, 4 and 7.
        var picked = diversifyFromWells is null || diversifyFromWells.Count <= 0
            ? TakeEvenly(wells, wellCount).ToList()
            : PickDiverseWells(wells, w => w.Well, diversifyFromWells, wellCount);
        int perWell = (int)Math.Ceiling(CandidateCount / (double)wellCount);
        // Each picked well contributes up to perWell FOVs spread over its list.
        foreach (var (well, fields) in picked)
            foreach (var (fov, wvs) in TakeEvenly(fields, Math.Min(perWell, fields.Count)))
                candidates.Add((well, fov, wvs));
        return candidates;
    }

    // Prefers wells sharing neither row nor column with `from`, then those sharing at most one, then any.
    private static List<T> PickDiverseWells<T>(IReadOnlyList<T> available, Func<T, string> wellOf, IReadOnlyCollection<string> from, int count)
    {
        // Fills count picks in three passes, each spread evenly and skipping wells already taken.
        // With from = {B03}, available A01, B05, C03, D07 and count 3, pass one takes A01 and D07.
        // Pass two's unpicked pool is B05 and C03, and one pick from two takes the middle item,
        // C03.
        var fromRows = new HashSet<string>(from.Select(WellRow), StringComparer.OrdinalIgnoreCase);
        var fromCols = new HashSet<int>(from.Select(WellColumn));
        var picked = new List<T>();

        void AddEvenly(IEnumerable<T> pool)
        {
            if (picked.Count >= count)
                return;
            var remaining = pool.Where(p => !picked.Contains(p)).ToList();
            foreach (var item in TakeEvenly(remaining, Math.Min(count - picked.Count, remaining.Count)))
                if (!picked.Contains(item))
                    picked.Add(item);
        }

        AddEvenly(available.Where(w => !fromRows.Contains(WellRow(wellOf(w))) && !fromCols.Contains(WellColumn(wellOf(w)))));
        AddEvenly(available.Where(w => !fromRows.Contains(WellRow(wellOf(w))) || !fromCols.Contains(WellColumn(wellOf(w)))));
        AddEvenly(available);
        return picked;
    }

    internal static Dictionary<int, string> ResolveField(string imageDir, string well, int fov)
    {
        // Builds the full index on every call and returns the index's own per-field dictionary
        // from 1-based wavelength to path; a missing well or FOV throws.
        if (!BuildIndex(imageDir, out _, out _).TryGetValue(well, out var fovs) || !fovs.TryGetValue(fov, out var wvs))
            throw new InvalidOperationException($"Field {well}/s{fov} not found under {imageDir}.");
        return wvs;
    }

    // ---- leveling -------------------------------------------------------
    private static unsafe uint[] HistogramFromMat(Mat gray16)
    {
        // Uses one uint bin per 16-bit value. The pixels are read as one contiguous run of Width x
        // Height ushort values, so the Mat must be single-channel 16-bit and continuous. Callers
        // pass a Clone, which OpenCV allocates contiguously.
        var hist = new uint[65536];
        var pixels = (ushort*)gray16.Data.ToPointer();
        int count = gray16.Width * gray16.Height;
        for (int i = 0; i < count; i++)
            hist[pixels[i]]++;
        return hist;
    }

    // Auto-levels one image from its histogram; returns the black and white points and the fraction
    // of pixels above the black point.
    private static (ushort Black, ushort White, double Foreground) LevelAndForeground(string path, bool transmittedLight)
    {
        // The clone gives a contiguous buffer for the pointer-based histogram.
        using var raw = CoreLogic.DecodeToGray16(new FileInfo(path));
        using var gray = raw.Clone();
        var hist = HistogramFromMat(gray);
        // Transmitted-light channels use their own point calculation; all others use the KDE
        // estimate.
        var (black, white) = transmittedLight
            ? CoreLogic.CalculateTransmittedLightPoints(hist)
            : CoreLogic.CalculateBlackAndWhitePointsKDE(hist);
        // Foreground counts pixels strictly above black. If 1,000 of 1,000,000 pixels lie above
        // it, the fraction is 0.001, under WavelengthSignalFloor, so the channel counts as dark.
        // An image with no pixels gives 0.
        long total = 0, foreground = 0;
        for (int v = 0; v < hist.Length; v++)
        {
            total += hist[v];
            if (v > black)
                foreground += hist[v];
        }
        return (black, white,
            total == 0 ? 0 : foreground / (double)total);
    }

    private static Mat LevelToGray8(string path, ushort black, ushort white, bool cached = false)
    {
        // cached: decode through the shared decoded-image cache.
        using var raw = cached ? DecodeGray16Cached(path) : CoreLogic.DecodeToGray16(new FileInfo(path));
        // Leveling works in place, so a clone leaves the decoded image, which may come from the
        // cache, untouched.
        using var gray = raw.Clone();
        unsafe
        {
            CoreLogic.LevelingFast((ushort*)gray.Data.ToPointer(), gray.Width, gray.Height, black, white); // leveled in place
        }
        var res = new Mat();
        // Scales 16-bit to 8-bit by 1/256 with rounding and saturation: 51200 gives 200 and 65535
        // gives 255.
        gray.ConvertTo(res, MatType.CV_8UC1, 1.0 / 256.0);
        return res;
    }

    /// <summary>
    /// White is 65535 / gain, clamped to black + 1 .. 65535 and truncated to ushort. Gain 2 gives
    /// 32767, and gain 0.5 or 0 (floored at 0.001) gives 65535. Black 40000 with gain 4 gives 40001
    /// instead of 16383.
    /// </summary>
    private static ushort GainToWhite(double gain, int black) =>
        (ushort)Math.Clamp(65535.0 / Math.Max(0.001, gain), black + 1, 65535.0);

    private static ushort Median(IEnumerable<ushort> values)
    {
        // Returns 0 for no values and the upper middle for an even count: 1, 2, 3, 4 give 3.
        var ordered = values.ToList();
        if (ordered.Count == 0)
            return 0;
        ordered.Sort();
        return ordered[ordered.Count / 2];
    }

    // Evenly distribute `count` picks across an ordered list (so samples span the list rather than
    // clustering at one end); when `count` covers the list, every item is returned.
    private static IEnumerable<T> TakeEvenly<T>(IReadOnlyList<T> items, int count)
    {
        // Runs lazily. With 10 items, count 4 gives indices round(i x 9 / 3) = 0, 3, 6, 9, and
        // count 1 gives the middle item, index 5.
        if (count <= 0)
            yield break;
        if (items.Count == 0)
            yield break;
        if (count >= items.Count)
        {
            foreach (var item in items)
                yield return item;
            yield break;
        }
        if (count == 1)
        {
            yield return items[items.Count / 2];
            yield break;
        }
        for (var i = 0; i < count; i++)
            yield return items[(int)Math.Round(i * (items.Count - 1) / (double)(count - 1), MidpointRounding.AwayFromZero)];
    }

    // ---- channel metadata -----------------------------------------------
    // Channel names per wavelength index: image-folder metadata labels first, else the emission filters of
    // the nearest metadata XML (searched up to three parent folders).
    private static (Dictionary<int, ChannelMeta> Meta, string? File) LoadChannelMetadata(string imageDir)
    {
        // Keys are zero-based wavelength indices. Image-folder labels carry no emission, so they
        // get 0 nm, and labels from that source always win over the XML.
        var meta = new Dictionary<int, ChannelMeta>();
        if (ImageFolderMetadata.TryFind(imageDir, out var metadataPath))
        {
            var folderMetadata = ImageFolderMetadata.Load(metadataPath);
            var labels = folderMetadata.ImageMetadata.WavelengthLabels;
            for (int i = 0; i < labels.Count; i++)
            {
                var label = labels[i];
                meta[i] = new ChannelMeta(label, NormalizeChannelAbbreviation(null, label, i), 0);
            }
            if (meta.Count > 0)
                return (meta, metadataPath);
        }

        var doc = ResolveMetadataXml(imageDir, out var sourceFile);
        if (doc is null)
            return (meta, null);

        var found = new List<(int Index, string Name, int EmissionNm)>();
        // For each Wavelength element with an index attribute, the first one with a named
        // EmissionFilter wins for its index. An unparsable index or a blank name skips the
        // element.
        foreach (var element in doc.Descendants().Where(e => e.Name.LocalName == "Wavelength" && e.Attribute("index") != null))
        {
            if (!int.TryParse((string?)element.Attribute("index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
                continue;
            var filter = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "EmissionFilter");
            var name = filter?.Attribute("name")?.Value?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
                continue;
            // A missing or unparsable emission leaves 0, which SuggestColorHex would map to white.
            int.TryParse(filter?.Attribute("wavelength")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var emission);
            if (found.All(n => n.Index != idx))
                found.Add((idx, name, emission));
        }
        if (found.Count == 0)
            return (meta, null);

        found.Sort((a, b) => a.Index.CompareTo(b.Index));
        foreach (var channel in found)
            meta[channel.Index] = new ChannelMeta(channel.Name, NormalizeChannelAbbreviation(null, channel.Name, channel.Index), channel.EmissionNm);
        // The returned file is whichever source supplied the names; it is null when neither did.
        return (meta, sourceFile);
    }

    private static string NormalizeChannelAbbreviation(string? abbreviation, string name, int wavelengthIndex)
    {
        // The input is upper-cased first, so '-', 'wv-' and blank all count as no abbreviation,
        // and one is inferred from the name instead.
        var abbrev = (abbreviation ?? "").Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(abbrev) && abbrev != "-" && abbrev != "WV-")
            return INCELL_WV_Notes.NormalizeAbbreviationForFeatureName(abbrev, wavelengthIndex);
        return DORNEVIA.Seg.FlushManager.InferAbbreviation(name, wavelengthIndex);
    }

    private static XDocument? ResolveMetadataXml(string startDir, out string? sourceFile)
    {
        sourceFile = null;
        string? dir = startDir;
        // Checks startDir and up to three parent folders, stopping at the drive root; the first
        // readable metadata file wins.
        for (int depth = 0; depth < 4 && !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir), depth++)
        {
            var candidate = PickPreferredMetadataFile(dir);
            if (candidate is null)
                continue;
            try
            {
                // The catch skips a file that fails to load, and the search moves on to the
                // parent.
                var doc = XDCE.GetXMLandPath(candidate, (XDCE?)null).Item1;
                if (doc is not null)
                {
                    sourceFile = candidate;
                    return doc;
                }
            }
            catch
            {
                // unreadable metadata file; try the parent folder
            }
        }
        return null;
    }

    private static string? PickPreferredMetadataFile(string dir)
    {
        try
        {
            // Searches only the folder itself, ignoring case and skipping inaccessible entries;
            // any enumeration error yields null.
            var options = new EnumerationOptions
            {
                ReturnSpecialDirectories = false,
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive,
                BufferSize = 16384,
            };
            return XDCE.GetXDCEPaths(dir, options, (XDCE?)null, true).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    // ---- file-name fallback ---------------------------------------------
    // The folder itself, else the first timepoint* subfolder with matching images, else the subfolder with the most.
    private static string ResolveImageScanDir(string imageDir)
    {
        if (HasMatchingTifs(imageDir))
            return imageDir;
        // Timepoint folders are compared as text, so 'timepoint10' comes before 'timepoint2'.
        var timepointDir = Directory.EnumerateDirectories(imageDir, "timepoint*", SearchOption.TopDirectoryOnly)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(HasMatchingTifs);
        if (timepointDir is not null)
            return timepointDir;
        // When no subfolder has matching files, imageDir itself is returned, and BuildIndex then
        // throws because it finds no images.
        return Directory.EnumerateDirectories(imageDir, "*", SearchOption.TopDirectoryOnly)
            .Select(d => (Dir: d, Count: CountMatchingTifs(d)))
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .Select(x => x.Dir)
            .FirstOrDefault() ?? imageDir;
    }

    private static bool HasMatchingTifs(string dir)
    {
        try
        {
            // An unreadable folder counts as having no matches, so one bad subfolder does not stop
            // the search.
            return EnumerateTiffFiles(dir).Any(f => NamePattern.IsMatch(Path.GetFileName(f)));
        }
        catch
        {
            return false;
        }
    }

    private static int CountMatchingTifs(string dir)
    {
        try
        {
            // As in HasMatchingTifs, errors count as zero matches, so that folder is simply not
            // chosen.
            return EnumerateTiffFiles(dir).Count(f => NamePattern.IsMatch(Path.GetFileName(f)));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Lists only the folder's own files with a .tif or .tiff extension in any case. Enumeration is
    /// lazy, so I/O errors surface while the caller iterates.
    /// </summary>
    private static IEnumerable<string> EnumerateTiffFiles(string dir) =>
        Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly).Where(path =>
        {
            var extension = Path.GetExtension(path);
            return extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) || extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
        });

    private static (int R, int G, int B) HexToRgb(string? hex)
    {
        // A null colour means white. Short strings are padded with '0' on the right and only the
        // first six characters are read, so 'F0' becomes F00000, i.e. (240, 0, 0). Non-hex text
        // makes Convert.ToInt32 throw.
        hex = (hex ?? "FFFFFF").TrimStart('#');
        while (hex.Length < 6)
            hex += "0";
        int r = Convert.ToInt32(hex.Substring(0, 2), 16);
        int g = Convert.ToInt32(hex.Substring(2, 2), 16);
        int b = Convert.ToInt32(hex.Substring(4, 2), 16);
        return (r, g, b);
    }

    /// <summary>
    /// The well is letters followed by digits, and each part is enclosed by underscores, so a name
    /// needs an underscore after _w&lt;N&gt;.
    /// </summary>
    private static readonly Regex NamePattern = new(@"_(?<well>[A-Za-z]+\d+)_s(?<fov>\d+)_w(?<wv>\d+)_", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the start of the file name, so a t&lt;N&gt;_ elsewhere in the name is not read.
    /// </summary>
    private static readonly Regex FileNameTimepointPattern = new(@"^t(?<t>\d+)_", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// These three caches are static, shared by all threads and keyed by path ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MetadataTimepoints> MetadataTimepointCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, VendorIndex> VendorIndexCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> MetadataPathByImageDir = new(StringComparer.OrdinalIgnoreCase);

    private sealed record ChannelMeta(string Name, string Abbrev, int EmissionNm);

    /// <summary>
    /// As a class it compares by reference, which Analyze's coverage.Contains relies on. Wvs maps
    /// 1-based wavelength to path, Levels and Fracs hold each channel's leveling result, and
    /// Busyness is the mean of Fracs.
    /// </summary>
    private sealed class CandidateScore
    {
        public string Well;
        public int Fov;
        public Dictionary<int, string> Wvs;
        public Dictionary<int, (ushort black, ushort white)> Levels;
        public Dictionary<int, double> Fracs;
        public double Busyness;
    }

    /// <summary>
    /// Channels is the live per-field dictionary inside the index, and Paths lists every file found
    /// for Wavelength.
    /// </summary>
    private sealed record RepeatedChannelFiles(Dictionary<int, string> Channels, int Wavelength, List<string> Paths);

    /// <summary>
    /// EarliestByFileName is null when the metadata has no time-series images.
    /// </summary>
    private sealed record MetadataTimepoints(DateTime MetadataWriteTimeUtc, Dictionary<string, int>? EarliestByFileName);

    /// <summary>
    /// Holds a vendor plate's index together with its camera maximum and transmitted-light
    /// channels, reused while the metadata write time matches.
    /// </summary>
    private sealed record VendorIndex(
        DateTime MetadataWriteTimeUtc,
        Dictionary<string, Dictionary<int, Dictionary<int, string>>> Index,
        int[] Wavelengths,
        string ImageFolder,
        int CameraMaxIntensity,
        IReadOnlySet<int> TransmittedLightChannels);
}
