/*
 * Holds an object's pixels as parallel arrays of points and boundary flags, and turns them into
 * LinkedPix entries whose link count encodes boundary status. CreateFromPoints must run before
 * indexing or the Get methods, since _Points is unset until then.
 */
using FIVE.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DORNEVIA.Seg {
    public class LinkedPix {
        public Point P;
        public int Links_Permanent;
        public override string ToString() => P.ToString() + " " + Links_Permanent.ToString();

        public SegObject? MemberOfObject { get; set; }
        public bool IsMemberOfObject => MemberOfObject != null;

        public LinkedPix(Point p, int v) { P = p; Links_Permanent = v; MemberOfObject = null; }

        /// <summary>
        /// Fewer than four permanent links marks a boundary pixel. The set builders below assign 3
        /// and 4 so that this test agrees with their flags.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsBoundaryPixel() => Links_Permanent < 4;


    }


    public class LinkedPixSet : IEnumerable<(Point pt, bool isBoundary)>
    {
        private int _count = 0;

        public FIVE.Geometry.Point[] _Points;
        public bool[] BoundaryPixels;
        public int BoundaryCount, InteriorCount;

        public LinkedPixSet() { BoundaryPixels = null; _count = 0; }

       
        public int Count => _count;
        /// <summary>Number of pixels in the set (the object's area).</summary>
        public int Size => _count;

        public FIVE.Geometry.Point this[int index] => _Points[index];


        /// <summary>
        /// Keeps the given arrays themselves, not copies, so later changes by the caller show
        /// through. Count comes from points and the tallies from isBoundary, so both arrays are
        /// expected to have the same length.
        /// </summary>
        public void CreateFromPoints(Point[] points, bool[] isBoundary) {
            _count = points.Length;
            _Points = points;
            BoundaryPixels = isBoundary;
            BoundaryCount = 0;
            InteriorCount = 0;
            for (int i = 0; i < isBoundary.Length; i++) {
                if (isBoundary[i]) BoundaryCount++;
                else InteriorCount++;
            }
        }

        public List<LinkedPix> GetInteriorLinkedPixels() {
            List<LinkedPix> outList = new List<LinkedPix>(InteriorCount);

            // Walks _Points while indexing BoundaryPixels with the same index, relying on the
            // arrays being parallel; the list capacity is preset from InteriorCount.
            for (int i = 0; i < _Points.Length; i++)
                if (!BoundaryPixels[i]) outList.Add(new LinkedPix(_Points[i], 4));      //interior pixels get links_permanent = 4

            return outList;
        }
        public List<LinkedPix> GetBoundaryLinkedPixels() {
            List<LinkedPix> outList = new List<LinkedPix>(BoundaryCount);

            for (int i = 0; i < _Points.Length; i++)
                if (BoundaryPixels[i]) outList.Add(new LinkedPix(_Points[i], 3));      //boundary pixels get links_permanent = 3

            return outList;
        }



        /// <summary>Returns a zero-copy view over the pixel span. No array allocation.</summary>
        public ReadOnlySpan<Point> AsSpan() => _Points.AsSpan(0, _count);

        /// <summary>
        /// Yields only the first Count entries, pairing each point with its flag.
        /// </summary>
        public IEnumerator<(Point pt, bool isBoundary)> GetEnumerator() {
            for (int i = 0; i < _count; i++)
                yield return (_Points[i], BoundaryPixels[i]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    }
}
