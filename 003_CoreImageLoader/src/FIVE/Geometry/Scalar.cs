/*
 * Four-channel color kept in OpenCV's channel order (blue, green, red, then alpha) and converted
 * implicitly to and from OpenCvSharp.Scalar by copying all four doubles. The raw channels stay
 * doubles, while the B, G, R and A accessors and ToArgb round and clamp them to 0–255. The named
 * colors and the FromArgb factories take red-first arguments and store them reversed.
 */
using OpenCvSharp;
using System;

namespace FIVE.Geometry;

public struct Scalar(double val0, double val1, double val2, double val3 = 0) : IEquatable<Scalar>
{
    public double Val0 { get; set; } = val0;

    public double Val1 { get; set; } = val1;

    public double Val2 { get; set; } = val2;

    public double Val3 { get; set; } = val3;

    public static Scalar Empty => new Scalar(0, 0, 0, 0);

    public readonly bool IsEmpty => this.Val0 == 0 && this.Val1 == 0 && this.Val2 == 0 && this.Val3 == 0;

    /// <summary>
    /// Val0 holds blue, Val1 green and Val2 red; a stored 300.4 reads back as 255.
    /// </summary>
    public readonly int B => ClampToByte(this.Val0);

    public readonly int G => ClampToByte(this.Val1);

    public readonly int R => ClampToByte(this.Val2);

    public readonly int A => this.Val3 == 0 ? 0 : ClampToByte(this.Val3);

    public static Scalar Black => FromArgb(255, 0, 0, 0);

    public static Scalar White => FromArgb(255, 255, 255, 255);

    public static Scalar Red => FromArgb(255, 255, 0, 0);

    public static Scalar LightGreen => FromArgb(255, 144, 238, 144);

    public static Scalar Green => FromArgb(255, 0, 128, 0);

    public static Scalar LightGray => FromArgb(255, 211, 211, 211);

    public static Scalar DarkRed => FromArgb(255, 139, 0, 0);

    public static Scalar Purple => FromArgb(255, 128, 0, 128);

    public static Scalar DarkOliveGreen => FromArgb(255, 85, 107, 47);

    public static Scalar Yellow => FromArgb(255, 255, 255, 0);

    public static Scalar Orange => FromArgb(255, 255, 165, 0);

    public static Scalar Pink => FromArgb(255, 255, 192, 203);

    public static Scalar LightBlue => FromArgb(255, 173, 216, 230);

    public static Scalar MintCream => FromArgb(255, 245, 255, 250);

    public static Scalar Magenta => FromArgb(255, 255, 0, 255);

    public static Scalar FromRgb(int red, int green, int blue) => FromArgb(255, red, green, blue);

    /// <summary>
    /// Despite its name, this three-argument overload takes red, green and blue and sets alpha to
    /// 255, the same as FromRgb.
    /// </summary>
    public static Scalar FromArgb(int red, int green, int blue) => FromArgb(255, red, green, blue);

    /// <summary>
    /// Each argument is clamped before it is stored, so FromArgb(255, 300, -5, 10) stores blue 10,
    /// green 0, red 255 and alpha 255.
    /// </summary>
    public static Scalar FromArgb(int alpha, int red, int green, int blue) => new Scalar(ClampToByte(blue), ClampToByte(green), ClampToByte(red), ClampToByte(alpha));

    /// <summary>
    /// Copies the base color's raw channels unchanged and replaces only alpha with the clamped
    /// value.
    /// </summary>
    public static Scalar FromArgb(int alpha, Scalar baseColor) => new Scalar(baseColor.Val0, baseColor.Val1, baseColor.Val2, ClampToByte(alpha));

    /// <summary>
    /// Packs as 0xAARRGGBB; with alpha 255 the top bit is set, so White packs to -1 and Black to
    /// -16777216.
    /// </summary>
    public readonly int ToArgb() => (this.A << 24) | (this.R << 16) | (this.G << 8) | this.B;

    public static implicit operator OpenCvSharp.Scalar(Scalar value) => new OpenCvSharp.Scalar(value.Val0, value.Val1, value.Val2, value.Val3);

    public static implicit operator Scalar(OpenCvSharp.Scalar value) => new Scalar(value.Val0, value.Val1, value.Val2, value.Val3);

    public readonly bool Equals(Scalar other)
    {
        // Compares the raw doubles, so two values that clamp to the same bytes, such as blue 10.2
        // and 10.4, are still unequal.
        return this.Val0.Equals(other.Val0) && this.Val1.Equals(other.Val1) && this.Val2.Equals(other.Val2) && this.Val3.Equals(other.Val3);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is Scalar other && this.Equals(other);
    }

    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.Val0, this.Val1, this.Val2, this.Val3);
    }

    /// <summary>
    /// Prints the clamped bytes, so two unequal scalars can print the same text.
    /// </summary>
    public override readonly string ToString() => $"{{B={this.B},G={this.G},R={this.R},A={this.A}}}";

    public static bool operator ==(Scalar left, Scalar right) => left.Equals(right);

    public static bool operator !=(Scalar left, Scalar right) => !left.Equals(right);

    private static int ClampToByte(double value)
    {
        // Math.Round rounds half to even by default, so 2.5 becomes 2 and 3.5 becomes 4 before
        // clamping.
        return Math.Clamp((int)Math.Round(value), 0, 255);
    }
}
