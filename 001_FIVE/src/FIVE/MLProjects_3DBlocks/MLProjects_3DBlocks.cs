/*
 * Builds random three-dimensional clusters of unit cubes and exports them as tab-separated text. A
 * BlockSet keys each Block by its cell coordinates, and each Block owns six Side objects that work
 * out the neighbouring cell from the block's position and the side's direction.
 * GenerateInterconnected starts from one block and keeps attaching a new block to a randomly
 * chosen open side. It then labels every block with its distance to the nearest leaf, a block with
 * exactly one connected side. Every insertion goes through BlockSet.Add, which updates the set's
 * side lists and links any newly adjacent blocks in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace FIVE.MLProjects_3DBlocks
{

    public class BlockSet : IEnumerable<Block>
    {
        /// <summary>
        /// One generator shared by every BlockSet, so successive generations continue a single
        /// random sequence.
        /// </summary>
        static Random Rnd = new Random();
        public int Count { get { return _Dict.Count; } }
        public string Name { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// A lone block has no connected sides, so it is not counted as a leaf.
        /// </summary>
        public int Leaves { get { return this.Count(x => x.ConnectedSides == 1); } }
        /// <summary>
        /// Enumerable.Max throws on an empty set, and the values mean something only after
        /// Calculate_DistanceToLeaf has run.
        /// </summary>
        public int MaxDistToLeaves { get { return this.Max(x => x.DistToLeaf); } }
        /// <summary>
        /// Keyed by cell, so two blocks cannot share a cell; Dictionary.Add in Add throws if that
        /// is tried.
        /// </summary>
        Dictionary<XYZ, Block> _Dict = new Dictionary<XYZ, Block>();
        /// <summary>
        /// Sides_Open holds unconnected sides and Sides_Connected holds linked ones; after each
        /// Add, every open side faces an empty cell.
        /// </summary>
        public List<Side> Sides_Open = new List<Side>();
        public List<Side> Sides_Connected = new List<Side>();

        /// <summary>
        /// Bounding-box extents used by Tensor; each throws InvalidOperationException on an empty
        /// set.
        /// </summary>
        public double X_Min => _Dict.Keys.Min(k => k.X);
        public double Y_Min => _Dict.Keys.Min(k => k.Y);
        public double Z_Min => _Dict.Keys.Min(k => k.Z);

        public double X_Max => _Dict.Keys.Max(k => k.X);
        public double Y_Max => _Dict.Keys.Max(k => k.Y);
        public double Z_Max => _Dict.Keys.Max(k => k.Z);

        #region Generation Methods

        /// <summary>
        /// A TotalBlocks of 1 or less returns the single starting block. An empty cell next to
        /// several blocks is faced by several open sides, so it is more likely to be picked.
        /// </summary>
        public static BlockSet GenerateInterconnected(int TotalBlocks)
        {
            BlockSet Bset = new BlockSet(1);
            for (int b = 0; b < TotalBlocks - 1; b++)
            {
                // Sides_Open cannot be empty here, because a finite cluster always has exposed
                // faces.
                Side Open = Bset.Sides_Open[Rnd.Next(0, Bset.Sides_Open.Count)];
                Bset.AddNeighbor(Open);
            }
            Calculate_DistanceToLeaf(Bset);
            return Bset;
        }

        /// <summary>
        /// Dist to Leaf of a leaf will be zero. The distance to a leaf in the full BlockSet
        /// may be greater than the distance to a leaf in its own BlockSet. 
        /// </summary>
        static void Calculate_DistanceToLeaf(BlockSet BSet)
        {
            // Counts the non-leaf blocks still waiting for a value; Int32.MaxValue marks a block
            // as unset.
            int NeedsDistToLeaf = 0;
            foreach (Block b in BSet)
            {
                if (b.ConnectedSides == 1)
                {
                    b.DistToLeaf = 0;
                }
                else
                {
                    b.DistToLeaf = Int32.MaxValue;
                    NeedsDistToLeaf++;
                }
            }

            // With OnlyUnSet, visits blocks still above Count, meaning unset, and sets each to one
            // more than its nearest set neighbour; otherwise it recomputes every non-leaf block
            // from its neighbours' current values.
            void SetLeafDist(BlockSet h, bool OnlyUnSet)
            {
                foreach (Block b in OnlyUnSet ? h.Where(x => x.DistToLeaf > h.Count): h.Where(x => x.DistToLeaf > 0))
                {
                    // Neighbors is not empty here, because the only block with no neighbours is a
                    // lone block, and the no-leaf case below catches it.
                    int Ldist = b.Neighbors.Values.Min(x => x.DistToLeaf);
                    // A block whose neighbours are all unset waits for a later pass. For a chain
                    // A-B-C, A and C start at 0 and the first pass gives B 0+1 = 1.
                    if (Ldist != Int32.MaxValue) 
                    {
                        b.DistToLeaf = Ldist + 1;
                        NeedsDistToLeaf--;
                    }
                }
            }


            // No leaves at all, as with a single block or a closed ring of four; every block is
            // set to 2 and propagation is skipped.
            if (NeedsDistToLeaf == BSet.Count)
            {
                foreach (Block b in BSet)
                {
                    b.DistToLeaf = 2;
                }
                return;
            }

            // Values set within one pass depend on dictionary order, so a block can be fixed from
            // a neighbour that was reached by a longer route.
            while (NeedsDistToLeaf > 0) { SetLeafDist(BSet, true); }
            // These recomputation passes can lower such values, using the smaller neighbour minima
            // that are now available.
            SetLeafDist(BSet, false);
            SetLeafDist(BSet, false);
            SetLeafDist(BSet, false);

        }
        #endregion Generation Methods


        public BlockSet(int CubeStartSize = 1)
        {

            if (CubeStartSize > 1)
            {
                System.Diagnostics.Debugger.Break(); // not implemented.
            }

            // For the default size, Math.Round(0.5) rounds to even, so Offset is 0 and one block
            // is placed at 0,0,0 with Index 0.
            int Offset = (int)Math.Round(CubeStartSize / 2.0);
            for (int i = Offset; i < (Offset + CubeStartSize); i++)
            {
                Add(new Block(this, i, i, i));
            }
        }



        /// <summary>
        /// Sides already listed as connected are skipped, connected sides move from open to
        /// connected, and unconnected sides become open; Recheck_Sides then links the block to any
        /// adjacent blocks.
        /// </summary>
        public void Add(Block block)
        {
            _Dict.Add(block.XYZ, block);
            foreach (KeyValuePair<Side, Boolean> S in block.Sides_Connected)
            {
                if (!Sides_Connected.Contains(S.Key))
                {
                    if (S.Value)
                    { Sides_Open.Remove(S.Key); Sides_Connected.Add(S.Key); }
                    else { Sides_Open.Add(S.Key); Sides_Connected.Remove(S.Key); }
                }
            }
            Recheck_Sides();
        }


        /// <summary>
        /// Use when creating. xyz of new block will be based on Opening + Opening.SType
        /// </summary>
        public Block AddNeighbor(Side AddBlockToThisExistingSide)
        {
            // The Block constructor links the new block to the side's owner before the block is in
            // the dictionary, so Add finds that side already connected.
            Block NewBlock = new Block(AddBlockToThisExistingSide);
            Add(NewBlock);
            return NewBlock;
        }

        /// <summary>
        /// Scans every side of every block, so each Add costs time in proportion to the whole set.
        /// </summary>
        public void Recheck_Sides() // i.e. all....
        {
            foreach (Block b in this)
            {
                foreach (Side s in b.Sides.Values)
                {
                    if (!b.Sides_Connected[s])
                    {
                        if (_Dict.ContainsKey(s.NeighborXYZ))
                        {
                            b.AddNeighbor(s.SType, _Dict[s.NeighborXYZ]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One tab-separated row per block, each prefixed with the set-level columns. An empty set
        /// yields an empty string even when a header is requested.
        /// </summary>
        public string Export(Boolean ExportHeader = false)
        {
            System.Text.StringBuilder SB = new System.Text.StringBuilder();
            bool DoHeader = ExportHeader;
            foreach (Block b in this)
            {
                if (DoHeader)
                {
                    SB.Append("BSetIdx" + "\t" + "Name" + "\t" + "Blocks" + "\t" + "Leaves" + "\t" +
                        "MaxDist2Leaves" + "\t");
                    SB.Append(b.Export(true) + "\r\n");
                    DoHeader = false;
                }

                SB.Append(Index.ToString() + "\t" + Name + "\t" + this.Count.ToString() + "\t" + Leaves.ToString() + "\t" +
                    MaxDistToLeaves.ToString() + "\t");
                SB.Append(b.Export(false) + "\r\n");
            }
            return SB.ToString();
        }


        /// <summary>
        /// Writes an optional header row of cell coordinates, then one row with 1 for each occupied
        /// cell and 0 for each empty one, walking x, then y, with z innermost. The sentinel
        /// defaults use the set's own bounds on each axis; any other value applies the same limits
        /// to all three axes. Blocks at 0,0,0 and 1,0,0 give the values 1 and 1, while minEach -1
        /// with maxEach 1 gives 27 cells.
        /// </summary>
        public string Tensor(Boolean ExportHeader = false, int minEach = int.MaxValue, int maxEach = int.MinValue)
        {
            System.Text.StringBuilder SB = new System.Text.StringBuilder();

            // Pass h = 0 writes the header and h = 1 the values, so both rows list the same cells
            // in the same order.
            for(int h = ExportHeader ? 0: 1; h < 2; h++)
            {
                if (h == 0)
                {
                    SB.Append("BSetIdx" + "\t" + "Name" + "\t" + "Blocks" + "\t" + "Leaves" + "\t" +
                        "MaxDist2Leaves" + "\t");
                } else { SB.Append(Index.ToString() + "\t" + Name + "\t" + this.Count.ToString() + "\t" + Leaves.ToString() + "\t" +
                    MaxDistToLeaves.ToString() + "\t");}
                for (int i = (int)(minEach == int.MaxValue ? X_Min : minEach); i <= (int)(maxEach ==int.MinValue ? X_Max: maxEach); i++)
                {
                    for (int j = (int)(minEach == int.MaxValue ? Y_Min : minEach); j <= (int)(maxEach == int.MinValue ? Y_Max : maxEach); j++)
                    {
                        for (int k = (int)(minEach == int.MaxValue ? Z_Min : minEach); k <= (int)(maxEach == int.MinValue ? Z_Max : maxEach); k++)
                        {
                            var xyz = new XYZ(i, j, k);
                            int v = _Dict.ContainsKey(xyz) ? 1 : 0;
                            if (h == 0)
                            {
                                SB.Append(xyz.ToString() + "\t");
                            } else { SB.Append(v.ToString() + "\t"); }
                        }
                    }
                }
                SB.Append("\r\n");
            }

            return SB.ToString();
        }


        #region IEnumerator implementation


        public IEnumerator<Block> GetEnumerator() { return _Dict.Values.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _Dict.Values.GetEnumerator(); }



        #endregion IEnumerator implementation
    }


    /// <summary>
    /// Each value must keep a matching entry in Side.Conjugate, and SetupSides relies on there being
    /// exactly six values numbered 0 to 5.
    /// </summary>
    public enum BlockSideType { u, d, l, r, f, b } // up, down, left, right, front, back

    public class Block
    {
        public XYZ XYZ;
        public int Index;
        public override string ToString() { XYZ xyz = XYZ; return xyz.ToString() + "  n=" + Neighbors.Count.ToString(); }
        public const char d = '\t';

        public string Attrib = "";

        /// <summary>
        /// A count of 1 marks a leaf.
        /// </summary>
        public int ConnectedSides => Sides_Connected.Values.Where(x => x == true).Count();
        public int DistToLeaf { set; get; }
        public Dictionary<BlockSideType, Side> Sides { set; get; }
        /// <summary>
        /// Keyed by Side instance, and Side does not override equality, so lookups must use the
        /// objects held in Sides.
        /// </summary>
        public Dictionary<Side, bool> Sides_Connected { set; get; }
        public Dictionary<BlockSideType, Block> Neighbors { set; get; }
        public BlockSet Parent { set; get; }



        /// <summary>
        /// A NaN position marks a block that has not been placed yet.
        /// </summary>
        private void Init()
        {
            XYZ = new XYZ(double.NaN, double.NaN, double.NaN);
            Sides = new Dictionary<BlockSideType, Side>();
            Neighbors = new Dictionary<BlockSideType, Block>() { };
            Sides_Connected = new Dictionary<Side, bool>() { };

            Parent = null;
            Index = -1;
        }

        /// <summary>
        /// Creates one unconnected Side for each BlockSideType by casting 0 to 5.
        /// </summary>
        private void SetupSides()
        {
            for (int s = 0; s < Side.BlockSideCount; s++) // Sides c.sType enumerate to 6
            {
                Side NS = new Side(this, (BlockSideType)s);
                Sides.Add(NS.SType, NS);
                Sides_Connected.Add(NS, false);
            }
        }


        /// <summary>
        /// Leaves Parent null, and AddNeighbor needs Parent.
        /// </summary>
        public Block()
        {
            Init();
            SetupSides();
        }

        public Block(BlockSet Parent, double x, double y, double z)
        {
            Init();
            this.XYZ = new XYZ(x, y, z);

            this.Parent = Parent;
            // The set's size before insertion becomes this block's position in insertion order.
            this.Index = Parent.Count;

            SetupSides();
        }

        public Block(Side Neighborside)
        {
            Init();

            Parent = Neighborside.Parent.Parent;
            this.Index = Parent.Count;
            // XYZ is set before SetupSides, because each Side works out its neighbour cell from
            // the parent's position.
            XYZ = Neighborside.NeighborXYZ;
            SetupSides();

            AddNeighbor(Side.Conjugate[Neighborside.SType], Neighborside.Parent); // Conjugate of a u is d, for instance
        }

        /// <summary>
        /// The first call recurses once with the conjugate side, and the ContainsValue check stops
        /// the second call, so the link becomes mutual. Neighbors.Add throws if that side type
        /// already has a neighbour.
        /// </summary>
        public void AddNeighbor(BlockSideType SType, Block NewNeighbor)
        {
            Neighbors.Add(SType, NewNeighbor);
            Side s = Sides[SType];

            this.Sides_Connected[s] = true;
            Parent.Sides_Open.Remove(s);
            Parent.Sides_Connected.Add(s);
            if (!NewNeighbor.Neighbors.ContainsValue(this)) { NewNeighbor.AddNeighbor(Side.Conjugate[SType], this); }
        }

        public string Export(bool Headers = false)
        {

            bool H = Headers;

            // Seven columns; with Headers set, each column shows its name instead of a value.
            return (H ? "Index" : Index.ToString()) + "\t" + (H ? "X" : this.XYZ.X.ToString()) + "\t" +
            (H ? "Y" : this.XYZ.Y.ToString()) + "\t" + (H ? "Z" : this.XYZ.Z.ToString()) + "\t" +
            (H ? "Sides" : ConnectedSides.ToString()) + "\t" + (H ? "DistToLeaf" : DistToLeaf.ToString()) + "\t" +
            (H ? "Attrib" : Attrib);
        }

    }


    /// <summary>
    /// Used as the dictionary key through default struct equality, so coordinates must match
    /// exactly; positions stay whole numbers because each step adds or subtracts 1.
    /// </summary>
    public struct XYZ
    {
        public double X;
        public double Y;
        public double Z;
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public override string ToString() { return X.ToString() + "," + Y.ToString() + "," + Z.ToString(); }
    }

    public class Side
    {
        public Block Parent;
        public const int BlockSideCount = 6;
        public BlockSideType SType;
        public static Dictionary<BlockSideType, BlockSideType> Conjugate = new Dictionary<BlockSideType, BlockSideType>()
        { { BlockSideType.u , BlockSideType.d }, { BlockSideType.d , BlockSideType.u },
            { BlockSideType.l , BlockSideType.r }, { BlockSideType.r , BlockSideType.l },
            { BlockSideType.b , BlockSideType.f }, { BlockSideType.f , BlockSideType.b }};

        /// <summary>
        /// A NaN in X means the neighbour cell has not been computed yet.
        /// </summary>
        private XYZ _NeighborXYZ = new XYZ(double.NaN, 0, 0);
        public override string ToString() { return SType.ToString(); }

        /// <summary>
        /// Computed on first read and then cached, so the parent must already be placed. Side r of
        /// a block at 0,0,0 faces 1,0,0; u and d move along z, and f and b move along y.
        /// </summary>
        public XYZ NeighborXYZ
        {
            get
            {
                if (double.IsNaN(_NeighborXYZ.X))
                {
                    double x = Parent.XYZ.X;
                    double y = Parent.XYZ.Y;
                    double z = Parent.XYZ.Z;
                    switch (SType)
                    {
                        case BlockSideType.u:
                            z -= 1;
                            break;
                        case BlockSideType.d:
                            z += 1;
                            break;
                        case BlockSideType.l:
                            x -= 1;
                            break;
                        case BlockSideType.r:
                            x += 1;
                            break;
                        case BlockSideType.f:
                            y += 1;
                            break;
                        case BlockSideType.b:
                            y -= 1;
                            break;
                    }
                    this._NeighborXYZ = new XYZ(x, y, z);
                }
                return _NeighborXYZ;
            }
        }

        public Side(Block ParentBlock, BlockSideType type)
        {
            this.Parent = ParentBlock;
            this.SType = type;
        }

    }


}
