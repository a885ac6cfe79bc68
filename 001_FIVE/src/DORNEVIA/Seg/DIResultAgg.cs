/*
 * Builds per-image measurement rows and writes them as tab-separated text; each row is identified
 * by plate, well, FOV, raft and channel, with the timepoint added when asked, and holds named
 * numeric values. The constructor that takes a segmentation result fills in FAA, TAA and DI, plus
 * area keys that depend on the result's flags. FillIntactRetained has to run on all rows before
 * ExportTable, because it replaces the NaN placeholders with ratios against a baseline.
 * ExportTable merges the keys of every row, so rows with different key sets still line up under
 * one header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using FIVE;

namespace DORNEVIA.Seg
{
    public class DIResultAgg
    {

        internal string FieldKey;
        internal int BaselineStartTimepoint;
        internal const string AggregateAreaKey = "AGGREGATE AREA";
        internal const string DebrisAreaKey = "DEBRIS AREA";
        internal const string RoundCellsKey = "ROUND CELLS";
        internal const string IntactAreaKey = "IAA";
        internal const string IntactRetainedKey = "IAA RETAINED";
        internal const int BaselineTimepoints = 2;

        /// <summary>
        /// This count is in unbinned pixels; FillIntactRetained divides it by the bin factor
        /// squared, so bin 2 gives a floor of 100.
        /// </summary>
        internal const double MinimumBaselineSourcePixels = 400;

        public Dictionary<string, double> KVPs;

        public string AggKey;
        public string Plate;

        public string WellLabel;

        public int FOV;

        public string Channel;

        public int TimePoint;

        public bool IncludeTimepoint;

        private const char delim = '\t';

        /// <summary>
        /// Example: plate P1, well A1, FOV 3, raft R7 and channel "FITC A" give "P1.A1.3.R7.FITC",
        /// and with timepoint 5 included they give "P1.A1.3.R7.FITC.T005".
        /// </summary>
        private static string BuildAggKey(FIVE.VelveRia.XDCE_Image xI,
                                          string RaftID,
                                          string Channel,
                                          bool includeTimepoint)
        {
            string ch = NormalizeChannelKey(Channel);
            string tp = includeTimepoint ? $".T{xI.TimeSeriesOrder:D3}" : string.Empty;
            return xI.Parent.PlateID + "."
                 + xI.WellLabel + "."
                 + xI.FOV.ToString() + "."
                 + RaftID + "."
                 + ch + tp;
        }

        /// <summary>
        /// Spaces are removed, a null or blank channel becomes WV1, and the result is cut to its
        /// first four characters.
        /// </summary>
        private static string NormalizeChannelKey(string channel)
        {
            var cleaned = (channel ?? string.Empty).Replace(" ", string.Empty);
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = "WV1";
            return cleaned.Length <= 4 ? cleaned : cleaned.Substring(0, 4);
        }

        /// <summary>
        /// Stays 1 for rows from the constructor without a result, which then get no binning-scaled
        /// baseline floor.
        /// </summary>
        internal int BinFactor = 1;

        public DIResultAgg(FIVE.VelveRia.XDCE_Image xI,
                           string RaftID,
                           string Channel,
                           bool includeTimepoint = false)
        {
            AggKey = BuildAggKey(xI, RaftID, Channel, includeTimepoint);
            Plate = xI.Parent.PlateID;
            WellLabel = xI.WellLabel;
            FOV = xI.FOV;
            this.Channel = Channel;
            TimePoint = xI.TimeSeriesOrder;
            IncludeTimepoint = includeTimepoint;
            KVPs = new Dictionary<string, double>();
        }
        /// <summary>
        /// Unlike the other constructor, this one sets FieldKey, so only these rows can take part
        /// in FillIntactRetained.
        /// </summary>
        public DIResultAgg(FIVE.VelveRia.XDCE_Image xI, string RaftID, string Channel,
                          DORNEVIA.Seg.BasicSegmentatioResults result,
                          bool includeTimepoint = false)
        {
            AggKey = BuildAggKey(xI, RaftID, Channel, includeTimepoint);
            // Built without the timepoint, so all timepoints of one field, raft and channel share
            // this key and are grouped together later.
            FieldKey = BuildAggKey(xI, RaftID, Channel, false);
            Plate = xI.Parent.PlateID;
            WellLabel = xI.WellLabel;
            FOV = xI.FOV;
            this.Channel = Channel;
            TimePoint = xI.TimeSeriesOrder;
            IncludeTimepoint = includeTimepoint;
            // Clamped so the squared divisor in FillIntactRetained is never zero and the baseline
            // start is never negative.
            BinFactor = Math.Max(1, result.Binning);
            BaselineStartTimepoint = Math.Max(0, result.DIBaselineStartTimepoint);

            KVPs = new Dictionary<string, double>();
            KVPs.Add("FAA", result.FAA);
            KVPs.Add("TAA", result.TAA);
            KVPs.Add("DI", result.DI);
            if (result.DIAggregatesMasked)
                KVPs.Add(AggregateAreaKey, result.DIAggregateArea);
            if (result.DIDebrisRemoved || result.DIParticlesFiltered)
                KVPs.Add(DebrisAreaKey, result.DIDebrisArea);
            if (result.DIDebrisRemoved)
                KVPs.Add(RoundCellsKey, result.DIRoundCells);
            // The intact area is clamped at zero when FAA exceeds TAA. The retained entry starts
            // as NaN so the key exists; it exports blank if FillIntactRetained never sets it.
            if (includeTimepoint && result.DIAggregatesMasked)
            {
                KVPs.Add(IntactAreaKey, Math.Max(0, result.TAA - result.FAA));
                KVPs.Add(IntactRetainedKey, double.NaN);
            }

        }

        /// <summary>
        /// The header pass and the value pass walk the same dictionary, so column names and values
        /// stay paired; the columns are not aligned with other rows.
        /// </summary>
        internal string Export(bool headers)
        {
            StringBuilder sb = new StringBuilder();
            if (headers)
            {
                sb.Append("PlateID" + delim.ToString() +
                  "WELL LABEL" + delim.ToString() +
                  "FOV" + delim.ToString() +
                  "TIMEPOINT" + delim.ToString() +
                  "Ch" + delim.ToString());
                foreach (string key in KVPs.Keys)
                    sb.Append(key + delim.ToString());
            }
            else
            {
                AppendIdentity(sb);

                foreach (double value in KVPs.Values)
                    sb.Append(FormatValue(value) + delim.ToString());
            }
            return sb.ToString().TrimEnd(delim);
        }

        private void AppendIdentity(StringBuilder sb)
        {
            // Without the timepoint in the key, a timepoint of zero or less is reported as 1; for
            // example, TimePoint 0 prints "1".
            int timePoint = IncludeTimepoint ? TimePoint : (TimePoint > 0 ? TimePoint : 1);
            sb.Append(Plate + delim.ToString() +
              WellLabel + delim.ToString() +
              FOV.ToString() + delim.ToString() +
              timePoint.ToString() + delim.ToString());
            sb.Append(NormalizeChannelKey(Channel) + delim.ToString());
        }

        /// <summary>
        /// NaN and infinite values become empty cells instead of text.
        /// </summary>
        private static string FormatValue(double value) =>
            double.IsFinite(value) ? MeasurementText.Format(value) : string.Empty;

        internal static string ExportTable(IReadOnlyList<DIResultAgg> rows)
        {
            StringBuilder sb = new StringBuilder();
            // A null or empty list yields an empty string with no header line.
            if (rows == null || rows.Count == 0)
                return string.Empty;

            // Keys are collected in the order they are first seen, with ordinal comparison, so the
            // columns follow the earliest rows that carry each key.
            List<string> keys = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (DIResultAgg row in rows)
            {
                foreach (string key in row.KVPs.Keys)
                {
                    if (seen.Add(key))
                        keys.Add(key);
                }
            }

            sb.Append("PlateID" + delim.ToString() +
                      "WELL LABEL" + delim.ToString() +
                      "FOV" + delim.ToString() +
                      "TIMEPOINT" + delim.ToString() +
                      "Ch");
            foreach (string key in keys)
                sb.Append(delim.ToString()).Append(key);
            sb.Append("\r\n");

            foreach (DIResultAgg row in rows)
            {
                StringBuilder line = new StringBuilder();
                row.AppendIdentity(line);
                // A tab goes before every cell except the first, so a row lacking a key still has
                // the same number of cells as the header.
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0)
                        line.Append(delim);
                    if (row.KVPs.TryGetValue(keys[i], out double v))
                        line.Append(FormatValue(v));
                }
                sb.Append(line).Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rows are grouped per field; the baseline is the mean intact area of the first two
        /// timepoints at or after the baseline start, and each later row gets its intact area
        /// divided by that mean.
        /// </summary>
        internal static void FillIntactRetained(IReadOnlyList<DIResultAgg> rows)
        {
            if (rows == null)
                return;

            Dictionary<string, List<DIResultAgg>> fields = new Dictionary<string, List<DIResultAgg>>(StringComparer.Ordinal);
            foreach (DIResultAgg row in rows)
            {
                // Rows without a timepoint, without a FieldKey, or without an intact area are left
                // untouched.
                if (!row.IncludeTimepoint || row.FieldKey == null || !row.KVPs.ContainsKey(IntactAreaKey))
                    continue;
                if (!fields.TryGetValue(row.FieldKey, out List<DIResultAgg> list))
                {
                    list = new List<DIResultAgg>();
                    fields.Add(row.FieldKey, list);
                }
                list.Add(row);
            }

            foreach (List<DIResultAgg> field in fields.Values)
            {
                field.Sort((a, b) => a.TimePoint.CompareTo(b.TimePoint));
                // The baseline start and bin factor are read from the earliest timepoint of the
                // group only.
                int start = field[0].BaselineStartTimepoint;
                int baselineStart = 0;
                while (baselineStart < field.Count && field[baselineStart].TimePoint < start)
                    baselineStart++;

                // Example: timepoints 0 to 4 with start 1 and intact areas of 500 and 700 at
                // timepoints 1 and 2 give a baseline of 600; with bin 1 the floor is 400, so it is
                // usable, and 300 at timepoint 3 gives 0.5.
                int baselineCount = Math.Min(BaselineTimepoints, field.Count - baselineStart);
                double baseline = double.NaN;
                if (baselineCount > 0)
                {
                    double sum = 0;
                    for (int i = baselineStart; i < baselineStart + baselineCount; i++)
                        sum += field[i].KVPs[IntactAreaKey];
                    baseline = sum / baselineCount;
                }

                int bin = Math.Max(1, field[0].BinFactor);
                double minBaseline = MinimumBaselineSourcePixels / ((double)bin * bin);
                // A NaN baseline fails both comparisons, so a group with no timepoint at or after
                // the start gets NaN everywhere.
                bool usable = baseline > 0 && baseline >= minBaseline;

                for (int i = 0; i < field.Count; i++)
                {
                    DIResultAgg row = field[i];
                    // Rows before the baseline start, and every row of an unusable group, stay NaN
                    // and export as blank cells.
                    row.KVPs[IntactRetainedKey] = usable && i >= baselineStart
                        ? row.KVPs[IntactAreaKey] / baseline
                        : double.NaN;
                }
            }
        }

        public override string ToString()
        {
            return this.AggKey;
        }
    }
}
