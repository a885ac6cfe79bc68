using System;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Threading.Tasks;
using OpenCvSharp;

namespace CoreImageLoader
{
    /// <summary>
    /// In-place inversion of a bilevel (1-bit) or 16-bit grayscale buffer, where 0 is
    /// black: <c>0 -&gt; all-ones</c> (white) and <c>all-ones -&gt; 0</c> (black).
    /// </summary>
    public static class PixelInversion
    {
        /// <summary>
        /// One MiB: a buffer below this is inverted on the calling thread. Chunks are 256 KiB, so a
        /// 1 MiB buffer splits into 4.
        /// </summary>
        internal const long ParallelThresholdBytes = 1L << 20;
        private const long ChunkBytes = 1L << 18;

        /// <summary>Inverts <paramref name="pixels"/>, <i>n</i> unsigned 16-bit words, in place.</summary>
        public static unsafe void InvertInPlace(Span<ushort> pixels)
        {
            fixed (ushort* data = &pixels.GetPinnableReference())
            {
                // The length is widened to long before doubling, so the byte count cannot overflow
                // int. An empty span pins to null and is ignored below.
                InvertInPlace((byte*)data, pixels.Length * 2L);
            }
        }

        /// <summary>Inverts <paramref name="pixels"/>, <i>n</i> unsigned bytes, in place.</summary>
        public static unsafe void InvertInPlace(Span<byte> pixels)
        {
            fixed (byte* data = &pixels.GetPinnableReference())
            {
                InvertInPlace(data, pixels.Length);
            }
        }

        /// <summary>Inverts <paramref name="count"/> unsigned 16-bit words at <paramref name="pixels"/>, in place.</summary>
        public static unsafe void InvertInPlace(ushort* pixels, long count)
        {
            // checked throws OverflowException rather than letting a huge count wrap to a wrong
            // byte count.
            InvertInPlace((byte*)pixels, checked(count * 2));
        }

        /// <summary>
        /// Inverts <paramref name="byteCount"/> bytes at <paramref name="data"/> in place with a bitwise not;
        /// buffers of a megabyte or more are split into chunks that are inverted in parallel.
        /// </summary>
        public static unsafe void InvertInPlace(byte* data, long byteCount)
        {
            if (data == null || byteCount <= 0) return;

            if (byteCount < ParallelThresholdBytes)
            {
                InvertRange(data, byteCount);
                return;
            }

            // Ceiling division, so the last chunk may be short. For example, 1,100,000 bytes gives
            // 5 chunks, the last of 51,424 bytes.
            long chunks = (byteCount + ChunkBytes - 1) / ChunkBytes;
            // A raw IntPtr capture lets the closure stay free of fixed-pointer restrictions.
            nint address = (nint)data;
            Parallel.For(0, chunks, chunk =>
            {
                long offset = chunk * ChunkBytes;
                long length = Math.Min(ChunkBytes, byteCount - offset);
                InvertRange((byte*)address + offset, length);
            });
        }

        /// <summary>
        /// Inverts a bilevel (8-bit) or 16-bit single-channel Mat in place.
        /// </summary>
        public static unsafe void InvertInPlace(Mat image)
        {
            if (image is null || image.Empty()) return;

            switch (image.Depth())
            {
                case MatType.CV_8U:
                case MatType.CV_16U:
                    break;
                default:
                    throw new NotSupportedException(
                        $"Pixel inversion needs an 8- or 16-bit image, not {image.Type()}.");
            }

            // Counts every channel of an element. The product is taken in long so large images
            // cannot overflow int.
            long rowBytes = (long)image.Cols * image.ElemSize();
            int rows = image.Rows;

            if (image.IsContinuous())
            {
                InvertInPlace(image.DataPointer, rowBytes * rows);
                return;
            }

            // Rows are independent, so even a Mat that carries step padding inverts in parallel.
            long step = image.Step();
            // The Mat owns the buffer and outlives the parallel loop, so the raw address is safe to hand to it.
            nint address = (nint)image.DataPointer;

            // The threshold counts pixel bytes only, not row padding.
            if (rowBytes * rows < ParallelThresholdBytes)
            {
                for (int y = 0; y < rows; y++)
                {
                    // Only the first rowBytes of each row are touched; any padding up to step is
                    // left unchanged.
                    InvertRange((byte*)address + y * step, rowBytes);
                }
                return;
            }

            Parallel.For(0, rows, y => InvertRange((byte*)address + y * step, rowBytes));
        }

        private static unsafe void InvertRange(byte* data, long byteCount)
        {
            long i = 0;

            // The index carries through all three loops. With both vector widths, 100 bytes go as
            // one 64-byte pass, two 16-byte passes, then 4 single bytes.
            if (Vector256.IsHardwareAccelerated)
            {
                // Two vectors are processed per iteration.
                for (long end = byteCount - 2 * Vector256<byte>.Count; i <= end; i += 2L * Vector256<byte>.Count)
                {
                    Vector256<byte> a = Vector256.Load(data + i);
                    Vector256<byte> b = Vector256.Load(data + i + Vector256<byte>.Count);

                    Vector256.Store(~a, data + i);
                    Vector256.Store(~b, data + i + Vector256<byte>.Count);
                }
            }

            if (Vector128.IsHardwareAccelerated)
            {
                for (long end = byteCount - Vector128<byte>.Count; i <= end; i += Vector128<byte>.Count)
                {
                    Vector128<byte> a = Vector128.Load(data + i);
                    Vector128.Store(~a, data + i);
                }
            }

            for (; i < byteCount; i++)
            {
                data[i] = (byte)~data[i];
            }
        }
    }
}
