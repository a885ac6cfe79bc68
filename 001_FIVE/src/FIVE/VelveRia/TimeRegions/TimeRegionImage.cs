namespace FIVE.VelveRia.TimeRegions;

/// <summary>A channel of an image in memory: one pixel per unit the way the analysis and the
/// drift correlation want it, after any save-time intensity rescaling has been undone, in
/// row-major order (index = y * Width + x).</summary>
public sealed record TimeRegionImage(ushort[] Pixels, int Width, int Height);
