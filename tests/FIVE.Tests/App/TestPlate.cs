/*
 * Writes a minimal InCell plate into a fresh temp folder so window tests can open a real plate
 * through INCELL_Folder. For well B - 3, field 0, it writes one 64x64 16-bit TIFF of constant
 * value 200 per time point, plus an XDCE file that lists them. Dispose deletes the folder and
 * everything in it.
 */
using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.Tests.App;

/// <summary>A one-well, one-field InCell XDCE plate in a temp folder (cut down from Pipeline/BatchSegmentationRunTests).</summary>
internal sealed class TestPlate : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("five-app-").FullName;
    public string XdcePath => Path.Combine(Dir, "PLATE1.xdce");

    public TestPlate(int timePoints = 1)
    {
        string images = "";
        // With timePoints 2 this writes files ending in t0 and t1, and two Image entries with
        // time_index 0 and 1 and timestamps 1 and 2, which gives the plate a time series.
        for (int t = 0; t < timePoints; t++)
        {
            string file = $"B - 3(fld 1 wv DAPI - t{t}).tif";
            using (var image = new Mat(64, 64, MatType.CV_16UC1, new Scalar(200)))
                Cv2.ImWrite(Path.Combine(Dir, file), image);
            images += $"""
                <Image filename="{file}" timestamp_sec="{1 + t}">
                  <Well label="B - 3"><Row number="2"/><Column number="3"/></Well>
                  <FocusPosition unit="um" z="10"/>
                  <PlatePosition_um x="100" y="200"/>
                  <Identifier field_index="0" time_index="{t}" wave_index="0" z_index="0"/>
                </Image>
                """;
        }
        File.WriteAllText(XdcePath, $"""
            <ImageStack PlateID="PLATE1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="64" width="64"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>{images}</Images>
            </ImageStack>
            """);
    }

    public INCELL_Folder Open() => new(XdcePath);

    public void Dispose() => Directory.Delete(Dir, true);
}
