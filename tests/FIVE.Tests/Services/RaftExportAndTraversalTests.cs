/*
 * Covers two services. RaftExportSettings parses the export dialog's text fields into typed
 * settings and formats them back. PlateTraversalService searches folder trees for plate folders.
 * The traversal test builds a temporary tree and deletes it in finally.
 */
using FiveAvalonia.Services;

namespace FIVE.Tests.Services;

public class RaftExportAndTraversalTests
{
    [Fact]
    public void RaftExportSettings_ReadsDialogFieldsAndWritesThemBack()
    {
        var fields = new Dictionary<string, string>
        {
            ["FOV(s)"] = "3-1, 5",
            ["Wavelength(s)"] = "All",
            ["Well(s)"] = "b 03; A1",
            ["Time Series"] = "Current",
            ["Crop Size"] = "5000",
        };

        // The Time Series field says Current, so TimeSeriesOrder is expected to come from the
        // fallback 7, and the requested crop of 5000 is expected to come out as 2048.
        var settings = RaftExportSettings.FromFieldValues(fields, "/out", fallbackTimeSeriesOrder: 7, fovOneBased: true);

        // One-based FOV text is stored zero based; a reversed range still counts.
        Assert.Equal(new[] { 0, 1, 2, 4 }, settings.Fovs);
        Assert.Null(settings.Wavelengths);
        // Wells are expected upper-cased, written letter-dash-number without leading zeros, and
        // sorted, so "b 03; A1" becomes A-1 then B-3.
        Assert.Equal(new[] { "A-1", "B-3" }, settings.Wells);
        Assert.Equal(7, settings.TimeSeriesOrder);
        Assert.Equal(2048, settings.CropSize);
        Assert.Equal("/out", settings.OutputFolder);

        var back = settings.ToFieldValues(fovOneBased: true);
        // The stored FOVs 0,1,2,4 are written one based and comma-joined without spaces, so the
        // 3-1 range does not come back as a range.
        Assert.Equal("1,2,3,5", back["FOV(s)"]);
        Assert.Equal("All", back["Wavelength(s)"]);
        // Without a selection every available value is used, negatives dropped.
        Assert.Equal(new[] { 1, 2 }, settings.ResolveWavelengths(new[] { 2, -1, 1, 2 }));
    }

    [Fact]
    public void FindPlates_StopsAtPlateFoldersAndAppliesThePrefix()
    {
        var root = Directory.CreateTempSubdirectory("five-traverse-");
        try
        {
            void Plate(string relative)
            {
                var folder = Path.Combine(root.FullName, relative);
                Directory.CreateDirectory(folder);
                // A plate folder is marked by an .xdce file named after the folder itself.
                File.WriteAllText(Path.Combine(folder, Path.GetFileName(folder) + ".xdce"), "<ImageStack/>");
            }
            Plate("PlateA");
            Plate(Path.Combine("PlateA", "PlateInner"));
            Plate(Path.Combine("Group", "PlateB"));
            Plate("Other");

            // PlateA and Group/PlateB are expected to match the prefix "plate" despite its case.
            // PlateInner is not reported because the search stops at PlateA, and the prefix
            // excludes Other.
            var result = new PlateTraversalService().FindPlates(new PlateTraversalRequest(new[] { root.FullName }, Prefix: "plate"));

            Assert.Equal(
                new[] { Path.Combine(root.FullName, "Group", "PlateB"), Path.Combine(root.FullName, "PlateA") },
                result.Plates.Select(p => p.Path.TrimEnd(Path.DirectorySeparatorChar)).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Throws<DirectoryNotFoundException>(() =>
                new PlateTraversalService().FindPlates(new PlateTraversalRequest(new[] { Path.Combine(root.FullName, "missing") })));
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }
}
