/*
 * Immutable text command placing a string at a Point2f position, defaulting to size 12 Segoe UI,
 * not bold.
 */
using OpenCvSharp;

namespace FIVE.RaftCal.Primitives
{
    public sealed record DrawText(
        string Value,
        Point2f Position,
        ColorRgba Color,
        float FontSize = 12f,
        string FontFamily = "Segoe UI",
        bool Bold = false) : DrawCommand;
}
