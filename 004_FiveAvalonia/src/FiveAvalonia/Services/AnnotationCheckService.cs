/*
 * Builds a plain-text annotation report for the wells of plate folders, and loads annotation
 * records for display. For each folder, the wells are sorted by name and matched to image-check
 * point files in that folder by file name. Each well is then summarized in parallel into its own
 * array slot, so the report keeps the sorted order. A point list already loaded on a well is used
 * before any file on disk, and a list read from disk is assigned back to the well. Load passes
 * querying and rendering to Query and RenderRecords, then counts the records whose status is OK.
 */
using FIVE.ImageCheck;
using FIVE.VelveRia;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
#pragma warning disable CA1416

namespace FiveAvalonia.Services
{
    public sealed partial class AnnotationCheckService
    {
        private const int DefaultCropSize = 128;
        private const int ParallelClassificationThreshold = 128;
        private const string PickedAnnotationValue = "picked";
        private const string PickedAnnotationName = "Pick Plate";

        /// <summary>
        /// Each well adds a header, its summary lines indented by two spaces, and a blank
        /// separator; a tally line closes the report.
        /// </summary>
        public string BuildAnnotationReport(IEnumerable<INCELL_Folder> folders)
        {
            List<string> lines = [];
            int withAnnotations = 0;
            int totalWells = 0;

            // A folder is skipped if it is null, or if its XDCE group or that group's Wells is
            // null.
            foreach (INCELL_Folder folder in folders.Where(f => f is not null && ((XDCE_ImageGroup)f.XDCE)?.Wells != null))
            {
                IReadOnlyDictionary<string, string> annotationFiles = FindImageCheckFilesByWell(folder);
                // The sort ignores case, so "a02" and "A01" sort as if both were upper case.
                XDCE_ImageGroup[] orderedWells = ((XDCE_ImageGroup)folder.XDCE).Wells.Values
                    .OrderBy(w => w.NameAtLevel, StringComparer.OrdinalIgnoreCase)
                    .ToArray()!;
                AnnotationReportWell[] reportWells = BuildAnnotationReportWells(folder, orderedWells, annotationFiles);
                totalWells += reportWells.Length;

                withAnnotations += reportWells.Count(w => w.HasAnnotations);
                foreach (AnnotationReportWell reportWell in reportWells)
                {
                    lines.Add(reportWell.Header);
                    foreach (string annotationLine in reportWell.Lines)
                        lines.Add("  " + annotationLine);
                    lines.Add("");
                }
            }

            // Drops the blank line left after the last well, so exactly one blank line comes
            // before the tally.
            if (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.Last()))
                lines.RemoveAt(lines.Count - 1);

            // With no wells at all, the report is an empty string.
            if (totalWells > 0)
            {
                if (lines.Count > 0)
                    lines.Add("");
                lines.Add($"{withAnnotations}/{totalWells} wells have annotations.");
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static AnnotationReportWell[] BuildAnnotationReportWells(
            INCELL_Folder folder,
            IReadOnlyList<XDCE_ImageGroup> orderedWells,
            IReadOnlyDictionary<string, string> annotationFiles)
        {
            AnnotationReportWell[] reportWells = new AnnotationReportWell[orderedWells.Count];
            if (orderedWells.Count == 0)
                return reportWells;

            // Worker count is at least 2 and at most 8. For example, a recommendation of 12 gives
            // 8, and a recommendation of 0 gives 2.
            ParallelOptions parallelOptions = new()
            {
                MaxDegreeOfParallelism = Math.Clamp(Math.Max(2, CoreImageLoader.CpuBudget.RecommendedBackgroundWorkers), 1, 8)
            };

            // Each iteration writes only reportWells[index], so the array needs no lock and its
            // order matches orderedWells.
            Parallel.For(0, orderedWells.Count, parallelOptions, index =>
            {
                XDCE_ImageGroup well = orderedWells[index];
                ImageCheck_PointList? pointList = GetReportPointList(well, annotationFiles);
                // The fallback text is used only when no list exists; a list with no points shows
                // its Overview instead.
                string fallbackInfo = pointList is null ? "!No Annotations" : pointList.Overview;
                reportWells[index] = new AnnotationReportWell(
                    $"{folder.PlateID}.{well.NameAtLevel}",
                    FormatWellAnnotationSummary(pointList, fallbackInfo).ToArray(),
                    pointList is not null);
            });

            return reportWells;
        }

        private static ImageCheck_PointList? GetReportPointList(XDCE_ImageGroup well, IReadOnlyDictionary<string, string> annotationFiles)
        {
            // A list already loaded on the well takes priority, so no file is read for that well.
            if (well.LoadedImageCheck_PointsList is ImageCheck_PointList loaded)
                return loaded;

            string well_name = well.NameAtLevel ?? "";
            // A well with a blank name, or with no matching file, is reported as having no
            // annotations.
            if (string.IsNullOrWhiteSpace(well_name) || !annotationFiles.TryGetValue(well_name, out string? annotationPath))
                return null;

            ImageCheck_PointList? pointList = ImageCheck_PointList.Load(annotationPath);
            // If loading fails and returns null, the well is left as it was.
            if (pointList is not null)
                well.ImageCheck_PointsList = pointList;

            return pointList;
        }
        private static IReadOnlyDictionary<string, string> FindImageCheckFilesByWell(INCELL_Folder folder)
        {
            // AdjustedPath is preferred over FullPath; if both are null or blank, no files are
            // searched.
            string folderPath = folder.AdjustedPath ?? folder.FullPath ?? "";
            if (string.IsNullOrWhiteSpace(folderPath))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Dictionary<string, string> annotationFiles = new(StringComparer.OrdinalIgnoreCase);
            // Searches the top folder only, matches a simple wildcard without regard to case,
            // skips entries it cannot access, and skips no attributes, so hidden files are
            // included.
            EnumerationOptions enumerationOptions = new()
            {
                AttributesToSkip = FileAttributes.None,
                BufferSize = 16 * 1024,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive,
                MatchType = MatchType.Simple,
                RecurseSubdirectories = false,
                ReturnSpecialDirectories = false
            };

            string pattern = ImageCheck_PointList.DefaultSaveName + "*." + ImageCheck_PointList.DefaultExtension;
            try
            {
                foreach (string file in Directory.EnumerateFiles(folderPath, pattern, enumerationOptions))
                {
                    // If two files give the same label (ignoring case), the one enumerated last
                    // wins.
                    if (TryGetImageCheckWellLabel(file, out string wellLabel))
                        annotationFiles[wellLabel] = file;
                }
            }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            return annotationFiles;
        }
        /// <summary>
        /// The stem must be the save-name prefix, then one space, then non-blank text. For example,
        /// "&lt;prefix&gt; B03 " gives "B03", while "&lt;prefix&gt;B03" is rejected.
        /// </summary>
        private static bool TryGetImageCheckWellLabel(string path, out string wellLabel)
        {
            wellLabel = "";
            string fileStem = Path.GetFileNameWithoutExtension(path);
            string saveNamePrefix = ImageCheck_PointList.DefaultSaveName;
            if (string.IsNullOrWhiteSpace(fileStem) || !fileStem.StartsWith(saveNamePrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // This guards the character read just after the prefix.
            if (fileStem.Length == saveNamePrefix.Length)
                return false;

            int afterPrefix = saveNamePrefix.Length;
            if (fileStem[afterPrefix] != ' ')
                return false;

            wellLabel = fileStem[(afterPrefix + 1)..].Trim();
            return !string.IsNullOrWhiteSpace(wellLabel);
        }

        private static IEnumerable<string> FormatWellAnnotationSummary(ImageCheck_PointList? pointList, string fallbackInfo)
        {
            // A null list or an empty list yields only the fallback line.
            if (pointList is null || pointList.Points.Count == 0)
            {
                yield return fallbackInfo;
                yield break;
            }

            int dotCount = pointList.DotCount;
            int circleCount = pointList.CircleCount;
            int crossCount = pointList.CrossCount;
            int pickedCount = CountPickedPoints(pointList);

            // "Found" always comes first; counts of zero are left out.
            List<string> parts = [$"Found: {pointList.Points.Count}"];
            if (dotCount > 0)
                parts.Add($"Cell: {dotCount}");
            if (circleCount > 0)
                parts.Add($"Circle: {circleCount}");
            if (crossCount > 0)
                parts.Add($"X: {crossCount}");
            if (pickedCount > 0)
                parts.Add($"Picked: {pickedCount}");

            // Lines wrap greedily. A part joins the current line with ", " unless the result would
            // pass 60 characters. For example, a 55-character line plus "X: 3" needs 55+4+2=61, so
            // "X: 3" starts a new line. A single part longer than 60 still goes on a line of its
            // own.
            const int maxLineWidth = 60;
            StringBuilder currentLine = new();
            foreach (string part in parts)
            {
                if (currentLine.Length == 0)
                {
                    currentLine.Append(part);
                    continue;
                }

                if (currentLine.Length + part.Length + 2 > maxLineWidth)
                {
                    yield return currentLine.ToString();
                    currentLine.Clear();
                    currentLine.Append(part);
                    continue;
                }

                currentLine.Append(", ");
                currentLine.Append(part);
            }

            if (currentLine.Length > 0)
                yield return currentLine.ToString();

            // The detailed Summary is added only for lists of 20 points or fewer.
            if (pointList.Points.Count <= 20)
            {
                yield return "" + pointList.Summary;
            }
        }

        public AnnotationCheckLoadResult Load(
            IReadOnlyList<INCELL_Folder> folders,
            wvDisplayParams displayParams,
            int maxToLoad,
            int cropSize,
            int offset = 0,
            string searchText = "")
        {
            // The search text is passed as the filter's LegacySearchText, and offset is passed
            // through for paging.
            AnnotationCheckQueryResult query = Query(folders, maxToLoad, offset, new AnnotationFilter { LegacySearchText = searchText });
            IReadOnlyList<AnnotationCheckRecord> records = RenderRecords(query.Records, displayParams, cropSize);
            // "good" counts rendered records whose Status is "OK", ignoring case.
            int good = records.Count(r => string.Equals(r.Status, "OK", StringComparison.OrdinalIgnoreCase));
            return new AnnotationCheckLoadResult(records, query.Classes, query.Report, query.TotalFound, query.FilteredCount, query.Offset, good);
        }
    }
}
