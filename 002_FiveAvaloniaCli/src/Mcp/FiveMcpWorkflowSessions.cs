using FIVE.VelveRia;

namespace FiveAvalonia.Cli.Mcp;

/// <summary>
/// Non-modal MCP form for metadata: maintain a draft in a session until the caller chooses Create.
/// </summary>
public sealed record ImageFolderMetadataWizardSessionPreview(
    string SessionId,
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
    string PresentationHint,
    string NextStep);

/// <summary>The outcome of confirming a metadata-wizard session.</summary>
public sealed record ImageFolderMetadataWizardSessionCreateResult(
    string SessionId,
    ImageFolderMetadataWizardCreateResult Result);
