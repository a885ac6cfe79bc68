/*
 * Holds the private value types the calibration view model uses for state: a snapshot of a
 * wavelength row, and small records for a tile render result, a zoom anchor point, a timed hover
 * candidate and a parsed well. The snapshot copies a row's values through Capture, and ToRow later
 * builds a new WavelengthRow from them instead of handing back the captured object.
 */
using System.Buffers;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FiveAvalonia.Mvvm;
using FIVE.RaftCal.Services;
using OpenCvSharp;
namespace FiveAvalonia.ViewModels;
public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    private sealed partial record WavelengthRowSnapshot(
        short Index,
        string Abbreviation,
        string Name,
        string Brightness,
        string ThresholdRaw,
        string ColorHex,
        bool Visible,
        bool ObjectChannel,
        bool DegenerationIndex,
        bool Exists,
        bool ShowRawBrightness,
        bool RawBrightnessIsTransient,
        bool ShowHexColor,
        bool ShowRawThreshold,
        bool ShowRawBackgroundSubtractionOnly)
    {
        /// <summary>
        /// Copies all fifteen row properties, the display-mode flags included, so ToRow can rebuild
        /// both the row's values and how it was being edited.
        /// </summary>
        public static WavelengthRowSnapshot Capture(WavelengthRow row)
        {
            return new WavelengthRowSnapshot(
                row.Index,
                row.Abbreviation,
                row.Name,
                row.Brightness,
                row.ThresholdRaw,
                row.ColorHex,
                row.Visible,
                row.ObjectChannel,
                row.DegenerationIndex,
                row.Exists,
                row.ShowRawBrightness,
                row.RawBrightnessIsTransient,
                row.ShowHexColor,
                row.ShowRawThreshold,
                row.ShowRawBackgroundSubtractionOnly);
        }
        public WavelengthRow ToRow()
        {
            var row = new WavelengthRow
            {
                Index = Index,
                Abbreviation = Abbreviation,
                Name = Name,
                Exists = Exists,
                Visible = Visible,
                ObjectChannel = ObjectChannel,
                DegenerationIndex = DegenerationIndex,
                Brightness = Brightness,
                ThresholdRaw = ThresholdRaw,
                ColorHex = ColorHex,
                ShowHexColor = ShowHexColor
            };
            // The four edit-mode flags are not set in the initializer. They go through the row's
            // restore methods after Brightness and ThresholdRaw are assigned, so the row applies
            // them with its own logic.
            row.RestoreRawBrightnessMode(ShowRawBrightness, RawBrightnessIsTransient);
            row.RestoreThresholdEditMode(ShowRawThreshold, ShowRawBackgroundSubtractionOnly);
            return row;
        }
    }
    /// <summary>
    /// Pairs a rendered tile with an optional exception, so one value reports either success or
    /// failure for the item at Index.
    /// </summary>
    private readonly record struct TileRenderCompletion(
        int Index,
        RenderedTile Tile,
        Exception? Error);
    /// <summary>
    /// Names a pixel position in a tile's source coordinates, with the tile found by its key.
    /// </summary>
    private readonly record struct ZoomAnchor(
        string TileKey,
        int SourceX,
        int SourceY);
    /// <summary>
    /// StartedUtc records when hovering over this point began. Unlike the anchor, this is a
    /// reference record.
    /// </summary>
    private sealed record ZoomHoverCandidate(
        string TileKey,
        int SourceX,
        int SourceY,
        DateTime StartedUtc);
    /// <summary>
    /// Valid tells whether the well text was parsed into RowKey and Column.
    /// </summary>
    private readonly record struct ParsedWell(
        string Well,
        string RowKey,
        int Column,
        bool Valid);
    private readonly partial record struct WellPosition(
        string Well,
        string RowKey,
        int DisplayRow,
        int Column);
}
