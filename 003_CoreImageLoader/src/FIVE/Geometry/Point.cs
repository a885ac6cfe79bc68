using OpenCvSharp;
using System;

namespace FIVE.Geometry;

/// <summary>
/// Mutable whole-number point that converts implicitly to and from the vision library's Point.
/// Empty is the origin, so a real point at (0,0) also reports IsEmpty.
/// </summary>
public struct Point(int x, int y) : IEquatable<Point>
{
    public int X { get; set; } = x;

    public int Y { get; set; } = y;

    public static Point Empty => new Point(0, 0);

    public readonly bool IsEmpty => this.X == 0 && this.Y == 0;

    public static implicit operator OpenCvSharp.Point(Point value) => new OpenCvSharp.Point(value.X, value.Y);

    public static implicit operator Point(OpenCvSharp.Point value) => new Point(value.X, value.Y);

    public readonly bool Equals(Point other)
    {
        return this.X == other.X && this.Y == other.Y;
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is Point other && this.Equals(other);
    }

    public override readonly int GetHashCode()
    {
        return HashCode.Combine(this.X, this.Y);
    }

    public override readonly string ToString() => $"{{X={this.X},Y={this.Y}}}";

    public static bool operator ==(Point left, Point right) => left.Equals(right);

    public static bool operator !=(Point left, Point right) => !left.Equals(right);
}
