/*
 * Turns a SegResultsObj into a form of plain strings and bin arrays: every data cell is formatted
 * to text with MeasurementText.FormatCell, and every bin intensity block becomes a
 * SpilledBinBlock.
 */
using FIVE.VelveRia;
using System;
using System.Collections.Generic;

namespace DORNEVIA.Seg
{
    internal sealed class SpilledObjectRow
    {
        public Dictionary<int, string> Data { get; set; } = new();
        public List<SpilledBinBlock> Bins { get; set; } = new();

        public static SpilledObjectRow From(SegResultsObj row)
        {
            var spilled = new SpilledObjectRow();

            foreach (KeyValuePair<int, object> kvp in row.Data)
                spilled.Data[kvp.Key] = MeasurementText.FormatCell(kvp.Value);

            if (row.BinIntensityBlocks != null)
            {
                foreach ((string prefix, float[] values) in row.BinIntensityBlocks)
                {
                    // A null prefix becomes "" and a null array becomes an empty array, so readers
                    // never see null in a block.
                    spilled.Bins.Add(new SpilledBinBlock
                    {
                        Prefix = prefix ?? "",
                        Values = values ?? Array.Empty<float>()
                    });
                }
            }

            return spilled;
        }
    }

    internal sealed class SpilledBinBlock
    {
        public string Prefix { get; set; } = "";
        public float[] Values { get; set; } = Array.Empty<float>();
    }
}
