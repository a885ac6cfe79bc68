/*
 * Picks a representative image for a segmentation settings preview and writes the preview PNGs
 * next to the settings JSON file. FindPreviewSource or FindAutomaticPreviewSource chooses an image
 * from a well. ChooseRepresentative then picks among previews already rendered for candidate
 * images. Write renders each tile, draws a legend and a scale bar on the synthetic tile, assembles
 * a four-tile contact sheet and saves every PNG through a temporary file. Each artifact path is
 * built from the settings path as its directory, then the base name, "_", the artifact name and
 * ".png". AllPreviewArtifactsExist and DeletePreviewIfPresent use that same naming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA.Seg;
using DORNEVIA;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Pairs a preview image with the segmentation result rendered for it.
/// </summary>
internal sealed record SegmentationSettingsPreviewChoice(XDCE_Image Image, SegmentationPreviewResult Preview);

/// <summary>
/// Pairs the chosen image with the well group it was found in.
/// </summary>
internal sealed record SegmentationAutomaticPreviewSource(XDCE_Image Image, XDCE_ImageGroup Well);

internal static class SegmentationSettingsPreviewArtifactService
{
    /// <summary>Fewer than this many representative spots is too few to be decisive.</summary>
    internal const int MinimumRepresentativeObjects = 3;

    /// <summary>
    /// Requests a wider search when there is no preview or when it has too few filtered objects: a
    /// count of 2 returns true and a count of 3 returns false.
    /// </summary>
    internal static bool ShouldSearchWell(SegmentationPreviewResult? preview)
        => preview == null || preview.FilteredObjectCount < MinimumRepresentativeObjects;

    /// <summary>
    /// Returns the lowest-FOV image at the given wavelength from the first well,
    /// in plate order, that holds a matching image.
    /// </summary>
    internal static SegmentationAutomaticPreviewSource? FindAutomaticPreviewSource(
        IReadOnlyDictionary<string, XDCE_ImageGroup> wells,
        int wavelength)
        => FindAutomaticPreviewSource(wells, wavelength, null);

    /// <summary>
    /// Walks wells in row-then-column label order and returns a source from the first well that has
    /// any image matching the wavelength and the optional predicate. Within that well, the lowest
    /// image by FOV, then time-series order, then file name wins. Later wells are never inspected,
    /// even if they hold a lower FOV.
    /// </summary>
    internal static SegmentationAutomaticPreviewSource? FindAutomaticPreviewSource(
        IReadOnlyDictionary<string, XDCE_ImageGroup> wells,
        int wavelength,
        Func<XDCE_Image, bool>? predicate)
    {
        // Returns null for a null or empty map.
        if (wells == null || wells.Count == 0)
            return null;

        // Copies the keys into a list so the result follows the sorted plate order rather than the
        // dictionary's enumeration order.
        var wellLabels = new List<string>(wells.Keys);
        wellLabels.Sort(CompareWellLabels);
        foreach (var wellLabel in wellLabels)
        {
            // Skips wells whose group or image list is null.
            if (!wells.TryGetValue(wellLabel, out var well) || well?.Images == null)
                continue;

            XDCE_Image? best = null;
            foreach (var image in well.Images)
            {
                // Skips null images, images at other wavelengths, and images the predicate
                // rejects.
                if (image == null || image.wavelength != wavelength || (predicate != null && !predicate(image)))
                    continue;
                // The strict less-than keeps the first-seen image when two compare equal.
                if (best == null || CompareAutomaticImages(image, best) < 0)
                    best = image;
            }
            // Stops at the first well with a match.
            if (best != null)
                return new SegmentationAutomaticPreviewSource(best, well);
        }
        return null;
    }

    /// <summary>
    /// Returns the preferred image when its well holds that exact instance.
    /// Otherwise falls back to the automatic representative.
    /// </summary>
    internal static SegmentationAutomaticPreviewSource? FindPreviewSource(
        IReadOnlyDictionary<string, XDCE_ImageGroup> wells,
        int wavelength,
        XDCE_Image? preferredImage)
    {
        // The preferred image is used only when its wavelength matches, its well label names an
        // entry in the map, and that well's image list holds this exact object. An equal but
        // separate instance does not count.
        if (wells != null && preferredImage != null && preferredImage.wavelength == wavelength &&
            !string.IsNullOrWhiteSpace(preferredImage.WellLabel) &&
            wells.TryGetValue(preferredImage.WellLabel, out var well) && well?.Images != null)
        {
            foreach (var candidate in well.Images)
            {
                if (ReferenceEquals(candidate, preferredImage))
                    return new SegmentationAutomaticPreviewSource(preferredImage, well);
            }
        }

        // The fallback ignores the preferred image completely and applies no predicate.
        return FindAutomaticPreviewSource(wells, wavelength);
    }

    /// <summary>
    /// Orders images by FOV, then by time-series order, then by file name using case-insensitive
    /// ordinal comparison.
    /// </summary>
    private static int CompareAutomaticImages(XDCE_Image left, XDCE_Image right)
    {
        int comparison = left.FOV.CompareTo(right.FOV);
        if (comparison != 0) return comparison;
        comparison = left.TimeSeriesOrder.CompareTo(right.TimeSeriesOrder);
        if (comparison != 0) return comparison;
        return string.Compare(left.FileName, right.FileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Orders canonical plate labels such as A1 before B2 by row, then column.
    /// Unexpected labels sort after coordinate labels.
    /// </summary>
    private static int CompareWellLabels(string? left, string? right)
    {
        // Coordinate labels sort before all other labels. "A10" sorts before "B2" because row A is
        // 1 and row B is 2. "A2" sorts before "A10" because the column 2 is less than 10, which
        // plain text order would reverse.
        var leftCoordinates = ParseWellLabel(left);
        var rightCoordinates = ParseWellLabel(right);
        if (leftCoordinates.IsCoordinate != rightCoordinates.IsCoordinate)
            return leftCoordinates.IsCoordinate ? -1 : 1;
        if (leftCoordinates.IsCoordinate)
        {
            int comparison = CompareWellRows(leftCoordinates.Row, rightCoordinates.Row);
            if (comparison != 0) return comparison;
            comparison = leftCoordinates.Column.CompareTo(rightCoordinates.Column);
            if (comparison != 0) return comparison;
        }
        // Breaks remaining ties, and orders non-coordinate labels, by case-insensitive ordinal
        // text.
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes whitespace and hyphens and upper-cases the label. The leading letters become the
    /// row, and the rest must parse as a positive integer column. "b-12" becomes ("B", 12, true).
    /// "A", "12", "A0" and "A1B" all give the non-coordinate result.
    /// </summary>
    private static (string Row, int Column, bool IsCoordinate) ParseWellLabel(string? wellLabel)
    {
        if (string.IsNullOrWhiteSpace(wellLabel)) return (string.Empty, 0, false);
        var compact = new System.Text.StringBuilder(wellLabel.Length);
        foreach (char ch in wellLabel)
        {
            if (!char.IsWhiteSpace(ch) && ch != '-') compact.Append(char.ToUpperInvariant(ch));
        }
        string label = compact.ToString();
        int letterEnd = 0;
        while (letterEnd < label.Length && char.IsLetter(label[letterEnd])) letterEnd++;
        // With no leading letters there is no row, and with nothing after the letters there is no
        // column.
        if (letterEnd == 0 || letterEnd == label.Length) return (string.Empty, 0, false);
        string row = label[..letterEnd];
        return int.TryParse(label[letterEnd..], out int column) && column > 0
            ? (row, column, true)
            : (string.Empty, 0, false);
    }

    private static int CompareWellRows(string left, string right)
    {
        int leftValue = WellRowValue(left), rightValue = WellRowValue(right);
        return leftValue.CompareTo(rightValue);

        // Reads the row as bijective base 26, where A is 1, Z is 26 and AA is 27. For example,
        // "AB" is 1 × 26 + 2 = 28. The checked context throws OverflowException for very long rows
        // instead of wrapping around.
        static int WellRowValue(string row)
        {
            int value = 0;
            foreach (char ch in row) value = checked((value * 26) + (ch - 'A' + 1));
            return value;
        }
    }

    /// <summary>
    /// Returns the preferred choice when it has enough spots; otherwise the
    /// candidate with the most identified spots, keeping the earlier one on ties.
    /// </summary>
    internal static SegmentationSettingsPreviewChoice ChooseRepresentative(
        SegmentationSettingsPreviewChoice preferred,
        IReadOnlyList<SegmentationSettingsPreviewChoice>? candidates)
    {
        // A null preferred choice throws. Null candidates are allowed.
        if (preferred == null) throw new ArgumentNullException(nameof(preferred));
        // A preferred preview with at least MinimumRepresentativeObjects objects is returned
        // without looking at the candidates.
        if (!ShouldSearchWell(preferred.Preview)) return preferred;

        var best = preferred;
        if (candidates != null)
        {
            foreach (var candidate in candidates)
            {
                // Skips candidates without a preview. A candidate replaces the current best when
                // the best has no preview or when the candidate has strictly more objects, so ties
                // keep the earlier choice. With preferred 1 and candidates 2, 4, 4, the first 4
                // wins. If no candidate beats preferred, preferred is returned even when it has
                // fewer than three objects.
                if (candidate?.Preview != null &&
                    (best.Preview == null || candidate.Preview.FilteredObjectCount > best.Preview.FilteredObjectCount))
                    best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Checks all six names in IndividualArtifactNames, including the contact sheet. The "Original"
    /// name is not required.
    /// </summary>
    internal static bool AllPreviewArtifactsExist(string settingsJsonPath)
    {
        foreach (string artifactName in IndividualArtifactNames)
        {
            if (!File.Exists(GetArtifactPath(settingsJsonPath, artifactName)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Gives the path of the contact-sheet PNG, which Write returns.
    /// </summary>
    internal static string GetPreviewPath(string settingsJsonPath)
        => GetArtifactPath(settingsJsonPath, PreviewSuffix);

    /// <summary>
    /// Example: "/data/run/seg.json" with "Masks" gives "/data/run/seg_Masks.png".
    /// </summary>
    internal static string GetArtifactPath(string settingsJsonPath, string artifactName)
    {
        if (string.IsNullOrWhiteSpace(settingsJsonPath))
            throw new ArgumentException("A segmentation settings JSON path is required.", nameof(settingsJsonPath));
        if (string.IsNullOrWhiteSpace(artifactName))
            throw new ArgumentException("A segmentation preview artifact name is required.", nameof(artifactName));

        // A relative settings path is resolved against the current directory, so the same input
        // can give different paths if the working directory changes.
        string fullSettingsPath = Path.GetFullPath(settingsJsonPath);
        // GetDirectoryName returns null only for a root path, in which case "." is used.
        string directory = Path.GetDirectoryName(fullSettingsPath) ?? ".";
        string baseName = Path.GetFileNameWithoutExtension(fullSettingsPath);
        return Path.Combine(directory, baseName + "_" + artifactName + ".png");
    }

    /// <summary>
    /// Removes every artifact name, including an "Original" file that Write never produces. Missing
    /// files are skipped.
    /// </summary>
    internal static void DeletePreviewIfPresent(string settingsJsonPath)
    {
        foreach (string artifactName in AllArtifactNames)
        {
            string path = GetArtifactPath(settingsJsonPath, artifactName);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// Renders the segmentation result for the selected image, then writes the
    /// composite, binary threshold, masks, labelled synthetic and segmented
    /// wavelength images plus a four-tile contact sheet. Spot labels, their
    /// legend and the scale bar are drawn on the synthetic tile only.
    /// </summary>
    internal static string Write(
        string settingsJsonPath,
        SegmentationSettingsPreviewChoice choice,
        CropImageSettings settings)
    {
        // All required buffers are checked before anything is rendered or written, so a failure
        // here leaves no new files.
        if (choice?.Image == null)
            throw new ArgumentNullException(nameof(choice));
        if (choice.Preview?.Original == null)
            throw new InvalidOperationException("The selected segmentation preview has no original image.");
        if (choice.Preview?.Thresholded == null)
            throw new InvalidOperationException("The selected segmentation preview has no binary threshold image.");
        // Fourth must exist, yet the synthetic tile is rendered from the mask buffer plus the
        // command lists taken from the preview.
        if (choice.Preview.Fourth == null)
            throw new InvalidOperationException("The selected segmentation preview has no synthetic result image.");
        var masksBuffer = choice.Preview.FinalMasks ?? throw new InvalidOperationException(
            "The selected segmentation preview has no black-background mask image.");
        // When no segmented-wavelength buffer exists, the original buffer is written under that
        // name instead.
        var segmentedBuffer = choice.Preview.SegmentedWavelength ?? choice.Preview.Original;

        string previewPath = GetPreviewPath(settingsJsonPath);

        var syntheticCommands = BuildSyntheticCommands(choice.Preview);
        // The raw masks and the synthetic tile come from the same mask buffer; only the synthetic
        // tile gets the draw commands. Every Mat is disposed after all writes finish.
        using (Mat original = ImageExportService.RenderBufferWithDrawCommands(choice.Preview.Original, null))
        using (Mat threshold = ImageExportService.RenderBufferWithDrawCommands(choice.Preview.Thresholded, null))
        using (Mat rawMasks = ImageExportService.RenderBufferWithDrawCommands(masksBuffer, null))
        using (Mat synthetic = ImageExportService.RenderBufferWithDrawCommands(masksBuffer, syntheticCommands))
        using (Mat segmentedWavelength = ImageExportService.RenderBufferWithDrawCommands(segmentedBuffer, null))
        {
            // The legend and the scale bar are drawn after rendering, so they sit over the draw
            // commands. They are also drawn before the contact sheet is built, so its synthetic
            // tile includes them. When the image has no parent, the scale bar receives a
            // calibration of 0.
            DrawSpotLabelLegend(synthetic, choice.Preview.SpotPrimaryLabel, choice.Preview.SpotDetails, settings.Extended_Enabled);
            double umPx = choice.Image.Parent?.PixelWidth_in_um ?? 0;
            ImageExportService.DrawScaleBar(synthetic, umPx, 100, 50, 0.45);

            string identity = BuildIdentity(choice.Image, choice.Preview.FilteredObjectCount);
            string distances = BuildDistanceText(choice.Image, settings);

            using Mat panel = BuildContactSheet(
                [
                    ("Composite", original),
                    ("Binary Threshold", threshold),
                    ("Masks", rawMasks),
                    ("Masks and Synthetic", synthetic),
                ],
                identity,
                distances);

            // Creates the output folder so that the temporary writes below can succeed.
            string? directory = Path.GetDirectoryName(previewPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Files are written one at a time with the sheet written last. If one write throws,
            // the files already written stay on disk while later ones are not written.
            WritePngAtomically(GetArtifactPath(settingsJsonPath, CompositeSuffix), original);
            WritePngAtomically(GetArtifactPath(settingsJsonPath, BinaryThresholdSuffix), threshold);
            WritePngAtomically(GetArtifactPath(settingsJsonPath, MasksSuffix), rawMasks);
            WritePngAtomically(GetArtifactPath(settingsJsonPath, MasksAndSyntheticSuffix), synthetic);
            WritePngAtomically(GetArtifactPath(settingsJsonPath, SegmentedWavelengthSuffix), segmentedWavelength);
            WritePngAtomically(previewPath, panel);
            return previewPath;
        }
    }

    /// <summary>
    /// Writes to "&lt;path&gt;.tmp.png" first and then moves that file over the target. The target
    /// is therefore only replaced by a file that encoded completely. For example, "seg_Masks.png"
    /// is staged as "seg_Masks.png.tmp.png".
    /// </summary>
    private static void WritePngAtomically(string path, Mat image)
    {
        // OpenCV selects the output encoder from this suffix, so the temp file
        // is still a real PNG.
        string tempPath = path + ".tmp.png";
        try
        {
            if (!Cv2.ImWrite(tempPath, image, PngParameters))
                throw new IOException($"OpenCV failed to write segmentation preview artifact: {path}");
            // The overwrite flag replaces any artifact left by an earlier run.
            File.Move(tempPath, path, true);
        }
        finally
        {
            // Removes a leftover temporary file after a failure. Errors during this cleanup are
            // swallowed so they do not replace the original exception.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Copies the synthetic command list except for text whose baseline sits at Y 32 or above. The
    /// spot-label commands are appended after it, so they come later in the list.
    /// </summary>
    private static IReadOnlyList<DrawCommand> BuildSyntheticCommands(SegmentationPreviewResult preview)
    {
        var commands = new List<DrawCommand>();
        if (preview.FourthCommands != null)
        {
            foreach (var command in preview.FourthCommands)
            {
                // Drop header text from the synthetic tile; the panel header
                // and distance line carry that identity.
                if (command is DrawText label && label.Position.Y <= 32f)
                    continue;
                commands.Add(command);
            }
        }
        if (preview.FourthSpotLabelCommands != null)
        {
            foreach (var command in preview.FourthSpotLabelCommands)
                commands.Add(command);
        }
        return commands;
    }

    private static void DrawSpotLabelLegend(
        Mat image,
        string? primaryLabel,
        IReadOnlyList<MasksHelper.SpotPreviewDetail>? details,
        bool extended = false)
    {
        // Skips the legend on images smaller than 520 × 380 pixels. Without extended mode it also
        // skips when there are no spot details; in extended mode it is drawn even without details.
        if (image == null || image.Empty() || image.Width < 520 || image.Height < 380 ||
            (!extended && (details == null || details.Count == 0)))
        {
            return;
        }

        // The box is 360 pixels wide, sits 18 pixels from the right edge and 76 pixels from the
        // top, and is 270 pixels tall in extended mode or 156 otherwise.
        const int width = 360;
        int height = extended ? 270 : 156;
        int right = image.Width - 18;
        int left = right - width;
        int top = 76;
        var bounds = new Rect(left, top, width, height);

        // The clone matches the image everywhere outside the box. Blending 0.82 of the clone with
        // 0.18 of the image therefore darkens only the box and leaves every other pixel unchanged.
        using var translucent = image.Clone();
        Cv2.Rectangle(translucent, bounds, new Scalar(16, 24, 32), -1, LineTypes.AntiAlias);
        Cv2.AddWeighted(translucent, 0.82, image, 0.18, 0, image);
        Cv2.Rectangle(image, bounds, new Scalar(150, 164, 176), 2, LineTypes.AntiAlias);
        DrawOutlinedText(image, "SPOT LABELS", new Point(left + 16, top + 27), 0.62, 1);

        // Legend rows are spaced 36 pixels apart, starting 54 pixels below the box top.
        int y = top + 54;
        DrawSpotLegendRow(image, left, y, SpotCompartmentScope.Primary,
            (string.IsNullOrWhiteSpace(primaryLabel) ? "Primary" : primaryLabel.Trim()) + " - triangle");
        DrawSpotLegendRow(image, left, y + 36, SpotCompartmentScope.Collar, "Collar - circle");
        DrawSpotLegendRow(image, left, y + 72, SpotCompartmentScope.Distal, "Distal - diamond");
        if (extended)
        {
            DrawSpotLegendRow(image, left, y + 108, SpotCompartmentScope.Extended, "Extended - square / light-gray region");
            DrawOutlinedText(image, "Light-gray dashes: maximum reach", new Point(left + 16, top + 195), 0.45, 1);
            DrawOutlinedText(image, "White: neighbor frontier", new Point(left + 16, top + 216), 0.45, 1);
            DrawOutlinedText(image, "Orange: field-edge clipping", new Point(left + 16, top + 237), 0.45, 1);
            DrawOutlinedText(image, "Cyan: thresholded Cell Mask", new Point(left + 16, top + 258), 0.45, 1);
        }
    }

    private static void DrawSpotLegendRow(Mat image, int legendLeft, int centerY, SpotCompartmentScope compartment, string label)
    {
        // Collar draws a circle, Distal a diamond, and Extended a square in the
        // extended-compartment colour. Primary, and any other scope, falls to the triangle. All
        // the other shapes are white.
        var center = new Point(legendLeft + 28, centerY);
        var white = new Scalar(255, 255, 255);
        if (compartment == SpotCompartmentScope.Collar)
            Cv2.Circle(image, center, 9, white, 2, LineTypes.AntiAlias);
        else if (compartment == SpotCompartmentScope.Distal)
        {
            var points = new[]
            {
                new Point(center.X, center.Y - 10),
                new Point(center.X + 10, center.Y),
                new Point(center.X, center.Y + 10),
                new Point(center.X - 10, center.Y),
            };
            Cv2.Polylines(image, new[] { points }, true, white, 2, LineTypes.AntiAlias);
        }
        else if (compartment == SpotCompartmentScope.Extended)
            Cv2.Rectangle(image, new Rect(center.X - 9, center.Y - 9, 18, 18),
                MasksHelper.ExtendedCompartmentColor, 2, LineTypes.AntiAlias);
        else
        {
            var points = new[]
            {
                new Point(center.X, center.Y - 10),
                new Point(center.X + 10, center.Y + 9),
                new Point(center.X - 10, center.Y + 9),
            };
            Cv2.Polylines(image, new[] { points }, true, white, 2, LineTypes.AntiAlias);
        }
        DrawOutlinedText(image, label, new Point(legendLeft + 52, centerY + 6), 0.52, 1);
    }

    private static Mat BuildContactSheet(
        IReadOnlyList<(string Title, Mat Image)> panels,
        string identity,
        string distances)
    {
        // Every tile takes the largest panel width and height, starting at 1 so the canvas is
        // never zero-sized. Panels of 1000 × 800 and 500 × 400 give 1000 × 800 tiles, and the
        // smaller panel is centred at offset (250, 200) within its tile. The caller owns and
        // disposes the returned canvas.
        const int headerHeight = 104;
        int tileWidth = 1;
        int tileHeight = 1;
        foreach (var (_, image) in panels)
        {
            if (image != null && !image.Empty())
            {
                tileWidth = Math.Max(tileWidth, image.Width);
                tileHeight = Math.Max(tileHeight, image.Height);
            }
        }

        var canvas = new Mat(
            tileHeight + headerHeight,
            tileWidth * panels.Count,
            MatType.CV_8UC3,
            Scalar.Black);

        for (int index = 0; index < panels.Count; index++)
        {
            var (title, image) = panels[index];
            int left = index * tileWidth;
            // Each column's header holds the title at Y 28 and the identity at Y 56. Tile 2 adds
            // the mask legend and tile 3 adds the distance line at Y 84.
            DrawOutlinedText(canvas, title, new Point(left + 12, 28), 0.75, 2);
            DrawOutlinedText(canvas, identity, new Point(left + 12, 56), 0.55, 1);
            if (index == 2)
                DrawMaskLegend(canvas, left, tileWidth);
            else if (index == 3)
                DrawOutlinedText(canvas, distances, new Point(left + 12, 84), 0.48, 1);

            if (image == null || image.Empty())
                continue;

            int x = left + ((tileWidth - image.Width) / 2);
            int y = headerHeight + ((tileHeight - image.Height) / 2);
            // The region Mat shares the canvas memory, so copying into it paints the tile onto the
            // canvas.
            using var target = new Mat(canvas, new Rect(x, y, image.Width, image.Height));
            image.CopyTo(target);
        }

        return canvas;
    }

    private static void DrawMaskLegend(Mat canvas, int columnLeft, int panelWidth)
    {
        (string Label, Scalar Color)[] entries =
        [
            ("Primary", MasksHelper.PrimaryCompartmentColor),
            ("Collar", MasksHelper.CollarCompartmentColor),
            ("Distal", MasksHelper.DistalCompartmentColor),
            ("Spots", new Scalar(0, 255, 255)),
            ("Boundary", MasksHelper.CompartmentBoundaryColor),
        ];

        // Lays the swatches left to right at Y 72, advancing by 20 pixels plus the text width plus
        // 18 pixels. It stops at the first entry that would pass 8 pixels before the column's
        // right edge, so narrow tiles drop the later entries.
        int x = columnLeft + 12;
        int y = 72;
        foreach (var (label, color) in entries)
        {
            int textWidth = Cv2.GetTextSize(label, HersheyFonts.HersheySimplex, 0.45, 1, out _).Width;
            if (x + 18 + textWidth > columnLeft + panelWidth - 8)
                break;

            Cv2.Rectangle(canvas, new Rect(x, y, 14, 14), color, -1, LineTypes.AntiAlias);
            Cv2.Rectangle(canvas, new Rect(x, y, 14, 14), Scalar.White, 1, LineTypes.AntiAlias);
            DrawOutlinedText(canvas, label, new Point(x + 20, y + 13), 0.45, 1);
            x += 20 + textWidth + 18;
        }
    }

    private static void DrawOutlinedText(Mat image, string text, Point position, double scale, int thickness)
    {
        // Draws a black stroke 3 pixels thicker first and white text over it, so the label stays
        // readable on both light and dark pixels.
        Cv2.PutText(image, text, position, HersheyFonts.HersheySimplex, scale, Scalar.Black,
            thickness + 3, LineTypes.AntiAlias, false);
        Cv2.PutText(image, text, position, HersheyFonts.HersheySimplex, scale, Scalar.White,
            thickness, LineTypes.AntiAlias, false);
    }

    private static string BuildIdentity(XDCE_Image image, int objectCount)
    {
        // Missing values fall back to "Plate" and "Well", and the file name is added only when
        // present. An example result is "P1  B3  FOV 2  T005  Objects 7  img.tif", with the time
        // index padded to three digits.
        string plate = string.IsNullOrWhiteSpace(image.PlateID) ? "Plate" : image.PlateID!;
        string well = string.IsNullOrWhiteSpace(image.WellLabel) ? "Well" : image.WellLabel!;
        string source = Path.GetFileName(image.FileName ?? "");
        string suffix = string.IsNullOrWhiteSpace(source) ? "" : "  " + source;
        return $"{plate}  {well}  FOV {image.FOV}  T{image.TimeSeriesOrder:D3}  Objects {objectCount}{suffix}";
    }

    private static string BuildDistanceText(XDCE_Image image, CropImageSettings settings)
    {
        double xMicrons = image.Parent?.PixelWidth_in_um ?? 0;
        double yMicrons = image.Parent?.PixelHeight_in_um ?? 0;
        // Widths that differ by less than 0.0005 micrometres are shown as one value. Missing
        // calibration gives a fallback message.
        string pixelText = xMicrons > 0 && yMicrons > 0
            ? Math.Abs(xMicrons - yMicrons) < 0.0005
                ? $"{xMicrons:0.###} um/px"
                : $"{xMicrons:0.###} x {yMicrons:0.###} um/px"
            : "Pixel calibration unavailable";

        // A missing or non-positive crop size leaves only the pixel text. Example: 0.65 µm/px with
        // a 256 × 256 crop gives "0.65 um/px  Crop 256 x 256 px (166.4 x 166.4 um)".
        int width = Math.Max(0, settings?.CropSize.Width ?? 0);
        int height = Math.Max(0, settings?.CropSize.Height ?? 0);
        if (width <= 0 || height <= 0)
            return pixelText;

        string regionText = $"Crop {width} x {height} px";
        if (xMicrons > 0 && yMicrons > 0)
            regionText += $" ({width * xMicrons:0.#} x {height * yMicrons:0.#} um)";

        return pixelText + "  " + regionText;
    }

    /// <summary>
    /// OpenCV's PNG compression level 1 favours write speed over file size.
    /// </summary>
    private static readonly int[] PngParameters = [(int)ImwriteFlags.PngCompression, 1];
    private const string CompositeSuffix = "Composite";
    private const string BinaryThresholdSuffix = "BinaryThreshold";
    private const string MasksSuffix = "Masks";
    private const string MasksAndSyntheticSuffix = "MasksAndSynthetic";
    private const string SegmentedWavelengthSuffix = "SegmentedWavelength";
    private const string PreviewSuffix = "Preview";
    /// <summary>
    /// These are the six files Write produces, which AllPreviewArtifactsExist requires.
    /// </summary>
    private static readonly string[] IndividualArtifactNames =
        [CompositeSuffix, BinaryThresholdSuffix, MasksSuffix, MasksAndSyntheticSuffix, SegmentedWavelengthSuffix, PreviewSuffix];
    /// <summary>
    /// This list also includes "Original" and is used only for deletion.
    /// </summary>
    private static readonly string[] AllArtifactNames =
    [
        "Original",
        CompositeSuffix,
        BinaryThresholdSuffix,
        MasksSuffix,
        MasksAndSyntheticSuffix,
        SegmentedWavelengthSuffix,
        PreviewSuffix,
    ];
}
