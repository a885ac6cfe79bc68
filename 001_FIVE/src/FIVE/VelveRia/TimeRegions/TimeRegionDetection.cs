namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// A detected position in image pixel coordinates.
/// </summary>
public readonly record struct TimeRegionDetection(double X, double Y);
