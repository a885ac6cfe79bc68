/*
 * Pairs an UnknownRaft point (U, whose X and Y are measured against the corners) with the raft it
 * falls on: the raft ID, the position on that raft, and the raft's corners in plate coordinates.
 * Instance members derive the centre, rectangle and offsets from corners 0 and 2, which they read
 * as opposite corners. Static helpers project corners from plate micrometres into a bitmap of any
 * size, using an image's plate offset and pixel size, and sort raft IDs into letter or dot
 * fiducials by their two digits.
 */
using FIVE.VelveRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;

namespace FIVE.FOVtoRaftID
{
	public class ReturnRaft
	{
		public ReturnRaft(UnknownRaft u)
		{
			U = u;
		}

		public UnknownRaft U { get; set; }
		public string RaftID { get; set; }
		/// <summary>
		/// Returns true for letter or dot fiducial IDs; a null or malformed RaftID gives false.
		/// </summary>
		public bool IsFiducial => IsRaftAnyFiducial(RaftID);
		public double XOnRaft { get; set; }
		public double YOnRaft { get; set; }
		public double MinDistToEdge { get; set; }
		public List<Tuple<double, double>> RaftCorners { get; set; }
		/// <summary>
		/// For example, corners 0 at (100,200) and 2 at (150,260) give x 100, y 200, width 50 and
		/// height 60; fewer than four corners give Empty.
		/// </summary>
		public FIVE.Geometry.RectangleF RaftCornersFullRect =>
			RaftCorners == null || RaftCorners.Count < 4
				? FIVE.Geometry.RectangleF.Empty
				: new FIVE.Geometry.RectangleF(
					(float)RaftCorners[0].Item1,
					(float)RaftCorners[0].Item2,
					(float)(RaftCorners[2].Item1 - RaftCorners[0].Item1),
					(float)(RaftCorners[2].Item2 - RaftCorners[0].Item2));

		/// <summary>
		/// There is no guard here, so RaftCorners must hold at least three entries.
		/// </summary>
		public FIVE.Geometry.PointF RaftCenterFull => new FIVE.Geometry.PointF(
			(float)(RaftCorners[0].Item1 + RaftCorners[2].Item1) / 2,
			(float)(RaftCorners[0].Item2 + RaftCorners[2].Item2) / 2);

		public double XFromCenter
		{
			get
			{
				// Returns NaN when any input is missing, and that NaN carries through into
				// DistanceFromCenter.
				if (U == null || RaftCorners == null || RaftCorners.Count < 3)
					return double.NaN;

				double centerX = (RaftCorners[0].Item1 + RaftCorners[2].Item1) / 2.0;
				return U.X - centerX;
			}
		}

		public double YFromCenter
		{
			get
			{
				if (U == null || RaftCorners == null || RaftCorners.Count < 3)
					return double.NaN;

				double centerY = (RaftCorners[0].Item2 + RaftCorners[2].Item2) / 2.0;
				return U.Y - centerY;
			}
		}

		public double DistanceFromCenter => Math.Sqrt(XFromCenter * XFromCenter + YFromCenter * YFromCenter);

		public int RaftRowIdx => CalibrationRafts.GetRow_FromRaftID(RaftID);
		public int RaftColIdx => CalibrationRafts.GetCol_FromRaftID(RaftID);

		public static bool IsRaftAnyFiducial(string raftId)
		{
			return IsRaftLetterFiducial(raftId) || IsRaftDotFiducial(raftId);
		}

		public static bool IsRaftLetterFiducial(string raftId)
		{
			return TryGetFiducialCoordinates(raftId, out int row, out int column)
				&& row == 0 && column == 0;
		}

		public static bool IsRaftDotFiducial(string raftId)
		{
			if (!TryGetFiducialCoordinates(raftId, out int row, out int column) || (row == 0 && column == 0))
				return false;

			// Dot fiducials are the outer ...0_5, ...5_0, ...5_5 positions; ...0_0 is the letter fiducial.
			bool isOnOuterEdge = row == 0 || row == 5;
			bool isOnOuterCorner = isOnOuterEdge && (column == 0 || column == 5);
			return isOnOuterEdge && isOnOuterCorner;
		}

		public static bool IsRaftFiducialLabels(string raftId) => IsRaftLetterFiducial(raftId);
		public static bool IsRaftFiducialDot(string raftId) => IsRaftDotFiducial(raftId);

		/// <summary>
		/// Accepts only four characters in letter-digit-letter-digit form, with row and column
		/// taken from the digits at indexes 1 and 3. For example, "A0B5" gives row 0 and column 5,
		/// which is a dot fiducial, while "A0B0" is the letter fiducial.
		/// </summary>
		private static bool TryGetFiducialCoordinates(string raftId, out int row, out int column)
		{
			row = 0;
			column = 0;

			if (raftId == null || raftId.Length != 4)
				return false;
			if (!char.IsLetter(raftId[0]) || !char.IsDigit(raftId[1]) || !char.IsLetter(raftId[2]) || !char.IsDigit(raftId[3]))
				return false;

			row = raftId[1] - '0';
			column = raftId[3] - '0';
			return row >= 0 && column >= 0;
		}

		public static FIVE.Geometry.PointF PointCenterOnImage(FIVE.Geometry.SizeF pB, XDCE_Image xI, ReturnRaft rR)
		{
			// Returns the midpoint of projected corners 0 and 2 in bitmap coordinates, or Empty
			// when the raft or its corners are null.
			var corners = PointsFromCornersOnImage(pB, xI, rR);
			if (corners.Count == 0)
				return FIVE.Geometry.PointF.Empty;

			return new FIVE.Geometry.PointF((corners[0].X + corners[2].X) / 2, (corners[0].Y + corners[2].Y) / 2);
		}

		public static List<FIVE.Geometry.PointF> PointsFromCornersOnImage(FIVE.Geometry.SizeF pB, XDCE_Image xI, ReturnRaft rR)
		{
			if (rR == null || rR.RaftCorners == null)
				return new List<FIVE.Geometry.PointF>();

			var Maxes = new List<FIVE.Geometry.PointF>(rR.RaftCorners.Count);

			foreach (var c1 in rR.RaftCorners)
			{
				Maxes.Add(CornerToPoint(pB, xI, c1));
			}
			// Repeats the first point to close the outline, so four corners give five points.
			if (Maxes.Count > 0)
				Maxes.Add(Maxes[0]);
			return Maxes;
		}

		public static FIVE.Geometry.RectangleF RectFromCorners(XDCE_Image xI, ReturnRaft RR, FIVE.Geometry.SizeF Bitmap_size)
		{
			var Maxes = PointsFromCornersOnImage(Bitmap_size, xI, RR);
			if (Maxes.Count == 0)
				return FIVE.Geometry.RectangleF.Empty;
			// Takes the bounding box of the projected corners, clamped to the bitmap: x from -10
			// to 50 on a bitmap 40 wide becomes 0 to 40. A box with no overlap gives Empty.
			float xMin = Math.Max(0, Maxes.Min(p => p.X));
			float yMin = Math.Max(0, Maxes.Min(p => p.Y));
			float xMax = Math.Min(Bitmap_size.Width, Maxes.Max(p => p.X));
			float yMax = Math.Min(Bitmap_size.Height, Maxes.Max(p => p.Y));

			if (xMax <= xMin || yMax <= yMin)
				return FIVE.Geometry.RectangleF.Empty;

			return FIVE.Geometry.RectangleF.FromLTRB(xMin, yMin, xMax, yMax);
		}
		public static FIVE.Geometry.PointF CornerToPoint(FIVE.Geometry.SizeF pB, XDCE_Image xI, Tuple<double, double> pt)
		{
			double UPlX = xI.PlateX_um;
			double UPlY = xI.PlateY_um;
			var parent = xI.Parent;
			double UpW = parent.PixelWidth_in_um;
			double UPH = parent.PixelHeight_in_um;

			float PixWT = parent.ImageWidth_in_Pixels;
			float PixHT = parent.ImageHeight_in_Pixels;

			// Converts plate micrometres to image pixels, then scales to the target size. For
			// example, corner x 1100 µm, image PlateX 1000 µm and 0.5 µm per pixel give 200 px,
			// and a 2000 px image drawn 500 wide puts the point at 50.
			float pixX = (float)((pt.Item1 - UPlX) / UpW);
			float pixY = (float)((pt.Item2 - UPlY) / UPH);

			float pX = pB.Width * pixX / PixWT;
			float pY = pB.Height * pixY / PixHT;
			return new FIVE.Geometry.PointF(pX, pY);
		}

		public static FIVE.Geometry.PointF Point_from_ImageCheck(FIVE.ImageCheck.ImageCheck_Point Point, FIVE.Geometry.SizeF size)
		{
			// The fractions run across the whole target size, so 0.5 lands in the middle.
			float x = Point.PixelX_Fraction * size.Width;
			float y = Point.PixelY_Fraction * size.Height;

			return new FIVE.Geometry.PointF(x, y);
		}

		public override string ToString()
		{
			return RaftID;
		}
	}
}
