/*
 * Converts pixel indices between a raw pixel lattice and the coarser cell grid it is binned into.
 * ToCell maps one raw pixel to its cell. AppendSpotPixels expands a list of cell indices into the
 * raw pixels they cover. ToSpotPixels wraps a cell set so it answers as a raw-pixel set, computing
 * raw pixels on demand instead of storing them.
 */
using System.Collections;

namespace DORNEVIA.Seg;

/// <summary>
/// A raw-resolution pixel lattice laid over a coarser cell grid in which each cell
/// covers <see cref="Factor"/> x <see cref="Factor"/> pixels.
///
/// At a factor of 1 the two lattices are identical and <see cref="ToCell"/> is the
/// identity.
/// </summary>
public sealed record SpotGrid
{
    public SpotGrid(int width, int height, int factor)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "The spot grid must have a size.");
        if (factor < 1)
            throw new ArgumentOutOfRangeException(nameof(factor), "A spot grid is never coarser than the cell grid.");

        Width = width; Height = height; Factor = factor;
        // Integer division drops leftover columns and rows: width 10 with factor 3 gives CellWidth
        // 3, so raw columns 9 and up belong to no cell.
        CellWidth = Math.Max(1, width / factor);
        CellHeight = Math.Max(1, height / factor);
    }

    /// <summary>The spot grid of a non-binned session: the frame itself.</summary>
    public static SpotGrid SameAsCells(int width, int height) => new(width, height, 1);

    public int Width { get; }
    public int Height { get; }
    public int Factor { get; }
    public int CellWidth { get; }
    public int CellHeight { get; }
    public int Size => Width * Height;
    public bool IsSameAsCells => Factor == 1;
    public int ToCell(int spotPixel)
    {
        if (Factor == 1) return spotPixel;
        // Example with Width 10 and Factor 3: pixel 47 gives y = 4 and x = 7 / 3 = 2, then y = 1,
        // so the cell is 1 * 3 + 2 = 5.
        int y = spotPixel / Width, x = (spotPixel - y * Width) / Factor;
        y /= Factor;
        // Raw pixels in the leftover border belong to no cell and return -1.
        return x < CellWidth && y < CellHeight ? y * CellWidth + x : -1;
    }
    /// <summary>
    /// Each cell index adds Factor² raw indices, so destination needs room for count * Factor²
    /// entries from offset. The returned value is the next free offset.
    /// </summary>
    public int AppendSpotPixels(ReadOnlySpan<int> cellPixels, int[] destination, int offset)
    {
        int count = cellPixels.Length;
        if (Factor == 1) { cellPixels.CopyTo(destination.AsSpan(offset)); return offset + count; }
        for (int start = 0; start < count;)
        {
            // Groups a run of consecutive cell indices that share a cell row. Every raw row of
            // that band is then written for the whole run, so a sorted input gives row-ordered
            // output.
            int cell = cellPixels[start] / CellWidth;
            int end = start + 1;
            while (end < count && cellPixels[end] / CellWidth == cell) end++;
            for (int row = 0; row < Factor; row++)
            {
                int rawRow = (cell * Factor + row) * Width;
                for (int item = start; item < end; item++)
                {
                    // Converts the cell column within the row to the first raw column it covers.
                    int column = (cellPixels[item] - cell * CellWidth) * Factor;
                    for (int pixel = 0; pixel < Factor; pixel++)
                        destination[offset++] = rawRow + column + pixel;
                }
            }
            start = end;
        }
        return offset;
    }
    /// <summary>
    /// A null set or a factor of 1 is returned unchanged.
    /// </summary>
    public IReadOnlySet<int>? ToSpotPixels(IReadOnlySet<int>? cellPixels)
        => cellPixels is not null && Factor != 1 ? new CoveredPixels(this, cellPixels) : cellPixels;
    private sealed class CoveredPixels(SpotGrid grid, IReadOnlySet<int> cells) : IReadOnlySet<int>
    {
        private readonly SpotGrid _grid = grid;
        private readonly IReadOnlySet<int> _cells = cells;
        private HashSet<int>? _materialized;
        public bool Contains(int item) => (uint)item < (uint)_grid.Size && _grid.ToCell(item) is int cell && cell >= 0 && _cells.Contains(cell);
        public int Count => Materialized.Count;
        public IEnumerator<int> GetEnumerator()
        {
            foreach (int cell in _cells)
                if ((uint)cell < (uint)(_grid.CellWidth * _grid.CellHeight))
                {
                    int x = cell % _grid.CellWidth * _grid.Factor, y = cell / _grid.CellWidth * _grid.Factor;
                    for (int dy = 0; dy < _grid.Factor; dy++) for (int dx = 0; dx < _grid.Factor; dx++) yield return (y + dy) * _grid.Width + x + dx;
                }
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Built once on first use of Count or a set comparison, by enumerating the covered pixels.
        /// </summary>
        private HashSet<int> Materialized => _materialized ??= new HashSet<int>(this);
        public bool IsProperSubsetOf(IEnumerable<int> other) => Materialized.IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<int> other) => Materialized.IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<int> other) => Materialized.IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<int> other) => Materialized.IsSupersetOf(other);
        public bool Overlaps(IEnumerable<int> other) => Materialized.Overlaps(other);
        public bool SetEquals(IEnumerable<int> other) => Materialized.SetEquals(other);
    }
}
