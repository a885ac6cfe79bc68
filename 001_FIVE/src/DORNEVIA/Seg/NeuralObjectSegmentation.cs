using System.Globalization;
using VelveRia;

namespace DORNEVIA.Seg;

/// <summary>
/// Object segmentation by a neural detection model (ONNX, with its metadata manifest) in place of
/// thresholding: which settings turn it on, and how the settings' class list is read.
/// </summary>
public static partial class NeuralObjectSegmentation
{
    /// <summary>A model or its metadata is named, so the run is meant to use the neural engine.</summary>
    public static bool IsConfigured(CropImageSettings? settings) =>
        settings != null
        && (!string.IsNullOrWhiteSpace(settings.Seg_Object_Detection_Model)
            || !string.IsNullOrWhiteSpace(settings.Seg_Object_Detection_Metadata));

    /// <summary>Configured, and both the model and its metadata file exist.</summary>
    public static bool IsEnabled(CropImageSettings? settings) =>
        IsConfigured(settings)
        && File.Exists(settings!.Seg_Object_Detection_Model?.Trim() ?? "")
        && File.Exists(settings.Seg_Object_Detection_Metadata?.Trim() ?? "");

    /// <summary>Fixed input normalization: 0 ≤ black &lt; white ≤ 65535.</summary>
    public static bool IsValidFixedNormalization(int blackPoint, int whitePoint) =>
        blackPoint >= 0 && whitePoint <= ushort.MaxValue && whitePoint > blackPoint;

    /// <summary>
    /// The class ids to keep. Blank takes the manifest's selected classes, "all" (or an empty
    /// selection) keeps every class (empty result); otherwise a comma/semicolon list of class ids
    /// or class names from the manifest. An id or name the manifest does not have throws.
    /// </summary>
    public static IReadOnlyCollection<int> ParseIncludedClasses(string? classes, YoloOnnxRunner.Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var known = manifest.Output?.Classes ?? Array.Empty<YoloOnnxRunner.ClassSpec>();
        if (string.IsNullOrWhiteSpace(classes))
            return manifest.Postprocess?.SelectedClassIds ?? Array.Empty<int>();
        if (classes.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<int>();

        var ids = new SortedSet<int>();
        foreach (string raw in classes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            YoloOnnxRunner.ClassSpec? match = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                ? known.FirstOrDefault(c => c.Id == id)
                : known.FirstOrDefault(c => string.Equals(c.Name, raw, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new ArgumentException($"Class '{raw}' is not in the model metadata.", nameof(classes));
            ids.Add(match.Id);
        }
        return ids.ToArray();
    }
}
