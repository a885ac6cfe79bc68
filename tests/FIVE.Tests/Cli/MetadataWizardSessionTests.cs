/*
 * Drives the image-folder metadata session store of the MCP form against a temp folder holding two
 * 8x8 16-bit TIFFs. The first Preview, with no session id, opens a session and returns questions.
 * Later Preview and Create calls pass that id, and questions are resolved until ReadyToCreate
 * before creating. The root folder holding both plate folders is deleted in finally.
 */
using FIVE.VelveRia;
using FiveAvalonia.Cli.Mcp;
using OpenCvSharp;

namespace FIVE.Tests.Cli;

public sealed class MetadataWizardSessionTests
{
    /// <summary>
    /// The MCP metadata form: a session stays bound to its folder, Create is refused while a
    /// returned question is unresolved, accepting/answering every question unblocks it, and a
    /// created session is gone.
    /// </summary>
    [Fact]
    public void Session_BlocksCreateUntilQuestionsResolved_ThenWritesAndEnds()
    {
        var root = Directory.CreateTempSubdirectory("five-cli-wizard-").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(root, "Plate1")).FullName;
        // A second folder lets the test check that the session id is refused for a folder other
        // than the one it was opened on.
        var other = Directory.CreateDirectory(Path.Combine(root, "Other")).FullName;
        try
        {
            using (var img = new Mat(8, 8, MatType.CV_16UC1, new Scalar(1000)))
            {
                Cv2.ImWrite(Path.Combine(folder, "A01_f1.tif"), img);
                Cv2.ImWrite(Path.Combine(folder, "A01_f2.tif"), img);
            }
            var store = new ImageFolderMetadataWizardSessionStore();
            var preview = store.Preview(folder, null, null, null, null, null, null, null, null, null, null);
            Assert.False(preview.ReadyToCreate);
            Assert.NotEmpty(preview.Questions);
            var id = preview.SessionId;

            Assert.Throws<InvalidOperationException>(() => store.Create(folder, id, false));
            Assert.Throws<InvalidOperationException>(() => store.Preview(other, id, null, null, null, null, null, null, null, null, null));

            ImageFolderFileOverride[] files =
            [
                new() { FileName = "A01_f1.tif", WellLabel = "A01", Fov = 1, Wavelength = 1, TimePoint = 1 },
                new() { FileName = "A01_f2.tif", WellLabel = "A01", Fov = 2, Wavelength = 1, TimePoint = 1 },
            ];
            // Supplies plate id P1, a pixel size of 0.65 by 0.65, one DAPI channel, and a well,
            // field, wavelength and time point for each file.
            preview = store.Preview(folder, id, null, "P1", null, null, null, 0.65, 0.65, ["DAPI"], files);
            // Each pass accepts the first open question by its key. The guard of 10 passes stops
            // an endless loop if a question never resolves, and the assertion then lists the keys
            // and warnings left.
            for (var guard = 0; !preview.ReadyToCreate && guard < 10; guard++)
                preview = store.Preview(folder, id, preview.Questions[0].Key, null, null, null, null, null, null, null, null);
            Assert.True(preview.ReadyToCreate, string.Join(" | ", preview.Questions.Select(q => q.Key).Concat(preview.Warnings)));

            var created = store.Create(folder, id, false);
            Assert.Equal(id, created.SessionId);
            Assert.True(File.Exists(preview.OutputPath));
            Assert.Throws<InvalidOperationException>(() => store.Create(folder, id, false));
        }
        finally { Directory.Delete(root, true); }
    }
}
