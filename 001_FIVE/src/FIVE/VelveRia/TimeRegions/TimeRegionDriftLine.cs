namespace FIVE.VelveRia.TimeRegions;

/// <summary>Time based model for stage drift inside one well field.</summary>
public readonly record struct TimeRegionDriftLine(
    double SlopeX,
    double SlopeY,
    double ResidualPixels);
