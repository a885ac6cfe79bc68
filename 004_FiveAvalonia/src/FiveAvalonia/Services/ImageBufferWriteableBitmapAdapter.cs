/*
 * Builds or refreshes a WriteableBitmap from an ImageBuffer, keeping the source's own pixel format
 * where Avalonia has a matching one. TryMapFormat decides three things: the target pixel format,
 * the alpha mode, and whether rows can be copied directly or must be widened from 24 to 32 bits.
 * ToWriteableBitmap always allocates a new bitmap. UpdateOrCreate reuses the caller's bitmap when
 * its size and formats still match. Both methods pass the bitmap, the buffer and the chosen copy
 * mode to CopyInto. CopyConvertedRow expands the two 24-bit formats, and rows in Direct mode write
 * nothing.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using FIVE.RaftCal.Primitives;

namespace FiveAvalonia.Services;

/// <summary>
/// Thin adapter from the RaftCal image-pixel contract to Avalonia's
/// <see cref="WriteableBitmap"/>.
/// </summary>
public static partial class ImageBufferWriteableBitmapAdapter
{
    /// <summary>
    /// One shared 96 DPI value is used for every bitmap created here.
    /// </summary>
    private static readonly Vector Dpi96 = new(96, 96);

    /// <summary>Returns a fresh writeable bitmap, or <c>null</c> for an unusable buffer.</summary>
    public static WriteableBitmap? ToWriteableBitmap(ImageBuffer? buffer)
    {
        // Rejects a null buffer, a null pixel array, and a zero or negative width or height.
        if (buffer is not { Pixels: not null, Width: > 0, Height: > 0 })
        {
            return null;
        }

        if (!TryMapFormat(buffer.Format, out var avFormat, out var alpha, out var copyMode))
        {
            return null;
        }

        var bitmap = new WriteableBitmap(
            new PixelSize(buffer.Width, buffer.Height),
            Dpi96,
            avFormat,
            alpha);
        CopyInto(bitmap, buffer, copyMode);
        return bitmap;
    }

    /// <summary>
    /// Reuses <paramref name="existing"/> when dimensions and pixel format
    /// match, otherwise creates a fresh bitmap. Always updates it from
    /// <paramref name="buffer"/>.
    /// </summary>
    public static WriteableBitmap? UpdateOrCreate(WriteableBitmap? existing, ImageBuffer? buffer)
    {
        // A null buffer leaves the caller's bitmap untouched and returns it, even when it is null.
        if (buffer == null)
        {
            return existing;
        }

        if (!TryMapFormat(buffer.Format, out var avFormat, out var alpha, out var copyMode))
        {
            // An unmapped format also keeps the existing bitmap as it is and copies nothing.
            return existing;
        }

        // All four properties must match. For example, switching a 640x480 source from Rgba8888 to
        // Bgr888 changes the target from Rgba8888 to Bgra8888, so a new bitmap is made. Bgr888 and
        // Rgb888 both map to Bgra8888 Opaque, so one can reuse the other's bitmap.
        var reusable = existing is not null
            && existing.PixelSize.Width == buffer.Width
            && existing.PixelSize.Height == buffer.Height
            && existing.Format == avFormat
            && existing.AlphaFormat == alpha;

        // The repeated null test lets nullable flow analysis treat existing as non-null in this
        // branch.
        var target = reusable && existing is not null
            ? existing
            : new WriteableBitmap(
                new PixelSize(buffer.Width, buffer.Height),
                Dpi96,
                avFormat,
                alpha);

        // A reused bitmap is overwritten in place and the same instance is returned, so any holder
        // of it sees the new pixels.
        CopyInto(target, buffer, copyMode);
        return target;
    }

    /// <summary>
    /// Direct means the source row layout already matches the target format. The other two modes
    /// widen 3-byte pixels into 4-byte BGRA.
    /// </summary>
    private enum CopyMode
    {
        Direct,
        Bgr888ToBgra8888,
        Rgb888ToBgra8888,
    }

    /// <summary>
    /// Direct mode matches neither branch, so this method writes nothing for it.
    /// </summary>
    private static unsafe void CopyConvertedRow(byte* src, byte* dst, int width, CopyMode copyMode)
    {
        if (copyMode == CopyMode.Bgr888ToBgra8888)
        {
            for (var x = 0; x < width; x++)
            {
                var s = src + (x * 3);
                var d = dst + (x * 4);
                // The source advances 3 bytes per pixel and the destination 4; pixel 5 reads from
                // byte 15 and writes to byte 20.
                d[0] = s[0];
                d[1] = s[1];
                d[2] = s[2];
                d[3] = 255;
            }

            return;
        }

        if (copyMode == CopyMode.Rgb888ToBgra8888)
        {
            for (var x = 0; x < width; x++)
            {
                var s = src + (x * 3);
                var d = dst + (x * 4);
                d[0] = s[2];
                d[1] = s[1];
                d[2] = s[0];
                d[3] = 255;
            }
        }
    }

    /// <summary>
    /// 32-bit colour keeps its own order with unpremultiplied alpha. 24-bit colour becomes opaque
    /// Bgra8888 with conversion. Gray stays gray and opaque. Any other format returns false, with
    /// placeholder out values.
    /// </summary>
    private static bool TryMapFormat(ImagePixelFormat format, out PixelFormat avFormat, out AlphaFormat alpha, out CopyMode copyMode)
    {
        switch (format)
        {
            case ImagePixelFormat.Bgra8888:
                avFormat = PixelFormats.Bgra8888;
                alpha = AlphaFormat.Unpremul;
                copyMode = CopyMode.Direct;
                return true;
            case ImagePixelFormat.Rgba8888:
                avFormat = PixelFormats.Rgba8888;
                alpha = AlphaFormat.Unpremul;
                copyMode = CopyMode.Direct;
                return true;
            case ImagePixelFormat.Bgr888:
                avFormat = PixelFormats.Bgra8888;
                alpha = AlphaFormat.Opaque;
                copyMode = CopyMode.Bgr888ToBgra8888;
                return true;
            case ImagePixelFormat.Rgb888:
                avFormat = PixelFormats.Bgra8888;
                alpha = AlphaFormat.Opaque;
                copyMode = CopyMode.Rgb888ToBgra8888;
                return true;
            case ImagePixelFormat.Gray8:
                avFormat = PixelFormats.Gray8;
                alpha = AlphaFormat.Opaque;
                copyMode = CopyMode.Direct;
                return true;
            case ImagePixelFormat.Gray16:
                avFormat = PixelFormats.Gray16;
                alpha = AlphaFormat.Opaque;
                copyMode = CopyMode.Direct;
                return true;
            default:
                avFormat = default;
                alpha = AlphaFormat.Premul;
                copyMode = CopyMode.Direct;
                return false;
        }
    }
}
