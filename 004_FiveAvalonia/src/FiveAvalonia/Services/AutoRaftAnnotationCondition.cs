namespace FiveAvalonia.Services;

/// <summary>
/// Direction the threshold compares the QC metric against.
/// </summary>
public enum AutoRaftAnnotationCondition
{
    /// <summary>Metric at or below the threshold → annotate the image.</summary>
    AtOrBelowThreshold,

    /// <summary>Metric strictly above the threshold → annotate the image.</summary>
    AboveThreshold,
}
