/*
 * Holds private nested types of the raft calibration view model: a drag-state record, a lazily
 * built stitch preview window and an export preflight record. The preview window builds its
 * controls on first show. It fills three text lines and an image either from stitched preview
 * estimates or from an error message. Closing it drops every control reference, so the next show
 * builds a fresh window. Text, image and error content come from static builders on the outer view
 * model, and a writeable-bitmap adapter turns each image buffer into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FIVE.FOVtoRaftID;
using FIVE.RaftCal;
using FIVE.RaftCal.Services;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    private readonly partial record struct WellPosition;

    /// <summary>
    /// Keeps the raft's coordinates and return raft from before a drag, next to mutable current
    /// values that change as the drag goes on.
    /// </summary>
    private sealed record CalibrationDragState(
        KnownRaft Raft,
        string RaftId,
        double OldX,
        double OldY,
        ReturnRaft OldReturnRaft)
    {
        public string CurrentImageName { get; set; }
        /// <summary>
        /// The current position starts equal to the old one through the primary constructor
        /// parameters, so a drag with no movement ends with current equal to old; CurrentImageName
        /// starts null.
        /// </summary>
        public double CurrentX { get; set; } = OldX;
        public double CurrentY { get; set; } = OldY;
    }

    private sealed class StitchedPreviewWindow : IDisposable
    {
        private Avalonia.Controls.Window _window;
        private Avalonia.Controls.Image _image;
        private Avalonia.Controls.TextBlock _selectionText;
        private Avalonia.Controls.TextBlock _outputText;
        private Avalonia.Controls.TextBlock _preflightText;

        /// <summary>
        /// The Closed handler clears _window, so this is false before the first show and after a
        /// close; a built but hidden window also counts as not open.
        /// </summary>
        public bool IsOpen => _window?.IsVisible == true;

        /// <summary>
        /// Content is written before Show, so a newly built window first appears already filled;
        /// Activate runs even when the window was already visible.
        /// </summary>
        public void ShowOrUpdate(
            IReadOnlyList<StitchedPreviewEstimate> estimates,
            bool drawRectangles,
            string format = null)
        {
            EnsureWindow();
            Update(estimates, drawRectangles, format);
            if (_window is { IsVisible: false })
            {
                _window.Show();
            }
            _window?.Activate();
        }

        /// <summary>
        /// Unlike ShowOrUpdate, this never creates or shows a window; calls made while the window
        /// is closed or hidden are ignored.
        /// </summary>
        public void UpdateIfOpen(
            IReadOnlyList<StitchedPreviewEstimate> estimates,
            bool drawRectangles,
            string format = null)
        {
            if (IsOpen)
            {
                Update(estimates, drawRectangles, format);
            }
        }

        public void ShowError(string message)
        {
            EnsureWindow();
            UpdateError(message);
            if (_window is { IsVisible: false })
            {
                _window.Show();
            }
            _window?.Activate();
        }

        public void ShowErrorIfOpen(string message)
        {
            if (IsOpen)
            {
                UpdateError(message);
            }
        }

        /// <summary>
        /// Builds the controls once per window lifetime: a two-row grid with the auto-sized text
        /// stack above and the image stretched over the remaining space.
        /// </summary>
        private void EnsureWindow()
        {
            if (_window != null) return;

            _selectionText = CreateInfoText(Avalonia.Media.FontWeight.SemiBold);
            _outputText = CreateInfoText(Avalonia.Media.FontWeight.Normal);
            _preflightText = CreateInfoText(Avalonia.Media.FontWeight.Normal);

            var textStack = new Avalonia.Controls.StackPanel
            {
                Spacing = 2,
                Margin = new Avalonia.Thickness(14, TimeRegionHandleMinimumScreenGap, 14, 8),
                Children =
                {
                    _selectionText,
                    _outputText,
                    _preflightText
                }
            };

            _image = new Avalonia.Controls.Image
            {
                Stretch = Avalonia.Media.Stretch.Uniform,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                Margin = new Avalonia.Thickness(12, 0, 12, 12)
            };

            var root = new Avalonia.Controls.Grid
            {
                RowDefinitions = new Avalonia.Controls.RowDefinitions("Auto,*"),
                Background = Avalonia.Media.Brushes.White
            };
            Avalonia.Controls.Grid.SetRow(textStack, 0);
            Avalonia.Controls.Grid.SetRow(_image, 1);
            root.Children.Add(textStack);
            root.Children.Add(_image);

            _window = new Avalonia.Controls.Window
            {
                Title = "Stitch Preview",
                Width = 920,
                Height = 720,
                MinWidth = 620,
                MinHeight = 460,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
                Content = root
            };

            // Clearing every reference here makes IsOpen false and makes EnsureWindow build a new
            // window on the next show.
            _window.Closed += (_, _) =>
            {
                _window = null;
                _image = null;
                _selectionText = null;
                _outputText = null;
                _preflightText = null;
            };
        }

        private static Avalonia.Controls.TextBlock CreateInfoText(Avalonia.Media.FontWeight weight)
        {
            return new Avalonia.Controls.TextBlock
            {
                FontSize = 14,
                FontWeight = weight,
                Foreground = Avalonia.Media.Brushes.Black,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
        }

        private void Update(
            IReadOnlyList<StitchedPreviewEstimate> estimates,
            bool drawRectangles,
            string format)
        {
            // A null or empty list is shown as an error instead of reaching First, which throws on
            // an empty sequence.
            if (estimates == null || estimates.Count == 0)
            {
                UpdateError("No matching images found for the current stitch settings.");
                return;
            }

            // The image shows one estimate: the one with the most pixels, with ties going to the
            // lowest wavelength. For estimates (100 px, 488), (100 px, 405) and (50 px, 350) it
            // picks (100 px, 405).
            var representative = estimates
                .OrderByDescending(e => e.PixelCount)
                .ThenBy(e => e.Wavelength)
                .First();

            // The rows are read at indexes 0 to 2, so the builder must return at least three
            // entries; the text covers all estimates, while the image shows only the
            // representative.
            var rows = RaftCalibrationViewModel.BuildStitchedPreviewRows(estimates, format);
            if (_selectionText != null)
            {
                _selectionText.Text = rows[0];
            }
            if (_outputText != null)
            {
                _outputText.Text = rows[1];
            }
            if (_preflightText != null)
            {
                _preflightText.Text = rows[2];
            }

            // Each control is null-checked because the Closed handler can clear these fields.
            if (_image != null)
            {
                _image.Source = ImageBufferWriteableBitmapAdapter.ToWriteableBitmap(
                    RaftCalibrationViewModel.BuildStitchedPreviewBuffer(representative, drawRectangles));
            }
        }

        private void UpdateError(string message)
        {
            if (_selectionText != null)
            {
                _selectionText.Text = "Selection: current stitch settings cannot be previewed.";
            }
            if (_outputText != null)
            {
                _outputText.Text = "Output: adjust filters and the preview will refresh automatically.";
            }
            if (_preflightText != null)
            {
                // A null or blank message gets a fallback text, but the error image buffer is
                // still built from the message as given.
                _preflightText.Text = "Preflight: " + (string.IsNullOrWhiteSpace(message)
                    ? "unknown preview error."
                    : message);
            }
            if (_image != null)
            {
                _image.Source = ImageBufferWriteableBitmapAdapter.ToWriteableBitmap(
                    RaftCalibrationViewModel.BuildStitchedPreviewErrorBuffer(message));
            }
        }

        /// <summary>
        /// Close raises Closed, whose handler clears the remaining control references; Dispose does
        /// nothing when no window exists.
        /// </summary>
        public void Dispose()
        {
            var window = _window;
            _window = null;
            window?.Close();
        }
    }

    /// <summary>
    /// Sizes a planned image export: counts of source images and composites, an estimated byte
    /// total, and whether all wells, FOVs and wavelengths are selected.
    /// </summary>
    private sealed record ImageExportPreflightEstimate(
        int SourceImageCount,
        int CompositeCount,
        long EstimatedImageBytes,
        bool UsesAllWells,
        bool UsesAllFovs,
        bool UsesAllWavelengths)
    {
        /// <summary>
        /// Each source image and each composite counts as one item, so 12 source images and 3
        /// composites give 15.
        /// </summary>
        public int TotalWorkItems => SourceImageCount + CompositeCount;
    }

    private readonly partial record struct SegEllipseDrawCacheKey(
        string WellKey,
        int Fov,
        int Timepoint,
        int SourceWidth,
        int SourceHeight,
        int TargetWidth,
        int TargetHeight);
}
