/*
 * Maps plate positions to raft IDs and to positions on a raft, using four calibration rafts whose
 * IDs and plate X/Y are known, and saves and loads that calibration as XML. Init or the XML
 * deserializer fills the four corner properties. Every query first finds the point's bilinear
 * parameters inside the corner quadrilateral and interpolates the corners' row and column indices
 * at those parameters. It then maps the edges of the nearest cell back to plate space to get the
 * raft's corners, size and distance to its edges. Save and Load share one in-process reader/writer
 * lock per full path and retry briefly on sharing errors. Load also upgrades three-point files and
 * sets each raft's Parent, so KnownRaft.ReturnRaft can call back into FindRaftID_RR.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;

using FIVE.Geometry;
using System.Xml.Serialization;
using FIVE.ImageCheck;
using FIVE.VelveRia;

namespace FIVE.FOVtoRaftID
{
    public class CalibrationRafts
    {
        [XmlIgnore]
        public bool Dirty = false;

        /// <summary>
        /// One threshold is used for four tests: the Newton residual, the Newton step size, and
        /// both the Jacobian and affine determinants. It is absolute, so it applies in plate units
        /// on one path and in grid-index units on the other.
        /// </summary>
        private const double GridSolveEpsilon = 1e-09;
        /// <summary>
        /// A raft ID has four characters, a letter-digit pair for the row at offset 0 and one for
        /// the column at offset 2. Each pair encodes letterIndex*10+digit, so "B3" is (66-65)*10+3
        /// = 13.
        /// </summary>
        private const int RaftIdPartWidth = 10;
        private const int RaftIdLetterBase = 65;
        private const int RaftIdDigitBase = 48;
        private const int RaftIdLength = 4;
        private const int RaftIdRowOffset = 0;
        private const int RaftIdColumnOffset = 2;
        /// <summary>
        /// This is the total number of tries, counting the first one. Retries sleep 50*attempt ms,
        /// so waits of 50, 100, 150 and 200 ms come before the fifth and final try.
        /// </summary>
        private const int FileAccessAttempts = 5;
        private const int AccessDeniedHResult = -2147024891;
        private const int SharingViolationHResult = -2147024864;
        private const int LockViolationHResult = -2147024863;

        public static bool RecordDebug = false;

        /// <summary>
        /// Each instance has its own generator, and it is used only to make the CalCode.
        /// </summary>
        private Random _Rnd = new Random();

        /// <summary>
        /// An empty value means no code has been made yet. The CalCode getter fills it on first
        /// read.
        /// </summary>
        private string _CalCode = "";

        public CalibrationRafts() { Dirty = false; }


        /// <summary>
        /// The four rafts can be passed in any order. Init sorts them into the four corner roles by
        /// position.
        /// </summary>
        public CalibrationRafts(KnownRaft raftOne, KnownRaft raftTwo,
            KnownRaft raftThree, KnownRaft raftFour)
        {
            Init(raftOne, raftTwo, raftThree, raftFour);
        }



        /// <summary>
        /// Corner roles are decided only by plate position and not by raft ID. The two smallest X
        /// values are the left side, and within each side the smaller Y is "Upper". The
        /// ID-to-position mapping therefore depends on the IDs being consistent with these
        /// positions.
        /// </summary>
        void Init(KnownRaft raftOne, KnownRaft raftTwo,
            KnownRaft raftThree, KnownRaft raftFour)
        {
            double minDist = 0.000001; 
            CalibrationVersion = "4-Point 01";
            string debug = "";
            KnownRaft[] rafts = new KnownRaft[] { raftOne, raftTwo, raftThree, raftFour };
            // This is a selection-style sort by X. Parent is set after the swaps, on the raft that
            // stays at index i, so all four get a Parent.
            for (int i = 0; i < rafts.Length; i++)
            {
                for (int j = i+1;  j < rafts.Length; j++)
                {
                    if (rafts[j].X < rafts[i].X)
                    {
                        KnownRaft temp = rafts[j];
                        rafts[j] = rafts[i];
                        rafts[i] = temp;

                        debug += "ReOr ";
                    }
                }
                rafts[i].Parent = this;
            }

            ///// Made Assumption that:
            //a) this will get us the left side since order just done above
            if (rafts[0].Y < rafts[1].Y)
            {
                debug += "01a ";
                UpperLeft = rafts[0];
                LowerLeft = rafts[1];
            } else
            {
                debug += "01b ";
                UpperLeft = rafts[1];
                LowerLeft = rafts[0];
            }

            if (rafts[2].Y < rafts[3].Y)
            {
                debug += "23a ";
                UpperRight = rafts[2];
                LowerRight = rafts[3];
            }
            else
            {
                debug += "23b ";
                UpperRight = rafts[3];
                LowerRight = rafts[2];
            }

            // If both rafts on a side share the same X, UpperLeft or UpperRight is moved by 1e-6
            // in place. The caller's KnownRaft object is changed by this.
            if (UpperLeft.X == LowerLeft.X) {debug += "LeftFF "; UpperLeft.X += minDist; }
            if (UpperRight.X == LowerRight.X) { debug += "RightFF "; UpperRight.X += minDist; }

        }

        /// <summary>
        /// The list must hold at least four rafts, and only the first four are used. A shorter list
        /// throws on indexing.
        /// </summary>
        public CalibrationRafts(List<KnownRaft> knownRafts)
        {
            Init(knownRafts[0], knownRafts[1], knownRafts[2], knownRafts[3]);
        }

        /// <summary>
        /// These four corner properties, together with DateCalibrated, Well and CalibrationVersion,
        /// are what XmlSerializer writes and reads. Members marked XmlIgnore are not stored.
        /// </summary>
        public KnownRaft LowerLeft { get; set; }
        public KnownRaft UpperLeft { get; set; }
        public KnownRaft UpperRight { get; set; }
        public KnownRaft LowerRight { get; set; }


        public DateTime DateCalibrated { get; set; }

        public string Well { get; set; }


        Dictionary<string, KnownRaft> _KnownRaftSet;

        /// <summary>
        /// The dictionary is built once from KnownRafts on first read and then kept. Two rafts with
        /// the same RaftID make Dictionary.Add throw here.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, KnownRaft> KnownRaftSet
        {
            get
            {
                if (_KnownRaftSet == null)
                {
                    _KnownRaftSet = new Dictionary<string, KnownRaft>();
                    foreach (KnownRaft kR in KnownRafts)
                    {
                        _KnownRaftSet.Add(kR.RaftID, kR);
                    }
                }
                return _KnownRaftSet;
            }
        }
        List<KnownRaft> _KnownRafts;
        /// <summary>
        /// The list is cached on first read. If it is read before LowerLeft and LowerRight are set,
        /// it stays empty and Calibrated stays false. Otherwise the order is LL, UL, UR, LR.
        /// </summary>
        [XmlIgnore]
        public List<KnownRaft> KnownRafts
        {
            get
            {
                if (_KnownRafts == null)
                {
                    if (this.LowerLeft != null && this.LowerRight != null)
                    {
                        _KnownRafts = new List<KnownRaft>(4) { LowerLeft, UpperLeft, UpperRight, LowerRight };
                    }
                    else
                    {
                        _KnownRafts = new List<KnownRaft>(4);
                    }
                }

                return _KnownRafts;
            }
        }

        /// <summary>
        /// IDs that are not among the known rafts are skipped. Each matched raft gets its Parent
        /// reattached to this instance before being returned.
        /// </summary>
        public IEnumerable<KnownRaft> KnownRaftsContained(IEnumerable<string> RaftIDs)
        {
            List<KnownRaft> knownRafts = new List<KnownRaft>();
            foreach (string raftID in RaftIDs)
            {
                if (KnownRaftSet.ContainsKey(raftID))
                {
                    knownRafts.Add(KnownRaftSet[raftID]);
                    KnownRaftSet[raftID].Parent = this;
                }
            }
            return knownRafts;
        }

        public ReturnRaft FindRaftID_RR(XDCE_Image xI, string RaftID)
        {
            // ImageCheck_Point turns the image and raft ID into plate micron coordinates. The
            // lookup then runs on those coordinates.
            ImageCheck_Point imgPoint = ImageCheck_Point.FromImage(xI, RaftID);
            return FindRaftID_RR(imgPoint.Plate_Xum, imgPoint.Plate_Yum);
        }

        /// <summary>
        /// The RaftID is built from the absolute grid index of the nearest cell, not the offsets
        /// relative to UpperLeft. XOnRaft and YOnRaft are distances from that cell's left and top
        /// edges.
        /// </summary>
        public ReturnRaft FindRaftID_RR(double fullX, double fullY)
        {
            UnknownRaft unknownRaft = new UnknownRaft(fullX, fullY);
            RaftPointSolution solved = SolveRaftAtPoint(fullX, fullY);
            RaftGeometry geometry = solved.Geometry;

            return new ReturnRaft(unknownRaft)
            {
                XOnRaft = geometry.XOnRaft,
                YOnRaft = geometry.YOnRaft,
                MinDistToEdge = geometry.MinDistToEdge,
                RaftCorners = geometry.Corners,
                RaftID = GetRaftIDFromAbsoluteIndices(solved.Grid.Index.Row, solved.Grid.Index.Column)
            };
        }

        /// <summary>
        /// For IDs that are empty, whitespace, not four characters long, or not letter-digit at
        /// this offset, the result is 0 rather than an error.
        /// </summary>
        public static int GetRow_FromRaftID(String RaftID)
        {
            return ParseRaftIndexPartOrDefault(RaftID, RaftIdRowOffset);
        }

        public static int GetCol_FromRaftID(String RaftID)
        {
            return ParseRaftIndexPartOrDefault(RaftID, RaftIdColumnOffset);
        }

        /// <summary>
        /// FindRow and FindCol give offsets relative to UpperLeft, with the axes turned to match
        /// how the grid lies (see GetRelativeOffsetsFromAbsoluteIndices). They do not give the
        /// absolute index encoded in the raft ID.
        /// </summary>
        public int FindRow(double x, double y)
        {
            RaftGridSolution solved = SolveGridPoint(x, y);
            return GetRelativeOffsetsFromAbsoluteIndices(solved.Index.Row, solved.Index.Column).Row;
        }

        public int FindCol(double x, double y)
        {
            RaftGridSolution solved = SolveGridPoint(x, y);
            return GetRelativeOffsetsFromAbsoluteIndices(solved.Index.Row, solved.Index.Column).Column;
        }

        public double FindXOnRaft(double x, double y)
        {
            return SolveRaftAtPoint(x, y).Geometry.XOnRaft;
        }

        public double FindYOnRaft(double x, double y)
        {
            return SolveRaftAtPoint(x, y).Geometry.YOnRaft;
        }

        /// <summary>
        /// The value comes from RaftGeometry.XDist, which BuildRaftGeometryForSolvedCell fills with
        /// the averaged cell width, so this returns the raft width. FindYDist likewise returns the
        /// height.
        /// </summary>
        public double FindXDist(double x, double y)
        {
            return SolveRaftAtPoint(x, y).Geometry.XDist;
        }

        public double FindYDist(double x, double y)
        {
            return SolveRaftAtPoint(x, y).Geometry.YDist;
        }

        public double FindMinDistToEdge(double x, double y)
        {
            return SolveRaftAtPoint(x, y).Geometry.MinDistToEdge;
        }

        /// <summary>
        /// First the point is located by bilinear parameters, with s running UpperLeft to
        /// UpperRight and t running UpperLeft to LowerLeft. Those same s and t then blend the
        /// corners' row and column indices. This gives a fractional grid coordinate, plus the
        /// integer index that GridCoordinate.NearestIndex picks for it.
        /// </summary>
        private RaftGridSolution SolveGridPoint(double x, double y)
        {
            TrySolveBilinearParameters(
                x,
                y,
                UpperLeft.X,
                UpperLeft.Y,
                UpperRight.X,
                UpperRight.Y,
                LowerLeft.X,
                LowerLeft.Y,
                LowerRight.X,
                LowerRight.Y,
                out double s,
                out double t);

            double row = InterpolateBilinear(
                s,
                t,
                GetRow_FromRaftID(UpperLeft.RaftID),
                GetRow_FromRaftID(UpperRight.RaftID),
                GetRow_FromRaftID(LowerLeft.RaftID),
                GetRow_FromRaftID(LowerRight.RaftID));
            double col = InterpolateBilinear(
                s,
                t,
                GetCol_FromRaftID(UpperLeft.RaftID),
                GetCol_FromRaftID(UpperRight.RaftID),
                GetCol_FromRaftID(LowerLeft.RaftID),
                GetCol_FromRaftID(LowerRight.RaftID));

            GridCoordinate coordinate = new GridCoordinate(row, col);
            return new RaftGridSolution(coordinate, coordinate.NearestIndex());
        }

        private RaftPointSolution SolveRaftAtPoint(double x, double y)
        {
            RaftGridSolution solved = SolveGridPoint(x, y);
            RaftGeometry geometry = BuildRaftGeometryForSolvedCell(solved);
            return new RaftPointSolution(solved, geometry);
        }

        /// <summary>
        /// The cell's edges lie half an index on either side of its integer index. Each edge corner
        /// is mapped back to plate space, so a non-rectangular calibration gives a skewed
        /// quadrilateral. Example: coordinate (13.3, 27.8) with index (13, 28) and a 500×500 cell
        /// gives rowFraction 0.8 and columnFraction 0.3, so xDistance 150 and yDistance 400. The
        /// edge distances are then 400, 350, 100 and 150, and the minimum is 100.
        /// </summary>
        private RaftGeometry BuildRaftGeometryForSolvedCell(RaftGridSolution solved)
        {
            double lowerRow = solved.Index.Row - 0.5;
            double upperRow = solved.Index.Row + 0.5;
            double leftColumn = solved.Index.Column - 0.5;
            double rightColumn = solved.Index.Column + 0.5;

            PointD topLeft = PointFromGridCoordinate(lowerRow, leftColumn);
            PointD topRight = PointFromGridCoordinate(lowerRow, rightColumn);
            PointD bottomRight = PointFromGridCoordinate(upperRow, rightColumn);
            PointD bottomLeft = PointFromGridCoordinate(upperRow, leftColumn);

            // Width and height average the two opposite edges, so a trapezoid-shaped cell gets one
            // mean size per axis.
            double widthMicrons = (topLeft.DistanceTo(topRight) + bottomLeft.DistanceTo(bottomRight)) / 2.0;
            double heightMicrons = (topLeft.DistanceTo(bottomLeft) + topRight.DistanceTo(bottomRight)) / 2.0;

            double columnFraction = solved.Coordinate.Column - leftColumn;
            double rowFraction = solved.Coordinate.Row - lowerRow;
            double xDistance = columnFraction * widthMicrons;
            double yDistance = rowFraction * heightMicrons;
            // The four terms are the distances to the top, right, bottom and left edges. Abs keeps
            // the value positive if the point lies just outside the cell.
            double minDistanceToEdge = new[]
            {
                Math.Abs(yDistance),
                Math.Abs(widthMicrons - xDistance),
                Math.Abs(heightMicrons - yDistance),
                Math.Abs(xDistance)
            }.Min();

            // The argument order fills XOnRaft and YOnRaft with the distances, and XDist and YDist
            // with the cell width and height. Corners go clockwise from top-left.
            return new RaftGeometry(
                xDistance,
                yDistance,
                widthMicrons,
                heightMicrons,
                minDistanceToEdge,
                new List<Tuple<double, double>>
                {
                    new Tuple<double, double>(topLeft.X, topLeft.Y),
                    new Tuple<double, double>(topRight.X, topRight.Y),
                    new Tuple<double, double>(bottomRight.X, bottomRight.Y),
                    new Tuple<double, double>(bottomLeft.X, bottomLeft.Y)
                });
        }

        /// <summary>
        /// This inverts SolveGridPoint. The corners' (row, col) indices are treated as the
        /// quadrilateral to solve in, and the resulting s and t then blend the corners' plate X and
        /// Y. If the corner IDs are degenerate in index space, s and t come back as 0 and the
        /// result is UpperLeft's position.
        /// </summary>
        private PointD PointFromGridCoordinate(double row, double col)
        {
            TrySolveBilinearParameters(
                row,
                col,
                GetRow_FromRaftID(UpperLeft.RaftID),
                GetCol_FromRaftID(UpperLeft.RaftID),
                GetRow_FromRaftID(UpperRight.RaftID),
                GetCol_FromRaftID(UpperRight.RaftID),
                GetRow_FromRaftID(LowerLeft.RaftID),
                GetCol_FromRaftID(LowerLeft.RaftID),
                GetRow_FromRaftID(LowerRight.RaftID),
                GetCol_FromRaftID(LowerRight.RaftID),
                out double s,
                out double t);

            double x = InterpolateBilinear(
                s,
                t,
                UpperLeft.X,
                UpperRight.X,
                LowerLeft.X,
                LowerRight.X);
            double y = InterpolateBilinear(
                s,
                t,
                UpperLeft.Y,
                UpperRight.Y,
                LowerLeft.Y,
                LowerRight.Y);
            return new PointD(x, y);
        }

        /// <summary>
        /// The bilinear map is P(s,t) = P00 + s·(P10−P00) + t·(P01−P00) + s·t·curve, where curve =
        /// P11−P10−P01+P00. The affine solution from the first three corners is the starting guess,
        /// which is exact when the four corners form a parallelogram (curve = 0). Up to eight
        /// Newton steps then refine it.
        /// </summary>
        private static bool TrySolveBilinearParameters(
            double x,
            double y,
            double x00,
            double y00,
            double x10,
            double y10,
            double x01,
            double y01,
            double x11,
            double y11,
            out double s,
            out double t)
        {
            // When P00, P10 and P01 are nearly collinear there is no usable start. s and t are
            // then set to 0, so later interpolations give the P00 corner value.
            if (!TrySolveAffineParameters(
                x,
                y,
                x00,
                y00,
                x10,
                y10,
                x01,
                y01,
                out s,
                out t))
            {
                s = 0;
                t = 0;
                return false;
            }

            double baseX10 = x10 - x00;
            double baseY10 = y10 - y00;
            double baseX01 = x01 - x00;
            double baseY01 = y01 - y00;
            double curveX = x11 - x10 - x01 + x00;
            double curveY = y11 - y10 - y01 + y00;

            for (int iteration = 0; iteration < 8; iteration++)
            {
                // These are the Jacobian columns of P(s,t): ∂P/∂s = base10 + curve·t and ∂P/∂t =
                // base01 + curve·s.
                double derivativeSX = Math.FusedMultiplyAdd(curveX, t, baseX10);
                double derivativeSY = Math.FusedMultiplyAdd(curveY, t, baseY10);
                double derivativeTX = Math.FusedMultiplyAdd(curveX, s, baseX01);
                double derivativeTY = Math.FusedMultiplyAdd(curveY, s, baseY01);

                // This is the same P(s,t) written as P00 + t·base01 + s·∂P/∂s, computed with fused
                // multiply-adds.
                double predictedX = Math.FusedMultiplyAdd(
                    s,
                    derivativeSX,
                    Math.FusedMultiplyAdd(baseX01, t, x00));
                double predictedY = Math.FusedMultiplyAdd(
                    s,
                    derivativeSY,
                    Math.FusedMultiplyAdd(baseY01, t, y00));

                double errorX = predictedX - x;
                double errorY = predictedY - y;
                if (Math.Abs(errorX) + Math.Abs(errorY) < GridSolveEpsilon)
                {
                    return true;
                }

                // A near-singular Jacobian ends the refinement early and keeps the current s and t
                // instead of dividing by about zero.
                double determinant = Math.FusedMultiplyAdd(
                    derivativeSX,
                    derivativeTY,
                    -(derivativeTX * derivativeSY));
                if (Math.Abs(determinant) < GridSolveEpsilon)
                {
                    break;
                }

                double reciprocalDeterminant = 1.0 / determinant;
                // Cramer's rule solves J·Δ = error. Subtracting Δ is the Newton update toward the
                // target point.
                double deltaS = Math.FusedMultiplyAdd(
                    errorX,
                    derivativeTY,
                    -(derivativeTX * errorY)) * reciprocalDeterminant;
                double deltaT = Math.FusedMultiplyAdd(
                    derivativeSX,
                    errorY,
                    -(errorX * derivativeSY)) * reciprocalDeterminant;

                s -= deltaS;
                t -= deltaT;
                if (Math.Abs(deltaS) + Math.Abs(deltaT) < GridSolveEpsilon)
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Cramer's rule inverts the parallelogram spanned from P00. Example: P00 (0,0), P10
        /// (10,0), P01 (0,20) and point (5,10) give det = 200, s = (5·20−0·10)/200 = 0.5 and t =
        /// (10·10−5·0)/200 = 0.5.
        /// </summary>
        private static bool TrySolveAffineParameters(
            double x,
            double y,
            double x00,
            double y00,
            double x10,
            double y10,
            double x01,
            double y01,
            out double s,
            out double t)
        {
            double x10Delta = x10 - x00;
            double y10Delta = y10 - y00;
            double x01Delta = x01 - x00;
            double y01Delta = y01 - y00;
            double determinant = Math.FusedMultiplyAdd(
                x10Delta,
                y01Delta,
                -(x01Delta * y10Delta));
            if (Math.Abs(determinant) < GridSolveEpsilon)
            {
                s = 0;
                t = 0;
                return false;
            }

            double reciprocalDeterminant = 1.0 / determinant;
            double xDelta = x - x00;
            double yDelta = y - y00;
            s = Math.FusedMultiplyAdd(
                xDelta,
                y01Delta,
                -(x01Delta * yDelta)) * reciprocalDeterminant;
            t = Math.FusedMultiplyAdd(
                x10Delta,
                yDelta,
                -(xDelta * y10Delta)) * reciprocalDeterminant;
            return true;
        }

        /// <summary>
        /// The result is v00 + a·s + b·t + c·s·t. Example: corners 0, 10, 20 and 40 at s = t = 0.5
        /// give a = 10, b = 20, c = 10, so 0.5·(5+10) + (10+0) = 17.5.
        /// </summary>
        private static double InterpolateBilinear(
            double s,
            double t,
            double v00,
            double v10,
            double v01,
            double v11)
        {
            double a = v10 - v00;
            double b = v01 - v00;
            double c = v11 - v10 - v01 + v00;
            return Math.FusedMultiplyAdd(s, Math.FusedMultiplyAdd(c, t, a), Math.FusedMultiplyAdd(b, t, v00));
        }

        private string GetRaftIDFromAbsoluteIndices(int row, int col)
        {
            return FormatRaftIndexPart(row) + FormatRaftIndexPart(col);
        }

        /// <summary>
        /// Lowercase letters are accepted because of ToUpperInvariant. Any part that fails
        /// validation counts as index 0, which cannot be told apart from a real "A0".
        /// </summary>
        private static int ParseRaftIndexPartOrDefault(String raftId, int offset)
        {
            if (String.IsNullOrWhiteSpace(raftId) || raftId.Length != RaftIdLength)
            {
                return 0;
            }

            char letter = char.ToUpperInvariant(raftId[offset]);
            char digit = raftId[offset + 1];
            if (letter < 'A' || letter > 'Z' || digit < '0' || digit > '9')
            {
                return 0;
            }

            return (letter - RaftIdLetterBase) * RaftIdPartWidth + (digit - RaftIdDigitBase);
        }

        /// <summary>
        /// This is the inverse of ParseRaftIndexPartOrDefault for a single pair. Example: 13 gives
        /// 'B' (13/10+65) and '3' (13%10+48).
        /// </summary>
        private static string FormatRaftIndexPart(int value)
        {
            char letter = (char)(value / RaftIdPartWidth + RaftIdLetterBase);
            char digit = (char)(value % RaftIdPartWidth + RaftIdDigitBase);
            return letter.ToString() + digit;
        }

        /// <summary>
        /// Comparing the UpperLeft corner's row with UpperRight's and LowerLeft's shows how the
        /// grid lies on the plate. If the row changes along the top edge, the grid is turned a
        /// quarter turn and the axes swap with a sign. Otherwise the signs depend on whether rows
        /// rise or fall going down. Example: UL row 0 and column 10, UR row 0, LL row 5, absolute
        /// (3, 12) falls to the third case and gives (3, 2).
        /// </summary>
        private (int Row, int Column) GetRelativeOffsetsFromAbsoluteIndices(int row, int col)
        {
            int UpperRow = GetRow_FromRaftID(UpperLeft.RaftID);
            int RightRow = GetRow_FromRaftID(UpperRight.RaftID);
            int LeftRow = GetRow_FromRaftID(LowerLeft.RaftID);
            int BaseCol = GetCol_FromRaftID(UpperLeft.RaftID);

            if (UpperRow < RightRow)
            {
                return (BaseCol - col, row - UpperRow);
            }

            if (UpperRow > RightRow)
            {
                return (col - BaseCol, UpperRow - row);
            }

            if (UpperRow < LeftRow)
            {
                return (row - UpperRow, col - BaseCol);
            }

            return (UpperRow - row, BaseCol - col);
        }




        /// <summary>
        /// The missing lower-right raft completes a parallelogram, LR = LL + (UR − UL). Example: LL
        /// (0,1000), UL (0,0) and UR (2000,0) give (2000,1000). Each ID must have at least four
        /// characters.
        /// </summary>
        public static KnownRaft ExtrapolateFourthRaft(KnownRaft ll, KnownRaft ul, KnownRaft ur)
        {
            //RaftID is made up of two letter/numeric pairs
            int Row_ul = GetRow_FromRaftID(ul.RaftID);
            int Row_ur = GetRow_FromRaftID(ur.RaftID);

            string LR_RaftID;

            // The ID takes one letter-digit pair from ur and the other from ll. Which pair comes
            // from which raft depends on whether the top edge crosses rows or columns. Example: ll
            // "C0A5" and ur "A0B5" on the same row give "C0B5".
            if (Row_ul != Row_ur)
            {
                // Same Column - vertical
                LR_RaftID = ur.RaftID[0].ToString() +
                    ur.RaftID[1].ToString() +
                    ll.RaftID[2].ToString() +
                    ll.RaftID[3].ToString();
            }
            else
            {
                // Same Row - horizontal
                LR_RaftID = ll.RaftID[0].ToString() +
                    ll.RaftID[1].ToString() +
                    ur.RaftID[2].ToString() +
                    ur.RaftID[3].ToString();
            }

            
            double xRef = ll.X;
            double yRef = ll.Y;
            double xUL = ul.X;
            double yUL = ul.Y;
            double xUR = ur.X;
            double yUR = ur.Y;

            double xLR = xRef + xUR - xUL;
            double yLR = yRef + yUR - yUL;

            return new KnownRaft(LR_RaftID, xLR, yLR);
        }

        public string GetRaftID(int row, int col)
        {
            GridIndex absoluteIndex = GetAbsoluteIndicesFromRelativeOffsets(row, col);
            return GetRaftIDFromAbsoluteIndices(absoluteIndex.Row, absoluteIndex.Column);
        }

        /// <summary>
        /// This is the exact inverse of GetRelativeOffsetsFromAbsoluteIndices. Each branch undoes
        /// the matching branch there, so a round trip returns the starting index.
        /// </summary>
        private GridIndex GetAbsoluteIndicesFromRelativeOffsets(int rowOffset, int colOffset)
        {
            int UpperRow = GetRow_FromRaftID(UpperLeft.RaftID);
            int RightRow = GetRow_FromRaftID(UpperRight.RaftID);
            int LeftRow = GetRow_FromRaftID(LowerLeft.RaftID);
            int BaseCol = GetCol_FromRaftID(UpperLeft.RaftID);

            if (UpperRow < RightRow)
            {
                return new GridIndex(UpperRow + colOffset, BaseCol - rowOffset);
            }

            if (UpperRow > RightRow)
            {
                return new GridIndex(UpperRow - colOffset, BaseCol + rowOffset);
            }

            if (UpperRow < LeftRow)
            {
                return new GridIndex(UpperRow + rowOffset, BaseCol + colOffset);
            }

            return new GridIndex(UpperRow - rowOffset, BaseCol - colOffset);
        }

        public static string CalibrationNamePart = "RaftCalibration";

        public static string CalibrationExtension = "XML";

        /// <summary>
        /// The data is serialized to a uniquely named temporary file next to the target, then moved
        /// over the target while the path's write lock is held. Readers in this process never see a
        /// partly written file. On the last attempt the exception filters fail, so the error
        /// propagates, and Dirty stays unchanged.
        /// </summary>
        public bool Save(string SavePath)
        {
            this.DateCalibrated = DateTime.Now;
            System.Xml.Serialization.XmlSerializer sX
                        = new System.Xml.Serialization.XmlSerializer(typeof(CalibrationRafts));

            // The temporary name is unique for each call, so concurrent saves to the same path
            // never share a temporary file.
            string tempSavePath = SavePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (StreamWriter sW = new StreamWriter(tempSavePath))
                {
                    sX.Serialize(sW, this);
                }

                ReaderWriterLockSlim fileLock = GetCalibrationFileLock(SavePath);
                fileLock.EnterWriteLock();
                try
                {
                    for (int attempt = 1; attempt <= FileAccessAttempts; attempt++)
                    {
                        try
                        {
                            File.Move(tempSavePath, SavePath, true);
                            break;
                        }
                        catch (IOException ex) when (attempt < FileAccessAttempts && IsSharingViolation(ex))
                        {
                            Thread.Sleep(50 * attempt);
                        }
                        catch (UnauthorizedAccessException ex) when (attempt < FileAccessAttempts && ex.HResult == AccessDeniedHResult)
                        {
                            Thread.Sleep(50 * attempt);
                        }
                    }
                }
                finally
                {
                    fileLock.ExitWriteLock();
                }
            }
            finally
            {
                try
                {
                    // After a successful move the temporary file no longer exists, and File.Delete
                    // on a missing file does not throw. This cleanup matters only when
                    // serialization or the move failed.
                    File.Delete(tempSavePath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            this.Dirty = false;
            return true;
        }


        public bool SaveDefault(string FolderPath)
        {
            string savePath = Path.Combine(FolderPath, this.CalibrationFileName);
            return this.Save(savePath);
        }

        public string CalibrationFileName { get { return CalibrationNameConstruct(this.Well); } }

        /// <summary>
        /// A trailing space is trimmed when WellLabel is empty. "" gives "RaftCalibration.XML" and
        /// "B3" gives "RaftCalibration B3.XML".
        /// </summary>
        public static string CalibrationNameConstruct(string WellLabel = "")
        {
            return (CalibrationNamePart + " " + WellLabel).Trim() + "." + CalibrationExtension;
        }

        /// <summary>
        /// A missing file gives null rather than an exception. Other load failures still throw from
        /// Load.
        /// </summary>
        public static CalibrationRafts Load_Assumed(string FolderThatXDCEisIn, string WellLabel = "")
        {
            string LoadPath = Path.Combine(FolderThatXDCEisIn, CalibrationNameConstruct(WellLabel));
            FileInfo fI = new FileInfo(LoadPath);
            if (fI.Exists)
            {
                return Load(LoadPath);
            }

            return null;
        }

        /// <summary>
        /// Keys are full paths, so relative and absolute spellings of one file share a lock. On
        /// Windows the comparison ignores case. Entries are never removed. These are process-local
        /// locks and do not coordinate other processes.
        /// </summary>
        static readonly ConcurrentDictionary<string, ReaderWriterLockSlim> CalibrationFileLocks =
            new ConcurrentDictionary<string, ReaderWriterLockSlim>(
                OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        private static ReaderWriterLockSlim GetCalibrationFileLock(string path)
        {
            string fullPath = Path.GetFullPath(path);
            return CalibrationFileLocks.GetOrAdd(fullPath, _ => new ReaderWriterLockSlim());
        }

        /// <summary>
        /// Sharing and lock violations count as retryable. Some platform-specific HResult values on
        /// macOS and Linux are also accepted.
        /// </summary>
        private static bool IsSharingViolation(IOException exception)
        {
            if (exception.HResult == SharingViolationHResult || exception.HResult == LockViolationHResult)
            {
                return true;
            }

            return (OperatingSystem.IsMacOS() && exception.HResult == 35) ||
                (OperatingSystem.IsLinux() && exception.HResult == 11);
        }

        /// <summary>
        /// The loop has no explicit bound. It ends because at the fifth attempt the filter is false
        /// and the exception escapes. FileShare.Read | FileShare.Delete lets other readers, and a
        /// delete or replace of the file, proceed while it is open.
        /// </summary>
        private static FileStream OpenCalibrationForRead(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Delete);
                }
                catch (IOException exception) when (attempt < FileAccessAttempts && IsSharingViolation(exception))
                {
                    Thread.Sleep(50 * attempt);
                }
            }
        }

        public static CalibrationRafts Load(string LoadPath)
        {
            System.Xml.Serialization.XmlSerializer sX
                        = new System.Xml.Serialization.XmlSerializer(typeof(CalibrationRafts));

            ReaderWriterLockSlim fileLock = GetCalibrationFileLock(LoadPath);
            fileLock.EnterReadLock();
            try
            {
                using (FileStream sX_Read = OpenCalibrationForRead(LoadPath))
                {
                    CalibrationRafts cR_Loaded =
                            (CalibrationRafts)sX.Deserialize(sX_Read);
                    // An older or missing DateCalibrated is raised to a fixed minimum date.
                    if (cR_Loaded.DateCalibrated < new DateTime(2019,8,15))
                    {
                        cR_Loaded.DateCalibrated = new DateTime(2019,8,15);
                    }
                    // A file with no LowerRight but with an UpperLeft is treated as a three-point
                    // calibration. The fourth corner is extrapolated before KnownRafts is first
                    // read, so the cached list includes it.
                    if (cR_Loaded.LowerRight == null && cR_Loaded.UpperLeft != null)
                    {
                        // Upgrading a 3 point file to 4 point
                        cR_Loaded.LowerRight = ExtrapolateFourthRaft(cR_Loaded.LowerLeft, cR_Loaded.UpperLeft, cR_Loaded.UpperRight);
                        cR_Loaded.CalibrationVersion = "3-Point 01";
                    }
                    // Parent is not stored in XML, so it has to be reattached here. Without it
                    // KnownRaft.ReturnRaft stays null.
                    foreach (KnownRaft kR in cR_Loaded.KnownRafts)
                    {
                        kR.Parent = cR_Loaded;
                    }
                    return cR_Loaded;
                }
            }
            finally
            {
                fileLock.ExitReadLock();
            }
        }

        public string CalibrationVersion { get; set; }

        /// <summary>
        /// This is true only when the cached KnownRafts list has four entries, which requires
        /// LowerLeft and LowerRight to have been set before the list was first read.
        /// </summary>
        public bool Calibrated { get { return this.KnownRafts.Count == 4; } }

        [XmlIgnore]
        public string CalCode { get
            {
                if (this._CalCode == "")
                {
                    _CalCode = this._Rnd.Next(100000, 999999).ToString();
                }
                return this._CalCode;
            } }

        /// <summary>
        /// Each raft's cached ReturnRaft is cleared so the next read recomputes it from the current
        /// corners. The code then gains an "s", and runs of five collapse to the next letter: five
        /// shifts turn "123456" into "123456t". If the code was still empty, it becomes "s" and no
        /// random code is made afterwards.
        /// </summary>
        public void CalCodeShift()
        {
            foreach (KnownRaft kR in this.KnownRafts)
            {
                if (kR != null) { kR.ReturnRaft = null; }
            }
            _CalCode = _CalCode + "s";
            _CalCode = _CalCode.Replace("sssss", "t");
            _CalCode = _CalCode.Replace("ttttt", "u");
            _CalCode = _CalCode.Replace("uuuuu", "v");
        }

        /// <summary>
        /// This compares only the row part (characters 0–1). OnSameHorAxis compares only the column
        /// part (2–3). Both need IDs of at least four characters.
        /// </summary>
        public static bool OnSameVertAxis(String raftOne, String raftTwo)
        {
            return (raftOne[0] == raftTwo[0]) && (raftOne[1] == raftTwo[1]);
        }

        public static bool OnSameHorAxis(String raftOne, String raftTwo)
        {
            return (raftOne[2] == raftTwo[2]) && (raftOne[3] == raftTwo[3]);
        }

        private readonly struct RaftGridSolution
        {
            public RaftGridSolution(GridCoordinate coordinate, GridIndex index)
            {
                Coordinate = coordinate;
                Index = index;
            }

            public GridCoordinate Coordinate { get; }
            public GridIndex Index { get; }
        }

        private readonly struct RaftPointSolution
        {
            public RaftPointSolution(RaftGridSolution grid, RaftGeometry geometry)
            {
                Grid = grid;
                Geometry = geometry;
            }

            public RaftGridSolution Grid { get; }
            public RaftGeometry Geometry { get; }
        }

        private readonly struct RaftGeometry
        {
            public RaftGeometry(double xOnRaft, double yOnRaft, double xDist, double yDist,
                double minDistToEdge, List<Tuple<double, double>> corners)
            {
                XOnRaft = xOnRaft;
                YOnRaft = yOnRaft;
                XDist = xDist;
                YDist = yDist;
                MinDistToEdge = minDistToEdge;
                Corners = corners;
            }

            public double XOnRaft { get; }
            public double YOnRaft { get; }
            public double XDist { get; }
            public double YDist { get; }
            public double MinDistToEdge { get; }
            public List<Tuple<double, double>> Corners { get; }
        }

    }

    /// <summary>
    /// The calibration XML stores RaftID, X and Y. Parent, the cached ReturnRaft and DragPoint are
    /// not stored.
    /// </summary>
    public class KnownRaft
    {
        ReturnRaft _ReturnRaft = null;
        public KnownRaft(){}
        public KnownRaft(string RaftID, double x, double y)
        {
            this.RaftID = RaftID;
            this.X = x;
            this.Y = y;
        }
        [XmlIgnore]
        public CalibrationRafts Parent { get; set; }

        public string RaftID { get; set; }
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// The result is computed from Parent at this raft's X/Y on first read and cached. It stays
        /// null while Parent is null. Setting null forces a recompute, as CalCodeShift does.
        /// </summary>
        [XmlIgnore]
        public ReturnRaft ReturnRaft
        {
            get
            {
                if (this._ReturnRaft == null && Parent != null)
                {
                    this._ReturnRaft = Parent.FindRaftID_RR(X, Y);
                }
                return this._ReturnRaft;
            }
            set { this._ReturnRaft = value; }
        }

        [XmlIgnore]
        public object DragPoint { get; set; }

    }

    public class UnknownRaft
    {
        public UnknownRaft(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

}
