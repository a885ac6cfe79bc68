using System.Threading;

namespace FIVE.VelveRia.TimeRegions;

public static class TimeRegionDrift {
  /// <summary>Floor on the distance at which a cell is accepted as one of the regions.</summary>
  private const double MinimumMatchDistance = 6;

  /// <summary>Subsamples timepoints across a field run: every <paramref name="every"/>th one,
  /// always keeping the first and last so the whole run is covered.</summary>
  public static List<int> SampleTimepoints(IReadOnlyList<int> timepoints, int every) {
    var sample = new List<int>();
    if (timepoints == null || timepoints.Count == 0)
      return sample;
    // Zero or a negative every is treated as 1, so every timepoint is kept and the loop cannot
    // stall.
    int step = Math.Max(1, every);
    for (int i = 0; i < timepoints.Count; i += step)
      sample.Add(timepoints[i]);
    // Always appends the last timepoint when the stride misses it, so timepoints [1..10] with
    // every 4 give 1, 5, 9, 10. When the stride lands on it exactly, no duplicate is added.
    if (sample[^1] != timepoints[^1])
      sample.Add(timepoints[^1]);
    return sample;
  }

  /// <summary>The matching reference point: the centre of the circle a human marked, the
  /// centroid of everything else.</summary>
  public static TimeRegionPoint ReferenceCenter(TimeRegion region) {
    // For circles and ellipses the first vertex is taken as the centre; with no vertices this
    // falls through to the centroid.
    if (region.Shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse
        // An ellipse's recorded point-centroid can differ from its declared centre.
        && region.Vertices.Count > 0)
      return region.Vertices[0];
    return TimeRegionGeometry.Centroid(region.Vertices);
  }

  /// <summary>How far a cell may sit from a region's expected position and still be that
  /// region: the override if set, else three quarters of its own size, floored.</summary>
  public static double MatchDistance(TimeRegion region, TimeRegionDriftOptions options) {
    if (options.MatchDistancePixels > 0)
      return options.MatchDistancePixels;
    double size;
    if (region.Shape is TimeRegionShape.Circle or TimeRegionShape.Ellipse) {
      var (_, _, radiusX, radiusY) = TimeRegionGeometry.Radii(region.Shape, region.Vertices);
      size = Math.Min(radiusX, radiusY);
    } else {
      double minX = double.MaxValue, maxX = double.MinValue;
      double minY = double.MaxValue, maxY = double.MinValue;
      foreach (var point in region.Vertices) {
        minX = Math.Min(minX, point.X);
        maxX = Math.Max(maxX, point.X);
        minY = Math.Min(minY, point.Y);
        maxY = Math.Max(maxY, point.Y);
      }
      // Half the shorter bounding-box side, so it is comparable to a radius. With no vertices the
      // min/max stay at their extremes and the result is not meaningful.
      size = Math.Min(maxX - minX, maxY - minY) / 2;
    }
    // The result is never below MinimumMatchDistance, so tiny or degenerate regions still match.
    // For example, a 20 by 10 box gives size 5 and 0.75 × 5 = 3.75, which is raised to 6.
    return Math.Max(MinimumMatchDistance, 0.75 * size);
  }

  /// <summary>Drift for every field group in the experiment, computed once per plate by
  /// detecting on the per-field drift channel of each sampled timepoint. Fields are followed in
  /// parallel (up to <paramref name="maxParallel"/>, 0 = CPU count): each group reads only its
  /// own files and its detections come from stores that are thread-safe to read.</summary>
  public static Dictionary<string, TimeRegionFieldDrift> ComputePlate(
      INCELL_Folder folder, IReadOnlyList<TimeRegion> regions,
      TimeRegionDriftOptions options, int objectWavelength,
      Func<XDCE_Image, IReadOnlyList<TimeRegionDetection>> detect,
      IProgress<(int Done, int Total)> progress = null,
      CancellationToken cancellationToken = default,
      Func<XDCE_Image, TimeRegionImage> loadPixels = null,
      IProgress<TimeRegionBatchProgress> batchProgress = null,
      int maxParallel = 0) {
    ArgumentNullException.ThrowIfNull(folder);
    ArgumentNullException.ThrowIfNull(regions);
    ArgumentNullException.ThrowIfNull(detect);
    batchProgress?.Report(
      TimeRegionBatchProgress.Busy("Preparing drift samples"));
    loadPixels ??= TimeRegionExport.LoadRaw;
    // Groups regions by field key, matched case-insensitively. The order list keeps first-seen
    // order so the plan is built deterministically.
    var fields = new Dictionary<string, List<TimeRegion>>(
      StringComparer.OrdinalIgnoreCase);
    var order = new List<string>();
    foreach (var region in regions) {
      string key = TimeRegionExport.DriftKey(region.WellLabel, region.Fov);
      if (!fields.TryGetValue(key, out var list)) {
        list = [];
        fields[key] = list;
        order.Add(key);
      }
      list.Add(region);
    }
    // Resolve images and index timepoints on the calling thread (folder reads are not verified
    // thread-safe); count every driven sample before detection starts.
    var plan = new List<(string Key, List<TimeRegion> Regions, Dictionary<long, XDCE_Image> Images, List<int> Timepoints)>();
    int totalJobs = 0;
    foreach (string key in order) {
      var list = fields[key];
      var first = list[0];
      // A field whose well is absent from the folder is dropped from the plan, so the result has
      // no entry for its key.
      if (folder.XDCE?.Wells == null
          || !folder.XDCE.Wells.TryGetValue(first.WellLabel, out var well)
          || well == null)
        continue;
      var images = TimeRegionExport.IndexField(
        well, first.Fov, out var timepoints);
      plan.Add((key, list, images, timepoints));
      totalJobs += SampleTimepoints(timepoints, options.EveryTimepoints).Count;
    }

    var jobTotals = new Dictionary<string, int>(
      StringComparer.OrdinalIgnoreCase);
    // Every well starts at zero jobs, so wells with no planned field still appear to the progress
    // tracker.
    if (folder.XDCE?.Wells != null)
      foreach (string wellLabel in folder.XDCE.Wells.Keys)
        jobTotals[wellLabel] = 0;
    var sampleJobs = new List<(int FieldIndex, int Timepoint)>(totalJobs);
    var detections = new Dictionary<int, IReadOnlyList<TimeRegionDetection>>[plan.Count];
    for (int f = 0; f < plan.Count; f++) {
      var (_, list, images, timepoints) = plan[f];
      var sample = SampleTimepoints(timepoints, options.EveryTimepoints);
      detections[f] = [];
      string wellLabel = list[0].WellLabel;
      jobTotals[wellLabel] = jobTotals.GetValueOrDefault(wellLabel) + sample.Count;
      foreach (int timepoint in sample)
        sampleJobs.Add((f, timepoint));
    }
    var detectionTracker = new TimeRegionProgressTracker(
      jobTotals, "Detecting drift samples", "sampled field timepoints",
      batchProgress, progress);
    // Each parallel job writes only its own slot. The results are copied into the per-field
    // dictionaries after Run returns, so no dictionary is written concurrently.
    var found = new IReadOnlyList<TimeRegionDetection>[sampleJobs.Count];
    TimeRegionBatch.Run(sampleJobs.Count, maxParallel, (index, _) => {
      var (fieldIndex, timepoint) = sampleJobs[index];
      var (_, _, images, _) = plan[fieldIndex];
      // A missing image leaves the slot null. ComputeField then treats that timepoint as having no
      // detections, and progress is still reported for it.
      if (images.TryGetValue(
            TimeRegionExport.FieldKey(timepoint, objectWavelength), out var image)
          && image != null) {
        found[index] = detect(image);
      }
      detectionTracker.Complete(plan[fieldIndex].Regions[0].WellLabel);
    }, cancellationToken);
    // A duplicate sampled timepoint for a field overwrites the earlier entry.
    for (int index = 0; index < sampleJobs.Count; index++) {
      var (fieldIndex, timepoint) = sampleJobs[index];
      detections[fieldIndex][timepoint] = found[index];
    }
    var registrationTracker = new TimeRegionProgressTracker(
      jobTotals, "Registering drift samples", "sampled field timepoints", batchProgress, null);
    var followed = new TimeRegionFieldDrift[plan.Count];
    // Parallel by field. Each field's ComputeField keeps all its state local, and detections are
    // only read here.
    TimeRegionBatch.Run(plan.Count, maxParallel, (fieldIndex, _) => {
      var (_, list, images, timepoints) = plan[fieldIndex];
      var first = list[0];
      followed[fieldIndex] = ComputeField(
        first.WellLabel,
        first.Fov,
        list,
        timepoints,
        timepoint => detections[fieldIndex][timepoint],
        options, cancellationToken,
        // Load the object channel's pixels only at a sampled timepoint.
        timepoint => images.TryGetValue(
            TimeRegionExport.FieldKey(timepoint, objectWavelength), out var image)
          && image != null
            ? loadPixels(image)
            : null,
        () => registrationTracker.Complete(first.WellLabel));
    }, cancellationToken);
    var fieldDrift = new Dictionary<string, TimeRegionFieldDrift>(
      StringComparer.OrdinalIgnoreCase);
    for (int f = 0; f < plan.Count; f++)
      fieldDrift[plan[f].Key] = followed[f];
    return fieldDrift;
  }

  /// <summary>Follows one field across its sampled timepoints. Automatic detection can drop
  /// or jumble cells between acquisitions; entities claim detections nearest their predicted
  /// position (each detection used once), and a sample's shift is the median movement of the
  /// entities that could be followed.</summary>
  public static TimeRegionFieldDrift ComputeField(
      string wellLabel, int fov, IReadOnlyList<TimeRegion> regions,
      IReadOnlyList<int> timepoints,
      Func<int, IReadOnlyList<TimeRegionDetection>> detectAt,
      TimeRegionDriftOptions options,
      CancellationToken cancellationToken = default,
      Func<int, TimeRegionImage> pixelsAt = null, Action sampleCompleted = null) {
    ArgumentNullException.ThrowIfNull(regions);
    ArgumentNullException.ThrowIfNull(detectAt);
    ArgumentNullException.ThrowIfNull(options);
    var sample = SampleTimepoints(timepoints, options.EveryTimepoints);
    // An empty sample falls back to 1 as the first timepoint.
    int firstTimepoint = sample.Count > 0 ? sample[0] : 1;
    // Per-region reference point, match distance and registration neighbourhood.
    int regionCount = regions.Count;
    var reference = new TimeRegionPoint[regionCount];
    var distance = new double[regionCount];
    var templateSizes = new int[regionCount];
    var searchRadiuses = new int[regionCount];
    for (int r = 0; r < regionCount; r++) {
      reference[r] = ReferenceCenter(regions[r]);
      distance[r] = MatchDistance(regions[r], options);
      double radius = TimeRegionRegistration.RadiusOf(regions[r]);
      templateSizes[r] = TimeRegionRegistration.TemplateSizeFor(radius);
      // The search radius is never below 8 pixels, so small regions can still be found after
      // sizeable drift.
      searchRadiuses[r] = Math.Max(8, (int)Math.Ceiling(radius));
    }
    // Per-well scope uses a single frame-wide phase correlation, so per-region pixel registration is
    // off for it.
    bool pixelRegistration = pixelsAt != null
      && options.Scope != TimeRegionDriftScope.PerWell;
    TimeRegionImage reference1 = null;
    var registrationShifts = new (double Dx, double Dy)[regionCount];
    var baselines = new TimeRegionPoint?[regionCount];
    int lastReference = 0;
    var lastShifts = new (double Dx, double Dy)[regionCount];
    var lastWellShift = (Dx: 0.0, Dy: 0.0);
    var samples = new List<TimeRegionDriftSample>(sample.Count);
    var accepted = new List<(int Timepoint, double Dx, double Dy)>(sample.Count);
    var series = new Dictionary<int, List<(int Timepoint, double Dx, double Dy)>>();
    var foundCount = new Dictionary<int, int>();
    foreach (var region in regions)
      foundCount[region.Id] = 0;
    for (int index = 0; index < sample.Count; index++) {
      cancellationToken.ThrowIfCancellationRequested();
      int timepoint = sample[index];
      // Detection and whole-frame pixels are independent sources returned together.
      var detections = detectAt(timepoint);
      var image = pixelsAt?.Invoke(timepoint);
      // Fixes the first sample's image as the registration reference. If it is null, no later
      // pixel shift can be computed.
      if (index == 0)
        reference1 = image;
      // A sample with neither source is skipped entirely and gets no row in samples.
      if (detections == null && image == null) {
        sampleCompleted?.Invoke();
        continue;
      }
      // Pixel registration may run even without detections; an empty detection list keeps
      // the matcher null-safe.
      detections ??= [];
      int[] matchIndex = Match(
        regionCount, reference, distance, lastShifts, lastWellShift,
        baselines, detections);

      var dxs = new List<double>(regionCount);
      var dys = new List<double>(regionCount);
      int secondaryCount = 0;
      for (int r = 0; r < regionCount; r++) {
        if (matchIndex[r] >= 0) {
          secondaryCount++;
          foundCount[regions[r].Id]++;
          var detection = detections[matchIndex[r]];
          // Only matches at the first sample set baselines, and lastReference counts them. Regions
          // first found later never get a baseline and never add a shift.
          if (index == 0) {
            baselines[r] = new TimeRegionPoint(detection.X, detection.Y);
            lastReference++;
          }
          if (baselines[r] is TimeRegionPoint baseline) {
            double dx = detection.X - baseline.X;
            double dy = detection.Y - baseline.Y;
            // Under per-well scope per-region shifts are not kept; they are overwritten with the
            // accepted well shift further down.
            if (options.Scope != TimeRegionDriftScope.PerWell)
              lastShifts[r] = (dx, dy);
            dxs.Add(dx); dys.Add(dy);
            // With pixel registration on, the region series come from registration rather than
            // from detection shifts, so the two are never mixed.
            if (!pixelRegistration)
              AddToSeries(series, regions[r].Id, timepoint, dx, dy);
          }
        }
      }
      if (pixelRegistration) {
        if (index == 0) {
          // The first checkpoint is the reference frame; later shifts are relative to it.
          if (image != null) {
            foreach (var region in regions)
              AddToSeries(series, region.Id, timepoint, 0, 0);
          }
        } else if (image != null && reference1 != null) {
          for (int r = 0; r < regionCount; r++) {
            // The previous successful registration serves as the search hint, which lets later
            // frames follow large cumulative drift. A failed registration leaves the hint
            // unchanged and adds no series point.
            var (hintDx, hintDy) = registrationShifts[r];
            var registered = TimeRegionRegistration.Shift(
              reference1, image, reference[r].X, reference[r].Y,
              hintDx, hintDy, templateSizes[r], searchRadiuses[r]);
            if (registered != null) {
              registrationShifts[r] = (registered.Value.Item1, registered.Value.Item2);
              AddToSeries(series, regions[r].Id, timepoint,
                          registered.Value.Item1, registered.Value.Item2);
            }
          }
        }
      }

      double? sampleDx = null, sampleDy = null;
      double? sampleResponse = null;
      string status = "insufficient_reference_matches";
      // The first sample is always given a zero shift. Its status only reports whether any
      // reference cells were matched.
      if (index == 0) {
        sampleDx = 0;
        sampleDy = 0;
        status = lastReference > 0 ? "reference" : "no_reference_matches";
      } else if (options.Scope == TimeRegionDriftScope.PerWell
          && reference1 != null && image != null
          && TimeRegionRegistration.FieldShift(reference1, image) is (double phaseDx, double phaseDy, double phaseResponse)) {
        // A single phase correlation over the whole frame. Falls back to the median only if
        // the frame itself cannot register.
        sampleDx = phaseDx;
        sampleDy = phaseDy;
        sampleResponse = phaseResponse;
        status = "phase_correlation";
      } else if (lastReference > 0 && dxs.Count * 2 >= lastReference) {
        sampleDx = TimeRegionFieldDrift.Median(dxs);
        sampleDy = TimeRegionFieldDrift.Median(dys);
        status = "accepted";
      }
      if (sampleDx is double roundedX) {
        double roundedY = sampleDy!.Value;
        // Only accepted shifts update the well shift used to predict regions without a baseline. A
        // rejected sample keeps the previous prediction.
        lastWellShift = (roundedX, roundedY);
        accepted.Add((timepoint, roundedX, roundedY));
        if (options.Scope == TimeRegionDriftScope.PerWell) {
          for (int r = 0; r < lastShifts.Length; r++)
            lastShifts[r] = lastWellShift;
        }
      }
      samples.Add(new TimeRegionDriftSample {
        Timepoint = timepoint,
        Dx = sampleDx,
        Dy = sampleDy,
        Found = secondaryCount,
        Regions = regionCount,
        Detections = detections.Count,
        ReferenceMatches = lastReference,
        UsableMatches = dxs.Count,
        Status = status,
        RegistrationResponse = sampleResponse,
      });
      sampleCompleted?.Invoke();
    }
    return new TimeRegionFieldDrift(
      wellLabel, fov, firstTimepoint, options.Clone(), samples, accepted,
      series, foundCount);
  }

  private static void AddToSeries(
      Dictionary<int, List<(int Timepoint, double Dx, double Dy)>> series,
      int regionId, int timepoint, double dx, double dy) {
    if (!series.TryGetValue(regionId, out var list)) {
      list = [];
      series[regionId] = list;
    }
    list.Add((timepoint, dx, dy));
  }

  /// <summary>Assigns each region to at most one detection greedily by smallest movement.</summary>
  internal static int[] Match(
      int regionCount, TimeRegionPoint[] reference, double[] distance,
      (double Dx, double Dy)[] lastShift, (double Dx, double Dy) wellShift,
      TimeRegionPoint?[] baseline,
      IReadOnlyList<TimeRegionDetection> detections) {
    var candidates = new List<(double Distance, int Region, int Detection)>();
    for (int r = 0; r < regionCount; r++) {
      // Regions with a baseline are predicted from that baseline plus their own last shift.
      // Regions without one are predicted from their reference point plus the last accepted well
      // shift.
      double shiftX = baseline[r] is { }
        ? lastShift[r].Dx
        : wellShift.Dx;
      double shiftY = baseline[r] is { }
        ? lastShift[r].Dy
        : wellShift.Dy;
      double expectedX = reference[r].X + shiftX;
      double expectedY = reference[r].Y + shiftY;
      if (baseline[r] is TimeRegionPoint anchor) {
        expectedX = anchor.X + shiftX;
        expectedY = anchor.Y + shiftY;
      }
      double limit = distance[r];
      for (int d = 0; d < detections.Count; d++) {
        double ddx = detections[d].X - expectedX;
        double ddy = detections[d].Y - expectedY;
        double centerDistance = Math.Sqrt(ddx * ddx + ddy * ddy);
        // Detections farther than the region's limit are never candidates, even when nothing else
        // is available.
        if (centerDistance <= limit)
          candidates.Add((centerDistance, r, d));
      }
    }
    // Greedy assignment in ascending distance claims each detection at most once and gives each
    // region at most one detection. Unmatched regions stay at -1.
    candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
    var matchIndex = new int[regionCount];
    Array.Fill(matchIndex, -1);
    var used = new bool[detections.Count];
    foreach (var (_, region, detection) in candidates) {
      if (matchIndex[region] < 0 && !used[detection]) {
        matchIndex[region] = detection;
        used[detection] = true;
      }
    }
    return matchIndex;
  }
}
