/*
 * Caches rendered images under a key made of image identity, display parameters and brightness
 * mode, so repeated requests for the same frame skip rendering. CombinedBMAPMat is the main path:
 * it copies out a loaded entry, briefly waits on an entry another thread is still loading, or
 * inserts a Loading placeholder, renders through DrawingUtils, stores the result and evicts least
 * recently touched entries beyond Capacity. PreLoad runs the same path in a background task for
 * each well's fields until the cache is full. Returned Mats are never the cache's own; the cache
 * disposes its stored Mats on eviction, replacement and Clear.
 */
using OpenCvSharp;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using FIVE.VelveRia;
using DORNEVIA.Utilities;

namespace DORNEVIA;

public sealed class ImageQueue : IEnumerable<Mat>, IDisposable
{
	/// <summary>
	/// One cached image and its load state; the lock makes storing, failing, copying and disposing
	/// mutually exclusive, so a Mat is not copied while it is being disposed.
	/// </summary>
	private sealed class CacheEntry : IDisposable
	{
		private readonly object _ownershipLock = new();

		public Mat? Mat;
		public ImgQueueLoadStatus Status;
		public long LastAccessedTicks;
		public bool IsDisposed;
		public readonly ManualResetEventSlim? LoadedSignal;

		public CacheEntry(Mat? mat, ImgQueueLoadStatus status)
		{
			Mat = mat;
			Status = status;
			// Only placeholders created as Loading get a signal, which waiting threads block on
			// until the loader stores or fails.
			LoadedSignal = status == ImgQueueLoadStatus.Loading ? new ManualResetEventSlim(false) : null;
			Touch();
		}

		public void Touch() => LastAccessedTicks = Stopwatch.GetTimestamp();

		/// <summary>
		/// Returns false when the entry was already disposed (evicted, replaced or cleared); the
		/// caller then still owns mat and must dispose it.
		/// </summary>
		public bool TryStore(Mat mat)
		{
			lock (_ownershipLock)
			{
				if (IsDisposed)
					return false;

				Mat = mat;
				Status = ImgQueueLoadStatus.Loaded;
				Touch();
				TrySignal();
				return true;
			}
		}

		public void MarkFailed()
		{
			lock (_ownershipLock)
			{
				if (IsDisposed)
					return;

				Status = ImgQueueLoadStatus.Failed;
				TrySignal();
			}
		}

		/// <summary>
		/// Runs materialize under the lock so the source Mat stays alive during the copy; returns
		/// null unless the entry is loaded with a non-empty image.
		/// </summary>
		public Mat? TryMaterialize(Func<Mat, Mat> materialize)
		{
			lock (_ownershipLock)
			{
				if (IsDisposed || Status != ImgQueueLoadStatus.Loaded || Mat == null || Mat.Empty())
					return null;

				Touch();
				return materialize(Mat);
			}
		}

		private void TrySignal()
		{
			try
			{
				LoadedSignal?.Set();
			}
			catch (ObjectDisposedException)
			{
				// The signal was already disposed; waiters fall back to checking the entry's state.
			}
		}

		/// <summary>
		/// Marks the entry Failed and signals before releasing the Mat, so woken waiters find no
		/// image; the Mat and the signal are disposed outside the lock.
		/// </summary>
		public void Dispose()
		{
			Mat? matToDispose;

			lock (_ownershipLock)
			{
				if (IsDisposed)
					return;

				IsDisposed = true;
				Status = ImgQueueLoadStatus.Failed;
				TrySignal();
				matToDispose = Mat;
				Mat = null;
			}

			matToDispose?.Dispose();
			LoadedSignal?.Dispose();
		}
	}

	/// <summary>
	/// Two requests share an entry only when every field matches, including the parameters' string
	/// form and the brightness mode.
	/// </summary>
	private readonly record struct ImageQueueKey(string Plate, string Well, string FullPath, string FileName, int Fov, int TimeSeriesOrder, int Wavelength, string WavelengthParams, string RenderOptions)
	{
		/// <summary>
		/// A null image or null parameters become empty strings and zeros instead of throwing.
		/// </summary>
		public static ImageQueueKey From(XDCE_Image image, wvDisplayParams parameters, bool nonAlgorithmicBrightness = true)
		{
			var plate = image?.Parent?.PlateID ?? "";
			var wavelengthParams = parameters?.ToString() ?? "";
			var renderOptions = nonAlgorithmicBrightness ? "nonAlg" : "alg";
			return new ImageQueueKey(
				plate,
				image?.WellLabel ?? "",
				image?.FullPath ?? "",
				image?.FileName ?? "",
				image?.FOV ?? 0,
				image != null ? image.TimeSeriesOrder : 0,
				image?.wavelength ?? 0,
				wavelengthParams,
				renderOptions);
		}
	}

	/// <summary>
	/// Captures a well label of letters, digits, spaces and hyphens followed by "(FLD", optional
	/// whitespace and a field number.
	/// </summary>
	public static readonly Regex regex = new Regex(@"(?<Well>[A-Za-z0-9 -]+)\(FLD\s*(?<Field>\d+)", RegexOptions.Compiled | RegexOptions.NonBacktracking);
	public enum ImgQueueLoadStatus
	{
		Empty,
		Loading,
		Loaded,
		Failed,
	}

	private const int DefaultCapacity = 128;
	private int _capacity = DefaultCapacity;
	private readonly ConcurrentDictionary<ImageQueueKey, CacheEntry> _cache = new();

	public int Capacity
	{
		get => _capacity;
		// Values are clamped to 8..180; setting 500 gives 180 and setting 0 gives 8.
		set => _capacity = Math.Clamp(value, 8, 180);
	}

	public int Count => _cache.Count;

	public ImageQueue()
	{
		Capacity = DefaultCapacity;
	}

	public int GetCapacity() => Capacity;

	/// <summary>
	/// Returns grid offsets spiralling out from (0,0), turning after runs of lengths 1,1,2,2,3,3
	/// and so on; totalCount 5 gives (0,0),(0,1),(-1,1),(-1,0),(-1,-1).
	/// </summary>
	public static List<Tuple<int, int>> LoadInSpiral(int totalCount)
	{
		var loadOrder = new List<Tuple<int, int>>(Math.Max(0, totalCount));
		int[] dx = { 0, -1, 0, 1 };
		int[] dy = { 1, 0, -1, 0 };

		int x = 0, y = 0;
		int direction = 0;
		int stepSize = 1;
		int stepCounter = 0;
		int turnCounter = 0;

		for (int i = 0; i < totalCount; i++)
		{
			loadOrder.Add(Tuple.Create(x, y));
			x += dx[direction];
			y += dy[direction];
			stepCounter++;

			if (stepCounter == stepSize)
			{
				direction = (direction + 1) % 4;
				stepCounter = 0;
				turnCounter++;

				if (turnCounter % 2 == 0)
				{
					stepSize++;
				}
			}
		}

		return loadOrder;
	}

	/// <summary>
	/// Entries are disposed before removal, so a render still in progress finds its placeholder
	/// disposed and its store is rejected.
	/// </summary>
	public void Clear()
	{
		foreach (var kv in _cache)
			kv.Value.Dispose();

		_cache.Clear();
	}

	/// <summary>
	/// Stores a private copy under the default brightness key, disposing any replaced entry; if
	/// another thread adds the same key between the remove and the add, the new copy is dropped.
	/// </summary>
	public void Add(XDCE_Image image, wvDisplayParams parameters, Mat mat)
	{
		if (image == null || parameters == null || mat == null || mat.Empty())
			return;

		var key = ImageQueueKey.From(image, parameters);
		var cached = new CacheEntry(mat.Clone(), ImgQueueLoadStatus.Loaded);
		if (_cache.TryRemove(key, out var oldCached))
			oldCached.Dispose();

		if (!_cache.TryAdd(key, cached))
		{
			cached.Dispose();
			return;
		}

		EvictToCapacity();
	}

	/// <summary>
	/// Uses the default brightness key, so it finds only images cached with
	/// nonAlgorithmicBrightness true, and returns null on a miss, placeholder, failure or empty
	/// image.
	/// </summary>
	public Mat? Get_Mat(XDCE_Image image, wvDisplayParams parameters)
	{
		if (image == null || parameters == null)
			return null;

		var key = ImageQueueKey.From(image, parameters);
		if (!_cache.TryGetValue(key, out var cached))
		{
			return null;
		}

		return cached.TryMaterialize(m => m.Clone());
	}

	/// <summary>
	/// Returns the image and whether it was copied from the cache; a background call never waits on
	/// another loader and, after rendering, returns no image, leaving the result only in the cache.
	/// </summary>
	public (Mat image, bool fromCache) CombinedBMAPMat(XDCE_ImageGroup well, XDCE_Image image, wvDisplayParams parameters, bool backgroundProcess = false, bool nonAlgorithmicBrightness = true, Action<string, TimeSpan>? profiler = null, Func<Size, Rect>? regionSelector = null)
	{
		// When the caller selects a sub-region, the cached object stays the full processed image -
		// the expensive combine/decompress/brightness work runs once per frame regardless of where
		// the region moves. Each call returns its own copy of the region, which the caller owns.
		Mat MaterializeOut(Mat src)
		{
			if (regionSelector == null)
				return src.Clone();

			var r = regionSelector(new Size(src.Width, src.Height));
			// For a 100x50 source and a region (120,10,30,80): x clamps to 99, y stays 10, width
			// clamps to 1 and height to 40, giving Rect(99,10,1,40).
			var x = Math.Clamp(r.X, 0, Math.Max(0, src.Width - 1));
			var y = Math.Clamp(r.Y, 0, Math.Max(0, src.Height - 1));
			var width = Math.Clamp(r.Width, 1, src.Width - x);
			var height = Math.Clamp(r.Height, 1, src.Height - y);
			// The region is a view sharing src's pixels, so it is cloned before src can be
			// released.
			using var region = new Mat(src, new Rect(x, y, width, height));
			return region.Clone();
		}

		if (image == null || parameters == null)
			return (new Mat(10, 10, MatType.CV_8UC3, Scalar.Black), false);

		var keyStart = ProfileStart(profiler);
		var key = ImageQueueKey.From(image, parameters, nonAlgorithmicBrightness);
		ProfileStop(profiler, "ImageQueue key", keyStart);
		var cacheLookupStart = ProfileStart(profiler);

		if (_cache.TryGetValue(key, out var cached))
		{
			ProfileStop(profiler, "ImageQueue cache lookup", cacheLookupStart);
			switch (cached.Status)
			{
				// This check reads the entry without its lock; TryMaterialize rechecks under the
				// lock and a null result falls to default, which discards the entry and renders
				// anew.
				case ImgQueueLoadStatus.Loaded when !cached.IsDisposed && cached.Mat != null && !cached.Mat.Empty():
				{
					var cacheHitCloneStart = ProfileStart(profiler);
					var cachedImage = cached.TryMaterialize(MaterializeOut);
					ProfileStop(profiler, "ImageQueue cache hit clone", cacheHitCloneStart);
					if (cachedImage != null)
						return (cachedImage, true);
					goto default;
				}
				case ImgQueueLoadStatus.Loading:
				{
					if (backgroundProcess)
						return (null, false);

					var loaded = false;
					try
					{
						// Waits at most 333 ms; on timeout or a failed load the placeholder is
						// removed and disposed below, and this thread renders itself.
						loaded = cached.LoadedSignal != null && cached.LoadedSignal.Wait(TimeSpan.FromMilliseconds(333));
					}
					catch (ObjectDisposedException)
					{
						// Another thread disposed this placeholder while it was waiting; a new one is created below.
					}

					if (loaded && !cached.IsDisposed && cached.Status == ImgQueueLoadStatus.Loaded && cached.Mat != null && !cached.Mat.Empty())
					{
						var waitedCloneStart = ProfileStart(profiler);
						var waitedImage = cached.TryMaterialize(MaterializeOut);
						ProfileStop(profiler, "ImageQueue cache hit clone", waitedCloneStart);
						if (waitedImage != null)
							return (waitedImage, true);
					}

					if (_cache.TryRemove(key, out var staleCachedEntry))
						staleCachedEntry.Dispose();
					break;
				}
				default:
					if (_cache.TryRemove(key, out var staleCached))
						staleCached.Dispose();
					break;
			}
		}
		else
		{
			ProfileStop(profiler, "ImageQueue cache lookup", cacheLookupStart);
		}

		// The placeholder claims the key so concurrent callers wait on it instead of rendering the
		// same frame twice.
		var loadingEntry = new CacheEntry(null, ImgQueueLoadStatus.Loading);
		// Another thread's placeholder got in first: foreground calls recurse to wait on or reuse
		// it, background calls give up.
		if (!_cache.TryAdd(key, loadingEntry))
		{
			loadingEntry.Dispose();
			return backgroundProcess
				? (null, false)
				: CombinedBMAPMat(well, image, parameters, false, nonAlgorithmicBrightness, profiler, regionSelector);
		}

		Mat renderedImage = null;
		try
		{
			// The well is passed on only when its name matches the image's well label.
			var matchingWell = well?.NameAtLevel == image.WellLabel ? well : null;
			var combineStart = ProfileStart(profiler);
			renderedImage = DrawingUtils.CombinedBMAPMat(image, parameters, matchingWell, 1f, parameters.ColorCalcTypeStr, nonAlgorithmicBrightness, profiler);
			ProfileStop(profiler, "SharedUtils CombinedBMAPMat", combineStart);
			// An empty render becomes a 10x10 black image, which is cached like any other result.
			if (renderedImage == null || renderedImage.Empty())
			{
				renderedImage?.Dispose();
				renderedImage = new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);
			}

			if (backgroundProcess)
			{
				var handoffStart = ProfileStart(profiler);
				// Background calls hand the rendered Mat itself to the entry; renderedImage is
				// then nulled so the catch block cannot dispose a Mat the cache now owns.
				if (!loadingEntry.TryStore(renderedImage))
				{
					renderedImage.Dispose();
					renderedImage = null;
					return (null, false);
				}

				renderedImage = null;
				ProfileStop(profiler, "ImageQueue cache store handoff", handoffStart);
				EvictToCapacity();
				return (null, false);
			}

			var storeCloneStart = ProfileStart(profiler);
			// Foreground calls cache a clone and keep the original for the caller, so disposing
			// the result leaves the cache intact.
			var queued = renderedImage.Clone();
			if (!loadingEntry.TryStore(queued))
				queued.Dispose();
			ProfileStop(profiler, "ImageQueue cache store clone", storeCloneStart);
			EvictToCapacity();
			if (regionSelector == null)
				return (renderedImage, false);

			// With a region, the full image stays cached and only the region copy is returned.
			var regionImage = MaterializeOut(renderedImage);
			renderedImage.Dispose();
			return (regionImage, false);
		}
		catch (Exception ex)
		{
			// A failure marks the placeholder failed to wake waiters, removes it so the next call
			// retries, and returns a black image.
			Trace.WriteLine(ex.Message);
			renderedImage?.Dispose();
			loadingEntry.MarkFailed();
			if (_cache.TryRemove(key, out var failedCached))
				failedCached.Dispose();

			return (new Mat(10, 10, MatType.CV_8UC3, Scalar.Black), false);
		}
	}

	/// <summary>
	/// Yields copies of loaded entries only, so each yielded Mat belongs to the caller.
	/// </summary>
	public IEnumerator<Mat> GetEnumerator()
	{
		foreach (var cached in _cache.Values)
		{
			if (!cached.IsDisposed && cached.Status == ImgQueueLoadStatus.Loaded && cached.Mat != null && !cached.Mat.Empty())
				yield return cached.Mat.Clone();
		}
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	public void Dispose()
	{
		Clear();
	}

	/// <summary>
	/// Returns at once; the rendered fields end up only in the cache.
	/// </summary>
	public void PreLoad(XDCE_ImageGroup well, wvDisplayParams parameters)
	{
		if (well == null || parameters == null)
			return;

		_ = Task.Run(() => PreLoadWells(new[] { well }, parameters));
	}

	public void PreLoad(List<INCELL_Folder> folders, wvDisplayParams parameters)
	{
		if (folders == null || parameters == null)
			return;

		var wells = new List<XDCE_ImageGroup>();
		foreach (var folder in folders)
		{
			if (folder?.XDCE?.Wells?.Values is { } values)
				wells.AddRange(values);
		}

		_ = Task.Run(() => PreLoadWells(wells, parameters));
	}

	private void PreLoadWells(IEnumerable<XDCE_ImageGroup> wells, wvDisplayParams parameters)
	{
		foreach (var well in wells)
		{
			if (well?.Images == null)
				continue;

			var orderedFovs = BuildPreloadFovs(well);
			foreach (int fov in orderedFovs)
			{
				// Stops adding this well's fields once the cache holds Capacity entries.
				if (_cache.Count >= Capacity)
					break;

				// Only the first image of each field is rendered.
				var images = well.GetFields(fov, 1);
				if (images == null || images.Count == 0)
					continue;

				CombinedBMAPMat(well, images[0], parameters, true);
			}
		}
	}

	/// <summary>
	/// Yields up to four leading fields, then a forward sweep (every third field above 100 fields),
	/// then a backward sweep; for fields 1..6: 1,2,3,4, then 1..6, then 6..1, with repeats finding
	/// the field already cached or loading.
	/// </summary>
	private static IEnumerable<int> BuildPreloadFovs(XDCE_ImageGroup well)
	{
		int min = well.FOV_Min;
		int max = well.FOV_Max;
		if (max < min)
			yield break;

		int count = max - min + 1;
		int initial = Math.Min(count, 4);
		for (int i = 0; i < initial; i++)
			yield return min + i;

		int interval = count > 100 ? 3 : 1;
		for (int i = min; i <= max; i += interval)
			yield return i;

		for (int i = max; i >= min; i--)
			yield return i;
	}

	/// <summary>
	/// Each pass removes at most one entry through EvictOldest.
	/// </summary>
	private void EvictToCapacity()
	{
		while (_cache.Count > Capacity)
			EvictOldest();
	}

	/// <summary>
	/// Scans for the smallest LastAccessedTicks, skipping Loading placeholders so a render in
	/// progress is not evicted here; on a tie the first entry found wins.
	/// </summary>
	private void EvictOldest()
	{
		ImageQueueKey oldestKey = default;
		long oldestTicks = long.MaxValue;
		var found = false;

		foreach (var pair in _cache)
		{
			var entry = pair.Value;
			if (entry.Status == ImgQueueLoadStatus.Loading)
				continue;

			if (entry.LastAccessedTicks < oldestTicks)
			{
				oldestTicks = entry.LastAccessedTicks;
				oldestKey = pair.Key;
				found = true;
			}
		}

		if (found && _cache.TryRemove(oldestKey, out var removed))
			removed.Dispose();
	}

	/// <summary>
	/// Returns 0 without a profiler, and ProfileStop treats 0 as not started, so profiling costs
	/// only a null check when off.
	/// </summary>
	private static long ProfileStart(Action<string, TimeSpan>? profiler) =>
		profiler != null
			? Stopwatch.GetTimestamp()
			: 0;

	private static void ProfileStop(Action<string, TimeSpan>? profiler, string name, long start)
	{
		if (profiler == null || start == 0)
			return;

		profiler(name, Stopwatch.GetElapsedTime(start));
	}
}
