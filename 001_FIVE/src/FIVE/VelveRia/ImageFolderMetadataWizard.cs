using System.Text.Json;

namespace FIVE.VelveRia;

/// <summary>
/// Preview object returned by <see cref="ImageFolderMetadataWizard.CreatePreview"/>.
/// </summary>
/// <param name="Folder">Inspected image folder.</param>
/// <param name="OutputPath">Metadata path that will be written by <see cref="ImageFolderMetadataWizard.Create"/>.</param>
/// <param name="ExistingMetadata">True when the metadata file already exists.</param>
/// <param name="ImageCount">Number of auto-detected image files.</param>
/// <param name="ImageFiles">Relative image paths considered by the wizard.</param>
/// <param name="Draft">Inferred metadata model.</param>
/// <param name="DraftJson">Inferred metadata as JSON.</param>
/// <param name="Evidence">Evidence supporting inferred fields.</param>
/// <param name="Questions">Unanswered questions that should be shown in the UI.</param>
/// <param name="Warnings">Non-blocking preview warnings.</param>
/// <param name="ReadyToCreate">True when the draft is usable as-is.</param>
/// <param name="PresentationHint">Recommended UI mode.</param>
public sealed record ImageFolderMetadataWizardPreview(
    string Folder,
    string OutputPath,
    bool ExistingMetadata,
    int ImageCount,
    IReadOnlyList<string> ImageFiles,
    ImageFolderMetadata Draft,
    string DraftJson,
    IReadOnlyList<ImageFolderMetadataEvidence> Evidence,
    IReadOnlyList<ImageFolderMetadataQuestion> Questions,
    IReadOnlyList<string> Warnings,
    bool ReadyToCreate,
    string PresentationHint);

/// <summary>
/// Metadata file creation result returned by <see cref="ImageFolderMetadataWizard.Create"/>.
/// </summary>
/// <param name="Folder">The image folder described by the created metadata.</param>
/// <param name="OutputPath">The metadata file written to disk.</param>
/// <param name="OverwroteExisting">True if an existing metadata file was replaced.</param>
/// <param name="ImageCount">Total number of source images recorded in metadata.</param>
/// <param name="WellCount">Number of well groups inferred for the metadata file.</param>
/// <param name="FovCount">Number of field-of-view groups inferred for the metadata file.</param>
/// <param name="WavelengthCount">Number of wavelength channels inferred for the metadata file.</param>
/// <param name="Json">The exact metadata JSON that was saved.</param>
public sealed record ImageFolderMetadataWizardCreateResult(
    string Folder,
    string OutputPath,
    bool OverwroteExisting,
    int ImageCount,
    int WellCount,
    int FovCount,
    int WavelengthCount,
    string Json);
