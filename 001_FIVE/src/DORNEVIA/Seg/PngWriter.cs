/*
 * Provides the pieces for writing PNG data: the eight-byte signature, a BGR-to-RGB swap for
 * three-byte pixels, chunk framing, and the CRC-32 that follows each chunk. WriteChunk frames a
 * chunk and fills its checksum through Crc32, which reads a table built once when the class is
 * first used.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.Intrinsics;

namespace DORNEVIA.Seg;

internal static class PngWriter
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    private static readonly uint[] CrcTable = BuildCrcTable();
    /// <summary>
    /// Reverses each of the five pixels in a 16-byte block. Lane 15 stays in place; it is the first
    /// byte of the next pixel, which the next step or the tail rewrites.
    /// </summary>
    private static readonly Vector128<byte> BgrToRgb = Vector128.Create(
        (byte)2, 1, 0,
        (byte)5, 4, 3,
        (byte)8, 7, 6,
        (byte)11, 10, 9,
        (byte)14, 13, 12,
        15);

    // Swaps the first and third byte of each three-byte pixel; one shuffle handles five pixels.
    internal static void SwapRedBlue(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        int length = source.Length;
        int x = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            // The step is 15 bytes, not 16, so each iteration starts on a pixel boundary, and it
            // runs only while a full 16-byte load fits. The tail expects a length that is a
            // multiple of three.
            for (; x + Vector128<byte>.Count <= length; x += 5 * 3)
                Vector128.Shuffle(Vector128.Create(source.Slice(x, Vector128<byte>.Count)), BgrToRgb)
                    .CopyTo(destination.Slice(x, Vector128<byte>.Count));
        }
        for (; x < length; x += 3)
        {
            destination[x] = source[x + 2];
            destination[x + 1] = source[x + 1];
            destination[x + 2] = source[x];
        }
    }

    private static int WriteChunk(byte[] file, int offset, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // Layout is big-endian data length, type, data, then a CRC over type and data only. The
        // file needs 12 bytes plus the type and data lengths free at offset, and the return value
        // is the offset after the chunk.
        BinaryPrimitives.WriteInt32BigEndian(file.AsSpan(offset), data.Length);
        offset += 4;
        int checksumStart = offset;
        type.CopyTo(file.AsSpan(offset));
        offset += type.Length;
        data.CopyTo(file.AsSpan(offset));
        offset += data.Length;
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(offset), Crc32(file.AsSpan(checksumStart, offset - checksumStart)));
        return offset + 4;
    }

    internal static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = uint.MaxValue;
        foreach (byte value in bytes)
            crc = CrcTable[(int)((crc ^ value) & 0xFF)] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            table[index] = value;
        }
        return table;
    }
}
