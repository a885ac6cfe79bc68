using System;

namespace FIVE.VelveRia;

/// <summary>
/// Recorded-versus-implied pixel-size consistency. A vendor protocol records the pixel pitch
/// in its own <c>&lt;ObjectiveCalibration&gt;</c>; that number is what every measurement and
/// every scale bar is computed from, but nothing guarantees it is right. So a recorded pixel
/// size is checked against the camera chip and the magnification before it is believed.
/// </summary>
internal static class CameraSensors
{
    /// <summary>
    /// Consistent vs binning vs wrong. Tight enough that a genuinely different pixel size is
    /// flagged; loose enough that small calibration differences are not.
    /// </summary>
    private const double ConsistentTolerance = 0.15;
    /// <summary>
    /// A factor of 2 at binning 2 gives ±0.16 µm of ratio slack; this scales with binning, while
    /// the consistent band stays fixed at ±0.15.
    /// </summary>
    private const double BinningFactorTolerance = 0.08;

    /// <summary>
    /// Native pixel pitch in µm, keyed on the chip dimensions. 0 for an unknown chip.
    /// </summary>
    public static double KnownPixelUm(int chipWidth, int chipHeight) => (chipWidth, chipHeight) switch
    {
        (1392, 1040) => 6.45,
        (1344, 1024) => 6.45,
        (2560, 2160) => 6.5,
        _ => 0,
    };

    /// <summary>
    /// <paramref name="storedUm"/> against the implied pitch of the chip through the
    /// magnification, at the given binning.
    /// </summary>
    public static PixelSizeCheck Check(
        double storedUm, double magnification, int binning, int chipWidth, int chipHeight)
    {
        // An unknown chip yields 0, which lands in Unchecked rather than dividing into a
        // meaningless implied pitch.
        double known = KnownPixelUm(chipWidth, chipHeight);
        if (storedUm <= 0 || magnification <= 0 || binning < 1 || known <= 0)
            return new PixelSizeCheck(PixelSizeVerdict.Unchecked, storedUm, 0, storedUm, known);

        // Example: 6.45 µm chip, binning 2, 20× gives 6.45 × 2 / 20 = 0.645 µm implied.
        double implied = known * binning / magnification;
        double ratio = storedUm / implied;

        // Ratio 1.1 (stored 0.71 against 0.645) is within 0.15 and passes as consistent.
        if (Math.Abs(ratio - 1) <= ConsistentTolerance)
            return new PixelSizeCheck(PixelSizeVerdict.Consistent, storedUm, implied, storedUm, known);

        // The recorded pitch already includes the binning, and the binning has then been
        // applied again. Corrected by dividing the binning back out.
        if (binning > 1 && Math.Abs(ratio - binning) <= binning * BinningFactorTolerance)
            return new PixelSizeCheck(PixelSizeVerdict.BinningAppliedTwice,
                storedUm, implied, storedUm / binning, known);

        // Recorded unbinned while the camera was binning — every distance comes out binning×
        // too small.
        if (binning > 1 && Math.Abs(ratio * binning - 1) <= BinningFactorTolerance)
            return new PixelSizeCheck(PixelSizeVerdict.BinningMissing,
                storedUm, implied, storedUm * binning, known);

        // Corrected value stays equal to the stored one; only the two binning cases propose a
        // correction.
        return new PixelSizeCheck(PixelSizeVerdict.Inconsistent, storedUm, implied, storedUm, known);
    }
}
