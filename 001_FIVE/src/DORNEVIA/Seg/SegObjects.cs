using FIVE.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Collection of segmented objects backed by a hash set, so enumeration order is not insertion
    /// order and the same instance is never stored twice.
    /// </summary>
    public class SegObjects : IEnumerable<SegObject>, IEnumerable
    {
        HashSet<SegObject> _Set;
        void Init()
        {
            _Set = new HashSet<SegObject>();
        }
        public SegObjects()
        {
            Init();
        }
        public int Count { get { return _Set.Count; } }
        public void Add(SegObject Obj)
        {
            // ObjID is the count before insertion, so IDs run 0,1,2... only while nothing is
            // removed; after RemoveWhere a later Add can reuse an ID still held by a kept object.
            Obj.ObjID = _Set.Count;            
            _Set.Add(Obj);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_Set).GetEnumerator();
        }

        internal void RemoveStickNuclei(float MinRatio = 0.3f)
        {
            // Objects whose major/minor axis ratio is below MinRatio are dropped; with the default
            // 0.3, a ratio of 0.25 is removed and 0.3 is kept.
            _Set.RemoveWhere(x => (x.m_MajorMinorAxisRatio < MinRatio));
        }

        /// <summary>
        /// Union of all object rectangles, optionally grown by bufferPix and clamped to 0 and
        /// MaxWidth/MaxHeight. On an empty set the bounds stay infinite, so width and height come
        /// out as negative infinity.
        /// </summary>
        internal RectangleF BoundingRect(float bufferPix = 0, float MaxWidth = float.PositiveInfinity, float MaxHeight= float.PositiveInfinity)
        {
            float top = float.PositiveInfinity;
            float left = float.PositiveInfinity;
            float bottom = float.NegativeInfinity;
            float right = float.NegativeInfinity;

            foreach (var obj in this._Set)
            {
                top = Math.Min(top, obj.Rect.Top);
                left= Math.Min(left, obj.Rect.Left);
                bottom = Math.Max(bottom, obj.Rect.Bottom);
                right = Math.Max(right, obj.Rect.Right);
            }
            // Clamping only runs when a buffer is given, so with bufferPix 0 the raw union is
            // returned even if it extends past MaxWidth or MaxHeight.
            if(bufferPix !=0)
            {
                top = Math.Max(0,top- bufferPix);
                left = Math.Max(0, left - bufferPix);
                bottom = Math.Min(MaxHeight, bottom + bufferPix);
                right = Math.Min(MaxWidth, right + bufferPix);
            }

            return new RectangleF(left, top, right - left, bottom - top);
        }

        internal void RemoveNucleiBySize(float MinNuclearArea, float MaxNuclearArea)
        {
            // Both bounds are inclusive keeps: an area exactly equal to MinNuclearArea or
            // MaxNuclearArea survives.
            _Set.RemoveWhere(x => (x.m_Area_Pixels < MinNuclearArea || x.m_Area_Pixels > MaxNuclearArea));
        }

        /// <summary>
        /// Remove overlapping nuclei objects that exceed the specified overlap fraction.
        /// </summary>
        /// <param name="filterObjs">List of nuclei objects to be filtered.</param>
        /// <param name="MaximumFractionOverlap">Maximum allowable fraction of overlap between nuclei.</param>
        /// <param name="RegionWidth">The width (and height, since it's a square region) of the region used to assess overlap.</param>
        /// <param name="MaxTryInCluster">Maximum number of nuclei to consider for removal within a single overlapping cluster.</param>
        /// <returns>Filtered list of non-overlapping nuclei objects.</returns>
        public static IEnumerable<SegObject> DeOverlap(IEnumerable<SegObject> filterObjs, double MaximumFractionOverlap, int RegionWidth, int MaxTryInCluster = 12)
        {
            // Square-region convenience overload; RegionWidth 20 becomes a 20x20 region.
            return DeOverlap(filterObjs, MaximumFractionOverlap, new Size(RegionWidth, RegionWidth), MaxTryInCluster);
        }

        public static IEnumerable<SegObject> DeOverlap(IEnumerable<SegObject> filterObjs, double MaximumFractionOverlap, FIVE.Geometry.Size RegionSize, int MaxTryInCluster = 12)
        {
            // 1. Initialization of necessary variables and structures to store intermediate results and improve computational efficiency.
            HashSet<SegObject> removeObjs = new HashSet<SegObject>();
            var clusters = new List<List<SegObject>>(128); // Reserve reasonable initial capacity
            var rects = new Dictionary<SegObject, RectangleF>(256); // Pre-allocate based on expected object count
            // Clamped to at least 1 so regionArea is never zero and the overlap fraction cannot
            // divide by zero.
            int regionWidth = Math.Max(1, RegionSize.Width);
            int regionHeight = Math.Max(1, RegionSize.Height);
            // Overlap is intersection area divided by this fixed region area, not by either
            // object's own area. With a 20x20 region (400) and a 10x8 intersection (80), the
            // fraction is 0.2.
            double regionArea = (double)regionWidth * regionHeight;

            // 2. Cache the bounding rectangles of all nuclei objects in the provided dictionary
            //    to avoid redundant calculations during overlap comparisons.
            foreach (var obj in filterObjs)
            {
                // Each object gets a region-sized crop rectangle, so overlap is judged on equally
                // sized boxes around objects rather than on their masks.
                rects[obj] = obj.CropRect(regionWidth, regionHeight, 1.0f, int.MaxValue, int.MaxValue);
            }

            // 3. Identify clusters of overlapping nuclei by comparing the overlap area between each pair of nuclei.
            //    Nuclei with an overlap fraction exceeding MaximumFractionOverlap are added to the same cluster.
            clusters = FindClusters(filterObjs, rects, MaximumFractionOverlap, regionArea);

            // 4. Iteratively remove oversaturation nuclei from overlapping clusters until no valid clusters remain.
            //    Oversaturation is determined by identifying the nucleus that, when removed, results in the highest number of valid clusters.
            var random = new Random();
            // Repeats until every cluster is down to one object. Each pass removes one object from
            // every cluster of two or more, so the loop ends.
            while (clusters.Count > 0)
            {
                foreach (var cluster in clusters)
                {
                    if (cluster.Count <= 1) continue;
                    if (cluster.Count == 2)
                    {
                        // For a pair, removing either object leaves no cluster, so the second
                        // entry is dropped without a search.
                        removeObjs.Add(cluster[1]);
                        cluster.RemoveAt(1);
                        continue;
                    }

                    // Track the maximum number of valid clusters and the corresponding object to remove.
                    int maxClusters = int.MinValue;
                    SegObject worstObj = null;

                    // Choose items to test.
                    var testObjs = cluster;
                    // Caps the cost of the search, which runs FindClusters once per candidate.
                    // With the default of 12, a 30-object cluster tests only 12 random members.
                    if (cluster.Count > MaxTryInCluster)
                    {
                        testObjs = Enumerable.Range(0, cluster.Count)
                            .OrderBy(x => random.Next()) // Randomly pick objects so large objects are not always removed from large clusters.
                            .Take(MaxTryInCluster)
                             .Select(index => cluster[index]).ToList();
                    }

                    // Evaluate each candidate object for removal.
                    foreach (var obj in testObjs)
                    {
                        // Removing an object can split a cluster into several independent ones;
                        // the candidate giving the most resulting clusters is treated as the one
                        // bridging them.
                        var tempCluster = new List<SegObject>(cluster);
                        tempCluster.Remove(obj);

                        // Calculate the number of valid clusters resulting from removing this object.
                        var validClusters = FindClusters(tempCluster, rects, MaximumFractionOverlap, regionArea);

                        // Strict greater-than keeps the first candidate on ties, which follows
                        // cluster order or the random sample order.
                        if (validClusters.Count > maxClusters)
                        {
                            maxClusters = validClusters.Count;
                            worstObj = obj;
                        }
                    }

                    // Remove the object that resulted in the highest number of valid clusters.
                    if (worstObj != null)
                    {
                        // Only this working cluster shrinks; the clusters are not recomputed, so
                        // objects that no longer overlap stay grouped until they are removed or
                        // the cluster size falls to one.
                        cluster.Remove(worstObj);
                        removeObjs.Add(worstObj);
                    }
                }

                // Remove empty or single-object clusters from further consideration.
                clusters.RemoveAll(x => x.Count <= 1);
            }

            // 5. Return the filtered list of nuclei objects, excluding those marked for removal.
            return filterObjs.Except(removeObjs);
        }

        /// <summary>
        /// Identifies clusters of overlapping objects based on a provided overlap threshold.
        /// </summary>
        /// <param name="objects">Collection of segobjects to be analyzed for overlap.</param>
        /// <param name="rects">Dictionary mapping each segobject to its bounding rectangle.</param>
        /// <param name="MaximumFractionOverlap">Threshold for considering objects as overlapping.</param>
        /// <param name="regionArea">Area of the region used to assess overlap.</param>
        /// <returns>A list of clusters, where each cluster is a list of overlapping segobjects.</returns>
        private static List<List<SegObject>> FindClusters(IEnumerable<SegObject> objects, Dictionary<SegObject, RectangleF> rects, double MaximumFractionOverlap, double regionArea)
        {
            // Greedy grouping: an overlapping pair joins the first existing cluster holding o2, or
            // else starts a new one. Clusters are never merged, so an object can end up in more
            // than one cluster.
            var clusters = new List<List<SegObject>>();
            foreach (var o1 in objects)
            {
                List<SegObject> currentCluster = null;
                foreach (var o2 in objects)
                {
                    // Compares by reference; a duplicate entry in objects is treated as a separate
                    // object.
                    if (o1 == o2) continue; // Skip comparing the object with itself
                    // The threshold is inclusive: a fraction exactly equal to
                    // MaximumFractionOverlap counts as overlapping. Every ordered pair is tested,
                    // so the cost is quadratic in the object count.
                    if (CalculateOverlap(rects[o1], rects[o2], regionArea) >= MaximumFractionOverlap)
                    {
                        foreach (var cluster in clusters)
                        {
                            if (cluster.Contains(o2))
                            {
                                currentCluster = cluster;
                                break;
                            }
                        }
                        if (currentCluster == null)
                        {
                            currentCluster = new List<SegObject> { o1, o2 };
                            clusters.Add(currentCluster);
                        }
                        else if (!currentCluster.Contains(o1))
                            currentCluster.Add(o1);
                    }
                }
            }
            return clusters;
        }




        /// <summary>
        /// Single-pass variant of DeOverlap that removes at most one object per cluster.
        /// </summary>
        /// <param name="filterObjs"></param>
        /// <param name="MaximumFractionOverlap"></param>
        /// <param name="OrigWidth"></param>
        /// <param name="RegionWidth"></param>
        /// <returns></returns>
        public static IEnumerable<SegObject> DeOverlap_Old(IEnumerable<SegObject> filterObjs, double MaximumFractionOverlap, int OrigWidth, int RegionWidth)
        {
            // Single pass: removes at most one object per cluster and does not re-check whether
            // the remaining objects still overlap.
            HashSet<SegObject> removeObjs = new HashSet<SegObject>();

            List<List<SegObject>> TotalList = new List<List<SegObject>>();
            // Store the computed rectangles in a dictionary
            Dictionary<SegObject, RectangleF> rects = new Dictionary<SegObject, RectangleF>();
            // Precompute rectangles
            foreach (var obj in filterObjs)
            {
                // Here the crop uses only RegionWidth, while overlap is still divided by
                // RegionWidth squared.
                rects[obj] = obj.CropRect(RegionWidth, 1, int.MaxValue);
            }

            foreach (var o1 in filterObjs)
            {
                List<SegObject> currentCluster = null;
                foreach (var o2 in filterObjs)
                {
                    if (o1 == o2) continue; // Skip comparing the object with itself
                    if (CalculateOverlap(rects[o1], rects[o2], RegionWidth) >= MaximumFractionOverlap)
                    {
                        foreach (var cluster in TotalList)
                        {
                            if (cluster.Contains(o2))
                            {
                                currentCluster = cluster;
                                break;
                            }
                        }
                        if (currentCluster == null)
                        {
                            currentCluster = new List<SegObject> { o1, o2 };
                            TotalList.Add(currentCluster);
                        }
                        else if (!currentCluster.Contains(o1))
                            currentCluster.Add(o1);
                    }
                }
            }

            // This Random is never read; every cluster member is tested.
            Random random = new Random();
            foreach (var cluster in TotalList)
            {
                if (cluster.Count > 1)
                {
                    int maxClusters = int.MinValue;
                    SegObject worstObj = null;
                    foreach (var obj in cluster)
                    {
                        var tempCluster = new List<SegObject>(cluster);
                        tempCluster.Remove(obj);
                        var validClusters = new List<List<SegObject>>();
                        foreach (var o1 in tempCluster)
                        {
                            List<SegObject> currentCluster = null;
                            foreach (var o2 in tempCluster)
                            {
                                if (o1 == o2) continue; // Skip comparing the object with itself
                                if (CalculateOverlap(rects[o1], rects[o2], RegionWidth) >= MaximumFractionOverlap)
                                {
                                    foreach (var cluster2 in validClusters)
                                    {
                                        if (cluster2.Contains(o2))
                                        {
                                            currentCluster = cluster2;
                                            break;
                                        }
                                    }
                                    if (currentCluster == null)
                                    {
                                        currentCluster = new List<SegObject> { o1, o2 };
                                        validClusters.Add(currentCluster);
                                    }
                                    else if (!currentCluster.Contains(o1))
                                        currentCluster.Add(o1);
                                }
                            }
                        }
                        int numClusters = validClusters.Count; // Get the actual count
                        if (numClusters > maxClusters)
                        {
                            maxClusters = numClusters;
                            worstObj = obj;
                        }
                    }
                    // Mark the worst object of the cluster for removal
                    if (worstObj != null)
                    {
                        removeObjs.Add(worstObj);
                    }
                }
            }
            return filterObjs.Except(removeObjs);
        }

        
        /// <summary>
        /// Returns the cluster with the largest summed pairwise intersection area, or null when no
        /// cluster has a positive total.
        /// </summary>
        private static List<SegObject> FindClusterCausingOverlap(List<List<SegObject>> overlappingClusters, Dictionary<SegObject, RectangleF> rects, int RegionWidth)
        {
            List<SegObject> worstCluster = null;
            double maxOverlap = 0;

            foreach (var cluster in overlappingClusters)
            {
                double clusterOverlap = 0;

                for (int i = 0; i < cluster.Count; i++)
                {
                    for (int j = i + 1; j < cluster.Count; j++)
                    {
                        // Multiplying by the region area turns the fraction back into pixel area.
                        double overlap = CalculateOverlap(rects[cluster[i]], rects[cluster[j]], RegionWidth) * (RegionWidth * RegionWidth);
                        clusterOverlap += overlap;
                    }
                }

                if (clusterOverlap > maxOverlap)
                {
                    maxOverlap = clusterOverlap;
                    worstCluster = cluster;
                }
            }

            return worstCluster;
        }

        private static double CalculateOverlap(RectangleF rect1, RectangleF rect2, int RegionWidth)
        {
            return CalculateOverlap(rect1, rect2, (double)RegionWidth * (double)RegionWidth);
        }

        private static double CalculateOverlap(RectangleF rect1, RectangleF rect2, double regionArea)
        {
            var intersect = RectangleF.Intersect(rect1, rect2);
            // Intersect yields an empty rectangle for disjoint inputs, so the fraction is 0 when
            // the rectangles do not touch.
            return (intersect.Width * intersect.Height) / regionArea;
        }



        public IEnumerator<SegObject> GetEnumerator()
        {
            return ((IEnumerable<SegObject>)_Set).GetEnumerator();
        }
    }






}
