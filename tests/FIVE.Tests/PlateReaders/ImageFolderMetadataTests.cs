/*
 * Tests the image-folder metadata wizard on tiny PNGs whose names carry well, field, channel or
 * time tokens. Preview reports whether the answers suffice and which questions remain, and Create
 * writes the metadata and returns counts. INCELL_Folder.CreateWithImageFolderMetadata then loads
 * that metadata together with the folder as a plate. The files go into a per-test temp folder that
 * Dispose deletes.
 */
using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.Tests.PlateReaders;

public sealed class ImageFolderMetadataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-imagefolder-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private void WriteImages(params string[] names)
    {
        // Mat(3, 5) has 3 rows and 5 columns, so each image is 5 px wide and 3 px high, the size
        // asserted later.
        using var image = new Mat(3, 5, MatType.CV_8UC1, new Scalar(7));
        foreach (string name in names)
            Cv2.ImWrite(Path.Combine(_dir, name), image);
    }

    [Fact]
    public void Filename_tokens_become_wells_fields_and_channels_of_the_loaded_plate()
    {
        // Four files across two wells (B03, C11), two fields (s1, s2) and two channels (w1, w2).
        WriteImages("B03_s1_w1.png", "B03_s1_w2.png", "B03_s2_w1.png", "C11_s1_w1.png");
        var answers = new ImageFolderMetadataCreationAnswers { PixelWidthUm = 0.65 };

        var preview = ImageFolderMetadataWizard.Preview(_dir, answers);
        Assert.True(preview.ReadyToCreate, string.Join("; ", preview.Questions.Select(q => q.Key)));
        var created = ImageFolderMetadataWizard.Create(_dir, answers);

        Assert.Equal((4, 2, 2, 2), (created.ImageCount, created.WellCount, created.FovCount, created.WavelengthCount));
        var folder = INCELL_Folder.CreateWithImageFolderMetadata(created.OutputPath, _dir);
        // B03_s2_w1 maps to well "B - 3", field 2 − 1 = 1 and wavelength 1 − 1 = 0.
        var image = folder.XDCE.Images.Single(i => Path.GetFileName(i.FullPath) == "B03_s2_w1.png");
        // Tokens counted from 1 are stored 0-based; one pixel size is mirrored to both axes.
        Assert.Equal(("B - 3", 1, 0), (image.WellLabel, image.FOV, image.wavelength));
        Assert.Equal(0.65, folder.XDCE.PixelHeight_in_um);
        // Width and height come from the image itself: 5 by 3.
        Assert.Equal((5, 3), (folder.XDCE.ImageWidth_in_Pixels, folder.XDCE.ImageHeight_in_Pixels));
        // Without a stage position, fields are laid side by side: field 1 starts one image width on.
        Assert.Equal(5 * 0.65, image.PlateX_um, 3);
    }

    [Fact]
    public void Files_without_a_distinguishing_token_need_an_answer_and_collide_as_one_identity()
    {
        WriteImages("cells_a.png", "cells_b.png");
        // Neither cells_a nor cells_b carries a well, field or channel token, so the wizard cannot
        // tell what separates the two files.
        var answers = new ImageFolderMetadataCreationAnswers { PixelWidthUm = 0.5, DefaultWellLabel = "A01" };

        var preview = ImageFolderMetadataWizard.Preview(_dir, answers);
        Assert.False(preview.ReadyToCreate);
        Assert.Contains(preview.Questions, q => q.Key == "fileRole" && q.Required);
        Assert.Throws<InvalidDataException>(() => ImageFolderMetadataWizard.Create(_dir, answers));

        // Declaring the differing part a wavelength gives one well, one field and two channels.
        answers.FileRole = "wavelengths";
        var created = ImageFolderMetadataWizard.Create(_dir, answers);
        Assert.Equal((1, 1, 2), (created.WellCount, created.FovCount, created.WavelengthCount));

        // Two overrides giving both files one identity make the metadata unloadable.
        var metadata = ImageFolderMetadata.Load(created.OutputPath);
        // Setting both files' wavelength to 0 gives them the same identity, so loading must throw.
        metadata.Files.ForEach(f => f.Wavelength = 0);
        metadata.Save(created.OutputPath);
        Assert.Throws<InvalidDataException>(() => INCELL_Folder.CreateWithImageFolderMetadata(created.OutputPath, _dir));
    }

    [Fact]
    public void Time_and_channel_tokens_are_not_read_as_a_well()
    {
        // The t and ch tokens carry time and channel numbers; neither may be taken as a well.
        WriteImages("run_t1_ch1.png", "run_t2_ch1.png", "run_t1_ch2.png");

        var preview = ImageFolderMetadataWizard.Preview(_dir, new ImageFolderMetadataCreationAnswers { PixelWidthUm = 0.5 });
        // No token names a well, so the well is asked for.
        Assert.Contains(preview.Questions, q => q.Key == "defaultWellLabel" && q.Required);
    }
}
