/*
 * Builds the per-image detection maps for spot channels. Puncta go straight to raw-count
 * detection. Other organelles get foreground masks from the display-mapped, binned image, plus
 * noise, an optional peak splitter and an optional outline refiner computed from the raw binned
 * counts. Display levels therefore enter only through the masks and ThresholdCounts.
 */
using CoreImageLoader;
using static CoreImageLoader.CoreLogicMath;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace DORNEVIA.Seg;

/// <summary>
/// Raw-count detection for punctate labels and puncta-equivalent 40x-like mito refinement.
/// Puncta and mito remain separate entry points and parameter regimes.
/// </summary>
public static class SpotDetection
{
    /// <summary>What this facade does.</summary>
    public static string MethodDescription(SpotOrganelle organelle) => organelle switch
    {
        SpotOrganelle.Puncta => "Puncta: raw-count detection + reshape at both resolutions; display levels do not affect detection.",
        _ => "Mito: existing display-leveled masks + optional DoG splitting, with conditional one-pixel tracing at 40x-like resolution. Display levels affect detection."
    };

    public static RawSpotMaps Build(ushort[] pixels, int width, int height, int bin,
        double pixelUm, ChannelThreshold row, wvDisplayParam display)
    {
        if (row == null) throw new ArgumentNullException(nameof(row));
        if (pixels == null || width <= 0 || height <= 0 || pixels.Length < checked(width * height))
            throw new ArgumentException("The raw buffer must cover the image.", nameof(pixels));
        if (row.Organelle == SpotOrganelle.Puncta)
            return RawSpotDetection.Build(pixels, width, height, bin, pixelUm, row, true);

        // Physical pixel size after binning, with 0.35 µm as the fallback; 0.35 µm at bin 2 gives
        // 0.7.
        double effectiveUm = (pixelUm > 0 && double.IsFinite(pixelUm) ? pixelUm : 0.35) * Math.Max(1, bin);
        var preset = RawSpotDetection.ResolvePreset(pixelUm, bin, row.Organelle, row.RawThresholdScale);

        // Bin at raw bit depth before display mapping.
        using var raw = new Mat(height, width, MatType.CV_16UC1);
        raw.SetArray(pixels);
        // The raw binned counts feed noise estimation, the splitter and the refiner.
        using var reduced = CoreLogicMath.ResizeGray16ByFactor(raw, Math.Max(1, bin));
        reduced.GetArray(out ushort[] reducedPixels);
        if (display == null) throw new ArgumentNullException(nameof(display));

        // Background ring radii default to 4/16 unless the row's raw threshold gives others.
        int fine = 4, broad = 16;
        if (RawSpotDetection.TryGetBackgroundRadii(row.ThresholdRaw, out int rawFine, out int rawBroad)) { fine = rawFine; broad = rawBroad; }

        // The display transform is applied at full resolution, then the result is binned.
        ushort low = (ushort)Math.Clamp((int)display.Brightness_Low, 0, 65534);
        // The upper display limit is full scale divided by Brightness and kept above low;
        // Brightness 2 gives 32767 after clamping and the cast.
        ushort high = (ushort)Math.Clamp(65535f / Math.Max(0.0001f, display.Brightness), low + 1, ushort.MaxValue);
        using var adjusted = DrawingUtils.CreateAdjustedImageGray16Mat(pixels, width, height, low, high);
        using var displayed = CoreLogicMath.ResizeGray16ByFactor(adjusted, Math.Max(1, bin));
        float thresholdRawUnits = (float)(row.EffectiveSpotMinAbove * preset.ThresholdScale);
        float hardLow = row.Thresh > 0 ? row.Thresh : 10;
        // When both radii are equal, only one mask pass runs.
        int[] radii = fine == broad ? new[] { fine } : new[] { fine, broad };
        var passMasks = new byte[radii.Length][];
        for (int index = 0; index < radii.Length; index++)
            passMasks[index] = CoreLogicMath.BuildForegroundMap16(displayed, radii[index], thresholdRawUnits, hardLow,
                radii[index] > 0, hardLow, row.MaxThresh, true, true);
        double noise = preset.UseFieldTexture
            ? RawSpotDetection.EstimateFieldTexture(reducedPixels, reduced.Width, reduced.Height, preset.TextureBoxRadius)
            : RawSpotDetection.EstimatePixelNoise(reducedPixels, reduced.Width, reduced.Height);
        // Automatic threshold for the refiner, whose floor is half of it; noise below 1 counts as
        // 1.
        double contourAutomatic = preset.AutoMultiplier * Math.Max(1, noise);
        // Splitter sigma is 0.5 µm over √2 in binned pixels, at least 0.8; 0.7 µm pixels give
        // 0.505, which is raised to 0.8.
        SpotPeakSplitter? splitter = row.DenseSpots
            ? SpotPeakSplitter.Create(reducedPixels, reduced.Width, reduced.Height, Math.Max(0.8, 0.5 / effectiveUm / Math.Sqrt(2d)), 5)
            : null;
        // The refiner runs in opening-based mode (reshape false) and only for high-resolution
        // presets.
        SpotOutlineRefiner? refiner = preset.HighResolution
            ? SpotOutlineRefiner.Create(reducedPixels, reduced.Width, reduced.Height, effectiveUm,
                false, contourAutomatic)
            : null;
        // ThresholdCounts scales the display-unit threshold by the display window width: threshold
        // 10 with low 100 and high 32767 gives 10*256*32667/65535, about 1276.
        return new RawSpotMaps
        {
            Width = reduced.Width,
            Height = reduced.Height,
            Passes = passMasks,
            Preset = preset,
            Noise = noise,
            FineRadius = fine,
            BroadRadius = broad,
            ThresholdCounts = thresholdRawUnits * 256f * (high - Math.Max(1, (int)low)) / 65535f,
            Splitter = splitter,
            Outline = refiner
        };
    }
}
