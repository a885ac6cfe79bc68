/*
 * Writes a small comma-separated cell table to a temporary file, loads it with
 * Simple_Collector.LoadInCartaFile, and checks that rows come back as cells grouped by plate,
 * results, well and field, with the repeated FOV header removed and the two-field row skipped.
 */
using FIVE.VelveRia;

namespace FIVE.Tests.PlateReaders;

public class IncartaTableTests
{
    [Fact]
    public void A_cell_table_is_grouped_by_plate_results_well_and_field_with_broken_rows_dropped()
    {
        string path = Path.GetTempFileName();
        try
        {
            // The second FOV column repeats the first and is dropped from every row.
            File.WriteAllText(path, "PLATEID,RESULTSID,WELL LABEL,FOV,OBJECT ID,NUC AREA WV1,FOV\n" +
                "FIV123P1,R1,B - 3,1,1,55,1\nFIV123P1,R1,B - 3,1,2,60,1\nFIV123P1,R1,B - 3,2,1,70,2\nshort,row\n");
            var table = Simple_Collector.LoadInCartaFile(path);

            // Three of the four data rows survive, because the row "short,row" has only two
            // values.
            Assert.Equal(3, table.Cells.Count());
            Assert.Equal(1, table.Headers.Names.Count(n => n == "FOV"));
            Assert.All(table.Cells, c => Assert.Equal("FIV123", c.DataPerHeader("FIVNUM")));
            // Four Single calls reach the one well, B - 3, whose count of two matches its two FOV
            // values, 1 and 2.
            var well = table.Single().Single().Single().Single();
            Assert.Equal("B - 3", well.WellLabel);
            Assert.Equal(2, well.Count());
            // Cells keep file order, so the last one is the FOV 2 row with area 70.
            Assert.Equal("70", table.Cells.Last().DataPerHeader("NUC AREA WV1"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
