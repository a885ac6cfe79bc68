/*
 * Whole-number rectangle stored as left, top, width and height, with value equality over all four
 * fields and implicit conversion to and from OpenCV's Rect.
 */
using OpenCvSharp;
using System;

namespace FIVE.Geometry;

/// <summary>
/// Mutable whole-number rectangle (left, top, width, height) that converts implicitly to and from
/// the vision library's Rect.
/// </summary>
public struct Rectangle(int x, int y, int width, int height) : IEquatable<Rectangle>
{
    public int X { get; set; } = x;

    public int Y { get; set; } = y;

    public int Width { get; set; } = width;

    public int Height { get; set; } = height;

    public static Rectangle Empty => new Rectangle(0, 0, 0, 0);

    /// <summary>
    /// Only the all-zero rectangle is empty; a zero-size rectangle placed elsewhere is not.
    /// </summary>
    public readonly bool IsEmpty => this.X == 0 && this.Y == 0 && this.Width == 0 && this.Height == 0;

    /// <summary>
    /// Width is right minus left and height is bottom minus top, so (10, 20, 110, 70) gives width
    /// 100 and height 50. Nothing is checked, so a right below left gives a negative width.
    /// </summary>
    public static Rectangle FromLTRB(int left, int top, int right, int bottom) => new Rectangle(left, top, right - left, bottom - top);

    public static implicit operator Rect(Rectangle value) => new Rect(value.X, value.Y, value.Width, value.Height);

    public static implicit operator Rectangle(Rect value) => new Rectangle(value.X, value.Y, value.Width, value.Height);

    public readonly bool Equals(Rectangle other)
    {
        return this.X == other.X && this.Y == other.Y && this.Width == other.Width && this.Height == other.Height;
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is Rectangle other && this.Equals(other);
    }

    /// <summary>
    /// Hashes the same four fields that Equals compares, so equal rectangles hash alike.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.X, this.Y, this.Width, this.Height);
    }

    public override readonly string ToString() => $"{{X={this.X},Y={this.Y},Width={this.Width},Height={this.Height}}}";

    public static bool operator ==(Rectangle left, Rectangle right) => left.Equals(right);

    public static bool operator !=(Rectangle left, Rectangle right) => !left.Equals(right);
}
