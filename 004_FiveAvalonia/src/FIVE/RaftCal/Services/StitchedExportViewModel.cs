/*
 * Records that describe stitched export progress and a stitched preview estimate: scan,
 * wavelength, output size, filled fraction and placed tiles.
 */
using System.Collections.Generic;

namespace FIVE.RaftCal.Services
{
    public sealed record StitchedExportProgress(
        int Processed,
        int Total,
        double Percent,
        string Status);

    public sealed record StitchedPreviewTile(
        int Left,
        int Top,
        int Width,
        int Height,
        string Label);

    public sealed record StitchedPreviewEstimate(
        string ScanName,
        int Wavelength,
        int ImageCount,
        int OutputWidth,
        int OutputHeight,
        bool CroppedToSelectedTiles,
        double FilledFraction,
        IReadOnlyList<StitchedPreviewTile> Tiles)
    {
        /// <summary>
        /// Cast to long before multiplying so large outputs, such as 50000 by 50000, do not
        /// overflow int.
        /// </summary>
        public long PixelCount => (long)OutputWidth * OutputHeight;
    }
}
