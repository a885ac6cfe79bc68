using System;
using System.Collections.Generic;
using System.Linq;
using static FIVE.CellInfoS;
using FIVE.Geometry;

namespace FIVE
{
    public partial class KDTree
    {
        private static Random rand = new(); 
        /// <summary>
        /// Builds a 2-d tree on R.Left for x and R.Top for y, alternating by depth.
        /// </summary>
        public KDTree(IEnumerable<CellInfoS> points)
        {
            // Default to choosing between x/y coordinates for root node
            int Count;
            if (!points.TryGetNonEnumeratedCount(out Count)) Count = points.Count();

            root = Build(points.ToArray(), 0, 0, Count);
        }

        private Node root;

        private Node Build(CellInfoS[] pointList, int axis, int start, int end)
        {
            if (start >= end)
                return null;

            // Choose the median as the pivot
            int medianIndex = start + (end - start) / 2;
            // SelectKth reorders pointList in place within start to end so the median element sits
            // at medianIndex.
            var node = new Node(SelectKth(pointList, medianIndex, axis, start, end), axis);

            // Alternate axis for child nodes
            int nextAxis = 1 - axis; // Toggle between 0 (x) and 1 (y)

            // Recursively build subtrees
            node.Left = Build(pointList, nextAxis, start, medianIndex);
            node.Right = Build(pointList, nextAxis, medianIndex + 1, end);

            return node;
        }
        private static float SelectPivot(CellInfoS[] group, int axis, int start, int end)
        {
            int i = rand.Next(start, end);
            return axis == 0 ? group[i].R.Left : group[i].R.Top;
        }

        private static CellInfoS SelectKth(CellInfoS[] group, int k, int axis, int start, int end)
        {
            while (start <= end)
            {
                // Ranges of three or fewer are sorted on the axis, so group[k] is the exact
                // median there.
                if (end - start <= 2)
                {
                    Array.Sort(group, start, end - start, Comparer<CellInfoS>.Create((a, b) =>
                        axis == 0 ? a.R.Left.CompareTo(b.R.Left) : a.R.Top.CompareTo(b.R.Top)));
                    return group[k]; // Base case: Directly return the median
                }

                // Calculate the pivot for this range and axis (row/col)
                float pivotCoordinate = SelectPivot(group, axis, start, end);

                // Partition the array based on the pivot
                int pivotIndex = PartitionInPlace(group, pivotCoordinate, axis, start, end);

                if (pivotIndex == k)
                {
                    return group[k]; // Found the k-th smallest
                }
                else if (pivotIndex > k)
                {
                    end = pivotIndex; // Narrow search range
                }
                else
                {
                    start = pivotIndex + 1; // Narrow search range
                }
            }
            return group[start];
        }

        /// <summary>
        /// Moves every cell below pivotValue on the axis to the front of [start, end) and a cell
        /// at pivotValue right after them; returns that cell's index.
        /// </summary>
        private static int PartitionInPlace(CellInfoS[] group, float pivotValue, int axis, int start, int end)
        {
            int low = start;
            for (int j = start; j < end; j++)
                if ((axis == 0 ? group[j].R.Left : group[j].R.Top) < pivotValue)
                    Swap(ref group[low++], ref group[j]);
            for (int j = low; j < end; j++)
                if ((axis == 0 ? group[j].R.Left : group[j].R.Top) == pivotValue)
                {
                    Swap(ref group[low], ref group[j]);
                    break;
                }
            return low;
        }

        private static void Swap(ref CellInfoS a, ref CellInfoS b)
        {
            CellInfoS temp = a;
            a = b;
            b = temp;
        }


        private static float Median(float a, float b, float c)
        {
            if (b > c)
            {
                if (a > b)
                {
                    float t = b;
                    b = a;
                    a = t;
                }
                return b;
            }
            else
            {
                float t = c;
                c = b;
                b = t;
                if (a > c)
                {
                    float t2 = c;
                    c = a;
                    a = t2;
                }
                return c;
            }
        }

        private class Node
        {
            public CellInfoS Point;
            public Node Left;
            public Node Right;
            public int Axis; // 0 for x-axis, 1 for y-axis

            public Node(CellInfoS point, int axis)
            {
                Point = point;
                Axis = axis;
            }
        }
        /// <summary>
        /// Find the nearest neighbor
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public (CellInfoS Cell, Double Dist) FindNearestWithDistance(PointF target)
        {
            var node = FindNearest(root, target, double.MaxValue);
            // An empty tree gives a null cell and double.MaxValue.
            return (node?.Point, node!=null?Distance(node.Point.CenterPoint, target) : double.MaxValue);
        }
        public CellInfoS FindNearest(PointF target)
        {
            var node = FindNearest(root, target, double.MaxValue);
            // On an empty tree node is null, so this throws.
            return node.Point;
        }

        /// <summary>
        /// Find the nearest neighbor
        /// </summary>
        /// <param name="node"></param>
        /// <param name="target"></param>
        /// <param name="maxDist"></param>
        /// <returns></returns>
        private Node FindNearest(Node node, PointF target, double maxDist)
        {
            if (node == null)
                return null;

            // Calculate the distance to current node
            double nodeDist = Distance(node.Point.CenterPoint, target);

            // best node and its distance
            Node best = nodeDist < maxDist ? node : null;
            maxDist = best != null ? nodeDist : maxDist;

            // Determine which direction to search (based on alternating axis)
            double axisDist = node.Axis == 0 ? target.X - node.Point.R.Left : target.Y - node.Point.R.Top;
            // Ties go left, matching Build, which puts smaller or equal items before the median.
            bool goLeft = axisDist <= 0;

            // Determine which subtree to search first
            Node firstSearch = goLeft ? node.Left : node.Right;
            Node secondSearch = goLeft ? node.Right : node.Left;

            // Search the first subtree
            var nearerNode = FindNearest(firstSearch, target, maxDist);
            if (nearerNode != null)
            {
                if (best == null || Distance(nearerNode.Point.CenterPoint, target) < Distance(best.Point.CenterPoint, target))
                {
                    best = nearerNode;
                    maxDist = Distance(best.Point.CenterPoint, target);
                }
            }

            // Search the second subtree if it could contain a closer point
            // Left subtree centers may lie past the split, so only the right subtree can be skipped.
            if (!goLeft || Math.Abs(axisDist) < maxDist)
            {
                var fartherNode = FindNearest(secondSearch, target, maxDist);
                if (fartherNode != null)
                {
                    if (best == null || Distance(fartherNode.Point.CenterPoint, target) < Distance(best.Point.CenterPoint, target))
                    {
                        best = fartherNode;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Distance of two points 
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double Distance(PointF a, PointF b)
        {
            var dx = a.X;
            var dy = a.Y;
            var dx2 = b.X;
            var dy2 = b.Y;
            return Math.Sqrt((dx - dx2) * (dx - dx2) + (dy - dy2) * (dy - dy2));
        }

        /// <summary>
        /// Returns the Tree points
        /// </summary>
        /// <returns></returns>
        public List<CellInfoS> Traverse()
        {
            var result = new List<CellInfoS>();
            Traverse(root, result);
            return result;
        }



        private void Traverse(Node node, List<CellInfoS> result)
        {
            if (node == null) return;
            result.Add(node.Point);
            Traverse(node.Left, result);
            Traverse(node.Right, result);
        }

        public void PrintTree()
        {
            PrintTree(root, "");
        }

        private void PrintTree(Node node, string indent)
        {
            if (node == null) return;
            PrintTree(node.Left, indent + "  ");
            PrintTree(node.Right, indent + "  ");
        }
    }

}
