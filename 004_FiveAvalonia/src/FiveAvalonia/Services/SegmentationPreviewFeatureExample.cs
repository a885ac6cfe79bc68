/*
 * Immutable record with value equality holding one scored feature sample by well, Fov and time
 * point.
 */
namespace FiveAvalonia.Services;

public sealed record SegmentationPreviewFeatureExample(
    string Feature,
    string Well,
    int Fov,
    int TimePoint,
    double Score,
    string Summary,
    string ComparisonPath);
