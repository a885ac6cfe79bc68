/*
 * Immutable positional record that bundles loaded annotation-check records, class name/count
 * pairs, a report string, and several counts with an offset.
 */
using System.Collections.Immutable;
using FIVE;
using FIVE.ImageCheck;

namespace FiveAvalonia.Services;

public sealed record AnnotationCheckLoadResult(
    IReadOnlyList<AnnotationCheckRecord> Records,
    IReadOnlyList<(string Name, int Count)> Classes,
    string Report,
    int TotalFound,
    int FilteredCount,
    int Offset,
    int RenderedCount);
