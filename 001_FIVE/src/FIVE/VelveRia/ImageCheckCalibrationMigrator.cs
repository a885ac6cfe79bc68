/*
 * Rescales the Plate_Xum and Plate_Yum micron coordinates in a folder's top-level
 * ImageCheckList*.XML files from an old pixel size to a new one. Migrate first builds image
 * origins from the folder metadata, keyed by well label and FOV. CollectPoints then turns each
 * point into a pixel offset from its origin under the old calibration and back into microns under
 * the new one. A file is rewritten only when at least 90% of its points sit on whole old pixels,
 * and a backup named after the old pixel width is copied first. The run stops at the first
 * unreadable or misaligned file and returns the counts reached so far with a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Rewrites micron coordinates in ImageCheckList XML files after the
/// micron-per-pixel calibration has changed.  Files whose points do not
/// consistently sit on the old pixel grid are left untouched.
/// </summary>
public static class ImageCheckCalibrationMigrator
{
    public static ImageCheckCalibrationMigrationResult Migrate(
        string folderPath,
        ImageFolderMetadata metadata,
        double oldPixelWidthUm,
        double oldPixelHeightUm,
        double newPixelWidthUm,
        double newPixelHeightUm)
    {
        // Returns zero counts and no warning if the folder is missing, if any size is not
        // positive, or if both dimensions are unchanged within a relative tolerance of 1e-6.
        if (!Directory.Exists(folderPath) ||
            oldPixelWidthUm <= 0.0 || oldPixelHeightUm <= 0.0 ||
            newPixelWidthUm <= 0.0 || newPixelHeightUm <= 0.0 ||
            (NearlyEqual(oldPixelWidthUm, newPixelWidthUm) &&
             NearlyEqual(oldPixelHeightUm, newPixelHeightUm)))
            return new ImageCheckCalibrationMigrationResult();

        var origins = BuildOrigins(metadata, folderPath);
        int files = 0;
        int points = 0;

        foreach (string path in Directory.EnumerateFiles(folderPath, "ImageCheckList*.XML", SearchOption.TopDirectoryOnly))
        {
            // Backups from earlier runs also match the ImageCheckList pattern, so they are skipped
            // here rather than migrated again.
            if (Path.GetFileNameWithoutExtension(path).Contains(".pre-calibration-", StringComparison.OrdinalIgnoreCase)) continue;
            XDocument document;
            try { document = XDocument.Load(path, LoadOptions.PreserveWhitespace); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                // The whole run stops instead of skipping this file, and files already saved in
                // this loop stay migrated and counted.
                return new ImageCheckCalibrationMigrationResult
                {
                    FilesUpdated = files,
                    PointsUpdated = points,
                    Warning = "Could not read annotation file " + Path.GetFileName(path) + "; its micron coordinates were not migrated."
                };
            }

            List<PendingPoint> pending = CollectPoints(document, origins, oldPixelWidthUm, oldPixelHeightUm, newPixelWidthUm, newPixelHeightUm);
            if (pending.Count == 0) continue; // unrelated XML

            int oldAligned = 0;
            for (int i = 0; i < pending.Count; i++) if (pending[i].OldGridAligned) oldAligned++;
            // The threshold rounds up: with 9 points, ceil(8.1) = 9, so every point must align;
            // with 10 points, 9 are enough.
            if (oldAligned < Math.Ceiling(pending.Count * 0.90))
            {
                return new ImageCheckCalibrationMigrationResult
                {
                    FilesUpdated = files,
                    PointsUpdated = points,
                    Warning = Path.GetFileName(path) +
                              " does not consistently use the old JSON pixel calibration. Its micron coordinates were left unchanged."
                };
            }

            string backup = BuildBackupPath(path, oldPixelWidthUm);
            // An existing backup is kept, so a later run cannot replace the untouched copy with
            // already migrated content.
            if (!File.Exists(backup))
                File.Copy(path, backup);

            for (int i = 0; i < pending.Count; i++)
            {
                PendingPoint p = pending[i];
                // The "R" format with the invariant culture writes text that parses back to the
                // same double.
                p.PlateXElement.Value = p.NewPlateX.ToString("R", CultureInfo.InvariantCulture);
                p.PlateYElement.Value = p.NewPlateY.ToString("R", CultureInfo.InvariantCulture);
            }
            document.Save(path, SaveOptions.DisableFormatting);
            files++;
            points += pending.Count;
        }
        return new ImageCheckCalibrationMigrationResult { FilesUpdated = files, PointsUpdated = points };
    }

    private sealed record ImageOrigin(double XUm, double YUm);
    private sealed record PendingPoint(XElement PlateXElement, XElement PlateYElement,
                                       double NewPlateX, double NewPlateY, bool OldGridAligned);

    private static Dictionary<string, ImageOrigin> BuildOrigins(ImageFolderMetadata metadata, string folderPath)
    {
        // If a plate position is missing, it becomes 0, which makes that image's origin the plate
        // zero point.
        var assignments = metadata.BuildAssignments(folderPath, 1, metadata.FilenamePattern.DefaultWellLabel);
        var origins = new Dictionary<string, ImageOrigin>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < assignments.Count; i++)
        {
            ImageFolderImageAssignment a = assignments[i];
            // When two assignments share a key, the later one overwrites the earlier one.
            origins[Key(a.WellLabel, a.Fov)] = new ImageOrigin(a.PlateXUm ?? 0.0, a.PlateYUm ?? 0.0);
        }
        return origins;
    }

    private static List<PendingPoint> CollectPoints(
        XDocument document,
        IReadOnlyDictionary<string, ImageOrigin> origins,
        double oldPixelWidthUm,
        double oldPixelHeightUm,
        double newPixelWidthUm,
        double newPixelHeightUm)
    {
        var result = new List<PendingPoint>();
        // Points are found at any depth and matched by local name without regard to case, so
        // namespaces do not matter.
        foreach (XElement point in document.Descendants())
        {
            if (!point.Name.LocalName.Equals("ImageCheck_Point", StringComparison.OrdinalIgnoreCase)) continue;
            XElement plateX = Child(point, "Plate_Xum");
            XElement plateY = Child(point, "Plate_Yum");
            // A point with a missing or unparseable coordinate is neither rewritten nor counted
            // toward the 90% rule.
            if (plateX == null || plateY == null ||
                !TryParse(plateX.Value, out double oldX) ||
                !TryParse(plateY.Value, out double oldY)) continue;

            // Missing row, column and FOV default to A, 1 and 0, giving a key such as "A - 1|0".
            // It finds an origin only if the metadata well labels use the same row - column form.
            string row = Child(point, "Well_Row")?.Value ?? "A";
            string col = Child(point, "Well_Col")?.Value ?? "1";
            int fov = TryParse(Child(point, "FOV")?.Value, out double parsedFov) ? (int)Math.Round(parsedFov) : 0;
            origins.TryGetValue(Key(row.Trim() + " - " + col.Trim(), fov), out ImageOrigin origin);
            // With no matching origin, coordinates are treated as relative to zero.
            origin ??= new ImageOrigin(0.0, 0.0);

            double relativeX = oldX - origin.XUm;
            double relativeY = oldY - origin.YUm;
            // Example: old width 0.5, new width 0.65, origin X 100 and Plate_Xum 110 give a
            // relative 10, which is 20 pixels and aligned, so the new X is 100 + 20 × 0.65 = 113.
            double columnPixels = relativeX / oldPixelWidthUm;
            double rowPixels = relativeY / oldPixelHeightUm;
            // Points that are not aligned are still converted; the flag only feeds the file-level
            // threshold in Migrate.
            bool gridAligned = GridAligned(columnPixels) && GridAligned(rowPixels);
            result.Add(new PendingPoint(plateX, plateY,
                                        origin.XUm + (columnPixels * newPixelWidthUm),
                                        origin.YUm + (rowPixels * newPixelHeightUm),
                                        gridAligned));
        }
        return result;
    }

    private static XElement Child(XElement parent, string localName)
    {
        foreach (XElement child in parent.Elements())
            if (child.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
                return child;
        return null;
    }

    private static bool TryParse(string value, out double parsed) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);

    /// <summary>
    /// Allows 0.001 pixel of rounding error; NaN or infinity counts as misaligned.
    /// </summary>
    private static bool GridAligned(double coordinate) =>
        double.IsFinite(coordinate) && Math.Abs(coordinate - Math.Round(coordinate)) < 0.001;

    /// <summary>
    /// Uses relative tolerance: 0.5 and 0.5000004 differ by 4e-7, which is no more than 5e-7, so
    /// they count as equal.
    /// </summary>
    private static bool NearlyEqual(double left, double right) =>
        Math.Abs(left - right) <= Math.Max(Math.Abs(left), Math.Abs(right)) * 1e-6;

    /// <summary>
    /// A null label becomes empty, and trimming makes stray spaces in metadata or XML irrelevant.
    /// </summary>
    private static string Key(string wellLabel, int fov) =>
        (wellLabel ?? "").Trim() + "|" + fov.ToString(CultureInfo.InvariantCulture);

    private static string BuildBackupPath(string path, double oldPixelWidthUm)
    {
        string directory = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // Writes up to ten decimals with a dot separator, so an old width of 0.5 turns
        // ImageCheckList1.XML into ImageCheckList1.pre-calibration-0.5.XML.
        string oldToken = oldPixelWidthUm.ToString("0.##########", CultureInfo.InvariantCulture);
        return Path.Combine(directory, name + ".pre-calibration-" + oldToken + extension);
    }
}

public sealed class ImageFolderMetadataCreationAnswers
{
    /// <summary>
    /// String answers and arrays start empty rather than null, while the numeric answers are
    /// nullable.
    /// </summary>
    public string PlateId { get; set; } = "";
    public string DefaultWellLabel { get; set; } = "";
    public string FileRole { get; set; } = "";
    public int? FovStart { get; set; }
    public double? PixelWidthUm { get; set; }
    public double? PixelHeightUm { get; set; }
    public string[] WavelengthLabels { get; set; } = Array.Empty<string>();
    public ImageFolderFileOverride[] Files { get; set; } = Array.Empty<ImageFolderFileOverride>();
}

public sealed record ImageFolderMetadataEvidence(string Key, string Value, string Source, string Confidence);
/// <summary>
/// Required defaults to true when not given.
/// </summary>
public sealed record ImageFolderMetadataQuestion(
    string Key, string Prompt, string CurrentValue, string SuggestedValue,
    IReadOnlyList<string> Options, string Reason, bool Required = true);
