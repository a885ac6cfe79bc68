/*
 * Immutable records for the Annotation Check query: a filter of selection options goes in, and a
 * result comes out holding the selected raw source records, class counts, available wells, classes
 * and scopes, a report and counts.
 */
using System;
using System.Collections.Generic;
using FIVE.ImageCheck;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>Filtro puro della query della tab Annotation Check.</summary>
public sealed record AnnotationFilter
{
    /// <summary>
    /// Shared default instance built with no initializers, so every list is null, every flag false
    /// and every number zero; derive other filters from it with a with-expression.
    /// </summary>
    public static readonly AnnotationFilter None = new();

    /// <summary>
    /// The list properties have no initializer, so they stay null unless a caller sets them.
    /// </summary>
    public IReadOnlyList<string> Wells { get; init; }
    public IReadOnlyList<string> Classes { get; init; }
    public IReadOnlyList<int> Fovs { get; init; }
    public IReadOnlyList<string> RaftIds { get; init; }
    public IReadOnlyList<string> Origins { get; init; }
    public bool IncludePicked { get; init; }
    public bool ExcludeLetterFiducials { get; init; }
    public bool ExcludeDotFiducials { get; init; }
    public int MinimumRaftVisiblePercent { get; init; }
    public int MaxPerWell { get; init; }
    public bool Randomize { get; init; }
    public int RandomSeed { get; init; }
    public string LegacySearchText { get; init; }
}

/// <summary>Dato grezzo per costruire una card di Annotation Check dopo i filtri sicuri.</summary>
public sealed record AnnotationCheckSourceRecord(
    INCELL_Folder Folder,
    FIVE.RaftInfoS Raft,
    string OriginalAnnotation,
    string ModelName,
    string Note,
    bool IsPicked);

/// <summary>Risultato della query prima della costruzione concreta delle immagini.</summary>
public sealed record AnnotationCheckQueryResult(
    IReadOnlyList<AnnotationCheckSourceRecord> Records,
    IReadOnlyList<(string Name, int Count)> Classes,
    IReadOnlyList<string> AvailableWells,
    IReadOnlyList<string> AvailableClasses,
    string Report,
    int TotalFound,
    int FilteredCount,
    int Offset,
    int PickedCount)
{
    /// <summary>
    /// Unlike the positional members, these two default to empty arrays, so a result built without
    /// them never returns null here.
    /// </summary>
    public IReadOnlyList<(string Name, int Count)> AllClasses { get; init; } = Array.Empty<(string Name, int Count)>();
    public IReadOnlyList<ImageCheckScope> AvailableScopes { get; init; } = Array.Empty<ImageCheckScope>();
}
