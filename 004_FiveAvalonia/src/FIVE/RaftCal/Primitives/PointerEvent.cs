using OpenCvSharp;

namespace FIVE.RaftCal.Primitives;

/// <summary>
/// Pointer event data carrying button, position, modifiers and click count.
/// </summary>
public sealed record PointerEvent(
    PointerButton Button,
    Point2f Position,
    PointerModifiers Modifiers,
    int ClickCount = 1);
