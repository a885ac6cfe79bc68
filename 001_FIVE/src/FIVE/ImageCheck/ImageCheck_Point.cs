/*
 * Holds one reviewed location (a whole field, or one cell when built from cell info) with its
 * plate, well, FOV and timepoint identity, optional plate and pixel coordinates, and the
 * annotations given during review. FromImage and FromImageCell fill it from an image, and the
 * constructor creates the annotation list so Add, Count, IsBad and Result work right away. The
 * export properties always yield a usable identity by trying sources in a fixed order: the point's
 * own fields, its cell info, "key=value" notes in the annotations, comma-separated tokens in
 * RaftID, and finally a synthetic field key. All the text parsing goes through ReadObjectIDToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using FIVE.Geometry;

namespace FIVE.ImageCheck
{
    public class ImageCheck_Point
    {

        /// <summary>
        /// Neither field is serialized. FromImageCell sets both, and CellCoordinates reads
        /// CellInfo.R, so that method needs a point that was built from cell info.
        /// </summary>
        [XmlIgnore] public bool IsCell;
        [XmlIgnore] public CellInfoS CellInfo;

        /// <summary>
        /// FromImage fills these four coordinates only when the image's raft table contains the
        /// given RaftID; otherwise they stay 0.
        /// </summary>
        public double Plate_Xum { get; set; }
        public double Plate_Yum { get; set; }

        public float PixelX_Fraction { get; set; }
        public float PixelY_Fraction { get; set; }

        /// <summary>
        /// Optional region within the image. Null = full image.
        /// </summary>
        public ImageCheckRegion Region { get; set; }

        /// <summary>
        /// Helper for XML serialization. Skips the element when null so .badlabels stays
        /// clean for points that didn't have a region drawn.
        /// </summary>
        public bool ShouldSerializeRegion() { return Region != null; }

        public int WaveLength { get; set; }

        public int TimePoint { get; set; }

        public string Well_Row { get; set; }

        public string Well_Col { get; set; }

        /// <summary>
        /// Built on every read and not serialized: Well_Row "B" and Well_Col "3" give "B - 3".
        /// </summary>
        [XmlIgnore] public string Well_Label { get { return Well_Row + " - " + Well_Col; } }

        public int FOV { get; set; }

        public string RaftID { get; set; }

        public string ObjectID { get; set; }

        public string PlateID { get; set; }

        public DateTime Created { get; set; }

        public List<ImageCheck_Annotation> Annotations { get; set; }

        /// <summary>
        /// Export-safe object ID.
        /// The ID may come from the point itself, its cell info, an annotation note or the
        /// raft ID. Never reject a reviewed point just because its object ID is blank;
        /// fall back to the explicit well/FOV/timepoint identity.
        /// </summary>
        [XmlIgnore]
        public string ObjectIDForExport
        {
            // Each source is used only when it is non-blank, tried in this order: the point's
            // ObjectID, then CellInfo.ObjectID, then annotation notes, then an O-token in RaftID,
            // then FieldKeyForExport.
            get
            {
                if (!string.IsNullOrWhiteSpace(this.ObjectID))
                    return this.ObjectID;
                if (!string.IsNullOrWhiteSpace(this.CellInfo?.ObjectID))
                    return this.CellInfo.ObjectID;

                string fromAnnotation = ObjectIDFromAnnotations(this.Annotations);
                if (!string.IsNullOrWhiteSpace(fromAnnotation))
                    return fromAnnotation;

                string fromRaft = ObjectIDFromRaftID(this.RaftID);
                if (!string.IsNullOrWhiteSpace(fromRaft))
                    return fromRaft;

                return this.FieldKeyForExport;
            }
        }

        [XmlIgnore]
        public string FieldKeyForExport
        {
            get
            {
                // Example: PlateID " P1 ", row "B", col "3", FOV 4 and an export timepoint of 7
                // give "FIELD:P1|B - 3|FOV4|T007"; the timepoint is zero-padded to three digits.
                string plate = string.IsNullOrWhiteSpace(this.PlateID) ? "Plate" : this.PlateID.Trim();
                string well = string.IsNullOrWhiteSpace(this.Well_Label) ? "Well" : this.Well_Label.Trim();
                return "FIELD:" + plate + "|" + well + "|FOV" + this.FOV.ToString() + "|T" + this.TimePointForExport.ToString("000");
            }
        }

        /// <summary>
        /// Normalized timepoint used for exports and timepoint tracking. If the metadata
        /// field is blank, recover it from explicit annotation/raft notes before defaulting.
        /// </summary>
        [XmlIgnore]
        public int TimePointForExport
        {
            get
            {
                // 1 is the constructor's default, so only values above 1 are taken as real; a 1 or
                // less falls through to the notes and the RaftID before being kept.
                if (this.TimePoint > 1)
                    return this.TimePoint;

                int fromAnnotation = TimePointFromAnnotations(this.Annotations);
                if (fromAnnotation > 1)
                    return fromAnnotation;

                int fromRaft = TimePointFromRaftID(this.RaftID);
                if (fromRaft > 1)
                    return fromRaft;

                // Nothing better was found, so a zero or negative timepoint becomes 1 and any
                // other value is kept.
                return this.TimePoint <= 0 ? 1 : this.TimePoint;
            }
        }

        /// <summary>
        /// Scans the notes in list order and returns the first parsed value above 1; 1 means
        /// nothing was found.
        /// </summary>
        private static int TimePointFromAnnotations(IEnumerable<ImageCheck_Annotation> annotations)
        {
            if (annotations == null)
                return 1;

            foreach (ImageCheck_Annotation annotation in annotations)
            {
                int parsed = TimePointFromText(annotation?.Note);
                if (parsed > 1)
                    return parsed;
            }

            return 1;
        }

        private static string ObjectIDFromAnnotations(IEnumerable<ImageCheck_Annotation> annotations)
        {
            if (annotations == null)
                return "";

            foreach (ImageCheck_Annotation annotation in annotations)
            {
                string parsed = ObjectIDFromText(annotation?.Note);
                if (!string.IsNullOrWhiteSpace(parsed))
                    return parsed;
            }

            return "";
        }

        /// <summary>
        /// RaftID is read as comma-separated tokens, and the first trimmed token that starts with O
        /// or o and has more characters gives the ID: "R12, O45a" yields "45a".
        /// </summary>
        private static string ObjectIDFromRaftID(string raftID)
        {
            if (string.IsNullOrWhiteSpace(raftID))
                return "";

            foreach (string raw in raftID.Split(','))
            {
                string part = raw.Trim();
                if (part.Length > 1 && char.ToUpperInvariant(part[0]) == 'O')
                    return ReadObjectIDToken(part, 1);
            }

            return "";
        }

        /// <summary>
        /// Tokens start with T or t, and whitespace after the letter is allowed: "R3, T 12" yields
        /// 12. Tokens whose remainder is not a positive integer are skipped and the scan goes on.
        /// </summary>
        private static int TimePointFromRaftID(string raftID)
        {
            if (string.IsNullOrWhiteSpace(raftID))
                return 1;

            foreach (string raw in raftID.Split(','))
            {
                string part = raw.Trim();
                if (part.Length <= 1 || char.ToUpperInvariant(part[0]) != 'T')
                    continue;

                int parsed;
                if (int.TryParse(ReadObjectIDToken(part, 1), out parsed) && parsed > 0)
                    return parsed;
            }

            return 1;
        }

        /// <summary>
        /// Tags are matched case-insensitively and tried in array order. A tag that is present but
        /// followed by no token moves on to the next tag, so "note ObjectID= cell_07;" yields
        /// "cell_07".
        /// </summary>
        private static string ObjectIDFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            string[] tags = new string[] { "ObjectID=", "Object ID=", "ObjID=" };
            foreach (string tag in tags)
            {
                int idx = text.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    continue;

                string value = ReadObjectIDToken(text, idx + tag.Length);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return "";
        }

        /// <summary>
        /// The first tag found whose token parses to a positive integer wins, so "Timepoint=3"
        /// yields 3; the result is 1 when no tag gives one.
        /// </summary>
        private static int TimePointFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 1;

            string[] tags = new string[] { "Timepoint=", "TimePoint=", "TIMEPOINT=", "T=" };
            foreach (string tag in tags)
            {
                int idx = text.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    continue;

                string value = ReadObjectIDToken(text, idx + tag.Length);
                int parsed;
                if (int.TryParse(value, out parsed) && parsed > 0)
                    return parsed;
            }

            return 1;
        }

        /// <summary>
        /// Skips whitespace from start, then takes the run of letters, digits, '_' and '-'.
        /// Starting after "ObjectID=" in "ObjectID= A-12_b;x" gives "A-12_b"; a start at or past
        /// the end gives "".
        /// </summary>
        private static string ReadObjectIDToken(string text, int start)
        {
            while (start < text.Length && char.IsWhiteSpace(text[start]))
                start++;

            int end = start;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_' || text[end] == '-'))
                end++;

            return end > start ? text.Substring(start, end - start) : "";
        }

        /// <summary>
        /// Grows the cell box by Expand pixels on every side, truncates to int, then clamps left
        /// and top at 0 and right and bottom at the image size. Example: box 5,10,40,50, Expand 10,
        /// image 1000x1000 gives 0,0,50,60.
        /// </summary>
        public Rectangle CellCoordinates(VelveRia.XDCE_Image XI, int Expand)
        {
            RectangleF R = CellInfo.R;
            int width = XI.Width_Pixels;
            int height = XI.Height_Pixels;
            int left = (int)(R.Left - Expand);
            left = left < 0 ? 0 : left;
            int top = (int)(R.Top - Expand);
            top = top < 0 ? 0 : top;
            int right = (int)(R.Right + Expand);
            right = right > width ? width : right;
            int bottom = (int)(R.Bottom + Expand);
            bottom = bottom > height ? height : bottom;

            int w = right - left;
            int h = bottom - top;
            // FromLTRB takes right and bottom as its third and fourth arguments.
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        public override string ToString()
        {
            return Well_Row + Well_Col;
        }

        public int Count { get { return Annotations.Count; } }

        /// <summary>
        /// Compares each Value to Bad.Value with object equality, so a string value "Bad" matches
        /// by content.
        /// </summary>
        public bool IsBad { get {
            if (Annotations.Count < 1)
                return false;
            return (from x in Annotations select x.Value).Contains(ImageCheck_Annotation.Bad.Value);
        } }

        public string Result()
        {

            // Joins label values with spaces; empty when there are no annotations.
            object V = string.Join(" ", from x in Annotations select x.Value);
            return V.ToString();
        }


        public void Add(ImageCheck_Annotation imageCheck_Annotation)
        {
            Annotations.Add(imageCheck_Annotation);
        }

        /// <summary>
        /// The image's TimeSeriesOrder becomes TimePoint, and PlateID comes from the image's parent
        /// folder.
        /// </summary>
        public static ImageCheck_Point FromImage( VelveRia.XDCE_Image xDCE_Image, string RaftID)
        {
            ImageCheck_Point P = new ImageCheck_Point();
            P.RaftID = RaftID;
            P.FOV = xDCE_Image.FOV;
            P.TimePoint = xDCE_Image.TimeSeriesOrder;
            P.Well_Row = xDCE_Image.Well_Row;
            P.Well_Col = xDCE_Image.Well_Column.ToString();
            P.PlateID = xDCE_Image.Parent.ParentFolder.PlateID;
            if( xDCE_Image.Rafts.ContainsKey(RaftID))
            {
                VelveRia.xI_RaftInfo xI = xDCE_Image.Rafts[RaftID];
                P.Plate_Xum = xI.FullX;
                P.Plate_Yum = xI.FullY;
                P.PixelX_Fraction = xI.FracXY.X;
                P.PixelY_Fraction = xI.FracXY.Y;
            }
            return P;
        }


        /// <summary>
        /// PlateID and ObjectID come from the cell and not from the image, and no RaftID is set.
        /// </summary>
        public static ImageCheck_Point FromImageCell(VelveRia.XDCE_Image xDCE_Image, CellInfoS cell)
        {
            return new ImageCheck_Point()
            {
                FOV = xDCE_Image.FOV,
                TimePoint = xDCE_Image.TimeSeriesOrder,
                Well_Row = xDCE_Image.Well_Row,
                Well_Col = xDCE_Image.Well_Column.ToString(),
                PlateID = cell.PlateID,
                ObjectID = cell.ObjectID,
                IsCell = true,
                CellInfo = cell,
            };
        }


        /// <summary>
        /// Created uses local time at construction; XML deserialization also runs this constructor
        /// before it overwrites the stored values.
        /// </summary>
        public ImageCheck_Point()
        {
            Annotations = new List<ImageCheck_Annotation>();
            // Initialize to avoid null pointer problems
            PlateID = "";
            ObjectID = "";
            TimePoint = 1;
            Created = DateTime.Now;
        }

    }
}
