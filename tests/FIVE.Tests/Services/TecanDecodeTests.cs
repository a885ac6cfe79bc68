/*
 * Runs TecanProcessingService.DecodeToCsv on small hand-written protocol XML files and checks the
 * two CSVs it writes. One CSV holds the layout as dispensed and the other the layout after the
 * plate's randomization moves. Rows are read by dropping blank lines and the header, then matched
 * by prefix so trailing columns are not pinned. The second test switches CurrentCulture and
 * restores it in finally so later tests keep the original culture.
 */
using FiveAvalonia.Services;

namespace FIVE.Tests.Services;

public class TecanDecodeTests
{
    [Fact]
    public void Decode_WritesProtocolLayoutAndRandomizedLayout()
    {
        var folder = Directory.CreateTempSubdirectory("five-tecan-");
        try
        {
            // One 1x3 plate: drug A in (0,0) and drug B in (0,1); randomization moves (0,0) to (0,2).
            string protocol = Path.Combine(folder.FullName, "run.tdd");
            File.WriteAllText(protocol, """
                <Root><Protocol>
                  <Fluids><Fluid ID="1"><Name>DrugA</Name></Fluid><Fluid ID="2"><Name>DrugB</Name></Fluid></Fluids>
                  <Plates><Plate><Rows>1</Rows><Cols>3</Cols><Name>P1</Name>
                    <Wells><Well Row="0" Col="0"><Fluid ID="1">1.5</Fluid></Well><Well Row="0" Col="1"><Fluid ID="2">2</Fluid></Well></Wells>
                    <Randomize><Well R="0" C="0" ToR="0" ToC="2" /></Randomize>
                  </Plate></Plates>
                </Protocol></Root>
                """);

            // Both CSVs are written into the temporary folder, which the finally block deletes.
            var result = new TecanProcessingService().DecodeToCsv(protocol, folder.FullName);

            string[] Rows(string path) => File.ReadAllLines(path).Where(l => l.Length > 0).Skip(1).ToArray();
            var pre = Rows(result.PreCsvPath);
            var post = Rows(result.PostCsvPath);
            Assert.Equal(3, pre.Length);
            Assert.StartsWith("A, 1, DrugA,  1.5,", pre[0]);
            Assert.StartsWith("A, 2, DrugB,  2,", pre[1]);
            // A well with no Fluid element, here column 3, is listed as Diluent rather than
            // skipped, which gives three rows for the 1x3 plate.
            Assert.StartsWith("A, 3, Diluent,", pre[2]);
            // After randomization the contents of A1 sit in A3.
            Assert.StartsWith("A, 3, DrugA,  1.5,", post[2]);
            // Well A2 is not named in the Randomize block, so it keeps its contents.
            Assert.StartsWith("A, 2, DrugB,  2,", post[1]);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void Decode_OnACommaDecimalLocale_KeepsDosesInTheirColumns()
    {
        var folder = Directory.CreateTempSubdirectory("five-tecan-");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // A German desktop writes 1,5 for 1.5, which would split a dose into two CSV columns.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            string protocol = Path.Combine(folder.FullName, "run.tdd");
            File.WriteAllText(protocol, """
                <Root><Protocol>
                  <Fluids><Fluid ID="1"><Name>DrugA</Name></Fluid><Fluid ID="2"><Name>DrugB</Name></Fluid></Fluids>
                  <Plates><Plate><Rows>1</Rows><Cols>1</Cols><Name>P1</Name>
                    <Wells><Well Row="0" Col="0"><Fluid ID="1">1.5</Fluid><Fluid ID="2">0.25</Fluid></Well></Wells>
                  </Plate></Plates>
                </Protocol></Root>
                """);

            var result = new TecanProcessingService().DecodeToCsv(protocol, folder.FullName);

            // ElementAt(1) is the first data row after the header. Both fluids of the single well
            // share one line, and 0.25 must keep its dot under de-DE for the columns to line up.
            Assert.Equal("A, 1, DrugA,  1.5, DrugA, DrugB,0.25,", File.ReadAllLines(result.PreCsvPath).Where(l => l.Length > 0).ElementAt(1));
        }
        finally
        {
            // Culture is restored before the delete, so a failed delete cannot leave de-DE set for
            // later tests.
            System.Globalization.CultureInfo.CurrentCulture = culture;
            folder.Delete(recursive: true);
        }
    }
}
