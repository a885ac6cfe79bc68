using System.Linq;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// User choices for measuring stage drift and applying it while classes are
/// collected.
/// </summary>
public sealed class TimeRegionDriftOptions
{
    public const int DefaultEveryTimepoints = 25;
    public const double DefaultMaxObjectCorrectionPixels = 1.0;

    public bool Enabled { get; set; }
    public TimeRegionDriftScope Scope { get; set; }
    public TimeRegionDriftModel Model { get; set; }
    public int EveryTimepoints { get; set; } = DefaultEveryTimepoints;
    public double MatchDistancePixels { get; set; }

    /// <summary>
    /// Maximum movement a retained object may receive from its nearest
    /// correspondence.
    /// </summary>
    public double MaxObjectCorrectionPixels { get; set; } = DefaultMaxObjectCorrectionPixels;

    /// <summary>
    /// The clone is shallow, which is enough because every member is a value type.
    /// </summary>
    public TimeRegionDriftOptions Clone() => (TimeRegionDriftOptions)MemberwiseClone();
}

/// <summary>One timepoint's diagnostic.</summary>
public sealed class TimeRegionDriftSample
{
    public int Timepoint { get; init; }
    /// <summary>
    /// Dx and Dy are null when no offset was measured for this timepoint.
    /// </summary>
    public double? Dx { get; init; }
    public double? Dy { get; init; }
    public int Found { get; init; }
    public int Regions { get; init; }

    /// <summary>Raw detected centroids scanned for this timepoint.</summary>
    public int Detections { get; init; }

    /// <summary>Detected points within the search area of any reference cell.</summary>
    public int ReferenceMatches { get; init; }
    public int UsableMatches { get; init; }

    public double? RegistrationResponse { get; init; }

    /// <summary>
    /// Diagnostic state: Reference, Measured, Carried, Failed, Skipped or
    /// Disabled.
    /// </summary>
    public string Status { get; init; } = "";
}
