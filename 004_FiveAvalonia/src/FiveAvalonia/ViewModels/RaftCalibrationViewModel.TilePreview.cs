/*
 * Supplies the preview side of the raft calibration view model: exporting the displayed tiles as
 * one composite image, checking that a loaded settings file fits the plate's wavelengths, and the
 * RaftTilePreview model that each preview slot binds to. The export collects up to four tiles in
 * slot order. It builds a file stem from plate, well, field, time point and first visible
 * wavelength, then passes everything to the image export service. Both operations report their
 * outcome through Status and AppendOutput. RaftTilePreview is mostly fixed at creation through
 * init properties, while rotation, overlay toggles, region commands and the held-frames note can
 * change later and raise notifications for the properties derived from them.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA;
using System.Buffers;
using static DORNEVIA.MasksHelper;
using OpenCvSharp;
using System.IO;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    private enum TimeRegionDragKind
    {
        Create,
        Vertex,
        Move,
    }

    public enum TimeRegionState
    {
        Unsaved,
        Saved,
        PendingDelete,
    }

    private enum UndoContext
    {
        None,
        Wavelength,
        ImageCheck,
    }

    private enum PreviewMode
    {
        Auto,
        Segmentation,
        DI,
    }

    /// <summary>
    /// Only tile 0 must have an image buffer, and other slots may be empty. Any exception, whether
    /// from the dialog, directory creation or the export service, is caught and reported as a
    /// failure status instead of propagating.
    /// </summary>
    private async Task ExportCurrentViewCompositeAsync()
    {
        try
        {
            if (Tiles.ElementAtOrDefault(0)?.ImageBuffer == null)
            {
                Status = "Current-view export needs at least the upper-left displayed image.";
                AppendOutput(Status);
                return;
            }

            // The folder picker opens in the session destination folder, or in the system temp
            // path when none is set.
            string startDirectory = string.IsNullOrWhiteSpace(_backend.Session?.DestinationFolder)
                ? Path.GetTempPath()
                : _backend.Session.DestinationFolder!;
            // With no dialog service the start directory is used without asking. A blank picker
            // result counts as cancellation.
            string? folder = _dialogs is null
                ? startDirectory
                : await _dialogs.PickFolderAsync("Choose folder for current displayed view export", startDirectory);
            if (string.IsNullOrWhiteSpace(folder))
            {
                Status = "Current-view export cancelled.";
                AppendOutput(Status);
                return;
            }

            Directory.CreateDirectory(folder);
            var tiles = new List<CurrentViewTile>(4);
            // Each tile keeps its slot index i, so the export still receives positions when a slot
            // is missing, e.g. indices 0 and 2 when slot 1 has no buffer.
            for (int i = 0; i < 4; i++)
            {
                RaftTilePreview? tile = Tiles.ElementAtOrDefault(i);
                if (tile?.ImageBuffer == null)
                    continue;
                tiles.Add(new CurrentViewTile(i, tile.ImageBuffer, tile.SourceImage));
            }

            // This is 0 when no wavelength is visible, and it is used only in the file name.
            int firstVisibleIndex = Wavelengths.FirstOrDefault(w => w.Visible)?.Index ?? 0;
            // Each visible wavelength is its display index plus its trimmed name, or the bare
            // index when the name is blank, e.g. "1 Nuclei, 2".
            string wavelengthList = string.Join(", ", Wavelengths
                .Where(w => w.Visible)
                .Select(w => string.IsNullOrWhiteSpace(w.Name) ? w.DisplayIndex.ToString() : $"{w.DisplayIndex} {w.Name.Trim()}"));
            // E.g. plate P1, no selected well, field 7, time 3 and first visible wavelength 2 give
            // P1_Well_FOV0007_T003_WV2_CurrentView before sanitizing.
            string stem = SanitizeFileNameForExport($"{PlateId}_{SelectedWell ?? "Well"}_FOV{CurrentFov:D4}_T{TimePoint:D3}_WV{firstVisibleIndex}_CurrentView");
            string path = _imageExport.ExportCurrentViewComposite(tiles, PlateId, SelectedWell ?? "", wavelengthList, folder, stem, "png");
            Status = $"Current-view export wrote: {path}";
            AppendOutput(Status);
        }
        catch (Exception ex)
        {
            Status = $"Current-view export failed: {ex.Message}";
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Compares the sets of distinct positive wavelength numbers, not the visible checkboxes.
    /// Returns true when either set is empty, the sets match, the user accepts, or no dialog
    /// service exists, in which case only a warning is logged. Returns false only when the user
    /// cancels.
    /// </summary>
    private async Task<bool> ConfirmWavelengthCompatibilityAsync(wvDisplayParams loaded)
    {
        int[] currentWavelengths = GetExistingDisplayWavelengths().Where(i => i > 0).Distinct().OrderBy(i => i).ToArray();
        // The loaded wvIdx gets +1 before comparison, e.g. loaded wvIdx 0, 1, 2 becomes 1, 2, 3
        // and matches a plate whose existing wavelengths are 1, 2, 3.
        int[] loadedWavelengths = (loaded?.List ?? []).Where(p => p != null).Select(p => p.wvIdx + 1).Where(i => i > 0).Distinct().OrderBy(i => i).ToArray();
        // An empty side leaves nothing to compare, so loading goes ahead without a prompt.
        if (currentWavelengths.Length == 0 || loadedWavelengths.Length == 0 || currentWavelengths.SequenceEqual(loadedWavelengths))
        {
            return true;
        }

        string message =
            $"The selected settings file was saved for {DescribeWavelengthSet(loadedWavelengths)}, " +
            $"but the current plate has {DescribeWavelengthSet(currentWavelengths)}.\n\n" +
            "This is a mismatch in the total possible wavelengths on the plate, not the active/visible wavelength checkboxes. " +
            "FiveAvalonia will load the settings using the existing compatibility behavior, but channel choices may not map cleanly. " +
            "Review Segmentation, Cell Mask, Spot, DI, Pearson, and clipping settings before running.";
        if (_dialogs is not null)
        {
            bool apply = await _dialogs.ConfirmAsync(
                "Seg settings wavelength mismatch",
                message,
                "Apply Anyway",
                "Cancel");
            if (!apply)
            {
                Status = "Seg settings load cancelled because the wavelength counts differ.";
                AppendOutput(Status);
                return false;
            }
        }
        else
        {
            AppendOutput("Warning: " + message);
        }

        return true;
    }
}

/// <summary>
/// Holds one preview slot's image, its overlay draw command lists, and layout sizes for the card
/// and image surface.
/// </summary>
public sealed class RaftTilePreview : ObservableObject
{
    /// <summary>
    /// The overlay lists start empty, so bindings see an empty list rather than null;
    /// TimeRegionCommands also turns an assigned null into empty.
    /// </summary>
    private IReadOnlyList<DrawCommand> _timeRegionCommands = [];
    private IReadOnlyList<DrawCommand> _annotationShapeCommands = [];
    public IReadOnlyList<DrawCommand> AnnotationShapeCommands
    {
        get => _annotationShapeCommands;
        set => SetProperty(ref _annotationShapeCommands, value);
    }

    private bool _showSynthetic;

    private bool _showSpotAssignments;
    private int _rotationDegrees;
    private bool _isEditingAnnotationRegion;

    /// <summary>
    /// How many degrees this tile's image is rotated within its own preview slot.
    /// Values are normalized to 0-359.
    /// </summary>
    public int RotationDegrees
    {
        get => _rotationDegrees;
        set
        {
            // Normalize to [0, 360) so a negative or >360 value never reaches the transform.
            int normalized = ((value % 360) + 360) % 360;
            // SetProperty returns false when the normalized value is unchanged, e.g. setting 360
            // while already at 0, so no dependent notifications fire.
            if (!SetProperty(ref _rotationDegrees, normalized)) return;
            OnPropertyChanged(nameof(IsRotated));
            // SurfaceTransform depends on the rotation, so it is notified as well.
            OnPropertyChanged(nameof(SurfaceTransform));
        }
    }

    public bool IsRotated => _rotationDegrees != 0;

    /// <summary>
    /// The visual transform to apply to the preview image surface.
    ///
    /// Returns null when the tile is not rotated. For a quarter-turn (90/270) of a non-square
    /// surface, a uniform scale of min(w,h)/max(w,h) is applied before the rotation so the
    /// rotated image fits the same slot; every other case gets the plain rotation.
    /// </summary>
    public Avalonia.Media.ITransform? SurfaceTransform
    {
        get
        {
            if (_rotationDegrees == 0)
                return null;

            var rotate = new RotateTransform(_rotationDegrees);
            int rotation = _rotationDegrees;
            // Only quarter turns swap the image's width and height; at 180 degrees or other angles
            // the plain rotation is returned without scaling.
            bool axisSwapping = rotation == 90 || rotation == 270;
            if (!axisSwapping)
                return rotate;

            double width = ImageSurfaceWidth;
            double height = ImageSurfaceHeight;
            // Sizes that are zero or negative, or sides within half a unit of each other, need no
            // scale.
            if (!axisSwapping || width <= 0 || height <= 0 || Math.Abs(width - height) < 0.5)
                return rotate;

            // E.g. a 512x384 surface rotated 90 degrees gets scale 0.75, so its rotated 384x512
            // extent shrinks to 288x384 and fits the 512x384 slot.
            double scale = Math.Min(width, height) / Math.Max(width, height);
            var composite = new TransformGroup();
            composite.Children.Add(new ScaleTransform(scale, scale));
            composite.Children.Add(rotate);
            return composite;
        }
    }

    /// <summary>
    /// Informational note about frames held for this tile; blank when none apply.
    /// </summary>
    public string HeldFramesNote
    {
        get => _heldFramesNote;
        set
        {
            // Null is stored as empty, and HasHeldFrames is notified only when the text actually
            // changes.
            if (SetProperty(ref _heldFramesNote, value ?? ""))
                OnPropertyChanged(nameof(HasHeldFrames));
        }
    }
    private string _heldFramesNote = "";

    public bool HasHeldFrames => !string.IsNullOrEmpty(_heldFramesNote);

    public IReadOnlyList<DrawCommand> TimeRegionCommands
    {
        get => _timeRegionCommands;
        set => SetProperty(ref _timeRegionCommands, value ?? []);
    }
    public int Fov { get; init; }
    public int TimePoint { get; init; }
    public short Wavelength { get; init; }
    public bool HasImage { get; init; }
    public bool IsLoading { get; init; }
    /// <summary>
    /// RenderError is init-only, so this derived flag never needs a change notification.
    /// </summary>
    public bool HasRenderError { get => !string.IsNullOrWhiteSpace(RenderError); }
    public bool IsSyntheticPreview { get; init; }
    /// <summary>
    /// These default to null! and are meant to be set at creation; ExportCurrentViewCompositeAsync
    /// checks ImageBuffer for null before using a tile.
    /// </summary>
    public XDCE_Image SourceImage { get; init; } = null!;
    public ImageBuffer ImageBuffer { get; init; } = null!;
    public global::Avalonia.Media.Imaging.Bitmap PreviewImage { get; init; } = null!;

    /// <summary>
    /// True when this tile is selected for masked-region editing.
    /// </summary>
    public bool IsEditingAnnotationRegion
    {
        get => _isEditingAnnotationRegion;
        set => SetProperty(ref _isEditingAnnotationRegion, value);
    }

    public bool ShowSynthetic { get => _showSynthetic; set => SetProperty(ref _showSynthetic, value); }
    public IReadOnlyList<DrawCommand> DrawCommands { get; init; } = [];
    public IReadOnlyList<DrawCommand> SyntheticDrawCommands { get; init; } = [];
    public bool ShowSpotLabels { get; init; }
    public IReadOnlyList<DrawCommand> SpotLabelCommands { get; init; } = [];
    public bool ShowSpotAssignments
    {
        get => _showSpotAssignments;
        set => SetProperty(ref _showSpotAssignments, value);
    }
    public IReadOnlyList<DrawCommand> SpotAssignmentCommands { get; init; } = [];
    public IReadOnlyList<SpotPreviewDetail> SpotDetails { get; init; } = [];
    public string SelectedSpotText { get; init; } = "";
    public bool HasSelectedSpot => !string.IsNullOrWhiteSpace(SelectedSpotText);
    public string ZoomKey { get; init; } = "";
    public string ImageName { get; init; } = "";
    public double ImageWidth { get; init; } = 1;
    public double ImageHeight { get; init; } = 1;
    /// <summary>
    /// These surface sizes drive SurfaceTransform's scale; the default square 512 surface gets only
    /// the plain rotation.
    /// </summary>
    public double ImageSurfaceWidth { get; init; } = 512;
    public double ImageSurfaceHeight { get; init; } = 512;
    public double ImageSurfaceSize { get; init; } = 512;
    public Thickness TileMargin { get; init; } = new(3, 0, 3, 4);
    public Thickness ImageSurfaceMargin { get; init; } = new(0);
    public double CardWidth { get; init; } = 536;
    public double CardHeight { get; init; } = 590;
    /// <summary>
    /// Error outranks Loading, which outranks Ready, e.g. a tile that has both an image and a
    /// render error reports Error.
    /// </summary>
    public string State => HasRenderError ? "Error" : IsLoading ? "Loading" : HasImage ? "Ready" : "Missing";
    public string Label { get; init; } = "";
    public bool IsFullSize { get; init; }
    public string RenderError { get; init; } = "";
}
