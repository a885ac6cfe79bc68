/*
 * Reads a dispensing-protocol XML file into nested serializable classes and turns its wells into
 * comma-separated text rows. DeserializeXml fills Root, whose Protocol holds the fluid
 * definitions, the plates with their wells, and the randomization, backfill and revision lists.
 * WellPosition combines one Plate.Well with a dictionary of Fluid entries to resolve names and
 * produce a row matching Headers. WriteAsCsv writes such rows to a file whose name carries a pre
 * or post suffix. Yes/no elements are kept as raw strings and read through Plate.ParseBool.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
namespace FIVE_Tools_Main
{
    public static class TecanFileProccessor
    {
        /// <summary>
        /// Top-level element of the XML; only the single Protocol child is mapped.
        /// </summary>
        [XmlRoot("Root")]
        public class Root
        {
            [XmlElement("Protocol")]
            public Protocol Protocol { get; set; }
        }
        /// <summary>
        /// Returns null for both a missing file and any read or parse exception, writing a Trace
        /// message in each case, so callers must null-check rather than catch.
        /// </summary>
        public static T? DeserializeXml<T>(string filePath) where T : class
        {
            if (!File.Exists(filePath))
            {
                Trace.WriteLine("Error: File not found!");
                return null;
            }

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using var reader = new FileStream(filePath, FileMode.Open);
                return serializer.Deserialize(reader) as T;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error deserializing XML: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// One output row per plate position. Row and Col are zero-based and stored as bytes, so
        /// values above 255 wrap when cast.
        /// </summary>
        public struct WellPosition
        {
            /// <summary>
            /// One generator is shared by all instances, so the diluent substitutes picked below
            /// differ from call to call and are not reproducible.
            /// </summary>
            private static Random Random = new Random();
            public bool Initialized = false;
            public byte Row, Col;
            public double Dose = 0;
            /// <summary>
            /// Name used when a well holds no first fluid. It is static and mutable, so changing it
            /// also changes the empty-well comparison in the constructor.
            /// </summary>
            public static string EmptyName = "Diluent";
            public string CompoundName;
            public double CompoundDose;
            /// <summary>
            /// Either the real compound name or, for empty wells, a randomly chosen fluid name. It
            /// stays null if that random search finds nothing.
            /// </summary>
            public string CompoundName_NoDiluent = null;
            public List<(string, double)> OtherCompounds = [];
            /// <summary>
            /// Half-open key range [MinIndex, MaxIndex) used for the random fluid pick.
            /// </summary>
            public int MinIndex = 0, MaxIndex = 0;
            public WellPosition(int row, int col, TecanFileProccessor.Plate.Well well, Dictionary<int, TecanFileProccessor.Fluid> fluidDict = null)
            {
                // The field initializer sets Initialized to false before this body runs, so the
                // key range is computed from fluidDict here; a null fluidDict throws at MinBy.
                if (!Initialized)
                {
                    // Entries are ranked by the fluid's ID, but the dictionary key is what gets
                    // stored, because lookups below go by key.
                    MinIndex = fluidDict.MinBy(t => t.Value.ID).Key;
                    MaxIndex = fluidDict.MaxBy(t => t.Value.ID).Key;
                    // Random.Next excludes its upper bound, so this increment lets the largest key
                    // be drawn; keys 1 to 5 give Next(1, 6).
                    MaxIndex++;
                }

                Row = (byte)row;
                Col = (byte)col;

                // The first FluidContent of the well is the primary compound; a null well or a
                // well with no fluids yields dose 0 and the EmptyName name.
                int? compoundID = well?.Fluid?.ID;
                CompoundDose = well?.Fluid?.Amount ?? 0;
                // The ID must exist as a key in fluidDict, or the indexer throws
                // KeyNotFoundException.
                CompoundName = compoundID.HasValue ? fluidDict[compoundID.Value].Name : EmptyName;

                // Fluids after the first are kept as (name, amount) pairs; only the first of them
                // reaches the CSV row.
                if (well?.Fluids is not null && well.Fluids.Count > 1)
                {
                    for (int i = 1; i < well.Fluids.Count; i++)
                    {
                        var fluid = well.Fluids[i];
                        OtherCompounds.Add((fluidDict[fluid.ID].Name, fluid.Amount));
                    }
                }
                int diluentID = Random.Next(MinIndex, MaxIndex);

                // Empty wells get a random existing fluid name. With keys {1, 2, 5} the range is 1
                // to 5, so draws of 3 or 4 miss and are retried, up to 1000 attempts.
                if (fluidDict != null && CompoundName == EmptyName)
                {
                    for (int i = 0; i < 1000; i++)
                    {
                        diluentID = Random.Next(MinIndex, MaxIndex);
                        if (fluidDict.TryGetValue(diluentID, out TecanFileProccessor.Fluid val))
                        {
                            CompoundName_NoDiluent = val.Name;
                            break;
                        }
                    }
                }
                else
                {
                    // A well with a real compound uses the same name in both name columns.
                    CompoundName_NoDiluent = CompoundName;
                }

                Initialized = true;
            }
            /// <summary>
            /// Builds a row from values already resolved: no dictionary, no random pick, and
            /// OtherCompounds stays the empty list from its initializer.
            /// </summary>
            public WellPosition(int row, int col, string compoundName, double compoundDose, string compoundName_NoDiluent)
            {
                Dose = 0;
                Initialized = false;
                Row = (byte)row;
                Col = (byte)col;
                CompoundName = compoundName;
                CompoundDose = compoundDose;
                CompoundName_NoDiluent = compoundName_NoDiluent;
                Initialized = true;
            }
            /// <summary>
            /// Converts the zero-based row to a letter: 0 becomes 'A' and 1 becomes 'B'.
            /// </summary>
            public char GetRowExport() => (char)('A' + Row);
            /// <summary>
            /// Converts the zero-based column to a one-based number: 0 becomes 1.
            /// </summary>
            public int GetColumnExport() => Col + 1;
            public string OtherCompoundsLine
            {
                get
                {
                    // Supplies the two trailing columns; "NA,0" keeps the column count fixed when
                    // there is no second compound.
                    if (OtherCompounds == null || OtherCompounds.Count <= 0)
                        return "NA,0";
                    var other = OtherCompounds[0];
                    // InvariantCulture keeps the decimal point from turning into a comma, which
                    // would break the column split.
                    return $"{other.Item1},{other.Item2.ToString(CultureInfo.InvariantCulture)}";
                }
            }
            /// <summary>
            /// Seven fields in Headers order, with a trailing comma. Row 1, column 2, compound X,
            /// dose 0.5 gives "B, 3, X,  0.5, X, NA,0,".
            /// </summary>
            public string Line => $"{GetRowExport()}, {GetColumnExport()}, {CompoundName},  {CompoundDose.ToString(CultureInfo.InvariantCulture)}, {CompoundName_NoDiluent}, {OtherCompoundsLine},";
            public override string ToString()
            {
                return Line;
            }
            internal static WellPosition NewEmpty(int r, int c, Dictionary<int, TecanFileProccessor.Fluid> fluidDict)
            {
                // Passing a null well already yields EmptyName; the initializer sets it again
                // after the constructor, so the name stays EmptyName while CompoundName_NoDiluent
                // holds the random pick.
                return new WellPosition(r, c, null, fluidDict) { CompoundName = WellPosition.EmptyName };
            }
            public static string Headers = "Row,Column,CompoundName,CompoundDose,CompoundName_NoDiluent,SecondCompound,SecondDose";
        }

        public class Protocol
        {
            [XmlElement("Version")]
            public string Version { get; set; }

            [XmlElement("VolumeUnit")]
            public string VolumeUnit { get; set; }

            [XmlElement("MolarityConcentrationUnit")]
            public string MolarityConcentrationUnit { get; set; }

            [XmlElement("MassConcentrationUnit")]
            public string MassConcentrationUnit { get; set; }

            /// <summary>
            /// Raw text of the flag; the matching property below converts it and returns null for
            /// missing or unrecognized text.
            /// </summary>
            [XmlElement("BlockFluidOnCellFail")]
            public string BlockFluidOnCellFailString { get; set; }

            [XmlIgnore]
            public bool? BlockFluidOnCellFail => Plate.ParseBool(BlockFluidOnCellFailString);

            [XmlElement("ShowCellCountAsDispensed")]
            public string ShowCellCountAsDispensedString { get; set; }

            [XmlIgnore]
            public bool? ShowCellCountAsDispensed => Plate.ParseBool(ShowCellCountAsDispensedString);

            [XmlElement("CellDispenseMode")]
            public int CellDispenseMode { get; set; }

            [XmlElement("ShakePerFluid")]
            public string ShakePerFluidString { get; set; }

            [XmlIgnore]
            public bool? ShakePerFluid => Plate.ParseBool(ShakePerFluidString);

            [XmlElement("ShakePlateDuration")]
            public int ShakePlateDuration { get; set; }

            [XmlElement("ShakePerWell")]
            public string ShakePerWellString { get; set; }

            [XmlIgnore]
            public bool? ShakePerWell => Plate.ParseBool(ShakePerWellString);

            [XmlElement("ShakeThresholdVolume")]
            public int ShakeThresholdVolume { get; set; }

            [XmlElement("PrioritizeSurfactantFreeCassettes")]
            public string PrioritizeSurfactantFreeCassettesString { get; set; }

            [XmlIgnore]
            public bool? PrioritizeSurfactantFreeCassettes => Plate.ParseBool(PrioritizeSurfactantFreeCassettesString);

            [XmlElement("BackfillOrder")]
            public string BackfillOrder { get; set; }

            [XmlElement("BackfillNoDispense")]
            public string BackfillNoDispenseString { get; set; }

            [XmlIgnore]
            public bool? BackfillNoDispense => Plate.ParseBool(BackfillNoDispenseString);

            /// <summary>
            /// Fluid definitions; the Fluid dictionary passed to WellPosition resolves well fluid
            /// IDs to names through its keys.
            /// </summary>
            [XmlArray("Fluids")]
            [XmlArrayItem("Fluid")]
            public List<TecanFileProccessor.Fluid> Fluids { get; set; }

            [XmlArray("Plates")]
            [XmlArrayItem("Plate")]
            public List<Plate> Plates { get; set; }

            [XmlArray("Backfills")]
            [XmlArrayItem("Backfill")]
            public List<Plate.Backfill> Backfills { get; set; }

            [XmlArray("Revisions")]
            [XmlArrayItem("Revision")]
            public List<Plate.Revision> Revisions { get; set; }
        }
        public class Fluid
        {
            [XmlAttribute("ID")]
            public int ID { get; set; }

            [XmlElement("Name")]
            public string Name { get; set; }

            [XmlElement("ByVol")]
            public string ByVolString { get; set; }

            [XmlIgnore]
            public bool? ByVol => Plate.ParseBool(ByVolString);

            [XmlElement("Concentration")]
            public double Concentration { get; set; }

            [XmlElement("ConcentrationUnit")]
            public string ConcentrationUnit { get; set; }

            [XmlElement("MaxVolume")]
            public int MaxVolume { get; set; }

            [XmlElement("MaxVolumeUnit")]
            public string MaxVolumeUnit { get; set; }

            [XmlElement("ClassID")]
            public int ClassID { get; set; }

            [XmlElement("Color")]
            public int Color { get; set; }
        }
        public class Plate
        {
            [XmlElement("PlateType")]
            public string PlateType { get; set; }
            [XmlElement("Rows")]
            public int Rows { get; set; }
            [XmlElement("Cols")]
            public int Cols { get; set; }
            [XmlElement("Name")]
            public string Name { get; set; }
            [XmlElement("AssayVolume")]
            public int AssayVolume { get; set; }
            [XmlElement("DMSOLimit")]
            public double DMSOLimit { get; set; }
            [XmlElement("DontShake")]
            public string DontShakeString { get; set; }
            [XmlIgnore]
            public bool? DontShake => ParseBool(DontShakeString);
            [XmlElement("Deionize")]
            public string DeionizeString { get; set; }
            [XmlIgnore]
            public bool? Deionize => ParseBool(DeionizeString);
            [XmlElement("PromptPlateLoad")]
            public string PromptPlateLoadString { get; set; }
            [XmlIgnore]
            public bool? PromptPlateLoad => ParseBool(PromptPlateLoadString);
            [XmlArray("Wells")]
            [XmlArrayItem("Well")]
            public List<Well> Wells { get; set; }

            [XmlArray("Randomize")]
            [XmlArrayItem("Well")]
            public List<RandomizedWell> Randomize { get; set; }

            /// <summary>
            /// Accepts "true" or "false" in any letter case and "1" or "0". Empty text or anything
            /// else, such as "yes", gives null rather than an exception.
            /// </summary>
            public static bool? ParseBool(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return null;

                if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1")
                    return true;

                if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0")
                    return false;

                return null;
            }

            public class Well
            {
                [XmlAttribute("Row")]
                public int Row { get; set; }
                [XmlAttribute("Col")]
                public int Col { get; set; }
                /// <summary>
                /// Without a wrapper element, each repeated Fluid child of a Well becomes one list
                /// entry, in document order.
                /// </summary>
                [XmlElement("Fluid")]
                public List<FluidContent> Fluids { get; set; } = new List<FluidContent>();
                /// <summary>
                /// The first listed fluid is treated as the well's primary content; an empty list
                /// gives null.
                /// </summary>
                [XmlIgnore]
                public FluidContent Fluid => Fluids?.Count > 0 ? Fluids[0] : null;
                public override string ToString()
                {
                    // Debug text such as "2,3[7:1.5, 9:0.25]" for row 2, column 3.
                    var fluidStrings = (Fluids ?? new List<FluidContent>()).Select(f => $"{f.ID}:{f.Amount.ToString("G", CultureInfo.InvariantCulture)}");
                    return $"{Row},{Col}[{string.Join(", ", fluidStrings)}]";
                }
            }
            public class FluidContent
            {
                [XmlAttribute("ID")]
                public int ID { get; set; }
                [XmlText]
                public string ValueString
                {
                    get => Amount.ToString("G", CultureInfo.InvariantCulture);
                    // Unparseable text silently becomes 0. NumberStyles.Any also accepts thousands
                    // separators and currency symbols.
                    set => Amount = double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
                }
                [XmlIgnore]
                public double Amount { get; set; }
            }

            public class RandomizedWell
            {
                [XmlAttribute("R")]
                public int R { get; set; }
                [XmlAttribute("C")]
                public int C { get; set; }
                [XmlAttribute("ToR")]
                public int ToR { get; set; }
                [XmlAttribute("ToC")]
                public int ToC { get; set; }
                public override string ToString()
                {
                    // Reads as target position, arrow, source position: "ToR,ToC>R,C".
                    return $"{ToR},{ToC}>{R},{C}";
                }
            }
            public class Backfill
            {
                [XmlAttribute("ClassID")]
                public int ClassID { get; set; }
                [XmlAttribute("Type")]
                public string Type { get; set; }
                [XmlArray("Wells")]
                [XmlArrayItem("Well")]
                public List<BackfillWell> Wells { get; set; }
            }
            public class BackfillWell
            {
                [XmlAttribute("P")]
                public int P { get; set; }
                [XmlAttribute("R")]
                public int R { get; set; }
                [XmlAttribute("C")]
                public int C { get; set; }
            }
            public class Revision
            {
                [XmlAttribute("Time")]
                public DateTime Time { get; set; }
                [XmlAttribute("UserID")]
                public string UserID { get; set; }
            }

        }


        /// <summary>
        /// The pre flag selects the file name: "out/data.csv" gives "out/data_pre.csv" for true,
        /// "out/data_post.csv" for false, and "out/data" with no extension for null.
        /// </summary>
        public static void WriteAsCsv(string path, List<string> data, bool? pre = null)
        {
            var folder = Path.GetDirectoryName(path);
            var fileName = Path.GetFileNameWithoutExtension(path);
            var extra = string.Empty;
            if(pre == true)
            {
                extra = "_pre.csv";
            }
            else if(pre == false)
            {
                extra = "_post.csv";
            }
            else
            {
                extra = string.Empty;
            }
            var filePath = Path.Combine(folder, fileName + extra);
            // Index 0 is left null, and WriteAllLines writes it as an empty line, so the data rows
            // start on the second line.
            var outdata = new string[data.Count+1];
            data.CopyTo(outdata, 1);
            File.WriteAllLines(filePath, outdata);
        }
        /// <summary>
        /// Zero-based row to a letter string, using the same mapping as GetRowExport: 0 gives "A".
        /// </summary>
        public static string RowToLetter(int row) => ((char)('A' + row)).ToString();

    }
}
