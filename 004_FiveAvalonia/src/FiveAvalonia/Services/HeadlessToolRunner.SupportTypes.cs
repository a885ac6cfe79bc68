/*
 * Supplies helpers for the headless tool runner: freeing segmentation result mats, gathering
 * existing directory roots, fixed preview choice lists and image encoding settings, progress
 * adapters that turn structured or BackgroundWorker progress into text, region outline drawing and
 * mask adjustment arguments. The largest piece, SpotTuningSteps, keeps a per-wavelength record of
 * which spot-tuning stages were shown, as signature strings stored in one JSON argument. A stage
 * stays current only while its stored signature equals one rebuilt from the present crop and row
 * settings plus every earlier stage's choice, so changing an earlier answer invalidates the stages
 * after it. Callers load state with Read, check or advance it with RequireEarlierStages,
 * RecordShown and NextStage, and persist it with ToArgs.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using DORNEVIA.Seg;
using OpenCvSharp;
using Avalonia.Media.Imaging;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
	/// <summary>
	/// Each mat is disposed through null-conditional calls, so a null result or unset mat is
	/// skipped; the fields keep their references afterwards, so the result's mats should not be
	/// used after this call.
	/// </summary>
	private static void DisposeBasicSegmentationMats(BasicSegmentatioResults result)
	{
		result?.CombinedMat?.Dispose();
		result?.PostThreshMat?.Dispose();
		result?.FilteredObjectsMat?.Dispose();
		result?.FilteredObjectsOutlineMat?.Dispose();
		result?.DeOverlappedObjectsMat?.Dispose();
		result?.FragmentPreviewMat?.Dispose();
	}

	/// <summary>
	/// Each entry is environment-expanded and made absolute, then appended only if the directory
	/// exists and the seen set has not already taken that path; entries whose path cannot be
	/// resolved are skipped. Sharing one seen set across calls keeps roots unique over several
	/// lists.
	/// </summary>
	private static void AddExistingRoots(string value, HashSet<string> seen, List<string> roots)
	{
		foreach (var item in SplitRootList(value))
		{
			string fullPath;
			try
			{
				fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(item));
			}
			catch
			{
				continue;
			}

			if (Directory.Exists(fullPath) && seen.Add(fullPath))
			{
				roots.Add(fullPath);
			}
		}
	}

	private static readonly int[] SegmentationPreviewThresholdChoices = [80, 90, 100, 110, 140];
	private static readonly int[] SegmentationPreviewCollarChoices = [-4, 0, 4, 6, 8, 10, 12];
	private static readonly JsonSerializerOptions HeadlessJsonOptions = new JsonSerializerOptions
	{
		WriteIndented = true,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};

	private static readonly string[] SpotBackgroundPairs = ["1+4", "2+8", "3+10", "4+16", "6+20"];
	private static readonly int[] SpotMinAboveExamples = [5, 8, 12, 16];
	private static readonly int[] SpotGrowthExamples = [0, 1, 2];
	/// <summary>
	/// Read once at type initialization: previews use JPEG unless FIVE_PREVIEW_IMAGE_FORMAT equals
	/// "png" in any case; unset or any other value keeps JPEG.
	/// </summary>
	private static readonly bool PreviewUsesJpeg = !string.Equals(Environment.GetEnvironmentVariable("FIVE_PREVIEW_IMAGE_FORMAT"), "png", StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// PNG compression level 0 favours encoding speed over file size.
	/// </summary>
	private static readonly int[] FastPngParams = [(int)ImwriteFlags.PngCompression, 0];
	private static readonly int[] JpegParams = [(int)ImwriteFlags.JpegQuality, 85];

	/// <summary>
	/// Returns the first value that is not null, empty or whitespace, untrimmed, or an empty string
	/// when every value is blank.
	/// </summary>
	private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

	private sealed class ApresProgressTextAdapter : IProgress<ApresLaunchProgress>
	{
		private readonly IProgress<string> _target;

		public ApresProgressTextAdapter(IProgress<string> target) => _target = target;

		public void Report(ApresLaunchProgress value)
		{
			// Without a percentage only the message is forwarded, with no bar.
			if (value.Percent is not { } rawPercent)
			{
				_target.Report(value.Message);
				return;
			}

			// The percent is clamped to 0–100 and drives a 20-character bar; for 47.6 the percent
			// becomes 48 and round(9.6) gives 10 '#' followed by 10 '-'.
			var percent = (int)Math.Round(Math.Clamp(rawPercent, 0d, 100d));
			var filled = (int)Math.Round(percent * 20 / 100d);
			var bar = new string('#', filled) + new string('-', 20 - filled);
			_target.Report($"Apres update [{bar}] {percent,3}%  {value.Message}");
		}
	}

	private static void DrawRegionOutline(TimeRegionShape shape, IReadOnlyList<TimeRegionPoint> vertices, Scalar color, Mat canvas)
	{
		// Outline points are rounded to whole pixels because Polylines takes integer points.
		var list = TimeRegionGeometry.Outline(shape, vertices);
		var array = new global::OpenCvSharp.Point[list.Count];
		for (var i = 0; i < array.Length; i++)
		{
			array[i] = new global::OpenCvSharp.Point((int)Math.Round(list[i].X), (int)Math.Round(list[i].Y));
		}

		// Lines are drawn as an open polyline; every other shape is closed.
		Cv2.Polylines(canvas, [array], shape != TimeRegionShape.Line, color, 1, LineTypes.AntiAlias);
	}

	/// <summary>
	/// Hands callers a BackgroundWorker whose progress events are forwarded as "percent% text"
	/// lines; events whose user state is blank are dropped.
	/// </summary>
	private sealed class FormMainCompilationProgressBridge : IDisposable
	{
		private readonly IProgress<string> _progress;
		private readonly CancellationToken _cancellationToken;

		public FormMainCompilationProgressBridge(IProgress<string> progress, CancellationToken cancellationToken)
		{
			_progress = progress;
			_cancellationToken = cancellationToken;
			Worker = new System.ComponentModel.BackgroundWorker
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};
			Worker.ProgressChanged += delegate(object? _, System.ComponentModel.ProgressChangedEventArgs delegateParameter)
			{
				// Cancellation is checked on every progress event, so a cancelled token makes the
				// handler throw OperationCanceledException instead of reporting.
				_cancellationToken.ThrowIfCancellationRequested();
				var text = delegateParameter.UserState?.ToString() ?? "";
				if (!string.IsNullOrWhiteSpace(text))
				{
					_progress?.Report($"{delegateParameter.ProgressPercentage}% {text}");
				}
			};
		}

		public System.ComponentModel.BackgroundWorker Worker
		{
			get;
		}

		public void Dispose()
		{
			// The worker is asked to cancel only when the token was cancelled; it is disposed
			// either way.
			if (_cancellationToken.IsCancellationRequested)
			{
				Worker.CancelAsync();
			}

			Worker.Dispose();
		}
	}

	/// <summary>
	/// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
	/// to a captured synchronization context.
	/// </summary>
	private sealed class ActionProgress<T> : IProgress<T>
	{
		private readonly Action<T> _report;

		public ActionProgress(Action<T> report) => _report = report ?? throw new ArgumentNullException(nameof(report));

		public void Report(T value) => _report(value);
	}

	/// <summary>
	/// A null option leaves values untouched. The sign of the written offset comes from Operation,
	/// matched after trimming and lowercasing: Contract with Amount 3 writes "-3", Off writes "0"
	/// but still writes the units, and a null or unknown operation throws.
	/// </summary>
	private static void ApplyMaskAdjustment(SegmentationMaskAdjustmentOptions option, string offsetKey, string unitsKey, IDictionary<string, string> values)
	{
		if (option == null)
		{
			return;
		}

		if (!double.IsFinite(option.Amount) || option.Amount < 0.0)
		{
			throw new ArgumentException("Mask adjustment Amount must be a finite non-negative number. Use Contract to shrink.");
		}

		double num;
		switch ((option.Operation ?? "").Trim().ToLowerInvariant())
		{
			default:
				throw new ArgumentException("Mask adjustment Operation must be Off, Expand, or Contract.");
			case "off":
				num = 0.0;
				break;
			case "expand":
				num = option.Amount;
				break;
			case "contract":
				num = -option.Amount;
				break;
		}

		var amount = num;
		values[offsetKey] = amount.ToString(CultureInfo.InvariantCulture);
		values[unitsKey] = SegmentationMaskAdjustments.NormalizeUnits(option.Units);
	}

	/// <summary>
	/// Null or whitespace becomes the literal "(blank)"; anything else is returned trimmed.
	/// </summary>
	internal static string FormatOrBlank(string v)
	{
		if (!(!string.IsNullOrWhiteSpace(v)))
		{
			return "(blank)";
		}

		return v.Trim();
	}

	internal sealed record SavedWavelengthLevels(string Path, wvDisplayParams Display);

	/// <summary>
	/// IsUsable needs valid levels, at least one pixel, a visible fraction at or above
	/// MinimumPreviewVisibleFraction, a white fraction below MaximumPreviewWhiteFraction and a
	/// display range of at least 8. Summary prints fractions as invariant percentages, so 0.1234
	/// shows as "12.34%".
	/// </summary>
	internal readonly record struct PreviewLevelingStats(long Pixels, double VisibleFraction, double WhiteFraction, double DisplayRange, bool ValidLevels)
	{
		public bool IsUsable => ValidLevels && Pixels > 0 && VisibleFraction >= MinimumPreviewVisibleFraction && WhiteFraction < MaximumPreviewWhiteFraction && DisplayRange >= 8.0;
		public string Summary => ValidLevels ? FormattableString.Invariant($"{VisibleFraction * 100.0:0.00}% above {PreviewVisibilityFloor}/255; {WhiteFraction * 100.0:0.00}% clipped white; display range {DisplayRange:0.0}/255") : "invalid gain/black-point window";
	}

	internal sealed class SpotTuningSteps
	{
		internal const string ArgsKey = "Spot_Tuning_Progress";

		/// <summary>
		/// The extended stage is stored under this shared key because it applies to all channels;
		/// every other stage is stored under the row's wavelength.
		/// </summary>
		private const string SharedKey = "*";

		private readonly Dictionary<string, Dictionary<string, string>> _shown;

		/// <summary>
		/// With extension offered and normal counts the order is extended &gt; bounding &gt;
		/// background &gt; min-above &gt; growth &gt; review; raw counts swap min-above and growth
		/// for a single threshold stage.
		/// </summary>
		private SpotTuningSteps(Dictionary<string, Dictionary<string, string>> shown, bool canExtend, bool rawCounts)
		{
			_shown = shown;
			var order = new List<string>();
			if (canExtend)
			{
				order.Add("extended");
			}
			order.Add("bounding");
			if (rawCounts)
			{
				order.Add("background");
				order.Add("threshold");
			}
			else
			{
				order.Add("background");
				order.Add("min-above");
				order.Add("growth");
			}
			order.Add("review");
			Order = order;
		}

		public IReadOnlyList<string> Order { get; }

		/// <summary>
		/// Missing, blank, malformed or JSON-null input starts from an empty record, so every stage
		/// reads as not yet shown.
		/// </summary>
		public static SpotTuningSteps Read(IReadOnlyDictionary<string, string> args, bool canExtend, bool rawCounts = false)
		{
			Dictionary<string, Dictionary<string, string>>? shown = null;
			if (args != null && args.TryGetValue(ArgsKey, out var json) && !string.IsNullOrWhiteSpace(json))
			{
				try
				{
					shown = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
				}
				catch (JsonException)
				{
					shown = null;
				}
			}

			return new SpotTuningSteps(shown ?? new(), canExtend, rawCounts);
		}

		public IReadOnlyDictionary<string, string> ToArgs() =>
			new Dictionary<string, string> { [ArgsKey] = JsonSerializer.Serialize(_shown) };

		/// <summary>
		/// Walks the stages before the requested one and throws at the first that is not current;
		/// the message adds "again" when a signature was recorded but no longer matches. A stage
		/// name absent from Order is never reached, so every stage, review included, must be
		/// current.
		/// </summary>
		public void RequireEarlierStages(string stage, ChannelThreshold row, CropImageSettings crop)
		{
			if (stage == "all")
			{
				return;
			}
			foreach (var earlier in Order)
			{
				if (earlier == stage)
				{
					break;
				}
				if (!IsCurrent(earlier, row, crop))
				{
					var conflict = Recorded(earlier, row) is not null;
					throw new ArgumentException(
						$"Spot tuning steps cannot be skipped. Show Stage={earlier} for WV{row.Wavelength} " +
						(conflict ? "again (an earlier choice changed after it was shown) " : "") +
						$"and use the user's answer before Stage={stage}. Order: {string.Join(" > ", Order)}.");
				}
			}
		}

		public void RecordShown(string stage, ChannelThreshold row, CropImageSettings crop)
		{
			// "all" records every stage except review; otherwise only the named stage is stored,
			// with the signature the current settings produce.
			foreach (var that in stage == "all" ? Order.Where(static s => s != "review") : (IEnumerable<string>)[stage])
			{
				var key = that == "extended" ? SharedKey : row.Wavelength.ToString(CultureInfo.InvariantCulture);
				if (!_shown.TryGetValue(key, out var steps))
				{
					_shown[key] = steps = new Dictionary<string, string>();
				}
				steps[that] = Signature(that, row, crop);
			}
		}

		/// <summary>
		/// Returns the first stage whose stored signature is missing or stale, or "done" once all
		/// match.
		/// </summary>
		public string NextStage(ChannelThreshold row, CropImageSettings crop) =>
			Order.FirstOrDefault(stage => !IsCurrent(stage, row, crop)) ?? "done";

		private bool IsCurrent(string stage, ChannelThreshold row, CropImageSettings crop) =>
			Recorded(stage, row) == Signature(stage, row, crop);

		private string? Recorded(string stage, ChannelThreshold row)
		{
			var key = stage == "extended" ? SharedKey : row.Wavelength.ToString(CultureInfo.InvariantCulture);
			return _shown.TryGetValue(key, out var steps) && steps.TryGetValue(stage, out var signature) ? signature : null;
		}

		/// <summary>
		/// The signature joins the extended crop settings (only when extension is offered), the
		/// part of ThresholdRaw before '/', area limits, dense flag, spot scope and raw-mode
		/// details, then the choice of each earlier non-extended stage. Because the full
		/// ThresholdRaw enters only as the background choice, editing text after the slash
		/// invalidates only the stages after background.
		/// </summary>
		private string Signature(string stage, ChannelThreshold row, CropImageSettings crop)
		{
			if (stage == "extended")
			{
				// An empty signature means the extended stage becomes current as soon as it has
				// been recorded once, whatever the settings.
				return ""; // the extended-reach offer is channel-independent
			}
			var setting = Order.Contains("extended") ? $"{crop.Extended_Enabled}|{crop.FormatExtendedReach()}|{crop.Extended_Units}" : "";
			var threshold = row.ThresholdRaw ?? "";
			var slash = threshold.IndexOf('/');
			var spotScope = SpotCompartmentScopes.Effective(row.SpotCompartments);
			var settingSignature = $"{(slash >= 0 ? threshold[..slash] : threshold)}|{row.MinArea}|{row.MaxArea}|{row.DenseSpots}|{spotScope}";
			if (row.RawCountMode)
			{
				settingSignature += "|RAW|" + SpotTypeName(row.Organelle);
			}
			var prior = setting + "#" + settingSignature;
			foreach (var earlier in Order)
			{
				if (earlier == "extended")
				{
					continue;
				}
				if (earlier == stage)
				{
					return prior;
				}
				prior += "#" + Choice(earlier, row);
			}
			return prior;
		}

		/// <summary>
		/// Turns a stage into the answer that later signatures depend on; stages without an answer,
		/// such as review, add an empty string.
		/// </summary>
		private static string Choice(string stage, ChannelThreshold row) => stage switch
		{
			"bounding" => HasBounding(row) ? "On" : "Off",
			"background" => row.ThresholdRaw ?? "",
			"threshold" => RawSpotDetection.FormatThresholdScale(RawSpotDetection.ResolveThresholdScale(row.RawThresholdScale)),
			"min-above" => row.EffectiveSpotMinAbove.ToString(CultureInfo.InvariantCulture),
			"growth" => row.EffectiveMaxSeedGrowth.ToString(CultureInfo.InvariantCulture),
			_ => ""
		};
	}

}
