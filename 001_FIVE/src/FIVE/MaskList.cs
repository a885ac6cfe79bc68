/*
 * Reads raft records either from tab-separated text files with a header row or from the
 * annotations stored on each well's image-check points, grouping them by plate ID.
 * Parse_PlateID_RaftInfo keeps each row's split columns and the shared header list so that Export
 * can write the row back out with substitutions. Parse_PlateID_Well_FOV_RaftID keeps only nested
 * plate, well, FOV and raft ID keys. Both FromAnnotations methods turn each annotation except
 * pick-plate markers into a RaftInfoS through FromImageCheckAnnotation. The text parsers report a
 * missing required column through the static ParseError and clear it on success.
 */
using FIVE.Geometry;
using FIVE.VelveRia;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
namespace FIVE
{
    /// <summary>
    /// RaftInfoS overrides only ToString, so the HashSet collections below compare instances by
    /// reference, and two records with identical values are both kept.
    /// </summary>
    public class RaftInfoS
    {

        public string ClassLabel = "";
        public float Score = float.NaN;
        public string ModelName = "";
        public string Note = "";
        public string PlateID, RaftID;
        public string WellLabel = "";
        public string FOV = "";
        /// <summary>
        /// Computed on every read from the current WellLabel and FOV, so it follows later changes
        /// to either.
        /// </summary>
        public string WellField { get { return FIVE.VelveRia.XDCE_Image.WellFieldKey(WellLabel, FOV); } }
        public string ObjectID = "";
        /// <summary>
        /// Stays -1 for rows parsed from text; only FromImageCheckAnnotation copies a point's
        /// fractions in.
        /// </summary>
        public float PixelX_Fraction = -1;
        public float PixelY_Fraction = -1;
        public ImageCheck.ImageCheckRegion Region;
        public ImageCheck.AnnotationOrigin Origin;
        public ImageCheck.ImageCheckScope Scope;
        public override string ToString() { return RaftID; }
        private const string RaftID_Chars_Set = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Letter, digit, letter, digit: "A1B2" matches and "1A2B" does not.
        /// </summary>
        static System.Text.RegularExpressions.Regex raftValidregex = new System.Text.RegularExpressions.Regex(@"^[A-Za-z]\d[A-Za-z]\d$", System.Text.RegularExpressions.RegexOptions.Compiled);


        public static bool IsRaftIDValid(String RaftID)
        {

            // Any ID longer than 4 characters passes without the pattern check; an empty string
            // reaches the regex and fails.
            if (RaftID.Length > 4) { return true; } // ok if we have other stuff in there.. that is our pooled code.

            return raftValidregex.IsMatch(RaftID);
        }
        /// <summary>
        /// Headers, HeaderList and Line are set only by Parse_PlateID_RaftInfo, which gives every
        /// record of one file the same Headers and HeaderList instances. Records built from
        /// annotations leave all three null, and Export needs HeaderList and Line.
        /// </summary>
        public Dictionary<string, int> Headers;
        public List<string> HeaderList;
        public String[] Line;
        public String Export(int SubPlate, bool OnlyHeaders = false, bool RinseWell = false, string AppendStatus = "")
        {
            var SB = new System.Text.StringBuilder();
            for (int i = 0; i < HeaderList.Count; i++)
            {

                // Without OnlyHeaders, a PICKSUBPLATE column is replaced by SubPlate, and when
                // RinseWell is true a RAFTID column is replaced by the literal "B5B5". Every other
                // column copies Line at the same index, so Line must be at least as long as
                // HeaderList. Header names are compared uppercased, so "PickSubPlate" matches too.
                SB.Append(OnlyHeaders ? HeaderList[i] : HeaderList[i].ToUpper() == "PICKSUBPLATE" ? SubPlate.ToString() : HeaderList[i].ToUpper() == "RAFTID" & RinseWell ? "B5B5" : Line[i]);
                SB.Append("\t");
            }
            // Each column is followed by a tab, so the extra status column comes after the last
            // tab: the header row ends in Status1 and a data row ends in AppendStatus.
            SB.Append(OnlyHeaders ? "Status1" : AppendStatus);
            SB.Append("\r\n");
            return SB.ToString();
        }

        public static Dictionary<string, HashSet<RaftInfoS>> Parse_PlateID_RaftInfo(string Path)
        {
            // The four required columns; strIdx holds their positions in the same order, so
            // strIdx[0] is the plate column and strIdx[3] the raft column.
            var strs = new[] { "PLATEID", "WELL LABEL", "FOV", "RAFTID" };
            int[] strIdx = new int[strs.Length];
            string[] Line;

            Dictionary<string, int> Headers = new Dictionary<string, int>();
            List<string> HeaderList = new List<string>();

            Dictionary<string, HashSet<RaftInfoS>> Dict = new Dictionary<string, HashSet<RaftInfoS>>();
            int ClassLabelIndex = -1, noteLabelIndex = -1;

            var lines = System.IO.File.ReadAllLines(Path);
            HeaderList = lines[0].Split('\t').ToList();
            // Header names are uppercased before lookup, and TryAdd keeps the first column when a
            // name repeats.
            for (int i = 0; i < HeaderList.Count; i++) { Headers.TryAdd(HeaderList[i].ToUpper(), i); }

            for (int i = 0; i < strs.Length; i++)
            {
                // A missing required column sets ParseError and returns null rather than an empty
                // dictionary, so callers must check for null.
                if (Headers.ContainsKey(strs[i]) == false) { ParseError = "Need to include a column with the name: " + strs[i]; return null; }
                strIdx[i] = Headers[strs[i]];
            }

            // Optional columns: MLCLASSLAYOUT fills ClassLabel and PREDICTEDCLASS fills Note. When
            // a column is absent its index stays -1 and the field keeps "".
            var className = "MLCLASSLAYOUT"; if (Headers.ContainsKey(className)) { ClassLabelIndex = Headers[className]; }
            var noteLabel = "PREDICTEDCLASS"; if (Headers.ContainsKey(noteLabel)) { noteLabelIndex = noteLabelIndex = Headers[noteLabel]; }
            for (int i = 1; i < lines.Length; i++)
            {
                // Each data row is split again and kept whole as the record's Line for Export; a
                // row shorter than the largest required index throws.
                Line = lines[i].Split('\t');
                var plateID = Line[strIdx[0]];
                var wellLabel = Line[strIdx[1]];
                var FOV = Line[strIdx[2]];
                var raftID = Line[strIdx[3]];


                if (!Dict.ContainsKey(plateID)) { Dict.Add(plateID, new HashSet<RaftInfoS>()); }
                var SetRaft = Dict[plateID];
                var newRaftInfo = new RaftInfoS() { HeaderList = HeaderList, Headers = Headers, WellLabel = wellLabel, FOV = FOV, RaftID = raftID, PlateID = plateID, Line = Line };

                if (ClassLabelIndex >= 0) newRaftInfo.ClassLabel = Line[ClassLabelIndex];
                if (noteLabelIndex >= 0) newRaftInfo.Note = Line[noteLabelIndex];

                SetRaft.Add(newRaftInfo);
            }

            ParseError = "";

            return Dict;
        }
        public static Dictionary<string, Dictionary<string, Dictionary<string, HashSet<string>>>> Parse_PlateID_Well_FOV_RaftID(string Path)
        {
            var lines = System.IO.File.ReadAllLines(Path);
            var strs = new[] { "PLATEID", "WELL LABEL", "FOV", "RAFTID" };
            int[] strIdx = new int[strs.Length];
            // Only the header row is uppercased. Data values keep their case, and since the
            // dictionaries use the default comparer, "p1" and "P1" become separate plates.
            List<String> Line = lines[0].ToUpper().Split('\t').ToList();
            for (int i = 0; i < strs.Length; i++)
            {
                if (Line.Contains(strs[i]) == false) { ParseError = "Need to include a column with the name: " + strs[i]; return null; }
                // IndexOf returns the first match, so with a repeated header name the leftmost
                // column is used.
                strIdx[i] = Line.IndexOf(strs[i]);
            }

            var Dict = new Dictionary<string, Dictionary<string, Dictionary<string, HashSet<string>>>>();
            for (int i = 1; i < lines.Length; i++)
            {
                Line = lines[i].Split('\t').ToList();
                var plateID = Line[strIdx[0]];
                var wellLabel = Line[strIdx[1]];
                var FOV = Line[strIdx[2]];
                var raftID = Line[strIdx[3]];
                if (!Dict.ContainsKey(plateID)) { Dict.Add(plateID, new Dictionary<string, Dictionary<string, HashSet<string>>>()); }
                if (!Dict[plateID].ContainsKey(wellLabel)) { Dict[plateID].Add(wellLabel, new Dictionary<string, HashSet<string>>()); }
                if (!Dict[plateID][wellLabel].ContainsKey(FOV)) { Dict[plateID][wellLabel].Add(FOV, new HashSet<string>()); }
                // The innermost set holds raft ID strings, so a raft listed twice in the same
                // plate, well and FOV appears once.
                Dict[plateID][wellLabel][FOV].Add(raftID);
            }

            ParseError = "";
            return Dict;
        }

        private static string ObjectIDForFilter(ImageCheck.ImageCheck_Point point)
        {
            // A null point and a null export ID both give "".
            var objectID = point?.ObjectIDForExport ?? "";
            // IDs that begin with "FIELD:" are blanked; the ordinal comparison is case-sensitive.
            // All other IDs pass through unchanged.
            return objectID.StartsWith("FIELD:", StringComparison.Ordinal) ? "" : objectID;
        }

        public static Dictionary<string, HashSet<RaftInfoS>> FromAnnotationsMinotro(INCELL_Folder folderToPass, int MaxToReturn = int.MaxValue)
        {
            var output = new Dictionary<string, HashSet<RaftInfoS>>();
            int total = 0;

            // Each well group's plate ID comes from the group itself, unlike FromAnnotations,
            // which uses the folder's plate ID for every point.
            foreach (XDCE_ImageGroup img in folderToPass.XDCE.Wells.Values)
            {
                if (img.ImageCheck_PointsList == null) continue;
                string plateId = img.PlateID;
                // Points with null Annotations, null annotations and pick-plate markers are
                // skipped before conversion.
                var rafts = new HashSet<RaftInfoS>(
                    img.ImageCheck_PointsList.Points
                        .Where(point => point?.Annotations != null)
                        .SelectMany(point => point.Annotations
                            .Where(annotation => annotation != null && !IsPickPlateMarker(annotation))
                            .Select(annotation => FromImageCheckAnnotation(point, annotation, plateId))));

                if (!output.ContainsKey(plateId))
                    output[plateId] = rafts;
                else
                    output[plateId].UnionWith(rafts);

                // The limit is checked only after a whole well has been added, so the result can
                // exceed MaxToReturn by up to one well's worth of records.
                total += rafts.Count;
                if (total >= MaxToReturn)
                    break;
            }

            return output;
        }

        public static Dictionary<string, HashSet<RaftInfoS>> FromAnnotations(INCELL_Folder folderToPass, int MaxToReturn = int.MaxValue)
        {
            var Dict = new Dictionary<string, HashSet<RaftInfoS>>();
            HashSet<RaftInfoS> SetRaft;
            string plateID;
            int total = 0;

            foreach (XDCE_ImageGroup img in folderToPass.XDCE.Wells.Values)
            {
                var list = img.ImageCheck_PointsList;
                if (list == null) continue;

                // Unlike FromAnnotationsMinotro, this walks the points list as rows of points
                // rather than through its Points property.
                foreach (List<ImageCheck.ImageCheck_Point> row in list)
                {
                    foreach (ImageCheck.ImageCheck_Point point in row)
                    {
                        plateID = folderToPass.PlateID;
                        if (!Dict.ContainsKey(plateID))
                            Dict.Add(plateID, new HashSet<RaftInfoS>());

                        SetRaft = Dict[plateID];

                        // As in FromAnnotationsMinotro, a point with null Annotations is skipped
                        // here.
                        if (point?.Annotations == null) continue;
                        foreach (var annotation in point.Annotations)
                        {
                            if (annotation == null || IsPickPlateMarker(annotation))
                                continue;

                            SetRaft.Add(FromImageCheckAnnotation(point, annotation, plateID));
                            // The comparison uses the count before the increment, so with
                            // MaxToReturn 2 the method returns right after the fourth added
                            // record.
                            if (total++ > MaxToReturn)
                                return Dict;
                        }
                    }
                }
            }

            ParseError = "";
            return Dict;
        }

        /// <summary>
        /// Copies the point's well, position fractions, region and raft ID, and the annotation's
        /// origin, scope, name, score and note, into a new record. FOV is stored one higher as
        /// text, so point FOV 0 becomes "1", and a null Value gives an empty ClassLabel.
        /// </summary>
        private static RaftInfoS FromImageCheckAnnotation(ImageCheck.ImageCheck_Point point, ImageCheck.ImageCheck_Annotation annotation, string plateId)
        {
            return new RaftInfoS()
            {
                HeaderList = null,
                Headers = null,
                Line = null,
                WellLabel = point.Well_Label,
                FOV = (point.FOV + 1).ToString(),
                ObjectID = ObjectIDForFilter(point),
                PixelX_Fraction = point.PixelX_Fraction,
                PixelY_Fraction = point.PixelY_Fraction,
                Region = point.Region,
                Origin = annotation.Origin,
                Scope = annotation.Scope,
                RaftID = point.RaftID,
                ClassLabel = annotation.Value?.ToString() ?? "",
                ModelName = annotation.Name,
                Score = annotation.Score,
                PlateID = plateId,
                Note = annotation.Note
            };
        }

        private static bool IsPickPlateMarker(ImageCheck.ImageCheck_Annotation annotation)
        {
            // Only an annotation named "Pick Plate" whose value reads "picked" counts as a marker,
            // with both compared without case; any other value under that name is kept as a normal
            // record.
            if (annotation == null || !string.Equals(annotation.Name, "Pick Plate", StringComparison.OrdinalIgnoreCase))
                return false;
            return string.Equals(annotation.Value?.ToString(), "picked", StringComparison.OrdinalIgnoreCase);
        }
        public static string RaftID_FromIdx(int idx)
        {
            var rand2 = "";
            while (idx > 0)
            {
                // Takes base-36 digits from RaftID_Chars_Set, least significant first, each
                // prepended; for example, 37 gives "1" and then "1", making "11".
                char chr = RaftID_Chars_Set[idx % 36];
                rand2 = chr + rand2;
                idx /= 36;
            }
            // Pads to five characters, so 37 becomes "00011", and 0 or a negative index gives
            // "00000". PadLeft never truncates, so 36^5 and above give six or more characters.
            return rand2.PadLeft(5, '0');
        }
        /// <summary>
        /// Shared static state that each text parser and FromAnnotations overwrite, so it reflects
        /// only the latest call.
        /// </summary>
        public static String ParseError = "";
    }
    public static class Name_Link
    {
        public static void RenameTest()
        {
        }
    }
}
