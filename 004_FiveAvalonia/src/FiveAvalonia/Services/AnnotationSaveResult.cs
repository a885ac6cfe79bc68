/*
 * Positional records carry the outcome of saving and committing annotations, plus a per-record
 * item that pairs a record with its current annotation text and scope.
 */
using System.Collections.Immutable;
using FIVE;
using FIVE.ImageCheck;

namespace FiveAvalonia.Services;

public sealed record AnnotationSaveResult(
    int ImagesWritten,
    int XmlFilesSaved,
    int ChangedAnnotations,
    string OutputFolder,
    string Report);

/// <summary>
/// CurrentScope defaults to Auto and ScopeChanged to false, so a caller that only edits the
/// annotation text can leave both out.
/// </summary>
public sealed record AnnotationSaveItem(
    AnnotationCheckRecord Record,
    string CurrentAnnotation,
    bool Changed,
    ImageCheckScope CurrentScope = ImageCheckScope.Auto,
    bool ScopeChanged = false);

public sealed record AnnotationCommitResult(
    int ChangedAnnotations,
    int XmlFilesSaved,
    int FailedAnnotations,
    IReadOnlyList<string> CommittedRecordKeys,
    string Report);
