/*
 * Mutable float width and height pair that converts implicitly to and from OpenCvSharp's Size2f
 * and Size2d and compares by value over both fields.
 */
using OpenCvSharp;
using System;

namespace FIVE.Geometry;

public struct SizeF(float width, float height) : IEquatable<SizeF>
{
    public float Width { get; set; } = width;

    public float Height { get; set; } = height;

    public static SizeF Empty => new SizeF(0, 0);

    public readonly bool IsEmpty => this.Width == 0 && this.Height == 0;

    public static implicit operator Size2f(SizeF value) => new Size2f(value.Width, value.Height);

    public static implicit operator SizeF(Size2f value) => new SizeF(value.Width, value.Height);

    public static implicit operator Size2d(SizeF value) => new Size2d(value.Width, value.Height);

    /// <summary>
    /// Casting each double to float loses precision, so a Size2d round trip may change the width or
    /// height, and values beyond the float range become infinity.
    /// </summary>
    public static implicit operator SizeF(Size2d value) => new SizeF((float)value.Width, (float)value.Height);

    public readonly bool Equals(SizeF other)
    {
        // float.Equals treats NaN as equal to NaN, unlike ==, so a NaN size equals itself through
        // Equals and through the operators below.
        return this.Width.Equals(other.Width) && this.Height.Equals(other.Height);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is SizeF other && this.Equals(other);
    }

    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.Width, this.Height);
    }

    public override readonly string ToString() => $"{{Width={this.Width}, Height={this.Height}}}";

    public static bool operator ==(SizeF left, SizeF right) => left.Equals(right);

    public static bool operator !=(SizeF left, SizeF right) => !left.Equals(right);
}
