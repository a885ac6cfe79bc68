/*
 * Builds a VendorPlate from a MetaXpress HTD file. Read parses the HTD and picks the image
 * folders: the plate folder itself, a single TimePoint folder, or several TimePoint_N folders that
 * each become one timepoint. It then matches TIFF names to well, site and wavelength and drops
 * wavelengths that were only carried forward between timepoints. Tags from a sample of TIFFs
 * supply image size, calibration, channels, stage positions and timestamps. Along the way,
 * problems are added to plate.Notes. A MatchCounts instance collects naming counts across every
 * image source and is turned into notes once, after all sources are matched.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace FIVE.VelveRia;

internal static class MetaXpressPlateReader
{
    /// <summary>
    /// Matches a GUID at the very end of a file stem, optionally preceded by an underscore and
    /// wrapped in square brackets. The whole match, underscore and brackets included, is cut off
    /// before the well is parsed.
    /// </summary>
    private static readonly Regex GuidSuffix = new(@"_?\[?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\]?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Pulls only the bare GUID digits out of a GuidSuffix match, so the stored Guid carries no
    /// underscore or brackets.
    /// </summary>
    private static readonly Regex GuidValue = new(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied to the part of a stem after the prefix, so it must start with an underscore. For
    /// example, "_B03_s4_w2" gives well B03, site 4 and wave 2, and "_B03_thumb" is flagged as a
    /// thumbnail.
    /// </summary>
    private static readonly Regex WellSiteWave = new(@"^_(?<well>[A-Za-z]{1,2}\d{1,3})(?:_s(?<site>\d+))?(?:_w(?<wave>\d+))?(?<thumb>_thumb)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The prefix group is lazy and the pattern is anchored at the end, so the prefix runs up to
    /// the first underscore that begins a valid well tail. For "Plate_1_A01_w1", the prefix "Plate"
    /// fails because "1_A01" is not a well, so the prefix becomes "Plate_1".
    /// </summary>
    private static readonly Regex GenericName = new(@"^(?<prefix>.+?)_(?<well>[A-Za-z]{1,2}\d{1,3})(?:_s(?<site>\d+))?(?:_w(?<wave>\d+))?(?<thumb>_thumb)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TimePointFolder = new(@"^TimePoint_(?<index>\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TransmittedLightName = new(
        @"\b(transmitted|brightfield|bright[\s-]?field|phase|DIC|TL)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tried in order by TryParseTiffDate; the first is the standard TIFF DateTime tag layout.
    /// </summary>
    private static readonly string[] TiffDateFormats = { "yyyy:MM:dd HH:mm:ss", "yyyyMMdd HH:mm:ss.fff", "yyyyMMdd HH:mm:ss" };

    /// <summary>
    /// Folder is a full path. SubFolder holds the TimePoint folder name only when there are several
    /// timepoints, and is empty otherwise. TimePoint is the zero-based position of this source in
    /// the list, which DescribeTimePoints relies on to index back into that list.
    /// </summary>
    internal readonly record struct ImageSource(string Folder, string SubFolder, int TimePoint);

    public static bool IsHtdFile(string path)
    {
        // Names beginning with "._" are sidecar files, not real HTDs, so they are rejected even
        // with an .htd extension.
        return !string.IsNullOrWhiteSpace(path) &&
               Path.GetExtension(path).Equals(".htd", StringComparison.OrdinalIgnoreCase) &&
               !Path.GetFileName(path).StartsWith("._", StringComparison.Ordinal);
    }

    public static bool IsTimePointFolderName(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && TimePointFolder.IsMatch(name);
    }

    public static int TimePointFolderIndex(string name)
    {
        // Returns the folder number, for example "TimePoint_3" gives 3. A name that is not a
        // timepoint folder, or whose digits overflow int, gives int.MaxValue.
        var match = TimePointFolder.Match(name ?? "");
        return match.Success && int.TryParse(match.Groups["index"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            ? index
            : int.MaxValue;
    }

    /// <summary>
    /// Names a folder only when it is a TimePoint folder that holds, or sits inside a parent
    /// holding, an HTD.
    /// </summary>
    public static bool IsMetaXpressTimePointFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        // Trailing separators are trimmed so that GetFileName returns the last folder name instead
        // of an empty string.
        var trimmed = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return IsTimePointFolderName(Path.GetFileName(trimmed)) &&
               (FolderHoldsHtd(trimmed) || FolderHoldsHtd(Path.GetDirectoryName(trimmed)));
    }

    private static bool FolderHoldsHtd(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            // The enumeration result is filtered again with IsHtdFile to drop "._" sidecars that
            // the pattern also matches.
            return Directory.EnumerateFiles(folder, "*.htd", VendorPlateMetadata.TopLevelAnyCase).Any(IsHtdFile);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The folder of a MetaXpress plate: the HTD's own folder, or — when a timepoint was opened
    /// directly — its parent.
    /// </summary>
    public static string ResolvePlateFolder(string htdPath)
    {
        // For example, "/data/P1/TimePoint_1/P1.htd" resolves to "/data/P1", while
        // "/data/P1/P1.htd" stays "/data/P1"; GetDirectoryName returning null falls back to the
        // HTD's folder.
        var directory = Path.GetDirectoryName(htdPath) ?? "";
        return IsTimePointFolderName(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
            ? Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? directory
            : directory;
    }

    /// <summary>
    /// Where a MetaXpress plate's images live when exactly one folder holds them: HTD next to its
    /// TimePoint subfolders, or an already-focused folder holding them directly. With several
    /// TimePoint subfolders there is no single folder — <see cref="ResolvePlateFolder"/> names the
    /// plate and <see cref="ResolveImageSources"/> the folders.
    /// </summary>
    public static string ResolveImageFolder(string htdPath)
    {
        var sources = ResolveImageSources(htdPath);
        // With zero or several image sources there is no single image folder, so the plate folder
        // is returned.
        return sources.Count == 1 ? sources[0].Folder : ResolvePlateFolder(htdPath);
    }

    internal static List<ImageSource> ResolveImageSources(string htdPath)
    {
        var directory = Path.GetDirectoryName(htdPath) ?? "";
        // The trailing underscore keeps a plate "P1" from claiming files such as "P10_A01.tif".
        var prefix = Path.GetFileNameWithoutExtension(htdPath) + "_";
        var plateFolder = ResolvePlateFolder(htdPath);

        // The plate folder itself holds the images: use that folder.
        if (string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                plateFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) &&
            ContainsPlateImages(directory, prefix))
        {
            return [new ImageSource(directory, "", 0)];
        }

        // Only TimePoint folders that contain files carrying this plate's prefix count. They
        // arrive in numeric folder order from EnumerateTimePointFolders.
        var timePointFolders = EnumerateTimePointFolders(plateFolder).Where(folder => ContainsPlateImages(folder, prefix)).ToList();
        if (timePointFolders.Count > 1)
        {
            // TimePoint is the index in the filtered list, not the folder number: with TimePoint_1
            // and TimePoint_3 present, they become timepoints 0 and 1.
            return timePointFolders.Select((folder, index) => new ImageSource(folder, Path.GetFileName(folder), index)).ToList();
        }

        if (timePointFolders.Count == 1)
        {
            // One timepoint folder becomes the plate's image folder itself, so images in it need
            // no SubFolder.
            return [new ImageSource(timePointFolders[0], "", 0)];
        }

        // Flat plate folder: the HTD's own folder.
        return [new ImageSource(directory, "", 0)];
    }

    public static VendorPlate Read(string htdPath)
    {
        var htd = MetaXpressHtd.Parse(htdPath);
        var imageSources = ResolveImageSources(htdPath);
        // Same choice as ResolveImageFolder, but it reuses the sources computed just above.
        var imageFolder = imageSources.Count == 1 ? imageSources[0].Folder : ResolvePlateFolder(htdPath);
        var platePrefix = Path.GetFileNameWithoutExtension(htdPath);

        var plate = new VendorPlate
        {
            Vendor = "MetaXpress",
            ApplicationName = "MetaXpress",
            PlateId = platePrefix,
            PlateTypeName = $"{htd.Rows * htd.Columns}-well",
            Uuid = htd.UniquePlateIdentifier,
            Rows = htd.Rows,
            Columns = htd.Columns,
            ImageFolder = imageFolder,
            TimePointCount = imageSources.Count,
            Created = File.GetLastWriteTimeUtc(htdPath)
        };

        // One counter object spans all sources, so the thumbnail, duplicate and fallback-prefix
        // notes are each added once for the whole plate.
        var counts = new MatchCounts();
        var files = imageSources
            .SelectMany(source => MatchPlateImages(source, platePrefix, counts))
            .ToList();
        counts.AddNotes(plate.Notes, platePrefix);

        if (files.Count == 0)
        {
            throw new InvalidDataException($"No images named '{platePrefix}_<Well>...' were found for '{Path.GetFileName(htdPath)}' in '{imageFolder}'.");
        }

        NoteTimePointsAndZ(htd, imageSources, plate.Notes);
        // Carried-forward copies can only exist between timepoints, so a single source skips the
        // extra tag reads.
        if (imageSources.Count > 1)
        {
            files = DropCarriedForwardCopies(files, htd, imageSources, plate.Notes);
        }

        var waves = files.Select(file => file.Wave).Distinct().OrderBy(wave => wave).ToList();
        // A channel index is the rank of its wave number among the waves present: waves {1, 3, 4}
        // map to channels 0, 1 and 2.
        var channelByWave = waves.Select((wave, index) => (wave, index)).ToDictionary(pair => pair.wave, pair => pair.index);

        // One file per wave, the first in match order, is read with a pixel scan so that full
        // scale can be inferred when no bit depth is recorded.
        var waveTags = ReadTags(waves.Select(wave => files.First(file => file.Wave == wave)).ToList(), file => file.Wave, scanMaxPixel: true);
        // One file per timepoint, well and site (the lowest wave) supplies that field's stage
        // position, focus and timestamp for all of its channels.
        var siteTags = ReadTags(
            files.GroupBy(file => (file.TimePoint, file.Row, file.Column, file.Site))
                 .Select(group => group.OrderBy(file => file.Wave).First()).ToList(),
            file => (file.TimePoint, file.Row, file.Column, file.Site), scanMaxPixel: false);

        // The lowest wave's tags define image size and calibration for the whole plate; an
        // unreadable header stops the import.
        var reference = waveTags[waves[0]] ?? throw new InvalidDataException($"Could not read the TIFF header of '{files.First(file => file.Wave == waves[0]).FileName}'.");
        plate.ImageWidth = reference.Width;
        plate.ImageHeight = reference.Height;
        (plate.PixelWidthUm, plate.PixelHeightUm) = ResolvePixelSize(reference, imageSources[0].Folder);
        // Formatted as "2 X 2", and left empty when the TIFF records no binning.
        plate.Binning = reference.BinningX > 0 ? $"{reference.BinningX.ToString(CultureInfo.InvariantCulture)} X {reference.BinningY.ToString(CultureInfo.InvariantCulture)}" : "";
        plate.ObjectiveName = reference.ObjectiveName;
        plate.Magnification = reference.Magnification;
        // Runs after pixel size and magnification are set on the plate, because the check reads
        // them from there and may rescale the pixel size.
        ApplyPixelSizeCheck(plate, reference);
        if (TryParseTiffDate(reference.DateTimeText, out var acquired))
        {
            plate.Created = acquired;
        }

        // Unreadable channels are left out; with none left, ResolveCameraFullScale works from an
        // empty list.
        plate.MaxIntensity = ResolveCameraFullScale(waveTags.Values.Where(tags => tags != null).ToList()!, plate.Notes);

        foreach (var wave in waves)
        {
            waveTags.TryGetValue(wave, out var tags);
            // Name precedence: a non-empty HTD wave name, then the TIFF channel name, then "W"
            // plus the wave number, such as "W2".
            var name = htd.WaveNames.TryGetValue(wave, out var htdName) && htdName.Length > 0
                ? htdName
                : !string.IsNullOrWhiteSpace(tags?.ChannelName) ? tags!.ChannelName : $"W{wave.ToString(CultureInfo.InvariantCulture)}";
            plate.Channels.Add(new VendorChannel
            {
                Index = channelByWave[wave],
                Name = name,
                EmissionNm = tags?.WavelengthNm ?? 0,
                ExposureMs = tags?.ExposureMs ?? 0,
                TransmittedLight = IsTransmittedLight(name, tags)
            });

            // A size mismatch is only reported; the channel is still added with the reference size
            // assumed.
            if (tags != null && (tags.Width != plate.ImageWidth || tags.Height != plate.ImageHeight))
            {
                plate.Notes.Add($"Wavelength {wave} images are {tags.Width}x{tags.Height}, not {plate.ImageWidth}x{plate.ImageHeight}; Five assumes one image size per plate.");
            }
        }

        // Placement comes last, after the plate's dimensions and calibration are set above.
        PlaceFields(plate, htd, files, siteTags, channelByWave);
        return plate;
    }

    private static List<ParsedName> MatchPlateImages(ImageSource source, string platePrefix, MatchCounts counts)
    {
        var tiffs = EnumerateTiffs(source.Folder).ToList();
        var matches = new List<ParsedName>();
        // Duplicate detection is per source, so the same well, site and wave at another timepoint
        // is kept.
        var seen = new HashSet<(int Row, int Col, int Site, int Wave)>();

        // Prefer the name MetaXpress stamped; fall back to whatever prefix most files share.
        var namedAfterPlate = tiffs.Any(path => Path.GetFileName(path).StartsWith(platePrefix + "_", StringComparison.OrdinalIgnoreCase));
        var prefix = namedAfterPlate ? platePrefix : MostCommonPrefix(tiffs);
        // Only the first fallback prefix across all sources is recorded for the note.
        if (!namedAfterPlate && !string.IsNullOrEmpty(prefix) && counts.FallbackPrefix.Length == 0)
        {
            counts.FallbackPrefix = prefix;
        }

        // Sorting makes the result deterministic; among duplicates, the file that sorts first is
        // kept.
        foreach (var path in tiffs.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(path);
            var stem = Path.GetFileNameWithoutExtension(path);
            if (!stem.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The leading underscore is kept because WellSiteWave requires it; with prefix "P1",
            // the stem "P1_A01_s2_w3" leaves "_A01_s2_w3".
            var rest = stem.Substring(prefix.Length);
            var guidMatch = GuidSuffix.Match(rest);
            var guid = "";
            if (guidMatch.Success)
            {
                guid = GuidValue.Match(guidMatch.Value).Value;
                rest = rest.Substring(0, guidMatch.Index);
            }

            // Trailing underscores left after cutting the GUID are dropped so the end-anchored
            // pattern still matches.
            var wellMatch = WellSiteWave.Match(rest.TrimEnd('_'));
            // Names whose well token is not accepted by MicroplateGeometry.TryParseWell are
            // skipped without being counted.
            if (!wellMatch.Success || !MicroplateGeometry.TryParseWell(wellMatch.Groups["well"].Value, out var row, out var column))
            {
                continue;
            }

            if (wellMatch.Groups["thumb"].Success)
            {
                counts.Thumbnails++;
                continue;
            }

            // A name without an _s or _w part is site 1 or wave 1, so "_A01" alone means site 1,
            // wave 1.
            var site = wellMatch.Groups["site"].Success ? int.Parse(wellMatch.Groups["site"].Value, CultureInfo.InvariantCulture) : 1;
            var wave = wellMatch.Groups["wave"].Success ? int.Parse(wellMatch.Groups["wave"].Value, CultureInfo.InvariantCulture) : 1;

            if (!seen.Add((row, column, site, wave)))
            {
                counts.Duplicates++;
                continue;
            }

            matches.Add(new ParsedName(fileName, path, row, column, site, wave, guid, source.TimePoint, source.SubFolder));
        }

        return matches;
    }

    /// <summary>
    /// MetaXpress fills a wavelength it did not collect at a timepoint with a copy of the last
    /// acquired image (same timestamp, same size). Those copies would otherwise become fields whose
    /// channel NAME lies about their content, so a wavelength at a later timepoint whose first
    /// (well, site) file repeats the previous timepoint's timestamp and file size is dropped.
    /// </summary>
    private static List<ParsedName> DropCarriedForwardCopies(List<ParsedName> files, MetaXpressHtd htd, List<ImageSource> sources, List<string> notes)
    {
        // Keys are unique because each source has its own TimePoint and MatchPlateImages drops
        // repeats within a source; a duplicate key would make ToDictionary throw.
        var byKey = files.ToDictionary(file => (file.TimePoint, file.Row, file.Column, file.Site, file.Wave));
        var copies = new List<(int TimePoint, int Wave, ParsedName Later, ParsedName Earlier)>();

        foreach (var waveFiles in files.GroupBy(file => file.Wave))
        {
            // Only timepoints where this wave exists are compared, in pairs. For a wave present at
            // 0, 2 and 3, timepoint 2 is compared with 0 and 3 with 2.
            var times = waveFiles.Select(file => file.TimePoint).Distinct().OrderBy(t => t).ToList();
            for (var index = 1; index < times.Count; index++)
            {
                var current = times[index];
                var previous = times[index - 1];
                var current1 = current;
                // Only one sample file is tested per wave and timepoint pair: the lowest row,
                // column and site that also exists at the previous timepoint.
                var candidate = waveFiles.Where(file => file.TimePoint == current1 &&
                    byKey.ContainsKey((previous, file.Row, file.Column, file.Site, file.Wave)))
                    .OrderBy(file => file.Row).ThenBy(file => file.Column).ThenBy(file => file.Site).FirstOrDefault();
                if (candidate != null)
                {
                    copies.Add((waveFiles.Key, current, candidate, byKey[(previous, candidate.Row, candidate.Column, candidate.Site, candidate.Wave)]));
                }
            }
        }

        if (copies.Count == 0)
        {
            return files;
        }

        // Records compare by value, so a file that is Later in one pair and Earlier in the next is
        // read only once; the results are keyed by full path.
        var tags = ReadTags(copies.SelectMany(copy => new[] { copy.Later, copy.Earlier }).Distinct().ToList(),
            file => file.FullPath, scanMaxPixel: false);
        var copiedFiles = new HashSet<(int Wave, int TimePoint)>();

        foreach (var (_, _, later, earlier) in copies)
        {
            // A missing or unreadable timestamp becomes an empty string, and the length check
            // below then never treats that pair as a copy.
            var laterTime = tags.TryGetValue(later.FullPath, out var laterTags) ? laterTags?.DateTimeText ?? "" : "";
            var earlierTime = tags.TryGetValue(earlier.FullPath, out var earlierTags) ? earlierTags?.DateTimeText ?? "" : "";
            // A genuine new frame has a later timestamp; a copy repeats the timestamp and the file size.
            if (laterTime.Length > 0 && string.Equals(laterTime, earlierTime, StringComparison.Ordinal) &&
                new FileInfo(later.FullPath).Length == new FileInfo(earlier.FullPath).Length)
            {
                // The verdict from the single sample removes the whole wave at that timepoint.
                copiedFiles.Add((later.Wave, later.TimePoint));
            }
        }

        if (copiedFiles.Count == 0)
        {
            return files;
        }

        var kept = files.Where(file => !copiedFiles.Contains((file.Wave, file.TimePoint))).ToList();
        // Each entry reads like "GFP at TimePoint_3-5", falling back to "w2" when the HTD gives no
        // wave name.
        var description = copiedFiles.GroupBy(copy => copy.Wave).OrderBy(group => group.Key)
            .Select(group => $"{(htd.WaveNames.TryGetValue(group.Key, out var n) && n.Length > 0 ? n : "w" + group.Key.ToString(CultureInfo.InvariantCulture))} at {DescribeTimePoints(group.Select(copy => copy.TimePoint), sources)}");
        notes.Add($"MetaXpress fills a wavelength it did not collect at a timepoint with a copy of the last acquired image; " +
                  $"Five skipped {files.Count - kept.Count} such copies ({string.Join("; ", description)}).");
        return kept;
    }

    private static string DescribeTimePoints(IEnumerable<int> timePoints, List<ImageSource> sources)
    {
        // Consecutive timepoint indexes are collapsed into runs. With sources TimePoint_1 through
        // TimePoint_8, indexes {2, 3, 4, 7} become "TimePoint_3-5, TimePoint_8".
        var ordered = timePoints.Distinct().OrderBy(t => t).ToList();
        var runs = new List<string>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var end = i;
            while (end + 1 < ordered.Count && ordered[end + 1] == ordered[end] + 1)
            {
                end++;
            }

            var start = sources[ordered[i]].SubFolder;
            runs.Add(ordered[i] == ordered[end] ? start : $"{start}-{FolderNumber(sources[ordered[end]].SubFolder)}");
            // Jumps to the end of the run; the loop's increment then moves to the next run's
            // start.
            i = end;
        }

        return string.Join(", ", runs);
    }

    private static string FolderNumber(string timePointFolder)
    {
        var match = TimePointFolder.Match(timePointFolder ?? "");
        // Returns the folder's number, such as "5" for "TimePoint_5", or the name unchanged when
        // it is not a timepoint folder.
        return match.Success ? match.Groups["index"].Value : timePointFolder;
    }

    private static void PlaceFields(VendorPlate plate, MetaXpressHtd htd, List<ParsedName> files, Dictionary<(int TimePoint, int Row, int Col, int Site), TiffTagSnapshot> siteTags, Dictionary<int, int> channelByWave)
    {
        var fieldWidth = plate.FieldWidthUm;
        var fieldHeight = plate.FieldHeightUm;

        // Stage coordinates are used only if every sampled field has both X and Y; one gap
        // switches all fields to the nominal grid.
        var haveStage = siteTags.Count > 0 && siteTags.Values.All(t => t != null && t.StageXUm.HasValue && t.StageYUm.HasValue);
        double stageXSign = 1, stageYSign = 1;
        if (haveStage)
        {
            // If the stage runs opposite to the site grid, mirror the axis into Five's frame and say so.
            stageXSign = AxisSign(siteTags.Select(kv => (kv.Key.Col, kv.Value.StageXUm!.Value)));
            stageYSign = AxisSign(siteTags.Select(kv => (kv.Key.Row, kv.Value.StageYUm!.Value)));
            if (stageXSign < 0 || stageYSign < 0)
            {
                plate.Notes.Add("Stage axes run opposite to plate rows/columns; positions were mirrored to Five's frame.");
            }
        }
        else
        {
            plate.Notes.Add("Images carry no stage positions; field positions come from the HTD site grid on a standard plate layout.");
        }

        // Sites are 1-based indexes into the HTD site grid, whose entries give the column and row
        // of each site.
        var siteCount = htd.SiteGrid.Count;
        foreach (var file in files)
        {
            var wellCenter = MicroplateGeometry.WellCenterUm(plate.Rows, plate.Columns, file.Row, file.Column);

            int col, row;
            if (file.Site >= 1 && file.Site <= siteCount)
            {
                (col, row) = htd.SiteGrid[file.Site - 1];
            }
            else
            {
                // Site outside the HTD site grid: keep the file, position it along the first row by its index.
                row = 0;
                // For example, site 5 with a four-site grid lands at column 4 of row 0.
                col = file.Site - 1;
            }

            // Offsets are measured from the grid centre. With 3 sites across, column 0 gives -1
            // field width and column 2 gives +1; with 2 sites across, column 0 gives -0.5.
            var nominalOffsetX = (col - (htd.XSites - 1) / 2.0) * fieldWidth;
            var nominalOffsetY = (row - (htd.YSites - 1) / 2.0) * fieldHeight;

            // With stage data, every field key exists with non-null tags, because siteTags was
            // built from these same files after copies were dropped.
            siteTags.TryGetValue((file.TimePoint, file.Row, file.Column, file.Site), out var tags);
            double plateX, plateY;
            if (haveStage)
            {
                plateX = stageXSign * tags!.StageXUm!.Value;
                plateY = stageYSign * tags.StageYUm!.Value;
            }
            else
            {
                plateX = wellCenter.X + nominalOffsetX;
                plateY = wellCenter.Y + nominalOffsetY;
            }

            plate.Images.Add(new VendorImage
            {
                FileName = file.FileName,
                SubFolder = file.SubFolder,
                Guid = file.Guid,
                Row = file.Row,
                Column = file.Column,
                Field = file.Site - 1,
                Channel = channelByWave[file.Wave],
                TimePoint = file.TimePoint,
                PlateXUm = plateX - fieldWidth / 2,
                PlateYUm = plateY - fieldHeight / 2,
                OffsetFromWellCenterXUm = haveStage ? null : nominalOffsetX,
                OffsetFromWellCenterYUm = haveStage ? null : nominalOffsetY,
                FocusZUm = tags?.FocusZUm,
                TimestampSec = tags != null && TryParseTiffDate(tags.DateTimeText, out var at)
                    ? (at - DateTime.UnixEpoch).TotalSeconds
                    : null
            });
        }

        var wellsOnDisk = files.Select(f => (f.Row, f.Column)).ToHashSet();
        // Counts HTD-selected wells with no file at any timepoint.
        var missing = htd.SelectedWells.Count(w => !wellsOnDisk.Contains(w));
        if (missing > 0)
        {
            plate.Notes.Add($"{missing} well(s) selected in the HTD have no images on disk.");
        }
    }

    private static double AxisSign(IEnumerable<(int Index, double Stage)> samples)
    {
        var list = samples.ToList();
        // With fewer than two distinct grid indexes, direction cannot be judged, so the axis is
        // left as is.
        if (list.Select(s => s.Index).Distinct().Count() < 2)
        {
            return 1;
        }

        var meanIndex = list.Average(s => s.Index);
        var meanStage = list.Average(s => s.Stage);
        // The sign of the covariance between grid index and stage coordinate decides direction.
        // Columns 1, 2, 3 at stage X 300, 200, 100 give a negative covariance and so -1; zero
        // counts as +1.
        var covariance = list.Sum(s => (s.Index - meanIndex) * (s.Stage - meanStage));
        return covariance < 0 ? -1 : 1;
    }

    private static int ResolveCameraFullScale(IReadOnlyList<TiffTagSnapshot> channelTags, List<string> notes)
    {
        // The highest recorded bit depth across channels wins; an empty list yields 0 and falls
        // through to pixel inference.
        var bits = MicroplateGeometry.FullScaleForBits(channelTags.Select(t => t.CameraBitDepth).DefaultIfEmpty(0).Max());
        if (bits > 0)
        {
            return bits;
        }

        // Only files read with scanMaxPixel carry a brightest pixel, which is why the per-wave
        // sample scans pixels.
        var brightest = channelTags.Select(t => t.MaxPixel).DefaultIfEmpty(0).Max();
        var inferred = MicroplateGeometry.FullScaleForBrightestPixel(brightest);
        if (inferred > 0)
        {
            notes.Add($"Camera bit depth not recorded; full scale {inferred} inferred from the brightest pixel ({brightest}) of one image per channel.");
        }

        return inferred;
    }

    private static Dictionary<TKey, TiffTagSnapshot> ReadTags<TKey>(List<ParsedName> files, Func<ParsedName, TKey> key, bool scanMaxPixel) where TKey : notnull
    {
        var results = new TiffTagSnapshot[files.Count];
        // Each worker writes only its own array slot, so results line up with files without
        // locking.
        Parallel.For(0, files.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, CoreImageLoader.CpuBudget.RecommendedIoWorkers) }, index =>
        {
            TiffTagReader.TryRead(files[index].FullPath, scanMaxPixel, out results[index]);
        });

        var map = new Dictionary<TKey, TiffTagSnapshot>();
        for (var i = 0; i < files.Count; i++)
        {
            // Keys that repeat keep the last file's tags. Callers treat a null value as an
            // unreadable file.
            map[key(files[i])] = results[i];
        }

        return map;
    }

    private static (double WidthUm, double HeightUm) ResolvePixelSize(TiffTagSnapshot reference, string imageFolder)
    {
        if (reference != null && reference.PixelWidthUm > 0)
        {
            // A missing height means square pixels, so the width is reused.
            return (reference.PixelWidthUm, reference.PixelHeightUm > 0 ? reference.PixelHeightUm : reference.PixelWidthUm);
        }

        // Used only when the reference TIFF has no pixel width; the folder scanned is the first
        // image source.
        var detected = ImageFolderCalibrationDetector.Detect(imageFolder);
        if (detected.Found)
        {
            return (detected.PixelWidthUm, detected.PixelHeightUm);
        }

        throw new InvalidDataException($"The MetaXpress images in '{imageFolder}' carry no spatial calibration (MetaMorph or TIFF resolution tags), so Five cannot set um/pixel.");
    }

    private static void NoteTimePointsAndZ(MetaXpressHtd htd, List<ImageSource> sources, List<string> notes)
    {
        // Reported only when the HTD declares more timepoints than the folders found.
        if (htd.TimePoints > sources.Count)
        {
            var found = sources.Count == 1
                ? $"images were found for 1 ({(sources[0].SubFolder.Length > 0 ? sources[0].SubFolder : Path.GetFileName(sources[0].Folder))})"
                : $"images were found for {sources.Count}";
            notes.Add($"The HTD declares {htd.TimePoints} timepoints; {found}.");
        }

        if (htd.ZSeries && htd.ZSteps > 1)
        {
            notes.Add($"The HTD declares a {htd.ZSteps}-step Z series; Five loads the images in each timepoint folder itself (ZStep subfolders are not read).");
        }
    }

    private static IEnumerable<string> EnumerateTimePointFolders(string plateFolder)
    {
        if (string.IsNullOrWhiteSpace(plateFolder) || !Directory.Exists(plateFolder))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateDirectories(plateFolder)
            .Select(path => (Path: path, Match: TimePointFolder.Match(Path.GetFileName(path))))
            .Where(pair => pair.Match.Success)
            .OrderBy(pair => int.Parse(pair.Match.Groups["index"].Value, CultureInfo.InvariantCulture))
            .Select(pair => pair.Path)
            .ToList();
    }

    private static bool ContainsPlateImages(string? folder, string prefix)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return false;
        }

        // The prefix passed in already ends with an underscore; the match is on file name only and
        // ignores case.
        return EnumerateTiffs(folder).Any(path => Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lazy and top-level only. Sidecar "._" files are skipped, and .tif and .tiff are accepted in
    /// any case.
    /// </summary>
    private static IEnumerable<string> EnumerateTiffs(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            yield break;
        }

        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            if (name.StartsWith("._", StringComparison.Ordinal))
            {
                continue;
            }

            var extension = Path.GetExtension(name);
            if (extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) || extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
            {
                yield return path;
            }
        }
    }

    private static string MostCommonPrefix(IEnumerable<string> tiffs)
    {
        // GUID suffixes are stripped and thumbnails ignored before grouping prefixes
        // case-insensitively. The largest group wins; on a tie the stable sort keeps the group
        // first met in enumeration order, and "" is returned when nothing matches.
        return tiffs
            .Select(path => GenericName.Match(GuidSuffix.Replace(Path.GetFileNameWithoutExtension(path), "")))
            .Where(match => match.Success && !match.Groups["thumb"].Success)
            .GroupBy(match => match.Groups["prefix"].Value, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .FirstOrDefault() ?? "";
    }

    private static void ApplyPixelSizeCheck(VendorPlate plate, TiffTagSnapshot reference)
    {
        // The larger of the two binning factors is the one checked against the sensor.
        var binning = Math.Max(reference.BinningX, reference.BinningY);
        var check = CameraSensors.Check(plate.PixelWidthUm, plate.Magnification, binning, reference.ChipWidth, reference.ChipHeight);
        var settings = FormattableString.Invariant($"{reference.ObjectiveName} objective, {reference.BinningX}x{reference.BinningY} binning, {reference.ChipWidth}x{reference.ChipHeight} chip ({check.SensorUm:0.##} um sensor pixels) give {check.ExpectedUm:0.###} um/pixel");

        switch (check.Verdict)
        {
            case PixelSizeVerdict.BinningAppliedTwice:
            case PixelSizeVerdict.BinningMissing:
                // Both axes are scaled by the same ratio; for example, a stored 0.65 with a
                // corrected 1.3 doubles the pixel width and height.
                var factor = check.CorrectedUm / check.StoredUm;
                plate.PixelWidthUm *= factor;
                plate.PixelHeightUm *= factor;
                plate.Notes.Add(FormattableString.Invariant($"Pixel size corrected from {check.StoredUm:0.#####} to {plate.PixelWidthUm:0.#####} um/pixel: the recorded value is off by exactly the {binning}x binning ({(check.Verdict == PixelSizeVerdict.BinningAppliedTwice ? "applied twice" : "never applied")}); {settings}."));
                break;

            // Other verdicts leave the pixel size untouched and add no note.
            case PixelSizeVerdict.Inconsistent:
                plate.Notes.Add(FormattableString.Invariant($"Warning: recorded pixel size {check.StoredUm:0.#####} um/pixel disagrees with the acquisition settings ({settings}). Five kept the recorded value."));
                break;
        }
    }

    private static bool IsTransmittedLight(string channelName, TiffTagSnapshot tags)
    {
        // The channel name is checked first, then the TIFF illumination setting, then the
        // transmitted-light shutter flag.
        if (TransmittedLightName.IsMatch(channelName ?? ""))
        {
            return true;
        }

        return tags != null && (TransmittedLightName.IsMatch(tags.IlluminationSetting ?? "") || tags.TransmittedLightShutterOpen);
    }

    private static bool TryParseTiffDate(string? text, out DateTime value)
    {
        // The text is taken as local time and converted to UTC; null or whitespace fails to parse.
        return DateTime.TryParseExact((text ?? "").Trim(), TiffDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out value);
    }

    /// <summary>
    /// A record, so Distinct in DropCarriedForwardCopies compares by value. TimePoint and SubFolder
    /// are copied from the image source the file came from.
    /// </summary>
    private sealed record ParsedName(string FileName, string FullPath, int Row, int Column, int Site, int Wave, string Guid, int TimePoint = 0, string SubFolder = "");

    /// <summary>
    /// Mutable and shared across all image sources of one Read; AddNotes is meant to run once,
    /// after every source is matched.
    /// </summary>
    private sealed class MatchCounts
    {
        public int Thumbnails;
        public int Duplicates;
        public string FallbackPrefix = "";

        public void AddNotes(List<string> notes, string platePrefix)
        {
            if (FallbackPrefix.Length > 0)
            {
                notes.Add($"No image starts with the HTD name '{platePrefix}'; using the image prefix '{FallbackPrefix}' instead.");
            }

            if (Thumbnails > 0)
            {
                notes.Add($"Ignored {Thumbnails} MetaXpress thumbnail image(s).");
            }

            if (Duplicates > 0)
            {
                notes.Add($"Ignored {Duplicates} image(s) that repeat an already-seen well/site/wavelength.");
            }
        }
    }
}
