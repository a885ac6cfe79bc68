namespace FIVE.VelveRia {
    /// <summary>
    /// Result of comparing a stored pixel size against the value derived from the sensor geometry.
    /// </summary>
    /// <param name="Verdict">The comparison verdict.</param>
    /// <param name="StoredUm">Pixel width recorded in the vendor TIFF, in micrometres.</param>
    /// <param name="ExpectedUm">Pixel width derived from the sensor geometry, in micrometres.</param>
    /// <param name="CorrectedUm">Pixel width actually used, in micrometres.</param>
    /// <param name="SensorUm">The sensor pitch, in micrometres.</param>
    internal readonly record struct PixelSizeCheck(
        PixelSizeVerdict Verdict,
        double           StoredUm,
        double           ExpectedUm,
        double           CorrectedUm,
        double           SensorUm);
}
