using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    private const int StitchedPreviewMaxSide = 480;

    /// <summary>
    /// Draws the stitched output of one estimate scaled to fit the preview: each tile filled in
    /// grey, and outlined when drawRectangles is set.
    /// </summary>
    internal static ImageBuffer BuildStitchedPreviewBuffer(StitchedPreviewEstimate estimate, bool drawRectangles)
    {
        double scale = Math.Min(1.0, StitchedPreviewMaxSide / (double)Math.Max(1, Math.Max(estimate.OutputWidth, estimate.OutputHeight)));
        int width = Math.Max(1, (int)Math.Round(estimate.OutputWidth * scale));
        int height = Math.Max(1, (int)Math.Round(estimate.OutputHeight * scale));
        using var canvas = new Mat(height, width, MatType.CV_8UC3, new OpenCvSharp.Scalar(32, 32, 32));
        foreach (var tile in estimate.Tiles ?? [])
        {
            var rect = new Rect((int)(tile.Left * scale), (int)(tile.Top * scale),
                Math.Max(1, (int)Math.Round(tile.Width * scale)), Math.Max(1, (int)Math.Round(tile.Height * scale)));
            Cv2.Rectangle(canvas, rect, new OpenCvSharp.Scalar(110, 110, 110), -1);
            if (drawRectangles)
                Cv2.Rectangle(canvas, rect, new OpenCvSharp.Scalar(0, 200, 255), 1);
        }
        return ImageExportService.BgrMatToBgraImageBuffer(canvas);
    }

    /// <summary>
    /// A dark preview carrying the error message, shown when the stitch cannot be previewed.
    /// </summary>
    internal static ImageBuffer BuildStitchedPreviewErrorBuffer(string message)
    {
        using var canvas = new Mat(StitchedPreviewMaxSide / 2, StitchedPreviewMaxSide, MatType.CV_8UC3, new OpenCvSharp.Scalar(32, 32, 32));
        Cv2.PutText(canvas, string.IsNullOrWhiteSpace(message) ? "Preview unavailable" : message, new Point(10, StitchedPreviewMaxSide / 4),
            HersheyFonts.HersheySimplex, 0.45, new OpenCvSharp.Scalar(80, 80, 255), 1, LineTypes.AntiAlias);
        return ImageExportService.BgrMatToBgraImageBuffer(canvas);
    }
}
