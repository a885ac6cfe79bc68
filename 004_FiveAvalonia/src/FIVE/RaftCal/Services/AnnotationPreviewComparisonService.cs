/*
 * Immutable records hold preview comparison results: dense objects grouped around a centre point,
 * and algorithm objects set against neural objects in algorithm-only, overlapping and neural-only
 * lists.
 */
using System.Collections.Generic;
using DORNEVIA.Seg;

namespace FIVE.RaftCal.Services
{
    internal sealed record DensePreviewSplitGroup(
        IReadOnlyList<SegObject> DenseObjects,
        float CenterX,
        float CenterY);

    internal sealed record DensePreviewComparison(
        IReadOnlyList<SegObject> DenseObjects,
        IReadOnlyList<DensePreviewSplitGroup> Groups);

    internal sealed record NeuralPreviewComparison(
        IReadOnlyList<SegObject> AlgorithmObjects,
        IReadOnlyList<SegObject> AlgorithmOnlyObjects,
        IReadOnlyList<SegObject> OverlappingNeuralObjects,
        IReadOnlyList<SegObject> NeuralOnlyObjects,
        int MatchedNeuralCount);

    /// <summary>
    /// Pairs one neural object with one algorithm object by index, with the pixel count of their
    /// overlap and two overlap ratios.
    /// </summary>
    internal readonly record struct NeuralPreviewMatchCandidate(
        int NeuralIndex,
        int AlgorithmIndex,
        double OverlapOfSmaller,
        double IntersectionOverUnion,
        int OverlapPixels);
}
