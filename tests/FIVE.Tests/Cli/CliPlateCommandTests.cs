/*
 * Runs the CLI's plate commands end to end by calling Program.Main with --json-only, then reading
 * the one JSON object it prints and the files each command writes. Each test gets a fresh
 * CliPlate, a generated plate folder with an xdce, tif fields and a segmentation settings JSON,
 * and disposes it afterwards. Tests chain commands: a settings file made by one command feeds a
 * batch run, batch output feeds compile and import, and the wavelength XML written by
 * create-wavelength-settings lets the preview commands run. Failure cases check exit code 1 and
 * the exact error text.
 */
using System.Text.Json;
using FiveAvalonia.Cli;

namespace FIVE.Tests.Cli;

/// <summary>Runs the CLI's commands on a small generated plate through Program.Main.</summary>
[Collection("Cli console")]
public sealed class CliPlateCommandTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test has its own plate folder and can
    /// write into _plate.Dir without touching other tests.
    /// </summary>
    private readonly CliPlate _plate = new();

    public void Dispose() => _plate.Dispose();

    /// <summary>
    /// Captures stdout and stderr separately: stdout must hold exactly one JSON document, which is
    /// parsed, and stderr is returned only so a failed assertion can show it. Clone gives an
    /// element that stays valid on its own, apart from the parsed document.
    /// </summary>
    private static (int Code, JsonElement Json, string Err) Run(params string[] args)
    {
        // The original writers are saved so the finally block can restore them even if Main
        // throws; otherwise later tests would print into a discarded StringWriter.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        int code;
        // --json-only goes after the caller's arguments. GetAwaiter().GetResult() blocks on the
        // async Main and rethrows its exception unwrapped, not as an AggregateException.
        try { code = Program.Main([.. args, "--json-only"]).GetAwaiter().GetResult(); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        // Parse throws if the command printed nothing, or printed anything besides one JSON value,
        // so stray console output fails the test here.
        return (code, JsonDocument.Parse(o.ToString()).RootElement.Clone(), e.ToString());
    }

    [Fact]
    public void SegmentationSettingsCreate_WritesOverridesIntoNewJson()
    {
        string output = Path.Combine(_plate.Dir, "out", "created.json");
        // Three overrides are applied. The response lists each changed setting as "Name: old →
        // new".
        var (code, json, err) = Run("segmentation-settings-create", _plate.Json, "--output", output, "--crop-width", "64", "--min-area", "150", "--object-threshold", "80");
        Assert.True(code == 0, json.ToString() + err);
        var data = json.GetProperty("data");
        Assert.Equal(output, data.GetProperty("OutputSettingsJson").GetString());
        // Only the Min Area entry is checked: the plate's 70 becomes 150.
        Assert.Contains("Min Area: 70 \u2192 150", data.GetProperty("ChangedSettings").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(64, data.GetProperty("CropWidth").GetInt32());
        // Reloading the written file and building crop settings from it shows the overrides were
        // saved, not only reported.
        var saved = DORNEVIA.Seg.Segmentation.CreateCropSettings(DORNEVIA.Seg.Segmentation.RunSettings.Load(output));
        Assert.Equal((64, 150), (saved.CropSize.Width, saved.MinAreaPixels));

        (code, json, _) = Run("segmentation-settings-create", Path.Combine(_plate.Dir, "missing.json"), "--output", output);
        Assert.Equal(1, code);
        Assert.Equal("Segmentation settings JSON file was not found.", json.GetProperty("error").GetString());
    }

    /// <summary>
    /// Finds the single file matching the pattern anywhere under dir; Single throws on zero or
    /// several matches. The header line is dropped, so Length is the number of data rows.
    /// </summary>
    private static string[] Lines(string dir, string pattern) =>
        File.ReadAllLines(Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Single()).Skip(1).ToArray();

    [Fact]
    public void CreateWavelengthSettings_WriteOpSavesXml()
    {
        // The spec sets wavelength 1 to gain 20, black 200, colour #FF0000, active and inverted.
        var (code, json, err) = Run("create-wavelength-settings", _plate.Dir, "--settings", WriteSpec(invert: true));
        Assert.True(code == 0, json.ToString() + err);
        var written = json.GetProperty("data").GetProperty("writtenFile").GetString()!;
        Assert.Equal(Path.Combine(_plate.Dir, "WavelengthSettings.XML"), written);
        // Single also asserts the XML holds one channel. Gain and black land in Brightness and
        // Brightness_Low, and the colour is stored without its '#'.
        var saved = FIVE.VelveRia.wvDisplayParams.Load(written).List.Single();
        Assert.Equal((20f, 200f, "FF0000", true, true), (saved.Brightness, saved.Brightness_Low, saved.Color, saved.Active, saved.Invert));

        // The written XML's colour and the inverted wavelength reach a new settings file.
        string created = Path.Combine(_plate.Dir, "wvseg.json");
        (code, json, err) = Run("segmentation-settings-create", _plate.Json, "--output", created, "--wavelength-settings", written, "--invert-pixels", "1");
        Assert.True(code == 0, json.ToString() + err);
        var channel = DORNEVIA.Seg.Segmentation.RunSettings.Load(created).WavelengthInfo.List.Single();
        Assert.Equal(("FF0000", true, true), (channel.Color, channel.Invert, channel.ObjectAnalysis));

        // A folder that does not exist is rejected, and the message ends with the path as given.
        string missing = Path.Combine(_plate.Dir, "nope");
        (code, json, _) = Run("create-wavelength-settings", missing);
        Assert.Equal(1, code);
        Assert.Equal($"Provide the plate or timepoint folder with the raw .tif files: {missing}", json.GetProperty("error").GetString());
    }

    [Fact]
    public void BatchSegmentation_ThenCompileSeg_GatherOneRowPerNucleus()
    {
        // Batch segmentation over the plate folder reports one entry per folder it processed under
        // data.Folders.
        var (code, json, err) = Run("batch-segmentation", _plate.Json, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        var folder = json.GetProperty("data").GetProperty("Folders")[0];
        // Four processed, each field holding three discs, gives the 12 object rows of the
        // SegObjsCell table, one per nucleus.
        Assert.Equal(4, folder.GetProperty("ProcessedCount").GetInt32());
        Assert.Equal(12, Lines(folder.GetProperty("OutputFolder").GetString()!, "SegObjsCell_*").Length);

        string output = Path.Combine(_plate.Dir, "comp");
        (code, json, err) = Run("compile-seg", "--output", output, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        // The object compilation keeps all 12 nucleus rows, and the DI compilation has one row for
        // each of the four processed.
        Assert.Equal(12, Lines(output, "SEG_Compilation_*").Length);
        Assert.Equal(4, Lines(output, "SEG_DI_Compilation_*").Length);

        (code, json, _) = Run("batch-segmentation", _plate.Json, Path.Combine(_plate.Dir, "nope"));
        Assert.Equal($"Input folder or metadata path was not found: {Path.Combine(_plate.Dir, "nope")}", json.GetProperty("error").GetString());
        (code, json, _) = Run("compile-seg", "--output", output, Path.GetTempPath());
        Assert.StartsWith("Could not resolve a SEG analysis folder from:", json.GetProperty("error").GetString());
    }

    [Fact]
    public void BatchSegmentation_OfAPlateWithAnAllDigitId_WritesItsRows()
    {
        // A barcode plate: folder and PlateID "20240115", no "_<scan index>" to strip.
        string plate = Directory.CreateDirectory(Path.Combine(_plate.Dir, "20240115")).FullName;
        // Only the tif images are copied; the xdce is written fresh with its PlateID swapped, so
        // folder name, xdce name and PlateID all read "20240115".
        foreach (var tif in Directory.GetFiles(_plate.Dir, "*.tif")) File.Copy(tif, Path.Combine(plate, Path.GetFileName(tif)));
        File.WriteAllText(Path.Combine(plate, "20240115.xdce"), File.ReadAllText(_plate.Xdce).Replace("\"PLATE1\"", "\"20240115\""));
        var (code, json, err) = Run("batch-segmentation", _plate.Json, plate);
        Assert.True(code == 0, json.ToString() + err);
        // The same 12 rows as the regular plate show that the all-digit id loses no rows.
        Assert.Equal(12, Lines(plate, "SegObjsCell_*").Length);
    }

    [Fact]
    public void BatchSegmentation_ThenImportSegAnnotations_AgreeOnThePlateId()
    {
        // The plate folder is not named PLATE1, the xdce's PlateID.
        var (code, json, err) = Run("batch-segmentation", _plate.Json, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        // The batch run must leave exactly one object table under the plate folder.
        string objs = Directory.GetFiles(_plate.Dir, "SegObjsCell_*", SearchOption.AllDirectories).Single();
        // Adds a CLASS NAME and CLASS PROBABILITY column: the header line gets the names, and
        // every data row gets "Live" with 0.9, so all rows carry an annotation to import.
        File.WriteAllLines(objs, File.ReadAllLines(objs).Select((l, i) => l + (i == 0 ? "\tCLASS NAME\tCLASS PROBABILITY" : "\tLive\t0.9")));

        (code, json, err) = Run("import-seg-annotations", _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        // 12 points and no skipped rows show the import matched every row's plate id, though the
        // folder is not named after the PlateID.
        Assert.Equal((12, 0), (json.GetProperty("data").GetProperty("PointsWritten").GetInt32(), json.GetProperty("data").GetProperty("SkippedRows").GetInt32()));
    }

    [Fact]
    public void DegenerationIndexSettingsCreate_ThenBatchDi_UsesTheNewCompactness()
    {
        string di = Path.Combine(_plate.Dir, "di.json");
        // Only compactness is overridden, so the change list holds just that one entry, from the
        // plate's 0.3.
        var (code, json, err) = Run("degeneration-index-settings-create", _plate.Json, "--output", di, "--di-compactness", "0.5");
        Assert.True(code == 0, json.ToString() + err);
        Assert.Equal(["DI_Fragmented_CompactnessThresh: 0.3 \u2192 0.5"], json.GetProperty("data").GetProperty("ChangedSettings").EnumerateArray().Select(e => e.GetString()));

        (code, json, err) = Run("batch-degeneration-index", di, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        // Three discs of 110 px at bin 2; the stricter compactness counts 66 px of them as fragmented.
        var rows = Lines(json.GetProperty("data").GetProperty("Folders")[0].GetProperty("OutputFolder").GetString()!, "SegDI_*");
        // Four rows, one per processed item as in the segmentation run.
        Assert.Equal(4, rows.Length);
        // Each row ends fragmented 66, total 110 and DI 0.6, which is 66 / 110.
        Assert.All(rows, r => Assert.EndsWith("\t66\t110\t0.6", r));

        // The debris and particle options reach the file, and its batch run leaves the round discs out as debris.
        string debris = Path.Combine(_plate.Dir, "debris.json");
        (code, json, err) = Run("degeneration-index-settings-create", di, "--output", debris, "--di-debris-removal-seg", "true", "--di-debris-wavelength", "1", "--di-particle-filter", "true");
        Assert.True(code == 0, json.ToString() + err);
        // The three changes come in name order here; "(blank)" stands for a setting that had no
        // value before.
        Assert.Equal(["DI_Debris_Wavelength: 0 \u2192 1", "DI_Filter_Particles: (blank) \u2192 True", "DI_Remove_Debris: False \u2192 True"], json.GetProperty("data").GetProperty("ChangedSettings").EnumerateArray().Select(e => e.GetString()));
        (code, json, err) = Run("batch-degeneration-index", debris, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        var table = File.ReadAllLines(Directory.GetFiles(json.GetProperty("data").GetProperty("Folders")[0].GetProperty("OutputFolder").GetString()!, "SegDI_*", SearchOption.AllDirectories).Single());
        // Turning debris removal on adds DEBRIS AREA and ROUND CELLS after the DI column.
        Assert.EndsWith("\tDI\tDEBRIS AREA\tROUND CELLS", table[0]);
        // Every row ends DI 0, debris area 110 and 3 round cells: the three discs' 110 px moved
        // from the DI counts into debris.
        Assert.All(table.Skip(1), r => Assert.EndsWith("\t0\t0\t0\t110\t3", r));

        (code, json, _) = Run("batch-di", di);
        Assert.Equal("Provide one folder path, multiple folder paths, or a .txt/.lst folder-list file.", json.GetProperty("error").GetString());
    }

    /// <summary>
    /// Each advanced setting is a separate Key=Value argument after its own --advanced-setting
    /// flag. Two tests splice the same five in.
    /// </summary>
    private static readonly string[] AdvancedDiSettings = ["--advanced-setting", "MaskAggregates=true", "--advanced-setting", "BaselineStartTimepoint=2",
        "--advanced-setting", "DiBinFactor=1", "--advanced-setting", "SaveImages=true", "--advanced-setting", "ImageFormat=tiff"];

    [Fact]
    public void DegenerationIndexSettingsCreate_KeepsTheAdvancedDiSettings()
    {
        string di = Path.Combine(_plate.Dir, "di.json");
        // The spread puts the advanced pairs after the output path in one argument array.
        var (code, json, err) = Run(["degeneration-index-settings-create", _plate.Json, "--output", di, .. AdvancedDiSettings]);
        Assert.True(code == 0, json.ToString() + err);
        // Each key maps to a DI_ setting, and "tiff" is stored upper-cased as TIFF.
        Assert.Equal(["DI_Baseline_Start_Timepoint: 0 \u2192 2", "DI_BinFactor: (blank) \u2192 1", "DI_Image_Format: (blank) \u2192 TIFF", "DI_Mask_Aggregates: False \u2192 True", "DI_Save_Images: False \u2192 True"],
            json.GetProperty("data").GetProperty("ChangedSettings").EnumerateArray().Select(e => e.GetString()));
        var saved = DORNEVIA.Seg.Segmentation.CreateCropSettings(DORNEVIA.Seg.Segmentation.RunSettings.Load(di));
        // The reloaded values come back typed: two booleans, two integers and the format string.
        Assert.Equal((true, 2, 1, true, "TIFF"), (saved.DI_Mask_Aggregates, saved.DI_Baseline_Start_Timepoint, saved.DI_BinFactor, saved.DI_Save_Images, saved.DI_Image_Format));
    }

    [Fact]
    public void BatchDi_WithAdvancedDiSettings_WritesIntactAreasAtTheDiBinAndImages()
    {
        // One field at three time points; nothing counts as fragmented or misshapen, so the discs are all intact area.
        string dir = Directory.CreateDirectory(Path.Combine(_plate.Dir, "tl")).FullName;
        // Writes a time-lapse plate into its own subfolder, together with the seg.json read next.
        FIVE.Tests.Mcp.TimePointCommandTests.WritePlate(dir);
        string plain = Path.Combine(dir, "plain.json"), advanced = Path.Combine(dir, "advanced.json");
        // The plain file sets the DI wavelength and the two thresholds the comment above relies
        // on.
        Assert.Equal(0, Run("degeneration-index-settings-create", Path.Combine(dir, "seg.json"), "--output", plain, "--di-wavelength", "1", "--di-compactness", "0.99", "--di-min-perimeter-density", "0.01").Code);
        // The advanced file is built from the plain one, so the two differ only in the five
        // advanced settings.
        Assert.Equal(0, Run(["degeneration-index-settings-create", plain, "--output", advanced, .. AdvancedDiSettings]).Code);

        (string[] Table, string[] Images) BatchDi(string settings)
        {
            // Runs one batch and returns the DI table's header plus sorted rows, and the names of
            // any saved DI images.
            var (code, json, err) = Run("batch-di", settings, dir);
            Assert.True(code == 0, json.ToString() + err);
            string output = json.GetProperty("data").GetProperty("Folders")[0].GetProperty("OutputFolder").GetString()!;
            // Only the top level of the output folder is searched for the DI table.
            var table = File.ReadAllLines(Directory.GetFiles(output, "SegDI_*").Single());
            string images = Path.Combine(output, "DI_Images");
            // Each row from its TIMEPOINT on, in time order.
            return ([table[0], .. table.Skip(1).Select(r => string.Join('\t', r.Split('\t')[3..])).Order()], Directory.Exists(images) ? Directory.GetFiles(images).Select(Path.GetFileName).Order().ToArray()! : []);
        }

        var (table, images) = BatchDi(plain);
        Assert.EndsWith("\tCh\tFAA\tTAA\tDI", table[0]);
        // FAA is 0 at every time point, so DI is 0 and TAA is the whole disc area.
        Assert.Equal(["1\tWV1\t0\t337\t0", "2\tWV1\t0\t328\t0", "3\tWV1\t0\t324\t0"], table.Skip(1));
        // Without SaveImages no image folder is written.
        Assert.Empty(images);
        (table, images) = BatchDi(advanced);
        // At DI bin 1 the areas are four times those at the segmentation bin 2; the baseline starts at time point 2.
        Assert.EndsWith("\tCh\tFAA\tTAA\tDI\tAGGREGATE AREA\tIAA\tIAA RETAINED", table[0]);
        // The baseline is the mean IAA of time points 2 and 3, (1250 + 1249) / 2 = 1249.5, giving
        // 1250 / 1249.5 = 1.0004 and 1249 / 1249.5 = 0.9996; time point 1 comes before the
        // baseline and gets no IAA RETAINED value.
        Assert.Equal(["1\tWV1\t0\t1263\t0\t0\t1263", "2\tWV1\t0\t1250\t0\t0\t1250\t1.0004", "3\tWV1\t0\t1249\t0\t0\t1249\t0.9996"], table.Skip(1));
        // SaveImages writes one image per time point, named after the field's image with its time.
        Assert.Equal(["B - 3(fld 1 wv DAPI - DAPI time 1).tif", "B - 3(fld 1 wv DAPI - DAPI time 2).tif", "B - 3(fld 1 wv DAPI - DAPI time 3).tif"], images);
    }

    /// <summary>
    /// Writes the leveled wavelength XML, not inverted, that the preview tests need before they can
    /// run.
    /// </summary>
    private void WriteWavelengthXml() =>
        Assert.Equal(0, Run("create-wavelength-settings", _plate.Dir, "--settings", WriteSpec()).Code);

    /// <summary>
    /// Overwrites wv.json on each call and returns its path for --settings.
    /// </summary>
    private string WriteSpec(bool invert = false)
    {
        string spec = Path.Combine(_plate.Dir, "wv.json");
        // The $$ raw string keeps single braces literal, and the {{...}} hole writes invert as a
        // lowercase JSON boolean.
        File.WriteAllText(spec, $$"""{"op":"write","channels":[{"wv":1,"gain":20,"black":200,"hex":"#FF0000","active":true,"invert":{{(invert ? "true" : "false")}}}]}""");
        return spec;
    }

    [Fact]
    public void SegmentationPreview_NeedsLeveledXml_AndAppliesAdvancedSettings()
    {
        string output = Path.Combine(_plate.Dir, "prev");
        // Before any wavelength XML exists the preview fails at once.
        var (code, json, _) = Run("segmentation-preview", _plate.Json, "--output", output, _plate.Dir);
        Assert.Equal(1, code);
        Assert.StartsWith($"Plate folder '{_plate.Dir}' has no leveled wavelength XML.", json.GetProperty("error").GetString());

        WriteWavelengthXml();
        // The Adaptive comparison's default 150 px window does not fit a 256 px field; the
        // advanced setting must reach the preview.
        (code, json, _) = Run("segmentation-preview", _plate.Json, "--output", output, _plate.Dir);
        // With the XML in place the preview gets further and fails on the adaptive window, since
        // 150 px is more than half of 256, which is 128.
        Assert.StartsWith("Adaptive window cannot exceed 50% of an image dimension. Window of 150px", json.GetProperty("error").GetString());
        // A collar of 1 µm keeps its units in the suggested settings.
        var settings = DORNEVIA.Seg.Segmentation.RunSettings.Load(_plate.Json);
        (settings with { DictArgs = new Dictionary<string, string>(settings.Args) { ["Seg_Collar_Offset"] = "1", ["Seg_Collar_Units"] = "µm" } }).Save(_plate.Json);
        (code, json, var err) = Run("segmentation-preview", _plate.Json, "--output", output, "--advanced-setting", "AdaptiveOtsuWindow=64", _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        var folder = json.GetProperty("data").GetProperty("Folders")[0];
        // The plate's only well is chosen as the representative one.
        Assert.Equal("B - 3", folder.GetProperty("RepresentativeWell").GetString());
        // All three discs in the previewed field pass the filters.
        Assert.Contains("3 object(s) kept of 3 found", folder.GetProperty("PreviewReport").GetString());
        // The suggested settings file is reloaded so the collar units are read as saved, not as
        // reported.
        var suggested = DORNEVIA.Seg.Segmentation.RunSettings.Load(folder.GetProperty("SuggestedSettingsJson").GetString()!);
        Assert.Equal(("1", "µm"), (suggested["Seg_Collar_Offset"], suggested["Seg_Collar_Units"]));
    }

    [Fact]
    public void DegenerationIndexPreview_DebrisRemovalDropsRoundDiscs()
    {
        WriteWavelengthXml();
        string output = Path.Combine(_plate.Dir, "diprev");
        var (code, json, err) = Run("degeneration-index-preview", _plate.Json, "--output", output, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        // Without debris removal the whole disc area counts, giving a suggested DI of 1.
        Assert.Equal(1, json.GetProperty("data").GetProperty("Folders")[0].GetProperty("SuggestedDegenerationIndex").GetDouble());
        // The round discs count as debris once removal is on, so nothing is left fragmented.
        (code, json, err) = Run("degeneration-index-preview", _plate.Json, "--output", output, "--di-debris-removal-seg", "true", _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        Assert.Equal(0, json.GetProperty("data").GetProperty("Folders")[0].GetProperty("SuggestedDegenerationIndex").GetDouble());
        (code, json, err) = Run("degeneration-index-preview", _plate.Json, "--output", output, "--advanced-setting", "RemoveDebris=true", _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        Assert.Equal(0, json.GetProperty("data").GetProperty("Folders")[0].GetProperty("SuggestedDegenerationIndex").GetDouble());

        (code, json, _) = Run("degeneration-index-preview", _plate.Json, "--di-debris-wavelength", "9", _plate.Dir);
        Assert.Equal("Debris removal wavelength must be DI, 0 or 1-8, not '9'.", json.GetProperty("error").GetString());
    }

    [Fact]
    public void IncartaToSeg_ConvertsNucleiTargetAndAreaFilters()
    {
        string protocol = Path.Combine(_plate.Dir, "protocolInfo.json");
        // A nuclei target on channel 1 with a WBNS segmentation and a 25 to 250 area filter, and a
        // collar target on channel 0 with radius 2.
        File.WriteAllText(protocol, """
            {"targets":[{"channel":1,"type":"Nuclei","segmentation":{"operationType":"WBNS","parameters":{"DetectionSensitivity":50}},
              "postprocessing":[{"operationType":"BFLT","parameters":{"minimumArea":25,"maximumArea":250}}]},
             {"channel":0,"segmentation":{"operationType":"COLL","parameters":{"collarRadius":2}}}]}
            """);
        string output = Path.Combine(_plate.Dir, "inc.json");
        // The pixel size turns the protocol's micron values into pixels.
        var (code, json, err) = Run("incarta-to-seg", protocol, "--output", output, "--pixel-size-um", "0.5");
        Assert.True(code == 0, json.ToString() + err);
        var data = json.GetProperty("data");
        // Channel 1 is reported as 1-based wavelength 2, and the 2 µm collar radius at 0.5 µm/px
        // is 4 pixels.
        Assert.Equal((2, "80/9", 4), (data.GetProperty("ObjectWavelength1Based").GetInt32(), data.GetProperty("ObjectThreshold").GetString(), data.GetProperty("CollarPixels").GetInt32()));
        // 25..250 um2 at 0.5 um/px is 100..1000 px2, and it reaches the saved settings.
        var saved = DORNEVIA.Seg.Segmentation.CreateCropSettings(DORNEVIA.Seg.Segmentation.RunSettings.Load(output));
        // Area divides by the squared pixel size: 25 / 0.25 = 100 and 250 / 0.25 = 1000.
        Assert.Equal((100, 1000), (saved.MinAreaPixels, saved.MaxAreaPixels));

        (code, json, _) = Run("incarta-to-seg", Path.Combine(_plate.Dir, "none.json"));
        Assert.Equal("INCARTA protocol JSON file was not found.", json.GetProperty("error").GetString());
    }

    [Fact]
    public void CompileIncarta_JoinsObjectRowsToThePlatesFields()
    {
        string analysis = Directory.CreateDirectory(Path.Combine(_plate.Dir, "Results", "An1")).FullName;
        // Two objects in well B - 3, one in FOV 1 and one in FOV 2, in an object table named after
        // PLATE1 under Results/An1.
        File.WriteAllText(Path.Combine(analysis, "PLATE1_Cells_ObjectData.csv"), "WELL LABEL,FOV,Nuclei Area\nB - 3,1,450\nB - 3,2,460\n");
        string output = Path.Combine(_plate.Dir, "icomp");
        var (code, json, err) = Run("compile-incarta", "--output", output, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        var lines = File.ReadAllLines(json.GetProperty("data").GetProperty("CsvFiles")[0].GetString()!);
        // Columns are found by header name, so the test does not depend on where the command puts
        // them.
        var header = lines[0].Split(',').ToList();
        // INCARTA's 1-based FOV meets the plate's field 1 and 2: their images and stage x.
        Assert.Equal(["B - 3(fld 1 wv DAPI).tif", "B - 3(fld 2 wv DAPI).tif"], lines.Skip(1).Select(l => l.Split(',')[header.IndexOf("IMAGENAME")]));
        // The stage x values come from the plate's xdce for fields 1 and 2.
        Assert.Equal(["100", "1100"], lines.Skip(1).Select(l => l.Split(',')[header.IndexOf("PLATE X UM")]));

        (code, json, _) = Run("compile-incarta", "--output", output, Path.Combine(_plate.Dir, "nope"));
        Assert.Equal(1, code);
        Assert.Equal($"Input folder or metadata path was not found: {Path.Combine(_plate.Dir, "nope")}", json.GetProperty("error").GetString());
    }

    [Fact]
    public void CompileIncarta_OfAnAnalysisThatFoundNoObjects_Succeeds()
    {
        string analysis = Directory.CreateDirectory(Path.Combine(_plate.Dir, "Results", "An1")).FullName;
        // The table has a header but no rows.
        File.WriteAllText(Path.Combine(analysis, "PLATE1_Cells_ObjectData.csv"), "WELL LABEL,FOV,Nuclei Area\n");
        var (code, json, err) = Run("compile-incarta", "--output", Path.Combine(_plate.Dir, "icomp"), _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
    }

    [Fact]
    public void CompileIncarta_OfAWellWithAnEmptiedImageCheckPoint_MarksItsCellsUnannotated()
    {
        // A reviewer point whose only annotation was taken off again (Clear picked, undo) stays saved.
        var folder = new FIVE.VelveRia.INCELL_Folder(_plate.Xdce);
        // CheckLoad reads the xdce before its Images list is used.
        folder.XDCE.CheckLoad();
        var list = new FIVE.ImageCheck.ImageCheck_PointList { Name = _plate.Dir, Well = "B - 3" };
        // The point is made from the plate's first image with an empty annotation.
        list.Add(FIVE.ImageCheck.ImageCheck_Point.FromImage(folder.XDCE.Images[0], ""));
        // Saved in the plate folder, the place compile-incarta reads it from.
        list.SaveDefault(_plate.Dir);
        string analysis = Directory.CreateDirectory(Path.Combine(_plate.Dir, "Results", "An1")).FullName;
        File.WriteAllText(Path.Combine(analysis, "PLATE1_Cells_ObjectData.csv"), "WELL LABEL,FOV,Nuclei Area\nB - 3,1,450\n");
        var (code, json, err) = Run("compile-incarta", "--output", Path.Combine(_plate.Dir, "icomp"), _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        var lines = File.ReadAllLines(json.GetProperty("data").GetProperty("CsvFiles")[0].GetString()!);
        // "-" in IMAGECHECK marks the cell in the checked field as unannotated.
        Assert.Equal("-", lines[1].Split(',')[lines[0].Split(',').ToList().IndexOf("IMAGECHECK")]);
    }

    [Fact]
    public void SegmentationSpotPreview_ComparesEachStageOnTheSpotRow()
    {
        WriteWavelengthXml();
        string options = Path.Combine(_plate.Dir, "spot.json");
        // The options name wavelength 1 but no stage.
        File.WriteAllText(options, """{"wavelength":1}""");
        // The plate's own settings have no spot wavelength set, so the spot preview refuses.
        var (code, json, _) = Run("segmentation-spot-preview", _plate.Json, "--spot-options", options, _plate.Dir);
        Assert.Equal("Choose a configured spot wavelength first.", json.GetProperty("error").GetString());

        string spotJson = Path.Combine(_plate.Dir, "spotseg.json");
        // This settings file makes wavelength 1 a spot channel with threshold 90.
        Assert.Equal(0, Run("segmentation-settings-create", _plate.Json, "--output", spotJson, "--spot-wavelength", "1", "--spot-threshold", "90").Code);
        (code, json, var err) = Run("segmentation-spot-preview", spotJson, "--output", Path.Combine(_plate.Dir, "spot"), "--spot-options", options, _plate.Dir);
        Assert.True(code == 0, json.ToString() + err);
        var data = json.GetProperty("data");
        // The spot row token starts with the wavelength and its threshold.
        Assert.StartsWith("1=90~SEPARATE:Spot:2:200:", data.GetProperty("RowToken").GetString());
        var comparisons = data.GetProperty("Comparisons").EnumerateArray().ToList();
        // Take(4) checks only the first four stages, in this order.
        Assert.Equal(["bounding", "background", "min-above", "growth"], comparisons.Select(c => c.GetProperty("Stage").GetString()).Take(4));
        Assert.All(comparisons, c => Assert.True(File.Exists(c.GetProperty("DisplayImage").GetString())));
        // Each choice's accepted spots are the spots its preview drew, not the field's 3 nuclei.
        Assert.All(comparisons.SelectMany(c => c.GetProperty("Choices").EnumerateArray()), c =>
            Assert.Contains($": {c.GetProperty("AcceptedSpots").GetInt32()} spot(s) drawn", c.GetProperty("Report").GetString()));

        // A spot row with no threshold is automatic; its background and threshold stages look up the shipped FIW152 table.
        Assert.Equal(0, Run("segmentation-settings-create", _plate.Json, "--output", spotJson, "--spot-wavelength", "1").Code);
        // Each pass feeds the SettingsJson returned by the previous stage into the next, so the
        // stages build on one another.
        foreach (var stage in new[] { "bounding", "background", "threshold", "all" })
        {
            // The options file is rewritten each pass with the stage to preview.
            File.WriteAllText(options, $$"""{"wavelength":1,"stage":"{{stage}}"}""");
            (code, json, err) = Run("segmentation-spot-preview", spotJson, "--output", Path.Combine(_plate.Dir, stage), "--spot-options", options, _plate.Dir);
            Assert.True(code == 0, json.ToString() + err);
            spotJson = json.GetProperty("data").GetProperty("SettingsJson").GetString()!;
            Assert.All(json.GetProperty("data").GetProperty("Comparisons").EnumerateArray(), c => Assert.NotEmpty(c.GetProperty("Choices").EnumerateArray()));
        }
        // After the loop json holds the "all" run, which compares the bounding, background and
        // threshold stages.
        Assert.Equal(["bounding", "background", "threshold"], json.GetProperty("data").GetProperty("Comparisons").EnumerateArray().Select(c => c.GetProperty("Stage").GetString()));
    }
}
