/*
 * Labels spot-grid components with one of three labellers, then applies optional peak splitting
 * and either outline refinement or seed growth. An observer callback receives the split seeds
 * before that last step.
 */
using CoreImageLoader;
using System;
using System.Collections.Generic;
using static CoreImageLoader.CoreLogicMath;

namespace DORNEVIA.Seg;

/// <summary>
/// Shared spot-grid component labelling.
/// </summary>
public static class SpotComponentLabeler
{
    public static ComponentLabelResult Label(
        byte[] map, IReadOnlyList<byte[]> adaptiveMaps,
        int[] indices, int count, int width, int height,
        int minArea, int maxArea, bool dense,
        ushort[] intensity, int intensityWidth, int intensityHeight,
        HessianSpotFilter? hessian = null,
        IReadOnlySet<int>? localOnlyBlockedPixels = null,
        int splitProminence = 0,
        SpotSeedGrowth? growth = null,
        IReadOnlySet<int>? growthBlocked = null,
        IReadOnlySet<int>? growthAllowed = null,
        Action<ComponentLabelResult>? observeSeeds = null,
        SpotPeakSplitter? peakSplit = null,
        SpotOutlineRefiner? outline = null)
    {
        // Checked before any labelling, so a grid mismatch fails early.
        if (outline != null && (outline.Width != width || outline.Height != height))
            throw new ArgumentException("Outline signal must use the spot grid.", nameof(outline));
        // The adaptive labeller runs for several adaptive maps or any Hessian filter, and falls
        // back to the single map when at most one adaptive map is given. Otherwise dense or plain
        // filtered labelling is used.
        var result = (adaptiveMaps != null && adaptiveMaps.Count > 1) || hessian != null
            ? AdaptiveSpotProcessor.LabelComponents(
                adaptiveMaps != null && adaptiveMaps.Count > 1 ? adaptiveMaps : new[] { map },
                indices, count, width, height, minArea, maxArea,
                dense, intensity, intensityWidth, intensityHeight, hessian, localOnlyBlockedPixels, splitProminence)
            : dense
                ? DenseSpotProcessor.LabelComponents(
                    map, indices, count, width, height, minArea, maxArea,
                    intensity, intensityWidth, intensityHeight, splitProminence)
                : CoreLogicMath.LabelFilteredComponents(
                    map, indices, count, width, height, minArea, maxArea);
        if (peakSplit != null) result = peakSplit.Split(result);
        observeSeeds?.Invoke(result);
        // When an outline refiner is present it wins, and growth is not applied.
        if (outline != null) return outline.Apply(result, growthBlocked, growthAllowed);
        return growth == null ? result : growth.Apply(result, width, height, maxArea,
            intensity, intensityWidth, intensityHeight, growthBlocked, growthAllowed);
    }
}
