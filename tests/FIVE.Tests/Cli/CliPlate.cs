/*
 * Builds the plate the CLI tests run on, all inside a temp folder that Dispose deletes. Wells B -
 * 3 and C - 4 each get two 256x256 16-bit DAPI fields with three filled circles, and an XDCE file
 * places the fields 1000 um apart in x. A settings JSON is made by Segmentation.CreateRunSettings
 * for one active DAPI channel.
 */
using FIVE.VelveRia;
using OpenCvSharp;
using Seg = DORNEVIA.Seg.Segmentation;

namespace FIVE.Tests.Cli;

/// <summary>A small InCell plate in a temp folder: two wells of two 256x256 DAPI fields, three
/// nuclei of radius 12 at 3000 on background 200, plus a conventional seg/DI settings JSON leveled 200..3477 (gain 20).</summary>
public sealed class CliPlate : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("five-cli-").FullName;
    public string Xdce => Path.Combine(Dir, "PLATE1.xdce");
    public string Json => Path.Combine(Dir, "seg.json");

    public CliPlate()
    {
        var images = new List<string>();
        // Rows 2 and 3 and columns 3 and 4 match the labels B and C and 3 and 4. Fov 0 and 1
        // appear as fld 1 and fld 2 in the file names and as field_index 0 and 1 in the XDCE.
        foreach (var (well, row, col) in new[] { ("B - 3", 2, 3), ("C - 4", 3, 4) })
            for (int fov = 0; fov < 2; fov++)
            {
                string file = $"{well}(fld {fov + 1} wv DAPI).tif";
                using var image = new Mat(256, 256, MatType.CV_16UC1, new Scalar(200));
                foreach (var (x, y) in new[] { (70, 70), (180, 80), (120, 180) })
                    Cv2.Circle(image, new Point(x, y), 12, new Scalar(3000), -1);
                Cv2.ImWrite(Path.Combine(Dir, file), image);
                images.Add($"""
                    <Image filename="{file}" timestamp_sec="1">
                      <Well label="{well}"><Row number="{row}"/><Column number="{col}"/></Well>
                      <FocusPosition unit="um" z="10"/>
                      <PlatePosition_um x="{100 + 1000 * fov}" y="200"/>
                      <Identifier field_index="{fov}" time_index="0" wave_index="0" z_index="0"/>
                    </Image>
                    """);
            }
        File.WriteAllText(Xdce, $"""
            <ImageStack PlateID="PLATE1">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="256" width="256"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>{string.Concat(images)}</Images>
            </ImageStack>
            """);
        // Brightness_Low equals the background value 200 written into every image.
        var channel = new wvDisplayParam { wvIdx = 0, Active = true, ObjectAnalysis = true, DI_Analysis = true, Brightness = 20, Brightness_Low = 200, Color = "0000FF" };
        channel.Threshold = 4;
        Seg.CreateRunSettings(new DORNEVIA.Seg.CropImageSettings(true), new wvDisplayParams { List = [channel] }).Save(Json);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
