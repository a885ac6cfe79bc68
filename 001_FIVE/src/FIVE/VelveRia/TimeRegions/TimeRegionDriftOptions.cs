namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Settings for correcting region drift over time.
/// </summary>
public sealed class TimeRegionDriftOptions
{
    public const int DefaultEveryTimepoints = 25;
    public const double DefaultMaxObjectCorrectionPixels = 1.0;

    public bool Enabled { get; set; }
    public TimeRegionDriftScope Scope { get; set; } = TimeRegionDriftScope.Movie;
    public TimeRegionDriftModel Model { get; set; } = TimeRegionDriftModel.RigidTranslation;
    public int EveryTimepoints { get; set; } = DefaultEveryTimepoints;
    public double MatchDistancePixels { get; set; }
    public double MaxObjectCorrectionPixels { get; set; } = DefaultMaxObjectCorrectionPixels;

    /// <summary>
    /// A shallow copy is independent here because every member is a value type or enum.
    /// </summary>
    public TimeRegionDriftOptions Clone() => (TimeRegionDriftOptions)MemberwiseClone();
}
