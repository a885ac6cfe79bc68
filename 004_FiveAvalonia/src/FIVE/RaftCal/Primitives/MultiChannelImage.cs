/*
 * Gives read-only access to image channels that all share one width and height, each held as a
 * Memory2D. OwnedMultiChannelImage rents one array per channel from an ArrayPool and wraps them in
 * such a view. Disposing it returns every array to the pool, and the view must not be used
 * afterwards.
 */
using System.Buffers;
using CommunityToolkit.HighPerformance;

namespace FIVE.RaftCal.Primitives;

/// <summary>
/// Read-only multi-channel view over equally sized 2D memory channels.
/// </summary>
public readonly struct MultiChannelImage<T>
    where T : unmanaged
{
    /// <summary>
    /// Null only in a default-constructed struct, which ChannelCount and IsEmpty handle.
    /// </summary>
    private readonly Memory2D<T>[] _channels;

    public MultiChannelImage(Memory2D<T>[] channels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(channels);

        if (channels.Length == 0)
            throw new ArgumentException("At least one channel is required.", nameof(channels));

        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        for (var wvIdx = 0; wvIdx < channels.Length; wvIdx++)
        {
            if (channels[wvIdx].Width != width || channels[wvIdx].Height != height)
                throw new ArgumentException("All channels must match the supplied width and height.", nameof(channels));
        }

        // Copies the array of channel handles so later changes to the caller's array do not alter
        // this view. The channel memory itself is still shared.
        _channels = (Memory2D<T>[])channels.Clone();
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// A default struct skips the constructor, so _channels is null here and the count is 0.
    /// </summary>
    public int ChannelCount => _channels?.Length ?? 0;
    public bool IsEmpty => ChannelCount == 0;
    public ReadOnlySpan<Memory2D<T>> Channels => _channels;
    public Memory2D<T> this[int wvIdx] => _channels[wvIdx];
}

/// <summary>
/// Owns pooled image storage and exposes it as a read-only layered image.
/// </summary>
public sealed class OwnedMultiChannelImage<T> : IDisposable
    where T : unmanaged
{
    private readonly PooledArrayOwner[] _owners;

    private OwnedMultiChannelImage(PooledArrayOwner[] owners, MultiChannelImage<T> image)
    {
        _owners = owners;
        Image = image;
    }

    public MultiChannelImage<T> Image { get; }

    public static OwnedMultiChannelImage<T> Allocate(
        int width,
        int height,
        int channelCount,
        ArrayPool<T>? pool = null)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        if (channelCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(channelCount));

        pool ??= ArrayPool<T>.Shared;

        // Width 4 and height 3 give 12 elements per channel. Overflow throws before anything is
        // rented.
        var length = checked(width * height);
        var owners = new PooledArrayOwner[channelCount];
        var channels = new Memory2D<T>[channelCount];

        try
        {
            for (var channelIdx = 0; channelIdx < channelCount; channelIdx++)
            {
                // The pool may return a larger array than requested. The Memory2D below covers
                // only the first height by width elements, with pitch 0 so rows are contiguous.
                var rented = pool.Rent(length);
                owners[channelIdx] = new PooledArrayOwner(pool, rented, length);
                channels[channelIdx] = new Memory2D<T>(rented, 0, height, width, 0);
            }

            return new OwnedMultiChannelImage<T>(owners, new MultiChannelImage<T>(channels, width, height));
        }
        catch
        {
            // Returns whatever was rented before the failure. Slots never reached are still null
            // and are skipped by the null-conditional call.
            for (var channelIdx = 0; channelIdx < owners.Length; channelIdx++)
                owners[channelIdx]?.Dispose();

            throw;
        }
    }

    public void Dispose()
    {
        for (var channelIdx = 0; channelIdx < _owners.Length; channelIdx++)
            _owners[channelIdx].Dispose();
    }

    private sealed class PooledArrayOwner : IMemoryOwner<T>
    {
        private readonly ArrayPool<T> _pool;
        private readonly int _length;

        private T[]? _array;

        public PooledArrayOwner(ArrayPool<T> pool, T[] array, int length)
        {
            _pool = pool;
            _array = array;
            _length = length;
        }

        /// <summary>
        /// Throws after Dispose, because Dispose clears the field.
        /// </summary>
        public T[] Array => _array ?? throw new ObjectDisposedException(nameof(PooledArrayOwner));
        public Memory<T> Memory => Array.AsMemory(0, _length);

        public void Dispose()
        {
            var rented = _array;
            if (rented is null)
                return;

            // The field is cleared before the return to the pool, so a second Dispose exits early
            // and never returns the same array twice.
            _array = null;
            _pool.Return(rented);
        }
    }
}
