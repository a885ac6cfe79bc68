/*
 * Turns segmentation preview buffers and their vector draw commands into 3-channel BGR OpenCV
 * images and writes them to disk. It also fills the spot-detection threshold fields of crop
 * settings. Each writer goes through RenderBufferWithCommands, which converts pixels and then
 * paints the commands, and then WritePreviewImage, which picks PNG or JPEG from the shared
 * PreviewUsesJpeg flag and encoder parameters. Crop rectangles are first rescaled from a reference
 * image size to the rendered size, then clamped to whole pixels. The comparison writer lays
 * several crops side by side on one canvas.
 */
using System.Globalization;
using System.Numerics;
using FIVE.Geometry;
using FIVE.RaftCal;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Seg;
using OpenCvSharp;
using Scalar = OpenCvSharp.Scalar;
using OpenCvSharp.Dnn;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
	/// <summary>
	/// Background subtraction counts as on only when the flag is set and the radius is positive.
	/// When it is off, the stored radius and minimum-above value are 0. Areas are forced to be
	/// ordered: minArea 0 with maxArea -5 becomes min 1 and max 1.
	/// </summary>
	private static void SetSpotThreshold(CropImageSettings crop, int threshold, int maxThreshold, int minArea, int maxArea, bool useBackground, int backgroundRadius)
	{
		threshold = NormalizeThreshold(threshold);
		// The max threshold is normalized only after the threshold itself, because its
		// normalization takes the final threshold as input.
		maxThreshold = NormalizeMaxThreshold(maxThreshold, threshold);
		bool backgroundEnabled = useBackground && backgroundRadius > 0;
		int effectiveRadius = (backgroundEnabled ? backgroundRadius : 0);
		crop.Spot_Detection_Threshold = threshold;
		// The raw text encodes the same values the typed fields hold. For example, threshold 40,
		// max 80 and radius 15 with background on give "40..80/15".
		crop.Spot_Detection_Threshold_Raw = BuildFeatureThresholdText(threshold, maxThreshold, backgroundEnabled, effectiveRadius);
		crop.Spot_Bg_Use = backgroundEnabled;
		crop.Spot_BgRadius = effectiveRadius;
		crop.Spot_Bg_MinAbove = (backgroundEnabled ? 12 : 0);
		crop.Spot_Min_Area = Math.Max(1, minArea);
		crop.Spot_Max_Area = Math.Max(crop.Spot_Min_Area, maxArea);
	}

	/// <summary>
	/// Passes max 0, so the text never carries a range part.
	/// </summary>
	private static string BuildFeatureThresholdText(int threshold, bool bgUse, int bgRadius)
	{
		return BuildFeatureThresholdText(threshold, 0, bgUse, bgRadius);
	}

	/// <summary>
	/// Builds "T", "T..M" when M is positive, and appends "/R" when background is used. Invariant
	/// culture keeps locale separators out of the numbers. For example, threshold 30 with max 0 and
	/// no background gives "30".
	/// </summary>
	private static string BuildFeatureThresholdText(int threshold, int maxThreshold, bool bgUse, int bgRadius)
	{
		string text = threshold.ToString(CultureInfo.InvariantCulture);
		if (maxThreshold > 0)
		{
			text = text + ".." + maxThreshold.ToString(CultureInfo.InvariantCulture);
		}
		if (!bgUse)
		{
			return text;
		}
		// A radius of 0 or less still prints as 1 here, so the text never shows "/0".
		return text + "/" + Math.Max(1, bgRadius).ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// In JPEG mode the extension is swapped, so callers must use the returned path rather than the
	/// one they passed. A failed encode throws instead of returning false.
	/// </summary>
	private static string WritePreviewImage(string path, Mat mat)
	{
		string outputPath = (PreviewUsesJpeg ? Path.ChangeExtension(path, ".jpg") : path);
		int[] encodeParams = (PreviewUsesJpeg ? JpegParams : FastPngParams);
		if (!Cv2.ImWrite(outputPath, mat, encodeParams))
		{
			throw new IOException("OpenCV failed to write segmentation preview image: " + outputPath);
		}
		return outputPath;
	}

	/// <summary>
	/// Writes the four stage images in numbered order, then a crop of the fourth stage labelled
	/// "Suggested". With no reference size given, the rectangle is used as-is in rendered pixels,
	/// and a null rectangle yields the centred half-size crop. The raw path stays empty and the
	/// last two set members are null.
	/// </summary>
	private static SegmentationPreviewImageSet WritePreviewImageSet(string outputDirectory, string stem, SegmentationPreviewResult preview, RectangleF? cropRectangle)
	{
		string originalImagePath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_1_original.png"), preview.Original, preview.OriginalCommands);
		string thresholdedImagePath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_2_threshold.png"), preview.Thresholded, preview.ThresholdCommands);
		string objectImagePath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_3_objects.png"), preview.Secondary, preview.SecondaryCommands);
		string resultImagePath = WritePreviewBuffer(Path.Combine(outputDirectory, stem + "_4_result.png"), preview.Fourth, preview.FourthCommands);
		string rawImagePath = "";
		// This path is null when the fourth buffer is null, while the stage images above still
		// render a black placeholder in that case.
		string cropPath = WritePreviewCrop(Path.Combine(outputDirectory, stem + "_crop.png"), preview.Fourth, preview.FourthCommands, cropRectangle, "Suggested", default(int?), default(int?));
		return new SegmentationPreviewImageSet(originalImagePath, thresholdedImagePath, objectImagePath, resultImagePath, rawImagePath, cropPath, null, null);
	}

	/// <summary>
	/// Renders, makes sure the directory exists, writes the file, then disposes the rendered Mat.
	/// </summary>
	private static string WritePreviewBuffer(string path, ImageBuffer buffer, IReadOnlyList<DrawCommand> commands)
	{
		using Mat mat = RenderBufferWithCommands(buffer, commands);
		Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
		return WritePreviewImage(path, mat);
	}

	/// <summary>
	/// Returns null instead of writing when there is no buffer or the clamped crop is empty.
	/// </summary>
	private static string WritePreviewCrop(string path, ImageBuffer buffer, IReadOnlyList<DrawCommand> commands, RectangleF? cropRectangle, string label, int? cropReferenceWidth = null, int? cropReferenceHeight = null)
	{
		if (buffer == null)
		{
			return null;
		}
		using Mat source = RenderBufferWithCommands(buffer, commands);
		// For a non-empty source the clamped rectangle is always at least 1x1, so the check below
		// only catches a zero-size render.
		Rect cropRect = ToClampedCropRect(ScaleCropRectangle(cropRectangle, cropReferenceWidth, cropReferenceHeight, source.Width, source.Height), source.Width, source.Height);
		if (cropRect.Width <= 0 || cropRect.Height <= 0)
		{
			return null;
		}
		using Mat region = new Mat(source, cropRect);
		using Mat cropped = region.Clone();
		// Font scale follows crop width: 300 pixels gives 0.6, clamped to 0.45–1.1. The baseline
		// sits at least 24 pixels down so the text is not cut off at the top.
		DrawOutlinedText(cropped, label, new OpenCvSharp.Point(10, Math.Max(24, cropped.Height / 14)), Math.Clamp((double)cropped.Width / 500.0, 0.45, 1.1), 2);
		Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
		return WritePreviewImage(path, cropped);
	}

	/// <summary>
	/// Crops every non-null pane with the same rectangle and places the crops left to right in
	/// equal panels sized to the largest crop. Labels go either in a 48-pixel header strip or over
	/// the panel itself. The crop Mats are owned by the list and disposed in finally, even when
	/// rendering or writing throws. Returns null when no pane produced a crop.
	/// </summary>
	private static string WritePreviewCropComparison(string path, IReadOnlyList<(string Label, ImageBuffer Buffer, IReadOnlyList<DrawCommand> Commands)> panes, RectangleF? cropRectangle, int? cropReferenceWidth = null, int? cropReferenceHeight = null, int minimumPanelWidth = 0, bool headerAbove = false)
	{
		List<(string Label, Mat Mat)> crops = new List<(string, Mat)>();
		try
		{
			foreach (var pane in panes)
			{
				string label = pane.Label;
				ImageBuffer buffer = pane.Buffer;
				IReadOnlyList<DrawCommand> commands = pane.Commands;
				if (buffer == null)
				{
					continue;
				}
				using Mat source = RenderBufferWithCommands(buffer, commands);
				Rect cropRect = ToClampedCropRect(ScaleCropRectangle(cropRectangle, cropReferenceWidth, cropReferenceHeight, source.Width, source.Height), source.Width, source.Height);
				if (cropRect.Width > 0 && cropRect.Height > 0)
				{
					using Mat region = new Mat(source, cropRect);
					// Not in a using block because the list keeps it. The finally block disposes
					// it.
					Mat cropped = region.Clone();
					crops.Add((label, cropped));
				}
			}
			if (crops.Count == 0)
			{
				return null;
			}
			int maxWidth = crops.Max<(string, Mat)>(((string Label, Mat Mat) item) => item.Mat.Width);
			int maxHeight = crops.Max<(string, Mat)>(((string Label, Mat Mat) item) => item.Mat.Height);
			// Only scales up. For example, crops 200 and 150 wide with a minimum of 400 give a
			// scale of 2 and a panel width of 400.
			double scale = ((minimumPanelWidth > 0 && maxWidth < minimumPanelWidth) ? ((double)minimumPanelWidth / (double)Math.Max(1, maxWidth)) : 1.0);
			int panelWidth = Math.Max(1, (int)Math.Round((double)maxWidth * scale));
			int panelHeight = Math.Max(1, (int)Math.Round((double)maxHeight * scale));
			int headerHeight = (headerAbove ? 48 : 0);
			using Mat canvas = new Mat(panelHeight + headerHeight, panelWidth * crops.Count, MatType.CV_8UC3, Scalar.Black);
			for (int i = 0; i < crops.Count; i++)
			{
				using Mat panel = ResizeToFit(crops[i].Mat, panelWidth, panelHeight);
				if (headerAbove)
				{
					using (Mat header = new Mat(canvas, new Rect(i * panelWidth, 0, panelWidth, headerHeight)))
					{
						DrawOutlinedText(header, crops[i].Label, new OpenCvSharp.Point(10, headerHeight - 12), Math.Clamp((double)panel.Width / 500.0, 0.45, 1.1), 2);
					}
				}
				else
				{
					DrawOutlinedText(panel, crops[i].Label, new OpenCvSharp.Point(10, Math.Max(24, panel.Height / 14)), Math.Clamp((double)panel.Width / 500.0, 0.45, 1.1), 2);
				}
				using Mat dest = new Mat(canvas, new Rect(i * panelWidth, headerHeight, panel.Width, panel.Height));
				panel.CopyTo(dest);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
			return WritePreviewImage(path, canvas);
		}
		finally
		{
			foreach (var (_, cropMat) in crops)
			{
				cropMat.Dispose();
			}
		}
	}

	/// <summary>
	/// A null buffer becomes a black square placeholder. The caller owns and must dispose the
	/// returned Mat.
	/// </summary>
	private static Mat RenderBufferWithCommands(ImageBuffer buffer, IReadOnlyList<DrawCommand> commands)
	{
		Mat mat = ((buffer == null) ? new Mat(DefaultSegmentationPreviewCropWidth, DefaultSegmentationPreviewCropWidth, MatType.CV_8UC3, Scalar.Black) : ImageBufferToBgrMat(buffer));
		DrawCommands(mat, commands);
		return mat;
	}

	/// <summary>
	/// Dispatches each command on its runtime type, and command types it does not match are
	/// skipped. Only polyline points are clamped into the image. Text and dot positions are only
	/// rounded.
	/// </summary>
	private static void DrawCommands(Mat mat, IReadOnlyList<DrawCommand> commands)
	{
		if (commands == null || commands.Count == 0 || mat.Empty())
		{
			return;
		}
		foreach (DrawCommand command in commands)
		{
			DrawPolyline drawPolyline;
			if ((object)(drawPolyline = command as DrawPolyline) != null)
			{
				OpenCvSharp.Point[] points = drawPolyline.Points.Select((OpenCvSharp.Point2f p) => new OpenCvSharp.Point(Math.Clamp((int)Math.Round((double)p.X), 0, Math.Max(0, mat.Width - 1)), Math.Clamp((int)Math.Round((double)p.Y), 0, Math.Max(0, mat.Height - 1)))).ToArray();
				// Clamping can collapse points, but only a polyline with fewer than 2 points is
				// dropped.
				if (points.Length < 2)
				{
					continue;
				}
				// Drawn open, with thickness rounded and held at 1 or more.
				Cv2.Polylines(mat, [points], false, ToBgrScalar(drawPolyline.Color), Math.Max(1, (int)Math.Round((double)drawPolyline.Thickness)), LineTypes.AntiAlias);
				continue;
			}
			DrawText drawText;
			if ((object)(drawText = command as DrawText) != null)
			{
				// FontSize 12 maps to scale 0.5, clamped to 0.35–2.0. Bold only doubles the stroke
				// thickness.
				DrawOutlinedText(mat, drawText.Value, new OpenCvSharp.Point((int)Math.Round(drawText.Position.X), (int)Math.Round(drawText.Position.Y)), Math.Clamp((double)drawText.FontSize / 24.0, 0.35, 2.0), drawText.Bold ? 2 : 1, (Scalar?)ToBgrScalar(drawText.Color));
				continue;
			}
			DrawDot drawDot;
			if ((object)(drawDot = command as DrawDot) != null)
			{
				// The filled disc is drawn first so the optional stroke ring lands on top of it.
				Cv2.Circle(mat, new OpenCvSharp.Point((int)Math.Round(drawDot.Center.X), (int)Math.Round(drawDot.Center.Y)), Math.Max(1, (int)Math.Round((double)drawDot.Radius)), ToBgrScalar(drawDot.Fill), -1, LineTypes.AntiAlias);
				if (drawDot.Stroke.HasValue)
				{
					Cv2.Circle(mat, new OpenCvSharp.Point((int)Math.Round(drawDot.Center.X), (int)Math.Round(drawDot.Center.Y)), Math.Max(1, (int)Math.Round((double)drawDot.Radius)), ToBgrScalar(drawDot.Stroke.Value), Math.Max(1, (int)Math.Round((double)drawDot.StrokeThickness)), LineTypes.AntiAlias);
				}
				continue;
			}
			DrawRectangle drawRectangle;
			if ((object)(drawRectangle = command as DrawRectangle) != null)
			{
				DrawRectangleCommand(mat, drawRectangle.TopLeft.X, drawRectangle.TopLeft.Y, drawRectangle.Width, drawRectangle.Height, drawRectangle.Fill, drawRectangle.Stroke, drawRectangle.StrokeThickness);
			}
		}
	}

	/// <summary>
	/// Left and top are clamped inside the image, and size is kept at 1 or more and then trimmed at
	/// the right and bottom edges. For example, on a 100-wide image, left 90 with width 30 becomes
	/// x 90 and width 10. A negative left shifts to 0 without shrinking the width.
	/// </summary>
	private static void DrawRectangleCommand(Mat mat, float left, float top, float width, float height, ColorRgba? fill, ColorRgba? stroke, float strokeThickness)
	{
		Rect rect = new Rect(Math.Clamp((int)Math.Round((double)left), 0, Math.Max(0, mat.Width - 1)), Math.Clamp((int)Math.Round((double)top), 0, Math.Max(0, mat.Height - 1)), Math.Max(1, (int)Math.Round((double)width)), Math.Max(1, (int)Math.Round((double)height)));
		rect.Width = Math.Min(rect.Width, mat.Width - rect.X);
		rect.Height = Math.Min(rect.Height, mat.Height - rect.Y);
		if (rect.Width > 0 && rect.Height > 0)
		{
			if (fill.HasValue)
			{
				// The fill is drawn before the stroke so the outline stays visible.
				Cv2.Rectangle(mat, rect, ToBgrScalar(fill.Value), -1, LineTypes.AntiAlias);
			}
			if (stroke.HasValue)
			{
				Cv2.Rectangle(mat, rect, ToBgrScalar(stroke.Value), Math.Max(1, (int)Math.Round((double)strokeThickness)), LineTypes.AntiAlias);
			}
		}
	}

	private static void DrawOutlinedText(Mat image, string text, OpenCvSharp.Point origin, double fontScale, int thickness, Scalar? foreground = null)
	{
		Scalar color;
		Scalar? scalar = foreground;
		color = (scalar.HasValue ? scalar.GetValueOrDefault() : Scalar.White);
		// A black pass 3 pixels thicker is drawn under the coloured text, giving an outline
		// readable on any background. The colour defaults to white.
		Cv2.PutText(image, text ?? "", origin, HersheyFonts.HersheySimplex, fontScale, Scalar.Black, thickness + 3, LineTypes.AntiAlias);
		Cv2.PutText(image, text ?? "", origin, HersheyFonts.HersheySimplex, fontScale, color, thickness, LineTypes.AntiAlias);
	}

	private static Scalar ToBgrScalar(ColorRgba color)
	{
		// Reorders to OpenCV's blue-green-red channel order, with alpha carried as the fourth
		// component.
		return new Scalar(color.B, color.G, color.R, color.A);
	}

	/// <summary>
	/// Letterboxes the source: one uniform scale keeps the aspect ratio and the image is centred on
	/// black. For example, 200x100 into 400x400 uses scale 2, gives 400x200, and is placed at y
	/// 100. The clone path keeps the source type, while the other path is always 8-bit BGR.
	/// </summary>
	private static Mat ResizeToFit(Mat source, int width, int height)
	{
		if (source.Width == width && source.Height == height)
		{
			return source.Clone();
		}
		Mat result = new Mat(height, width, MatType.CV_8UC3, Scalar.Black);
		double scale = Math.Min((double)width / (double)source.Width, (double)height / (double)source.Height);
		int scaledWidth = Math.Max(1, (int)Math.Round((double)source.Width * scale));
		int scaledHeight = Math.Max(1, (int)Math.Round((double)source.Height * scale));
		using Mat resized = new Mat();
		Cv2.Resize(source, resized, new OpenCvSharp.Size(scaledWidth, scaledHeight), 0.0, 0.0, InterpolationFlags.Area);
		int x = (width - scaledWidth) / 2;
		int y = (height - scaledHeight) / 2;
		using Mat dest = new Mat(result, new Rect(x, y, scaledWidth, scaledHeight));
		resized.CopyTo(dest);
		return result;
	}

	/// <summary>
	/// Maps a rectangle given in reference-image coordinates onto the target size. Reference
	/// 1000x800 and target 500x400 turn (100,100,200,200) into (50,50,100,100). Missing or
	/// non-positive inputs, or sizes within 1 pixel in both directions, return it unchanged.
	/// </summary>
	private static RectangleF? ScaleCropRectangle(RectangleF? cropRectangle, int? referenceWidth, int? referenceHeight, int targetWidth, int targetHeight)
	{
		if (!cropRectangle.HasValue || !referenceWidth.HasValue || !referenceHeight.HasValue || referenceWidth.Value <= 0 || referenceHeight.Value <= 0 || targetWidth <= 0 || targetHeight <= 0)
		{
			return cropRectangle;
		}
		if (Math.Abs(referenceWidth.Value - targetWidth) <= 1 && Math.Abs(referenceHeight.Value - targetHeight) <= 1)
		{
			return cropRectangle;
		}
		RectangleF rect = cropRectangle.Value;
		float scaleX = (float)targetWidth / (float)referenceWidth.Value;
		float scaleY = (float)targetHeight / (float)referenceHeight.Value;
		return new RectangleF(rect.Left * scaleX, rect.Top * scaleY, rect.Width * scaleX, rect.Height * scaleY);
	}

	private static Rect ToClampedCropRect(RectangleF? cropRectangle, int width, int height)
	{
		if (width <= 0 || height <= 0)
		{
			return default(Rect);
		}
		// With no rectangle, the centred half-size region is used: on 100x80 that is
		// (25,20,50,40).
		RectangleF rect = cropRectangle ?? new RectangleF((float)width * 0.25f, (float)height * 0.25f, (float)width * 0.5f, (float)height * 0.5f);
		// Edges are floored and ceiled so partly covered pixels are kept, and each side is held at
		// least 1 pixel past the other. For example, left -10 and right 50.5 on width 100 give x 0
		// and width 51.
		int left = Math.Clamp((int)Math.Floor(rect.Left), 0, width - 1);
		int top = Math.Clamp((int)Math.Floor(rect.Top), 0, height - 1);
		int right = Math.Clamp((int)Math.Ceiling(rect.Right), left + 1, width);
		int bottom = Math.Clamp((int)Math.Ceiling(rect.Bottom), top + 1, height);
		return new Rect(left, top, right - left, bottom - top);
	}

	/// <summary>
	/// Maps the pixel format to a Mat type, copies the rows, then converts to 3-channel BGR. An
	/// unsupported format throws before any Mat is made. Bgr888 falls to the default case and is
	/// only cloned. The source Mat is disposed in finally, and the result belongs to the caller.
	/// </summary>
	private static Mat ImageBufferToBgrMat(ImageBuffer buffer)
	{
		MatType type = buffer.Format switch
		{
			ImagePixelFormat.Bgra8888 => MatType.CV_8UC4,
			ImagePixelFormat.Rgba8888 => MatType.CV_8UC4,
			ImagePixelFormat.Bgr888 => MatType.CV_8UC3,
			ImagePixelFormat.Rgb888 => MatType.CV_8UC3,
			ImagePixelFormat.Gray8 => MatType.CV_8UC1,
			ImagePixelFormat.Gray16 => MatType.CV_16UC1,
			_ => throw new NotSupportedException("Unsupported image buffer format: " + buffer.Format.ToString()),
		};
		Mat source = CopyBufferToMat(buffer, type);
		try
		{
			Mat result = new Mat();
			switch (buffer.Format)
			{
			case ImagePixelFormat.Bgra8888:
				Cv2.CvtColor(source, result, ColorConversionCodes.BGRA2BGR);
				return result;
			case ImagePixelFormat.Rgba8888:
				Cv2.CvtColor(source, result, ColorConversionCodes.RGBA2BGR);
				return result;
			case ImagePixelFormat.Rgb888:
				Cv2.CvtColor(source, result, ColorConversionCodes.RGB2BGR);
				return result;
			case ImagePixelFormat.Gray8:
				Cv2.CvtColor(source, result, ColorConversionCodes.GRAY2BGR);
				return result;
			case ImagePixelFormat.Gray16:
			{
				using Mat gray8 = new Mat();
				// Dividing by 256 keeps the high byte of each 16-bit sample: 512 becomes 2.
				source.ConvertTo(gray8, MatType.CV_8UC1, 1.0 / 256.0);
				Cv2.CvtColor(gray8, result, ColorConversionCodes.GRAY2BGR);
				return result;
			}
			default:
				return source.Clone();
			}
		}
		finally
		{
			source.Dispose();
		}
	}

	/// <summary>
	/// Copies one row at a time so that stride bytes past the packed row length are skipped. Width
	/// 101 at 3 bytes per pixel copies 303 bytes per row. The checked multiply throws on overflow
	/// instead of copying a wrapped length.
	/// </summary>
	private static Mat CopyBufferToMat(ImageBuffer buffer, MatType type)
	{
		Mat mat = new Mat(buffer.Height, buffer.Width, type);
		int rowBytes = checked(buffer.Width * buffer.BytesPerPixel);
		for (int i = 0; i < buffer.Height; i++)
		{
			Marshal.Copy(buffer.Pixels, i * buffer.Stride, mat.Ptr(i), rowBytes);
		}
		return mat;
	}
}
