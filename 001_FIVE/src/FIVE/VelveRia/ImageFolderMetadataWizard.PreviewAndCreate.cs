/*
 * Scans the top level of one folder for supported image files and builds a metadata draft for
 * them. The draft comes from an existing metadata file if one is found; otherwise it comes from a
 * filename-token pattern inferred from those files. Preview then layers on plate ID, pixel
 * calibration, file roles, well, channel labels and image size, drawn from user answers, MetaData
 * XML sidecars and decoded images. Every Apply step writes into the same draft and appends to
 * shared evidence, question and warning lists, so their order matters. Create reruns Preview,
 * saves the draft, loads it back through the experiment loader to count images, and rolls the file
 * back if anything throws.
 */
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Builds or extends an image-folder metadata file from evidence already present in the folder.
/// </summary>
public static class ImageFolderMetadataWizard
{
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension output, which includes the leading
    /// dot.
    /// </summary>
    private static readonly string[] ImageExtensions =
    {
        ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp"
    };

    /// <summary>
    /// Matches "time" or "t" followed by digits when no letter comes right before, so "t3" in
    /// "A01_t3" matches but the "t5" inside "cat5" does not. The prefix text is kept so patterns
    /// and normalization can reuse the exact token.
    /// </summary>
    private static readonly Regex TimeRegex = new(
        @"(?i)(?<![a-z])(?<prefix>time|t)(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Alternatives are tried left to right at each position, so "field2" is captured with prefix
    /// "field" and "pos12" falls through "position" to "pos". The bare "s" alternative also accepts
    /// tokens such as "s2".
    /// </summary>
    private static readonly Regex FovRegex = new(
        @"(?i)(?<![a-z])(?<prefix>fov|fld|field|site|position|pos|tile|s)(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only consulted when no FOV token from FovRegex is found; the optional separator stays inside
    /// the prefix group, so "raft_7" records prefix "raft_".
    /// </summary>
    private static readonly Regex RaftRegex = new(
        @"(?i)(?<![a-z])(?<prefix>raft[- _]?)(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Channel tokens such as "w2", "wv1" or "ch01"; the same regex later decides generic labels
    /// and per-file channel indexes.
    /// </summary>
    private static readonly Regex WavelengthRegex = new(
        @"(?i)(?<![a-z])(?<prefix>channel|ch|wv|w)(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Z tokens are registered as informational pattern fields only (Used = false), so they never
    /// count as a used axis.
    /// </summary>
    private static readonly Regex ZRegex = new(
        @"(?i)(?<![a-z])(?<prefix>z)(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Row is one or two letters and column is 1 to 48, with an optional leading zero, followed by
    /// end, a separator or a dot. The negative lookahead stops "t5" or "w1" being read as row plus
    /// column unless a "well" prefix is present. For "A01_fld2", row is "A" and column is "01".
    /// </summary>
    private static readonly Regex WellRegex = new(
        @"(?i)(?<![a-z0-9])(?:(?<wellprefix>well[- _]?)|(?!(?:t|ch|wv|w)\d))(?<row>[a-z]{1,2})(?:[- _]?)(?<column>0?[1-9]|[1-3]\d|4[0-8])(?=$|[- _.])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Has no lookbehind, so "image" can match inside a longer word; it is only added, as
    /// informational, when no FOV field was found.
    /// </summary>
    private static readonly Regex ImageNumberRegex = new(
        @"(?i)(?<prefix>image)(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Indented output with null properties left out; shared by Serialize for the preview JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Creates a review-ready metadata draft without writing to disk.
    /// </summary>
    public static ImageFolderMetadataWizardPreview Preview(string folderPath,
        ImageFolderMetadataCreationAnswers? answers = null)
    {
        // Throws for a blank or missing folder; the returned full path is what the preview and
        // Create later use.
        string folder = NormalizeFolder(folderPath);
        // A null answers object behaves like an empty one, so a first call runs full inference and
        // returns every question.
        answers ??= new ImageFolderMetadataCreationAnswers();

        var imageFiles = EnumerateImageFiles(folder);
        if (imageFiles.Count == 0)
            throw new InvalidDataException("The selected folder does not contain a supported image file.");

        // When a metadata file already exists, its path becomes the output path and its contents
        // become the draft, so the filename pattern is not re-inferred.
        bool existingMetadata = ImageFolderMetadata.TryFind(folder, out string? existingPath);
        string outputPath = existingMetadata
            ? existingPath!
            : Path.Combine(folder, "FIV_ImageFolder.json");
        ImageFolderMetadata draft = existingMetadata
            ? ImageFolderMetadata.Load(existingPath!)
            : CreateDraft(folder, imageFiles);

        var evidence = new List<ImageFolderMetadataEvidence>();
        var questions = new List<ImageFolderMetadataQuestion>();
        var warnings = new List<string>();

        // Filename evidence is only meaningful for an inferred draft; a loaded draft instead gets
        // a single evidence entry naming the existing file.
        if (existingMetadata)
            evidence.Add(new ImageFolderMetadataEvidence(
                "existingMetadata", Path.GetFileName(existingPath!), "Existing image-folder metadata",
                "high"));
        else
            AddFilenameEvidence(draft, imageFiles, evidence);

        // Plate ID and calibration do not depend on file assignments, so they run before the
        // sidecars are read and the mapping is built.
        ApplyPlateId(folder, draft, answers, evidence);
        ApplyCalibration(folder, draft, answers, evidence, questions, warnings);

        // Sidecars are read once and shared: ApplyFileMapping uses their timestamps for ordering
        // and ApplyWavelengthLabels uses their channel names.
        var sidecars = ReadSidecarImageInfo(folder, imageFiles, evidence, warnings);
        // Mapping runs before MergeExplicitFiles because role overrides clear and rebuild Files;
        // merging afterwards lets user-supplied assignments replace the generated entries by file
        // name.
        ApplyFileMapping(draft, imageFiles, sidecars, answers, evidence, questions, existingMetadata);
        MergeExplicitFiles(draft, answers.Files);
        // Runs after the merge so explicit per-file wells can satisfy the well requirement.
        ApplyWell(draft, answers, questions, existingMetadata);
        // Runs after the mapping because the label fallback reads per-file Wavelength overrides
        // from the draft.
        ApplyWavelengthLabels(draft, imageFiles, sidecars, answers, evidence, questions);
        // Runs after calibration, which may already have filled image width and height and so
        // skips decoding.
        ApplyImageDimensions(imageFiles, draft, evidence);
        // Runs last so validation sees the final set of file assignments.
        ApplyAssignmentValidation(folder, draft, questions, warnings);
        draft.Notes = BuildNotes(draft.Notes, existingMetadata);

        string json = Serialize(draft);
        // Only required questions block creation; an optional question, such as generic wavelength
        // labels, leaves ready true.
        bool ready = true;
        for (int i = 0; i < questions.Count; i++)
        {
            if (questions[i].Required)
            {
                ready = false;
                break;
            }
        }

        // Only bare file names go to the caller, not full paths.
        var imageNames = new List<string>(imageFiles.Count);
        for (int i = 0; i < imageFiles.Count; i++)
            imageNames.Add(Path.GetFileName(imageFiles[i]));

        // The next-step text is chosen by readiness and tells the caller to pass the same answers
        // again.
        return new ImageFolderMetadataWizardPreview(
            folder,
            outputPath,
            existingMetadata,
            imageFiles.Count,
            imageNames,
            draft,
            json,
            evidence,
            questions,
            warnings,
            ready,
            ready
                ? "Review the draft and optional questions, then call image_folder_metadata_create " +
                  "with the same accepted answers."
                : "Ask the returned questions one at a time, rerun preview with accepted answers, " +
                  "and create only when readyToCreate is true.");
    }

    /// <summary>
    /// Cheaply detects only the explicit raw image-folder starting shape.
    /// This intentionally reads a single directory level and does not scan images.
    /// </summary>
    public static bool IsRawImageFolderCandidate(string folderPath)
    {
        // A blank or missing path is simply not a candidate; no exception is thrown here.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return false;
        // A folder that already has image-folder metadata is no longer a raw starting shape.
        if (ImageFolderMetadata.TryFind(folderPath, out _))
            return false;
        // A top-level INCELL_DB XML file, or any child directory that is not a known companion
        // directory, rules the folder out.
        if (File.Exists(Path.Combine(folderPath, INCELL_DB.DefaultDBXMLName)) ||
            HasLibraryTraversalChildren(folderPath))
            return false;

        // Any .xdce, .jdce or archive.zip at the top level marks a different source format; only
        // the first hit is needed, so the enumerator is advanced once instead of listing every
        // file.
        string[] nonTiffSources = { "*.xdce", "*.jdce", "archive.zip" };
        for (int i = 0; i < nonTiffSources.Length; i++)
        {
            using var source = Directory.EnumerateFiles(folderPath, nonTiffSources[i],
                SearchOption.TopDirectoryOnly).GetEnumerator();
            if (source.MoveNext())
                return false;
        }

        // Needs at least one file with a supported image extension; only names are checked, no
        // image is opened.
        if (EnumerateImageFiles(folderPath).Count == 0)
            return false;

        return !VendorPlateMetadata.FolderHasVendorMetadata(folderPath);
    }

    /// <summary>
    /// Returns true as soon as one direct child directory is not a known plate companion. IO and
    /// access errors also return true, so an unreadable folder is rejected as a candidate.
    /// </summary>
    private static bool HasLibraryTraversalChildren(string folderPath)
    {
        try
        {
            foreach (string child in Directory.EnumerateDirectories(
                         folderPath, "*", SearchOption.TopDirectoryOnly))
            {
                // Trailing separators are trimmed first because Path.GetFileName returns an empty
                // string for a path ending in a separator, and an empty name would never count as
                // a companion.
                if (!IsPlateOwnedCompanionDirectory(Path.GetFileName(
                        child.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))))
                    return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
        return false;
    }

    // Direct child directories we know a vendor or image-folder plate owns.
    // Anything else is a library/grouping container, not a plate.
    private static bool IsPlateOwnedCompanionDirectory(string folderName)
    {
        // A blank name is never a companion, so the caller treats it as a grouping child.
        if (string.IsNullOrWhiteSpace(folderName))
            return false;
        if (IsTimePointDirectory(folderName))
            return true;
        return folderName.Equals("MetaData", StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("JDCE_Info", StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("XDCE_Info", StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("XDCEInfo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts "timepoint" (any case) followed by one or more characters that char.IsDigit accepts:
    /// "TimePoint12" passes, while "timepoint" and "timepoint_3" fail.
    /// </summary>
    private static bool IsTimePointDirectory(string folderName)
    {
        if (!folderName.StartsWith("timepoint", StringComparison.OrdinalIgnoreCase) ||
            folderName.Length == "timepoint".Length)
            return false;
        for (int i = "timepoint".Length; i < folderName.Length; i++)
        {
            if (!char.IsDigit(folderName[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Writes the preview draft only after every required inference has an answer. Overwrite is explicit.
    /// </summary>
    public static ImageFolderMetadataWizardCreateResult Create(string folderPath,
        ImageFolderMetadataCreationAnswers answers, bool overwrite = false)
    {
        // Preview is rerun with the given answers so readiness reflects the folder as it is now,
        // not as it was at an earlier preview call.
        ImageFolderMetadataWizardPreview preview = Preview(folderPath, answers);
        if (!preview.ReadyToCreate)
        {
            // Collects the keys of every required question so the exception names each missing
            // answer.
            var unresolved = new List<string>();
            for (int i = 0; i < preview.Questions.Count; i++)
            {
                if (preview.Questions[i].Required)
                    unresolved.Add(preview.Questions[i].Key);
            }
            throw new InvalidDataException(
                "Required image-folder metadata is still unresolved: " + string.Join(", ", unresolved) +
                ". Run image_folder_metadata_preview and answer each required question first.");
        }

        // The output path is the existing metadata file when one was found, so extending existing
        // metadata also needs overwrite=true.
        bool hadExisting = File.Exists(preview.OutputPath);
        if (hadExisting && !overwrite)
            throw new IOException(
                "FIV_ImageFolder.json" +
                " already exists. Set overwrite=true only after reviewing the draft.");

        // The prior text is captured before saving so the catch block can restore it byte for byte
        // as text.
        string original = hadExisting ? File.ReadAllText(preview.OutputPath) : "";
        try
        {
            // Saving and then loading through the experiment loader means a draft the loader
            // rejects throws into the rollback below.
            preview.Draft.Save(preview.OutputPath);

            var experiment = INCELL_Folder.CreateWithImageFolderMetadata(
                preview.OutputPath, preview.Folder, null);
            // Counts distinct well labels case-insensitively and distinct FOV numbers: for example
            // 2 wells × 3 fields × 2 channels gives 12 images, 2 wells and 3 fields.
            var wells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fields = new HashSet<int>();
            for (int i = 0; i < experiment.XDCE.Images.Count; i++)
            {
                wells.Add(experiment.XDCE.Images[i].WellLabel);
                fields.Add(experiment.XDCE.Images[i].FOV);
            }

            // The returned JSON is read back from disk after saving, not taken from the preview
            // string.
            return new ImageFolderMetadataWizardCreateResult(
                preview.Folder,
                preview.OutputPath,
                hadExisting,
                experiment.XDCE.Images.Count,
                wells.Count,
                fields.Count,
                (int)experiment.XDCE.Wavelength_Count,
                File.ReadAllText(preview.OutputPath));
        }
        catch
        {
            // Any exception restores the previous file or removes the newly written one, then
            // rethrows the original exception unchanged.
            if (hadExisting)
                File.WriteAllText(preview.OutputPath, original);
            else if (File.Exists(preview.OutputPath))
                File.Delete(preview.OutputPath);
            throw;
        }
    }

    /// <summary>
    /// Builds a fresh draft from the naturally sorted files: the first file is the example, the
    /// extension is blank for a mixed folder, and default time point, FOV and wavelength start at
    /// 1, 0 and 0.
    /// </summary>
    private static ImageFolderMetadata CreateDraft(string folder, IReadOnlyList<string> files)
    {
        var metadata = new ImageFolderMetadata
        {
            PlateId = new DirectoryInfo(folder).Name,
            FilenamePattern =
            {
                FolderMeaning = "PlateID",
                Example = Path.GetFileName(files[0]),
                Extension = CommonExtension(files),
                DefaultTimePoint = 1,
                DefaultFov = 0,
                DefaultWavelength = 0,
                // One vendor-neutral decomposition for the whole folder; no per-file branching.
                Fields = InferPatternFields(files)
            }
        };

        // Without a FOV token in the pattern, FOVs are counted from file order starting at 0.
        bool fovInPattern = HasUsedField(metadata, "FOV");
        metadata.FilenamePattern.FovSource = fovInPattern ? "pattern" : "fileOrder";
        metadata.FilenamePattern.FovStart = fovInPattern ? null : 0;
        return metadata;
    }

    /// <summary>
    /// A non-blank answer wins, trimmed. Otherwise a plate ID loaded from existing metadata is
    /// kept, and the folder name fills in only when that value is blank.
    /// </summary>
    private static void ApplyPlateId(string folder, ImageFolderMetadata metadata,
        ImageFolderMetadataCreationAnswers answers, ICollection<ImageFolderMetadataEvidence> evidence)
    {
        if (!string.IsNullOrWhiteSpace(answers.PlateId))
        {
            metadata.PlateId = answers.PlateId.Trim();
            evidence.Add(new ImageFolderMetadataEvidence(
                "plateId", metadata.PlateId, "User answer", "high"));
            return;
        }

        if (string.IsNullOrWhiteSpace(metadata.PlateId))
            metadata.PlateId = new DirectoryInfo(folder).Name;
        evidence.Add(new ImageFolderMetadataEvidence(
            "plateId", metadata.PlateId, "Folder name", "high"));
    }

    /// <summary>
    /// Precedence is: calibration detected in the folder, then values already in the draft when no
    /// answer was given, then the user's answer, else two required questions. Detected calibration
    /// is applied even when the user supplied values.
    /// </summary>
    private static void ApplyCalibration(string folder, ImageFolderMetadata metadata,
        ImageFolderMetadataCreationAnswers answers,
        ICollection<ImageFolderMetadataEvidence> evidence,
        ICollection<ImageFolderMetadataQuestion> questions, ICollection<string> warnings)
    {
        var detected = ImageFolderCalibrationDetector.Detect(folder);
        if (detected.Found)
        {
            // The flag passed alongside the resolution is true only when the detector reported no
            // warning; a warning also lowers evidence confidence to "medium" and is copied into
            // the warnings list.
            metadata.ApplyCalibration(
                new ImageFolderCalibrationResolution
                {
                    Found = true,
                    PixelWidthUm = detected.PixelWidthUm,
                    PixelHeightUm = detected.PixelHeightUm,
                    ImageWidthPixels = detected.ImageWidthPixels,
                    ImageHeightPixels = detected.ImageHeightPixels,
                    Source = detected.Source,
                    SourceFile = detected.SourceFile,
                    Warning = detected.Warning
                },
                string.IsNullOrWhiteSpace(detected.Warning));
            evidence.Add(new ImageFolderMetadataEvidence(
                "pixelCalibration",
                FormatCalibration(detected.PixelWidthUm, detected.PixelHeightUm),
                $"{detected.Source}{SourceSuffix(detected.SourceFile)}",
                string.IsNullOrWhiteSpace(detected.Warning) ? "high" : "medium"));
            if (!string.IsNullOrWhiteSpace(detected.Warning))
                warnings.Add(detected.Warning!);
            return;
        }

        // Positive maps null, NaN, infinity and non-positive values to 0. A single known axis is
        // mirrored, so width 0.65 with no height becomes 0.65 × 0.65.
        double existingWidth = Positive(metadata.ImageMetadata.PixelWidthUm);
        double existingHeight = Positive(metadata.ImageMetadata.PixelHeightUm);
        if (existingWidth <= 0 && existingHeight > 0) existingWidth = existingHeight;
        if (existingHeight <= 0 && existingWidth > 0) existingHeight = existingWidth;
        // Existing values are kept only when the answers give neither axis; any positive answered
        // axis goes on to replace them below.
        if (existingWidth > 0 && existingHeight > 0 &&
            Positive(answers.PixelWidthUm) <= 0 && Positive(answers.PixelHeightUm) <= 0)
        {
            metadata.ImageMetadata.PixelWidthUm = existingWidth;
            metadata.ImageMetadata.PixelHeightUm = existingHeight;
            evidence.Add(new ImageFolderMetadataEvidence(
                "pixelCalibration",
                FormatCalibration(existingWidth, existingHeight),
                string.IsNullOrWhiteSpace(metadata.ImageMetadata.CalibrationSource)
                    ? "Existing FIV_ImageFolder.json"
                    : metadata.ImageMetadata.CalibrationSource +
                      SourceSuffix(metadata.ImageMetadata.CalibrationSourceFile),
                metadata.ImageMetadata.CalibrationVerified ? "high" : "medium"));
            return;
        }

        // Answers are mirrored the same way, and the result is marked verified with the user as
        // its source.
        double answerWidth = Positive(answers.PixelWidthUm);
        double answerHeight = Positive(answers.PixelHeightUm);
        if (answerWidth <= 0 && answerHeight > 0) answerWidth = answerHeight;
        if (answerHeight <= 0 && answerWidth > 0) answerHeight = answerWidth;
        if (answerWidth > 0 && answerHeight > 0)
        {
            metadata.ImageMetadata.PixelWidthUm = answerWidth;
            metadata.ImageMetadata.PixelHeightUm = answerHeight;
            metadata.ImageMetadata.CalibrationSource = "User confirmed";
            metadata.ImageMetadata.CalibrationSourceFile = "FIV_ImageFolder.json";
            metadata.ImageMetadata.CalibrationVerified = true;
            evidence.Add(new ImageFolderMetadataEvidence(
                "pixelCalibration", FormatCalibration(answerWidth, answerHeight),
                "User answer", "high"));
            return;
        }

        // Hints come from whatever partial values the draft holds; PositiveText gives an empty
        // hint for missing or non-positive values.
        string widthHint = PositiveText(metadata.ImageMetadata.PixelWidthUm);
        string heightHint = PositiveText(metadata.ImageMetadata.PixelHeightUm);
        questions.Add(new ImageFolderMetadataQuestion(
            "pixelWidthUm", "What physical width does one pixel represent, in micrometers per pixel?",
            widthHint, widthHint, Array.Empty<string>(),
            "No usable OME PhysicalSize, TIFF resolution calibration, or supported sidecar " +
            "calibration was found.", true));
        // The height question falls back to the width hint as its suggested value when no height
        // is known, matching the mirroring rule above.
        questions.Add(new ImageFolderMetadataQuestion(
            "pixelHeightUm",
            "What physical height does one pixel represent, in micrometers per pixel? Provide " +
            "one axis only when pixels are square.",
            heightHint, string.IsNullOrWhiteSpace(heightHint) ? widthHint : heightHint,
            Array.Empty<string>(),
            "X and Y may differ. When only one positive value is supplied, the wizard mirrors it to the other axis.",
            true));
    }

    /// <summary>
    /// Decides how files map to fields of view, trying in order: a FOV token in the pattern, a
    /// single file, filename variation fully explained by known axes (new drafts only), an existing
    /// mapping with no new role answer, and finally a user-chosen role. Each branch returns after
    /// adding its evidence or question.
    /// </summary>
    private static void ApplyFileMapping(ImageFolderMetadata metadata, IReadOnlyList<string> files,
        IReadOnlyList<SidecarImageInfo> sidecars, ImageFolderMetadataCreationAnswers answers,
        ICollection<ImageFolderMetadataEvidence> evidence,
        ICollection<ImageFolderMetadataQuestion> questions, bool existingMetadata)
    {
        if (HasUsedField(metadata, "FOV"))
        {
            metadata.FilenamePattern.FovSource = "pattern";
            metadata.FilenamePattern.FovStart = null;
            evidence.Add(new ImageFolderMetadataEvidence(
                "fileRole", "FOVs parsed from filename", "Filename pattern", "high"));
            return;
        }

        // One file can only be one field; its FOV number is the answered start, or 0.
        if (files.Count == 1)
        {
            metadata.FilenamePattern.FovSource = "fileOrder";
            metadata.FilenamePattern.FovStart = answers.FovStart ?? 0;
            evidence.Add(new ImageFolderMetadataEvidence(
                "fileRole", "single FOV", "One image file", "high"));
            return;
        }

        // A filename pattern that already names every non-empty numeric variation distinguishes
        // FOVs without any vendor sidecar XML. Use a constant fallback rather than enumerating
        // the supplementary files as fieldsOfView.
        if (!existingMetadata && FilenameVariationIsFullyDescribed(files))
        {
            metadata.FilenamePattern.FovSource = "pattern";
            metadata.FilenamePattern.FovStart = null;
            metadata.FilenamePattern.DefaultFov = answers.FovStart ?? 0;
            evidence.Add(new ImageFolderMetadataEvidence(
                "fileRole", "known filename axes at one FOV",
                "All filename variation is explained by well, timepoint, or wavelength tokens",
                "high"));
            return;
        }

        // Existing metadata keeps its FOV source unless the caller answers a new file role.
        if (existingMetadata && string.IsNullOrWhiteSpace(answers.FileRole))
        {
            evidence.Add(new ImageFolderMetadataEvidence(
                "fileRole", metadata.FilenamePattern.FovSource,
                "Existing FIV_ImageFolder.json", "high"));
            return;
        }

        // An unknown or blank role normalizes to "", and a complete explicit mapping without a
        // role answer is taken as role "explicit".
        string role = NormalizeFileRole(answers.FileRole);
        bool completeExplicit = HasCompleteExplicitMapping(files, answers.Files);
        if (string.IsNullOrWhiteSpace(role) && completeExplicit)
            role = "explicit";
        if (string.IsNullOrWhiteSpace(role))
        {
            // A sidecar list proves a consistent cardinality and, usually, acquisition order.
            // It still cannot prove which file role the filenames encode.
            metadata.FilenamePattern.FovSource = "fileOrder";
            metadata.FilenamePattern.FovStart = answers.FovStart ?? 0;
            // The suggestion only mentions sidecar order when every image was matched to a
            // sidecar; the question stays required either way.
            string orderEvidence = sidecars.Count == files.Count
                ? "Acquisition sidecar order"
                : "Ordinal filename order";
            evidence.Add(new ImageFolderMetadataEvidence(
                "suggestedFileRole", "fovs", orderEvidence, "medium"));
            questions.Add(new ImageFolderMetadataQuestion(
                "fileRole",
                "What changes between these image files?",
                "",
                "fovs",
                new[] { "fovs", "wavelengths", "timepoints", "explicit" },
                "No FOV token was found. File order alone cannot prove whether files are fields, " +
                "channels, or time points.",
                true));
            return;
        }

        // Explicit mode needs one complete assignment per file; the two hint fields show the
        // supplied count against the expected count.
        if (role == "explicit" && !completeExplicit)
        {
            questions.Add(new ImageFolderMetadataQuestion(
                "fileAssignments",
                "Provide one explicit assignment for every image file, including at least one " +
                "changing axis per file.",
                answers.Files.Length.ToString(CultureInfo.InvariantCulture) + " assignments",
                files.Count.ToString(CultureInfo.InvariantCulture) + " assignments",
                Array.Empty<string>(),
                "Explicit mapping was selected, but the supplied fileAssignments are incomplete.",
                true));
            return;
        }

        // Files are ordered by sidecar StartTime when every file has a sidecar, otherwise by the
        // natural folder order; role overrides then number them in that order.
        var ordered = OrderFiles(files, sidecars);
        ApplyRoleOverrides(metadata, ordered, role, answers.FovStart ?? 0);
        evidence.Add(new ImageFolderMetadataEvidence("fileRole", role, "User answer", "high"));
    }

    /// <summary>
    /// Stores a normalized answered well first, then returns early in four cases: wells are in the
    /// pattern, existing metadata already has a default well, every explicit file names a well, or
    /// the caller answered a well. Otherwise it seeds a default and asks a required question.
    /// </summary>
    private static void ApplyWell(ImageFolderMetadata metadata,
        ImageFolderMetadataCreationAnswers answers,
        ICollection<ImageFolderMetadataQuestion> questions, bool existingMetadata)
    {
        // Answers such as "b03" are stored as "B - 3" even when the pattern also carries wells.
        if (!string.IsNullOrWhiteSpace(answers.DefaultWellLabel))
            metadata.FilenamePattern.DefaultWellLabel = NormalizeWellLabel(answers.DefaultWellLabel);

        if (HasUsedField(metadata, "WellRow") && HasUsedField(metadata, "WellColumn"))
            return;

        if (existingMetadata &&
            !string.IsNullOrWhiteSpace(metadata.FilenamePattern.DefaultWellLabel))
            return;

        if (AllExplicitFilesHaveWell(answers.Files))
            return;

        if (!string.IsNullOrWhiteSpace(answers.DefaultWellLabel))
            return;

        // The seeded default is the draft's current label or "A - 1", and it is offered as the
        // suggested answer.
        string widthHint = string.IsNullOrWhiteSpace(metadata.FilenamePattern.DefaultWellLabel)
            ? "A - 1"
            : metadata.FilenamePattern.DefaultWellLabel!;
        metadata.FilenamePattern.DefaultWellLabel = widthHint;
        questions.Add(new ImageFolderMetadataQuestion(
            "defaultWellLabel", "Which plate well contains these images?",
            "", widthHint, Array.Empty<string>(),
            "The filenames and supported metadata do not identify a well.", true));
    }

    /// <summary>
    /// Answered labels (trimmed, blanks dropped) win outright. Otherwise a draft with no labels is
    /// filled from consistent sidecar channel names, or else from filename channel tokens.
    /// </summary>
    private static void ApplyWavelengthLabels(ImageFolderMetadata metadata,
        IReadOnlyList<string> files, IReadOnlyList<SidecarImageInfo> sidecars,
        ImageFolderMetadataCreationAnswers answers,
        ICollection<ImageFolderMetadataEvidence> evidence,
        ICollection<ImageFolderMetadataQuestion> questions)
    {
        var supplied = CleanLabels(answers.WavelengthLabels);
        if (supplied.Count > 0)
        {
            metadata.ImageMetadata.WavelengthLabels = supplied;
            evidence.Add(new ImageFolderMetadataEvidence(
                "wavelengthLabels", string.Join(", ", supplied), "User answer", "high"));
            return;
        }

        var sidecarLabels = InferSidecarWavelengthLabels(sidecars, metadata);
        // Labels loaded from existing metadata are left in place; inference only fills an empty
        // list.
        if (metadata.ImageMetadata.WavelengthLabels.Count == 0)
            metadata.ImageMetadata.WavelengthLabels = sidecarLabels.Count > 0
                ? sidecarLabels
                : InferWavelengthLabels(files, metadata);

        // Labels are generic when every one looks like "ch00", "w2" or "wv1"; a single name such
        // as "DAPI" makes the set specific.
        bool generic = true;
        for (int i = 0; i < metadata.ImageMetadata.WavelengthLabels.Count; i++)
        {
            if (!Regex.IsMatch(metadata.ImageMetadata.WavelengthLabels[i], @"^(?i:ch|wv|w)\d+$",
                    RegexOptions.CultureInvariant))
            {
                generic = false;
                break;
            }
        }
        string suggestion = string.Join(", ", metadata.ImageMetadata.WavelengthLabels);
        evidence.Add(new ImageFolderMetadataEvidence(
            "wavelengthLabels", suggestion,
            sidecarLabels.Count > 0
                ? "Acquisition sidecar channel names"
                : HasUsedField(metadata, "Wavelength") ? "Filename channel tokens" : "Single-channel fallback",
            generic ? "medium" : "high"));
        // Generic labels give an optional question, so they never block creation.
        if (generic)
        {
            questions.Add(new ImageFolderMetadataQuestion(
                "wavelengthLabels", "What are the channel or stain names, in internal channel order?",
                suggestion, suggestion, Array.Empty<string>(),
                "Channel indexes are known, but semantic wavelength names are not present. Generic " +
                "labels remain valid if names are unavailable.", false));
        }
    }

    /// <summary>
    /// Decomposes a filename by regex group index, in whatever order the tokens physically
    /// occur. No filename prefix convention is assumed: the suffix delimited by a token may
    /// itself contain an underscore.
    /// </summary>
    private static List<ImageFolderPatternField> InferPatternFields(IReadOnlyList<string> files)
    {
        // Token positions come from the first file only, but AddTokenCandidate keeps a field only
        // if every file matches its regex. For "A01_fld2_w1" the fields sort by position as
        // WellRow, WellColumn, FOV (prefix "fld"), Wavelength (prefix "w").
        string exampleStem = Path.GetFileNameWithoutExtension(files[0]);
        var candidates = new List<PatternCandidate>();

        AddTokenCandidate(candidates, files, exampleStem, TimeRegex, "TimePoint", used: true);
        AddWellCandidates(candidates, files, exampleStem);
        AddTokenCandidate(candidates, files, exampleStem, FovRegex, "FOV", used: true);
        // Raft numbering is only tried when no FOV token was found.
        if (!HasCandidate(candidates, "FOV")) AddTokenCandidate(candidates, files, exampleStem, RaftRegex, "FOV", used: true);
        AddTokenCandidate(candidates, files, exampleStem, WavelengthRegex, "Wavelength", used: true);
        AddTokenCandidate(candidates, files, exampleStem, ZRegex, "ZIndex", used: false);
        bool fovUsed = false;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].Field.Field.Equals("FOV", StringComparison.OrdinalIgnoreCase)) { fovUsed = true; break; }
        }
        // An image-number token is recorded only when no FOV field exists, and then only as
        // informational.
        if (!fovUsed) AddTokenCandidate(candidates, files, exampleStem, ImageNumberRegex, "ImageNumber", used: false);

        // Sorting by the prefix position in the example stem gives the fields in the order the
        // tokens physically appear in the name.
        candidates.Sort((left, right) => left.Index.CompareTo(right.Index));
        var fields = new List<ImageFolderPatternField>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
            fields.Add(candidates[i].Field);
        return fields;
    }

    /// <summary>
    /// Field names are compared case-insensitively.
    /// </summary>
    private static bool HasCandidate(IReadOnlyCollection<PatternCandidate> candidates, string fieldName)
    {
        foreach (var c in candidates)
            if (c.Field.Field.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Registers a single-group token (for example FOV, T, ch or z followed by a number)
    /// as a decomposition field signal, provided every file in the folder actually contains it.
    /// </summary>
    private static void AddTokenCandidate(ICollection<PatternCandidate> candidates,
        IReadOnlyList<string> files, string exampleStem, Regex regex,
        string fieldName, bool used)
    {
        // Nothing is added unless the first file matches and every other file matches too, so a
        // token present in only some files never becomes a field.
        Match example = regex.Match(exampleStem);
        if (!example.Success || !AllMatch(files, regex))
            return;

        var tokenGroup = example.Groups["value"];
        var prefixGroup = example.Groups["prefix"];
        // OneIndexed becomes false as soon as any file's first match has value 0: values 0..2 give
        // false, while 1..3 keep it true.
        bool oneIndexed = true;
        for (int i = 0; i < files.Count; i++)
        {
            if (int.TryParse(
                    regex.Match(Path.GetFileNameWithoutExtension(files[i])).Groups["value"].Value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) &&
                value == 0)
            {
                oneIndexed = false;
                break;
            }
        }

        // The prefix text is taken from the first file as written, so "T3" records prefix "T"; the
        // suffix delimiter is the single character after the number, if it is one of "_", "-", "."
        // or space.
        candidates.Add(new PatternCandidate(prefixGroup.Index, new ImageFolderPatternField
        {
            Field = fieldName,
            Used = used,
            Type = "int",
            Prefix = prefixGroup.Value,
            SuffixDelimiter = DelimiterAfter(exampleStem, tokenGroup.Index + tokenGroup.Length),
            OneIndexed = oneIndexed
        }));
    }

    private static void AddWellCandidates(ICollection<PatternCandidate> candidates,
        IReadOnlyList<string> files, string exampleStem)
    {
        // Wells need a match in every file, like other tokens, but produce two fields keyed by
        // their own positions so they sort correctly around other tokens.
        Match example = WellRegex.Match(exampleStem);
        if (!example.Success || !AllMatch(files, WellRegex))
            return;

        var rowGroup = example.Groups["row"];
        var columnGroup = example.Groups["column"];
        var prefixGroup = example.Groups["wellprefix"];
        // The row records a "well" prefix only when the name used one, and has no suffix delimiter
        // because the column follows it directly or after an optional separator.
        candidates.Add(new PatternCandidate(rowGroup.Index, new ImageFolderPatternField
        {
            Field = "WellRow",
            Used = true,
            Type = "char",
            Prefix = prefixGroup.Success ? prefixGroup.Value : "",
            SuffixDelimiter = "",
            OneIndexed = false
        }));
        candidates.Add(new PatternCandidate(columnGroup.Index, new ImageFolderPatternField
        {
            Field = "WellColumn",
            Used = true,
            Type = "int",
            Prefix = "",
            SuffixDelimiter = DelimiterAfter(exampleStem, columnGroup.Index + columnGroup.Length),
            OneIndexed = true
        }));
    }

    /// <summary>
    /// Reads each XML file directly inside MetaData, takes its first Name element and links it to
    /// the first image whose stem contains that name. A missing or unparsable StartTime becomes
    /// DateTime.MaxValue so such entries sort last.
    /// </summary>
    private static List<SidecarImageInfo> ReadSidecarImageInfo(string folder,
        IReadOnlyList<string> imageFiles, ICollection<ImageFolderMetadataEvidence> evidence,
        ICollection<string> warnings)
    {
        var result = new List<SidecarImageInfo>();
        string dir = Path.Combine(folder, "MetaData");
        if (!Directory.Exists(dir)) return result;

        foreach (string xml in Directory.EnumerateFiles(dir, "*.xml", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var document = XDocument.Load(xml, LoadOptions.None);
                string imageName = FirstElementValue(document, "Name");
                // XML files without a name, or whose name matches no image, are skipped silently.
                if (string.IsNullOrWhiteSpace(imageName)) continue;
                string imageFile = FindImageForSidecar(imageFiles, imageName);
                if (string.IsNullOrWhiteSpace(imageFile)) continue;
                DateTime timestamp = DateTime.MaxValue;
                if (!DateTime.TryParse(FirstElementValue(document, "StartTime"),
                        CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out timestamp))
                    timestamp = DateTime.MaxValue;
                result.Add(new SidecarImageInfo(
                    imageFile, timestamp, Path.GetFileName(xml),
                    ReadSidecarChannelLabels(document)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                System.Xml.XmlException)
            {
                // IO, access and XML parse failures are turned into warnings so one bad sidecar
                // does not stop the preview; other exception types still propagate.
                warnings.Add(
                    $"Could not read sidecar metadata {Path.GetFileName(xml)}: {ex.Message}");
            }
        }

        // After deduplication each image has at most one entry, so a count equal to the image
        // count means every image was matched.
        DeduplicateSidecars(result);
        if (result.Count == imageFiles.Count)
            evidence.Add(new ImageFolderMetadataEvidence(
                "acquisitionOrder", result.Count.ToString(CultureInfo.InvariantCulture) + " images matched",
                "MetaData XML image names and StartTime",
                "high"));
        return result;
    }

    /// <summary>
    /// The explicit role leaves Files as it is, so MergeExplicitFiles can supply the assignments.
    /// Any other role replaces Files with one override per ordered file: FOVs count up from
    /// fovStart, wavelengths from 0, time points from 1. Three files with fovStart 1 become FOVs 1,
    /// 2, 3.
    /// </summary>
    private static void ApplyRoleOverrides(ImageFolderMetadata metadata,
        IReadOnlyList<string> files, string role, int fovStart)
    {
        if (role == "explicit")
            return;

        metadata.Files.Clear();
        metadata.FilenamePattern.FovSource = "pattern";
        metadata.FilenamePattern.FovStart = null;
        metadata.FilenamePattern.DefaultFov = fovStart;
        for (int i = 0; i < files.Count; i++)
        {
            var file = new ImageFolderFileOverride
            {
                FileName = Path.GetFileName(files[i])
            };
            if (role == "fovs") file.Fov = fovStart + i;
            else if (role == "wavelengths") file.Wavelength = i;
            else if (role == "timepoints") file.TimePoint = i + 1;
            metadata.Files.Add(file);
        }
    }

    /// <summary>
    /// Merges by trimmed file name, case-insensitively. A supplied entry replaces the existing
    /// entry for that name as a whole, not field by field. Entries with blank names are dropped,
    /// and the result is sorted by file name. A null or empty list leaves Files untouched.
    /// </summary>
    private static void MergeExplicitFiles(ImageFolderMetadata metadata,
        IReadOnlyList<ImageFolderFileOverride>? supplied)
    {
        if (supplied == null || supplied.Count == 0)
            return;
        var byName = new Dictionary<string, ImageFolderFileOverride>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < metadata.Files.Count; i++)
        {
            var existing = metadata.Files[i];
            if (existing != null && !string.IsNullOrWhiteSpace(existing.FileName))
                byName[existing.FileName.Trim()] = existing;
        }
        for (int i = 0; i < supplied.Count; i++)
        {
            var file = supplied[i];
            if (file != null && !string.IsNullOrWhiteSpace(file.FileName))
                byName[file.FileName.Trim()] = file;
        }
        metadata.Files.Clear();
        foreach (var file in byName)
            metadata.Files.Add(file.Value);
        metadata.Files.Sort(
            (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.FileName, right.FileName));
    }

    private static bool HasCompleteExplicitMapping(IReadOnlyList<string> files,
        IReadOnlyList<ImageFolderFileOverride>? supplied)
    {
        // The explicit escape hatch is whole-plate, not a partial override for the filename split.
        if (supplied == null || supplied.Count != files.Count)
            return false;
        // Each entry must be named and set at least one of Fov, Wavelength or TimePoint. Duplicate
        // names shrink the set, so with files a, b, c and entries a, a, b the check for c fails.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < supplied.Count; i++)
        {
            if (supplied[i] == null || string.IsNullOrWhiteSpace(supplied[i].FileName))
                return false;
            if (!supplied[i].Fov.HasValue && !supplied[i].Wavelength.HasValue &&
                !supplied[i].TimePoint.HasValue)
                return false;
            names.Add(supplied[i].FileName.Trim());
        }
        for (int i = 0; i < files.Count; i++)
        {
            if (!names.Contains(Path.GetFileName(files[i])))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Every supplied entry needs either a well label or both a row and a column; a null or empty
    /// list never counts as complete.
    /// </summary>
    private static bool AllExplicitFilesHaveWell(
        IReadOnlyList<ImageFolderFileOverride>? supplied)
    {
        if (supplied == null || supplied.Count == 0)
            return false;
        for (int i = 0; i < supplied.Count; i++)
        {
            var file = supplied[i];
            if (file == null || (string.IsNullOrWhiteSpace(file.WellLabel) &&
                (string.IsNullOrWhiteSpace(file.WellRow) || !file.WellColumn.HasValue)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds labels from filename channel tokens. When any file has channel value 0, values are
    /// used unchanged as indexes; otherwise each value is reduced by one, with a floor of 0. Gaps
    /// get "chNN" labels: w1 and w3 become ["w1", "ch01", "w3"].
    /// </summary>
    private static List<string> InferWavelengthLabels(IReadOnlyList<string> files,
        ImageFolderMetadata metadata)
    {
        var result = new List<string>();
        if (HasUsedField(metadata, "Wavelength"))
        {
            var byIndex = new Dictionary<int, string>();
            bool oneIndexed = false;
            for (int i = 0; i < files.Count; i++)
            {
                Match match = WavelengthRegex.Match(Path.GetFileNameWithoutExtension(files[i]));
                if (match.Success && int.TryParse(match.Groups["value"].Value, out int value) && value == 0)
                    oneIndexed = true;
            }
            for (int i = 0; i < files.Count; i++)
            {
                Match match = WavelengthRegex.Match(Path.GetFileNameWithoutExtension(files[i]));
                if (match.Success && int.TryParse(match.Groups["value"].Value, out int value))
                {
                    int clean = oneIndexed ? value : Math.Max(0, value - 1);
                    // The label keeps the prefix and digits as written in the file name, and a
                    // later file with the same index overwrites an earlier one.
                    byIndex[clean] = match.Groups["prefix"].Value + match.Groups["value"].Value;
                }
            }
            int count = 0;
            foreach (int key in byIndex.Keys)
                count = Math.Max(count, key + 1);
            for (int i = 0; i < count; i++)
                result.Add(byIndex.TryGetValue(i, out string? label) ? label : "ch" + i.ToString("00"));
        }

        // Without channel tokens, the count comes from the largest per-file Wavelength override
        // plus one, with a minimum of one: three files under the wavelengths role give "ch00",
        // "ch01", "ch02"; none give "ch00".
        if (result.Count == 0)
        {
            int maximum = 1;
            for (int i = 0; i < metadata.Files.Count; i++)
            {
                if (metadata.Files[i].Wavelength.HasValue)
                    maximum = Math.Max(maximum, metadata.Files[i].Wavelength!.Value + 1);
            }
            for (int i = 0; i < maximum; i++)
                result.Add("ch" + i.ToString("00", CultureInfo.InvariantCulture));
        }
        return result;
    }

    /// <summary>
    /// Sidecars that list several channels must all agree in order, and the first such list is
    /// returned; any disagreement returns an empty list. Otherwise single-channel sidecars are
    /// placed at an index taken from per-file overrides or filename tokens. A conflict at one
    /// index, or a gap in the indexes, returns an empty list.
    /// </summary>
    private static List<string> InferSidecarWavelengthLabels(
        IReadOnlyList<SidecarImageInfo> sidecars, ImageFolderMetadata metadata)
    {
        var result = new List<string>();
        for (int i = 0; i < sidecars.Count; i++)
        {
            IReadOnlyList<string> channelLabels = sidecars[i].ChannelLabels;
            if (channelLabels.Count > 1)
            {
                if (result.Count == 0)
                    result.AddRange(channelLabels);
                else if (!SameLabels(result, channelLabels))
                    return new List<string>();
            }
        }
        if (result.Count > 0)
            return result;

        var indexesByFile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < metadata.Files.Count; i++)
        {
            var file = metadata.Files[i];
            if (file.Wavelength.HasValue && !string.IsNullOrWhiteSpace(file.FileName))
                indexesByFile[file.FileName] = file.Wavelength.Value;
        }
        // Uses the same rule as InferWavelengthLabels: any zero channel value means indexes are
        // used as written, otherwise they are shifted down by one.
        bool oneIndexedFilenames = false;
        for (int i = 0; i < sidecars.Count; i++)
        {
            Match match = WavelengthRegex.Match(
                Path.GetFileNameWithoutExtension(sidecars[i].ImageFile));
            if (match.Success && int.TryParse(match.Groups["value"].Value, out int value) &&
                value == 0)
            {
                oneIndexedFilenames = true;
                break;
            }
        }
        var byIndex = new Dictionary<int, string>();
        string singleLabel = "";
        // Stays true only while every sidecar carries exactly one label and all those labels agree
        // ignoring case.
        bool singleChannel = sidecars.Count > 0;
        for (int i = 0; i < sidecars.Count; i++)
        {
            if (sidecars[i].ChannelLabels.Count != 1)
            {
                singleChannel = false;
                continue;
            }
            string label = sidecars[i].ChannelLabels[0];
            if (string.IsNullOrWhiteSpace(singleLabel))
                singleLabel = label;
            else if (!singleLabel.Equals(label, StringComparison.OrdinalIgnoreCase))
                singleChannel = false;
            string file = Path.GetFileName(sidecars[i].ImageFile);
            int index;
            // A per-file Wavelength override takes priority over the filename token; a sidecar
            // with neither still contributes to the single-label check.
            if (!indexesByFile.TryGetValue(file, out index))
            {
                Match filenameChannel = WavelengthRegex.Match(
                    Path.GetFileNameWithoutExtension(file));
                if (!filenameChannel.Success ||
                    !int.TryParse(filenameChannel.Groups["value"].Value, out int filenameIndex))
                    continue;
                index = oneIndexedFilenames ? filenameIndex : Math.Max(0, filenameIndex - 1);
            }
            string existing;
            if (byIndex.TryGetValue(index, out existing) &&
                !existing.Equals(label, StringComparison.OrdinalIgnoreCase))
                return new List<string>();
            byIndex[index] = label;
        }
        // With no index at all, a consistent single label across every sidecar is returned as a
        // one-channel list.
        if (byIndex.Count == 0)
            return singleChannel && !string.IsNullOrWhiteSpace(singleLabel)
                ? new List<string> { singleLabel }
                : new List<string>();
        int count = 0;
        foreach (int key in byIndex.Keys)
            count = Math.Max(count, key + 1);
        // Indexes must be contiguous from 0: sidecars on w1 "DAPI" and w2 "GFP" give ["DAPI",
        // "GFP"], but w1 and w3 alone give an empty list.
        if (byIndex.Count != count)
            return new List<string>();
        var labels = new List<string>(count);
        for (int i = 0; i < count; i++)
            labels.Add(byIndex[i]);
        return labels;
    }

    /// <summary>
    /// Order-sensitive comparison that ignores case.
    /// </summary>
    private static bool SameLabels(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int i = 0; i < left.Count; i++)
        {
            if (!left[i].Equals(right[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Skips decoding when width and height are already positive. Otherwise it takes the size of
    /// the first non-empty file that OpenCV decodes to a non-empty image, and records it as
    /// evidence.
    /// </summary>
    private static void ApplyImageDimensions(IReadOnlyList<string> files,
        ImageFolderMetadata metadata, ICollection<ImageFolderMetadataEvidence> evidence)
    {
        if (metadata.ImageMetadata.ImageWidthPixels > 0 &&
            metadata.ImageMetadata.ImageHeightPixels > 0)
            return;

        for (int i = 0; i < files.Count; i++)
        {
            if (new FileInfo(files[i]).Length <= 0)
                continue;
            try
            {
                using OpenCvSharp.Mat image = OpenCvSharp.Cv2.ImRead(
                    files[i], OpenCvSharp.ImreadModes.Unchanged);
                if (image.Empty() || image.Width <= 0 || image.Height <= 0)
                    continue;
                metadata.ImageMetadata.ImageWidthPixels = image.Width;
                metadata.ImageMetadata.ImageHeightPixels = image.Height;
                evidence.Add(new ImageFolderMetadataEvidence(
                    "imageDimensions",
                    $"{image.Width.ToString(CultureInfo.InvariantCulture)} x " +
                    $"{image.Height.ToString(CultureInfo.InvariantCulture)} pixels",
                    $"Decoded image header ({Path.GetFileName(files[i])})", "high"));
                break;
            }
            catch (OpenCvSharp.OpenCVException)
            {
                // Try the next image.
            }
        }
    }

    /// <summary>
    /// Only reorders when every file has a sidecar, sorting by StartTime, with file name as the
    /// tie-break. Files without a timestamp hold MaxValue and therefore come last.
    /// </summary>
    private static List<string> OrderFiles(IReadOnlyList<string> files,
        IReadOnlyList<SidecarImageInfo> sidecars)
    {
        if (sidecars.Count != files.Count)
            return new List<string>(files);

        var ordered = new List<SidecarImageInfo>(sidecars);
        ordered.Sort((left, right) =>
        {
            int compare = left.Timestamp.CompareTo(right.Timestamp);
            return compare != 0
                ? compare
                : StringComparer.OrdinalIgnoreCase.Compare(left.ImageFile, right.ImageFile);
        });
        var names = new List<string>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
            names.Add(ordered[i].ImageFile);
        return names;
    }

    /// <summary>
    /// Validates the draft against the folder using the fixed arguments shown. Each error becomes a
    /// warning, and a single required question asks for corrected explicit assignments; the loop
    /// keeps that question from being added twice.
    /// </summary>
    private static void ApplyAssignmentValidation(string folder, ImageFolderMetadata metadata,
        ICollection<ImageFolderMetadataQuestion> questions, ICollection<string> warnings)
    {
        ImageFolderAssignmentValidationResult validation =
            metadata.ValidateAssignments(folder, (short)1, "A - 1");
        if (validation.IsValid)
            return;

        for (int i = 0; i < validation.Errors.Count; i++)
            warnings.Add(validation.Errors[i].Message);
        foreach (var question in questions)
        {
            if (question.Key.Equals("assignmentValidation", StringComparison.Ordinal))
                return;
        }
        questions.Add(new ImageFolderMetadataQuestion(
            "assignmentValidation",
            "Correct the per-file assignments so every image has a unique well/FOV/wavelength/timepoint identity.",
            validation.Errors.Count.ToString(CultureInfo.InvariantCulture) + " assignment error(s)",
            "Use fileRole=explicit and provide corrected fileAssignments",
            Array.Empty<string>(),
            "Duplicate identities are unreachable through normal GetField lookup and unmatched overrides do not affect any image.",
            true));
    }

    /// <summary>
    /// Only used for new drafts: it records the image count, the common extension or a
    /// mixed-extension note, and the inferred fields, with unused ones marked informational.
    /// </summary>
    private static void AddFilenameEvidence(ImageFolderMetadata metadata,
        IReadOnlyList<string> files, ICollection<ImageFolderMetadataEvidence> evidence)
    {
        evidence.Add(new ImageFolderMetadataEvidence(
            "images", files.Count.ToString(CultureInfo.InvariantCulture), "Folder scan", "high"));
        evidence.Add(new ImageFolderMetadataEvidence(
            "extension",
            string.IsNullOrWhiteSpace(metadata.FilenamePattern.Extension)
                ? "mixed supported image extensions"
                : metadata.FilenamePattern.Extension,
            "Image filenames", "high"));
        var used = new List<string>();
        for (int i = 0; i < metadata.FilenamePattern.Fields.Count; i++)
        {
            var field = metadata.FilenamePattern.Fields[i];
            used.Add(field.Field + (field.Used ? "" : " (informational)"));
        }
        if (used.Count > 0)
            evidence.Add(new ImageFolderMetadataEvidence(
                "filenameFields", string.Join(", ", used),
                "Filename pattern across all images", "high"));
    }

    /// <summary>
    /// Only top-level files are scanned. Names starting with "._", thumbs.db and supported metadata
    /// files are skipped before the extension check, and the result is in natural order, so "img2"
    /// comes before "img10".
    /// </summary>
    internal static List<string> EnumerateImageFiles(string folder)
    {
        var extensions = new HashSet<string>(ImageExtensions, StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(file);
            if (name.StartsWith("._", StringComparison.Ordinal) ||
                string.Equals(name, "thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                ImageFolderMetadata.IsSupportedMetadataFile(name))
            {
                continue;
            }
            if (extensions.Contains(Path.GetExtension(file)))
                result.Add(file);
        }
        result.Sort(ImageFolderNaturalStringComparer.Instance);
        return result;
    }

    private static string NormalizeFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            throw new ArgumentException("An image folder is required.", nameof(folderPath));
        // Trimmed and made absolute so every later path and the returned folder are full paths.
        string full = Path.GetFullPath(folderPath.Trim());
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException($"Image folder was not found: {full}");
        return full;
    }

    /// <summary>
    /// Returns the lowercase extension when all files share it ignoring case (".TIF" and ".tif"
    /// give ".tif"); any mismatch gives "", which marks a mixed folder.
    /// </summary>
    private static string CommonExtension(IReadOnlyList<string> files)
    {
        string first = Path.GetExtension(files[0]).ToLowerInvariant();
        for (int i = 1; i < files.Count; i++)
        {
            if (!Path.GetExtension(files[i]).Equals(first, StringComparison.OrdinalIgnoreCase))
                return "";
        }
        return first;
    }

    private static bool AllMatch(IReadOnlyList<string> files, Regex regex)
    {
        for (int i = 0; i < files.Count; i++)
        {
            if (!regex.IsMatch(Path.GetFileNameWithoutExtension(files[i])))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Treats file names as varying only by known axes when, after normalization, all stems are
    /// equal: "plate_A01_t1_w1" and "plate_B02_t2_w3" both become "plate_WELL_t#_w#". FOV tokens
    /// are not normalized, so names that differ only by field fail.
    /// </summary>
    private static bool FilenameVariationIsFullyDescribed(IReadOnlyList<string> files)
    {
        if (files.Count < 2)
            return true;

        string firstStem = Path.GetFileNameWithoutExtension(files[0]);
        string firstNormalized = NormalizeKnownFilenameAxes(firstStem);
        for (int i = 1; i < files.Count; i++)
        {
            string normalized = NormalizeKnownFilenameAxes(Path.GetFileNameWithoutExtension(files[i]));
            if (!normalized.Equals(firstNormalized, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static string NormalizeKnownFilenameAxes(string stem)
    {
        // Time and channel digits are replaced before wells, and the well regex's lookahead
        // already skips "t1" and "w1", so those tokens are never read as wells.
        string result = TimeRegex.Replace(stem, "${prefix}#");
        result = WavelengthRegex.Replace(result, "${prefix}#");
        result = WellRegex.Replace(result, "WELL");
        return result;
    }

    /// <summary>
    /// Only fields marked Used count, so ZIndex and ImageNumber never satisfy this check.
    /// </summary>
    private static bool HasUsedField(ImageFolderMetadata metadata, string name)
    {
        for (int i = 0; i < metadata.FilenamePattern.Fields.Count; i++)
        {
            var field = metadata.FilenamePattern.Fields[i];
            if (field.Used && field.Field.Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the character at index only when it is "_", "-", "." or a space; the end of the stem
    /// gives "".
    /// </summary>
    private static string DelimiterAfter(string stem, int index)
    {
        if (index >= stem.Length)
            return "";
        char value = stem[index];
        return value is '_' or '-' or '.' or ' ' ? value.ToString() : "";
    }

    /// <summary>Normalizes caller-facing and serialized role synonyms.</summary>
    private static string NormalizeFileRole(string? value)
    {
        // Case and spaces are ignored, so "Time Points" maps to "timepoints"; anything
        // unrecognized returns "" and is treated as no answer.
        string normalized = (value ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        return normalized switch
        {
            "fov" or "fovs" or "fields" => "fovs",
            "wavelength" or "wavelengths" or "channels" => "wavelengths",
            "time" or "timepoints" or "timepoint" => "timepoints",
            "assignments" or "explicit" => "explicit",
            _ => ""
        };
    }

    private static string NormalizeWellLabel(string value)
    {
        // Accepts one or two letters, optional separator, then digits: "b03" and "AA_12" become "B
        // - 3" and "AA - 12". Anything else is only trimmed.
        Match match = Regex.Match(value.Trim(), @"^(?<row>[A-Za-z]{1,2})\s*(?:-|_)?\s*0*(?<column>\d+)$");
        return match.Success
            ? match.Groups["row"].Value.ToUpperInvariant() + " - " +
                int.Parse(match.Groups["column"].Value,
                        CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture)
            : value.Trim();
    }

    /// <summary>
    /// Drops null and blank entries but keeps order and duplicates.
    /// </summary>
    private static List<string> CleanLabels(IReadOnlyList<string>? labels)
    {
        var result = new List<string>();
        if (labels == null) return result;
        for (int i = 0; i < labels.Count; i++)
        {
            string trimmed = labels[i]?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(trimmed))
                result.Add(trimmed);
        }
        return result;
    }

    private static double Positive(double? value) =>
        value.HasValue && double.IsFinite(value.Value) && value.Value > 0 ? value.Value : 0;

    /// <summary>
    /// Prints up to nine decimals in invariant culture, so 0.325 prints as "0.325"; non-positive or
    /// non-finite values give "".
    /// </summary>
    private static string PositiveText(double value) =>
        double.IsFinite(value) && value > 0
            ? value.ToString("0.#########", CultureInfo.InvariantCulture)
            : "";

    private static string FormatCalibration(double width, double height) =>
        width.ToString("0.#########", CultureInfo.InvariantCulture) + " x " +
        height.ToString("0.#########", CultureInfo.InvariantCulture) + " um/pixel";

    private static string SourceSuffix(string? sourceFile) =>
        string.IsNullOrWhiteSpace(sourceFile) ? "" : $" ({sourceFile})";

    /// <summary>
    /// Existing metadata keeps its notes, with null becoming ""; a new draft gets the generated
    /// note only when its notes are blank.
    /// </summary>
    private static string BuildNotes(string? existing, bool hasExistingMetadata)
    {
        if (hasExistingMetadata || !string.IsNullOrWhiteSpace(existing))
            return existing ?? "";
        return "Generated by the FiveAvalonia image-folder metadata wizard from image files and " +
               "available acquisition metadata.";
    }

    /// <summary>
    /// A trailing newline is appended to the serialized JSON.
    /// </summary>
    private static string Serialize(ImageFolderMetadata metadata) =>
        JsonSerializer.Serialize(metadata, JsonOptions) + Environment.NewLine;

    /// <summary>
    /// Matches element local names ignoring case, so XML namespaces do not matter. The first match
    /// in document order wins, and its Value includes the text of nested elements.
    /// </summary>
    private static string FirstElementValue(XDocument document, string localName)
    {
        foreach (var element in document.Descendants())
        {
            if (element.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
                return element.Value?.Trim() ?? "";
        }
        return "";
    }

    /// <summary>
    /// Each element contributes at most one label: the first useful attribute in the listed
    /// priority order. Labels already seen, ignoring case, are skipped, so the result follows
    /// document order without repeats.
    /// </summary>
    private static IReadOnlyList<string> ReadSidecarChannelLabels(XDocument document)
    {
        var labels = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new[] { "NameOfMeasuredQuantity", "FluoChromeName", "DyeName", "UserDefName", "FluoCubeName" };
        foreach (var element in document.Descendants())
        {
            for (int i = 0; i < names.Length; i++)
            {
                string value = AttributeValue(element, names[i]);
                if (IsUsefulChannelLabel(value) && seen.Add(value))
                {
                    labels.Add(value);
                    break;
                }
            }
        }
        return labels;
    }

    private static string AttributeValue(XElement element, string localName)
    {
        foreach (var attribute in element.Attributes())
        {
            if (attribute.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))
                return attribute.Value?.Trim() ?? "";
        }
        return "";
    }

    /// <summary>
    /// Rejects blank, "unknown", "none" and placeholder names such as "Channel 2" or "New1".
    /// </summary>
    private static bool IsUsefulChannelLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Equals("unknown", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("none", StringComparison.OrdinalIgnoreCase))
            return false;
        return !Regex.IsMatch(value, @"^(?i:new|channel)\s*\d+$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Substring match on the image stem, ignoring case, in natural file order; the first hit wins.
    /// </summary>
    private static string FindImageForSidecar(IReadOnlyList<string> imageFiles, string imageName)
    {
        for (int i = 0; i < imageFiles.Count; i++)
        {
            if (Path.GetFileNameWithoutExtension(imageFiles[i]).Contains(
                    imageName, StringComparison.OrdinalIgnoreCase))
                return imageFiles[i];
        }
        return "";
    }

    /// <summary>
    /// Keeps the first sidecar per image, unless that one lacks a timestamp and a later one has it.
    /// </summary>
    private static void DeduplicateSidecars(List<SidecarImageInfo> sidecars)
    {
        var bestByImage = new Dictionary<string, SidecarImageInfo>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < sidecars.Count; i++)
        {
            var current = sidecars[i];
            if (!bestByImage.TryGetValue(current.ImageFile, out var best) ||
                (best.Timestamp == DateTime.MaxValue && current.Timestamp != DateTime.MaxValue))
                bestByImage[current.ImageFile] = current;
        }
        sidecars.Clear();
        foreach (var image in bestByImage)
            sidecars.Add(image.Value);
    }

    /// <summary>
    /// Index is the token's position in the example stem and sets the field order.
    /// </summary>
    private sealed record PatternCandidate(int Index, ImageFolderPatternField Field);

    /// <summary>
    /// ImageFile is the full path of the matched image; Timestamp is MaxValue when StartTime was
    /// missing or unreadable.
    /// </summary>
    private sealed record SidecarImageInfo(
        string ImageFile, DateTime Timestamp, string SourceFile,
        IReadOnlyList<string> ChannelLabels);
}
