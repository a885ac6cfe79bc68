/*
 * One fill, stroke and subpixel flag apply to a whole DrawRect array, which record equality
 * compares by reference.
 */
using OpenCvSharp;

namespace FIVE.RaftCal.Primitives
{
    public sealed record DrawRectangleList(
        DrawRect[] Rectangles,
        ColorRgba? Fill = null,
        ColorRgba? Stroke = null,
        float StrokeThickness = 1f,
        bool AllowSubpixel = false) : DrawCommand;
}
