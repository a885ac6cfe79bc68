/*
 * Names six pixel layouts by channel order and bit depth, including two grayscale depths.
 */
namespace FIVE.RaftCal.Primitives;

public enum ImagePixelFormat
{
    Bgra8888,
    Rgba8888,
    Bgr888,
    Rgb888,
    Gray8,
    Gray16
}
