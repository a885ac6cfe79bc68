/*
 * Fractional grid position that NearestIndex snaps to the nearest whole cell.
 */
using System;

namespace FIVE.Geometry;

public readonly record struct GridCoordinate(double Row, double Column)
{
    public GridIndex NearestIndex()
    {
        return new GridIndex(
            Row: (int)Math.Floor(this.Row + 0.5),
            Column: (int)Math.Floor(this.Column + 0.5)
        );
    }

    public override string ToString() => $"{{Row={this.Row},Column={this.Column}}}";
}
