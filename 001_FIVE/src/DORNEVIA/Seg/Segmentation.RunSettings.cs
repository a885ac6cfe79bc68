/*
 * Holds the process-wide settings and small shared pieces used by the segmentation run. The static
 * fields configure parallelism, flushing and background-worker progress. Run settings round-trip
 * through JSON, and loading also accepts a threshold written as a bare fraction. A per-wavelength
 * cache builds leveled 16-bit Mats from raw pixel arrays or from a fallback image, and caps how
 * many it keeps without ever evicting the first one it built. Progress helpers turn cumulative
 * timings into per-image averages and remaining-time estimates for the worker.
 */
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using static FIVE.VelveRia.XDCE_Image;
using static System.Net.Mime.MediaTypeNames;
using Rect = OpenCvSharp.Rect;

namespace DORNEVIA.Seg
{
	public static partial class Segmentation
	{
		// GLOBAL STATICS
		public static string _runFolderPath = string.Empty;
		public static string TextDataFolder = string.Empty;
		public static string ImageFolder = string.Empty;
		public static string RegionsFolder = string.Empty;
		public static bool first = false;
		/// <summary>
		/// Held weakly so this static field does not by itself keep the background worker alive
		/// after the run releases it.
		/// </summary>
		public static WeakReference<BackgroundWorker>? BWWorkerRef = null;
		public static bool BatchSegmentation = false;
		// -1 means "use the default."
		internal static int FieldsInFlightOverride = -1;
		/// <summary>
		/// Same -1 convention as the field above.
		/// </summary>
		internal static int TimepointsInFlightOverride = -1;
		internal static int LastTimepointsInFlight = 1;
		public static int FlushThreshold = 3500;
		public static Task _flushTask = Task.CompletedTask;
		public static readonly object _flushGate = new();
		public static int FlushInProgress = 0; // 0=false, 1=true (use Interlocked)
		public static bool? SupportsParallel = null;
		public static bool warmup = true;
		public static int DeadZone = 8;
		public static float SingleSideBudget = 0.25f;
		public static float DualSideBudget = 0.33f;
		public static float RealDataRequirement = 0.66f;
		/// <summary>
		/// Evaluated once, when the type is initialized, so later changes to the recommended worker
		/// count are not picked up.
		/// </summary>
		public static ParallelOptions Poptions = new ParallelOptions { MaxDegreeOfParallelism = CoreImageLoader.CpuBudget.RecommendedComputeWorkers };
		internal static int MeasureIntensitiesMaxDegreeOfParallelismOverride = -1;
		/// <summary>
		/// A value of -1 lets the Parallel library use as many workers as it schedules.
		/// </summary>
		private static readonly ParallelOptions UnboundedMeasureIntensitiesOptions = new ParallelOptions { MaxDegreeOfParallelism = -1 };
		public static Task WriteTask = Task.CompletedTask;
		private static readonly object CropWritePipelineGate = new object();
		/// <summary>
		/// Read once at type initialization, and only the exact value "1" enables it; "true" or "
		/// 1" leave it off.
		/// </summary>
		private static readonly bool ForceAdaptiveThresholdImages =
			Environment.GetEnvironmentVariable("FIVE_ADAPTIVE_THRESHOLD_IMAGES") == "1";

		public sealed record ChannelLabel(int Index1, string Name, string Label, string Stain, string Abbrev, string QuickName);

		/// <summary>
		/// Arguments arrive either as a dictionary or as a positional array, and Args merges them;
		/// when both are set, DictArgs wins.
		/// </summary>
		public sealed record RunSettings(
			IReadOnlyDictionary<string, string>? DictArgs,
			string[]? ArrArgs,
			wvDisplayParams WavelengthInfo,
			Segmentation.MultiOutput Type = Segmentation.MultiOutput.Segmentation
		)
		{
			/// <summary>
			/// Shared by Save and Load. Because nulls are skipped on write, the ArrArgs that Save
			/// sets to null never appears in the file.
			/// </summary>
			private static readonly JsonSerializerOptions JsOpt = new()
			{
				WriteIndented = true,
				DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
				PropertyNameCaseInsensitive = true,  // ← allow "Rp" to match "rp"
				AllowTrailingCommas = true,           // ← forgiving of trailing commas
				UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip, // ← ignore junk fields
				UnknownTypeHandling = JsonUnknownTypeHandling.JsonElement // ← preserve objects we don’t model
			};

			/// <summary>
			/// Not a constructor parameter, so JSON fills it through the init setter, and a `with`
			/// copy carries it over unchanged.
			/// </summary>
			public IReadOnlyList<ChannelLabel>? Channels { get; init; }

			// Normalize either prop into one accessor
			public IReadOnlyDictionary<string, string> Args
				=> DictArgs
				   ?? (ArrArgs is null
						? new Dictionary<string, string>()
						: Enumerable.Range(0, ArrArgs.Length)
									.ToDictionary(i => $"Arg{i + 1}", i => ArrArgs[i]));

			public void Save(string path)
			{
				// Rewrites positional arguments into dictionary form, so a saved file only holds
				// DictArgs. For example, ArrArgs ["x","y"] is saved as {"Arg1":"x","Arg2":"y"}.
				var normalized = this with
				{
					ArrArgs = null,
					DictArgs = new Dictionary<string, string>(Args)
				};
				// Overwrites any existing file at the path.
				File.WriteAllText(path, JsonSerializer.Serialize(normalized, JsOpt));
			}

			// Flexible load that accepts threshold as string OR number
			public static RunSettings Load(string path)
			{
				var json = File.ReadAllText(path);
				// Quote unquoted thresholds like "43 / 49"
				json = RxBareThreshold.Replace(json, "\"$1\"");

				// A file containing JSON null throws InvalidDataException here, while malformed
				// JSON throws from the deserializer itself.
				var rs = JsonSerializer.Deserialize<RunSettings>(json, JsOpt)
						?? throw new InvalidDataException("Invalid settings file");

				// Sanitizing runs first, and the resolver also receives the settings file path.
				return Segmentation.ResolveRunLocalArtifacts(
					Segmentation.SanitizeRunSettings(rs),
					path);
			}

			/// <summary>
			/// Returns "" for missing keys instead of throwing. With only ArrArgs set, positional
			/// keys such as "Arg1" work, though Args is rebuilt on every lookup.
			/// </summary>
			public string this[string key] => Args.TryGetValue(key, out var v) ? v : "";

			// Compile regex once
			private static readonly Regex RxBareThreshold =
				new(@"(?<=""Threshold"":\s*)(\d+\s*/\s*\d+)", RegexOptions.Compiled);
		}

		/// <summary>
		/// Owns every Mat it hands out. A Mat returned by GetOrCreate may be disposed by a later
		/// call that evicts it, or by Dispose, so callers must not keep it past those points.
		/// </summary>
		private sealed class LeveledGray16SourceCache : IDisposable
		{
			private const int MaximumVariantsPerWavelength = 2;
			// The primary dataset-level key remains protected. Beyond it, retain at
			// most two derived variants per wavelength and a hard process-wide cap.
			private const int MaximumCachedSources = 12;
			/// <summary>
			/// The caller's dictionary is stored by reference, so later changes to it are seen by
			/// this cache.
			/// </summary>
			private readonly Dictionary<int, (ushort[] Raw, int Width, int Height)> rawSources;
			private readonly Dictionary<(int Wavelength, ushort BlackPoint, ushort WhitePoint), OpenCvSharp.Mat>
				leveledSources = new();
			/// <summary>
			/// Keys per wavelength in insertion order. The per-wavelength eviction removes the last
			/// entry, so the entry at index 0 stays.
			/// </summary>
			private readonly Dictionary<int, List<(int Wavelength, ushort BlackPoint, ushort WhitePoint)>> keysByWavelength = new();
			private (int Wavelength, ushort BlackPoint, ushort WhitePoint)? pinnedPrimaryKey;
			/// <summary>
			/// When set, receives the wavelength and exception from a failed raw build in place of
			/// the default log call.
			/// </summary>
			private readonly Action<int, Exception>? onFailure;

			public LeveledGray16SourceCache(
				Dictionary<int, (ushort[] Raw, int Width, int Height)> rawSources,
				Action<int, Exception>? onFailure = null)
			{
				this.rawSources = rawSources ?? throw new ArgumentNullException(nameof(rawSources));
				this.onFailure = onFailure;
			}

			public Mat? GetOrCreate(int wavelength, XDCE_Image fallbackImage, ushort blackPoint, ushort whitePoint)
			{
				var key = (wavelength, blackPoint, whitePoint);
				if (leveledSources.TryGetValue(key, out var cached))
					return cached;

				Mat? source = null;
				// The raw array must hold at least width×height samples: 100×50 needs 5000. The
				// checked product is evaluated before the try, so an OverflowException reaches the
				// caller.
				if (rawSources.TryGetValue(wavelength, out var raw)
					&& raw.Raw is not null
					&& raw.Width > 0
					&& raw.Height > 0
					&& raw.Raw.Length >= checked(raw.Width * raw.Height))
				{
					try
					{
						source = DrawingUtils.CreateAdjustedImageGray16Mat(
							raw.Raw,
							raw.Width,
							raw.Height,
							blackPoint,
							whitePoint);
					}
					catch (Exception ex)
					{
						// The default log message shows the wavelength 1-based.
						if (onFailure is not null)
							onFailure(wavelength, ex);
						else
							CoreImageLoader.ExceptionHelper.LogException(
								$"16-bit threshold source for wavelength {wavelength + 1}",
								ex,
								filePath: null);
					}
				}

				// Falls back to the image-based path when the raw entry is missing, invalid,
				// failed, or produced an empty Mat.
				if (source is null || source.Empty())
				{
					source?.Dispose();
					source = DrawingUtils.GetAdjustedImageGray16Mat(
						fallbackImage,
						blackPoint,
						whitePoint);
				}

				// Nothing is cached on total failure, so the next call for the same key tries
				// again.
				if (source is null || source.Empty())
				{
					source?.Dispose();
					return null;
				}

				if (!keysByWavelength.TryGetValue(wavelength, out var keys))
				{
					keys = new List<(int Wavelength, ushort BlackPoint, ushort WhitePoint)>(
						MaximumVariantsPerWavelength);
					keysByWavelength.Add(wavelength, keys);
				}

				// Pin the first dataset-level source for the complete dataset.
				var primaryKey = pinnedPrimaryKey ?? (pinnedPrimaryKey = key)!.Value;
				// Two keys per wavelength at most. With [A,B] stored and C arriving, B is evicted,
				// leaving [A,C].
				if (keys.Count == MaximumVariantsPerWavelength)
				{
					var evictedKey = keys[^1];
					RemoveCachedSource(evictedKey);
				}
				// Removes whichever non-pinned key the dictionary enumerates first. Dictionary
				// gives no ordering guarantee, so this is not strictly the oldest. When the
				// per-wavelength eviction above has already run, the count is below the cap, so a
				// call evicts at most once.
				if (leveledSources.Count == MaximumCachedSources)
				{
					// Victims are limited to derived variants, so the pinned source
					// is never evicted.
					(int Wavelength, ushort BlackPoint, ushort WhitePoint)? evictedKey = null;
					foreach (var existingKey in leveledSources.Keys)
					{
						if (existingKey.Wavelength == primaryKey.Wavelength
							&& existingKey.BlackPoint == primaryKey.BlackPoint
							&& existingKey.WhitePoint == primaryKey.WhitePoint)
						{
							continue;
						}

						evictedKey = existingKey;
						break;
					}

					if (evictedKey is not null)
						RemoveCachedSource(evictedKey.Value);
				}

				// The key was found absent at the top, and building does not insert, so Add cannot
				// hit a duplicate.
				leveledSources.Add(key, source);
				keys.Add(key);
				return source;
			}

			/// <summary>
			/// Keeps both maps in step and disposes the Mat it removes.
			/// </summary>
			private void RemoveCachedSource((int Wavelength, ushort BlackPoint, ushort WhitePoint) key)
			{
				if (leveledSources.Remove(key, out var evicted))
					evicted.Dispose();
				if (keysByWavelength.TryGetValue(key.Wavelength, out var keys))
					keys.Remove(key);
			}

			/// <summary>
			/// Disposes the pinned Mat too and clears the pin, so the next successful build becomes
			/// the new primary. The raw sources are left untouched.
			/// </summary>
			public void Dispose()
			{
				foreach (var source in leveledSources.Values)
					source.Dispose();
				leveledSources.Clear();
				keysByWavelength.Clear();
				pinnedPrimaryKey = null;
			}
		}

		/// <summary>
		/// Dispose releases the Mat held in Source, so whatever gives it a Mat hands over its
		/// disposal.
		/// </summary>
		private sealed class PreparedNeuralBatchItem : IDisposable
		{
			public PreparedNeuralBatchItem(
				XDCE_Image image,
				Mat? source)
			{
				Image = image;
				Source = source;
			}

			public XDCE_Image Image { get; }
			public Mat? Source { get; }
			public void Dispose() => Source?.Dispose();
		}

		/// <summary>
		/// Value equality over all three fields makes it usable as a dictionary key.
		/// </summary>
		public readonly record struct OnnxMaskKey(string Well, int Fov, int TimePoint);

		/// <summary>
		/// Returns the first trimmed value that is neither blank nor "-". For (" ", " - ", " A1 ")
		/// it returns "A1", and with no match it returns "".
		/// </summary>
		internal static string FirstNonBlank(params string[] values)
		{
			foreach (var v in values)
			{
				if (!string.IsNullOrWhiteSpace(v) && v.Trim() != "-")
					return v.Trim();
			}
			return "";
		}

		// Progress line with throughput and remaining-time estimates.
		internal static void ReportEtaProgress(
			string well, int wellFOVs, long wellTotalMs,
			int totalProcessed, long cumMs, long cumCpuMs, long cumPrefetchWaitMs, long cumCropWriteMs, int totalFOVs,
			int plates, bool isBatch,
			System.ComponentModel.BackgroundWorker bw)
		{
			// Guards the per-image averages below against division by zero.
			if (totalProcessed <= 0) return;
			double avgMs = (double)cumMs / totalProcessed;
			double avgCpuMs = (double)cumCpuMs / totalProcessed;
			double avgPrefetchWaitMs = (double)cumPrefetchWaitMs / totalProcessed;
			double avgCropWriteMs = (double)cumCropWriteMs / totalProcessed;
			double pct = (double)totalProcessed / totalFOVs;
			// For example, 1000 FOVs with 400 done at 150 ms average gives 600×150/60000 = 1.5
			// min.
			double minsThisPlate = (totalFOVs - totalProcessed) * avgMs / 60000.0;
			double avgPerImgMs = wellFOVs > 0 ? (double)wellTotalMs / wellFOVs : 0;
			string msg;
			if (isBatch && plates > 1)
			{
				double minsPerPlate = totalFOVs * avgMs / 60000.0;
				// Assumes every remaining plate has this plate's FOV count and average. With 3
				// plates: 1.5 + 2×(1000×150/60000) = 6.5 min.
				double minsTotal = minsThisPlate + (plates - 1) * minsPerPlate;
				msg = Environment.NewLine +
					  $"{well} ({wellFOVs} FOVs, {avgPerImgMs:F0} ms/img) | " +
					  $"{pct:P1} | {avgMs:F0} ms/img (cpu={avgCpuMs:F0} prefetch-wait={avgPrefetchWaitMs:F0} stage-wait={avgCropWriteMs:F0})  | " +
					  $"~{minsThisPlate:F1} min (plate) | ~{minsTotal:F1} min (all {plates})";
			}
			else
			{
				msg = Environment.NewLine +
					  $"{well} ({wellFOVs} FOVs, {avgPerImgMs:F0} ms/img) | " +
					  $"{pct:P1} | {avgMs:F0} ms/img (cpu={avgCpuMs:F0} prefetch-wait={avgPrefetchWaitMs:F0} stage-wait={avgCropWriteMs:F0})  | " +
					  $"~{minsThisPlate:F1} min remaining";
			}
			int pct0 = ProgressPercent(totalProcessed, totalFOVs);
			ReportProgress(bw, pct0, msg);
		}

		// Compact progress line.
		// Format: "[Well] FOV N/Total | Pct% | ... | ~X min remaining"
		internal static void ReportCompactProgress(
			string well, int wellFOVs, long wellTotalMs,
			int totalProcessed, long cumMs, long cumCpuMs, long cumPrefetchWaitMs, long cumCropWriteMs, int totalFOVs,
			int plates, bool isBatch,
			System.ComponentModel.BackgroundWorker bw)
		{
			// totalProcessed should be positive. These are floating-point divisions, so 0 puts NaN
			// or infinity into the message rather than throwing.
			double avgMs = (double)cumMs / totalProcessed;
			double avgCpuMs = (double)cumCpuMs / totalProcessed;
			double avgPrefetchWaitMs = (double)cumPrefetchWaitMs / totalProcessed;
			double avgCropWriteMs = (double)cumCropWriteMs / totalProcessed;
			double minsThisPlate = (totalFOVs - totalProcessed) * avgMs / 60000.0;
			double avgPerImgMs = wellFOVs > 0 ? (double)wellTotalMs / wellFOVs : 0;
			int pct0 = ProgressPercent(totalProcessed, totalFOVs);
			// The FOV pair prints the well's FOV count over the plate total, not a running
			// position.
			string msg = Environment.NewLine +
						 $"{well} FOV {wellFOVs}/{totalFOVs} | {pct0}% | {avgPerImgMs:F0} ms/img avg | " +
						 $"{avgMs:F0} ms/img (cpu={avgCpuMs:F0} prefetch-wait={avgPrefetchWaitMs:F0} stage-wait={avgCropWriteMs:F0}) | " +
						 $"~{minsThisPlate:F1} min remaining";
			ReportProgress(bw, pct0, msg);
		}

		// FOV-grain percentage, clamped to 0..100.
		internal static int ProgressPercent(int totalProcessed, int totalFOVs)
		{
			if (totalFOVs <= 0) return 0;
			// Rounds to the nearest percent with banker's rounding: 1/3 gives 33, 2/3 gives 67,
			// and 1/200 (0.5) gives 0. Processed counts above the total clamp to 100.
			return Math.Clamp((int)Math.Round((double)totalProcessed * 100.0 / totalFOVs), 0, 100);
		}

		internal static string FormatChannelCombination(List<ChannelThreshold>? channels)
		{
			if (channels is null)
				return "";

			var sb = new StringBuilder();
			// This local shadows the static field `first`, so the static is never changed here.
			var first = true;
			foreach (var ch in channels)
			{
				// Skips nulls, non-positive wavelengths and zero-threshold channels unless BgUse
				// is set. The first kept channel gets no operator, so its Combine is ignored.
				// Channels 1 (threshold 40), 2 (AND) and 3 (threshold 0) give "1 AND 2".
				if (ch is null || ch.Wavelength <= 0 || (ch.Thresh <= 0 && !ch.BgUse))
					continue;
				var value = ch.Wavelength.ToString(CultureInfo.InvariantCulture);
				if (first)
				{
					sb.Append(value);
					first = false;
					continue;
				}

				var op = ChannelThreshold.NormalizeCombineName(ch.Combine) switch
				{
					"AND" => "AND",
					"THEN" or "EXCEPT" => "THEN",
					_ => "OR"
				};
				sb.Append(' ').Append(op).Append(' ').Append(value);
			}
			return sb.ToString();
		}

		internal static bool ModelFilesExist(string modelPath, string metaPath)
		{
			// Short-circuits, so File.Exists is only called on non-blank paths.
			return !string.IsNullOrWhiteSpace(modelPath) &&
				   !string.IsNullOrWhiteSpace(metaPath) &&
				   File.Exists(modelPath) &&
				   File.Exists(metaPath);
		}

		// Producer batch buffered for the worker. Carries both the captured
		// work items and whether the worker may stage compressed bytes locally.
		private sealed class CropWriteBatch
		{
			public CropWriteBatch(
				(string Path, byte[] Data)[] items,
				bool stageLocally)
			{
				Items = items;
				StageLocally = stageLocally;
			}

			public (string Path, byte[] Data)[] Items { get; }
			public bool StageLocally { get; }
		}

		// One two-buffer file-output lane for a field execution.
		private sealed partial class CropWritePipeline : IDisposable
		{
			private const int BufferedBatches = 2;
			private readonly Task worker;
			private readonly ParallelCropWriter? directWriter;
			private int completed;
			private int directReported;
			private Exception? failure;
		}

		private sealed class TimelapseFieldPlan
		{
			internal bool Stream { get; init; }
			internal int PrefetchTimepoints { get; init; }
			internal int PrefetchReaders { get; init; }
			/// <summary>
			/// Defaults to 1, while the other plan values default to false, 0 or null unless set.
			/// </summary>
			internal int TimepointsInFlight { get; init; } = 1;
			internal HybridCache? Cache { get; init; }
		}
	}
}
