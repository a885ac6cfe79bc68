/*
 * Holds a float rectangle as left, top, width and height. It can be built from its edges,
 * intersected with another rectangle and compared by value. The implicit conversions let it pass
 * straight into OpenCvSharp calls that take a Rect2f.
 */
using OpenCvSharp;
using System;

namespace FIVE.Geometry;

/// <summary>
/// Mutable float rectangle (left, top, width, height) that converts implicitly to and from the
/// vision library's Rect2f. Right and Bottom lie just outside it: X + Width and Y + Height.
/// </summary>
public struct RectangleF(float x, float y, float width, float height) : IEquatable<RectangleF>
{
    public float X { get; set; } = x;

    public float Y { get; set; } = y;

    public float Width { get; set; } = width;

    public float Height { get; set; } = height;

    public static RectangleF Empty => new RectangleF(0, 0, 0, 0);

    /// <summary>
    /// Only the all-zero rectangle counts as empty; a zero-size rectangle away from the origin does
    /// not.
    /// </summary>
    public readonly bool IsEmpty => this.X == 0 && this.Y == 0 && this.Width == 0 && this.Height == 0;

    public readonly float Left => this.X;

    public readonly float Top => this.Y;

    public readonly float Right => this.X + this.Width;

    public readonly float Bottom => this.Y + this.Height;

    /// <summary>
    /// Width and height are plain differences, so a right edge left of the left edge gives a
    /// negative width.
    /// </summary>
    public static RectangleF FromLTRB(float left, float top, float right, float bottom) => new RectangleF(left, top, right - left, bottom - top);

    /// <summary>
    /// The overlap of two rectangles, or Empty when they do not overlap.
    /// </summary>
    public static RectangleF Intersect(RectangleF a, RectangleF b)
    {
        // Rectangles that only touch still count as overlapping: a=(0,0,10,10) and b=(10,0,5,5)
        // give x1=x2=10 and return (10,0,0,5). Likewise a=(0,0,10,10) and b=(5,5,10,10) give
        // (5,5,5,5).
        float x1 = Math.Max(a.X, b.X);
        float x2 = Math.Min(a.Right, b.Right);
        float y1 = Math.Max(a.Y, b.Y);
        float y2 = Math.Min(a.Bottom, b.Bottom);
        return x2 >= x1 && y2 >= y1 ? new RectangleF(x1, y1, x2 - x1, y2 - y1) : Empty;
    }

    public static implicit operator Rect2f(RectangleF value) => new Rect2f(value.X, value.Y, value.Width, value.Height);

    public static implicit operator RectangleF(Rect2f value) => new RectangleF(value.X, value.Y, value.Width, value.Height);

    public readonly bool Equals(RectangleF other)
    {
        // float.Equals treats NaN as equal to NaN, unlike ==, so equality agrees with GetHashCode.
        return this.X.Equals(other.X) && this.Y.Equals(other.Y) && this.Width.Equals(other.Width) && this.Height.Equals(other.Height);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is RectangleF other && this.Equals(other);
    }

    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.X, this.Y, this.Width, this.Height);
    }

    public override readonly string ToString() => $"{{X={this.X},Y={this.Y},Width={this.Width},Height={this.Height}}}";

    public static bool operator ==(RectangleF left, RectangleF right) => left.Equals(right);

    public static bool operator !=(RectangleF left, RectangleF right) => !left.Equals(right);
}
