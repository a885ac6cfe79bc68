/*
 * Holds an ordered list of BlockSet objects and renders them all as text. Export and Tensor each
 * concatenate the per-set output in insertion order, passing a flag that is true only for the
 * first set. Tensor first computes a single Min and Max over every set's X, Y and Z bounds, so all
 * sets share one range. BlockSetGo builds a numbered collection of generated sets and writes both
 * renderings to files.
 */
using System.Collections;
using System.Text;

namespace FIVE.MLProjects_3DBlocks
{
    public class BlockSetCollection : IEnumerable<BlockSet>
    {
        private List<BlockSet> _List;
        public int Count => _List.Count;

        public BlockSetCollection()
        {
            _List = new List<BlockSet>();
        }

        public void Add(BlockSet BSet)
        {
            _List.Add(BSet);
        }

        public BlockSet this[int index]
        {
            get { return _List[index]; }
        }

        public string Export()
        {
            StringBuilder sb = new StringBuilder();
            // Only the first set receives true; every later set receives false.
            bool bIsFirst = true;
            foreach(var BSet in this)
            {
                sb.Append(BSet.Export(bIsFirst));
                bIsFirst = false;
            }
            return sb.ToString();
        }

        public string Tensor()
        {
            // One range across all three axes and all sets, so each set is rendered against the
            // same Min and Max rather than its own bounds.
            int Min = (int)Math.Min(Math.Min(this.Min(x=>x.X_Min),
                                                   this.Min(x => x.Y_Min)),
                                                   this.Min(x => x.Z_Min));

            int Max = (int)Math.Max(Math.Max(this.Max(x => x.X_Max),
                                                   this.Max(x => x.Y_Max)),
                                                   this.Max(x => x.Z_Max));

            StringBuilder sb = new StringBuilder();
            bool bIsFirst = true;
            foreach (var BSet in this)
            {
                sb.Append(BSet.Tensor(bIsFirst,Min,Max));
                bIsFirst = false;
            }
            return sb.ToString();
        }

        public static void BlockSetGo( int BlockSets, int BlocksPerSet)
        {
            BlockSetCollection BSet = new BlockSetCollection();
            for(int i = 0; i < BlockSets; ++i)
            {
                BSet.Add(BlockSet.GenerateInterconnected(BlocksPerSet));
                // The Index is assigned to the set just added, numbering the sets 0 to BlockSets -
                // 1 in insertion order.
                BSet[BSet.Count - 1].Index = i;
            }

            string P = @"R:\FIVE\EXP\FIV688\1 Data\";
            string F = "Blocks3D_05.txt";
            File.WriteAllText(Path.Combine(P, F), BSet.Export());

            // The same folder is reused and only the file name changes for the tensor output.
            F = "Tensor3D_05.txt";
            File.WriteAllText(Path.Combine(P, F), BSet.Tensor());
        }

        public IEnumerator<BlockSet> GetEnumerator()
        {
            return _List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _List.GetEnumerator();
        }
    }
}
