/*
 * Defines the color value, rectangle and polyline types that drawing commands are built from.
 * Polylines carry OpenCvSharp points plus a color, thickness, line style and an annotation flag.
 */
namespace FIVE.RaftCal.Primitives;

/// <summary>
/// GDI-free color value used by drawing commands.
/// </summary>
public readonly record struct ColorRgba(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>
    /// Packs the channels as alpha, red, green, blue from high byte to low. Alpha 128 or above sets
    /// the sign bit, so opaque red (255,0,0,255) gives -65536.
    /// </summary>
    public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

    /// <summary>
    /// Reverses ToArgb by masking each byte back out, so a round trip returns the same four
    /// channels.
    /// </summary>
    public static ColorRgba FromArgb(int argb) => new(
        (byte)((argb >> 16) & 0xFF),
        (byte)((argb >> 8) & 0xFF),
        (byte)(argb & 0xFF),
        (byte)((argb >> 24) & 0xFF));

    public static ColorRgba Red => new(255, 0, 0);
    public static ColorRgba LightGreen => new(144, 238, 144);
    public static ColorRgba CalibrationGreen => new(0, 210, 90);
    public static ColorRgba Yellow => new(255, 255, 0);
    public static ColorRgba White => new(255, 255, 255);
    public static ColorRgba Gray => new(128, 128, 128);
    public static ColorRgba Black => new(0, 0, 0);
}

public abstract record DrawCommand;

public readonly record struct DrawRect(float Left, float Top, float Width, float Height)
{
    public float Right => Left + Width;
    public float Bottom => Top + Height;
}

public sealed record DrawPolyline(
    OpenCvSharp.Point2f[] Points,
    ColorRgba Color,
    float Thickness = 1,
    LineStyle Style = LineStyle.Solid) : DrawCommand
{
    /// <summary>
    /// Set through an object initializer because it is not part of the positional parameters.
    /// </summary>
    public bool IsAnnotation { get; init; }
}
