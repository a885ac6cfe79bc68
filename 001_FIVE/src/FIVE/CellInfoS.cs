/*
 * Holds one detected cell's identifiers and bounding rectangle, reads many cells from a delimited
 * table, and pairs cells by centre distance. The table reader builds each cell through the string
 * constructor, which fills R. The results are grouped by plate ID and then by WellField.
 * CenterPoint derives the centre from R on first use, and the brute-force search compares cells by
 * that centre. BruteForce_MatchB_to_A uses the search to fill ConnectID and ConnectDist on every
 * cell of the second collection. ExportNN expects the caller to have set NearestNeighbor and
 * NNDist beforehand.
 */
using FIVE;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FIVE.Geometry;

namespace FIVE
{
    public class CellInfoS : RaftInfoS
    {
        public string ObjectID;
        /// <summary>
        /// Holds the bounding box as left, top, width and height, and stays the default empty
        /// rectangle when the left value is empty.
        /// </summary>
        public RectangleF R;
      
        //---- Post calculation
        public CellInfoS NearestNeighbor;
        /// <summary>
        /// NaN and -1 mark results not yet computed, and ExportNN prints NNDist as it is, so an
        /// unset distance comes out as NaN.
        /// </summary>
        public double NNDist = double.NaN;
        public long ConnectID = -1;
        public double ConnectDist = double.NaN;
        private PointF _CenterPoint = PointF.Empty;



        public CellInfoS()
        {
        }
        /// <summary>
        /// Coordinates run from 0 to 499 and sizes from 1 to 99, and IDs are drawn at random, so
        /// two cells can share an ID.
        /// </summary>
        public static CellInfoS[] GenerateTestArray(int size)
        {
            Random random = new Random();
            CellInfoS[] CellInfoArray = new CellInfoS[size];

            // Generate semi-realistic test entries (topographical coordinates)
            for (int i = 0; i < size; i++)
            {
                string cPlate = $"Plate{random.Next(1, 10)}";
                string cWell = $"Well{random.Next(1, 100)}";
                string cFOV = $"FOV{random.Next(1, 50)}";
                string cObjectID = $"Object{random.Next(1, 1000)}";
                string L = random.Next(0, 500).ToString(); // Random x position
                string T = random.Next(0, 500).ToString(); // Random y position
                string W = random.Next(1, 100).ToString(); // Random width
                string H = random.Next(1, 100).ToString(); // Random height

                CellInfoArray[i] = new CellInfoS(cPlate, cWell, cFOV, cObjectID, L, T, W, H);
            }
            return CellInfoArray;
        }
        public CellInfoS(string cPlate, string cWell, string cFOV, string cObjectID, string L, string T, string W, string H)
        {
            PlateID = cPlate;
            WellLabel = cWell;
            FOV = cFOV;
            RaftID = "";

            ObjectID = cObjectID;
            // An empty left value leaves R at its default and skips parsing T, W and H; otherwise
            // each value must be an invariant-culture number or float.Parse throws.
            if (L == "") return;

            var cL = float.Parse(L, CultureInfo.InvariantCulture);
            var cT = float.Parse(T, CultureInfo.InvariantCulture);
            var cW = float.Parse(W, CultureInfo.InvariantCulture);
            var cH = float.Parse(H, CultureInfo.InvariantCulture);

            R = new RectangleF(cL, cT, cW, cH);

        }
        public override string ToString()
        {
            return CenterPoint.ToString();
        }
        /// <summary>
        /// Computed from R on first read and cached: R = (10, 20, 4, 6) gives (12, 23). Changing R
        /// later doesn't update it, and a centre of exactly (0, 0) equals the marker, so it is
        /// recomputed on every read.
        /// </summary>
        public PointF CenterPoint
        {
            get
            {
                if (_CenterPoint == PointF.Empty)
                {
                    _CenterPoint = new PointF(R.X + (R.Width /2f), R.Y + (R.Height / 2f));
                }
                return _CenterPoint;
            }
            set { _CenterPoint = value; }
        }
        /// <summary>
        /// Uses tab as the separator for a .txt path and comma otherwise. The first line must be
        /// the header, and a missing required column sets ParseError and returns null.
        /// </summary>
        public static Dictionary<string, Dictionary<string,HashSet<CellInfoS>>> Plate_WellField_CellInfo(string Path, string ColumnNameForAnnotation="")
        {
            char rowSeperator = Path.EndsWith(".txt") ? '\t' : ',';
            var requiredColumns = new List<string> {
                "PLATEID", "WELL LABEL", "FOV", "OBJECT ID",
                "NUCLEI MAX LEFT BORDER WV1",
                "NUCLEI MAX TOP BORDER WV1",
                "NUCLEI MAX WIDTH WV1",
                "NUCLEI MAX HEIGHT WV1"
            };
            if (ColumnNameForAnnotation != "") requiredColumns.Add(ColumnNameForAnnotation.ToUpper());
            int[] requiredIndices = new int[requiredColumns.Count];

            string[] Row;
            var ColumnIndX = new Dictionary<string, int>();

            List<string> lHeader = new();

            
            var AlldictIND = new Dictionary<string, Dictionary<string, HashSet<CellInfoS>>>();
  
            {
                string[] all = File.ReadAllLines(Path);
                lHeader = all[0].Split(rowSeperator).ToList();
                for (int i=0;i<lHeader.Count;i++)
                {
                    // Header names match case-insensitively through upper-casing, so two headers
                    // that differ only in case make Add throw.
                    ColumnIndX.Add(lHeader[i].ToUpper(), i);
                }
                for (int i = 0; i < requiredColumns.Count; i++)
                {
                    var c = requiredColumns[i];
                    if (!ColumnIndX.ContainsKey(c))
                    {
                        // Fallback names: a trailing '1' becomes 'H', so 'NUCLEI MAX WIDTH WV1' is
                        // retried as 'NUCLEI MAX WIDTH WVH', and 'PLATEID' is retried as 'PLATE
                        // ID'.
                        if (c.Substring(c.Length - 1) == "1") c = c.Substring(0, c.Length - 1) + "H";
                        if (c == "PLATEID") c = "PLATE ID";
                        if (!ColumnIndX.ContainsKey(c))
                        {
                            // A missing annotation column is dropped rather than fatal. It is the
                            // last entry, so removing it ends the loop, and rows then skip
                            // ClassLabel.
                            if (requiredColumns[i] == ColumnNameForAnnotation.ToUpper())
                            {
                                requiredColumns.Remove(ColumnNameForAnnotation.ToUpper());
                                ColumnNameForAnnotation = "";
                                continue;
                            }
                            else
                            {
                                ParseError = "Need a column called: " + c;
                                return null;
                            }
                        }
                    }
                    requiredIndices[i] = ColumnIndX[c];
                }
                // Rows are split without quote handling, so each row must have at least as many
                // fields as the highest required index.
                for (int i = 1; i < all.Length; i++)
                {
                    Row = all[i].Split(rowSeperator);

                    string cPlate = Row[requiredIndices[0]];
                    string cWell = Row[requiredIndices[1]];
                    string cFOV = Row[requiredIndices[2]];

                    string cObjectID = Row[requiredIndices[3]];
                    string L = Row[requiredIndices[4]];
                    string T = Row[requiredIndices[5]];
                    string W = Row[requiredIndices[6]];
                    string H = Row[requiredIndices[7]];
                    if (L == "") continue;
                    var ci = new CellInfoS(cPlate, cWell, cFOV, cObjectID, L, T, W, H);
                    if (ColumnNameForAnnotation != "") ci.ClassLabel = Row[requiredIndices[8]]; 
                    if (!AlldictIND.ContainsKey(cPlate)) AlldictIND.Add(cPlate, new Dictionary<string, HashSet<CellInfoS>>());
                    if (!AlldictIND[cPlate].ContainsKey(ci.WellField)) AlldictIND[cPlate].Add(ci.WellField, new HashSet<CellInfoS>());

                    AlldictIND[cPlate][ci.WellField].Add(ci);

                }

            }
            return AlldictIND;
        }
        public CellInfoS BruteForce_FindNearest(IEnumerable<CellInfoS> listA)
        {
            return BruteForce_FindNearest(CenterPoint, listA);
        }
        
        /// <summary>
        /// A linear scan by centre distance. The strict comparison keeps the first of equally near
        /// cells, an empty collection returns null, and a candidate sitting at the target wins with
        /// distance 0.
        /// </summary>
        public CellInfoS BruteForce_FindNearest(PointF target, IEnumerable<CellInfoS> listA)
        {
            CellInfoS NN = null;
            double distMin = double.MaxValue;
            foreach (var nn in listA)
            {
                // This measures distance from target to the centre of nn.
                double dist = Math.Sqrt(Math.Pow(target.X - nn.CenterPoint.X, 2) + Math.Pow(target.Y - nn.CenterPoint.Y, 2));
                if (dist < distMin)
                {
                    distMin = dist;
                    NN = nn;
                }
            }
            return NN;
        }

        /// <summary>
        /// PlateID gains another 'B' on every call. listA must be non-empty, and its ObjectIDs must
        /// parse as long.
        /// </summary>
        public static void BruteForce_MatchB_to_A(IEnumerable<CellInfoS> listA, IEnumerable<CellInfoS> listB)
        {
            foreach (var cb in listB)
            {
                var nn = cb.BruteForce_FindNearest(listA);
                cb.PlateID += "B";
                cb.ConnectID = long.Parse(nn.ObjectID);
                // The match is chosen by centres, but ConnectDist comes from DistanceTo, which
                // measures between top-left corners.
                cb.ConnectDist = cb.DistanceTo(nn);

            }
        }
        /// <summary>
        /// Measures between the top-left corners, so corners at (0, 0) and (3, 4) give 5.
        /// </summary>
        public double DistanceTo(CellInfoS cellB)
        {
            return Math.Sqrt(Math.Pow(R.X - cellB.R.X, 2) + Math.Pow(R.Y - cellB.R.Y, 2));
        }

        /// <summary>
        /// The data row needs NearestNeighbor to be non-null, and NNDist is formatted with the
        /// current culture.
        /// </summary>
        public string ExportNN(bool Headers=false)
        {
            if (Headers) return "PlateID\tWELL LABEL\tFOV\tOBJECT ID\tNN ID\tNN Dist";
            else return PlateID + "\t" + WellLabel + "\t" + FOV + "\t" + ObjectID +"\t"+ NearestNeighbor.ObjectID + "\t" + NNDist.ToString();
        }

    }
}
