using FIVE.FOVtoRaftID;

namespace FIVE.Tests.PlateReaders;

public class RaftCalibrationTests
{
    // Raft IDs are two letter+digit pairs; "A0".."B0" spans ten raft rows or columns.
    private static CalibrationRafts Grid(double x0, double y0) => new(
        new KnownRaft("B0A0", x0, y0 + 1000),
        new KnownRaft("A0B0", x0 + 1000, y0),
        new KnownRaft("A0A0", x0, y0),
        new KnownRaft("B0B0", x0 + 1000, y0 + 1000));

    [Fact]
    public void Plate_positions_map_to_the_raft_between_the_four_known_corners()
    {
        var calibration = Grid(0, 0);
        Assert.Equal("A0A0", calibration.UpperLeft.RaftID);
        Assert.Equal("B0B0", calibration.LowerRight.RaftID);

        // 230 um down and 540 um across a 1000 um span of ten rafts is row 2, column 5.
        Assert.Equal("A2A5", calibration.FindRaftID_RR(540, 230).RaftID);
        // The same point on a plate shifted by the stage keeps its raft.
        Assert.Equal("A2A5", Grid(5000, -300).FindRaftID_RR(5540, -70).RaftID);
        Assert.Equal("B0B0", calibration.FindRaftID_RR(1000, 1000).RaftID);
    }

    [Fact]
    public void The_fourth_corner_is_extrapolated_from_three()
    {
        var lowerRight = CalibrationRafts.ExtrapolateFourthRaft(
            new KnownRaft("B0A0", 10, 1010), new KnownRaft("A0A0", 0, 0), new KnownRaft("A0B0", 1000, -20));
        Assert.Equal("B0B0", lowerRight.RaftID);
        Assert.Equal((1010.0, 990.0), (lowerRight.X, lowerRight.Y));
    }
}
