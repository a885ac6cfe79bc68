/*
 * Averages per-object segmentation results into one summary row per key and writes that row as
 * delimited text. Each SegResultsObj passed to Append raises Count, adds its measurements into
 * running sums and fills in metadata cells not yet seen. At export time, BuildOrderedHeaders
 * chooses and orders the columns shared by all aggregates. Export then writes either the header
 * line or this aggregate's row, where each measurement is its sum divided by Count. Column keys
 * are the integer indices of the parent's MasterHeadersLabel.
 */
using FIVE.VelveRia;
using DORNEVIA.Seg;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DORNEVIA.Seg
{
    public class SegResultsAgg
    {
        /// <summary>
        /// Labels treated as per-aggregate metadata rather than as numbers to average. Matching
        /// ignores case, so "plateid" and "PlateID" are the same label.
        /// </summary>
        private static readonly HashSet<string> AggregateMetadataColumns =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "PlateID",
                "PLATE ID",
                "ResultsID",
                "WELL LABEL",
                "ROW",
                "COLUMN",
                "FOV",
                "FOCUS Z POS",
                "IMAGENAME",
                "TIMEPOINT",
                "RaftID",
                "RegionID"
            };

        /// <summary>
        /// Per-object columns, such as object IDs and class outputs, that have no meaning for a
        /// group, so HasExportValue drops them.
        /// </summary>
        private static readonly HashSet<string> ObjectOnlyColumns =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "OBJECT ID",
                "CROPIMAGENAME",
                "SEG OBJECT KEY",
                "SEGMENTATION_ENGINE",
                "IS_DENSE",
                "DENSE_REASON",
                "CLASS NAME",
                "CLASS PROBABILITY",
                "CLASS PROBABILITIES"
            };

        /// <summary>
        /// Column rank for the metadata labels, which lists the same twelve names as
        /// AggregateMetadataColumns. BuildOrderedHeaders sorts any label missing here after all of
        /// them.
        /// </summary>
        private static readonly Dictionary<string, int> AggregateMetadataOrder =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["PlateID"] = 0,
                ["PLATE ID"] = 1,
                ["ResultsID"] = 2,
                ["WELL LABEL"] = 3,
                ["ROW"] = 4,
                ["COLUMN"] = 5,
                ["FOV"] = 6,
                ["FOCUS Z POS"] = 7,
                ["IMAGENAME"] = 8,
                ["TIMEPOINT"] = 9,
                ["RaftID"] = 10,
                ["RegionID"] = 11
            };

        public SegResults ResultParent;
        public string Name { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Running totals per header index, kept as double so that many float measurements can add
        /// up before one division at export.
        /// </summary>
        public Dictionary<int, double> Sums;
        public Dictionary<int, object> Metadata;
        public static char delim = SegResultsObj.delim;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Makes concurrent Append calls on the same aggregate take turns, because neither
        /// Dictionary nor Count++ tolerates parallel writers.
        /// </summary>
        private readonly object _lock = new object();

        public SegResultsAgg(SegResults Parent, string KeyName)
        {
            Name = KeyName;
            ResultParent = Parent;
            Sums = new Dictionary<int, double>();
            Metadata = new Dictionary<int, object>();
            Count = 0;
        }

        /// <summary>
        /// Folds one object into the aggregate. Count rises even when the object adds no metadata
        /// and no measurements, so that object still counts in the averages' divisor.
        /// </summary>
        public void Append(SegResultsObj tSRO)
        {
            lock (_lock)
            {
                Count++;

                foreach (KeyValuePair<int, object> kvp in tSRO.Data)
                {
                    if (!ResultParent.MasterHeadersLabel.TryGetValue(kvp.Key, out string label))
                        continue;

                    if (!AggregateMetadataColumns.Contains(label) || IsBlank(kvp.Value))
                        continue;

                    // TryAdd keeps the first non-blank value for each key, so objects appended
                    // later never overwrite a metadata cell.
                    Metadata.TryAdd(kvp.Key, kvp.Value);
                }

                foreach (KeyValuePair<int, float> kvp in tSRO.Measurements)
                {
                    if (!Sums.ContainsKey(kvp.Key))
                        Sums[kvp.Key] = 0;

                    Sums[kvp.Key] += kvp.Value;
                }
            }
        }

        private static bool IsBlank(object value)
        {
            return value == null || string.IsNullOrWhiteSpace(value.ToString());
        }

        /// <summary>
        /// Says whether this aggregate can fill a column. Object-only columns are always excluded,
        /// metadata columns need a stored value or a sum, and every other column needs a sum.
        /// </summary>
        internal bool HasExportValue(int key, string label)
        {
            if (ObjectOnlyColumns.Contains(label))
                return false;

            if (AggregateMetadataColumns.Contains(label))
                return Metadata.ContainsKey(key) || Sums.ContainsKey(key);

            return Sums.ContainsKey(key);
        }

        /// <summary>
        /// Sorts headers by metadata rank, with unranked labels at int.MaxValue, then breaks ties
        /// with SegHeaderComparer. It keeps a header when at least one aggregate can fill it, so
        /// every row written with the same list lines up under one header line.
        /// </summary>
        internal static List<KeyValuePair<int, string>> BuildOrderedHeaders(
            IReadOnlyCollection<SegResultsAgg> aggregates,
            IEnumerable<KeyValuePair<int, string>> masterHeaders)
        {
            return masterHeaders
                .OrderBy(kvp => AggregateMetadataOrder.TryGetValue(kvp.Value, out int order) ? order : int.MaxValue)
                .ThenBy(kvp => kvp.Value, new SegHeaderComparer())
                .Where(kvp => aggregates.Any(agg => agg.HasExportValue(kvp.Key, kvp.Value)))
                .ToList();
        }

        /// <summary>Format measurements or header content</summary>
        /// <param name="Header">Header line or measurement line</param>
        public string Export(bool Header = false)
        {
            // A lone export builds columns from this aggregate only; when writing several rows,
            // pass one shared list to the overload.
            List<KeyValuePair<int, string>> orderedHeaders = BuildOrderedHeaders(new[] { this }, ResultParent.MasterHeadersLabel);
            return Export(Header, orderedHeaders);
        }

        /// <summary>
        /// Writes "Key" or Name, then one cell per header, then "Objects" or Count. A delimiter is
        /// written even for an empty cell, so columns keep their position.
        /// </summary>
        public string Export(bool Header, IReadOnlyList<KeyValuePair<int, string>> orderedHeaders)
        {
            try
            {
                var _lineout = new StringBuilder();

                _lineout.Append(Header ? "Key" : Name);

                foreach (KeyValuePair<int, string> kvp in orderedHeaders)
                {
                    _lineout.Append(delim);

                    if (Header)
                    {
                        _lineout.Append(kvp.Value);
                    }
                    else
                    {
                        // A metadata value takes the place of a sum on the same key.
                        if (Metadata.TryGetValue(kvp.Key, out object metadataValue) && metadataValue != null)
                        {
                            _lineout.Append(MeasurementText.FormatCell(metadataValue));
                        }
                        else if (Sums.TryGetValue(kvp.Key, out double sum) && Count > 0)
                        {
                            // Mean over all appended objects, including objects that lacked this
                            // measurement: a sum of 30 with Count 4 gives 7.5.
                            _lineout.Append(MeasurementText.Format((float)(sum / Count)));
                        }
                    }
                }

                _lineout.Append(delim);
                _lineout.Append(Header ? "Objects" : Count.ToString());
                return _lineout.ToString();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                // On any formatting failure the error is traced and null is returned, so callers
                // must check before writing the line.
                return null;
            }
        }
    }
}
