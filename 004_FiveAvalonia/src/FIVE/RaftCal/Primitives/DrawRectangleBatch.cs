/*
 * Many rectangles share one Width, Height and style; record equality compares the TopLefts array
 * by reference, not by contents.
 */
using OpenCvSharp;

namespace FIVE.RaftCal.Primitives
{
    public sealed record DrawRectangleBatch(
        Point2f[] TopLefts,
        float Width,
        float Height,
        ColorRgba? Fill = null,
        ColorRgba? Stroke = null,
        float StrokeThickness = 1f) : DrawCommand;
}
