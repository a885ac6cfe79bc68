/*
 * Builds tables of named source wells, checks layout settings against them, hands plate filling to
 * the table, writes the export files and reads layouts back from the exported text and JSON
 * formats. One Random, optionally seeded, is given to every FiveLayoutTable the service creates
 * and to each FillPlates call, so all tables and fills draw from the same sequence. Fill runs
 * Validate first and refuses invalid input. ImportLayout chooses a reader by file extension and
 * then by header line. Each import works on a copy of the fallback settings, fills in values it
 * finds in the file and returns the table rows as input entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed class FiveLayoutService
{
    /// <summary>
    /// Created once per service and shared by every table built here and by Fill, so the order of
    /// calls decides which random values each one receives.
    /// </summary>
    private readonly Random _random;

    /// <summary>
    /// With a seed, the Random sequence is fixed for this service; without one, Random is seeded by
    /// the runtime.
    /// </summary>
    public FiveLayoutService(int? seed = null)
    {
        _random = seed.HasValue ? new Random(seed.Value) : new Random();
    }

    /// <summary>
    /// Four one-to-one rows in wells A1 to A4. The underscore on "_Fake" matches the form
    /// BuildImportResult produces for entries whose Main is false.
    /// </summary>
    public FiveLayoutTable CreateDefaultTable()
    {
        return new FiveLayoutTable(_random)
        {
            new FiveLayoutEntry { Name = "G1", Well = "A1", RelativeRepresentation = 1 },
            new FiveLayoutEntry { Name = "G2", Well = "A2", RelativeRepresentation = 1 },
            new FiveLayoutEntry { Name = "Mix50", Well = "A3", RelativeRepresentation = 1 },
            new FiveLayoutEntry { Name = "_Fake", Well = "A4", RelativeRepresentation = 1 },
        };
    }

    /// <summary>
    /// Normalises user rows: names are trimmed, wells are trimmed and upper-cased, and rows missing
    /// either value are skipped. A RelativeRepresentation of zero or less becomes 1, so " b3 " with
    /// representation -2 is stored as "B3" with representation 1. No error is raised here; Validate
    /// reports bad wells later.
    /// </summary>
    public FiveLayoutTable CreateTable(IEnumerable<FiveLayoutInputEntry> entries)
    {
        var table = new FiveLayoutTable(_random);
        foreach (var entry in entries)
        {
            var name = (entry.Name ?? "").Trim();
            var well = (entry.Well ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(well))
            {
                continue;
            }

            table.Add(new FiveLayoutEntry
            {
                Name = name,
                Well = well,
                RelativeRepresentation = entry.RelativeRepresentation <= 0 ? 1 : entry.RelativeRepresentation,
            });
        }

        return table;
    }

    /// <summary>
    /// Collects every problem in one pass rather than stopping at the first, so the caller can show
    /// all messages at once. Only the errors list counts against the layout; warnings are returned
    /// beside it.
    /// </summary>
    public FiveLayoutValidationResult Validate(FiveLayoutSettings settings, FiveLayoutTable table)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(settings.ExpName)) errors.Add("Experiment name is required.");
        if (settings.DestPlates < 1) errors.Add("Plate count must be at least 1.");
        if (settings.ActiveTips < 1) errors.Add("Active tips must be at least 1.");
        if (settings.WellsPerAspirate < 1) errors.Add("Wells/Aspirate must be at least 1.");
        if (settings.RowCount < 1 || settings.ColCount < 1)
        {
            errors.Add("Requested row/column range must contain at least one well.");
        }
        if (settings.SourcePlateActualRows < 1 || settings.SourcePlateActualCols < 1)
        {
            errors.Add("Source plate physical rows/columns must be positive.");
        }
        if (table.Count == 0) errors.Add("At least one source row is required.");

        // Columns must split evenly across the tips: 12 columns with 8 tips leaves 4 and is an
        // error, while 12 with 4 tips passes. The odd-count warning is reached only when this
        // check passes or is skipped, for example 9 columns with 3 tips or any count with 1 tip.
        if (settings.ActiveTips > 0 && settings.ColCount > 0 && settings.ColCount % settings.ActiveTips != 0)
        {
            errors.Add(
                $"Requested destination columns ({settings.ColCount}) are not divisible by active tips ({settings.ActiveTips}). " +
                "Use an even column span for the selected tip count.");
        }
        else if (settings.ColCount % 2 != 0)
        {
            warnings.Add("Requested destination column count is odd.");
        }
        // Checked only when the antibody plate is in use. For example, 6 reps with 4 tips is an
        // error and 8 reps with 4 tips passes.
        if (settings.AbPlateUse && settings.ActiveTips > 0 && settings.AbPlateReps % settings.ActiveTips != 0)
        {
            errors.Add("Antibody plate reps must be divisible by active tips.");
        }
        // Caps the volume of one aspirate. 6 wells at 45 gives 270, which is over 250 and an
        // error; 5 wells at 45 gives 225 and passes.
        if (settings.WellsPerAspirate * settings.DispenseVolume > 250)
        {
            errors.Add("Volume aspirate is too high for the current Wells/Aspirate and dispense volume.");
        }
        if (settings.DispenseVolume <= 0)
        {
            errors.Add("Dispense volume must be positive.");
        }
        if (settings.DispenseVolRand < 0)
        {
            errors.Add("+/- Rand uL cannot be negative.");
        }
        // The smallest randomised dispense must stay above zero. A volume of 10 with a random
        // spread of 10 gives 0 and is rejected.
        if (settings.DispenseVolume - settings.DispenseVolRand <= 0)
        {
            errors.Add("+/- Rand uL cannot make a dispense volume zero or negative.");
        }

        // Automatic mixes are built from the main G1 and G2 sources. Every Mix-named row must
        // either be a recognised deprecated name or carry a percent that TryParseMixPercent can
        // read, such as Mix50.
        if (settings.AutoMixes)
        {
            if (!table.TryFindMainSource("G1", out _) || !table.TryFindMainSource("G2", out _))
            {
                errors.Add("Auto Mixes requires source rows named G1 and G2.");
            }
            foreach (var entry in table.List.Where(x => FiveLayoutTable.IsMixName(x.DisplayName)))
            {
                if (!FiveLayoutTable.IsDeprecatedMixName(entry.DisplayName) &&
                    !FiveLayoutTable.TryParseMixPercent(entry.DisplayName, out _))
                {
                    errors.Add(entry.DisplayName + " is ambiguous. Use numeric Mix## names like Mix50 or Mix95.");
                }
            }
        }

        // Each source well is parsed with TryParseWell and checked against the physical plate. On
        // a 3 by 4 plate, "D5" parses to row 4 and column 5 and fails both bounds, while "5A" does
        // not parse at all.
        foreach (var entry in table.ListFull)
        {
            if (!TryParseWell(entry.Well, out var row, out var col))
            {
                errors.Add(entry.DisplayName + " source well '" + entry.Well + "' is not a valid well.");
                // A well that cannot be parsed has no row or column, so the range check is skipped
                // for that entry.
                continue;
            }
            if (col < 1 || col > settings.SourcePlateActualCols || row < 1 || row > settings.SourcePlateActualRows)
            {
                errors.Add(entry.DisplayName + " source well " + entry.Well + " is outside the physical source plate.");
            }
        }

        return new FiveLayoutValidationResult(errors, warnings);
    }

    /// <summary>
    /// Validation is repeated here so that FillPlates never runs on settings that Validate rejects.
    /// All error messages go into the exception text, one per line.
    /// </summary>
    public FiveLayoutFilledPlates Fill(FiveLayoutSettings settings, FiveLayoutTable table)
    {
        var validation = Validate(settings, table);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors));
        }

        return table.FillPlates(settings, _random);
    }

    /// <summary>
    /// Checks for an existing plate map before creating anything, then creates the folder, writes
    /// the images, the plate map, the plating setup and the script, and writes the mix plan last.
    /// Only the plate map is checked for overwrite; the other files are replaced without asking.
    /// </summary>
    public FiveLayoutExportResult Export(FiveLayoutFilledPlates filled, string exportFolder, bool overwrite)
    {
        if (filled == null) throw new ArgumentNullException(nameof(filled));
        if (string.IsNullOrWhiteSpace(exportFolder))
        {
            throw new ArgumentException("Export folder is required.", nameof(exportFolder));
        }

        // Resolved the same way as in ExistingPlateMapWouldBeOverwritten, so the UI's overwrite
        // check and this export look at the same path.
        var outputDir = ResolveExportDirectory(exportFolder, filled.Settings.ExpName);
        var plateMapPath = Path.Combine(outputDir.FullName, filled.Settings.ExpName + "_PlateMap.txt");
        if (File.Exists(plateMapPath) && !overwrite)
        {
            throw new IOException("A plate map already exists at " + plateMapPath);
        }

        if (!outputDir.Exists)
        {
            outputDir.Create();
        }

        ExportPlateImages(outputDir.FullName, filled);
        File.WriteAllText(plateMapPath, filled.PlateMap());
        File.WriteAllText(Path.Combine(outputDir.FullName, filled.Settings.ExpName + "_PlatingSetup.txt"), filled.PlatingSetup());
        File.WriteAllText(Path.Combine(outputDir.FullName, filled.Settings.ExpName + "_script.vb"), filled.Table.Script(filled.Settings));

        // The mix plan is optional. When BuildMixPlan returns blank text, no file is written and
        // the result carries a null path.
        var mixPlan = filled.Table.BuildMixPlan(filled.Settings);
        string? mixPlanPath = null;
        if (!string.IsNullOrWhiteSpace(mixPlan))
        {
            mixPlanPath = Path.Combine(outputDir.FullName, filled.Settings.ExpName + "_MixPlan.txt");
            File.WriteAllText(mixPlanPath, mixPlan);
        }

        return new FiveLayoutExportResult(outputDir.FullName, plateMapPath, mixPlanPath);
    }

    /// <summary>
    /// Creates the parent folder if the path has one. The JSON is indented, null members are left
    /// out and enums are written as camel-case strings.
    /// </summary>
    public void ExportMixPlanJson(FiveLayoutFilledPlates filled, string path)
    {
        if (filled == null) throw new ArgumentNullException(nameof(filled));
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Export path is required.", nameof(path));
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var document = filled.Table.BuildMixPlanDocument(filled.Settings);
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        File.WriteAllText(path, JsonSerializer.Serialize(document, options));
    }

    /// <summary>
    /// A null fallback is replaced by default settings. The text readers are tried in a fixed
    /// order: PlateMap first, then MixPlan, then PlatingSetup. Each reader looks for its own header
    /// anywhere in the file, so a file that contains more than one header is read by the first
    /// reader that accepts it.
    /// </summary>
    public FiveLayoutImportResult ImportLayout(string path, FiveLayoutSettings fallbackSettings)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Import path is required.", nameof(path));
        }

        fallbackSettings ??= new FiveLayoutSettings();
        if (string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
        {
            return ImportMixPlanJson(path, fallbackSettings);
        }

        var lines = File.ReadAllLines(path);
        if (TryImportPlateMapText(lines, fallbackSettings, out var plateMapResult))
        {
            return plateMapResult;
        }
        if (TryImportMixPlanText(lines, fallbackSettings, out var mixPlanResult))
        {
            return mixPlanResult;
        }
        // The PlatingSetup reader can find its header and still return false when no rows were
        // imported, which leads to the exception below.
        if (TryImportPlatingSetupText(lines, fallbackSettings, out var platingSetupResult))
        {
            return platingSetupResult;
        }

        throw new InvalidOperationException("The selected file was not recognized as a PlateMap, PlatingSetup, MixPlan text, or MixPlan JSON file.");
    }

    /// <summary>
    /// Reads with case-insensitive names, allows trailing commas and skips unknown members. Blank
    /// settings fields keep their defaults, and a field with bad text throws a FormatException
    /// naming that field.
    /// </summary>
    public FiveLayoutFormFieldsLoadResult LoadFormFields(string path, bool? randomizeOrderedOverride = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Form fields JSON path is required.", nameof(path));
        }
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Form fields JSON file was not found.", path);
        }

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        };
        var document = JsonSerializer.Deserialize<FiveLayoutFormFieldsDocument>(File.ReadAllText(path), options);
        if (document?.Fields == null)
        {
            throw new InvalidOperationException("The selected JSON is not a FIV Layout form-fields file.");
        }

        var settings = SettingsFromFormFields(document.Fields);
        // The override, when given, replaces whatever RandomizeOrdered value the file held.
        if (randomizeOrderedOverride.HasValue)
        {
            settings.RandomizeOrdered = randomizeOrderedOverride.Value;
        }
        // Drops entries whose name and well are both blank. A representation that cannot be parsed
        // becomes 1, but a value of zero or less is kept here; CreateTable changes it to 1 later.
        var entries = (document.Entries ?? new List<FiveLayoutFormFieldsEntry>())
            .Where(e => !string.IsNullOrWhiteSpace(e.Name) || !string.IsNullOrWhiteSpace(e.Well))
            .Select(e => new FiveLayoutInputEntry(
                e.Name ?? "",
                e.Well ?? "",
                ParseFormFloatOrDefault(e.RelativeRepresentation, 1f)))
            .ToList();
        if (entries.Count == 0)
        {
            throw new InvalidOperationException("Form fields JSON does not contain any source entries.");
        }

        return new FiveLayoutFormFieldsLoadResult(settings, entries, document.Fields.ExportFolder);
    }

    /// <summary>
    /// Writes the same field names that SettingsFromFormFields reads back. Numbers are stored as
    /// invariant-culture strings so that a round trip does not depend on the local number format.
    /// ConvertScriptSource12To96 is not stored because it is recomputed from the plate sizes on
    /// load.
    /// </summary>
    public FiveLayoutFormFieldsDocument CreateFormFieldsDocument(
        FiveLayoutSettings settings,
        string? exportFolder,
        IEnumerable<FiveLayoutInputEntry> entries)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        return new FiveLayoutFormFieldsDocument
        {
            ExportedAt = DateTime.Now,
            Fields = new FiveLayoutFormFields
            {
                ExpName = settings.ExpName,
                ExportFolder = exportFolder,
                PlateStart = settings.DestStartPlate.ToString(CultureInfo.InvariantCulture),
                PlateCount = settings.DestPlates.ToString(CultureInfo.InvariantCulture),
                RandomEmpty = settings.RandEmpties.ToString(CultureInfo.InvariantCulture),
                RowFirst = settings.RowFirst.ToString(CultureInfo.InvariantCulture),
                RowLast = settings.RowLast.ToString(CultureInfo.InvariantCulture),
                ColFirst = settings.ColFirst.ToString(CultureInfo.InvariantCulture),
                ColLast = settings.ColLast.ToString(CultureInfo.InvariantCulture),
                RandomizeOrdered = settings.RandomizeOrdered,
                ActiveTips = settings.ActiveTips.ToString(CultureInfo.InvariantCulture),
                WellsPerAspirate = settings.WellsPerAspirate.ToString(CultureInfo.InvariantCulture),
                FFactor = settings.FFactor.ToString(CultureInfo.InvariantCulture),
                MinSourceVolume = settings.MinVolSourceUl.ToString(CultureInfo.InvariantCulture),
                DispenseVolume = settings.DispenseVolume.ToString(CultureInfo.InvariantCulture),
                DispenseVolRand = settings.DispenseVolRand.ToString(CultureInfo.InvariantCulture),
                AbPlateUse = settings.AbPlateUse,
                AbPlateReps = settings.AbPlateReps.ToString(CultureInfo.InvariantCulture),
                AbPlateStartCol = settings.AbPlateStartCol.ToString(CultureInfo.InvariantCulture),
                CellsPerWell = settings.CellsPerWell.ToString(CultureInfo.InvariantCulture),
                SourcePlateActualRows = settings.SourcePlateActualRows.ToString(CultureInfo.InvariantCulture),
                SourcePlateActualCols = settings.SourcePlateActualCols.ToString(CultureInfo.InvariantCulture),
                SourcePlateMappedRows = settings.SourcePlateMappedRows.ToString(CultureInfo.InvariantCulture),
                SourcePlateMappedCols = settings.SourcePlateMappedCols.ToString(CultureInfo.InvariantCulture),
                BalancedRandomVolumes = settings.BalancedRandomVolumes,
                AutoMixes = settings.AutoMixes,
                BalanceTopBottom = settings.BalanceReplicatesTopBottom,
            },
            Entries = (entries ?? Array.Empty<FiveLayoutInputEntry>())
                .Where(e => !string.IsNullOrWhiteSpace(e.Name) || !string.IsNullOrWhiteSpace(e.Well))
                .Select(e => new FiveLayoutFormFieldsEntry
                {
                    Name = e.Name,
                    Well = e.Well,
                    RelativeRepresentation = e.RelativeRepresentation.ToString(CultureInfo.InvariantCulture),
                })
                .ToList(),
        };
    }

    /// <summary>
    /// The experiment name is added as a sub-folder unless the chosen folder already has that name,
    /// ignoring case, or is named "4 Mapping". For example, "C:\Data" with experiment "EXP1"
    /// resolves to "C:\Data\EXP1", while "C:\Data\exp1" is used as it is.
    /// </summary>
    public static DirectoryInfo ResolveExportDirectory(string exportFolder, string expName)
    {
        var outputDir = new DirectoryInfo(exportFolder);
        var folderName = outputDir.Name.Trim();
        var trimmedExpName = (expName ?? "").Trim();
        if (!string.Equals(folderName, trimmedExpName, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(folderName, "4 Mapping", StringComparison.OrdinalIgnoreCase))
        {
            outputDir = new DirectoryInfo(Path.Combine(outputDir.FullName, trimmedExpName));
        }

        return outputDir;
    }

    /// <summary>
    /// Uses the same folder and file name as Export, so the caller can ask before calling Export
    /// with overwrite set.
    /// </summary>
    public static bool ExistingPlateMapWouldBeOverwritten(FiveLayoutFilledPlates filled, string exportFolder)
    {
        var outputDir = ResolveExportDirectory(exportFolder, filled.Settings.ExpName);
        return File.Exists(Path.Combine(outputDir.FullName, filled.Settings.ExpName + "_PlateMap.txt"));
    }

    /// <summary>
    /// Blank text and null flags take their values from a new default FiveLayoutSettings. The
    /// experiment name is trimmed and upper-cased.
    /// </summary>
    private static FiveLayoutSettings SettingsFromFormFields(FiveLayoutFormFields fields)
    {
        var defaults = new FiveLayoutSettings();
        var parsed = new FiveLayoutSettings
        {
            ExpName = string.IsNullOrWhiteSpace(fields.ExpName) ? defaults.ExpName : fields.ExpName.Trim().ToUpperInvariant(),
            DestStartPlate = ParseFormInt(fields.PlateStart, defaults.DestStartPlate, "Plate Start"),
            DestPlates = ParseFormInt(fields.PlateCount, defaults.DestPlates, "Count"),
            RandEmpties = ParseFormInt(fields.RandomEmpty, defaults.RandEmpties, "Rand Empty"),
            RowFirst = ParseFormInt(fields.RowFirst, defaults.RowFirst, "First Row"),
            RowLast = ParseFormInt(fields.RowLast, defaults.RowLast, "Last Row"),
            ColFirst = ParseFormInt(fields.ColFirst, defaults.ColFirst, "First Column"),
            ColLast = ParseFormInt(fields.ColLast, defaults.ColLast, "Last Column"),
            RandomizeOrdered = fields.RandomizeOrdered ?? defaults.RandomizeOrdered,
            ActiveTips = ParseFormInt(fields.ActiveTips, defaults.ActiveTips, "Tips"),
            WellsPerAspirate = ParseFormInt(fields.WellsPerAspirate, defaults.WellsPerAspirate, "Wells/Aspirate"),
            FFactor = ParseFormDouble(fields.FFactor, defaults.FFactor, "F Factor"),
            MinVolSourceUl = ParseFormDouble(fields.MinSourceVolume, defaults.MinVolSourceUl, "Min Src uL"),
            DispenseVolume = ParseFormFloat(fields.DispenseVolume, defaults.DispenseVolume, "Dispense Vol"),
            DispenseVolRand = ParseFormFloat(fields.DispenseVolRand, defaults.DispenseVolRand, "+/- Rand uL"),
            AbPlateUse = fields.AbPlateUse ?? defaults.AbPlateUse,
            AbPlateReps = ParseFormInt(fields.AbPlateReps, defaults.AbPlateReps, "Ab Reps"),
            AbPlateStartCol = ParseFormInt(fields.AbPlateStartCol, defaults.AbPlateStartCol, "Ab Start Col"),
            CellsPerWell = ParseFormInt(fields.CellsPerWell, defaults.CellsPerWell, "Cells per Well"),
            SourcePlateActualRows = ParseFormInt(fields.SourcePlateActualRows, defaults.SourcePlateActualRows, "Physical Rows"),
            SourcePlateActualCols = ParseFormInt(fields.SourcePlateActualCols, defaults.SourcePlateActualCols, "Physical Cols"),
            SourcePlateMappedRows = ParseFormInt(fields.SourcePlateMappedRows, defaults.SourcePlateMappedRows, "Virtual Rows"),
            SourcePlateMappedCols = ParseFormInt(fields.SourcePlateMappedCols, defaults.SourcePlateMappedCols, "Virtual Cols"),
            BalancedRandomVolumes = fields.BalancedRandomVolumes ?? defaults.BalancedRandomVolumes,
            AutoMixes = fields.AutoMixes ?? defaults.AutoMixes,
            BalanceReplicatesTopBottom = fields.BalanceTopBottom ?? defaults.BalanceReplicatesTopBottom,
        };

        // Turned on only for the exact case of a 3 by 4 physical plate mapped to an 8 by 12
        // virtual plate. Any other combination turns it off.
        parsed.ConvertScriptSource12To96 = parsed.SourcePlateActualRows == 3 &&
                                           parsed.SourcePlateActualCols == 4 &&
                                           parsed.SourcePlateMappedRows == 8 &&
                                           parsed.SourcePlateMappedCols == 12;
        return parsed;
    }

    /// <summary>
    /// Blank text returns the fallback. NumberStyles.Integer accepts surrounding spaces and a sign,
    /// so " -2 " gives -2, while "1.5" throws a FormatException naming the field.
    /// </summary>
    private static int ParseFormInt(string? text, int fallback, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
        throw new FormatException(label + " must be an integer.");
    }

    private static float ParseFormFloat(string? text, float fallback, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        throw new FormatException(label + " must be a number.");
    }

    /// <summary>
    /// Never throws. Null, blank or unparseable text all return the fallback.
    /// </summary>
    private static float ParseFormFloatOrDefault(string? text, float fallback)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }

    private static double ParseFormDouble(string? text, double fallback, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        throw new FormatException(label + " must be a number.");
    }

    /// <summary>
    /// Writes at most three destination plate images. Those images are kept in memory because
    /// MakeSourceImage takes them as input, and they are disposed in the finally block even if a
    /// write fails. The source image is disposed by its using declaration.
    /// </summary>
    private static void ExportPlateImages(
        string outputFolder,
        FiveLayoutFilledPlates filled)
    {
        var plateImages = new List<Mat>();
        try
        {
            var imagesToWrite = Math.Min(3, filled.Settings.DestPlates);
            for (var plateIndex = 0; plateIndex < imagesToWrite; plateIndex++)
            {
                var image = filled.MakePlateImage(plateIndex, 800, 520);
                plateImages.Add(image);
                Cv2.ImWrite(Path.Combine(outputFolder, filled.Settings.FullPlateName(plateIndex) + ".jpg"), image);
            }

            using var source = filled.MakeSourceImage(800, 1000, plateImages);
            Cv2.ImWrite(Path.Combine(outputFolder, filled.Settings.ExpName + "_Source.jpg"), source);
        }
        finally
        {
            foreach (var image in plateImages)
            {
                image.Dispose();
            }
        }
    }

    /// <summary>
    /// Leading letters give the row in base 26 with A as 1, and the rest gives the column. "B12"
    /// becomes row 2, column 12; "AA3" becomes row 27, column 3. "12", "AB" and "A0" are all
    /// rejected.
    /// </summary>
    private static bool TryParseWell(string well, out int row, out int col)
    {
        row = 0;
        col = 0;
        if (string.IsNullOrWhiteSpace(well)) return false;
        var text = well.Trim().ToUpperInvariant();
        var index = 0;
        while (index < text.Length && char.IsLetter(text[index])) index++;
        // Rejects text with no letters at the start and text that is only letters.
        if (index == 0 || index >= text.Length) return false;
        var letterRow = 0;

        for (var i = 0; i < index; i++)
        {
            letterRow = letterRow * 26 + (text[i] - 'A' + 1);
        }
        if (!int.TryParse(text.Substring(index), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numberCol))
        {
            return false;
        }

        row = letterRow;
        col = numberCol;
        return row > 0 && col > 0;
    }

    /// <summary>
    /// Rebuilds only the source list, not any destination positions. G1 and G2 default to wells A1
    /// and A2 and to the names G1 and G2. Each distinct mix name, ignoring case, gets the next free
    /// well on the physical plate.
    /// </summary>
    private FiveLayoutImportResult ImportMixPlanJson(string path, FiveLayoutSettings fallbackSettings)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var parsed = JsonSerializer.Deserialize<FiveLayoutMixPlanImportDocument>(File.ReadAllText(path), options);
        if (parsed == null)
        {
            throw new InvalidOperationException("Could not read MixPlan JSON.");
        }

        var rows = parsed.Rows ?? new List<FiveLayoutMixPlanImportRow>();
        var settings = CopySettings(fallbackSettings);
        settings.ExpName = string.IsNullOrWhiteSpace(parsed.ExpName) ? settings.ExpName : parsed.ExpName.Trim();
        // Auto mixes are turned on when the JSON says so or when it lists any mix rows.
        settings.AutoMixes = parsed.AutoMixes || rows.Count > 0;

        var table = new FiveLayoutTable(_random);
        var usedWells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var g1 = string.IsNullOrWhiteSpace(parsed.G1SourceWell) ? "A1" : parsed.G1SourceWell.Trim().ToUpperInvariant();
        var g2 = string.IsNullOrWhiteSpace(parsed.G2SourceWell) ? "A2" : parsed.G2SourceWell.Trim().ToUpperInvariant();
        AddImportEntry(table, parsed.G1SourceName, g1, usedWells, "G1");
        AddImportEntry(table, parsed.G2SourceName, g2, usedWells, "G2");

        var mixNames = rows
            .Select(x => x.MixName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in mixNames)
        {
            var well = NextFreeWell(usedWells, settings);
            AddImportEntry(table, name, well, usedWells);
        }

        return BuildImportResult(settings, table, null,
            $"Imported {table.ListFull.Count} source row(s) from MixPlan JSON. Press Fill Plates to create a new randomized arrangement.");
    }

    /// <summary>
    /// Recognised by a line that starts with the Mix and Percent G2 columns. The Mix column is
    /// required; the G1 Source and G2 Source columns are optional.
    /// </summary>
    private bool TryImportMixPlanText(string[] lines, FiveLayoutSettings fallbackSettings, out FiveLayoutImportResult result)
    {
        result = null!;
        var headerIndex = Array.FindIndex(lines, x => x.StartsWith("Mix\tPercent G2\t", StringComparison.OrdinalIgnoreCase));
        if (headerIndex < 0) return false;

        var header = SplitTabLine(lines[headerIndex]);
        var mixCol = IndexOfColumn(header, "Mix");
        var g1Col = IndexOfColumn(header, "G1 Source");
        var g2Col = IndexOfColumn(header, "G2 Source");
        if (mixCol < 0) return false;

        var settings = CopySettings(fallbackSettings);
        settings.AutoMixes = true;
        var table = new FiveLayoutTable(_random);
        var usedWells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var g1Source = "A1";
        var g2Source = "A2";
        var mixes = new List<string>();

        for (var i = headerIndex + 1; i < lines.Length; i++)
        {
            var parts = SplitTabLine(lines[i]);
            if (parts.Length <= mixCol || string.IsNullOrWhiteSpace(parts[mixCol])) continue;
            mixes.Add(parts[mixCol].Trim());
            // The G1 and G2 wells are taken from the last row that gives a non-blank value, so a
            // later row overrides an earlier one.
            if (g1Col >= 0 && parts.Length > g1Col && !string.IsNullOrWhiteSpace(parts[g1Col])) g1Source = parts[g1Col].Trim().ToUpperInvariant();
            if (g2Col >= 0 && parts.Length > g2Col && !string.IsNullOrWhiteSpace(parts[g2Col])) g2Source = parts[g2Col].Trim().ToUpperInvariant();
        }

        AddImportEntry(table, "G1", g1Source, usedWells);
        AddImportEntry(table, "G2", g2Source, usedWells);
        // Repeated mix rows, ignoring case, produce one source entry, and each entry gets a well
        // not already used by G1, G2 or an earlier mix.
        foreach (var mix in mixes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            AddImportEntry(table, mix, NextFreeWell(usedWells, settings), usedWells);
        }

        result = BuildImportResult(settings, table, null,
            $"Imported {table.ListFull.Count} source row(s) from MixPlan text. Press Fill Plates to create a new randomized arrangement.");
        return true;
    }

    /// <summary>
    /// Settings come first from the metadata in the first four lines. Rows below the header are
    /// name and well pairs until an "Automated Mixes" line; after that line, only mix names with a
    /// readable percent are kept, and each gets a fresh well.
    /// </summary>
    private bool TryImportPlatingSetupText(string[] lines, FiveLayoutSettings fallbackSettings, out FiveLayoutImportResult result)
    {
        result = null!;
        var headerIndex = Array.FindIndex(lines, x =>
            x.StartsWith("Condition\tSource Well\t", StringComparison.OrdinalIgnoreCase));
        if (headerIndex < 0) return false;

        var settings = CopySettings(fallbackSettings);
        TryApplyPlatingSetupMetadata(lines, settings);
        var table = new FiveLayoutTable(_random);
        var usedWells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inMixSection = false;

        for (var i = headerIndex + 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            if (lines[i].StartsWith("Automated Mixes", StringComparison.OrdinalIgnoreCase))
            {
                inMixSection = true;
                continue;
            }
            var parts = SplitTabLine(lines[i]);
            // Lines with fewer than two cells are skipped in both sections, so a mix line needs at
            // least one more cell after its name.
            if (parts.Length < 2) continue;

            if (inMixSection)
            {
                var mixName = parts[0].Trim();
                if (FiveLayoutTable.TryParseMixPercent(mixName, out _))
                {
                    var well = NextFreeWell(usedWells, settings);
                    AddImportEntry(table, mixName, well, usedWells);
                }
            }
            else
            {
                var name = parts[0].Trim();
                var well = parts[1].Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(well)) continue;
                AddImportEntry(table, name, well, usedWells);
            }
        }

        // Auto mixes are turned on only when the imported rows include at least one readable Mix
        // name and both G1 and G2.
        settings.AutoMixes = table.List.Any(x => FiveLayoutTable.TryParseMixPercent(x.DisplayName, out _)) &&
                             table.List.Any(x => string.Equals(x.DisplayName, "G1", StringComparison.OrdinalIgnoreCase)) &&
                             table.List.Any(x => string.Equals(x.DisplayName, "G2", StringComparison.OrdinalIgnoreCase));
        result = BuildImportResult(settings, table, null,
            $"Imported {table.ListFull.Count} source row(s) from PlatingSetup text. Press Fill Plates to create a new randomized arrangement.");
        // Returns false when nothing was imported, so ImportLayout moves on to its error.
        return table.ListFull.Count > 0;
    }

    /// <summary>
    /// The only reader that restores destination positions. Row, Column, Name and SourceWell are
    /// required; Plate, PlateIdx and Tip are optional. Source entries are keyed by name and well
    /// together, so one name listed at two wells gives two entries.
    /// </summary>
    private bool TryImportPlateMapText(string[] lines, FiveLayoutSettings fallbackSettings, out FiveLayoutImportResult result)
    {
        result = null!;
        var headerIndex = Array.FindIndex(lines, x =>
            x.StartsWith("Plate\tPlateIdx\t", StringComparison.OrdinalIgnoreCase));
        if (headerIndex < 0) return false;

        var header = SplitTabLine(lines[headerIndex]);
        var plateCol = IndexOfColumn(header, "Plate");
        var plateIdxCol = IndexOfColumn(header, "PlateIdx");
        var rowCol = IndexOfColumn(header, "Row");
        var colCol = IndexOfColumn(header, "Column");
        var nameCol = IndexOfColumn(header, "Name");
        var wellCol = IndexOfColumn(header, "SourceWell");
        var tipCol = IndexOfColumn(header, "Tip");
        if (rowCol < 0 || colCol < 0 || nameCol < 0 || wellCol < 0) return false;

        var settings = CopySettings(fallbackSettings);
        var table = new FiveLayoutTable(_random);
        var entriesByName = new Dictionary<string, FiveLayoutEntry>(StringComparer.OrdinalIgnoreCase);
        // The same settings object is passed here and then updated from the file's contents after
        // the loop.
        var filled = new FiveLayoutFilledPlates(settings, table);
        var minRow = int.MaxValue;
        var maxRow = int.MinValue;
        var minCol = int.MaxValue;
        var maxCol = int.MinValue;
        var minPlate = int.MaxValue;
        var plateCount = 0;
        var tipCount = 0;
        var physicalRows = 0;
        var physicalCols = 0;
        var expName = settings.ExpName;

        for (var i = headerIndex + 1; i < lines.Length; i++)
        {
            var parts = SplitTabLine(lines[i]);
            // Skips rows too short to reach every required column.
            if (parts.Length <= Math.Max(Math.Max(rowCol, colCol), Math.Max(nameCol, wellCol))) continue;

            var sourceName = parts[nameCol].Trim();
            var sourceWell = parts[wellCol].Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(sourceWell)) continue;
            if (!TryParsePlateMapRow(parts[rowCol], out var row)) continue;
            if (!int.TryParse(parts[colCol], NumberStyles.Integer, CultureInfo.InvariantCulture, out var col)) continue;

            var plateIndex = 0;
            if (plateIdxCol >= 0 && parts.Length > plateIdxCol &&
                int.TryParse(parts[plateIdxCol], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedIdx))
            {
                // PlateIdx is 1-based in the file. A value of 3 gives plate index 2 and raises the
                // plate count to at least 3, and a value of 0 or less maps to index 0.
                plateIndex = Math.Max(0, parsedIdx - 1);
                plateCount = Math.Max(plateCount, parsedIdx);
            }

            // A plate name such as "EXP1P4" gives experiment "EXP1" and plate 4. The last row that
            // parses sets the experiment name, and the lowest plate number becomes the start
            // plate.
            if (plateCol >= 0 && parts.Length > plateCol && TryParsePlateName(parts[plateCol], out var plateExp, out var plateNumber))
            {
                expName = plateExp;
                minPlate = Math.Min(minPlate, plateNumber);
            }

            var tip = 0;
            if (tipCol >= 0 && parts.Length > tipCol)
            {
                // A tip that cannot be parsed is left at 0 by TryParse.
                int.TryParse(parts[tipCol], NumberStyles.Integer, CultureInfo.InvariantCulture, out tip);
            }
            tipCount = Math.Max(tipCount, tip);

            var key = sourceName + "\t" + sourceWell;
            if (!entriesByName.TryGetValue(key, out var entry))
            {
                entry = CreateImportEntry(sourceName, sourceWell);
                table.Add(entry);
                entriesByName.Add(key, entry);
                // The largest source row and column seen so far become the lower bounds for the
                // physical plate size.
                if (TryParseWell(sourceWell, out var sourceRow, out var sourceCol))
                {
                    physicalRows = Math.Max(physicalRows, sourceRow);
                    physicalCols = Math.Max(physicalCols, sourceCol);
                }
            }

            var position = Tuple.Create(plateIndex, row, col);
            // When two rows name the same plate, row and column, the first one is kept.
            if (!filled.FillHash.ContainsKey(position))
            {
                var dest = entry.AddDest(position, tip, settings.DispenseVolume);
                filled.FillHash.Add(position, dest);
            }

            minRow = Math.Min(minRow, row);
            maxRow = Math.Max(maxRow, row);
            minCol = Math.Min(minCol, col);
            maxCol = Math.Max(maxCol, col);
        }

        // A file whose header matches but has no usable rows is not treated as a PlateMap, so the
        // next reader gets a turn.
        if (table.ListFull.Count == 0 || filled.FillHash.Count == 0)
        {
            return false;
        }

        settings.ExpName = expName;
        if (minPlate != int.MaxValue) settings.DestStartPlate = minPlate;
        // A file without PlateIdx values still gives one plate.
        settings.DestPlates = Math.Max(1, plateCount);
        settings.RowFirst = minRow == int.MaxValue ? settings.RowFirst : minRow;
        settings.RowLast = maxRow == int.MinValue ? settings.RowLast : maxRow;
        settings.ColFirst = minCol == int.MaxValue ? settings.ColFirst : minCol;
        settings.ColLast = maxCol == int.MinValue ? settings.ColLast : maxCol;
        // Tips are 0-based in the file, so tips numbered 0 to 7 give 8 active tips.
        settings.ActiveTips = Math.Max(1, tipCount + 1);
        // Grows the physical plate size from the fallback settings when needed, but never shrinks
        // it.
        settings.SourcePlateActualRows = Math.Max(settings.SourcePlateActualRows, physicalRows);
        settings.SourcePlateActualCols = Math.Max(settings.SourcePlateActualCols, physicalCols);
        settings.AutoMixes = table.List.Any(x => FiveLayoutTable.TryParseMixPercent(x.DisplayName, out _)) &&
                             table.List.Any(x => string.Equals(x.DisplayName, "G1", StringComparison.OrdinalIgnoreCase)) &&
                             table.List.Any(x => string.Equals(x.DisplayName, "G2", StringComparison.OrdinalIgnoreCase));
        result = BuildImportResult(settings, table, filled,
            $"Imported {table.ListFull.Count} source row(s) and {filled.FillHash.Count} destination well(s) from PlateMap text.");
        return true;
    }

    /// <summary>
    /// Turns table rows back into input entries. Entries whose Main is false get an underscore
    /// before their name, and a representation of zero or less becomes 1.
    /// </summary>
    private static FiveLayoutImportResult BuildImportResult(FiveLayoutSettings settings, FiveLayoutTable table, FiveLayoutFilledPlates? filled, string message)
    {
        var entries = table.ListFull
            .Select(x => new FiveLayoutInputEntry(x.Main ? x.DisplayName : "_" + x.DisplayName, x.Well, x.RelativeRepresentation <= 0 ? 1 : x.RelativeRepresentation))
            .ToList();
        return new FiveLayoutImportResult(settings, entries, filled, message);
    }

    /// <summary>
    /// Looks only at the first four lines and treats every pair of neighbouring cells as a key and
    /// its value, with a trailing colon removed from the key. "Exp:\tE12\tuL/Well:\t40" sets the
    /// experiment to E12 and the dispense volume to 40. Values that cannot be parsed leave the
    /// setting unchanged.
    /// </summary>
    private static void TryApplyPlatingSetupMetadata(string[] lines, FiveLayoutSettings settings)
    {
        foreach (var line in lines.Take(4))
        {
            var parts = SplitTabLine(line);
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var key = parts[i].Trim().TrimEnd(':');
                var value = parts[i + 1].Trim();
                if (key.Equals("Exp", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
                {
                    settings.ExpName = value;
                }
                else if (key.Equals("uL/Well", StringComparison.OrdinalIgnoreCase) &&
                         float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var vol))
                {
                    settings.DispenseVolume = vol;
                }
                else if (key.Equals("Min uL", StringComparison.OrdinalIgnoreCase) &&
                         double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var minVol))
                {
                    settings.MinVolSourceUl = minVol;
                }
                else if (key.Equals("FF", StringComparison.OrdinalIgnoreCase) &&
                         double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ff))
                {
                    settings.FFactor = ff;
                }
                else if (key.Equals("Plates", StringComparison.OrdinalIgnoreCase) &&
                         int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var plates))
                {
                    settings.DestPlates = plates;
                }
            }
        }
    }

    /// <summary>
    /// Copies every setting one by one so that an import never changes the caller's fallback
    /// object. A new settings property must be added here or imports will reset it to its default.
    /// </summary>
    private static FiveLayoutSettings CopySettings(FiveLayoutSettings source)
    {
        return new FiveLayoutSettings
        {
            ExpName = source.ExpName,
            TimeStampRand = source.TimeStampRand,
            Signature = source.Signature,
            RowFirst = source.RowFirst,
            RowLast = source.RowLast,
            ColFirst = source.ColFirst,
            ColLast = source.ColLast,
            SourcePlateActualRows = source.SourcePlateActualRows,
            SourcePlateActualCols = source.SourcePlateActualCols,
            SourcePlateMappedRows = source.SourcePlateMappedRows,
            SourcePlateMappedCols = source.SourcePlateMappedCols,
            DestStartPlate = source.DestStartPlate,
            DestPlates = source.DestPlates,
            RandEmpties = source.RandEmpties,
            RandomizeOrdered = source.RandomizeOrdered,
            WellsPerAspirate = source.WellsPerAspirate,
            DispenseVolume = source.DispenseVolume,
            DispenseVolRand = source.DispenseVolRand,
            BalancedRandomVolumes = source.BalancedRandomVolumes,
            AutoMixes = source.AutoMixes,
            BalanceReplicatesTopBottom = source.BalanceReplicatesTopBottom,
            ActiveTips = source.ActiveTips,
            FFactor = source.FFactor,
            MinVolSourceUl = source.MinVolSourceUl,
            MaxVolSourceUl = source.MaxVolSourceUl,
            WellsPerAspirateMax = source.WellsPerAspirateMax,
            TipsMaxCols = source.TipsMaxCols,
            TipsMaxRows = source.TipsMaxRows,
            AbPlateUse = source.AbPlateUse,
            AbPlateReps = source.AbPlateReps,
            AbPlateStartCol = source.AbPlateStartCol,
            CellsPerWell = source.CellsPerWell,
            ConvertScriptSource12To96 = source.ConvertScriptSource12To96,
        };
    }

    /// <summary>
    /// Records the entry's well in usedWells so that NextFreeWell will not hand it out again.
    /// </summary>
    private static void AddImportEntry(FiveLayoutTable table, string? name, string well, HashSet<string> usedWells, string? fallbackName = null)
    {
        var entry = CreateImportEntry(string.IsNullOrWhiteSpace(name) ? (fallbackName ?? "Source") : name, well);
        table.Add(entry);
        if (!string.IsNullOrWhiteSpace(entry.Well)) usedWells.Add(entry.Well);
    }

    /// <summary>
    /// A blank name becomes "Source" and a blank well becomes "A1". Every imported entry starts
    /// with a representation of 1.
    /// </summary>
    private static FiveLayoutEntry CreateImportEntry(string? name, string? well)
    {
        return new FiveLayoutEntry
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Source" : name.Trim(),
            Well = string.IsNullOrWhiteSpace(well) ? "A1" : well.Trim().ToUpperInvariant(),
            RelativeRepresentation = 1,
        };
    }

    /// <summary>
    /// Scans the physical plate row by row and claims the first well not already used. On a 3 by 4
    /// plate with A1 and A2 taken, it returns the well for row 1, column 3. HashSet.Add both tests
    /// and claims the well in one step.
    /// </summary>
    private static string NextFreeWell(HashSet<string> usedWells, FiveLayoutSettings settings)
    {
        var rowCount = Math.Max(1, settings.SourcePlateActualRows);
        var colCount = Math.Max(1, settings.SourcePlateActualCols);
        for (var row = 1; row <= rowCount; row++)
        {
            for (var col = 1; col <= colCount; col++)
            {
                var well = new FiveLayoutWell(row, col).Well;
                if (usedWells.Add(well)) return well;
            }
        }

        // Used only when every physical well is taken. The position comes from the count of used
        // wells: with 12 used on a 4-column plate, it is row 1 + 12 / 4 = 4 and column 1 + 12 % 4
        // = 1.
        var overflowRow = 1 + usedWells.Count / Math.Max(1, colCount);
        var overflowCol = 1 + (usedWells.Count % Math.Max(1, colCount));
        var overflow = new FiveLayoutWell(overflowRow, overflowCol).Well;
        usedWells.Add(overflow);
        return overflow;
    }

    private static string[] SplitTabLine(string line)
    {
        // A null line becomes one empty cell, and every cell is trimmed, so header and value
        // comparisons ignore surrounding spaces.
        return (line ?? "").Split('\t').Select(x => x.Trim()).ToArray();
    }

    /// <summary>
    /// Compares names ignoring case and returns the first match, or -1 when the column is absent.
    /// </summary>
    private static int IndexOfColumn(string[] header, string column)
    {
        for (var i = 0; i < header.Length; i++)
        {
            if (string.Equals(header[i], column, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Accepts a positive number or letters counted in base 26 with A as 1. "3" and "C" both give
    /// 3, "AA" gives 27, and "0", "-1" or "A1" are rejected. Numeric text never falls through to
    /// the letter parse.
    /// </summary>
    private static bool TryParsePlateMapRow(string value, out int row)
    {
        row = 0;
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out row)) return row > 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim().ToUpperInvariant();
        row = 0;
        foreach (var ch in text)
        {
            if (ch < 'A' || ch > 'Z') return false;
            row = row * 26 + (ch - 'A' + 1);
        }
        return row > 0;
    }

    /// <summary>
    /// The greedy experiment group takes everything before the last "P" that is followed only by
    /// digits, ignoring case. "ABCP12" gives experiment "ABC" and plate 12, and "EXP1" fails
    /// because nothing follows the "P" in the pattern's position.
    /// </summary>
    private static bool TryParsePlateName(string plateName, out string expName, out int plateNumber)
    {
        expName = "";
        plateNumber = 0;
        if (string.IsNullOrWhiteSpace(plateName)) return false;
        var match = System.Text.RegularExpressions.Regex.Match(plateName.Trim(), @"^(?<exp>.+)P(?<plate>\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        if (!int.TryParse(match.Groups["plate"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out plateNumber)) return false;
        expName = match.Groups["exp"].Value;
        return true;
    }
}
