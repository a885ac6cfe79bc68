using CoreImageLoader;
using OpenCvSharp;

namespace FIVE.Tests.CoreImageLoader;

public class HybridCacheTests
{
    private const long MiB = 1024 * 1024;

    [Fact]
    public void Images_load_from_the_folder_as_private_copies_and_other_folders_are_refused()
    {
        string root = Directory.CreateTempSubdirectory("five-cache-").FullName;
        try
        {
            string plate = Directory.CreateDirectory(Path.Combine(root, "plate")).FullName;
            string a = Path.Combine(plate, "A01_Ch1.tif");
            using (var mat = new Mat(2, 3, MatType.CV_16UC1, new OpenCvSharp.Scalar(0)))
            {
                mat.Set(1, 2, (ushort)1234);
                Cv2.ImWrite(a, mat);
            }

            var cache = new HybridCache(plate, 3 * 2 * 2);

            using (var first = cache.GetOrAdd(new FileInfo(a)))
            {
                var pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(first.AsSpan);
                Assert.Equal(1234, pixels[1 * 3 + 2]);
                pixels[1 * 3 + 2] = 7; // a caller changing its copy must not change the cache
            }
            using (var second = cache.GetOrAdd(new FileInfo(a)))
                Assert.Equal(1234, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(second.AsSpan)[5]);

            // A file missing from the scanned folder gives a blank of the template size.
            using (var blank = cache.GetOrAdd(new FileInfo(Path.Combine(plate, "B02_Ch1.tif"))))
            {
                Assert.Equal((3, 2), (blank.Width, blank.Height));
                Assert.True(blank.AsSpan.IndexOfAnyExcept((byte)0) < 0);
            }

            // A file of another folder means the wrong plate cache: no blank may stand in for it.
            Assert.Throws<InvalidOperationException>(() => cache.GetOrAdd(new FileInfo(Path.Combine(root, "A01_Ch1.tif"))));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Prefetch_needs_the_reserve_plus_twice_the_image_for_each_decode()
    {
        // 32 MiB images with 2 decodes running: 3 * 64 MiB + 64 MiB reserve = 256 MiB.
        Assert.True(HybridCache.HasPrefetchMemoryHeadroom(256 * MiB, (int)(32 * MiB), 2));
        Assert.False(HybridCache.HasPrefetchMemoryHeadroom(256 * MiB - 1, (int)(32 * MiB), 2));
        Assert.False(HybridCache.HasPrefetchMemoryHeadroom(ulong.MaxValue, 0, 0));
    }

    [Fact]
    public void Capacity_follows_the_memory_budget_and_the_commit_headroom_with_a_floor_of_eight()
    {
        // 15 GiB free of the GC budget * 0.15 * 0.75 / 32 MiB = 54 images.
        Assert.Equal(54, HybridCache.CalculateMaxImagesForMemory(1000, 16L << 30, 1L << 30, 0, (int)(32 * MiB)));
        Assert.Equal(8, HybridCache.CalculateMaxImagesForMemory(1000, 0, 0, 0, (int)(32 * MiB)));
        Assert.Equal(20, HybridCache.CalculateMaxImagesForMemory(20, 16L << 30, 1L << 30, 0, (int)(32 * MiB)));

        // 1 GiB spare above the commit reserve, 10 loaded: 10 + 0.5 * 1024 / 32 = 26.
        ulong limit = 64UL << 30;
        ulong available = SystemMemory.CommitReserveBytes(limit) + (1UL << 30);
        Assert.Equal(26, HybridCache.CalculateMaxImagesForCommit(1000, 10, limit, available, (int)(32 * MiB)));
        // Below the reserve the cap drops under what is loaded, down to the floor.
        Assert.Equal(8, HybridCache.CalculateMaxImagesForCommit(1000, 10, limit, 0, (int)(32 * MiB)));
        // An unknown commit limit leaves the cap at the file count.
        Assert.Equal(1000, HybridCache.CalculateMaxImagesForCommit(1000, 10, 0, 0, (int)(32 * MiB)));
    }
}
