/*
 * Immutable command to draw a dot at a Point2f center; stroke defaults to null.
 */
using OpenCvSharp;

namespace FIVE.RaftCal.Primitives
{
    public sealed record DrawDot(
        Point2f Center,
        float Radius,
        ColorRgba Fill,
        ColorRgba? Stroke = null,
        float StrokeThickness = 1f) : DrawCommand;
}
