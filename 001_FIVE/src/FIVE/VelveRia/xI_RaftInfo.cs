using FIVE.Geometry;

namespace FIVE.VelveRia
{
    /// <summary>
    /// One raft seen in an image: the raft found at a plate position (FullX, FullY, in plate
    /// microns) and where that position falls in the image as a fraction of its width and height.
    /// Saved per well in the regions JSON.
    /// </summary>
    public class xI_RaftInfo
    {
        public xI_RaftInfo() { }

        public xI_RaftInfo(FOVtoRaftID.ReturnRaft rr, double fullX, double fullY, PointF fracXY)
        {
            RR = rr;
            FullX = fullX;
            FullY = fullY;
            FracXY = fracXY;
        }

        public FOVtoRaftID.ReturnRaft RR { get; set; }
        public string RaftID => RR?.RaftID;
        public double FullX { get; set; }
        public double FullY { get; set; }
        public PointF FracXY { get; set; }
    }
}
