/*
 * Holds stage coordinates for 20x fields and numbers them into 10x fields. Load reads point X and
 * Y values from an XML file, gives each point its read order as FOV_20x, then calls
 * AssignBinValues. Reading Dict ranks each coordinate's x and y among the distinct values, stores
 * the ranks as col and row, and indexes the coordinates by them. Add clears that index so the next
 * read rebuilds it. AssignBinValues walks the index in 2 x 2 blocks to set FOV_10x, and ToText
 * writes the result as a tab-separated table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using FIVE.Geometry;
using static FIVE.sCoordinateSet;
using Microsoft;

namespace FIVE
{
    public class sCoordinateSet : IEnumerable<sCoordinate>
    {
        public List<sCoordinate> List;
        private Dictionary<Point, sCoordinate> _Dict;
        /// <summary>
        /// Built on first read and cached until Add. The list must not be empty, since Min and Max
        /// throw on an empty sequence. Coordinates that share both rank values share one key, and
        /// the last one wins.
        /// </summary>
        public Dictionary<Point, sCoordinate> Dict
        {
            get
            {
                if (_Dict == null)
                {
                    minX = (int)List.Min(c => c.x);
                    maxX = (int)List.Max(c => c.x);

                    minY = (int)List.Min(c => c.y);
                    maxY = (int)List.Max(c => c.y);

                    var colsSorted = new SortedSet<float>();
                    var rowsSorted = new SortedSet<float>();
                    foreach (var item in this)
                    {
                        colsSorted.Add(item.x);
                        rowsSorted.Add(item.y);
                    }
                    var colsArray = new float[colsSorted.Count];
                    colsSorted.CopyTo(colsArray);


                    var rowsArray = new float[rowsSorted.Count];
                    rowsSorted.CopyTo(rowsArray);











                    // maxC and maxR hold the number of distinct values, one past the highest
                    // index: x values -1, 0, 1 give columns 0 to 2 and maxC 3.
                    minC = 0;
                    maxC = colsArray.Length;
                    minR = 0;
                    maxR = rowsArray.Length;

                    _Dict = new Dictionary<Point, sCoordinate>(List.Count);

                    foreach (var item in this)
                    {
                        // Each value is present in its sorted array, so BinarySearch returns its
                        // exact rank.
                        item.row = Array.BinarySearch(rowsArray, item.y);
                        item.col = Array.BinarySearch(colsArray, item.x);

                        _Dict[new Point(item.row, item.col)] = item;
                    }
                }

                return _Dict;
            }
        }


        
        public float minX, maxX; 
        public float minY, maxY;

        public int minC, maxC;
        public int minR, maxR;
       
        public sCoordinateSet(int size = 0)
        {
            List = new List<sCoordinate>(size);
        }
        /// <summary>
        /// Clears the index so the next Dict read re-ranks everything; adding to List directly
        /// skips this step.
        /// </summary>
        public void Add(sCoordinate Cor)
        {
            _Dict = null;
            List.Add(Cor);
        }

        /// <summary>
        /// Builds a Size x Size grid centred on zero in snake order. Even rows run left to right
        /// and odd rows run right to left. For Size 3, Margin is 1, row 0 has x values -1,0,1 and
        /// row 1 has x values 1,0,-1.
        /// </summary>
        public static sCoordinateSet CreateGrid(int Size)
        {
            sCoordinateSet Solution = new sCoordinateSet(Size);

            int Margin = (int)(Size / 2);
            int Ind = 0;
            for (int i = 0; i<Size; i++)
            {
                int YValue = i - Margin;
                bool hey = i % 2 == 0;
                var Row = new sCoordinate[Size];
                for (int j = 0; j < Size; j++)
                {
                    Row[j] = new sCoordinate()
                    { 
                        FOV_20x = Ind++,
                        FOV_10x = -1,
                        x = hey? Margin - (Size - 1 - j) : Margin - j, 
                        y = YValue
                    };
                }

                Solution.List.AddRange(Row);
            }

            return Solution;
        }
        /// <summary>
        /// Numbers 2 x 2 blocks of (row, col) cells, reversing direction each row pair, and spends
        /// no number on a block without coordinates. On a 3 x 3 grid, rows 0-1 step through column
        /// starts -2, 0, 2, 4, giving FOV 0 to columns 0-1 and FOV 1 to column 2. Rows 2-3 step 4,
        /// 2, 0, -2, giving FOV 2 to column 2 and FOV 3 to columns 0-1.
        /// </summary>
        void AssignBinValues()
        {
            var SmallDict = Dict;
            int FOV = 0;
            for (int rowI = minR; rowI<=maxR; rowI += 2)
            {
                int nextStep = 2;
                // The column range starts one block before column 0 and reaches the last column,
                // so every column falls in a block. Blocks outside the grid simply find no
                // coordinates.
                int startStep = minC - 2, endStep = maxC + 1 - (maxC - minC + 1) % 2;
                double rowPair= (rowI - minR) * 0.5;
                // rowPair counts row pairs, so the direction flips every pair. Pair 0 runs up the
                // columns and pair 1 runs down.
                bool isEvenL = Math.Abs(rowPair % 2) == 0;
                int startCol = isEvenL ? startStep : endStep;
                int endcol = isEvenL ? endStep : startStep;
                int distance = isEvenL ? nextStep : -nextStep;
                for (int colJ=startCol; colJ != endcol + distance; colJ += distance)
                {
                    var FOVPoints = new Point[] { new Point(rowI, colJ), new Point(rowI, colJ + 1), new Point(rowI + 1, colJ), new Point(rowI + 1, colJ + 1) };
                    int count20xPoints = 0;
                    foreach (var point in FOVPoints)
                    {
                        if (SmallDict.TryGetValue(point, out sCoordinate c20x))
                        {
                            c20x.FOV_10x = FOV;
                            count20xPoints++;
                        }
                    }
                    if (count20xPoints > 0) FOV++;
                }
            }
        }


        /// <summary>
        /// Treats the list as a square of side floor(sqrt(Count)) in row order and gives each pair
        /// of neighbouring columns one number. With 16 coordinates, row 0 gets 0, 0, 1, 1, row 1
        /// gets 3, 3, 2, 2 and row 2 gets 4, 4, 5, 5.
        /// </summary>
        public static void AssignBinValues2(List<sCoordinate> coordinates)
        {
            int DesiredFOV = (int)Math.Sqrt(coordinates.Count);
            for (int i = 0; i < coordinates.Count; i++)
            {
                int row = i / DesiredFOV;
                int col = i % DesiredFOV;
                if (row % 2 == 0)
                {
                    coordinates[i].FOV_10x = row * (DesiredFOV / 2) + col / 2; // even rows would be left to right
                }
                else
                    coordinates[i].FOV_10x = (row + 1) * (DesiredFOV / 2) - col / 2 - 1;  // off numbered rows would be right to left
            }
        }







        /// <summary>
        /// Upper-cases the text, removes spaces and CRLF pairs, then splits on '&lt;POINT' and
        /// '/&gt;'. A chunk starting with X is split on double quotes, taking the first quoted
        /// value as x and the second as y. For &lt;Point X="1.5" Y="-2" /&gt; the chunk
        /// X="1.5"Y="-2" gives x 1.5 and y -2, so X must come before Y.
        /// </summary>
        public static sCoordinateSet Load(string XMLPath)
        {
            sCoordinateSet Solution = new sCoordinateSet(0);

            string Text = File.ReadAllText(XMLPath).ToUpper().Trim().Replace("\r\n", "").Replace(" ", "");
            string[] DividePoints = Text.Split(new string[] {"<POINT","/>"}, StringSplitOptions.RemoveEmptyEntries);
            int Counter20x = 0;
            sCoordinate cor;
            for (int i=0;i<DividePoints.Length;i++)
            {
                if (DividePoints[i].StartsWith("X"))
                {
                    var array = DividePoints[i].Split('\"');
                    cor = new sCoordinate()
                    { FOV_20x = Counter20x++,
                      x = float.Parse(array[1], CultureInfo.InvariantCulture), y = float.Parse(array[3], CultureInfo.InvariantCulture) };
                    Solution.Add(cor);
                }
            }
            Solution.AssignBinValues();
            return Solution;
        }
       
        /// <summary>
        /// Numbers are written in the current culture's format, and row and col stay 0 until Dict
        /// has been read.
        /// </summary>
        public string ToText()
        { 
            var all = new StringBuilder(); 
            
            all.Append('x').Append('\t').Append('y').Append('\t').Append("row").Append('\t').Append("col").Append('\t').Append("FOV 20x").Append('\t').Append("FOV 10x").Append("\r\n");
            foreach (var c in this)
                all.Append(c.x).Append('\t').Append(c.y).Append('\t').Append(c.row).Append('\t').Append(c.col).Append('\t').Append(c.FOV_20x).Append('\t').Append(c.FOV_10x).Append("\r\n");
            
            return all.ToString();
        }
        #region enumerators

        public IEnumerator<sCoordinate> GetEnumerator()
        {
            return this.List.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.List.GetEnumerator();
        }
        #endregion
    }

    /// <summary>
    /// row and col are set only when the owning set builds Dict. FOV_10x is -1 from CreateGrid
    /// until a binning pass sets it.
    /// </summary>
    public class sCoordinate
    {
        public int row;
        public int col;
        public float x, y;
        public int FOV_20x;
        public int FOV_10x;
        public override string ToString()
        {
            return "(" + x.ToString() + "," + y.ToString() + "," + FOV_10x.ToString() + ")";
        }

    }



}
