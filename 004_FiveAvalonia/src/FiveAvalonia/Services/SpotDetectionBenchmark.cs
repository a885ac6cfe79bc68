/*
 * Looks up reference precision, recall and F1 scores for the raw spot detector from a table
 * embedded in the assembly. The table is parsed once into SpotBenchmarkMetrics records, which
 * derive their scores and display text from the stored counts. Find first rejects any setting
 * outside the evaluated conditions. It then works out the fine and broad radii and the threshold
 * scale the way the detector does, and returns the first table row whose group, radii and scale
 * all match.
 */
using System.Globalization;
using DORNEVIA.Seg;
using ImagingSpotOrganelle = DORNEVIA.Seg.SpotOrganelle;

namespace FiveAvalonia.Services;

// The table is embedded so a published copy reports the same reference scores as a source build.
public sealed record SpotBenchmarkMetrics(
    string Group, int Crops, int FineRadius, int BroadRadius, double ThresholdScale,
    int TruePositives, int FalsePositives, int FalseNegatives)
{
    // The evaluation reference is annotated FIW152 raw seeds.
    public string Dataset => "FIW152";
    /// <summary>
    /// If TruePositives and FalsePositives are both zero, this is 0/0.0, which yields NaN rather
    /// than throwing. For example, TP 80 and FP 20 give 0.800.
    /// </summary>
    public double Precision => TruePositives / (double)(TruePositives + FalsePositives);
    /// <summary>
    /// With TP 80 and FN 40, recall is 80/120 = 0.667.
    /// </summary>
    public double Recall => TruePositives / (double)(TruePositives + FalseNegatives);
    /// <summary>
    /// This is the same as 2PR/(P+R) but needs no intermediate ratios: TP 80, FP 20, FN 40 gives
    /// 160/220 = 0.727.
    /// </summary>
    public double F1 => (2.0 * TruePositives) / (2 * TruePositives + FalsePositives + FalseNegatives);
    public string ScoreText => string.Create(CultureInfo.InvariantCulture,
        $"P {Precision:0.000} | R {Recall:0.000} | F1 {F1:0.000}");
    public string ReferenceText => $"FIW152 {Group} raw seeds ({Crops} crops)";
}

internal static class SpotDetectionBenchmark
{
    internal const string Notice =
        "FIW152 raw-seed reference scores, before outline refinement: P = precision, R = recall. " +
        "These are not scores for the recovered outlines or the Mito mask method. " +
        "These scores describe annotated benchmark crops, not the current plate. Puncta references use lysosomes. " +
        "Scores require the tested background/factor, Bin 1, area 2-3200 and Dense on; other settings have no matching reference.";

    /// <summary>
    /// Returns null either when a fixed condition fails or when no table row has the resolved
    /// group, radii and scale.
    /// </summary>
    internal static SpotBenchmarkMetrics? Find(CropImageSettings settings, ChannelThreshold row, double pixelWidthUm)
    {
        // Every condition the evaluation held fixed must hold.
        if (!row.RawCountMode
            || row.Organelle == ImagingSpotOrganelle.Mitochondria
            || !row.DenseSpots
            || pixelWidthUm <= 0.0 || double.IsNaN(pixelWidthUm) || double.IsInfinity(pixelWidthUm)
            || settings.ResolveSpotBinFactor() != 1
            || settings.ResolveSpotMinArea(row.MinArea) != 2
            || (row.MaxArea > 0 ? row.MaxArea : settings.Spot_Max_Area) != 3200)
            return null;

        // The bin factor is passed as 1 because only Bin 1 passes the checks above.
        var preset = RawSpotDetection.ResolvePreset(pixelWidthUm, 1, row.Organelle, row.RawThresholdScale);
        int fine = preset.FineRadius;
        int broad = preset.BroadRadius;
        // A measured custom background half-size replaces the preset's value, as in
        // the detector, and selects the custom row the evaluation scored.
        if (RawSpotDetection.TryGetBackgroundRadii(row.ThresholdRaw, out int customFine, out int customBroad))
        {
            fine = customFine;
            broad = customBroad;
        }

        string group = (row.Organelle == ImagingSpotOrganelle.Mitochondria ? "Mito" : "Lyso")
            + (preset.HighResolution ? " 40x" : " 20x");
        foreach (var metric in Scores)
        {
            // ThresholdScale is a user setting; compare it with tolerance so a value
            // shipped or stored through a text round trip cannot miss by a rounding bit.
            if (metric.Group == group
                && metric.FineRadius == fine && metric.BroadRadius == broad
                && Math.Abs(metric.ThresholdScale - preset.ThresholdScale) < 1e-9)
                return metric;
        }
        return null;
    }

    /// <summary>
    /// The table is read during type initialization, so a missing resource or a malformed row
    /// throws when the class is first used, not at each lookup.
    /// </summary>
    private static readonly IReadOnlyList<SpotBenchmarkMetrics> Scores = Load();

    private static IReadOnlyList<SpotBenchmarkMetrics> Load()
    {
        using var stream = typeof(SpotDetectionBenchmark).Assembly.GetManifestResourceStream(
            "FiveAvalonia.FIW152SpotBenchmark.csv")
            ?? throw new InvalidOperationException("Missing FIW152 spot benchmark resource.");
        using var reader = new StreamReader(stream);
        // Skips the header row.
        reader.ReadLine();
        var rows = new List<SpotBenchmarkMetrics>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Split on bare commas with no quoting, so no field may contain a comma. The field
            // order is Group, Crops, FineRadius, BroadRadius, ThresholdScale, TruePositives,
            // FalsePositives, FalseNegatives.
            var fields = line.Split(',');
            // Invariant culture makes the numbers parse the same way in every locale.
            int Number(int index) => int.Parse(fields[index], CultureInfo.InvariantCulture);
            rows.Add(new SpotBenchmarkMetrics(
                fields[0], Number(1), Number(2), Number(3),
                double.Parse(fields[4], CultureInfo.InvariantCulture),
                Number(5), Number(6), Number(7)));
        }
        return rows;
    }
}
