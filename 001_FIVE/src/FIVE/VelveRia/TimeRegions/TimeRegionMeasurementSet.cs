namespace FIVE.VelveRia.TimeRegions;

public sealed class TimeRegionChannel {
  public int WavelengthIndex { get; init; }
  public string Suffix { get; init; } = "";
  /// <summary>
  /// Defaults to the ushort maximum, which is full scale for the 16-bit pixels.
  /// </summary>
  public int SaturationLevel { get; set; } = 65535;
  public string SaturationSource { get; set; } = "";
}

public sealed class TimeRegionRow {
  public TimeRegion Region { get; init; }
  public int Timepoint { get; init; }
  public double? ElapsedSeconds { get; set; }
  public int AreaPixels { get; set; }
  public double CenterX { get; set; }
  public double CenterY { get; set; }
  public double MajorRadiusPixels { get; set; }
  public double MinorRadiusPixels { get; set; }
  /// <summary>
  /// The radius of a circle with the same area; 0 when AreaPixels is 0.
  /// </summary>
  public double EquivalentRadiusPixels => Math.Sqrt(AreaPixels / Math.PI);
  /// <summary>
  /// Null when the major radius is 0 or less, which avoids a division by zero.
  /// </summary>
  public double? AxisRatio => MajorRadiusPixels > 0
    ? MinorRadiusPixels / MajorRadiusPixels : null;
  /// <summary>Orientation of the fitted ellipse's major axis, degrees in (-90, 90], image
  /// coordinates (y points down the image). Null when the fit cannot define one: a circular
  /// cell has no preferred axis.</summary>
  public double? OrientationDegrees { get; set; }
  /// <summary>
  /// The drift applied to this row, in pixels.
  /// </summary>
  public double DriftX { get; set; }
  public double DriftY { get; set; }
  public System.Nullable<TimeRegionIntensity>[] Channels { get; init; }
      = Array.Empty<TimeRegionIntensity?>();
  /// <summary>Per-channel intensity in the collar around the region, when the run measures one.</summary>
  public System.Nullable<TimeRegionIntensity>[] CollarChannels { get; init; }
      = Array.Empty<TimeRegionIntensity?>();
  /// <summary>Image name each channel was measured from: which well, field and plane.</summary>
  public string[] ImageNames { get; init; }
      = Array.Empty<string>();
  /// <summary>Pixels in the collar after holes, cells and other regions are removed.</summary>
  public int CollarAreaPixels { get; set; }
  /// <summary>Collar centroid in image coordinates.</summary>
  public double CollarCenterX { get; set; }
  public double CollarCenterY { get; set; }
}

/// <summary>A finished run: one row per region per timepoint. Rows are in memory until spilled
/// to disk (see <see cref="TimeRegionRowStore"/>).</summary>
public sealed class TimeRegionMeasurementSet : IDisposable {
  /// <summary>The measured rows. In-memory sets return the list itself; spilled sets materialise
  /// (and cache) a copy — call <see cref="ReadRows"/> on bulk paths.</summary>
  public List<TimeRegionRow> Rows =>
    _rows ??= Store == null
      ? []
      : [.. Store.ReadRows()];

  /// <summary>Row count without materialising the disk spill.</summary>
  public int RowCount => _rows?.Count ?? Store?.Count ?? 0;

  internal TimeRegionRowStore Store { get; set; }
  private List<TimeRegionRow> _rows;

  /// <summary>Streams every row in order — from memory when not spilled.</summary>
  internal IEnumerable<TimeRegionRow> ReadRows()
    => _rows ?? Store?.ReadRows() ?? [];

  /// <summary>
  /// Disposes only the spill store; the in-memory rows need no cleanup.
  /// </summary>
  public void Dispose() => Store?.Dispose();
  public IReadOnlyList<TimeRegionChannel> Channels { get; init; }
      = Array.Empty<TimeRegionChannel>();
  /// <summary>Everything measured alongside the intensities.</summary>
  public TimeRegionMeasurementProfile Profile { get; } = new();
  public TimeRegionSizeLimits SizeLimits { get; set; } = new(null, null, false);
  public System.Collections.Generic.IReadOnlyList<string> Classes { get; set; }
      = System.Array.Empty<string>();
  public int UnreadableImages { get; set; }
  public IReadOnlyDictionary<string, TimeRegionFieldDrift> Drift { get; set; }
  public TimeRegionDriftOptions DriftOptions { get; set; }
  /// <summary>
  /// The collar size as a percent.
  /// </summary>
  public double CollarPercent { get; init; }
}
