using FIVE.VelveRia;

namespace DORNEVIA.Seg;

public static class RaftInfoRegions
{
    /// <summary>
    /// Whether a plate position (µm) lies inside the raft's corner rectangle (corners 0 and 2,
    /// in either order); a raft without corners contains nothing.
    /// </summary>
    public static bool ContainsPoint(this xI_RaftInfo raft, double x, double y)
    {
        var corners = raft?.RR?.RaftCorners;
        if (corners == null || corners.Count < 3) return false;
        double left = Math.Min(corners[0].Item1, corners[2].Item1), right = Math.Max(corners[0].Item1, corners[2].Item1);
        double top = Math.Min(corners[0].Item2, corners[2].Item2), bottom = Math.Max(corners[0].Item2, corners[2].Item2);
        return x >= left && x < right && y >= top && y < bottom;
    }
}
