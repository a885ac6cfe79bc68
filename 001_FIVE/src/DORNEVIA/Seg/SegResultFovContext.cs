/*
 * Gathers per-field-of-view metadata once from an image and its parent plate, together with a
 * shared row template, so that every nucleus row built for that field reads ready-made values. The
 * constructor lets the optional arguments take priority over image and plate metadata, forces
 * sizes and the bin factor to be at least 1, and derives the scale from the segmentation grid to
 * source pixels. BuildAggregationKey then joins the plate, well, field, region, channel and
 * timepoint into one dotted key. Every property is get-only and is set in the constructor.
 */
using FIVE.VelveRia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Immutable per-FOV metadata and reusable row template for nuclei result records.
    /// </summary>
    internal sealed class SegResultFovContext
    {
        internal SegResultFovContext(
            XDCE_Image image,
            Dictionary<int, object> template,
            double wellOriginX,
            double wellOriginY,
            string channel,
            int binFactor,
            int sourceWidthPixels,
            int sourceHeightPixels,
            int segmentationGridWidth,
            int segmentationGridHeight,
            bool hasMultipleTimepoints,
            double? pixelWidthUm = null,
            double? pixelHeightUm = null,
            double? imagePlateOriginXUm = null,
            double? imagePlateOriginYUm = null)
        {
            Image = image ?? throw new ArgumentNullException(nameof(image));
            Template = template;

            // A parent plate is required, and the check runs before the plate-derived properties
            // are read.
            XDCE plate = image.Parent ?? throw new InvalidOperationException(
                "Result image has no parent plate metadata.");
            PlateID = plate.PlateID;
            // When the plate has no parent folder, the no-scan plate ID becomes an empty string.
            PlateIDNoScan = plate.ParentFolder?.PlateID_NoScanIndex ?? string.Empty;
            WellLabel = image.WellLabel;
            FOV = image.FOV;
            WellField = XDCE_Image.WellFieldKey(WellLabel, FOV);
            TimePoint = image.TimeSeriesOrder;
            // With a single timepoint the stored value is always 1, whatever the image's series
            // order.
            TimepointValue = hasMultipleTimepoints ? TimePoint : 1;
            Channel = channel ?? string.Empty;

            string imageName = image.FileName;
            string imagePath = image.FullPath;
            // If the image has no file name, the name part of the full path is used, and an empty
            // string if both are null.
            ImageName = imageName ?? Path.GetFileName(imagePath) ?? string.Empty;
            ImageFullPath = imagePath ?? string.Empty;

            // Explicit overrides, when non-null, take priority over plate and image metadata.
            PixelWidthUm = pixelWidthUm ?? plate.PixelWidth_in_um;
            PixelHeightUm = pixelHeightUm ?? plate.PixelHeight_in_um;
            ImagePlateOriginXUm = imagePlateOriginXUm ?? image.PlateX_um;
            ImagePlateOriginYUm = imagePlateOriginYUm ?? image.PlateY_um;
            WellOriginXUm = wellOriginX;
            WellOriginYUm = wellOriginY;

            // A non-positive bin factor becomes 1, so the grid divisions below never divide by
            // zero.
            BinFactor = binFactor <= 0 ? 1 : binFactor;
            SourceWidthPixels = sourceWidthPixels > 0
                ? sourceWidthPixels
                : Math.Max(1, image.Width_Pixels);
            // If no height is given and the metadata height is not positive, the width is reused,
            // which treats the image as square.
            SourceHeightPixels = sourceHeightPixels > 0
                ? sourceHeightPixels
                : (image.Height_Pixels > 0 ? image.Height_Pixels : SourceWidthPixels);
            // With no grid size given, the grid is the source size divided by the bin factor: 2048
            // pixels with bin 2 gives 1024.
            SegmentationGridWidth = segmentationGridWidth > 0
                ? segmentationGridWidth
                : Math.Max(1, SourceWidthPixels / BinFactor);
            SegmentationGridHeight = segmentationGridHeight > 0
                ? segmentationGridHeight
                : Math.Max(1, SourceHeightPixels / BinFactor);

            // Continuing that example, ScaleX is 2048/1024 = 2; with ScaleY also 2, AreaScale is 4
            // and LinearScale is 2, the geometric mean of the two axes.
            ScaleX = (double)SourceWidthPixels / SegmentationGridWidth;
            ScaleY = (double)SourceHeightPixels / SegmentationGridHeight;
            AreaScale = ScaleX * ScaleY;
            LinearScale = Math.Sqrt(AreaScale);

            string channelCompactKey = Channel.Replace(" ", string.Empty);
            // Spaces are removed and at most four characters are kept, so "Hoechst 33342" becomes
            // "Hoec".
            ChannelKey = channelCompactKey.Length <= 4
                ? channelCompactKey
                : channelCompactKey.Substring(0, 4);
            // The D3 format pads the timepoint, so timepoint 5 gives ".T005".
            TimepointSuffix = hasMultipleTimepoints ? $".T{TimePoint:D3}" : string.Empty;
        }

        internal XDCE_Image Image { get; }
        internal Dictionary<int, object> Template { get; }
        internal string PlateID { get; }
        internal string PlateIDNoScan { get; }
        internal string WellLabel { get; }
        internal string WellField { get; }
        internal int FOV { get; }
        internal int TimePoint { get; }
        internal int TimepointValue { get; }
        internal string Channel { get; }
        internal string ChannelKey { get; }
        internal string TimepointSuffix { get; }
        internal string ImageName { get; }
        internal string ImageFullPath { get; }

        internal double WellOriginXUm { get; }
        internal double WellOriginYUm { get; }
        internal double PixelWidthUm { get; }
        internal double PixelHeightUm { get; }
        internal double ImagePlateOriginXUm { get; }
        internal double ImagePlateOriginYUm { get; }

        internal int BinFactor { get; }
        internal int SourceWidthPixels { get; }
        internal int SourceHeightPixels { get; }
        internal int SegmentationGridWidth { get; }
        internal int SegmentationGridHeight { get; }
        internal double ScaleX { get; }
        internal double ScaleY { get; }
        internal double AreaScale { get; }
        internal double LinearScale { get; }

        /// <summary>
        /// Builds the high-volume aggregation key without changing downstream CSV semantics.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string BuildAggregationKey(string raftID, string regionID)
        {
            // A non-empty raft ID takes priority over the region ID. For example, plate P1, well
            // B03, field 4, raft R12 and timepoint 5 give "P1.B03.4.R12.Hoec.T005".
            string regionKey = !string.IsNullOrEmpty(raftID) ? raftID : regionID;
            return $"{PlateID}.{WellLabel}.{FOV}.{regionKey}.{ChannelKey}{TimepointSuffix}";
        }
    }
}
