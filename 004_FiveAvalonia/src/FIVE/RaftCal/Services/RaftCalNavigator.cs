/*
 * Computes navigation steps over a session's field of view, plate row and column, and time point.
 * Each move returns a new state through a record `with` copy, so the input is never changed.
 * Positions stop at 0 and time points are kept at 1 or above.
 */
using FIVE.VelveRia;

namespace FIVE.RaftCal.Services;

public sealed class RaftCalNavigator
{
    public RaftCalSessionState MoveFov(RaftCalSessionState state, int delta)
    {
        return state with { CurrentFOV = Math.Max(0, state.CurrentFOV + delta) };
    }

    public int PreviousTimePoint(RaftCalSessionState state, int maxTimePoint)
    {
        // The result never goes below 1, so a TimeSeriesOrder of 1 stays 1.
        return Math.Max(1, state.TimeSeriesOrder - 1);
    }

    public int NextTimePoint(RaftCalSessionState state, int maxTimePoint)
    {
        // A maxTimePoint of 0 or less is treated as 1; with order 5 and max 5 the result stays 5.
        return Math.Min(Math.Max(1, maxTimePoint), state.TimeSeriesOrder + 1);
    }

    public (RaftCalSessionState State, bool Valid, int TimePoint) TryMoveToTimePoint(RaftCalSessionState state, int requested, int maxTimePoint)
    {
        // For example, requested 9 with max 6 gives time point 6 and Valid false; Valid is true
        // only when no clamping happened.
        var clamped = Math.Clamp(requested, 1, Math.Max(1, maxTimePoint));
        return (state with { TimeSeriesOrder = clamped }, clamped == requested, clamped);
    }

    public RaftCalSessionState MoveRow(RaftCalSessionState state, int delta)
    {
        return state with { Row = Math.Max(0, state.Row + delta) };
    }

    public RaftCalSessionState MoveColumn(RaftCalSessionState state, int delta, int fovDelta)
    {
        return state with
        {
            Col = Math.Max(0, state.Col + delta),
            CurrentFOV = Math.Max(0, state.CurrentFOV + fovDelta)
        };
    }

    public RaftCalSessionState JumpTo(RaftCalSessionState state, int row, int col)
    {
        return state with { Row = Math.Max(0, row), Col = Math.Max(0, col) };
    }

    public RaftCalSessionState MoveFieldSnakePattern(RaftCalSessionState state)
    {
        var col = state.Col + 1;
        var row = state.Row;
        // Columns wrap after 1000: Col 1000 becomes 1001, which resets to 0 and advances Row by
        // one. CurrentFOV goes up by one on every call.
        if (col > 1000)
        {
            col = 0;
            row++;
        }

        return state with { Row = row, Col = col, CurrentFOV = Math.Max(0, state.CurrentFOV + 1) };
    }
}
