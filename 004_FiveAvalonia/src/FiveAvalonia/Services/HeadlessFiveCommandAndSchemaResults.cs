using System.Collections.Generic;

namespace FiveAvalonia.Services;

/// <summary>
/// Returned by the headless degeneration index settings creator.
/// Contains the input settings paths used, the output paths generated, and the final settings payload.
/// </summary>
public sealed record HeadlessDegenerationIndexSettingsCreatorResult(
    string InputSettingsJson,
    string OutputSettingsJson,
    string SettingsJson,
    int CropWidth,
    int MinArea,
    int MaxArea,
    double MaxOverlap,
    int DiWavelength,
    string DiThreshold,
    double FragmentedCompactnessThresh,
    int MaxAreaBounding,
    double MinPerimeterDensity,
    int SliceModulusFactorPreBin,
    string OutputFormat,
    IReadOnlyList<string> ChangedSettings);

/// <summary>
/// Returned by the headless layout mix-plan command and contains the mix-plan text.
/// </summary>
public sealed record HeadlessFiveLayoutMixPlanResult(
    string FormFieldsJson,
    bool RandomizeOrdered,
    string OutputPath,
    int DestinationWells,
    int MixPlanRows,
    string Stats,
    string MixPlanText);

/// <summary>
/// Returned by the headless layout export command and contains exported layout artifacts.
/// </summary>
public sealed record HeadlessFiveLayoutExportResult(
    string FormFieldsJson,
    bool RandomizeOrdered,
    string OutputFolder,
    string PlateMapPath,
    string PlatingSetupPath,
    string ScriptPath,
    string? MixPlanPath,
    int DestinationWells,
    int MixPlanRows,
    string Stats);
