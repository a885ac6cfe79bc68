namespace DORNEVIA.Seg
{
    public partial class SegObject
    {
        /// <summary>
        /// What the local background of a field's objects is measured against: every accepted
        /// object's crop box on the source image. A pixel inside another object's box is not
        /// background for this one.
        /// </summary>
        public sealed class LocalBackgroundContext : IDisposable
        {
            /// <summary>Fewest perimeter pixels a box must offer before it stops growing.</summary>
            public const int MinimumPixels = 50;

            private readonly Dictionary<SegObject, (int Left, int Top, int Right, int Bottom)> _boxes = new(ReferenceEqualityComparer.Instance);
            private (int Left, int Top, int Right, int Bottom)[] _all = [];

            public int SourceWidth { get; private set; }
            public int SourceHeight { get; private set; }
            public double ScaleX { get; private set; }
            public double ScaleY { get; private set; }

            /// <summary>
            /// The crop boxes (cropWidth x cropHeight source pixels, centred on each object and
            /// clipped to the image) of objects measured on a gridWidth x gridHeight grid.
            /// </summary>
            public static LocalBackgroundContext Create(IReadOnlyList<SegObject> objects, int cropWidth, int cropHeight,
                int sourceWidth, int sourceHeight, int gridWidth, int gridHeight)
            {
                var context = new LocalBackgroundContext
                {
                    SourceWidth = Math.Max(0, sourceWidth),
                    SourceHeight = Math.Max(0, sourceHeight),
                    ScaleX = gridWidth > 0 ? (double)sourceWidth / gridWidth : 1,
                    ScaleY = gridHeight > 0 ? (double)sourceHeight / gridHeight : 1,
                };
                foreach (var obj in objects ?? Array.Empty<SegObject>())
                {
                    if (obj == null) continue;
                    var r = obj.CropRectScaled(cropWidth, cropHeight, context.ScaleX, context.ScaleY, sourceWidth, sourceHeight);
                    context._boxes[obj] = ((int)r.Left, (int)r.Top, (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
                }
                context._all = context._boxes.Values.ToArray();
                return context;
            }

            /// <summary>
            /// The fifth percentile of the eligible pixels on the inner perimeter of the object's
            /// crop box. Eligible pixels are outside every other object's box and, when
            /// <paramref name="cellForeground"/> (source size) is given, outside the cell mask.
            /// With fewer than <see cref="MinimumPixels"/> the box doubles until it reaches the
            /// image edge; with none at all, the fifth percentile of the whole image.
            /// </summary>
            public double Estimate(SegObject obj, ushort[] pixels, byte[]? cellForeground = null)
            {
                int w = SourceWidth, h = SourceHeight;
                if (pixels == null || w <= 0 || h <= 0 || pixels.Length < (long)w * h) return double.NaN;
                if (obj == null || !_boxes.TryGetValue(obj, out var box)) return Percentile(pixels.AsSpan(0, w * h).ToArray(), 0.05);
                var own = box;
                var values = new List<ushort>();
                double cx = (box.Left + box.Right) / 2.0, cy = (box.Top + box.Bottom) / 2.0;
                double bw = Math.Max(1, box.Right - box.Left), bh = Math.Max(1, box.Bottom - box.Top);
                while (true)
                {
                    values.Clear();
                    int left = Math.Max(0, (int)Math.Floor(cx - bw / 2)), right = Math.Min(w, (int)Math.Ceiling(cx + bw / 2));
                    int top = Math.Max(0, (int)Math.Floor(cy - bh / 2)), bottom = Math.Min(h, (int)Math.Ceiling(cy + bh / 2));
                    for (int y = top; y < bottom; y++)
                        for (int x = left; x < right; x++)
                        {
                            bool perimeter = y == top || y == bottom - 1 || x == left || x == right - 1;
                            if (!perimeter) continue;
                            int i = y * w + x;
                            if (cellForeground != null && i < cellForeground.Length && cellForeground[i] != 0) continue;
                            if (InOtherBox(own, x, y)) continue;
                            values.Add(pixels[i]);
                        }
                    bool atEdge = left == 0 && top == 0 && right == w && bottom == h;
                    if (values.Count >= MinimumPixels || atEdge) break;
                    bw *= 2; bh *= 2;
                }
                return values.Count > 0 ? Percentile(values.ToArray(), 0.05) : Percentile(pixels.AsSpan(0, w * h).ToArray(), 0.05);
            }

            private bool InOtherBox((int Left, int Top, int Right, int Bottom) own, int x, int y)
            {
                foreach (var b in _all)
                    if (b != own && x >= b.Left && x < b.Right && y >= b.Top && y < b.Bottom) return true;
                return false;
            }

            private static double Percentile(ushort[] values, double fraction)
            {
                if (values.Length == 0) return double.NaN;
                Array.Sort(values);
                return values[(int)Math.Floor(fraction * (values.Length - 1))];
            }

            public void Dispose()
            {
                _boxes.Clear();
                _all = [];
            }
        }
    }
}
