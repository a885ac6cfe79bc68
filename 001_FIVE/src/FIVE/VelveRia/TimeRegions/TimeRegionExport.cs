/*
 * Measures intensity and shape statistics for drawn regions across every timepoint of a plate's
 * fields, writes them as a tab-delimited table plus a JSON metadata file, and reads that metadata
 * back. Measure groups regions by well and field and indexes each field's frames by timepoint and
 * wavelength. It queues one job per existing frame; a pipeline loads pixels and computes
 * per-region statistics in parallel, and the last frame of each timepoint commits that timepoint's
 * rows to a row store. Save then creates a new numbered run folder, writes the table from the
 * stored rows and writes the metadata last. TryLoadLatest and the Read methods parse that metadata
 * later.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenCvSharp;
using DORNEVIA.Seg;
using DORNEVIA.Utilities;

namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Measures every field region in every available timepoint and writes a
/// Seg-compatible run folder: <c>Seg/ROI_&lt;version&gt;_n/TextData/SegROI_&lt;plate&gt;.txt</c>.
/// </summary>
public static class TimeRegionExport
{
  /// <summary>Run folders use this prefix (<c>ROI_&lt;version&gt;</c>).</summary>
  public const string RunFolderPrefix = "ROI_";

  /// <summary>Object-name prefix in the result table.</summary>
  public const string RegionPrefix = "ROI";

  /// <summary>
  /// Name of the JSON file in each run folder; TryLoadLatest treats only run folders that contain
  /// it as saved region sets.
  /// </summary>
  public const string MetadataFileName = "ROI_Metadata.json";

  /// <summary>Statistic columns per channel: min, q1, median, mean, total, q3, max, SD, CV, saturated pixels.</summary>
  private const int StatisticsPerChannel = 10;

  /// <summary>Key of one field: well label and field of view.</summary>
  public static string DriftKey(string wellLabel, int fov)
    => wellLabel + "|" + fov.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Measures all regions across all fields and timepoints of a plate.
  /// Each field image family is read once per timepoint and shared by all
  /// regions of that field; the statistics run in parallel.
  /// </summary>
  /// <param name="loader">
  /// Optional reader for an image's raw 16-bit pixels, e.g. <see cref="LoadRaw"/>.
  /// Null reads from disk.
  /// </param>
  public static TimeRegionMeasurementSet Measure(
    INCELL_Folder folder,
    IReadOnlyList<TimeRegion> regions,
    Func<XDCE_Image, TimeRegionImage>? loader = null,
    int maxParallel = 0,
    IProgress<(int Completed, int Total)>? progress = null,
    CancellationToken cancellationToken = default,
    IReadOnlyDictionary<string, TimeRegionFieldDrift>? drift = null,
    TimeRegionDriftOptions? driftOptions = null,
    double collarPercent = 0,
    IProgress<TimeRegionBatchProgress>? batchProgress = null,
    int prefetchParallelism = 0)
  {
    ArgumentNullException.ThrowIfNull(folder);
    ArgumentNullException.ThrowIfNull(regions);
    // Progress is reported before any indexing, so a caller sees activity during setup.
    batchProgress?.Report(TimeRegionBatchProgress.Busy("Preparing measurements"));
    var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
    // The prefetch worker count computed here is only recorded in the profile; the pipeline
    // receives the raw prefetchParallelism argument.
    maxParallel = TimeRegionBatch.ResolveParallelism(maxParallel);
    var prefetchWorkers = TimeRegionPipeline.PrefetchWorkers(maxParallel, prefetchParallelism);
    // The normalized value, not the argument, drives geometry, row allocation and the saved set;
    // when it is zero, rows get empty collar arrays and no collar columns are written.
    collarPercent = TimeRegionCollar.NormalizePercent(collarPercent);
    var channels = BuildChannels(folder);
    var set = new TimeRegionMeasurementSet
    {
      Channels = channels,
      Drift = drift,
      DriftOptions = drift == null ? null : driftOptions,
      CollarPercent = collarPercent
    };

    // Group regions by field; each group is one batch.
    var groups = new Dictionary<string, List<TimeRegion>>(StringComparer.OrdinalIgnoreCase);
    // The dictionary matches keys case-insensitively, while groupOrder keeps the order in which
    // each field first appears in regions, so batches follow the caller's region order rather than
    // hash order.
    var groupOrder = new List<string>();
    foreach (var region in regions)
    {
      var key = DriftKey(region.WellLabel, region.Fov);
      if (!groups.TryGetValue(key, out var list))
      {
        list = [];
        groups[key] = list;
        groupOrder.Add(key);
      }
      list.Add(region);
    }

    // One entry per field that exists in the plate: its frame index, member regions, sorted
    // timepoints, a members × timepoints grid of rows filled during measurement, and the field's
    // drift.
    var work = new List<(Dictionary<long, XDCE_Image> Index,
      List<TimeRegion> Members, List<int> Timepoints,
      TimeRegionRow[,] Rows, TimeRegionFieldDrift? FieldDrift)>();
    var total = 0;
    var regionTimepointCount = 0;
    foreach (var key in groupOrder)
    {
      var members = groups[key];
      var first = members[0];
      // A field whose well is absent from the plate metadata is skipped entirely, so its regions
      // get no rows and add nothing to the totals.
      if (folder.XDCE?.Wells == null || !folder.XDCE.Wells.TryGetValue(first.WellLabel, out var well)
        || well == null)
        continue;
      // Timepoints come back sorted and unique; the rows grid uses their positions, not their
      // TimeSeriesOrder values, as its second index.
      var index = IndexField(well, first.Fov, out var timepoints);
      TimeRegionFieldDrift? fieldDrift = null;
      // With no drift map, fieldDrift stays null and every row later gets a zero offset.
      drift?.TryGetValue(key, out fieldDrift);
      work.Add((index, members, timepoints,
        new TimeRegionRow[members.Count, timepoints.Count], fieldDrift));
      // total counts field timepoints, the number of commits before the final one is flagged.
      // regionTimepointCount counts rows and throws OverflowException past int range, e.g. 50,000
      // regions in a field with 50,000 timepoints.
      total += timepoints.Count;
      regionTimepointCount = checked(regionTimepointCount + members.Count * timepoints.Count);
    }

    // Read each channel's bit depth from its first existing image file before reading pixels.
    foreach (var channel in channels)
    {
      // Saturation levels must be set before any job runs, because the statistics read
      // channels[c].SaturationLevel; a channel with no image file on disk falls back to the 16-bit
      // maximum.
      var saturation = ResolveSaturationLevel(SampleFramePath(work, channel.WavelengthIndex));
      channel.SaturationLevel = saturation.Level;
      channel.SaturationSource = saturation.Source;
    }

    // Register every well up front so the live dashboard lists all wells
    // even before their first frame is read.
    var loaded = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    // Well counts start at zero and are then raised by each field's timepoint count, so a well
    // with two measured fields of 40 timepoints registers 80 units of work with the tracker.
    if (folder.XDCE?.Wells != null)
      foreach (var well in folder.XDCE.Wells.Keys)
        loaded[well] = 0;

    // One cache per work entry, indexed in step with work.
    var caches = new FieldGeometryCache[work.Count];
    var jobs = new List<(int Work, int Timepoint, int Channel, XDCE_Image Image)>();
    // fieldStart is the running offset of each field's first row in the store: a field of 3
    // regions × 10 timepoints takes slots 0 to 29, so the next field starts at 30.
    var fieldStart = 0;
    for (var w = 0; w < work.Count; w++)
    {
      var (index, members, timepoints, rows, fieldDrift) = work[w];
      loaded[members[0].WellLabel] = loaded.GetValueOrDefault(members[0].WellLabel)
        + timepoints.Count;
      var cache = caches[w] = new FieldGeometryCache(
        timepoints.Count, members, collarPercent, fieldStart);
      fieldStart += members.Count * timepoints.Count;
      for (var t = 0; t < timepoints.Count; t++)
      {
        for (var c = 0; c < channels.Count; c++)
        {
          // A job is queued only for a channel whose frame exists in the index; Remaining counts
          // these jobs, so the timepoint knows when its last frame has been measured.
          if (!index.TryGetValue(FieldKey(timepoints[t], channels[c].WavelengthIndex), out var image)
            || image == null)
            continue;
          // The timestamp is taken from the first channel, in channel order, that has a frame at
          // this timepoint.
          cache.Stamps[t] ??= TimestampText(image);
          jobs.Add((w, t, c, image));
          cache.States[t].Remaining++;
        }
        // With no frame in any channel, a placeholder job with channel -1 and no image is queued.
        // The timepoint still completes, commits empty rows and advances progress, and it is not
        // counted as unreadable because its image is null.
        if (cache.States[t].Remaining == 0)
        {
          // Keep the missing field visible in the denominator/dashboard.
          jobs.Add((w, t, -1, null!));
          cache.States[t].Remaining = 1;
        }
      }
      // Elapsed times are resolved once per field, after every timepoint's stamp has been
      // collected, because they are relative to the field's earliest stamp.
      cache.Elapsed = ResolveElapsedSeconds(cache.Stamps);
    }

    var profile = set.Profile;
    var tracker = new TimeRegionProgressTracker(
      loaded, "Measuring", "field timepoints", batchProgress, progress);
    // Each statistics workspace belongs to one worker slot, so compute workers never share one;
    // the count is capped by the job count and is zero when there are no jobs.
    var workspaces = new TimeRegionStatistics[Math.Min(jobs.Count, maxParallel)];
    for (var i = 0; i < workspaces.Length; i++)
      workspaces[i] = new TimeRegionStatistics();
    profile.ComputeWorkers = workspaces.Length;
    profile.PrefetchWorkers = Math.Min(jobs.Count, prefetchWorkers);
    // The store is attached to the set before measuring, so the catch block's Dispose also
    // releases it if anything fails.
    var store = set.Store = new TimeRegionRowStore(regionTimepointCount, regions);
    // Store checkpoints report through the same tracker, so intermediate writes show up as
    // activity.
    store.CheckpointProgress = (done, count) => tracker.ReportActivity(
      "Writing intermediate results", done, count, "rows");
    // Both counters are updated with Interlocked because compute callbacks run concurrently.
    var unreadable = 0;
    var completed = 0;

    try
    {
      TimeRegionPipeline.Run(
        jobs.Count,
        maxParallel,
        index =>
        {
          // Load step for one job. Placeholder jobs have a null image and yield a null buffer
          // without touching disk; a custom loader that returns null also yields null, which the
          // compute step counts as unreadable.
          var stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
          var (_, _, _, member) = jobs[index];
          TimeRegionBuffer? pixels = null;
          if (member != null)
          {
            if (loader == null)
              pixels = LoadBuffer(member);
            else if (loader(member) is { } raw)
              pixels = new TimeRegionBuffer(raw);
          }
          // Load time is summed across threads with Interlocked, since several loads may run at
          // once.
          Interlocked.Add(ref profile.LoadTicks,
            System.Diagnostics.Stopwatch.GetTimestamp() - stopwatch);
          return new LoadedFrame(index, pixels);
        },
        (frame, worker) =>
        {
          // Cancellation is checked per frame; the exception leaves Measure through the catch,
          // which disposes the set.
          cancellationToken.ThrowIfCancellationRequested();
          var (w, t, c, image) = jobs[frame.Index];
          var (index, members, timepoints, rows, fieldDrift) = work[w];
          var cache = caches[w];
          // The timepoint's state object is also the lock that guards row creation and shape
          // updates for that timepoint.
          var state = cache.States[t];
          // The rows of a timepoint are built once, by whichever of its frames arrives first.
          lock (state)
          {
            // rows[0, t] serves as the "already built" flag; every group has at least one member,
            // because a group is created only when a region is added to it.
            if (rows[0, t] == null)
              for (var k = 0; k < members.Count; k++)
              {
                // Drift is looked up per member and timepoint, so regions in one field can be
                // shifted differently.
                var (driftX, driftY) = fieldDrift == null
                  ? (0d, 0d) : fieldDrift.Offset(members[k], timepoints[t]);
                // CollarChannels is an empty array when collars are off, which makes the later
                // length check skip collar statistics for every channel.
                rows[k, t] = new TimeRegionRow
                {
                  Region = members[k],
                  Timepoint = timepoints[t],
                  ElapsedSeconds = cache.Elapsed[t],
                  DriftX = driftX,
                  DriftY = driftY,
                  Channels = new TimeRegionIntensity?[channels.Count],
                  CollarChannels = collarPercent > 0
                    ? new TimeRegionIntensity?[channels.Count] : [],
                  ImageNames = new string[channels.Count]
                };
              }
          }
          // A null buffer here means either a placeholder job or a frame that could not be read.
          var pixelData = frame.Pixels;
          if (pixelData != null)
          {
            var stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
            // The geometry cache is given the rows, which carry each region's drift, and the image
            // size; the returned offsets translate raster-local positions into image pixels, as
            // the centre calculation below shows.
            var raster = cache.Geometry.Get(
              rows, t, pixelData.Width, pixelData.Height);
            Interlocked.Add(ref profile.GeometryTicks,
              System.Diagnostics.Stopwatch.GetTimestamp() - stopwatch);
            stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
            var statistics = workspaces[worker];
            for (var i = 0; i < members.Count; i++)
            {
              var row = rows[i, t];
              // Each channel's frame writes only index c of ImageNames, Channels and
              // CollarChannels, so frames of different channels of one timepoint can fill the same
              // row concurrently without a lock.
              row.ImageNames[c] = image.FileName ?? "";
              // Statistics are stored only when TryComputeRuns succeeds; otherwise the channel
              // slot stays null and the table writes ten blank cells for it.
              if (statistics.TryComputeRuns(pixelData.Pixels, raster.Regions[i], pixelData.Stride,
                raster.OffsetX, raster.OffsetY, out var intensity,
                channels[c].SaturationLevel, countSaturatedPixels: true, includeShape: true))
                row.Channels[c] = intensity;
              // The check uses Length > c because CollarChannels is empty when collars are
              // disabled.
              if (row.CollarChannels.Length > c && statistics.TryComputeRuns(
                pixelData.Pixels, raster.Collars[i], pixelData.Stride,
                raster.OffsetX, raster.OffsetY, out var collarIntensity,
                channels[c].SaturationLevel, countSaturatedPixels: true, includeShape: true))
                row.CollarChannels[c] = collarIntensity;
            }
            lock (state)
            {
              // Shape is a property of the region, not the channel. Capture it once from
              // the highest-valued channel to avoid repeating identical work per channel.
              if (c > state.ShapeChannel)
              {
                // Only a strictly higher channel overwrites, so the final shape always comes from
                // the highest-indexed channel that was read, whatever order the frames finish in.
                state.ShapeChannel = c;
                for (var i = 0; i < members.Count; i++)
                {
                  var row = rows[i, t];
                  var shape = raster.Regions[i].Shape;
                  var collarShape = raster.Collars[i].Shape;
                  row.AreaPixels = raster.Regions[i].Count;
                  // Raster offsets are added, so centres are full-image pixel indices.
                  row.CenterX = shape.CenterX + raster.OffsetX;
                  row.CenterY = shape.CenterY + raster.OffsetY;
                  row.MajorRadiusPixels = shape.MajorRadiusPixels;
                  row.MinorRadiusPixels = shape.MinorRadiusPixels;
                  row.OrientationDegrees = shape.OrientationDegrees;
                  row.CollarAreaPixels = raster.Collars[i].Count;
                  row.CollarCenterX = collarShape.CenterX + raster.OffsetX;
                  row.CollarCenterY = collarShape.CenterY + raster.OffsetY;
                }
              }
            }
            Interlocked.Add(ref profile.StatisticsTicks,
              System.Diagnostics.Stopwatch.GetTimestamp() - stopwatch);
          }
          else if (image != null)
          {
            // Only a real frame that yielded no pixels counts as unreadable; placeholder jobs have
            // a null image.
            Interlocked.Increment(ref unreadable);
          }
          // Only the thread that takes Remaining to zero sees zero, so exactly one frame commits
          // each timepoint.
          if (Interlocked.Decrement(ref state.Remaining) == 0)
          {
            // Rows are copied out and cleared in the grid, so the grid no longer holds them after
            // the commit.
            var timepointRows = new TimeRegionRow[members.Count];
            for (var i = 0; i < timepointRows.Length; i++)
            {
              timepointRows[i] = rows[i, t];
              rows[i, t] = null!;
            }
            var fieldRemaining = Interlocked.Decrement(ref cache.Remaining);
            // A sort is requested at field end and after every 25 completed timepoints: with 60
            // timepoints, fieldRemaining values of 35, 10 and 0 mean 25, 50 and 60 done, giving
            // three sorted commits.
            var sort = fieldRemaining == 0 || (timepoints.Count - fieldRemaining) % 25 == 0;
            // The last argument is true only for the commit that brings completed up to total,
            // which is the last timepoint of the whole plate.
            store.Commit(
              timepointRows, cache.FieldStart, t, timepoints.Count, sort,
              Interlocked.Increment(ref completed) == total);
            // Once every timepoint of the field is committed, its cached rasters are released.
            if (fieldRemaining == 0) cache.Geometry.Clear();
            tracker.Complete(members[0].WellLabel);
          }
        },
        cancellationToken,
        prefetchParallelism);

      // The geometry counters are summed only after the pipeline returns, when no worker touches
      // the caches any more.
      set.UnreadableImages = unreadable;
      foreach (var cache in caches)
      {
        profile.GeometryBuilds += cache.Geometry.Builds;
        profile.GeometryReuses += cache.Geometry.Reuses;
        profile.GeometryTranslations += cache.Geometry.Translations;
      }
      profile.Checkpoints = store.SpillCount;
      profile.WallSeconds = totalStopwatch.Elapsed.TotalSeconds;
      return set;
    }
    catch
    {
      // On any failure, including cancellation, the partly filled set and its store are disposed
      // before the exception propagates.
      set.Dispose();
      throw;
    }
  }

  /// <summary>Writes a Seg-style run folder and returns its path.</summary>
  public static string Save(
    INCELL_Folder folder,
    IReadOnlyList<TimeRegion> regions,
    TimeRegionMeasurementSet set,
    string? applicationVersion = null,
    string? outputRoot = null,
    IProgress<TimeRegionBatchProgress>? progress = null)
  {
    ArgumentNullException.ThrowIfNull(folder);
    ArgumentNullException.ThrowIfNull(set);
    progress?.Report(TimeRegionBatchProgress.Busy("Preparing result file"));
    // A blank version falls back to the assembly version, which also names the run folder and
    // fills the third table column.
    var version = string.IsNullOrWhiteSpace(applicationVersion)
      ? ResolveApplicationVersion() : applicationVersion;
    // With an explicit output root, results go to <root>/<plate folder name>/Seg; otherwise
    // ResolveSegRoot chooses either the environment-variable root or the plate folder itself.
    var segRoot = string.IsNullOrWhiteSpace(outputRoot)
      ? ResolveSegRoot(folder) : Path.Combine(
        Path.GetFullPath(outputRoot), SafeFileName(Path.GetFileName(
          folder.FullPath.TrimEnd('\\', '/'))), "Seg");
    // Each save creates a new numbered run folder, so earlier runs are never overwritten.
    var runFolder = CreateRunFolder(segRoot, version);
    var tableFolder = Path.Combine(runFolder, "TextData");
    Directory.CreateDirectory(tableFolder);

    // Without a PlateID, the last segment of the plate path names the file, and SafeFileName turns
    // an empty name into "Plate".
    var plateId = string.IsNullOrWhiteSpace(folder.PlateID)
      ? Path.GetFileName(folder.FullPath ?? "") : folder.PlateID;
    var output = Path.Combine(tableFolder, $"SegROI_{SafeFileName(plateId)}.txt");
    // UTF-8 without a byte-order mark and a 64 KB buffer. The using block flushes and closes the
    // table before any metadata is written, so metadata is written only after a finished table.
    using (var writer = new StreamWriter(output, false, new UTF8Encoding(false), 1 << 16))
    {
      WriteTable(writer, folder, set, version, progress);
      progress?.Report(TimeRegionBatchProgress.Busy("Flushing result file"));
    }

    progress?.Report(TimeRegionBatchProgress.Busy("Writing mask and drift metadata"));
    // Metadata is written last, and TryLoadLatest ignores run folders without it.
    WriteMetadata(Path.Combine(runFolder, MetadataFileName), folder, regions, set, version);
    return runFolder;
  }

  /// <summary>Serializes a measurement set to its Seg-compatible table text.</summary>
  public static string BuildTable(INCELL_Folder folder, TimeRegionMeasurementSet set, string version)
  {
    // In-memory counterpart of Save's table, written by the same WriteTable with no progress
    // reporting.
    using var writer = new StringWriter(CultureInfo.InvariantCulture);
    WriteTable(writer, folder, set, version);
    return writer.ToString();
  }

  private static void WriteTable(
    TextWriter writer,
    INCELL_Folder folder,
    TimeRegionMeasurementSet set,
    string version,
    IProgress<TimeRegionBatchProgress>? progress = null)
  {
    var written = 0;
    var totalRows = set.RowCount;
    var wells = folder.XDCE?.Wells.Count ?? 0;
    void ReportRows() => progress?.Report(new TimeRegionBatchProgress(
      "Writing results", wells, wells, 0, "", written, totalRows, written, totalRows, "rows"));
    // Progress is throttled: a report goes out only on every 1,024th row and only when at least
    // 100 ms have passed since the last one, plus once before and once after the rows.
    var reportWatch = System.Diagnostics.Stopwatch.StartNew();
    var lastReport = 0L;
    ReportRows();
    // Collar columns are written only when some measured row has a nonempty collar.
    var hasCollars = false;
    // Deciding on collar columns needs a full pass over the rows before the header is written, so
    // with collars enabled the rows are read twice.
    if (set.CollarPercent > 0)
      foreach (var row in set.ReadRows())
        if (row.CollarAreaPixels > 0) { hasCollars = true; break; }
    // Header order must match the cell order in the row loop below; these twelve leading columns
    // pair with the twelve leading cells.
    var header = new List<string>
    {
      "PlateID", "PLATE ID", "ResultsID", "WELL LABEL", "ROW", "COLUMN", "FOV",
      "ROI ID", "ROI NAME", "ROI SHAPE", "TIMEPOINT", "ELAPSED SEC"
    };
    foreach (var channel in set.Channels)
      header.Add("IMAGENAME WV" + channel.Suffix);
    header.Add("ROI AREA PX");
    header.Add("ROI AREA UM2");
    header.Add("ROI CENTER X PX");
    header.Add("ROI CENTER Y PX");
    header.Add("ROI EQUIVALENT RADIUS PX");
    header.Add("ROI MAJOR RADIUS PX");
    header.Add("ROI MINOR RADIUS PX");
    header.Add("ROI AXIS RATIO");
    header.Add("ROI ORIENTATION DEG");
    header.Add("DRIFT X PX");
    header.Add("DRIFT Y PX");
    header.Add("DRIFT PX");
    header.Add("DRIFT FROM");
    foreach (var channel in set.Channels)
      AddIntensityHeaders(header, RegionPrefix, channel.Suffix);
    // Collar columns follow all ROI intensity columns and appear only when hasCollars is true, so
    // the table is wider for runs with measured collars.
    if (hasCollars)
    {
      header.Add("COLLAR PERCENT");
      header.Add("COLLAR AREA PX");
      header.Add("COLLAR AREA UM2");
      header.Add("COLLAR CENTER X PX");
      header.Add("COLLAR CENTER Y PX");
      foreach (var channel in set.Channels)
        AddIntensityHeaders(header, "COLLAR", channel.Suffix);
    }
    header.Add("ROI CLASS");
    writer.WriteLine(string.Join('\t', header));

    var plateId = folder.PlateID ?? "";
    // Falls back to the plate ID when the plate metadata has no name string.
    var resultsId = folder.XDCE?.NameString ?? plateId;
    // Pixel area in µm² is pixel width times height, e.g. 0.65 × 0.65 µm gives 0.4225 µm² per
    // pixel; if either value is unknown the product is zero and the µm² columns are blank.
    var pixelUm2 = (folder.XDCE?.PixelWidth_in_um ?? 0) * (folder.XDCE?.PixelHeight_in_um ?? 0);

    var cells = new List<string>(header.Count);
    foreach (var row in set.ReadRows())
    {
      var region = row.Region;
      // A label without a dash leaves the column cell blank.
      SplitWell(region.WellLabel, out var rowLetter, out var column);
      cells.Clear();
      cells.Add(plateId);
      cells.Add(resultsId);
      cells.Add(version);
      cells.Add(region.WellLabel);
      cells.Add(rowLetter);
      cells.Add(column);
      cells.Add(Format(region.Fov));
      cells.Add(Format(region.Id));
      cells.Add(Clean(region.DisplayName));
      cells.Add(region.ShapeLabel);
      cells.Add(Format(row.Timepoint));
      // Elapsed time is rounded to milliseconds and is blank when the timepoint had no usable
      // stamp.
      cells.Add(row.ElapsedSeconds is { } elapsed ? Format(Math.Round(elapsed, 3)) : "");
      for (var i = 0; i < set.Channels.Count; i++)
        cells.Add(i < row.ImageNames.Length ? Clean(row.ImageNames[i] ?? "") : "");
      cells.Add(Format(row.AreaPixels));
      cells.Add(pixelUm2 > 0 ? Format(row.AreaPixels * pixelUm2) : "");
      // Shape cells are blank for empty or unread regions, whose AreaPixels is zero.
      cells.Add(row.AreaPixels > 0 ? Format(Math.Round(row.CenterX, 2)) : "");
      cells.Add(row.AreaPixels > 0 ? Format(Math.Round(row.CenterY, 2)) : "");
      cells.Add(row.AreaPixels > 0 ? Format(Math.Round(row.EquivalentRadiusPixels, 3)) : "");
      cells.Add(row.AreaPixels > 0 ? Format(Math.Round(row.MajorRadiusPixels, 3)) : "");
      cells.Add(row.AreaPixels > 0 ? Format(Math.Round(row.MinorRadiusPixels, 3)) : "");
      cells.Add(row.AreaPixels > 0 && row.AxisRatio is { } axisRatio
        ? Format(Math.Round(axisRatio, 6)) : "");
      cells.Add(row.AreaPixels > 0 && row.OrientationDegrees is { } orientation
        ? Format(Math.Round(orientation, 3)) : "");
      cells.Add(Format(Math.Round(row.DriftX, 3)));
      cells.Add(Format(Math.Round(row.DriftY, 3)));
      // Magnitude from the two components, e.g. dx 3 and dy 4 give 5.
      cells.Add(Format(Math.Round(Math.Sqrt(row.DriftX * row.DriftX + row.DriftY * row.DriftY), 3)));
      TimeRegionFieldDrift? rowDrift = null;
      // The drift source comes from the saved drift map by field key; a field without drift
      // reports "none".
      set.Drift?.TryGetValue(DriftKey(region.WellLabel, region.Fov), out rowDrift);
      cells.Add(rowDrift == null ? "none" : rowDrift.SourceOf(region));
      // Channels missing from a row's array are written as ten blanks, keeping the columns
      // aligned.
      for (var c = 0; c < set.Channels.Count; c++)
        AddIntensityCells(cells, c < row.Channels.Length ? row.Channels[c] : null);
      if (hasCollars)
      {
        cells.Add(Format(set.CollarPercent));
        cells.Add(Format(row.CollarAreaPixels));
        cells.Add(pixelUm2 > 0 ? Format(row.CollarAreaPixels * pixelUm2) : "");
        cells.Add(row.CollarAreaPixels > 0 ? Format(Math.Round(row.CollarCenterX, 2)) : "");
        cells.Add(row.CollarAreaPixels > 0 ? Format(Math.Round(row.CollarCenterY, 2)) : "");
        for (var c = 0; c < set.Channels.Count; c++)
          AddIntensityCells(cells, c < row.CollarChannels.Length ? row.CollarChannels[c] : null);
      }
      cells.Add(Clean(region.Class));
      writer.WriteLine(string.Join('\t', cells));
      if (++written % 1024 == 0 && reportWatch.ElapsedMilliseconds - lastReport >= 100)
      {
        ReportRows();
        lastReport = reportWatch.ElapsedMilliseconds;
      }
    }
    // A final report covers the rows written since the last throttled one.
    ReportRows();
  }

  /// <summary>Adds the ten statistic columns for one image family and channel.</summary>
  private static void AddIntensityHeaders(List<string> header, string prefix, string suffix)
  {
    // For prefix ROI and suffix 1 this gives "ROI MIN INTENSITY WV1" through "ROI CV INTENSITY
    // WV1", then "ROI SATURATED PX WV1".
    var stat = "INTENSITY WV" + suffix;
    header.Add(prefix + " MIN " + stat);
    header.Add(prefix + " Q1 " + stat);
    header.Add(prefix + " MEDIAN " + stat);
    header.Add(prefix + " MEAN " + stat);
    header.Add(prefix + " TOTAL " + stat);
    header.Add(prefix + " Q3 " + stat);
    header.Add(prefix + " MAX " + stat);
    header.Add(prefix + " SD " + stat);
    header.Add(prefix + " CV " + stat);
    header.Add(prefix + " SATURATED PX WV" + suffix);
  }

  /// <summary>Emits one channel's blank or statistic cells in the ten-column order.</summary>
  private static void AddIntensityCells(List<string> cells, TimeRegionIntensity? value)
  {
    // The cell order here must match AddIntensityHeaders exactly.
    if (value is { } intensity)
    {
      cells.Add(Format(intensity.Min));
      cells.Add(Format(intensity.Q1));
      cells.Add(Format(intensity.Median));
      cells.Add(Format(intensity.Mean));
      cells.Add(Format(intensity.Total));
      cells.Add(Format(intensity.Q3));
      cells.Add(Format(intensity.Max));
      cells.Add(Format(intensity.StandardDeviation));
      cells.Add(Format(intensity.CoefficientOfVariation));
      cells.Add(Format(intensity.SaturatedPixels));
      return;
    }
    // Null statistics emit exactly StatisticsPerChannel blanks.
    for (var i = 0; i < StatisticsPerChannel; i++) cells.Add("");
  }

  /// <summary>
  /// One channel per acquired wavelength.
  /// </summary>
  public static List<TimeRegionChannel> BuildChannels(INCELL_Folder folder)
  {
    // A plate can have more acquired channels than its notes list.
    var count = Math.Max(1, (int)(folder.XDCE?.Wavelength_Count ?? 1));
    INCELL_WV_Notes? notes = null;
    // Any exception from reading the notes leaves them null, so every suffix falls back to its
    // one-based number.
    try { notes = folder.InCell_Wavelength_Notes; } catch { /* no notes */ }
    var channels = new List<TimeRegionChannel>(count);
    for (var i = 0; i < count; i++)
      channels.Add(new TimeRegionChannel
      {
        WavelengthIndex = i,
        Suffix = ChannelSuffix(notes, i)
      });
    return channels;
  }

  public static string ChannelSuffix(INCELL_WV_Notes? notes, int wavelengthIndex)
  {
    // A notes entry with a nonblank abbreviation supplies the suffix; otherwise the suffix is the
    // one-based index, e.g. index 0 gives "1".
    if (notes?.List is { } list && wavelengthIndex >= 0 && wavelengthIndex < list.Count)
    {
      var raw = list[wavelengthIndex].Abbrev;
      if (!string.IsNullOrWhiteSpace(raw))
        return INCELL_WV_Notes.NormalizeAbbreviationForFeatureName(raw, wavelengthIndex);
    }
    return (wavelengthIndex + 1).ToString(CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Uses the TIFF camera-depth entry first. Otherwise the
  /// <c>bits-per-pixel</c> property of the image description is used; with
  /// neither, the full 16-bit range is assumed.
  /// </summary>
  public static (int Level, string Source) ResolveSaturationLevel(string? imagePath)
  {
    if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath)
      && TiffTagReader.TryRead(imagePath, out var tags) && tags != null)
    {
      // Bit depths from 8 to 16 map to the largest value of that depth, e.g. 12 gives (1 << 12) −
      // 1 = 4095; other values fall through to the description property.
      if (tags.CameraBitDepth is >= 8 and <= 16)
        return ((1 << tags.CameraBitDepth) - 1,
          $"{tags.CameraBitDepth}-bit camera (TIFF description)");
      // The pattern looks for a bits-per-pixel property's value within the same tag of the
      // description text.
      var bits = BitsPerPixelProperty.Match(tags.Description ?? "");
      if (bits.Success && int.TryParse(
        bits.Groups["bits"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bitDepth)
        && bitDepth is >= 8 and <= 16)
        return ((1 << bitDepth) - 1,
          $"{bitDepth} bits per pixel (TIFF description)");
    }
    // With neither source, or no readable file, the level is 65535.
    return (ushort.MaxValue,
      "16-bit (no bit depth in the image metadata)");
  }

  /// <summary>First existing raw image path for a channel, without decoding pixels.</summary>
  private static string? SampleFramePath(
    List<(Dictionary<long, XDCE_Image> Index, List<TimeRegion> Members,
    List<int> Timepoints, TimeRegionRow[,] Rows, TimeRegionFieldDrift? FieldDrift)> work,
    int wavelengthIndex)
  {
    // The first matching image whose file exists is used as the sample for the whole channel.
    foreach (var (index, _, _, _, _) in work)
      foreach (var image in index.Values)
      {
        if (image == null || image.wavelength != wavelengthIndex) continue;
        var path = DrawingUtils.AdjustImagePath(image);
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
      }
    return null;
  }

  private static unsafe TimeRegionBuffer? LoadBuffer(XDCE_Image image)
  {
    // A missing file returns null, so the compute step counts the frame as unreadable.
    var path = DrawingUtils.AdjustImagePath(image);
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
    var unmanaged = CoreImageLoader.CoreLogic.ProccessUnmanagedArray(new FileInfo(path));
    try
    {
      // The decoder result is disposed on the invalid and exception paths; on success it is not
      // disposed here and passes to the returned buffer.
      if (unmanaged.Width <= 0 || unmanaged.Height <= 0 || unmanaged.Ptr == null)
      {
        unmanaged.Dispose();
        return null;
      }
      return new TimeRegionBuffer(unmanaged);
    }
    catch
    {
      unmanaged.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Reads an image as a *copy* of its raw 16-bit pixel buffer, row by row, without
  /// normalization. The decoder buffer is disposed on every path.
  /// </summary>
  public static unsafe TimeRegionImage? LoadRaw(XDCE_Image image)
  {
    var path = DrawingUtils.AdjustImagePath(image);
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

    var unmanaged = CoreImageLoader.CoreLogic.ProccessUnmanagedArray(new FileInfo(path));
    try
    {
      var width = unmanaged.Width;
      var height = unmanaged.Height;
      // Stride is in 16-bit units and may exceed width, so rows are copied one at a time to drop
      // any padding.
      var stride = unmanaged.StrideUShort;
      // A zero-sized or null decode returns null, and the finally block still disposes the decoder
      // result.
      if (width <= 0 || height <= 0 || unmanaged.Ptr == null) return null;

      // The managed array is tightly packed as width × height; e.g. width 1000 with stride 1024
      // copies 2,000 bytes per row while the source pointer advances 2,048 bytes.
      var pixels = GC.AllocateUninitializedArray<ushort>(width * height);
      var source = (ushort*)unmanaged.Ptr;
      fixed (ushort* destination = pixels)
      {
        var rowBytes = (long)width * sizeof(ushort);
        for (var y = 0; y < height; y++)
          System.Buffer.MemoryCopy(
            (byte*)source + (nint)y * stride * sizeof(ushort),
            (byte*)destination + (nint)(y * rowBytes),
            rowBytes, rowBytes);
      }
      return new TimeRegionImage(pixels, width, height);
    }
    finally
    {
      // KeepAlive keeps the decoder object reachable until after the raw pointer is last used.
      GC.KeepAlive(unmanaged);
      unmanaged.Dispose();
    }
  }

  /// <summary>
  /// Finds every frame of one field by indexing the well's image list once.
  /// Channels are keyed by acquired wavelength, because plates can override
  /// enabled channels per field.
  /// </summary>
  internal static Dictionary<long, XDCE_Image> IndexField(
    XDCE_ImageGroup well, int fov, out List<int> timepoints)
  {
    var index = new Dictionary<long, XDCE_Image>();
    var seen = new HashSet<int>();
    timepoints = [];
    foreach (var image in well.Images)
    {
      if (image == null || image.FOV != fov) continue;
      // TryAdd keeps the first image for a duplicate timepoint and wavelength pair, and later
      // duplicates are ignored.
      index.TryAdd(FieldKey(image.TimeSeriesOrder, image.wavelength), image);
      // The set makes each TimeSeriesOrder appear once in timepoints, which are then sorted
      // ascending.
      if (seen.Add(image.TimeSeriesOrder)) timepoints.Add(image.TimeSeriesOrder);
    }
    timepoints.Sort();
    return index;
  }

  /// <summary>
  /// The timepoint fills the high 32 bits and the wavelength the low 32 bits, cast to uint so a
  /// negative value cannot spill upward. Timepoint 3 and wavelength 1 give 3 × 2^32 + 1 =
  /// 12,884,901,889, and key &gt;&gt; 32 returns the timepoint.
  /// </summary>
  internal static long FieldKey(int timepoint, int wavelength)
    => ((long)timepoint << 32) | (uint)wavelength;

  /// <summary>
  /// Largest elapsed time of the field's timepoints, in seconds — the overall
  /// measured duration for the well. Null when no elapsed time is known.
  /// </summary>
  public static double? FieldDurationSeconds(XDCE_ImageGroup well, int fov)
  {
    double? duration = null;
    // Elapsed times are relative to the earliest stamp, so the maximum is the span from the first
    // to the last stamped timepoint; with fewer than two timepoints the dictionary is empty and
    // null is returned.
    foreach (var seconds in ElapsedSecondsByTimepoint(well, fov).Values)
      if (duration is null || seconds > duration.Value) duration = seconds;
    return duration;
  }

  /// <summary>
  /// Elapsed seconds for every timepoint of one field, keyed by <c>TimeSeriesOrder</c>,
  /// from the images' <c>IMAGE_TIMESTAMP_SEC</c> values. Empty for fewer than two timepoints.
  /// </summary>
  public static Dictionary<int, double> ElapsedSecondsByTimepoint(XDCE_ImageGroup well, int fov)
  {
    ArgumentNullException.ThrowIfNull(well);
    var index = IndexField(well, fov, out var timepoints);
    var result = new Dictionary<int, double>(timepoints.Count);
    // A single timepoint has no interval, so an empty result is returned.
    if (timepoints.Count < 2) return result;
    var stamps = new string[timepoints.Count];
    foreach (var (key, image) in index)
    {
      // The key's high half is the timepoint; binary search works because timepoints are sorted,
      // and the first stamp found for a timepoint is kept.
      var slot = timepoints.BinarySearch((int)(key >> 32));
      if (slot >= 0) stamps[slot] ??= TimestampText(image);
    }

    var elapsed = ResolveElapsedSeconds(stamps);
    for (var i = 0; i < timepoints.Count; i++)
      if (elapsed[i] is { } seconds) result[timepoints[i]] = seconds;
    return result;
  }

  /// <summary>
  /// The image's trimmed <c>IMAGE_TIMESTAMP_SEC</c> text; null when it is missing or empty.
  /// </summary>
  private static string? TimestampText(XDCE_Image image)
  {
    // Non-string values are converted with the invariant culture before trimming.
    if (image?.KVPs is { } kvps
      && kvps.TryGetValue("IMAGE_TIMESTAMP_SEC", out var raw) && raw != null)
    {
      var text = (Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "").Trim();
      return text.Length > 0 ? text : null;
    }
    return null;
  }

  /// <summary>
  /// Per-timepoint elapsed seconds relative to the earliest stamp, aligned with the
  /// input; null where a stamp is missing, unparsable or negative. A stamp with one to
  /// three fractional digits is also read as whole seconds plus milliseconds; that
  /// reading is used when its series has fewer backward steps.
  /// </summary>
  public static double?[] ResolveElapsedSeconds(IReadOnlyList<string> stamps)
  {
    var count = stamps.Count;
    var plain = new double?[count];
    var others = new double?[count];
    for (var i = 0; i < count; i++)
    {
      var text = stamps[i];
      // Blank, unparsable or negative stamps stay null in both series.
      if (string.IsNullOrWhiteSpace(text)
        || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var rawSeconds)
        || rawSeconds < 0) continue;
      plain[i] = rawSeconds;
      others[i] = rawSeconds;
      // Also read up to three fractional digits as milliseconds.
      var dot = text.IndexOf('.');
      // dot > 0 requires at least one digit before the point.
      if (dot > 0)
      {
        var fractionLength = text.Length - dot - 1;
        // The second reading treats the fraction as a count of milliseconds: "100.10" is 100.1 s
        // plainly but 100.010 s here. NumberStyles.None rejects signs and exponents, so such
        // stamps keep their plain value in both series.
        if (fractionLength > 0 && fractionLength <= 3
          && long.TryParse(text.AsSpan(0, dot), NumberStyles.None,
            CultureInfo.InvariantCulture, out var whole)
          && int.TryParse(text.AsSpan(dot + 1), NumberStyles.None,
            CultureInfo.InvariantCulture, out var fraction))
          others[i] = whole + fraction / 1000.0;
      }
    }

    double?[] pick;
    // The millisecond reading wins only with strictly fewer backward steps, so ties keep the plain
    // one. Stamps "100.9", "100.10", "100.11" read plainly as 100.9, 100.1, 100.11, with one
    // backward step, but as 100.009, 100.010, 100.011, with none, so the millisecond reading is
    // used.
    pick = CountBackwardSteps(others) < CountBackwardSteps(plain) ? others : plain;
    double? origin = null;
    // The origin is the smallest value, not the first, so no result is negative; in the example
    // above the results are 0, 0.001 and 0.002. With no valid stamps, every result is null.
    for (var i = 0; i < count; i++)
      if (pick[i] is { } value && (origin is null || value < origin.Value)) origin = value;
    var result = new double?[count];
    for (var i = 0; i < count; i++)
      if (origin is not null && pick[i] is { } value)
        result[i] = value - origin.Value;
    return result;
  }

  private static int CountBackwardSteps(double?[] series)
  {
    var backward = 0;
    double? previous = null;
    // Null entries are skipped, and each value is compared with the last non-null one, so [5,
    // null, 3, 4] has one backward step.
    for (var i = 0; i < series.Length; i++)
      if (series[i] is { } value)
      {
        if (previous is not null && value < previous.Value) backward++;
        previous = value;
      }
    return backward;
  }

  private static string ResolveSegRoot(INCELL_Folder folder)
  {
    var plateFolder = folder.FullPath ?? "";
    // When FIVE_SEG_OUTPUT_ROOT is set, results go under that root in a folder named after the
    // plate folder; trailing separators are trimmed so the name is not empty.
    var root = Environment.GetEnvironmentVariable("FIVE_SEG_OUTPUT_ROOT");
    if (!string.IsNullOrWhiteSpace(root))
      return Path.Combine(root, SafeFileName(Path.GetFileName(
        plateFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))), "Seg");
    return Path.Combine(plateFolder, "Seg");
  }

  private static string CreateRunFolder(string segRoot, string version)
  {
    Directory.CreateDirectory(segRoot);
    var baseName = Path.Combine(segRoot, RunFolderPrefix + version);
    var counter = 1;
    string candidate;
    // Tries ROI_<version>_1, then _2 and so on, until a name not yet on disk is found.
    do candidate = baseName + "_" + counter++;
    while (Directory.Exists(candidate));
    Directory.CreateDirectory(candidate);
    return candidate;
  }

  /// <summary>Writes the masks and per-field drift vectors next to the measurements.</summary>
  private static void WriteMetadata(
    string path,
    INCELL_Folder folder,
    IReadOnlyList<TimeRegion> regions,
    TimeRegionMeasurementSet set,
    string version)
  {
    var list = new List<object>();
    foreach (var region in regions)
    {
      // Vertices are saved as [x, y] pairs, the form ReadRegions expects.
      var points = new List<double[]>(region.Vertices.Count);
      foreach (var vertex in region.Vertices)
        points.Add([vertex.X, vertex.Y]);
      // The names written here (Id, Name, Class, Shape, Well, Fov, ImageWidth, ImageHeight,
      // Vertices, GeneratedOutline) are the ones ReadRegions looks up; Shape is written as the
      // enum name.
      list.Add(new
      {
        region.Id,
        region.DisplayName,
        region.Name,
        region.Class,
        Shape = region.Shape.ToString(),
        Well = region.WellLabel,
        region.Fov,
        region.ImageWidth,
        region.ImageHeight,
        Vertices = points,
        GeneratedOutline = region.GeneratedOutline
      });
    }

    var objects = new List<object>();
    foreach (var channel in set.Channels)
      objects.Add(new
      {
        WavelengthIndex = channel.WavelengthIndex,
        Suffix = channel.Suffix,
        SaturationLevel = channel.SaturationLevel,
        SaturationSource = channel.SaturationSource
      });

    object? drift = null;
    // The drift block is written only when both a drift map and its options were stored;
    // ReadDriftOptions returns null when it is absent.
    if (set.Drift is { } driftByField && set.DriftOptions is { } options)
    {
      var fields = new List<object>(driftByField.Count);
      foreach (var field in driftByField.Values)
        fields.Add(field.Describe());
      drift = new
      {
        Enabled = true,
        options.EveryTimepoints,
        Scope = options.Scope.ToString(),
        Model = options.Model.ToString(),
        options.MaxObjectCorrectionPixels,
        options.MatchDistancePixels,
        Method = "Images are sampled at T1 and every N timepoints. Per-well drift "
          + "prefers whole-field phase correlation against T1 with response at least 0.5; "
          + "guarded matched-object medians are the fallback. At least half of later "
          + "readable samples must qualify for well correction. Per-object "
          + "and hybrid object corrections use normalized matching of the T1 object "
          + "patch. Each field records sample methods, registration responses and "
          + "reliability.",
        Fields = fields
      };
    }

    // Top-level names PlateID, Created, Collar.Percent, MaskFinding, Classes, Regions and Drift
    // are the ones the Read methods of this class parse back; Created is local time in round-trip
    // format, which includes its offset.
    var metadata = new
    {
      PlateID = folder.PlateID,
      PlatePath = folder.FullPath,
      SegVersion = version,
      Created = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
      Coordinates = "Full-resolution image pixels of each region's field, as drawn at T1; a pixel is inside when its centre is.",
      IntensityScale = "Raw 16-bit intensities, computed as Seg computes NUCLEI/CELL intensity columns.",
      Shape = "Measured pixels after drift, scaling and image-edge clipping. CENTER X/Y are the unweighted centroid in zero-based pixel indices. EQUIVALENT RADIUS is sqrt(area/pi). MAJOR/MINOR RADIUS are semi-axes of the ellipse with the pixels' second central moments (approximate for rasterized ellipses). AXIS RATIO is minor/major, not reflection symmetry. ORIENTATION is the major-axis angle in degrees from +x toward +y, in [-90,90], blank for equal axes. Empty or unreadable regions have blank shape measurements; a single pixel has no axis ratio or orientation.",
      DriftColumns = "DRIFT X/Y PX are the translation from the original ROI in its reference pixel grid. DRIFT PX is sqrt(dx*dx+dy*dy), not accumulated travel or frame-to-frame motion. Zero with DRIFT FROM=none means correction was not applied; it does not establish that the image was stationary.",
      Collar = new
      {
        Percent = set.CollarPercent,
        ColumnsEnabled = true,
        Method = "Outer ellipse/circle radii or polygon vertices scaled by 1+percent/100 about their centre, minus every ROI interior in the same field at the same timepoint. Lines have no collar. Collars can overlap other collars. Image-edge clipping applies. The parent ROI and its collar share drift.",
        Output = "Separate COLLAR columns in the same results row and file as the parent ROI; never included in ROI statistics or automatically subtracted as background. Columns are exported only if a nonempty collar was measured. Zero percent disables collars. Empty collars and missing channel images have blank intensity statistics."
      },
      UnreadableImages = set.UnreadableImages,
      Profile = set.Profile,
      MaskFinding = set.SizeLimits,
      Classes = TimeRegionClasses.Build(set.Classes, regions),
      Channels = objects,
      Regions = list,
      Drift = drift
    };
    // Indented JSON in UTF-8 without a byte-order mark.
    File.WriteAllText(path, JsonSerializer.Serialize(metadata,
      new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
  }

  /// <summary>
  /// Returns the newest saved region set for a plate, if any.
  /// Used to reopen a field's ROIs; missing metadata is not an error.
  /// </summary>
  public static bool TryLoadLatest(
    INCELL_Folder folder, out List<TimeRegion> regions, out string runFolder)
  {
    regions = [];
    runFolder = "";
    // Looks only in the default Seg root, not in a custom output root passed to Save.
    var segRoot = ResolveSegRoot(folder);
    if (!Directory.Exists(segRoot)) return false;

    string? best = null;
    var bestTime = DateTime.MinValue;
    foreach (var dir in Directory.EnumerateDirectories(segRoot, RunFolderPrefix + "*"))
    {
      // Only folders with saved region metadata.
      var metadata = Path.Combine(dir, MetadataFileName);
      if (!File.Exists(metadata)) continue;
      // Prefer the stored timestamp; folder times can be reset by copies.
      var stamp = ReadCreated(metadata) ?? Directory.GetLastWriteTimeUtc(dir);
      // Only a strictly later stamp replaces the best, so among equal times the first folder
      // enumerated is kept.
      if (best == null || stamp > bestTime)
      {
        best = metadata;
        bestTime = stamp;
      }
    }
    if (best == null) return false;
    regions = ReadRegions(best);
    // The run folder is the directory that holds the chosen metadata file.
    runFolder = Path.GetDirectoryName(best) ?? "";
    return true;
  }

  /// <summary>Restores regions from one metadata file.</summary>
  public static List<TimeRegion> ReadRegions(string metadataPath)
  {
    var result = new List<TimeRegion>();
    using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
    if (!json.RootElement.TryGetProperty("Regions", out var array)
      || array.ValueKind != JsonValueKind.Array)
      return result;
    foreach (var entry in array.EnumerateArray())
    {
      // Missing or non-integer fields get defaults; a missing Id becomes one more than the number
      // of regions accepted so far, e.g. the third accepted region without an Id gets 3.
      var region = new TimeRegion
      {
        Id = entry.TryGetProperty("Id", out var idElement) && idElement.TryGetInt32(out var id)
          ? id : result.Count + 1,
        WellLabel = entry.TryGetProperty("Well", out var wellElement)
          ? wellElement.GetString() ?? "" : "",
        Fov = entry.TryGetProperty("Fov", out var fovElement) && fovElement.TryGetInt32(out var fov) ? fov : 0,
        ImageWidth = entry.TryGetProperty("ImageWidth", out var widthElement) && widthElement.TryGetInt32(out var width) ? width : 0,
        ImageHeight = entry.TryGetProperty("ImageHeight", out var heightElement) && heightElement.TryGetInt32(out var height) ? height : 0,
        Shape = ParseShape(entry.TryGetProperty("Shape", out var shapeElement) ? shapeElement.GetString() : null)
      };
      // Metadata stores the effective label; only restore an explicit custom name.
      var storedName = entry.TryGetProperty("Name", out var nameElement)
        ? nameElement.GetString() ?? "" : "";
      // CustomName wins when present; otherwise a stored name equal to "ROI <Id>" is cleared to an
      // empty Name.
      region.Name = entry.TryGetProperty("CustomName", out var customElement)
        ? customElement.GetString() ?? ""
        : storedName == "ROI " + region.Id ? "" : storedName;
      region.Class = entry.TryGetProperty("Class", out var classElement)
        ? classElement.GetString() ?? "" : "";
      if (entry.TryGetProperty("GeneratedOutline", out var generatedElement)
        && generatedElement.ValueKind == JsonValueKind.Array)
        region.GeneratedOutline = JsonSerializer.Deserialize<List<TimeRegionPoint>>(generatedElement);
      // Vertex entries that are not arrays of at least two elements are skipped.
      if (entry.TryGetProperty("Vertices", out var vertices)
        && vertices.ValueKind == JsonValueKind.Array)
        foreach (var vertex in vertices.EnumerateArray())
          if (vertex.ValueKind == JsonValueKind.Array && vertex.GetArrayLength() >= 2)
            region.Vertices.Add(new TimeRegionPoint(vertex[0].GetDouble(), vertex[1].GetDouble()));
      // Regions with fewer vertices than their shape needs are dropped rather than returned.
      if (region.Vertices.Count >= TimeRegionGeometry.MinimumPoints(region.Shape))
        result.Add(region);
    }
    return result;
  }

  /// <summary>
  /// Saved ROI classes in their on-disk order, with every region's class added
  /// in case one was not listed.
  /// </summary>
  public static List<string> ReadClasses(string metadataPath)
  {
    using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
    // Starts from the list TimeRegionClasses builds with no inputs, adds saved classes in file
    // order, then the class of each region.
    var classes = TimeRegionClasses.Build(null, null);
    if (json.RootElement.TryGetProperty("Classes", out var saved)
      && saved.ValueKind == JsonValueKind.Array)
      foreach (var element in saved.EnumerateArray())
        if (element.ValueKind == JsonValueKind.String) TimeRegionClasses.GetOrAdd(classes, element.GetString());
    if (json.RootElement.TryGetProperty("Regions", out var regions)
      && regions.ValueKind == JsonValueKind.Array)
      foreach (var entry in regions.EnumerateArray())
        if (entry.TryGetProperty("Class", out var value) && value.ValueKind == JsonValueKind.String)
          TimeRegionClasses.GetOrAdd(classes, value.GetString());
    return classes;
  }

  /// <summary>
  /// Saved mask-search constraints; defaults when the run file has none.
  /// </summary>
  public static TimeRegionSizeLimits ReadSizeLimits(string metadataPath)
  {
    using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
    // A missing or non-object MaskFinding, or one that deserializes to null, gives limits built
    // from (null, null, false).
    var limits = json.RootElement.TryGetProperty("MaskFinding", out var element)
      && element.ValueKind == JsonValueKind.Object
      ? JsonSerializer.Deserialize<TimeRegionSizeLimits>(element)
        ?? new(null, null, false)
      : new TimeRegionSizeLimits(null, null, false);
    limits.Validate();
    return limits;
  }

  /// <summary>
  /// The collar that was saved with this region set, 0 when none was written.
  /// </summary>
  public static double ReadCollarPercent(string metadataPath)
  {
    try
    {
      using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
      // The stored percent is normalized again, the same way Measure normalizes its argument.
      if (json.RootElement.TryGetProperty("Collar", out var element)
        && element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty("Percent", out var percent)
        && percent.TryGetDouble(out var value))
        return TimeRegionCollar.NormalizePercent(value);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
      or JsonException or InvalidOperationException) { }
    // I/O, access and JSON errors, or an element of the wrong kind, all give 0, the same as no
    // collar.
    return 0;
  }

  /// <summary>
  /// The motion-correction settings of a saved run, or null when this region
  /// set was measured without any.
  /// </summary>
  public static TimeRegionDriftOptions? ReadDriftOptions(string metadataPath)
  {
    try
    {
      using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
      if (!json.RootElement.TryGetProperty("Drift", out var element)
        || element.ValueKind != JsonValueKind.Object) return null;
      // A Drift object alone means motion correction was on; settings absent from it keep the
      // defaults of a new TimeRegionDriftOptions.
      var options = new TimeRegionDriftOptions { Enabled = true };
      if (element.TryGetProperty("EveryTimepoints", out var every) && every.TryGetInt32(out var n))
        options.EveryTimepoints = Math.Max(1, n);
      if (element.TryGetProperty("Scope", out var scope)
        && Enum.TryParse<TimeRegionDriftScope>(scope.GetString(), out var parsedScope))
        options.Scope = parsedScope;
      if (element.TryGetProperty("Model", out var model)
        && Enum.TryParse<TimeRegionDriftModel>(model.GetString(), out var parsedModel))
        options.Model = parsedModel;
      if (element.TryGetProperty("MatchDistancePixels", out var distance)
        && distance.TryGetDouble(out var d))
        options.MatchDistancePixels = Math.Max(0, d);
      if (element.TryGetProperty("MaxObjectCorrectionPixels", out var maximum)
        && maximum.TryGetDouble(out var m))
        options.MaxObjectCorrectionPixels = Math.Max(0, m);
      return options;
    }
    catch (Exception) { return null; }
  }

  /// <summary>
  /// "NGon" is accepted as an alias for Polygon; other names parse case-insensitively, and anything
  /// unparsable becomes Rectangle.
  /// </summary>
  private static TimeRegionShape ParseShape(string? text)
    => string.Equals(text, "NGon", StringComparison.OrdinalIgnoreCase)
      ? TimeRegionShape.Polygon
      : Enum.TryParse(text, true, out TimeRegionShape shape) ? shape : TimeRegionShape.Rectangle;

  private static DateTime? ReadCreated(string metadataPath)
  {
    try
    {
      using var json = JsonDocument.Parse(File.ReadAllText(metadataPath));
      // Parsed with RoundtripKind so the stored offset is kept, then converted to UTC; any read or
      // parse failure returns null, and the caller falls back to the folder's write time.
      if (json.RootElement.TryGetProperty("Created", out var created)
        && DateTime.TryParse(created.GetString(), CultureInfo.InvariantCulture,
          DateTimeStyles.RoundtripKind, out var value))
        return value.ToUniversalTime();
    }
    catch (Exception) { }
    return null;
  }

  private static string ResolveApplicationVersion()
  {
    var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
      ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
    return version;
  }

  /// <summary>
  /// Splits "B-02" into row "B" and column "02". A label without a dash is
  /// kept whole in the row field.
  /// </summary>
  private static void SplitWell(string wellLabel, out string row, out string column)
  {
    row = "";
    column = "";
    if (string.IsNullOrWhiteSpace(wellLabel)) return;
    // Splits at the first dash, so "AB-1-3" gives row "AB" and column "1-3".
    var dash = wellLabel.IndexOf('-');
    if (dash < 0)
    {
      row = wellLabel.Trim();
      return;
    }
    row = wellLabel[..dash].Trim();
    column = wellLabel[(dash + 1)..].Trim();
  }

  private static string Format(int value) => value.ToString(CultureInfo.InvariantCulture);
  /// <summary>
  /// Doubles go through the shared MeasurementText formatting; ints use the invariant culture.
  /// </summary>
  private static string Format(double value) => MeasurementText.Format(value);

  /// <summary>Removes anything that would break the tab-delimited table.</summary>
  private static string Clean(string value) => (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

  private static readonly Regex BitsPerPixelProperty = new(
    @"id=""bits-per-pixel""[^>]*value=""(?<bits>\d+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

  private static string SafeFileName(string value)
  {
    if (string.IsNullOrWhiteSpace(value)) return "Plate";
    var invalid = Path.GetInvalidFileNameChars();
    var builder = new StringBuilder(value.Length);
    // Every invalid file-name character becomes an underscore, so the length is unchanged.
    foreach (var character in value)
      builder.Append(Array.IndexOf(invalid, character) >= 0 ? '_' : character);
    return builder.ToString();
  }

  /// <summary>One timepoint's decoded pixel set, loaded ahead of its statistics.</summary>
  private sealed class LoadedFrame(int index, TimeRegionBuffer? pixels) : IDisposable
  {
    internal int Index { get; } = index;
    internal TimeRegionBuffer? Pixels { get; } = pixels;
    /// <summary>
    /// Releases the decoded buffer when there is one.
    /// </summary>
    public void Dispose() => Pixels?.Dispose();
  }

  /// <summary>
  /// Per-timepoint count of outstanding jobs and the channel that last set shape; Measure also uses
  /// each instance as the lock for its timepoint.
  /// </summary>
  private sealed class TimepointState
  {
    // A channel can be null when unreadable, but frames are enqueued only for
    // actual decode requests plus one placeholder per missing timepoint.
    internal int Remaining;
    // Highest channel whose pixels updated shape.
    internal int ShapeChannel = -1;
  }

  /// <summary>Per-field geometry, timepoint states and elapsed times shared by its frames.</summary>
  private sealed class FieldGeometryCache
  {
    internal readonly TimeRegionGeometryCache Geometry;
    internal readonly TimepointState[] States;
    /// <summary>
    /// First nonblank timestamp text per timepoint, null where none was found.
    /// </summary>
    internal readonly string[] Stamps;
    /// <summary>
    /// Unfinished timepoints of the field; Measure decrements it once per committed timepoint and
    /// clears Geometry when it reaches zero.
    /// </summary>
    internal int Remaining;
    /// <summary>
    /// Store offset of this field's first row.
    /// </summary>
    internal readonly int FieldStart;
    /// <summary>
    /// Filled by Measure after all stamps are collected, aligned with Stamps.
    /// </summary>
    internal double?[] Elapsed = [];

    internal FieldGeometryCache(
      int timepoints, IReadOnlyList<TimeRegion> regions, double collar, int fieldStart)
    {
      // Starts at the timepoint count because each timepoint commits once, placeholder timepoints
      // included.
      Remaining = timepoints;
      FieldStart = fieldStart;
      Stamps = new string[timepoints];
      // Built from all member regions and the collar percent, so every frame of the field shares
      // one geometry cache.
      Geometry = new TimeRegionGeometryCache(regions, collar);
      States = new TimepointState[timepoints];
      for (var i = 0; i < timepoints; i++)
        States[i] = new TimepointState();
    }
  }
}
