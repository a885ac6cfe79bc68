using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DORNEVIA.Seg;

public static partial class Segmentation
{
    /// <summary>
    /// The cell-mask recipe written on each object row: the active channels' tokens joined by
    /// commas, the same spelling the run settings use for Cell_Mask_Channels.
    /// </summary>
    private static string CollapseAnnotationStrings(List<ChannelThreshold> channels) =>
        string.Join(",", (channels ?? new List<ChannelThreshold>())
            .Where(c => c != null && c.Wavelength > 0)
            .Select(c => c.ToToken()));

    /// <summary>Crops are classified only when both the model and its metadata file are present.</summary>
    private static bool IsClassificationAvailable(string? modelPath, string? metaPath) =>
        !string.IsNullOrWhiteSpace(modelPath) && !string.IsNullOrWhiteSpace(metaPath)
        && File.Exists(modelPath) && File.Exists(metaPath);
}
