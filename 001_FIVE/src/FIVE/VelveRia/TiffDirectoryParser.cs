/*
 * Records one TIFF image directory: where it starts, where the next one starts, and its entries
 * keyed by tag number.
 */
namespace FIVE.VelveRia;

internal readonly record struct TiffEntry(ushort Tag, ushort Type, ulong Count, long ValueOffset, byte[] Inline);

internal sealed class TiffDirectory
{
    public long Offset { get; init; }
    public long NextOffset { get; init; }
    public Dictionary<ushort, TiffEntry> Entries { get; } = [];
}
