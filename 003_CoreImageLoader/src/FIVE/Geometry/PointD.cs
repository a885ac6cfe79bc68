/*
 * Immutable double-precision point with Euclidean distance, where the origin also serves as the
 * empty value.
 */
using System;

namespace FIVE.Geometry;

public readonly record struct PointD(double X, double Y)
{
    public static PointD Empty => new PointD(0, 0);
    public bool IsEmpty => this.X == 0 && this.Y == 0;

    public double DistanceTo(PointD other)
    {
        double dx = other.X - this.X;
        double dy = other.Y - this.Y;
        // The fused multiply-add computes dx*dx + dy*dy with a single rounding; for dx=3, dy=4 the
        // result is 5.
        return Math.Sqrt(Math.FusedMultiplyAdd(dx, dx, dy * dy));
    }

    public override string ToString() => $"{{X={this.X},Y={this.Y}}}";
}
