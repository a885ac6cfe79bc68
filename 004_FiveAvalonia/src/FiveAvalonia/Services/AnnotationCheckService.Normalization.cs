using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DORNEVIA;
using FIVE;
using FIVE.ImageCheck;
using FIVE.RaftCal.Primitives;
using FIVE.VelveRia;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Shared text rules, render helpers and the annotation write-back used by the other parts of the
/// service.
/// </summary>
public sealed partial class AnnotationCheckService
{
    private const int MinCropSize = 16;
    private const int MaxCropSize = 2048;

    /// <summary>Columns of a pick-plate list, in the order BuildPickPlateRaft fills a line.</summary>
    private static readonly string[] PickPlateHeaders =
    {
        "PlateIndex", "RaftID", "mlQuad", "mlClassLayout", "PredictedClass", "Probability", "Rank",
        "Status", "PlateID", "Well Label", "FOV", "PickSubPlate", "ModelName", "Note"
    };

    private readonly ImageQueue _renderQueue = new();
    private readonly object _calibrationCacheLock = new();
    private readonly Dictionary<string, CachedCalibrationSnapshot> _calibrationCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Trimmed annotation text; null gives "".</summary>
    internal static string NormalizeAnnotation(string? annotation) => annotation?.Trim() ?? "";

    /// <summary>Trimmed note on one line (line breaks and tabs become spaces, as the report is tab separated).</summary>
    internal static string NormalizeNote(string? note)
        => (note ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();

    /// <summary>Well label without spaces, upper case: "a - 1" gives "A-1".</summary>
    internal static string NormalizeWellKey(string? wellLabel)
        => new string((wellLabel ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>A one-based FOV number of at least 1 ("3", " 3 ").</summary>
    internal static bool TryParseFovOneBased(string? fov, out int oneBased)
        => int.TryParse(fov?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out oneBased) && oneBased >= 1;

    /// <summary>Zero or below gives the default crop size; other sizes are kept within 16..2048 pixels.</summary>
    internal static int NormalizeCropSize(int cropSize)
        => cropSize <= 0 ? DefaultCropSize : Math.Clamp(cropSize, MinCropSize, MaxCropSize);

    /// <summary>
    /// A sort key that depends only on the seed and the given parts, so the same seed shuffles the
    /// same records into the same order on every call and machine.
    /// </summary>
    internal static ulong StableRandomKey(int seed, params string?[] parts)
    {
        var text = seed.ToString(CultureInfo.InvariantCulture) + "\u001f" + string.Join("\u001f", parts.Select(p => p ?? ""));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return BitConverter.ToUInt64(hash, 0);
    }

    /// <summary>Keeps the first <paramref name="maxPerWell"/> items of each plate and well in the given order; 0 keeps all.</summary>
    internal static IEnumerable<T> ApplyMaxPerWell<T>(IEnumerable<T> ordered, int maxPerWell, Func<T, string?> plate, Func<T, string?> well)
    {
        if (maxPerWell <= 0)
        {
            foreach (T item in ordered)
                yield return item;
            yield break;
        }
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (T item in ordered)
        {
            string key = (plate(item) ?? "") + "|" + NormalizeWellKey(well(item));
            counts.TryGetValue(key, out int count);
            if (count >= maxPerWell)
                continue;
            counts[key] = count + 1;
            yield return item;
        }
    }

    /// <summary>Text made safe as one file name: invalid characters become '_'; blank gives "_".</summary>
    internal static string SanitizeFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        string safe = new string((name ?? "").Select(c => invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "_" : safe;
    }

    /// <summary>An annotation as a folder name; a blank annotation goes to "Unlabeled".</summary>
    internal static string SanitizePathPart(string? part)
    {
        string safe = SanitizeFileName(part).Trim('.', ' ');
        return safe.Length == 0 || safe == "_" ? "Unlabeled" : safe;
    }

    /// <summary>Legacy free text: every word must occur in the plate, well, FOV, raft, object, class, model or note.</summary>
    internal static bool MatchesSearch(INCELL_Folder folder, RaftInfoS raft, string searchText)
    {
        string haystack = string.Join(" ", folder?.PlateID, raft.PlateID, raft.WellLabel, "FOV" + raft.FOV, raft.RaftID,
            raft.ObjectID, raft.ClassLabel, raft.ModelName, raft.Note);
        return searchText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(word => haystack.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    private static int CountPickedPoints(ImageCheck_PointList pointList)
        => pointList.Points.Count(IsPicked);

    private static byte[] Encode(Mat image, string extension)
    {
        Cv2.ImEncode(extension, image, out byte[] bytes);
        return bytes;
    }

    /// <summary>The crop as a BGR (or gray) buffer the previews can show without decoding.</summary>
    private static ImageBuffer CreatePreviewBuffer(Mat image)
    {
        using Mat bgr = image.Channels() switch
        {
            1 => image.CvtColor(ColorConversionCodes.GRAY2BGR),
            4 => image.CvtColor(ColorConversionCodes.BGRA2BGR),
            _ => image.Clone()
        };
        using Mat eightBit = new();
        if (bgr.Depth() == MatType.CV_8U)
            bgr.CopyTo(eightBit);
        else
            bgr.ConvertTo(eightBit, MatType.CV_8UC3, bgr.Depth() == MatType.CV_16U ? 1.0 / 256 : 1.0);
        int stride = eightBit.Width * 3;
        var pixels = new byte[stride * eightBit.Height];
        for (int y = 0; y < eightBit.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(eightBit.Ptr(y), pixels, y * stride, stride);
        return new ImageBuffer(pixels, eightBit.Width, eightBit.Height, stride, ImagePixelFormat.Bgr888);
    }

    /// <summary>A dark square naming the annotation and why its crop could not be rendered.</summary>
    private static Mat CreatePlaceholder(int cropSize, string? annotation, string? message)
    {
        cropSize = NormalizeCropSize(cropSize);
        var placeholder = new Mat(cropSize, cropSize, MatType.CV_8UC3, new Scalar(40, 40, 40));
        double scale = Math.Max(0.3, cropSize / 256.0);
        int y = (int)(18 * scale) + 4;
        foreach (string line in new[] { annotation ?? "", message ?? "" }.Where(l => l.Length > 0))
        {
            Cv2.PutText(placeholder, line.Length > 24 ? line[..24] : line, new OpenCvSharp.Point(4, y),
                HersheyFonts.HersheySimplex, scale * 0.5, new Scalar(0, 200, 255), 1, LineTypes.AntiAlias);
            y += (int)(22 * scale);
        }
        return placeholder;
    }

    private static bool TryApplyAnnotationChange(AnnotationCheckRecord record, string annotation, string note, out XDCE_ImageGroup? changedGroup)
        => TryApplyAnnotationChange(
            new AnnotationCheckSourceRecord(record.Folder, record.Raft, record.OriginalAnnotation, record.ModelName, record.Note, record.IsPicked),
            annotation, note, out changedGroup);

    private static bool TryApplyAnnotationChange(AnnotationCheckSourceRecord source, string annotation, string note, out XDCE_ImageGroup? changedGroup)
        => TryApplyAnnotationEdit(source, annotation, note, source.Raft.Scope, annotationChanged: true, scopeChanged: false, out changedGroup);

    private static bool TryApplyAnnotationEdit(AnnotationCheckRecord record, string annotation, string note, ImageCheckScope scope,
        bool annotationChanged, bool scopeChanged, out XDCE_ImageGroup? changedGroup)
        => TryApplyAnnotationEdit(
            new AnnotationCheckSourceRecord(record.Folder, record.Raft, record.OriginalAnnotation, record.ModelName, record.Note, record.IsPicked),
            annotation, note, scope, annotationChanged, scopeChanged, out changedGroup);

    /// <summary>
    /// Writes an edited label and/or scope back onto the raft's ImageCheck point in memory: the
    /// annotation the record was read from (same model name and original value) is updated and
    /// marked as a manual override; when it is gone, a new manual annotation is added. The well
    /// whose point list changed is returned so the caller can save it.
    /// </summary>
    private static bool TryApplyAnnotationEdit(AnnotationCheckSourceRecord source, string annotation, string note, ImageCheckScope scope,
        bool annotationChanged, bool scopeChanged, out XDCE_ImageGroup? changedGroup)
    {
        changedGroup = null;
        if (!TryResolveExistingPoint(source, out ImageCheck_Point? point, out XDCE_ImageGroup? well) || point is null)
            return false;

        point.Annotations ??= new List<ImageCheck_Annotation>();
        string original = NormalizeAnnotation(source.OriginalAnnotation);
        ImageCheck_Annotation? target = point.Annotations.FirstOrDefault(a => a != null
            && string.Equals(a.Name ?? "", source.ModelName ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeAnnotation(a.Value?.ToString()), original, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            target = new ImageCheck_Annotation { Name = "Manual", Origin = AnnotationOrigin.ManualNew, Scope = scope, Score = float.NaN };
            point.Annotations.Add(target);
        }
        if (annotationChanged)
        {
            target.Value = annotation;
            if (target.Origin != AnnotationOrigin.ManualNew)
                target.Origin = AnnotationOrigin.ManualOverride;
            target.Note = note;
        }
        if (scopeChanged)
            target.Scope = scope;
        changedGroup = well;
        return true;
    }
}
