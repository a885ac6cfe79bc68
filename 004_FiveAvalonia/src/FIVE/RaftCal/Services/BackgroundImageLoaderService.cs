/*
 * Calls ImageQueue.CombinedBMAPMat for images ahead of display and disposes each returned Mat at
 * once, keeping none. The load methods share one semaphore. If another load is running, a call
 * returns 0 at once. Otherwise the work runs on a thread-pool task, and the result is the count of
 * images rendered without an exception. LoadNextAsync walks a fixed list of 128 offsets, while
 * LoadPagesAsync renders four FOVs per page for each requested wavelength. A failure on one image
 * is written to Trace, and the loop goes on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FIVE.VelveRia;
using DORNEVIA;

namespace FIVE.RaftCal.Services;

/// <summary>
/// Identifies a block read by LoadPagesAsync: the well and the first of four consecutive FOVs.
/// </summary>
public readonly record struct BackgroundFovPage(XDCE_ImageGroup Well, int StartFov);

public sealed class BackgroundImageLoaderService
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Built once and shared by every instance, so LoadNextAsync makes at most 128 image requests
    /// per call.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<Tuple<int, int>> LoadList = ImageQueue.LoadInSpiral(128);

    public async Task<int> LoadNextAsync(
        XDCE_ImageGroup well,
        int row,
        int col,
        short wavelength,
        int timeSeriesOrder,
        int currentFov,
        bool raftMode,
        wvDisplayParams displayParams,
        ImageQueue queue,
        bool algorithmicBrightness,
        CancellationToken cancellationToken)
    {
        if (well == null || displayParams == null || queue == null || cancellationToken.IsCancellationRequested)
        {
            return 0;
        }

        // Overlapping requests are dropped with 0, not queued behind the running load.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return 0;
        }

        try
        {
            // Checked again because cancellation may have arrived while the gate was taken.
            if (cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            return await Task.Run(() =>
            {
                var warmed = 0;
                // Counts every offset, including those that give no image. Linear mode therefore
                // requests currentFov through currentFov+127 and never uses the offset values,
                // which only raft mode reads.
                var preloadStart = 0;
                foreach (var offset in LoadList)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var image = raftMode
                        ? well.GetImage(row + offset.Item1, col + offset.Item2, wavelength, timeSeriesOrder, true)
                        : well.GetField(currentFov + preloadStart, wavelength, timeSeriesOrder);
                    preloadStart++;
                    if (image == null)
                    {
                        continue;
                    }

                    try
                    {
                        var (mat, _) = queue.CombinedBMAPMat(well, image, displayParams, true, algorithmicBrightness);
                        // The rendered Mat is released at once; only the call itself is wanted,
                        // not its result.
                        mat.Dispose();
                        warmed++;
                    }
                    catch (Exception ex)
                    {
                        // A failed image is logged and not counted, and the loop continues.
                        System.Diagnostics.Trace.WriteLine($"[BackgroundImageLoader] {image.FileName}: {ex.Message}");
                    }
                }

                return warmed;
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Single-wavelength overload; it wraps the wavelength in a one-element array and forwards.
    /// </summary>
    public Task<int> LoadPagesAsync(
        System.Collections.Generic.IReadOnlyList<BackgroundFovPage> pages,
        short wavelength,
        int timeSeriesOrder,
        wvDisplayParams displayParams,
        ImageQueue queue,
        bool algorithmicBrightness,
        CancellationToken cancellationToken)
        => LoadPagesAsync(
            pages,
            new[] { wavelength },
            timeSeriesOrder,
            displayParams,
            queue,
            algorithmicBrightness,
            cancellationToken);

    public async Task<int> LoadPagesAsync(
        System.Collections.Generic.IReadOnlyList<BackgroundFovPage> pages,
        System.Collections.Generic.IReadOnlyList<short> wavelengths,
        int timeSeriesOrder,
        wvDisplayParams displayParams,
        ImageQueue queue,
        bool algorithmicBrightness,
        CancellationToken cancellationToken)
    {
        if (pages == null ||
            pages.Count == 0 ||
            displayParams == null ||
            queue == null ||
            cancellationToken.IsCancellationRequested)
        {
            return 0;
        }

        // Drops negative wavelengths and duplicates. A null or fully filtered list returns 0
        // before the gate is touched.
        var preloadWavelengths = wavelengths?
            .Where(wavelength => wavelength >= 0)
            .Distinct()
            .ToArray()
            ?? Array.Empty<short>();

        if (preloadWavelengths.Length == 0)
        {
            return 0;
        }

        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return 0;
        }

        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            return await Task.Run(() =>
            {
                var warmed = 0;
                foreach (var page in pages)
                {
                    // Four FOVs per page, the same page size the warm service uses for linear
                    // mode. FOVs past the well's range are expected to come back null and be
                    // skipped.
                    for (var offset = 0; offset < 4; offset++)
                    {
                        foreach (var wavelength in preloadWavelengths)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                // Returns from inside the nested loops, so the count covers only
                                // images finished before cancellation.
                                return warmed;
                            }

                            var image = page.Well.GetField(page.StartFov + offset, wavelength, timeSeriesOrder);
                            if (image == null)
                            {
                                continue;
                            }

                            try
                            {
                                var (mat, _) = queue.CombinedBMAPMat(page.Well, image, displayParams, true, algorithmicBrightness);
                                mat.Dispose();
                                warmed++;
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.WriteLine($"[BackgroundImageLoader] {image.FileName}: {ex.Message}");
                            }
                        }
                    }
                }

                return warmed;
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
