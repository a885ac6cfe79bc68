/*
 * Enumerations for time-region shapes and for drift scope and drift model; no behaviour is defined
 * here.
 */
namespace FIVE.VelveRia.TimeRegions
{
    public enum TimeRegionShape
    {
        Triangle,
        Rectangle,
        Polygon,
        Circle,
        Ellipse,
        Line
    }
    public enum TimeRegionDriftScope { PerWell, PerObject, Hybrid }
    public enum TimeRegionDriftModel { FollowSamples, Line }

}
