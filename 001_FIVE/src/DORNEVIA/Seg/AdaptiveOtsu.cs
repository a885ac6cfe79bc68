using System;

namespace DORNEVIA.Seg;

/// <summary>
/// Options for adaptive Otsu thresholding, where an Otsu threshold is computed per block
/// and the per-block threshold field is smoothed into a per-pixel threshold.
///
/// Output convention: <c>result[y, x] = 255</c> for foreground, <c>0</c> for background
/// (OpenCV binary convention, consistent with <c>Cv2.Threshold</c> output).
/// </summary>
public sealed record AdaptiveOtsuOptions
{
    /// <summary>Default per-block window size W in pixels.</summary>
    public const int DefaultWindowSize = 150;

    /// <summary>Default scaling for smoothing term E.</summary>
    public const double DefaultSmoothingScale = 1.3488;

    /// <summary>Default fractional floor.</summary>
    public const double DefaultFloorFraction = 0.7;

    /// <summary>Window size W in pixels for the per-block Otsu computation. Default 150.</summary>
    public int WindowSize { get; init; } = DefaultWindowSize;

    /// <summary>Smoothing scaling parameter E. Default 1.3488.</summary>
    public double SmoothingScale { get; init; } = DefaultSmoothingScale;

    /// <summary>Correction factor c applied to the threshold. Default 1.</summary>
    public double CorrectionFactor { get; init; } = 1.0;

    /// <summary>Lower bound τ₁ of the final threshold. Default 0.</summary>
    public double LowerBound { get; init; }

    /// <summary>Upper bound τ₂ of the final threshold. Default 1.</summary>
    public double UpperBound { get; init; } = 1.0;

    /// <summary>Fractional floor in [0,1]. Default 0.7.</summary>
    public double FloorFraction { get; init; } = DefaultFloorFraction;

    /// <summary>
    /// Enable level-wise identification before thresholding. Default off.
    /// </summary>
    public bool MultiLevel { get; init; }

    /// <summary>
    /// Background suppression radius. 0 disables (default).
    /// </summary>
    public int BackgroundRadius { get; init; }
}

/// <summary>
/// Diagnostics produced by adaptive Otsu segmentation: guide thresholds,
/// per-pixel threshold range, block-grid shape and block thresholds.
/// </summary>
public sealed class AdaptiveOtsuDiagnostics
{
    /// <summary>Guide threshold before correction.</summary>
    public double RawGuideThreshold { get; init; }

    /// <summary>Guide threshold after correction.</summary>
    public double GuideThreshold { get; init; }

    /// <summary>Minimum per-pixel threshold t(x,y).</summary>
    public double MinimumThreshold { get; init; }

    /// <summary>Maximum per-pixel threshold t(x,y).</summary>
    public double MaximumThreshold { get; init; }

    /// <summary>Number of block rows in the per-block threshold grid.</summary>
    public int BlocksY { get; init; }

    /// <summary>Number of block columns in the per-block threshold grid.</summary>
    public int BlocksX { get; init; }

    /// <summary>The per-block Otsu thresholds (row-major).</summary>
    public double[] BlockThresholds { get; init; } = Array.Empty<double>();

    /// <summary>Pixel count classified as foreground in the final binary mask.</summary>
    public long ForegroundPixels { get; init; }
}
