/*
 * Pointer modifier keys are separate bits that can be combined, so Shift plus Alt is 5;
 * PointerButton names which button was used.
 */
namespace FIVE.RaftCal.Primitives;

[Flags]
public enum PointerModifiers
{
    None = 0,
    Shift = 1 << 0,
    Control = 1 << 1,
    Alt = 1 << 2
}

public enum PointerButton
{
    Left,
    Right,
    Middle,
    Other
}
