/*
 * Renders a list of vector draw commands (polylines, dots, rectangles, rectangle batches and
 * lists, and text) over a control, mapping them from source-image coordinates into the control's
 * bounds. Render computes one uniform scale and one pair of centering offsets per frame. It then
 * hands each command, in list order, to a helper chosen by its runtime type, so later commands
 * paint over earlier ones. Any change to the four styled properties invalidates the visual and
 * triggers a fresh Render. Positions, rectangle sizes and font sizes follow the scale, while dot
 * radii, stroke thicknesses and annotation line widths stay in control pixels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using Rect = Avalonia.Rect;

namespace FiveAvalonia.Controls
{
    public sealed class DrawCommandOverlay : Control
    {
        public static readonly StyledProperty<IReadOnlyList<DrawCommand>?> CommandsProperty =
            AvaloniaProperty.Register<DrawCommandOverlay, IReadOnlyList<DrawCommand>?>(nameof(Commands));

        /// <summary>
        /// Source dimensions define the coordinate space of the commands; when either is zero or
        /// negative, Render draws coordinates unscaled from the control origin.
        /// </summary>
        public static readonly StyledProperty<double> SourceWidthProperty =
            AvaloniaProperty.Register<DrawCommandOverlay, double>(nameof(SourceWidth));

        public static readonly StyledProperty<double> SourceHeightProperty =
            AvaloniaProperty.Register<DrawCommandOverlay, double>(nameof(SourceHeight));

        /// <summary>
        /// When true, polylines flagged as annotations are skipped; other command kinds are drawn
        /// regardless.
        /// </summary>
        public static readonly StyledProperty<bool> HideAnnotationRegionsProperty =
            AvaloniaProperty.Register<DrawCommandOverlay, bool>(nameof(HideAnnotationRegions));

        /// <summary>
        /// Each registered property invalidates the visual on change, so Render runs again with the
        /// new values; mutating the same list in place does not change the property value and so
        /// does not reach these handlers.
        /// </summary>
        static DrawCommandOverlay()
        {
            CommandsProperty.Changed.AddClassHandler<DrawCommandOverlay>((x, _) => x.InvalidateVisual());
            SourceWidthProperty.Changed.AddClassHandler<DrawCommandOverlay>((x, _) => x.InvalidateVisual());
            SourceHeightProperty.Changed.AddClassHandler<DrawCommandOverlay>((x, _) => x.InvalidateVisual());
            HideAnnotationRegionsProperty.Changed.AddClassHandler<DrawCommandOverlay>((x, _) => x.InvalidateVisual());
        }

        public IReadOnlyList<DrawCommand>? Commands
        {
            get => GetValue(CommandsProperty);
            set => SetValue(CommandsProperty, value);
        }

        public double SourceWidth
        {
            get => GetValue(SourceWidthProperty);
            set => SetValue(SourceWidthProperty, value);
        }

        public double SourceHeight
        {
            get => GetValue(SourceHeightProperty);
            set => SetValue(SourceHeightProperty, value);
        }

        public bool HideAnnotationRegions
        {
            get => GetValue(HideAnnotationRegionsProperty);
            set => SetValue(HideAnnotationRegionsProperty, value);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var commands = Commands;
            // Nothing is drawn for a null or empty list, or before layout has given the control a
            // size.
            if (commands == null || commands.Count == 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
            {
                return;
            }

            var scale = 1.0;
            var offsetX = 0.0;
            var offsetY = 0.0;
            if (SourceWidth > 0 && SourceHeight > 0)
            {
                // This is a uniform fit: the smaller ratio keeps the whole source visible with its
                // aspect preserved, and the leftover space is split evenly on both sides. For
                // bounds 800x400 and source 1000x1000, scale is min(0.8, 0.4) = 0.4, the image
                // occupies 400x400, offsetX = (800 - 400) / 2 = 200 and offsetY = 0.
                scale = Math.Min(Bounds.Width / SourceWidth, Bounds.Height / SourceHeight);
                offsetX = (Bounds.Width - SourceWidth * scale) * 0.5;
                offsetY = (Bounds.Height - SourceHeight * scale) * 0.5;
            }

            foreach (var command in commands)
            {
                // Command kinds not matched below are ignored silently.
                switch (command)
                {
                    case DrawPolyline polyline:
                        if (HideAnnotationRegions && polyline.IsAnnotation)
                        {
                            continue;
                        }

                        DrawPolylineCommand(context, polyline, scale, offsetX, offsetY);
                        break;
                    case DrawDot dot:
                        DrawDotCommand(context, dot, scale, offsetX, offsetY);
                        break;
                    case DrawRectangle rectangle:
                        DrawRectangleCommand(context, rectangle, scale, offsetX, offsetY);
                        break;
                    case DrawRectangleBatch rectangleBatch:
                        DrawRectangleBatchCommand(context, rectangleBatch, scale, offsetX, offsetY);
                        break;
                    case DrawRectangleList rectangleList:
                        DrawRectangleListCommand(context, rectangleList, scale, offsetX, offsetY);
                        break;
                    case DrawText text:
                        DrawTextCommand(context, text, scale, offsetX, offsetY);
                        break;
                }
            }
        }

        private static void DrawPolylineCommand(DrawingContext context, DrawPolyline command, double scale, double offsetX, double offsetY)
        {
            if (command.Points == null || command.Points.Length < 2)
            {
                return;
            }

            // Annotation widths stay in control pixels while other widths are multiplied by scale;
            // either way the pen is at least 1 pixel wide.
            var pen = new Pen(ToBrush(command.Color), Math.Max(1, command.IsAnnotation ? command.Thickness : command.Thickness * scale));
            // Each segment is drawn separately, so a dash or dot pattern restarts at every vertex.
            for (var i = 1; i < command.Points.Length; i++)
            {
                var start = ToPoint(command.Points[i - 1], scale, offsetX, offsetY);
                var end = ToPoint(command.Points[i], scale, offsetX, offsetY);
                if (command.Style == LineStyle.Solid)
                {
                    context.DrawLine(pen, start, end);
                    continue;
                }

                DrawPatternedLine(context, pen, start, end, command.Style);
            }
        }

        /// <summary>
        /// Approximates a dashed or dotted stroke by drawing short solid pieces along the segment's
        /// unit direction. Dotted uses 1.5-pixel marks every 5.5 pixels, and any other non-solid
        /// style uses 7-pixel dashes every 12 pixels. For a 30-pixel dashed segment, pieces start
        /// at 0, 12 and 24, and the last one is clipped to end at 30.
        /// </summary>
        private static void DrawPatternedLine(DrawingContext context, Pen pen, Point start, Point end, LineStyle style)
        {
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Segments of 0.1 pixel or less are skipped, which also keeps the division by length
            // below away from zero.
            if (length <= 0.1)
            {
                return;
            }

            var dash = style == LineStyle.Dotted ? 1.5 : 7.0;
            var gap = style == LineStyle.Dotted ? 4.0 : 5.0;
            var ux = dx / length;
            var uy = dy / length;
            for (var offset = 0.0; offset < length; offset += dash + gap)
            {
                var dashEnd = Math.Min(length, offset + dash);
                var dashStart = new Point(start.X + ux * offset, start.Y + uy * offset);
                var dashFinish = new Point(start.X + ux * dashEnd, start.Y + uy * dashEnd);
                context.DrawLine(pen, dashStart, dashFinish);
            }
        }

        /// <summary>
        /// Only the centre follows the scale; radius and stroke thickness stay in control pixels
        /// with a 1-pixel floor, and the fill is always applied while the outline is optional.
        /// </summary>
        private static void DrawDotCommand(DrawingContext context, DrawDot command, double scale, double offsetX, double offsetY)
        {
            var fill = ToBrush(command.Fill);
            var stroke = command.Stroke == null ? null : new Pen(ToBrush(command.Stroke.Value), Math.Max(1, command.StrokeThickness));
            var center = ToPoint(command.Center, scale, offsetX, offsetY);
            var radius = Math.Max(1, command.Radius);
            context.DrawEllipse(fill, stroke, center, radius, radius);
        }

        private static void DrawRectangleCommand(DrawingContext context, DrawRectangle command, double scale, double offsetX, double offsetY)
        {
            var fill = command.Fill == null ? null : ToBrush(command.Fill.Value);
            var stroke = command.Stroke == null ? null : new Pen(ToBrush(command.Stroke.Value), Math.Max(1, command.StrokeThickness));
            var topLeft = ToPoint(command.TopLeft, scale, offsetX, offsetY);
            // Width and height follow the scale but never drop below 1 pixel, so tiny rectangles
            // stay visible; stroke thickness is not scaled.
            var rect = new Rect(topLeft, new Size(Math.Max(1, command.Width * scale), Math.Max(1, command.Height * scale)));
            context.DrawRectangle(fill, stroke, rect);
        }

        /// <summary>
        /// Draws many rectangles that share one size, fill and stroke, differing only in their
        /// top-left corners.
        /// </summary>
        private static void DrawRectangleBatchCommand(DrawingContext context, DrawRectangleBatch command, double scale, double offsetX, double offsetY)
        {
            if (command.TopLefts == null || command.TopLefts.Length == 0)
            {
                return;
            }

            var fill = command.Fill == null ? null : ToBrush(command.Fill.Value);
            var stroke = command.Stroke == null ? null : new Pen(ToBrush(command.Stroke.Value), Math.Max(1, command.StrokeThickness));
            var size = new Size(Math.Max(1, command.Width * scale), Math.Max(1, command.Height * scale));

            // With a fill, no stroke and more than one rectangle, all rectangles go into one
            // StreamGeometry and are painted in a single DrawGeometry call instead of one call
            // each. When there is a stroke, or only one rectangle, each rectangle is drawn
            // individually.
            if (fill != null && stroke == null && command.TopLefts.Length > 1)
            {
                var geometry = new StreamGeometry();
                using (var geometryContext = geometry.Open())
                {
                    foreach (var point in command.TopLefts)
                    {
                        var topLeft = ToPoint(point, scale, offsetX, offsetY);
                        AppendRectangleFigure(geometryContext, topLeft, size);
                    }
                }

                context.DrawGeometry(fill, null, geometry);
                return;
            }

            foreach (var point in command.TopLefts)
            {
                var topLeft = ToPoint(point, scale, offsetX, offsetY);
                context.DrawRectangle(fill, stroke, new Rect(topLeft, size));
            }
        }

        /// <summary>
        /// Works like the batch path, but each rectangle carries its own position and size, mapped
        /// with the same scale and offsets that ToPoint uses.
        /// </summary>
        private static void DrawRectangleListCommand(DrawingContext context, DrawRectangleList command, double scale, double offsetX, double offsetY)
        {
            if (command.Rectangles == null || command.Rectangles.Length == 0)
            {
                return;
            }

            var fill = command.Fill == null ? null : ToBrush(command.Fill.Value);
            var stroke = command.Stroke == null ? null : new Pen(ToBrush(command.Stroke.Value), Math.Max(1, command.StrokeThickness));

            if (fill != null && stroke == null && command.Rectangles.Length > 1)
            {
                // AllowSubpixel lets scaled sizes shrink toward zero; otherwise each side keeps at
                // least 1 pixel, so a rectangle 1 unit wide at scale 0.4 becomes 1 pixel wide
                // instead of 0.4.
                var minimumSize = command.AllowSubpixel ? 0.0 : 1.0;
                var geometry = new StreamGeometry();
                using (var geometryContext = geometry.Open())
                {
                    foreach (var rectangle in command.Rectangles)
                    {
                        var topLeft = new Point(offsetX + rectangle.Left * scale, offsetY + rectangle.Top * scale);
                        var size = new Size(Math.Max(minimumSize, rectangle.Width * scale), Math.Max(minimumSize, rectangle.Height * scale));
                        AppendRectangleFigure(geometryContext, topLeft, size);
                    }
                }

                context.DrawGeometry(fill, null, geometry);
                return;
            }

            foreach (var rectangle in command.Rectangles)
            {
                var minimumSize = command.AllowSubpixel ? 0.0 : 1.0;
                var topLeft = new Point(offsetX + rectangle.Left * scale, offsetY + rectangle.Top * scale);
                var size = new Size(Math.Max(minimumSize, rectangle.Width * scale), Math.Max(minimumSize, rectangle.Height * scale));
                context.DrawRectangle(fill, stroke, new Rect(topLeft, size));
            }
        }

        /// <summary>
        /// Adds one closed, filled figure through the corners top-left, top-right, bottom-right and
        /// bottom-left to the shared geometry.
        /// </summary>
        private static void AppendRectangleFigure(StreamGeometryContext geometryContext, Point topLeft, Size size)
        {
            var topRight = new Point(topLeft.X + size.Width, topLeft.Y);
            var bottomRight = new Point(topRight.X, topLeft.Y + size.Height);
            var bottomLeft = new Point(topLeft.X, bottomRight.Y);
            geometryContext.BeginFigure(topLeft, true);
            geometryContext.LineTo(topRight);
            geometryContext.LineTo(bottomRight);
            geometryContext.LineTo(bottomLeft);
            geometryContext.EndFigure(true);
        }

        private static void DrawTextCommand(DrawingContext context, DrawText command, double scale, double offsetX, double offsetY)
        {
            // Null, empty or whitespace-only strings draw nothing.
            if (string.IsNullOrWhiteSpace(command.Value))
            {
                return;
            }

            var brush = ToBrush(command.Color);
            var typeface = new Typeface(command.FontFamily, weight: command.Bold ? FontWeight.Bold : FontWeight.Normal);
            // Font size scales with the image but never falls below 8, so labels stay readable
            // when the source is shrunk heavily.
            var formatted = new FormattedText(
                command.Value,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                Math.Max(8, command.FontSize * scale),
                brush);
            context.DrawText(formatted, ToPoint(command.Position, scale, offsetX, offsetY));
        }

        /// <summary>
        /// Maps a source-space point to control space as offset plus coordinate times scale.
        /// </summary>
        private static Point ToPoint(Point2f point, double scale, double offsetX, double offsetY)
            => new(offsetX + point.X * scale, offsetY + point.Y * scale);

        /// <summary>
        /// Builds a new solid brush on each call, passing the color components in alpha, red,
        /// green, blue order.
        /// </summary>
        private static IBrush ToBrush(ColorRgba color)
            => new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
    }
}
