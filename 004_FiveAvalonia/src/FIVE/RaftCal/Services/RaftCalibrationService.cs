/*
 * Adds one typed raft ID and clicked position to a calibration in progress. AddPoint normalizes
 * the ID, then rejects bad formats, duplicates and CalibrationRules violations before appending
 * the point. On the third point it appends the inferred fourth, and at four it builds a new
 * CalibrationRafts. The result carries the pending list back for the next call.
 */
using FIVE.FOVtoRaftID;
using FIVE.VelveRia;

namespace FIVE.RaftCal.Services;

public sealed record CalibrationPointInput(
    string RaftID,
    double X,
    double Y,
    string LocationInfo,
    IReadOnlyList<KnownRaft> PendingRafts,
    CalibrationRafts CurrentCalibration,
    XDCE_ImageGroup Well
);

public sealed record AddCalibrationPointResult(
    bool Accepted,
    string ErrorMessage,
    bool CalibrationComplete,
    CalibrationRafts Calibration,
    IReadOnlyList<KnownRaft> PendingRafts,
    string SavedListLine
);

public sealed class RaftCalibrationService
{
    public CalibrationRules Rules { get; } = new();

    public AddCalibrationPointResult AddPoint(CalibrationPointInput input)
    {
        // ToList copies the incoming list, so the caller's list is never modified.
        var pending = input.PendingRafts?.ToList() ?? new List<KnownRaft>(4);
        string raftId = (input.RaftID ?? "").Trim().ToUpperInvariant();

        if (!CalibrationRules.IsCalibrationRaftId(raftId))
            return Reject(input, pending, "Please enter a 4-character raft ID like A0A0.");

        if (pending.Any(r => string.Equals(r.RaftID, raftId, StringComparison.OrdinalIgnoreCase)))
            return Reject(input, pending, Rules.BuildErrorText("That raft ID was already selected. Please choose a different raft.", pending));

        string rule = Rules.ValidateNextRaft(pending, raftId);
        if (!string.IsNullOrWhiteSpace(rule))
            return Reject(input, pending, Rules.BuildErrorText(rule, pending));

        pending.Add(new KnownRaft(raftId, input.X, input.Y));

        var cal = input.CurrentCalibration ?? new CalibrationRafts();
        // Marks a passed-in calibration dirty even when this point does not complete it.
        cal.Dirty = true;

        // With 3 user picks, infer the fourth raft so the calibration can compute mapping parameters.
        if (pending.Count == 3)
            pending.Add(CalibrationRafts.ExtrapolateFourthRaft(pending[0], pending[1], pending[2]));

        bool complete = pending.Count >= 4;
        if (complete)
        {
            // The finished calibration replaces any passed-in one and takes its well name from the
            // image group.
            cal = new CalibrationRafts(pending);
            cal.Well = input.Well?.NameAtLevel;
            cal.Dirty = true;
        }

        return new AddCalibrationPointResult(
            Accepted: true,
            ErrorMessage: "",
            CalibrationComplete: complete,
            Calibration: cal,
            PendingRafts: pending,
            SavedListLine: raftId + "," + input.LocationInfo
        );
    }

    /// <summary>
    /// Rejections keep the pending list and calibration unchanged, with Accepted false and an empty
    /// saved line.
    /// </summary>
    private static AddCalibrationPointResult Reject(CalibrationPointInput input, IReadOnlyList<KnownRaft> pending, string message)
        => new(false, message, false, input.CurrentCalibration ?? new CalibrationRafts(), pending, "");
}
