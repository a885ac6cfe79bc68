/*
 * Holds a named cell filter built by the static factories and applies it to an analysis's cell
 * list. Its Name selects the behaviour in Apply, and DefineRows carries that filter's parameters.
 * Only the "Field Restrict" name changes anything: it drops cells whose field held too few or too
 * many cells.
 */
namespace FIVE.VelveRia
{
    public class Cell_Filter
    {
        public List<object> DefineRows;
        public string Name;
        public Cell_Filter()
        {
            DefineRows = new List<object>();
        }
        public static Cell_Filter Default_FieldRestrict(int LowCells, int HighCells)
        {
            return new Cell_Filter { DefineRows = { LowCells, HighCells }, Name = "Field Restrict" };
        }
        public static Cell_Filter Default_ColumnsRemove(IEnumerable<string> ColumnsToRemove)
        {
            return new Cell_Filter { DefineRows = { "" }, Name = "Columns Remove" };
        }
        internal void Apply(INCARTA_Analysis iNCARTA_Analysis)
        {
            if (Name == "Field Restrict")
            {
                List<INCARTA_Cell> Remove = new List<INCARTA_Cell>();
                int TtlCells_PerField;

                foreach (var i in iNCARTA_Analysis.Cells)
                {

                    // The cells-per-field value is stored as a string by the loader in
                    // INCARTA_Analysis, so it is parsed back to an int here.
                    TtlCells_PerField = int.Parse((string)i.DataPerHeader(INCARTA_Cell_Headers.col_CellsPerField));

                    // Both bounds are inclusive. With bounds 5 and 50, a cell from a field of 3
                    // cells is removed, while one from a field of 50 is kept.
                    if (TtlCells_PerField < (int)DefineRows[0] || TtlCells_PerField > (int)DefineRows[1])
                    {
                        Remove.Add(i);
                    }
                }
                iNCARTA_Analysis.Cells = iNCARTA_Analysis.Cells.Except(Remove).ToList();

            }


        }

        internal static Cell_Filter Default_Object0Remove()
        {
            return new Cell_Filter { DefineRows = { "" }, Name = "Object0 Remove" };
        }
    }
}
