/*
 * Holds one set of options as an immutable record. Every property is init-only, so changed copies
 * are made with a with-expression. Equality compares the values of the properties.
 */
namespace FiveAvalonia.Services;

public sealed record TimePointWizardOptions
{
    /// <summary>
    /// Operation is the only string with a default, "inspect"; every other string property is null
    /// unless set.
    /// </summary>
    public string Operation { get; init; } = "inspect";

    public string? DefinitionJson { get; init; }

    public string? SettingsJson { get; init; }

    public string? Well { get; init; }

    public string? FindScope { get; init; }

    /// <summary>
    /// This property and PrefetchParallelism are non-nullable, so an unset value reads as 0, the
    /// same as an explicit 0.
    /// </summary>
    public int MaxParallel { get; init; }

    public int PrefetchParallelism { get; init; }

    /// <summary>
    /// Nullable numbers like this one use null for "not supplied", which keeps it apart from a
    /// supplied 0.
    /// </summary>
    public int? Fov { get; init; }

    public int? Timepoint { get; init; }

    public int? Wavelength { get; init; }

    public double? CollarPercent { get; init; }

    public int? MinimumSizePixels { get; init; }

    public int? MaximumSizePixels { get; init; }

    public bool ClearSizeOverrides { get; init; }

    /// <summary>
    /// Unlike ClearSizeOverrides, which defaults to false, this has three states: unset, true or
    /// false.
    /// </summary>
    public bool? SubtractBackground { get; init; }

    public string? DriftScope { get; init; }

    public int? DriftEvery { get; init; }

    public string? DriftModel { get; init; }

    public string? OutputFolder { get; init; }

    /// <summary>
    /// Record equality compares this array by reference, not by its elements.
    /// </summary>
    public int[]? RoiIds { get; init; }

    public string? Shape { get; init; }

    public int? Sides { get; init; }

    public double? Left { get; init; }

    public double? Top { get; init; }

    public double? Width { get; init; }

    public double? Height { get; init; }

    public double? MoveX { get; init; }

    public double? MoveY { get; init; }

    public string? Name { get; init; }

    public string? Class { get; init; }

    public int? RotateDegrees { get; init; }
}
