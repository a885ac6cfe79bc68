using Avalonia.Media.Imaging;
using FIVE.RaftCal.Primitives;

namespace FiveAvalonia.Services;

public static partial class ImageBufferWriteableBitmapAdapter
{
    /// <summary>
    /// Copies the buffer row by row into the locked bitmap, honouring both row strides. Direct
    /// rows are copied as they are, up to the shorter of the two rows; 24-bit rows are widened.
    /// </summary>
    private static unsafe void CopyInto(WriteableBitmap bitmap, ImageBuffer buffer, CopyMode copyMode)
    {
        using var locked = bitmap.Lock();
        int rows = Math.Min(buffer.Height, locked.Size.Height);
        int width = Math.Min(buffer.Width, locked.Size.Width);
        int directBytes = Math.Min(width * buffer.BytesPerPixel, locked.RowBytes);
        fixed (byte* source = buffer.Pixels)
        {
            for (int y = 0; y < rows; y++)
            {
                long offset = (long)y * buffer.Stride;
                if (offset + (copyMode == CopyMode.Direct ? directBytes : width * 3) > buffer.Pixels.Length)
                    break;
                byte* src = source + offset;
                byte* dst = (byte*)locked.Address + (long)y * locked.RowBytes;
                if (copyMode == CopyMode.Direct)
                    Buffer.MemoryCopy(src, dst, locked.RowBytes, directBytes);
                else
                    CopyConvertedRow(src, dst, width, copyMode);
            }
        }
    }
}
