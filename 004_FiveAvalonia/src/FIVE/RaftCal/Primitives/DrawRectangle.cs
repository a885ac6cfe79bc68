/*
 * Immutable rectangle command built from a top-left corner and a size; fill and stroke both
 * default to null.
 */
using OpenCvSharp;

namespace FIVE.RaftCal.Primitives
{
    public sealed record DrawRectangle(
        Point2f TopLeft,
        float Width,
        float Height,
        ColorRgba? Fill = null,
        ColorRgba? Stroke = null,
        float StrokeThickness = 1f) : DrawCommand;
}
