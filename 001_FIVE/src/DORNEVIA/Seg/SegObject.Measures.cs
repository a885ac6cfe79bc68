using OpenCvSharp;
using System;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Whole-object flags the field-picking tools filter on: removal, border contact, convexity
    /// and peak intensity.
    /// </summary>
    public partial class SegObject
    {
        /// <summary>Solidity below this marks an indented outline (clumps, debris).</summary>
        private const double HighlyConvexSolidity = 0.75;

        /// <summary>The object's pixel set; its Size is the object's area in grid pixels.</summary>
        public LinkedPixSet SegCntrs => _pixels;

        /// <summary>An object whose primary mask has no pixels left has been removed.</summary>
        public bool Removed() => PrimaryMaskAreaPixels == 0;

        /// <summary>The object touches the edge of the grid it was extracted from.</summary>
        public bool IsBorder { get; set; }

        /// <summary>Brightest image value under the object (0 until measured).</summary>
        public double MaxIntensity { get; set; }

        /// <summary>
        /// The convex hull holds clearly more than the object: area over convex area (solidity)
        /// below 0.75, as for touching clumps.
        /// </summary>
        public bool HighlyConvex
        {
            get
            {
                if (m_Area_Pixels < 3) return false;
                int convexArea = ObjectShape.Measure(FlatPixels, int.MaxValue, int.MaxValue).ConvexArea;
                return convexArea > 0 && (double)m_Area_Pixels / convexArea < HighlyConvexSolidity;
            }
        }

        /// <summary>
        /// Sets <see cref="MaxIntensity"/> from a single-channel image; grid pixels are scaled to
        /// the image by scaleX and scaleY.
        /// </summary>
        internal void MeasureMaxIntensity(Mat image, double scaleX, double scaleY)
        {
            if (image == null || image.Empty() || image.Channels() != 1) return;
            double max = 0;
            foreach (var p in AsSpan())
            {
                int x = Math.Min(image.Width - 1, (int)(p.X * scaleX));
                int y = Math.Min(image.Height - 1, (int)(p.Y * scaleY));
                double v = image.Depth() switch
                {
                    MatType.CV_8U => image.At<byte>(y, x),
                    MatType.CV_16U => image.At<ushort>(y, x),
                    MatType.CV_32F => image.At<float>(y, x),
                    _ => 0
                };
                if (v > max) max = v;
            }
            MaxIntensity = max;
        }
    }
}
