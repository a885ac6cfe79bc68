using System.Linq;

namespace FIVE.ImageCheck
{
    /// <summary>
    /// Counts by how a point is marked: a bad point is crossed out, a point with a circle or
    /// ellipse region is drawn as a circle, and a point without a region is drawn as a dot.
    /// </summary>
    public partial class ImageCheck_PointList
    {
        public int CrossCount => Points.Count(p => p.IsBad);
        public int CircleCount => Points.Count(p => !p.IsBad && p.Region?.IsValid == true
            && p.Region.Shape is ImageCheckShape.Circle or ImageCheckShape.Ellipse);
        public int DotCount => Points.Count(p => !p.IsBad && p.Region?.IsValid != true);

        /// <summary>One line a point: well, field, raft (when set) and its annotation values.</summary>
        public string Summary => string.Join(Environment.NewLine, Points.Select(p =>
            $"{p.Well_Label} F{p.FOV}{(string.IsNullOrEmpty(p.RaftID) ? "" : " " + p.RaftID)}: " +
            (p.Count > 0 ? p.Result() : "")));
    }
}
