/*
 * Whole-number width and height with value equality and implicit conversion to and from OpenCV's
 * Size; the full type name is written because that namespace is not imported.
 */
using System;

namespace FIVE.Geometry;

/// <summary>
/// Mutable whole-number size that converts implicitly to and from the vision library's Size.
/// </summary>
public struct Size(int width, int height) : IEquatable<Size>
{
    public int Width { get; set; } = width;

    public int Height { get; set; } = height;

    public static Size Empty => new Size(0, 0);

    /// <summary>
    /// Empty only when both sides are 0, so a 0 by 5 size is not empty.
    /// </summary>
    public readonly bool IsEmpty => this.Width == 0 && this.Height == 0;

    public static implicit operator OpenCvSharp.Size(Size value) => new OpenCvSharp.Size(value.Width, value.Height);

    public static implicit operator Size(OpenCvSharp.Size value) => new Size(value.Width, value.Height);

    public readonly bool Equals(Size other)
    {
        return this.Width == other.Width && this.Height == other.Height;
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is Size other && this.Equals(other);
    }

    /// <summary>
    /// Hashes the two fields that Equals compares.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.Width, this.Height);
    }

    public override readonly string ToString() => $"{{Width={this.Width}, Height={this.Height}}}";

    public static bool operator ==(Size left, Size right) => left.Equals(right);

    public static bool operator !=(Size left, Size right) => !left.Equals(right);
}
