/*
 * Enforces the order in which calibration rafts are picked and turns the picks so far into user
 * text. The number of pending rafts picks the step: none accepts any ID, one needs a raft sharing
 * exactly one axis, two needs a third in line with the second on the other axis, and three
 * requires the extrapolated fourth. ValidateNextRaft checks a candidate, BuildGuidanceText
 * describes the step, and BuildErrorText appends sample IDs drawn from the same rules.
 */
using FIVE.FOVtoRaftID;

namespace FIVE.RaftCal.Services;

public sealed class CalibrationRules
{
    /// <summary>
    /// A null list counts as empty, and four or more pending rafts report calibration as finished.
    /// </summary>
    public string BuildGuidanceText(IReadOnlyList<KnownRaft> pending)
    {
        int n = pending is null ? 0 : pending.Count;
        if (n <= 0)
            return "Point 1: enter any raft ID\r\nthen click center.\r\nFormat: A0A0";

        var ids = string.Join(" -> ", pending!.Select(r => r.RaftID));

        if (n == 1)
        {
            string raft = pending[0].RaftID;
            return $"Chosen: {ids}\r\nSame suffix: {BuildSameLastPairExamples(raft, pending)}\r\nSame prefix: {BuildSameFirstPairExamples(raft, pending)}";
        }

        if (n == 2)
        {
            // The axis the first pair shares decides which half of the second raft ID the third
            // pick keeps: LastPair asks for the same first two characters, FirstPair for the same
            // last two.
            var shared = GetSharedAxis(pending[0].RaftID, pending[1].RaftID);
            string raft = pending[1].RaftID;
            if (shared == CalibrationSharedAxis.LastPair)
                return $"Chosen: {ids}\r\nNeed same prefix as {raft}\r\nExamples: {BuildSameFirstPairExamples(raft, pending)}";
            if (shared == CalibrationSharedAxis.FirstPair)
                return $"Chosen: {ids}\r\nNeed same suffix as {raft}\r\nExamples: {BuildSameLastPairExamples(raft, pending)}";
            return $"Chosen: {ids}\r\nSecond point is not on a valid shared axis. Reset calibration.";
        }

        if (n == 3)
        {
            var fourth = CalibrationRafts.ExtrapolateFourthRaft(pending[0], pending[1], pending[2]).RaftID;
            return $"Chosen: {ids}\r\nFourth point is inferred as {fourth}.";
        }

        return "Calibrated.\r\nClick RESET to start over.\r\nSAVE when ready.";
    }

    /// <summary>
    /// Returns null when raftId may be the next pick, otherwise a message; an empty list accepts
    /// any ID, and counts above three add no checks.
    /// </summary>
    public string ValidateNextRaft(IReadOnlyList<KnownRaft> pending, string raftId)
    {
        if (pending.Count == 1 && GetSharedAxis(pending[0].RaftID, raftId) == CalibrationSharedAxis.None)
            return "Please select a raft on the same axis as the first calibration point.";

        if (pending.Count == 2)
        {
            var shared = GetSharedAxis(pending[0].RaftID, pending[1].RaftID);
            // The third pick must line up with the second raft on the axis the first pair did not
            // share.
            bool ok = shared switch
            {
                CalibrationSharedAxis.FirstPair => CalibrationRafts.OnSameHorAxis(pending[1].RaftID, raftId),
                CalibrationSharedAxis.LastPair => CalibrationRafts.OnSameVertAxis(pending[1].RaftID, raftId),
                _ => false
            };
            if (!ok)
            {
                // A FirstPair axis, or a pair sharing no axis, asks for a raft to the right; only
                // LastPair asks for one above.
                return shared != CalibrationSharedAxis.LastPair
                    ? "Please select a raft to the right of the previous point on the same horizontal raft axis."
                    : "Please select a raft above the previous point on the same vertical raft axis.";
            }
        }

        if (pending.Count == 3)
        {
            string fourth = CalibrationRafts.ExtrapolateFourthRaft(pending[0], pending[1], pending[2]).RaftID;
            // Compared case-insensitively, so a lowercase match still passes.
            if (!string.Equals(fourth, raftId, StringComparison.OrdinalIgnoreCase))
                return $"Please select the inferred fourth calibration point ({fourth}).";
        }

        return null;
    }

    public string BuildErrorText(string message, IReadOnlyList<KnownRaft> pending)
    {
        string examples = BuildExamplesForNextPoint(pending);
        return string.IsNullOrWhiteSpace(examples)
            ? message
            : $"{message}\r\nAcceptable example(s): {examples}";
    }

    /// <summary>
    /// True only for four characters in letter-digit-letter-digit order with uppercase A to Z
    /// letters, e.g. C7B2; lowercase fails.
    /// </summary>
    public static bool IsCalibrationRaftId(string raftId)
        => raftId.Length == 4 &&
           raftId[0] is >= 'A' and <= 'Z' &&
           char.IsDigit(raftId[1]) &&
           raftId[2] is >= 'A' and <= 'Z' &&
           char.IsDigit(raftId[3]);

    /// <summary>
    /// Mirrors ValidateNextRaft step by step; after four picks it returns an empty string, so
    /// BuildErrorText shows the bare message.
    /// </summary>
    private string BuildExamplesForNextPoint(IReadOnlyList<KnownRaft> pending)
    {
        int n = pending is null ? 0 : pending.Count;
        if (n <= 0)
            return "A0A0";
        if (n == 1)
            return $"{BuildSameLastPairExamples(pending[0].RaftID, pending)} or {BuildSameFirstPairExamples(pending[0].RaftID, pending)}";
        if (n == 2)
        {
            string raft = pending[1].RaftID;
            return GetSharedAxis(pending[0].RaftID, pending[1].RaftID) == CalibrationSharedAxis.LastPair
                ? BuildSameFirstPairExamples(raft, pending)
                : BuildSameLastPairExamples(raft, pending);
        }
        if (n == 3)
            return CalibrationRafts.ExtrapolateFourthRaft(pending[0], pending[1], pending[2]).RaftID;
        return "";
    }

    /// <summary>
    /// FirstPair when only OnSameVertAxis holds, LastPair when only OnSameHorAxis holds, None when
    /// both or neither hold.
    /// </summary>
    private static CalibrationSharedAxis GetSharedAxis(string raftOne, string raftTwo)
    {
        bool sameVert = CalibrationRafts.OnSameVertAxis(raftOne, raftTwo);
        bool sameHor = CalibrationRafts.OnSameHorAxis(raftOne, raftTwo);
        if (sameVert && !sameHor) return CalibrationSharedAxis.FirstPair;
        if (!sameVert && sameHor) return CalibrationSharedAxis.LastPair;
        return CalibrationSharedAxis.None;
    }

    private static string BuildSameFirstPairExamples(string raftId, IReadOnlyList<KnownRaft> pending)
        => string.Join(", ", BuildRaftIdExamples(raftId, sameFirstPair: true, pending));

    private static string BuildSameLastPairExamples(string raftId, IReadOnlyList<KnownRaft> pending)
        => string.Join(", ", BuildRaftIdExamples(raftId, sameFirstPair: false, pending));

    /// <summary>
    /// Keeps one half of raftId and the digit of the other half, sweeping that half's letter from A
    /// to Z and skipping pending IDs. For B3C5 with sameFirstPair true and B3C5 pending, it yields
    /// B3A5, B3B5, B3D5.
    /// </summary>
    private static IEnumerable<string> BuildRaftIdExamples(string raftId, bool sameFirstPair, IReadOnlyList<KnownRaft> pending)
    {
        var used = pending.Select(r => r.RaftID).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string fixedPair = sameFirstPair ? raftId[..2] : raftId[2..];
        string varyingPair = sameFirstPair ? raftId[2..] : raftId[..2];
        char digit = varyingPair[1];
        int examples = 0;
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            string varying = $"{letter}{digit}";
            string candidate = sameFirstPair ? fixedPair + varying : varying + fixedPair;
            if (used.Contains(candidate)) continue;
            yield return candidate;
            if (++examples >= 3) yield break;
        }
    }

    private enum CalibrationSharedAxis { None, FirstPair, LastPair }
}
