using OpenCvSharp;
using System;

namespace FIVE.Geometry;

/// <summary>
/// Mutable float point that converts implicitly to and from the vision library's Point2f.
/// Empty is the origin, so a real point at (0,0) also reports IsEmpty.
/// </summary>
public struct PointF(float x, float y) : IEquatable<PointF>
{
    public float X { get; set; } = x;

    public float Y { get; set; } = y;

    public static PointF Empty => new PointF(0, 0);

    public readonly bool IsEmpty => this.X == 0 && this.Y == 0;

    public static implicit operator Point2f(PointF value) => new Point2f(value.X, value.Y);

    public static implicit operator PointF(Point2f value) => new PointF(value.X, value.Y);

    public readonly bool Equals(PointF other)
    {
        return this.X.Equals(other.X) && this.Y.Equals(other.Y);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is PointF other && this.Equals(other);
    }

    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.X, this.Y);
    }

    public override readonly string ToString() => $"{{X={this.X}, Y={this.Y}}}";

    public static bool operator ==(PointF left, PointF right) => left.Equals(right);

    public static bool operator !=(PointF left, PointF right) => !left.Equals(right);
}
