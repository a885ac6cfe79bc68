/*
 * Groups four image buffers and two integer expansion values into one immutable result record.
 */
using FIVE.RaftCal.Primitives;

namespace FIVE.RaftCal.Services;

public sealed record ClippingPreviewResult(
    ImageBuffer Original,
    ImageBuffer Clipped,
    ImageBuffer Mask,
    ImageBuffer Placeholder,
    int PositiveExpansion,
    int NegativeExpansion);
