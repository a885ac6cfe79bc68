/*
 * Writes each of the eight images as a TIFF and lists them all in one .xdce file, whose camera
 * size and 0.5 µm pixel size match the images. Write returns the plate folder for the command
 * tests to load.
 */
using OpenCvSharp;

namespace FIVE.Tests.Commands;

/// <summary>Writes a small InCell XDCE plate (wells B - 3 and C - 4, two fields, DAPI and GFP, 64x64 16-bit) into a folder.</summary>
internal static class TestPlate
{
    /// <summary>
    /// The well labels use the same spaced-dash form as the image entries.
    /// </summary>
    public static readonly string[] Wells = ["B - 3", "C - 4"];

    public static string Write(string folder, string plateId = "PLATE1", int size = 64)
    {
        var dir = Directory.CreateDirectory(Path.Combine(folder, plateId)).FullName;
        var images = new List<string>();
        foreach (var (well, row, col) in new[] { ("B - 3", 2, 3), ("C - 4", 3, 4) })
            for (int fov = 0; fov < 2; fov++)
                foreach (var (wv, name) in new[] { (0, "DAPI"), (1, "GFP") })
                {
                    // For example, field 0 of DAPI in B - 3 is named 'B - 3(fld 1 wv DAPI).tif',
                    // since field numbers in names start at 1.
                    string file = $"{well}(fld {fov + 1} wv {name}).tif";
                    // The background is 200 for wave 0 and 300 for wave 1, with a filled circle of
                    // value 3000 and radius size / 8 at the centre, which is 8 pixels for size 64.
                    using var image = new Mat(size, size, MatType.CV_16UC1, new Scalar(200 + 100 * wv));
                    Cv2.Circle(image, new Point(size / 2, size / 2), size / 8, new Scalar(3000), -1);
                    Cv2.ImWrite(Path.Combine(dir, file), image);
                    // The fields sit 1000 µm apart in x, at 100 and 1100, with y fixed at 200.
                    images.Add($"""
                        <Image filename="{file}" timestamp_sec="1">
                          <Well label="{well}"><Row number="{row}"/><Column number="{col}"/></Well>
                          <FocusPosition unit="um" z="10"/>
                          <PlatePosition_um x="{100 + 1000 * fov}" y="200"/>
                          <Identifier field_index="{fov}" time_index="0" wave_index="{wv}" z_index="0"/>
                        </Image>
                        """);
                }
        string xdcePath = Path.Combine(dir, plateId + ".xdce");
        File.WriteAllText(xdcePath, $"""
            <ImageStack PlateID="{plateId}">
              <AutoLeadAcquisitionProtocol>
                <Camera><Size height="{size}" width="{size}"/></Camera>
                <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/>
              </AutoLeadAcquisitionProtocol>
              <Images>{string.Concat(images)}</Images>
            </ImageStack>
            """);
        return dir;
    }
}
