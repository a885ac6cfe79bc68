/*
 * Integer row and column of a grid cell, as returned by GridCoordinate.NearestIndex.
 */
namespace FIVE.Geometry;

public readonly record struct GridIndex(int Row, int Column)
{
    public override string ToString() => $"{{Row={this.Row},Column={this.Column}}}";
}
