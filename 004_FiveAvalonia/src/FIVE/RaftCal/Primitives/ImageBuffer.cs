/*
 * Holds a decoded pixel byte array with its width, height, row stride and pixel format. Allocate
 * builds a zeroed, tightly packed buffer whose stride is width times bytes per pixel. Clone copies
 * the pixel bytes into a new array, so edits to the copy leave the source untouched.
 */
namespace FIVE.RaftCal.Primitives;

/// <summary>
/// Decoded image payload with a fixed row stride.
/// </summary>
public sealed class ImageBuffer
{
    public ImageBuffer(byte[] pixels, int width, int height, int stride, ImagePixelFormat format)
    {
        Pixels = pixels ?? throw new ArgumentNullException(nameof(pixels));
        Width = width;
        Height = height;
        Stride = stride;
        Format = format;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public ImagePixelFormat Format { get; }

    /// <summary>
    /// Three-byte color formats give 3 and the gray formats give 1 or 2. Any other format falls to
    /// 4, so a format added later without a case here is treated as four bytes.
    /// </summary>
    public int BytesPerPixel => Format switch
    {
        ImagePixelFormat.Bgr888 or ImagePixelFormat.Rgb888 => 3,
        ImagePixelFormat.Gray8 => 1,
        ImagePixelFormat.Gray16 => 2,
        _ => 4
    };

    public int ByteLength => Pixels.Length;

    public static ImageBuffer Allocate(int width, int height, ImagePixelFormat format)
    {
        var bytesPerPixel = format switch
        {
            ImagePixelFormat.Bgr888 or ImagePixelFormat.Rgb888 => 3,
            ImagePixelFormat.Gray8 => 1,
            ImagePixelFormat.Gray16 => 2,
            _ => 4
        };

        // For example, width 640 in Rgb888 gives stride 1920; height 480 then gives 921600 bytes.
        // The checked multiplications throw OverflowException instead of allocating a wrapped
        // size.
        var stride = checked(width * bytesPerPixel);
        return new ImageBuffer(new byte[checked(stride * height)], width, height, stride, format);
    }

    public ImageBuffer Clone()
    {
        var buffer = new byte[Pixels.Length];
        Buffer.BlockCopy(Pixels, 0, buffer, 0, Pixels.Length);
        return new ImageBuffer(buffer, Width, Height, Stride, Format);
    }
}
