/*
 * Turns an ImageBuffer into an Avalonia bitmap whose pixels are always 8-bit BGRA with straight
 * alpha. ToAvaloniaBitmap allocates a 96 DPI WriteableBitmap, locks it, and hands the locked
 * address and row pitch to CopyToBgra. CopyToBgra walks the rows and picks a per-format row
 * converter for each one. Each converter writes four bytes per pixel: it reorders colour bytes
 * where needed, gives the three-channel and gray formats an alpha of 255, and reduces 16-bit gray
 * to 8 bits.
 */
using System;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using FIVE.RaftCal.Primitives;

namespace FiveAvalonia.Services;

/// <summary>
/// Converts any supported buffer to a straight-alpha BGRA bitmap by rewriting every pixel, unlike
/// the writeable-bitmap adapter, which keeps the source format where it can.
/// </summary>
public static class ImageBufferAvaloniaAdapter
{
    public static Bitmap? ToAvaloniaBitmap(ImageBuffer? buffer)
    {
        // A null buffer gives null and no bitmap is allocated.
        if (buffer == null) return null;
        var wb = new WriteableBitmap(
            new Avalonia.PixelSize(buffer.Width, buffer.Height),
            new Avalonia.Vector(96, 96),
            PixelFormat.Bgra8888,
            // The 32-bit buffers hold straight alpha, as in the writeable-bitmap adapter.
            AlphaFormat.Unpremul);

        // The locked address is only valid while the lock is held, so the copy runs inside it and
        // the using disposes the lock before the bitmap is returned.
        using var locked = wb.Lock();
        CopyToBgra(buffer, locked.Address, locked.RowBytes);
        return wb;
    }

    private static unsafe void CopyToBgra(ImageBuffer source, nint destination, int destinationStride)
    {
        var destination8 = (byte*)destination;
        // Pinning the managed pixel array keeps the garbage collector from moving it while raw
        // pointers into it are in use.
        fixed (byte* sourcePixels = source.Pixels)
        {
            for (var y = 0; y < source.Height; y++)
            {
                // Each side is addressed with its own stride, so any row padding is skipped; for
                // example, a 10-pixel Bgr888 row with stride 32 uses 30 bytes starting at 32 * y.
                var src = sourcePixels + (y * source.Stride);
                var dst = destination8 + (y * destinationStride);
                switch (source.Format)
                {
                    case ImagePixelFormat.Bgra8888:
                        // Copies width * 4 bytes, capped at the destination stride so one row
                        // never spills into the next; a 100-pixel row copies 400 bytes.
                        Buffer.MemoryCopy(src, dst, destinationStride, Math.Min(destinationStride, source.Width * 4));
                        break;
                    case ImagePixelFormat.Rgba8888:
                        CopyRgbaToBgra(src, dst, source.Width);
                        break;
                    case ImagePixelFormat.Bgr888:
                        CopyBgrToBgra(src, dst, source.Width);
                        break;
                    case ImagePixelFormat.Rgb888:
                        CopyRgbToBgra(src, dst, source.Width);
                        break;
                    case ImagePixelFormat.Gray8:
                        CopyGray8ToBgra(src, dst, source.Width);
                        break;
                    case ImagePixelFormat.Gray16:
                        CopyGray16ToBgra(src, dst, source.Width);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// BGR byte order already matches BGRA, so each 3-byte source pixel is copied as-is and an
    /// opaque alpha is appended.
    /// </summary>
    private static unsafe void CopyBgrToBgra(byte* src, byte* dest, int width)
    {
        for (var x = 0; x < width; x++)
        {
            var s = x * 3;
            var d = x * 4;
            dest[d] = src[s];
            dest[d + 1] = src[s + 1];
            dest[d + 2] = src[s + 2];
            dest[d + 3] = 255;
        }
    }

    /// <summary>
    /// Red and blue swap places: source byte 0 goes to destination byte 2 and source byte 2 to
    /// destination byte 0.
    /// </summary>
    private static unsafe void CopyRgbToBgra(byte* src, byte* dest, int width)
    {
        for (var x = 0; x < width; x++)
        {
            var s = x * 3;
            var d = x * 4;
            dest[d] = src[s + 2];
            dest[d + 1] = src[s + 1];
            dest[d + 2] = src[s];
            dest[d + 3] = 255;
        }
    }

    /// <summary>
    /// Passes alpha through unchanged, as the target bitmap keeps straight alpha.
    /// </summary>
    private static unsafe void CopyRgbaToBgra(byte* src, byte* dest, int width)
    {
        for (var x = 0; x < width; x++)
        {
            var i = x * 4;
            // Source and destination both use 4 bytes per pixel, so one index serves both sides.
            dest[i] = src[i + 2];
            dest[i + 1] = src[i + 1];
            dest[i + 2] = src[i];
            dest[i + 3] = src[i + 3];
        }
    }

    /// <summary>
    /// The single gray byte is copied into blue, green and red, which gives a neutral gray at the
    /// same brightness.
    /// </summary>
    private static unsafe void CopyGray8ToBgra(byte* src, byte* dest, int width)
    {
        for (var x = 0; x < width; x++)
        {
            var d = x * 4;
            var v = src[x];
            dest[d] = v;
            dest[d + 1] = v;
            dest[d + 2] = v;
            dest[d + 3] = 255;
        }
    }

    private static unsafe void CopyGray16ToBgra(byte* src, byte* dest, int width)
    {
        // Downscale 16-bit gray to 8-bit on screen by taking the high byte.
        var src16 = (ushort*)src;
        for (var x = 0; x < width; x++)
        {
            // Shifting right by 8 keeps the high byte: 65535 becomes 255, 256 becomes 1 and 255
            // becomes 0.
            var v = (byte)(src16[x] >> 8);
            var d = x * 4;
            dest[d] = v;
            dest[d + 1] = v;
            dest[d + 2] = v;
            dest[d + 3] = 255;
        }
    }
}
