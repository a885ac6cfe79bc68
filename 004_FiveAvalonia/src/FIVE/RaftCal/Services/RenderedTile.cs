/*
 * Pairs a rendered buffer with its source image and quadrant index.
 */
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;

namespace FIVE.RaftCal.Services;

public sealed record RenderedTile(ImageBuffer Buffer, XDCE_Image SourceImage, int QuadrantIndex);
