/*
 * Declares immutable records for segmentation previews: parameter and background-subtraction
 * options, each with a score, summary and comparison path, and questions pairing a current value
 * with a suggested one.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// OptionsPath defaults to null, so callers may leave it out.
/// </summary>
public sealed record SegmentationPreviewParameterOption(
    string Feature,
    int Choice,
    int? DisplayWavelength,
    string WavelengthLabel,
    int Threshold,
    string ThresholdText,
    double Score,
    int MinArea,
    int MaxArea,
    string Summary,
    string ComparisonPath,
    string? OptionsPath = null);

public sealed record SegmentationPreviewBackgroundOption(
    string Feature,
    int Choice,
    int Threshold,
    string ThresholdText,
    bool BackgroundSubtraction,
    int BackgroundRadius,
    int MinAboveBackground,
    double Score,
    string Summary,
    string ComparisonPath);

/// <summary>
/// Options, DependsOnQuestion and ShowWhenAnswer default to null and Required defaults to true, so
/// a plain question needs only its four strings.
/// </summary>
public sealed record SegmentationPreviewQuestion(
    string Key,
    string Prompt,
    string CurrentValue,
    string SuggestedValue,
    IReadOnlyList<string>? Options = null,
    string? DependsOnQuestion = null,
    string? ShowWhenAnswer = null,
    bool Required = true);
