/*
 * Resolves up to four display boxes to images of one well at a given wavelength and time point.
 * Each box keeps its field-of-view number beside the image found for it.
 */
using FIVE.VelveRia;

namespace FIVE.RaftCal.Services;

public sealed record TimePointDisplaySelection(XDCE_Image?[] ImagesByBox, int?[] FovsByBox);

public sealed class RaftDisplayService
{
    public TimePointDisplaySelection ResolveTimePointImages(
        XDCE_ImageGroup well,
        IReadOnlyList<int?> fovs,
        short wavelength,
        int timeSeriesOrder)
    {
        var images = new XDCE_Image?[4];
        var resolvedFovs = new int?[4];
        for (var index = 0; index < images.Length; index++)
        {
            // Boxes past the end of fovs, or with a null entry, get a null FOV and a null image.
            var fov = index < fovs.Count ? fovs[index] : null;
            resolvedFovs[index] = fov;
            images[index] = fov.HasValue ? well.GetField(fov.Value, wavelength, timeSeriesOrder) : null;
        }

        return new TimePointDisplaySelection(images, resolvedFovs);
    }
}
