/*
 * Shared scaffolding for the main-window job tests. PlateLibrary makes a temp folder of synthetic
 * plates, each with one 16-bit DAPI image per well and an XDCE index, builds the main view model
 * on the running app's backend, and on Dispose puts the user's settings file back as it was.
 * NoDialogs answers every dialog from settable properties, so commands run without prompts.
 * CommandRun moves a test body onto the shared headless UI session and runs async commands to
 * completion within a bounded wait.
 */
using FiveAvalonia.Services;
using FiveAvalonia.ViewModels;
using OpenCvSharp;

namespace FIVE.Tests.MainWindowJobs;

/// <summary>A temp library folder of small InCell XDCE plates (one DAPI field a well) and the main view model on it.</summary>
internal sealed class PlateLibrary : IDisposable
{
    /// <summary>
    /// Created at construction with a unique name; every plate, output and export in the tests
    /// lives under it and is deleted on Dispose.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("five-lib-").FullName;

    /// <summary>
    /// Wells must be given as one letter, " - " and a column number, such as "B - 3"; the plate
    /// folder path is returned.
    /// </summary>
    public string AddPlate(string plateId, params string[] wells)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Root, plateId)).FullName;
        var images = new List<string>();
        foreach (var well in wells)
        {
            // The file name matches the filename attribute written into the XDCE Image element
            // below.
            string file = $"{well}(fld 1 wv DAPI).tif";
            // 256 x 256 16-bit image at level 200 with a filled disc of 3000 (thickness -1 fills)
            // of radius 12 at (120, 120).
            using var image = new Mat(256, 256, MatType.CV_16UC1, new Scalar(200));
            Cv2.Circle(image, new Point(120, 120), 12, new Scalar(3000), -1);
            Cv2.ImWrite(Path.Combine(dir, file), image);
            // The row comes from the letter ('B' gives 2) and the column from the text after the
            // first four characters ("C - 4" gives 4); any other form throws or misreads.
            int row = well[0] - 'A' + 1, col = int.Parse(well[4..]);
            // One Image element per well, all at field, time, wave and z index 0.
            images.Add($"""<Image filename="{file}" timestamp_sec="1"><Well label="{well}"><Row number="{row}"/><Column number="{col}"/></Well><FocusPosition unit="um" z="10"/><PlatePosition_um x="100" y="200"/><Identifier field_index="0" time_index="0" wave_index="0" z_index="0"/></Image>""");
        }
        // The raw literal's indentation is stripped up to the closing quotes; the camera size
        // matches the 256-pixel images, with 0.5 um pixels.
        File.WriteAllText(Path.Combine(dir, plateId + ".xdce"), $"""
            <ImageStack PlateID="{plateId}"><AutoLeadAcquisitionProtocol><Camera><Size height="256" width="256"/></Camera>
            <ObjectiveCalibration pixel_width="0.5" pixel_height="0.5" unit="um"/></AutoLeadAcquisitionProtocol>
            <Images>{string.Concat(images)}</Images></ImageStack>
            """);
        return dir;
    }

    /// <summary>The view model as App.ConfigureDesktopLifetime builds it, on the app's backend, with a dialog double.</summary>
    public static MainWindowViewModel NewViewModel(IDialogService? dialogs = null) =>
        new(((FiveAvalonia.App)Avalonia.Application.Current!).Backend, dialogs ?? new NoDialogs());

    /// <summary>Plates > Calibrate on the library's only plate (after a refresh): its plate window, shown.</summary>
    public static async Task<(FiveAvalonia.RaftCalibrationWindow Window, RaftCalibrationViewModel Raft)> Calibrate(MainWindowViewModel vm)
    {
        // Single throws unless the refresh found exactly one plate.
        await vm.RefreshLibraryCommand.RunAsync();
        vm.SelectOnlyPlate(vm.Plates.Single());
        RaftCalibrationViewModel? raft = null;
        // The command only hands out the view model through this event; the window is built here
        // from it and shown. raft! assumes the event fired.
        vm.OpenRaftCalibrationRequested += r => raft = r;
        await vm.CalibrateCommand.RunAsync();
        var window = new FiveAvalonia.RaftCalibrationWindow { DataContext = raft };
        window.Show();
        return (window, raft!);
    }

    // The jobs save settings to the user's settings file; it is put back as it was.
    private readonly string _settings = DORNEVIA.Store_Validation_Parameters.DefaultPath;
    private readonly string? _savedSettings = File.Exists(DORNEVIA.Store_Validation_Parameters.DefaultPath) ? File.ReadAllText(DORNEVIA.Store_Validation_Parameters.DefaultPath) : null;

    public void Dispose()
    {
        // If no settings file existed before, the one the jobs created is deleted; otherwise the
        // old text is written back.
        if (_savedSettings is null) { if (File.Exists(_settings)) File.Delete(_settings); } else File.WriteAllText(_settings, _savedSettings);
        // A failed delete of the temp tree is ignored so cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Dialog double: prompts answer the set file/folder/fields (none by default), confirmations answer <see cref="Confirm"/>.</summary>
internal sealed class NoDialogs : IDialogService
{
    /// <summary>
    /// Defaults to false, so every confirmation is declined unless a test sets it.
    /// </summary>
    public bool Confirm { get; set; }
    public string? Folder { get; set; }
    public IReadOnlyList<string> Files { get; set; } = [];
    public string? PickedFile { get; set; }
    public string? SavedFile { get; set; }
    public IReadOnlyDictionary<string, string>? FieldValues { get; set; }
    /// <summary>
    /// Each prompt returns its property as set, so an unset one gives null or an empty list.
    /// </summary>
    public Task<string?> PickFolderAsync(string title, string? initialPath = null) => Task.FromResult(Folder);
    public Task<string?> PickFileAsync(string title, string? filterName = null, string[]? extensions = null) => Task.FromResult(PickedFile);
    public Task<IReadOnlyList<string>> PickFilesAsync(string title, string? filterName = null, string[]? extensions = null) => Task.FromResult(Files);
    public Task<string?> SaveFileAsync(string title, string? suggestedFileName = null, string? initialDirectory = null, string? filterName = null, string[]? extensions = null) => Task.FromResult(SavedFile);
    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", string cancelText = "Cancel") => Task.FromResult(Confirm);
    public Task<IReadOnlyDictionary<string, string>?> ShowFieldEditorAsync(string title, IReadOnlyList<(string Field, string Value)> fields,
        Action<IReadOnlyDictionary<string, string>>? onPreview = null, Action<IReadOnlyDictionary<string, string>>? onSave = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoad = null, IReadOnlyDictionary<string, IReadOnlyList<string>>? choices = null,
        Action<IReadOnlyDictionary<string, string>, Action<string, string>>? onChanged = null, Func<IReadOnlyDictionary<string, string>, string?>? onValidate = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onWarning = null, IReadOnlyCollection<string>? advancedFields = null,
        Func<IReadOnlyDictionary<string, string>, IReadOnlyCollection<string>>? computeHiddenFields = null, IReadOnlyDictionary<string, string>? fieldToolTips = null,
        bool keepOwnerInteractive = false, Action<IReadOnlyDictionary<string, string>>? onCellMaskPreview = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoadModel = null, IReadOnlyCollection<string>? alwaysBottomFields = null,
        Action<IReadOnlyDictionary<string, string>, int>? onSpotMaskPreview = null, bool showRejected = false, Action<bool>? onShowRejectedChanged = null)
        => Task.FromResult(FieldValues);
    /// <summary>
    /// Info messages are swallowed; the schema and annotation dialogs below return null.
    /// </summary>
    public Task ShowInfoAsync(string title, string message) => Task.CompletedTask;
    public Task<IReadOnlyList<SchemaRow>?> ShowSchemaAsync(string title, IReadOnlyList<SchemaRow> rows, IReadOnlyList<SchemaColorChoice>? colorChoices = null) => Task.FromResult<IReadOnlyList<SchemaRow>?>(null);
    public Task<AutoRaftAnnotationOptions?> ShowAutoRaftAnnotationOptionsAsync(AutoRaftAnnotationOptions options) => Task.FromResult<AutoRaftAnnotationOptions?>(null);
}

/// <summary>
/// The headless session is shared through MainWindowStartupTests.Session, so every UI body runs on
/// the same dispatcher.
/// </summary>
internal static class CommandRun
{
    /// <summary>Runs an async body on the shared headless UI thread and waits for it (an async lambda alone binds to Action).</summary>
    public static Task OnUi(Func<Task> body) =>
        FIVE.Tests.App.MainWindowStartupTests.Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    /// <summary>Runs an async command as a click does and waits (on the UI thread) until it ends.</summary>
    public static async Task RunAsync(this FiveAvalonia.Mvvm.AsyncRelayCommand command)
    {
        // A disabled command fails the test here instead of doing nothing.
        Assert.True(command.CanExecute(null), "command disabled");
        command.Execute(null);
        // Polls up to 3000 times at 20 ms (60 s); awaiting the delay yields the UI thread so the
        // command can finish.
        for (int i = 0; command.IsRunning && i < 3000; i++) await Task.Delay(20);
        Assert.False(command.IsRunning, "command still running");
    }
}
