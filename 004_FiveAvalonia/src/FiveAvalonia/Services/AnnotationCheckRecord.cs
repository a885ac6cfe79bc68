using FIVE;
using FIVE.RaftCal.Primitives;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// One rendered Annotation Check card: the source raft with its annotation, model and note, the
/// encoded preview and export images, the render status ("OK" or the failure message) and whether
/// the raft is picked. PreviewBuffer holds the decoded preview when the card was rendered for
/// display.
/// </summary>
public sealed record AnnotationCheckRecord(
    INCELL_Folder Folder,
    RaftInfoS Raft,
    string OriginalAnnotation,
    string ModelName,
    string Note,
    byte[] PreviewPng,
    byte[] ExportBmp,
    string Status,
    bool IsPicked)
{
    public ImageBuffer? PreviewBuffer { get; init; }
}

public sealed partial class AnnotationCheckService
{
    /// <summary>The rafts that passed the filters, in input order, and the count of picked rafts seen.</summary>
    private sealed record ClassifiedAnnotationQuery(
        List<(INCELL_Folder Folder, RaftInfoS Raft, bool IsPickedSource)> Records,
        int PickedCount);

    /// <summary>One well of the annotation report: its "plate.well" header and summary lines.</summary>
    private sealed record AnnotationReportWell(string Header, string[] Lines, bool HasAnnotations);
}
