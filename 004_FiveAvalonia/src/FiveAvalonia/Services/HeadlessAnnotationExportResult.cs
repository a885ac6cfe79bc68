namespace FiveAvalonia.Services;

/// <summary>
/// 標注批次匯出結果
/// </summary>
public sealed record HeadlessAnnotationExportResult(
    int ProcessedFolders,
    int TotalAnnotationsFound,
    int MatchedAnnotations,
    AnnotationSaveResult Export);
