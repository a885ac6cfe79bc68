namespace DORNEVIA.Seg;

public sealed partial class CellRegionOwnership
{
    /// <summary>
    /// First-in first-out form of <see cref="FloodReference"/>: the same 8-connected relaxation
    /// (step costs per axis, fixed owners as barriers, optional foreground restriction, lower
    /// owner wins at equal distance), with a pixel re-queued whenever it improves, until nothing
    /// changes. <paramref name="fifo"/> holds the <paramref name="count"/> seeds and must have
    /// room for every pixel.
    /// </summary>
    private void FloodFifo(
        int[] fifo,
        int count,
        double[] distances,
        int[] partitionOwner,
        int[] fixedOwners,
        byte[] foreground,
        bool foregroundOnly,
        double horizontalCost,
        double verticalCost,
        double diagonalCost)
    {
        int capacity = Owners.Length;
        var queued = new bool[capacity];
        for (int i = 0; i < count; i++) queued[fifo[i]] = true;
        int head = 0, size = count;
        while (size > 0) {
            int current = fifo[head];
            head = head + 1 == capacity ? 0 : head + 1;
            size--;
            queued[current] = false;
            int owner = partitionOwner[current];
            double baseDistance = distances[current];
            int x = current % Width, y = current / Width;
            for (int ny = System.Math.Max(0, y - 1); ny <= System.Math.Min(Height - 1, y + 1); ny++)
            for (int nx = System.Math.Max(0, x - 1); nx <= System.Math.Min(Width - 1, x + 1); nx++) {
                int neighbor = ny * Width + nx;
                if (neighbor == current || fixedOwners[neighbor] >= 0) continue;
                if (foregroundOnly && foreground[neighbor] == 0) continue;
                double step = nx == x ? verticalCost : ny == y ? horizontalCost : diagonalCost;
                double distance = baseDistance + step;
                if (distance > distances[neighbor]) continue;
                if (distance == distances[neighbor] && partitionOwner[neighbor] <= owner) continue;
                distances[neighbor] = distance; partitionOwner[neighbor] = owner;
                if (queued[neighbor]) continue;
                queued[neighbor] = true;
                int tail = head + size;
                fifo[tail >= capacity ? tail - capacity : tail] = neighbor;
                size++;
            }
        }
    }
}
