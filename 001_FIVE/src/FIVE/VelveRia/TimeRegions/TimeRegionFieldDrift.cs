using System;
using System.Collections.Generic;
using System.Globalization;

namespace FIVE.VelveRia.TimeRegions
{
    /// <summary>Whole field stage drift and object residuals.</summary>
    public sealed class TimeRegionFieldDrift
    {
        private readonly int firstTimepoint;
        private readonly TimeRegionDriftOptions options;
        private readonly List<(int Timepoint, double X, double Y)> wellSeries;
        private readonly Dictionary<int, List<(int Timepoint, double X, double Y)>> objectSeries;
        private readonly Dictionary<int, TimeRegionDriftLine> objectLines = new();
        private const int OwnSeriesMinimumSamples = 3;

        /// <summary>False when the well series was too sparse to be useful, so
        /// the well component of the correction was left at zero.</summary>
        public bool WellDriftReliable { get; }

        /// <summary>The raw samples.</summary>
        public IReadOnlyList<TimeRegionDriftSample> Samples { get; }

        /// <summary>Match count per reference object.</summary>
        public IReadOnlyDictionary<int, int> FoundByRegion { get; }

        /// <summary>Median stage movement per timepoint and the leftover position
        /// scatter in pixels.</summary>
        public TimeRegionDriftLine WellLine { get; }

        internal TimeRegionFieldDrift(
            string wellLabel,
            int fov,
            int firstTimepoint,
            TimeRegionDriftOptions options,
            List<TimeRegionDriftSample> samples,
            List<(int Timepoint, double X, double Y)> wellSeries,
            Dictionary<int, List<(int Timepoint, double X, double Y)>> objectSeries,
            Dictionary<int, int> foundByRegion)
        {
            this.WellLabel = wellLabel;
            this.Fov = fov;
            this.firstTimepoint = firstTimepoint;
            this.options = options;
            this.Samples = samples;
            this.wellSeries = wellSeries;

            // The well series is only trusted when most later samples gave a
            // position at all. Otherwise a handful of lucky matches would steer
            // the whole field.
            var comparisons = 0;
            var found = 0;
            foreach (var sample in samples)
            {
                // Samples at the first timepoint are the reference itself, so they count neither
                // as a comparison nor as a match.
                if (sample.Timepoint == firstTimepoint)
                {
                    continue;
                }

                comparisons++;
                if (sample.Dx is not null && sample.Dy is not null)
                {
                    found++;
                }
            }

            // At least half of the non-first samples must carry both Dx and Dy. With 10 later
            // samples, 5 found passes and 4 does not. A field with no later samples never passes,
            // because found stays at zero.
            this.WellDriftReliable = found > 0 && found * 2 >= comparisons;
            if (!this.WellDriftReliable)
            {
                // Clearing the series makes Evaluate return (0, 0) for the well under both models,
                // and FitLine then yields a zero line.
                this.wellSeries = new List<(int, double, double)>();
            }

            this.objectSeries = objectSeries;
            this.FoundByRegion = foundByRegion;
            this.WellLine = FitLine(this.wellSeries, firstTimepoint);
            // Object lines are fitted from the full object series, even when the well series was
            // cleared as unreliable, so an object can still carry its own correction on a field
            // with no well correction.
            foreach (var pair in objectSeries)
            {
                // A three point line can follow one bad sample, while a single
                // point line may turn the object correction off inside a long
                // gap. Use it only when there is enough history.
                if (pair.Value.Count >= OwnSeriesMinimumSamples)
                {
                    this.objectLines[pair.Key] = FitLine(pair.Value, firstTimepoint);
                }
            }
        }

        public string WellLabel { get; }

        public int Fov { get; }

        /// <summary>Drift offset to add to an object position at the given
        /// timepoint.
        ///
        /// The well correction is applied to every object. The object correction
        /// adds the difference between the object and the well at that
        /// timepoint; PerObject uses that difference whole, Hybrid caps it at
        /// MaxObjectCorrectionPixels.</summary>
        public (double X, double Y) Offset(TimeRegion region, int timepoint)
        {
            var well = this.Evaluate(this.wellSeries, this.WellLine, timepoint);
            // A null region, an object without a fitted line, or Well scope falls back to the well
            // correction alone.
            if (region is null || !this.objectLines.ContainsKey(region.Id) || this.options.Scope == TimeRegionDriftScope.PerWell)
            {
                return (well.X, well.Y);
            }

            var own = this.Evaluate(this.objectSeries[region.Id], this.objectLines[region.Id], timepoint);
            // The difference is only used by Hybrid; PerObject returns the object's own value
            // whole and Well returns earlier.
            var dx = own.X - well.X;
            var dy = own.Y - well.Y;
            if (this.options.Scope == TimeRegionDriftScope.PerObject)
            {
                return (own.X, own.Y);
            }

            // Hybrid example: well (2, 0), object (7, 0), limit 3 gives a difference of (5, 0)
            // scaled to (3, 0), so the result is (5, 0).
            var limited = LimitLength(dx, dy, this.options.MaxObjectCorrectionPixels);
            return (well.X + limited.X, well.Y + limited.Y);
        }

        private (double X, double Y) Evaluate(List<(int Timepoint, double X, double Y)> series, TimeRegionDriftLine line, int timepoint)
        {
            if (series.Count == 0)
            {
                return (0, 0);
            }

            if (this.options.Model == TimeRegionDriftModel.Line)
            {
                // In the Line model the offset grows linearly from zero at the first timepoint.
                // Example: a slope of 0.5 at t = 4 gives 2 pixels.
                var t = timepoint - this.firstTimepoint;
                return (line.SlopeX * t, line.SlopeY * t);
            }

            return Interpolate(series, timepoint);
        }

        internal static (double X, double Y) LimitLength(double x, double y, double limit)
        {
            var length = Math.Sqrt((x * x) + (y * y));
            // A limit of zero or below turns the object difference off entirely rather than
            // leaving it uncapped.
            if (limit <= 0)
            {
                return (0, 0);
            }

            if (length <= limit)
            {
                return (x, y);
            }

            // Scaling keeps the direction and shortens the length to exactly the limit. Example:
            // (6, 8) with limit 5 becomes (3, 4).
            var scale = limit / length;
            return (x * scale, y * scale);
        }

        /// <summary>True when this object has its own series and the correction
        /// follows it rather than the well.</summary>
        public bool FollowsOwnSeries(TimeRegion region)
        {
            // Only PerObject counts here; Hybrid still starts from the well, so it is not reported
            // as following the object's own series.
            return this.options.Scope == TimeRegionDriftScope.PerObject && this.objectLines.ContainsKey(region.Id);
        }

        /// <summary>Whether the object is following its own series, the well, a
        /// blend, or nothing.</summary>
        public string SourceOf(TimeRegion region)
        {
            if (this.options.Scope == TimeRegionDriftScope.PerWell || !this.objectLines.ContainsKey(region.Id))
            {
                // When the well series was rejected, the well correction is zero and the source is
                // reported as none.
                return this.WellDriftReliable ? "well" : "none";
            }

            return this.options.Scope == TimeRegionDriftScope.PerObject ? "object" : "hybrid";
        }

        /// <summary>The object's own drift line, when it had enough points.</summary>
        public TimeRegionDriftLine? ObjectLine(int regionId)
        {
            return this.objectLines.TryGetValue(regionId, out var line) ? line : null;
        }

        /// <summary>Piecewise linear between the timepoints that gave a match and
        /// held flat before the first and after the last.</summary>
        internal static (double X, double Y) Interpolate(List<(int Timepoint, double X, double Y)> series, int timepoint)
        {
            if (series.Count == 0)
            {
                return (0, 0);
            }

            // Before the first matched timepoint the first position is held flat, and after the
            // last the last position is held, so there is no extrapolation.
            if (timepoint <= series[0].Timepoint)
            {
                return (series[0].X, series[0].Y);
            }

            // Assumes the series is ordered by timepoint; the first entry at or after the
            // requested timepoint closes the segment.
            for (var i = 1; i < series.Count; i++)
            {
                if (timepoint <= series[i].Timepoint)
                {
                    var (t0, x0, y0) = series[i - 1];
                    var (t1, x1, y1) = series[i];
                    // Two entries with the same timepoint would divide by zero; the fraction is
                    // taken as 1 so the later entry wins.
                    var fraction = t1 == t0 ? 1.0 : (timepoint - t0) / (double)(t1 - t0);
                    return (x0 + ((x1 - x0) * fraction), y0 + ((y1 - y0) * fraction));
                }
            }

            var (_, lastX, lastY) = series[^1];
            return (lastX, lastY);
        }

        internal static TimeRegionDriftLine FitLine(List<(int Timepoint, double X, double Y)> series, int firstTimepoint)
        {
            // Slope through the origin: each point is divided by its own time
            // distance, the median of those ratios is the slope, the residual is
            // how far the points sit from that line.
            var xs = new List<double>(series.Count);
            var ys = new List<double>(series.Count);
            foreach (var (timepoint, x, y) in series)
            {
                var dt = timepoint - firstTimepoint;
                // Points at or before the first timepoint have no time distance to divide by and
                // are left out of the slope. They still count in the residual below, so a nonzero
                // reference point raises it.
                if (dt > 0)
                {
                    // Example: a point at dt 4 with x 8 gives a ratio of 2; the median of the
                    // ratios resists one outlying sample.
                    xs.Add(x / dt);
                    ys.Add(y / dt);
                }
            }

            // With no point after the first timepoint the line is flat with zero residual, which
            // is the case for an empty series.
            if (xs.Count == 0)
            {
                return new TimeRegionDriftLine(0, 0, 0);
            }

            var slopeX = Median(xs);
            var slopeY = Median(ys);
            var residual = 0.0;
            foreach (var (timepoint, x, y) in series)
            {
                var dt = timepoint - firstTimepoint;
                var rx = x - (slopeX * dt);
                var ry = y - (slopeY * dt);
                residual += (rx * rx) + (ry * ry);
            }

            // The residual is the root mean square distance from the line in pixels, averaged over
            // every point in the series, including those skipped above.
            return new TimeRegionDriftLine(slopeX, slopeY, Math.Sqrt(residual / series.Count));
        }

        internal static double Median(List<double> values)
        {
            // Sorts the caller's list in place; the lists passed in here are local to FitLine.
            values.Sort();
            var mid = values.Count / 2;
            // For an even count the two middle values are averaged, so [1, 2, 3, 10] gives 2.5. An
            // empty list would throw, and FitLine never passes one.
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2.0;
        }

        /// <summary>Copyable dump of one field's drift, for checking the
        /// reference match and the correction per timepoint.</summary>
        public object Describe()
        {
            var samples = new List<object>(this.Samples.Count);
            foreach (var sample in this.Samples)
            {
                samples.Add(new
                {
                    sample.Timepoint,
                    sample.Dx,
                    sample.Dy,
                    sample.Found,
                    sample.Regions,
                    sample.Detections,
                    sample.ReferenceMatches,
                    sample.UsableMatches,
                    sample.Status,
                    sample.RegistrationResponse,
                });
            }

            var found = new Dictionary<string, int>();
            foreach (var pair in this.FoundByRegion)
            {
                found[pair.Key.ToString(CultureInfo.InvariantCulture)] = pair.Value;
            }

            var lines = new Dictionary<string, object>();
            foreach (var pair in this.objectLines)
            {
                lines[pair.Key.ToString(CultureInfo.InvariantCulture)] = new
                {
                    SlopeX = pair.Value.SlopeX,
                    SlopeY = pair.Value.SlopeY,
                    ResidualPixels = pair.Value.ResidualPixels,
                };
            }

            return new
            {
                WellLabel = this.WellLabel,
                Fov = this.Fov,
                WellDriftReliable = this.WellDriftReliable,
                Reliable = this.WellDriftReliable ? "accepted" : "insufficient reliable samples; no well correction applied",
                Rule = "Per well prefers whole-field phase correlation with response >= 0.5. Otherwise at least half of T1 object matches must be re-found. At least half of later readable samples must qualify. A single reference object can qualify. Rejected samples do not update the matching position.",
                Samples = samples,
                WellLine = new { SlopeX = this.WellLine.SlopeX, SlopeY = this.WellLine.SlopeY, ResidualPixels = this.WellLine.ResidualPixels },
                ObjectsFound = found,
                ObjectLines = lines,
            };
        }
    }
}
