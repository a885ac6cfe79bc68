/*
 * Fits a rotated, evenly spaced 100×100 raft grid to the three calibration rafts, then converts
 * image X/Y positions into raft IDs and back. The constructor first lets SetOrientation renumber
 * the calibration points' RowGE and ColGE. It then derives two tilt angles, rotates the known
 * points, and uses their rotated positions to get the row and column pitch and offsets. Find_RR
 * rotates and shifts a query point with those values, rounds it to a grid cell, remaps the cell
 * for the origin corner reported by RaftOriginIsBottomLeft, and encodes it as a four-character ID.
 * ReverseX and ReverseY undo the rotation to give each cell's corners in the input frame.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DORNEVIA.Transforms
{
    public class Transform
    {
        public CalibrationPoints CalRafts
        {
            get;
            set;
        }

        public Transform(CalibrationPoints c)
        {
            CalRafts = c;
            // Must run before the pitch lines below, which read the RowGE and ColGE it overwrites
            // on the three points.
            SetOrientation(c);
            // Theta is the slope angle of the UpperLeft→UpperRight edge, and Phi is the lean of
            // the LowerLeft→UpperLeft edge from vertical; for a grid aligned with the image axes
            // both are 0.
            Theta = Math.Atan(((c.UpperRight.Y) - (c.UpperLeft.Y)) / ((c.UpperRight.X) - (c.UpperLeft.X)));
            Phi = Math.Atan(((c.UpperLeft.X) - (c.LowerLeft.X)) / ((c.LowerLeft.Y) - (c.UpperLeft.Y)));

            // Every known point's XPrime/YPrime must exist before XDist and YDist can be computed.
            foreach (KnownPoint kp in c.KnownPoints)
            {
                kp.Setup_XYPrime(Phi, Theta);
            }

            // Pitch per column and per row. Example: UpperLeft XPrime 1000 at ColGE 5 and
            // UpperRight XPrime 5500 at ColGE 14 give XDist = 4500/9 = 500. If the two points
            // share a column, the double division gives infinity or NaN instead of throwing.
            XDist = Math.Abs(((c.UpperLeft.XPrime) - (c.UpperRight.XPrime)) / ((c.UpperLeft.ColGE) - (c.UpperRight.ColGE)));
            YDist = Math.Abs(((c.LowerLeft.YPrime) - (c.UpperLeft.YPrime)) / ((c.UpperLeft.RowGE) - (c.LowerLeft.RowGE)));
            // Offset that moves grid column 1 to zero: with the numbers above, XShift = 1000 −
            // 500·4 = −1000, so Find_RR maps XPrime 1000 back to column 5.
            XShift = (c.UpperLeft.XPrime) - ((XDist) * ((c.UpperLeft.ColGE) - 1));
            YShift = (c.UpperLeft.YPrime) - ((YDist) * ((c.UpperLeft.RowGE) - 1));
        }

        public double Theta
        {
            get;
            set;
        }

        public double Phi
        {
            get;
            set;
        }

        public double XDist
        {
            get;
            set;
        }

        public double YDist
        {
            get;
            set;
        }

        public double XShift
        {
            get;
            set;
        }

        public double YShift
        {
            get;
            set;
        }

        /// <summary>
        /// One "Name: value" line per fitted parameter, with numbers formatted in the current
        /// culture.
        /// </summary>
        public string GetTransform_Metrics()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Theta: " + Theta);
            sb.AppendLine("Phi: " + Phi);
            sb.AppendLine("XDist: " + XDist);
            sb.AppendLine("YDist: " + YDist);
            sb.AppendLine("XShift: " + XShift);
            sb.AppendLine("YShift: " + YShift);

            return sb.ToString();
        }

        public string FindRaftID(double X, double Y)
        {
            UnknownPoint u = new UnknownPoint(X, Y);

            return Find_ID(u);
        }

        public string Find_ID(UnknownPoint u)
        {
            return Find_RR(u).RaftID;
        }

        public ReturnPoint FindRaftID_RR(double X, double Y)
        {
            UnknownPoint u = new UnknownPoint(X, Y);
            return Find_RR(u);
        }

        /// <summary>
        /// The ul variables hold the UpperRight ID's row and column. If UpperRight shares a row or
        /// column with LowerLeft, no case matches and both outputs stay true. Example: LowerLeft
        /// "A0A0" and UpperRight "B5B5" give rows and columns 1 and 16, so the origin is
        /// bottom-left.
        /// </summary>
        public static void RaftOriginIsBottomLeft(CalibrationPoints c, out bool isBottom, out bool isLeft)
        {
            int llrow = (c.LowerLeft.ID[2] - 65) * 10 + (c.LowerLeft.ID[3] - 48) + 1;
            int llcol = (c.LowerLeft.ID[0] - 65) * 10 + c.LowerLeft.ID[1] - 48 + 1;

            int ulrow = (c.UpperRight.ID[2] - 65) * 10 + (c.UpperRight.ID[3] - 48) + 1;
            int ulcol = (c.UpperRight.ID[0] - 65) * 10 + c.UpperRight.ID[1] - 48 + 1;


            isBottom = true;
            isLeft = true;

            if (ulcol > llcol && ulrow > llrow)
            {
                isLeft = true;
                isBottom = true;
            }
            if (ulcol < llcol && ulrow > llrow)
            {
                isLeft = true;
                isBottom = false;
            }
            if (ulcol < llcol && ulrow < llrow)
            {
                isLeft = false;
                isBottom = false;
            }
            if (ulcol > llcol && ulrow < llrow)
            {
                isLeft = false;
                isBottom = true;
            }
        }

        /// <summary>
        /// urrow/urcol hold UpperLeft's indexes and ulrow/ulcol hold UpperRight's. The case is
        /// chosen by where UpperRight lies relative to LowerLeft. Each case rewrites the three
        /// points' RowGE/ColGE from the ID indexes: directly, swapped between row and column,
        /// mirrored through 101 − n, or both. When no case matches, the points keep their ID-based
        /// getter values.
        /// </summary>
        public static void SetOrientation(CalibrationPoints c)
        {
            int llrow = (c.LowerLeft.ID[2] - 65) * 10 + (c.LowerLeft.ID[3] - 48) + 1;
            int llcol = (c.LowerLeft.ID[0] - 65) * 10 + c.LowerLeft.ID[1] - 48 + 1;

            int urrow = (c.UpperLeft.ID[2] - 65) * 10 + (c.UpperLeft.ID[3] - 48) + 1;
            int urcol = (c.UpperLeft.ID[0] - 65) * 10 + c.UpperLeft.ID[1] - 48 + 1;

            int ulrow = (c.UpperRight.ID[2] - 65) * 10 + (c.UpperRight.ID[3] - 48) + 1;
            int ulcol = (c.UpperRight.ID[0] - 65) * 10 + c.UpperRight.ID[1] - 48 + 1;

            //Right here we know that it is BL origin, which means that ulcol > llcol & ulrow > llrow
            // or  ulcol < llcol & ulrow < llrow
            //if both are wrong, then UL and LL should have same row.
            if (ulcol > llcol && ulrow > llrow)
            { //we are right, no changes.
                // Mirroring rows keeps the getter's convention, so an ID row index of 1 becomes
                // RowGE 100.
                c.LowerLeft.RowGE = 101 - llrow;
                c.LowerLeft.ColGE = llcol;
                c.UpperLeft.RowGE = 101 - urrow;
                c.UpperLeft.ColGE = urcol;
                c.UpperRight.RowGE = 101 - ulrow;
                c.UpperRight.ColGE = ulcol;
            }
            if (ulcol < llcol && ulrow > llrow)
            { //we need to flip the L-R vs U-D
                c.LowerLeft.RowGE = llcol;
                c.LowerLeft.ColGE = llrow;
                c.UpperLeft.RowGE = urcol;
                c.UpperLeft.ColGE = urrow;
                c.UpperRight.RowGE = ulcol;
                c.UpperRight.ColGE = ulrow;
            }
            if (ulcol < llcol && ulrow < llrow)
            { //we need to flip the L-R vs U-D, and the directionalaty of indexes
                c.LowerLeft.RowGE = llrow;
                c.LowerLeft.ColGE = 101 - llcol;
                c.UpperLeft.RowGE = urrow;
                c.UpperLeft.ColGE = 101 - urcol;
                c.UpperRight.RowGE = ulrow;
                c.UpperRight.ColGE = 101 - ulcol;
            }
            if (ulcol > llcol && ulrow < llrow)
            {   //we have L-R, U-D all reversed
                c.LowerLeft.RowGE = 101 - llcol;
                c.LowerLeft.ColGE = 101 - llrow;
                c.UpperLeft.RowGE = 101 - urcol;
                c.UpperLeft.ColGE = 101 - urrow;
                c.UpperRight.RowGE = 101 - ulcol;
                c.UpperRight.ColGE = 101 - ulrow;
            }
        }

        //Assumes the main box is 100x100
        public ReturnPoint Find_RR(UnknownPoint u)
        {
            Transform t = this;

            string RaftID = "";
            ReturnPoint RR = new ReturnPoint(u);

            // Same rotation as KnownPoint.Setup_XYPrime, so query points and calibration points
            // share one frame.
            u.XPrime = Math.Sqrt(u.X * u.X + u.Y * u.Y) * Math.Cos(Math.Atan((u.Y) / (u.X)) - t.Phi);
            u.YPrime = Math.Sqrt(u.X * u.X + u.Y * u.Y) * Math.Cos(Math.Atan((u.X) / (u.Y)) + t.Theta);



            // Subtracting the shifts puts grid cell centers at multiples of the pitch, with column
            // 1 at zero.
            u.XX = u.XPrime - t.XShift;
            u.YY = u.YPrime - t.YShift;

            // Rounding picks the nearest cell: YY 3600 with YDist 500 gives 8.2, which becomes row
            // 8. Math.Round sends exact halves to the even integer, so a point on a cell boundary
            // takes the even index.
            u.RowGE = (int)Math.Round((u.YY / t.YDist) + 1);
            u.ColGE = (int)Math.Round((u.XX / t.XDist) + 1);
            double dx, dy;
            double[] dlayout;
            double dminimum;
            bool isbottom, isleft;

            // Recomputed from the calibration IDs on every call.
            RaftOriginIsBottomLeft(t.CalRafts, out isbottom, out isleft);

            //Coordinate Transform

            u.RowRaft = u.ColGE;
            u.ColRaft = 101 - u.RowGE;
                    
            // The assignments just above already match the bottom-left case, so this block changes
            // nothing; the three later blocks overwrite them for the other origins.
            if (isbottom)
            {
               if (isleft)
                {
                    //Raft origin is lower left, cal raft origin is lower left = no action.
                    u.RowRaft = u.ColGE;
                    u.ColRaft = 101 - u.RowGE;
                }
            }

            if (!isbottom)
            {
                if (isleft)
                {
                    //Raft origin is upper left, cal raft origin is lower left, invert column direction
                    u.RowRaft = u.ColGE;
                    u.ColRaft = u.RowGE;
                }
            }

            if (!isbottom && !isleft)
            {
                //Raft 0,0 = Cal 100,100, both colanswer and rowanswer have to be inverted
                u.RowRaft = 101- u.ColGE;
                u.ColRaft = 101- u.RowGE;
            }

            if (isbottom && !isleft)
            {
                //Raft is bottom right, cal is top right??
                u.RowRaft = 101 - u.ColGE;
                u.ColRaft = u.RowGE;

            }


                // Each index minus 1 becomes a letter for its tens and a digit for its units.
                // RowRaft 14 and ColRaft 28 give "B3C7", the same encoding the KnownPoint getters
                // decode.
                RaftID += (char)((u.RowRaft - 1) / 10 + 65);
            RaftID += (char)((u.RowRaft - 1) % 10 + 48);
            RaftID += (char)((u.ColRaft - 1) / 10 + 65);
            RaftID += (char)((u.ColRaft - 1) % 10 + 48);

            // After rounding this is the offset from the cell center, between −½ and +½ pitch;
            // adding half a pitch measures it from the cell's low edge instead. Example: XX 3300
            // with XDist 500 gives ColGE 8 and dx = 3300 − 3500 + 250 = 50.
            dx = u.XX - (u.ColGE - 1) * t.XDist;
            dy = u.YY - (u.RowGE - 1) * t.YDist;

            dx = dx + 0.5 * t.XDist;
            dy = dy + 0.5 * t.YDist;

            // Distances to the four cell edges; their minimum is how far the point sits inside the
            // raft, 50 in the example.
            dlayout = new double[] { Math.Abs(dy), Math.Abs(t.XDist - dx), Math.Abs(t.YDist - dy), Math.Abs(dx) };

            dminimum = dlayout[0];

            for (int i = 1; i <= dlayout.Length - 1; i++)
            {
                if (dlayout[i] < dminimum)
                {
                    dminimum = dlayout[i];
                }
            }

            RR.XOnRaft = dx;
            RR.YOnRaft = dy;
            // Offsets and corners are filled even when the ID is later replaced by "XXXX".
            RR.MinDistToEdge = dminimum;

            //Create the corners in microns of (x,y) coordinate of the 4 primary points for this raft.
            RR.RaftCorners = FindRaftCornersMicrons(t, RR);

            // Out-of-range indexes replace the ID with "XXXX"; anything below 1 or above 100
            // lies outside the 100x100 grid.
            if (u.RowRaft < 1 || u.ColRaft < 1 || u.RowRaft > 100 || u.ColRaft > 100)
            {
                RaftID = "XXXX";
            }

            // Swaps any comma for '.' and any tab for '|' in the ID.
            RaftID = RaftID.Replace(",", ".").Replace((char)9, '|');
            RR.RaftID = RaftID;
            return RR;
        }

        //gives an edge-to-edge GE coord to the ribbon
        public static List<Tuple<double, double>> FindRaftCornersMicrons(Transform t, ReturnPoint rr)
        {
            // Low X and low Y edges of the cell in shifted grid coordinates: the cell center
            // (ColGE − 1)·XDist minus half a pitch.
            double XMIfy = (rr.U.ColGE - 1) * t.XDist - 0.5 * t.XDist;
            double YMIfy = (rr.U.RowGE - 1) * t.YDist - 0.5 * t.YDist;
            List<Tuple<double, double>> res = new List<Tuple<double, double>>();

            List<Tuple<double, double>> calClockwise = new List<Tuple<double, double>>()
            {   //points are GE
                new Tuple<double, double>(XMIfy, YMIfy),
                new Tuple<double, double>(XMIfy + t.XDist, YMIfy),
                new Tuple<double, double>(XMIfy + t.XDist, YMIfy+ t.YDist),
                new Tuple<double, double>(XMIfy,YMIfy+ t.YDist)
            };

            // Each corner goes back through ReverseX/ReverseY, so the list is in the caller's
            // original X/Y frame, in calClockwise order.
            for (int i = 0; i < 4; i++)
            {
                res.Add(new Tuple<double, double>(ReverseX(calClockwise[i].Item1, calClockwise[i].Item2, t), ReverseY(calClockwise[i].Item1, calClockwise[i].Item2, t)));
            }
            return res;
        }

        /// <summary>
        /// Adds the shift back and inverts X' = X·cos Phi + Y·sin Phi, Y' = Y·cos Theta − X·sin
        /// Theta. The shared denominator is cos(Phi − Theta), the determinant of that map, which is
        /// zero when the two angles differ by 90°.
        /// </summary>
        public static double ReverseX(double xx, double yy, Transform t)
        {
            return Math.Cos(t.Theta) * (xx + t.XShift) / (Math.Cos(t.Phi) * Math.Cos(t.Theta) + Math.Sin(t.Phi) * Math.Sin(t.Theta)) - Math.Sin(t.Phi) * (yy + t.YShift) / (Math.Cos(t.Phi) * Math.Cos(t.Theta) + Math.Sin(t.Phi) * Math.Sin(t.Theta));
        }
        public static double ReverseY(double xx, double yy, Transform t)
        {
            // Second row of the same inverse; with both angles zero it reduces to yy + YShift.
            return Math.Sin(t.Theta) * (xx + t.XShift) / (Math.Cos(t.Phi) * Math.Cos(t.Theta) + Math.Sin(t.Phi) * Math.Sin(t.Theta)) + Math.Cos(t.Phi) * (yy + t.YShift) / (Math.Cos(t.Phi) * Math.Cos(t.Theta) + Math.Sin(t.Phi) * Math.Sin(t.Theta));
        }
    }
}
