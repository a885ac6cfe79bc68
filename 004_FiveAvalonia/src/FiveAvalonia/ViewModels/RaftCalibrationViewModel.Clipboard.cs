/*
 * Copies tile images and the locked zoom view to the clipboard, builds histograms for the locked
 * zoom location, switches a tile in and out of full size, and resamples source images into the
 * fixed-size zoom preview. Each clipboard copy first takes the shared `_clipboardCopyInProgress`
 * flag through TryBeginClipboardCopy and must release it through EndClipboardCopy. It then renders
 * a Bitmap and hands it to TryWriteBitmapToClipboardAsync, which retries the write, flushes, and
 * reads the image back. `_zoomPinnedAnchor` picks the tile and center for every locked operation,
 * and changing it or starting a copy clears both copy-ready flags. BuildZoomBuffer and
 * BuildZoomDrawCommands both take their origin from ZoomSourceOrigin, which keeps the overlays
 * aligned with the zoomed pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Puts a 15 second limit on the clipboard flush; WaitAsync throws TimeoutException when the
    /// flush runs longer. It is only used after a write through the platform clipboard, never after
    /// ClipboardBitmapWriter.
    /// </summary>
    internal Func<Task, Task> ClipboardFlushAwaiter { get; set; } = operation =>
        operation.WaitAsync(TimeSpan.FromSeconds(15));

    /// <summary>
    /// Tries each candidate in turn and takes the first one whose ImageBuffer is set: the last
    /// hovered tile, the zoom-rendered tile, the full-size tile, then the first grid tile. If none
    /// has a buffer, null is passed on and CopyTileToClipboardAsync reports that there is nothing
    /// to copy.
    /// </summary>
    public Task CopyHoveredImageToClipboardAsync(IClipboard clipboard)
    {
        RaftTilePreview? hoveredTile = _lastHoveredTile?.ImageBuffer != null
            ? _lastHoveredTile
            : null;
        hoveredTile ??= _zoomRenderedTile?.ImageBuffer != null
            ? _zoomRenderedTile
            : null;
        hoveredTile ??= FullscreenTile?.ImageBuffer != null
            ? FullscreenTile
            : null;
        hoveredTile ??= Tiles.FirstOrDefault(t => t.ImageBuffer != null);

        return CopyTileToClipboardAsync(clipboard, hoveredTile);
    }

    public async Task CopyLockedFovToClipboardAsync(IClipboard clipboard)
    {
        // With no pinned anchor the tile stays null. The "locked FOV" label below must match the
        // literal that CopyTileToClipboardAsync compares, so that the lock-specific message is
        // shown.
        RaftTilePreview? tile = _zoomPinnedAnchor is { } anchor
            ? FindTileForZoomAnchor(anchor)
            : null;

        if (await CopyTileToClipboardAsync(
                clipboard,
                tile,
                "locked FOV").ConfigureAwait(true))
        {
            // This is set only when the copy succeeded; TryBeginClipboardCopy cleared it when the
            // copy started.
            IsLockedFovCopyReady = true;
        }
    }

    public async Task CopyLockedZoomToClipboardAsync(IClipboard clipboard)
    {
        // TryBeginClipboardCopy has already reported the busy status when it refuses.
        if (!TryBeginClipboardCopy())
        {
            return;
        }

        try
        {
            ReportClipboardStatus("Preparing locked view for the clipboard...");
            // Fails when no zoom location is pinned or the pinned tile has no non-empty buffer.
            if (!TryBuildLockedZoomCopy(
                    out ImageBuffer? zoomBuffer,
                    out IReadOnlyList<DrawCommand> commands,
                    out string label) ||
                zoomBuffer == null)
            {
                ReportClipboardStatus("Lock a zoom location before copying the locked view.");
                return;
            }

            // Throws when the render cannot be converted to a Bitmap; the catch below turns that
            // into a status message.
            Bitmap bitmap = RenderZoomCopyBitmap(zoomBuffer, commands);
            if (!await TryWriteBitmapToClipboardAsync(
                    clipboard,
                    bitmap,
                    "locked view").ConfigureAwait(true))
            {
                // The write helper has already reported the reason for the failure.
                return;
            }

            ReportClipboardStatus($"Copied locked view to clipboard: {label}");
            IsLockedZoomCopyReady = true;
        }
        catch (Exception ex)
        {
            ReportClipboardStatus($"Copy locked view failed: {ex.Message}");
        }
        finally
        {
            // Runs on every exit, including the early returns, so the in-progress flag is always
            // released.
            EndClipboardCopy();
        }
    }

    internal bool TryBuildLockedZoomCopy(
        out ImageBuffer? zoomBuffer,
        out IReadOnlyList<DrawCommand> commands,
        out string label)
    {
        // The out values are set to empty defaults before any check, so callers get defined values
        // when this returns false.
        zoomBuffer = null;
        commands = [];
        label = "";
        if (_zoomPinnedAnchor is not { } anchor)
        {
            return false;
        }

        RaftTilePreview? tile = FindTileForZoomAnchor(anchor);
        ImageBuffer? source = tile?.ImageBuffer;
        if (tile == null || source == null || source.Width <= 0 || source.Height <= 0)
        {
            return false;
        }

        // Clamps the anchor into the image, so an anchor at x 1200 on a 1024 pixel wide image
        // becomes center x 1023.
        int centerX = Math.Clamp(anchor.SourceX, 0, source.Width - 1);
        int centerY = Math.Clamp(anchor.SourceY, 0, source.Height - 1);
        (int drawSourceLeft, int drawSourceTop) =
            ZoomSourceOrigin(source, centerX, centerY, ZoomScale);
        // BuildZoomBuffer and ZoomSourceOrigin get the same center and scale, so the draw commands
        // built from the origin line up with the buffer pixels.
        zoomBuffer = BuildZoomBuffer(source, centerX, centerY, ZoomScale);
        commands = BuildZoomDrawCommands(
            tile,
            source,
            drawSourceLeft,
            drawSourceTop,
            includeCrosshairs: false);
        // Falls back to the tile label when the tile has no image name.
        label = tile.ImageName ?? tile.Label;
        return true;
    }

    internal bool TryBuildLockedPictureBoxHistogram(
        out HistogramSnapshot? histogram)
    {
        histogram = null;
        // Uses the same locked crop as the clipboard copy and discards the draw commands, so the
        // histogram covers only the displayed 8-bit pixels without overlays.
        if (!TryBuildLockedZoomCopy(
                out ImageBuffer? zoomBuffer,
                out _,
                out string label) ||
            zoomBuffer == null)
        {
            Status = "Lock a zoom location before viewing its PictureBox histogram.";
            AppendOutput(Status);
            return false;
        }

        histogram = HistogramPreviewService.CreatePictureBoxHistogram(zoomBuffer, label);
        Status = $"Prepared the displayed 8-bit PictureBox histogram: {label}";
        AppendOutput(Status);
        return true;
    }

    /// <summary>
    /// Unlike the PictureBox histogram, this reads the tile's original source image rather than the
    /// displayed buffer, and any failure comes back as null with a status message.
    /// </summary>
    internal async Task<HistogramSnapshot?> BuildLockedFovHistogramAsync()
    {
        if (_zoomPinnedAnchor is not { } anchor)
        {
            Status = "Lock a zoom location before viewing its source FOV histogram.";
            AppendOutput(Status);
            return null;
        }

        RaftTilePreview? tile = FindTileForZoomAnchor(anchor);
        XDCE_Image? image = tile?.SourceImage;
        if (tile == null || image == null)
        {
            Status = "The locked preview does not have an original source FOV.";
            AppendOutput(Status);
            return null;
        }

        // Tries the tile image name first, then the source file name, then the tile label.
        string label = tile.ImageName ?? image.FileName ?? tile.Label;
        try
        {
            Status = "Reading the original 16-bit FOV for its histogram...";
            HistogramSnapshot histogram =
                await HistogramPreviewService
                    .CreateSourceFovHistogramAsync(image, label)
                    .ConfigureAwait(true);
            // ConfigureAwait(true) resumes on the captured context, so these status updates run
            // where the call started.
            Status = $"Prepared the original 16-bit FOV histogram: {label}";
            AppendOutput(Status);
            return histogram;
        }
        catch (Exception ex)
        {
            Status = $"FOV histogram failed: {ex.Message}";
            AppendOutput(Status);
            return null;
        }
    }

    /// <summary>
    /// Returns whether the image reached the clipboard, which lets CopyLockedFovToClipboardAsync
    /// decide whether to set its ready flag.
    /// </summary>
    private async Task<bool> CopyTileToClipboardAsync(
        IClipboard clipboard,
        RaftTilePreview? tile,
        string copyLabel = "image")
    {
        if (!TryBeginClipboardCopy())
        {
            return false;
        }

        ReportClipboardStatus($"Preparing {copyLabel} for the clipboard...");

        if (tile?.ImageBuffer == null)
        {
            string hasNoImageMessage = copyLabel == "locked FOV" ?
                "Lock a zoom location before copying its FOV." :
                "No hovered image to copy.";
            ReportClipboardStatus(hasNoImageMessage);
            // This exit comes before the try/finally, so the flag has to be released here by hand.
            EndClipboardCopy();
            return false;
        }

        try
        {
            // Uses the calibration of the tile's well when there is one, otherwise the session
            // calibration, for the micron and scale-bar overlays.
            XDCE_ImageGroup? well = ResolveTileWell(tile);
            FIVE.FOVtoRaftID.CalibrationRafts? calibration =
                well?.CalibrationRaftSettings ?? _session?.Calibration;
            // Raft IDs are always left out of the copy; the scan metadata text is added only when
            // CopyMetadataOverlay is on. The rendered Mat is disposed when the try block ends.
            ImageExportSettings exportSettings = new()
            {
                IncludeFileName = true,
                IncludeMicronInfo = true,
                IncludeScaleBar = true,
                IncludeRaftIds = false,
                AdditionalOverlayText = CopyMetadataOverlay
                    ? ScanMetadataSummary
                    : ""
            };

            using OpenCvSharp.Mat mat = _imageExport.RenderTileImage(
                tile.ImageBuffer,
                tile.SourceImage,
                well,
                calibration,
                exportSettings);
            // Converts the BGR Mat to a BGRA buffer and then to an Avalonia Bitmap; a null result
            // becomes an exception that the catch reports.
            Bitmap bitmap =
                ImageBufferAvaloniaAdapter.ToAvaloniaBitmap(
                    ImageExportService.BgrMatToBgraImageBuffer(mat))
                ?? throw new InvalidOperationException(
                    "The FOV could not be rendered for the clipboard.");

            if (!await TryWriteBitmapToClipboardAsync(
                    clipboard,
                    bitmap,
                    copyLabel).ConfigureAwait(true))
            {
                // The helper has already reported the failure, and the finally still releases the
                // flag.
                return false;
            }

            ReportClipboardStatus(
                $"Copied {copyLabel} to clipboard: {tile.ImageName ?? tile.Label}");
            return true;
        }
        catch (Exception ex)
        {
            ReportClipboardStatus($"Copy {copyLabel} failed: {ex.Message}");
            return false;
        }
        finally
        {
            EndClipboardCopy();
        }
    }

    /// <summary>
    /// CompareExchange changes the flag from 0 to 1 in one atomic step, so only one copy can run at
    /// a time. A second caller sees 1 and is turned away.
    /// </summary>
    private bool TryBeginClipboardCopy()
    {
        if (Interlocked.CompareExchange(ref _clipboardCopyInProgress, 1, 0) != 0)
        {
            ReportClipboardStatus(
                "A clipboard image copy is already in progress.");
            return false;
        }

        // A new copy makes any earlier "copied" indication out of date.
        IsLockedZoomCopyReady = false;
        IsLockedFovCopyReady = false;
        OnPropertyChanged(nameof(IsClipboardCopyInProgress));
        OnPropertyChanged(nameof(CanCopyLockedView));
        return true;
    }

    private void EndClipboardCopy()
    {
        // Notifies only when the flag was actually set, so a repeated call raises no extra
        // property changes.
        if (Interlocked.Exchange(ref _clipboardCopyInProgress, 0) != 0)
        {
            OnPropertyChanged(nameof(IsClipboardCopyInProgress));
            OnPropertyChanged(nameof(CanCopyLockedView));
        }
    }

    /// <summary>
    /// Writes through ClipboardBitmapWriter when it is set, and otherwise through the platform
    /// clipboard. Up to three attempts are made, with ClipboardRetryDelay called with 75 after the
    /// first failure and 150 after the second, and no delay after the last one.
    /// </summary>
    private async Task<bool> TryWriteBitmapToClipboardAsync(
        IClipboard clipboard,
        Bitmap bitmap,
        string copyLabel)
    {
        Func<Bitmap, Task>? writer = ClipboardBitmapWriter;
        if (writer == null && clipboard == null)
        {
            ReportClipboardStatus("Clipboard is not available.");
            return false;
        }

        Exception? lastError = null;
        bool written = false;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (writer != null)
                {
                    await ClipboardOperationAwaiter(writer(bitmap)).ConfigureAwait(true);
                }
                else
                {
                    await ClipboardOperationAwaiter(
                            clipboard!.SetBitmapAsync(bitmap))
                        .ConfigureAwait(true);
                }
                written = true;
                break;
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < 2)
                {
                    await ClipboardRetryDelay(75 * (attempt + 1)).ConfigureAwait(true);
                }
            }
        }

        // Only the platform clipboard path keeps the bitmap, flushes, and reads the image back;
        // the writer path returns as soon as the write succeeds.
        if (written && writer == null)
        {
            RetainClipboardBitmap(bitmap);
            try
            {
                await ClipboardFlushAwaiter(clipboard!.FlushAsync()).ConfigureAwait(true);
                await VerifyClipboardBitmapAsync(clipboard!).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A write that succeeded still counts as a failure when the flush or the readback
                // fails.
                ReportClipboardStatus(
                    $"Copy {copyLabel} failed while finalizing the clipboard: {ex.Message}");
                return false;
            }
        }

        if (written)
        {
            return true;
        }

        ReportClipboardStatus(
            $"Copy {copyLabel} failed after 3 attempts: " +
            $"{lastError?.Message ?? "unknown clipboard error"}");
        return false;
    }

    /// <summary>
    /// Checks that the clipboard now holds a bitmap that can be decoded and is not empty. It throws
    /// InvalidOperationException or a timeout, which the caller reports. The data transfer and the
    /// readback bitmap are disposed when the method returns.
    /// </summary>
    private static async Task VerifyClipboardBitmapAsync(IClipboard clipboard)
    {
        using IAsyncDataTransfer? data = await WaitForClipboardReadbackAsync(
            clipboard.TryGetDataAsync()).ConfigureAwait(true);
        if (data == null)
        {
            throw new InvalidOperationException(
                "The clipboard did not return the copied image data.");
        }

        using Bitmap? readback = await WaitForClipboardReadbackAsync(
            data.TryGetBitmapAsync()).ConfigureAwait(true);
        if (readback == null ||
            readback.PixelSize.Width <= 0 ||
            readback.PixelSize.Height <= 0)
        {
            throw new InvalidOperationException(
                "The clipboard image could not be decoded.");
        }
    }

    /// <summary>
    /// WaitAsync throws TimeoutException after 10 seconds but does not cancel the underlying
    /// clipboard operation.
    /// </summary>
    private static Task<T> WaitForClipboardReadbackAsync<T>(Task<T> operation)
        => operation.WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Overload for ValueTask results; AsTask converts the value so the same 10 second limit can be
    /// applied.
    /// </summary>
    private static Task<T> WaitForClipboardReadbackAsync<T>(ValueTask<T> operation)
        => operation.AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    private void RetainClipboardBitmap(Bitmap bitmap)
    {
        // Stores the new bitmap and disposes the one it replaces. Storing the same instance twice
        // does not dispose it.
        Bitmap? previous = Interlocked.Exchange(ref _clipboardBitmapLease, bitmap);
        if (previous != null && !ReferenceEquals(previous, bitmap))
        {
            previous.Dispose();
        }
    }

    /// <summary>
    /// Draws the overlay commands onto the zoom buffer in a Mat and converts the result to a
    /// Bitmap; the Mat is disposed on return.
    /// </summary>
    private static Bitmap RenderZoomCopyBitmap(
        ImageBuffer zoomBuffer,
        IReadOnlyList<DrawCommand> commands)
    {
        using OpenCvSharp.Mat mat = ImageExportService.RenderBufferWithDrawCommands(
            zoomBuffer,
            commands);
        return ImageBufferAvaloniaAdapter.ToAvaloniaBitmap(
                   ImageExportService.BgrMatToBgraImageBuffer(mat))
               ?? throw new InvalidOperationException(
                   "The locked view could not be rendered for the clipboard.");
    }

    /// <summary>
    /// Every clipboard message goes both to Status and to the output log.
    /// </summary>
    private void ReportClipboardStatus(string message)
    {
        Status = message;
        AppendOutput(message);
    }

    private void SetZoomPinnedAnchor(ZoomAnchor? anchor)
    {
        // A repeated identical anchor returns early, so the ready flags stay set; ZoomAnchor is a
        // struct, as Nullable.Equals requires.
        if (Nullable.Equals(_zoomPinnedAnchor, anchor))
        {
            return;
        }

        _zoomPinnedAnchor = anchor;
        // Copies taken at the old location no longer match the new lock.
        IsLockedZoomCopyReady = false;
        IsLockedFovCopyReady = false;
        OnPropertyChanged(nameof(HasLockedZoomAnchor));
        OnPropertyChanged(nameof(CanCycleLockedPreview));
        OnPropertyChanged(nameof(CanCopyLockedView));
    }

    /// <summary>
    /// Looks up the well by the image's well label in the folder's well dictionary first. Next it
    /// takes the currently selected well, and only then searches the parent's wells for one whose
    /// image list contains this image.
    /// </summary>
    private XDCE_ImageGroup? ResolveTileWell(RaftTilePreview tile)
    {
        XDCE_Image? image = tile?.SourceImage;
        if (image == null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(image.WellLabel) &&
            Folder?.XDCE?.Wells != null &&
            Folder.XDCE.Wells.TryGetValue(image.WellLabel, out XDCE_ImageGroup? byLabel))
        {
            return byLabel;
        }

        if (TryGetSelectedWell(out XDCE_ImageGroup? selected))
        {
            return selected;
        }

        XDCE? parent = image.Parent;
        return parent?.Wells?.Values.FirstOrDefault(w =>
            w.Images?.Contains(image) == true);
    }

    private void RefreshZoomOverlay()
    {
        RefreshAnnotationShapePreview();
        RaftTilePreview? zoomTile = _lastHoveredTile;
        // When there is no zoom preview or the hovered tile has no buffer, only the crosshairs are
        // drawn.
        if (!HasZoomPreview || zoomTile?.ImageBuffer == null)
        {
            ZoomDrawCommands = ZoomCrosshairCommands;
            return;
        }

        // Builds the overlays from the current zoom origin fields, so they must already match the
        // buffer shown in the zoom preview.
        ZoomDrawCommands = BuildZoomDrawCommands(
            zoomTile,
            zoomTile.ImageBuffer,
            _zoomSourceLeft,
            _zoomSourceTop,
            includeCrosshairs: true);
    }

    public void ToggleTileFullscreen(RaftTilePreview? tile)
    {
        if (tile == null)
        {
            return;
        }

        // Clicking the tile that is already full size restores the grid; any other tile replaces
        // the full-size one.
        if (IsFullscreen && IsSameTileForFullscreen(FullscreenTile, tile))
        {
            ExitFullscreen();
            return;
        }

        // Builds a separate copy sized to the current full-size bounds instead of changing the
        // grid tile.
        FullscreenTile = CreateFullscreenTile(tile);
        IsFullscreen = true;
        Status =
            $"Full size {tile.Label} FOV {tile.Fov}. Click Full Size again, Ctrl+click or press Esc to restore the 2x2 view.";
        AppendOutput(Status);
    }

    public void ExitFullscreen()
    {
        if (!IsFullscreen)
        {
            return;
        }

        // Remember the user's choice so the next plate load does not
        // re-maximize a single-field plate.
        _singleFieldZoomDismissed = true;
        IsFullscreen = false;
        FullscreenTile = null;
        Status = "Restored 2x2 FOV view.";
        AppendOutput(Status);
    }

    // A plate with exactly one imaged field per well. Cached per folder.
    public bool IsSingleFieldPlate
    {
        get
        {
            INCELL_Folder? folder = Folder;
            // The result is recomputed only when the Folder reference changes, so changes to the
            // wells inside the same folder are not noticed. A null folder or an empty well set
            // gives false.
            if (folder != _singleFieldCheckedFolder)
            {
                _singleFieldCheckedFolder = folder;
                _isSingleFieldPlate = false;
                Dictionary<string, XDCE_ImageGroup>? wells = folder?.XDCE?.Wells;
                if (wells != null && wells.Count > 0)
                {
                    _isSingleFieldPlate = true;
                    foreach (XDCE_ImageGroup well in wells.Values)
                    {
                        // A null well or any well whose field range is wider than one field ends
                        // the check; wells with FOV_Min 1 and FOV_Max 1 count as single field,
                        // while 1 to 4 does not.
                        if (well == null || well.FOV_Min != well.FOV_Max)
                        {
                            _isSingleFieldPlate = false;
                            break;
                        }
                    }
                }
            }

            return _isSingleFieldPlate;
        }
    }

    /// <summary>
    /// Stays false once the user has left full size, because ExitFullscreen sets the dismissed
    /// flag.
    /// </summary>
    private bool ShouldOpenSingleFieldInZoom() =>
        !_singleFieldZoomDismissed && !UsesSquareNavigation && IsSingleFieldPlate;

    private void RefreshFullscreenTile()
    {
        // The surface size is notified even when nothing is full size, and the full-size tile is
        // then rebuilt to fit the new bounds.
        OnPropertyChanged(nameof(FullscreenImageSurfaceSize));
        if (IsFullscreen && FullscreenTile != null)
        {
            FullscreenTile = CreateFullscreenTile(FullscreenTile);
        }
    }

    /// <summary>
    /// Carries over the source tile's display fields and replaces its layout with a fit to the
    /// full-size bounds. The card adds 2 to the width and the header height to the height, and
    /// ImageSurfaceSize is the larger of the two surface sides.
    /// </summary>
    private RaftTilePreview CreateFullscreenTile(RaftTilePreview source)
    {
        (double fullscreenWidth, double fullscreenHeight) =
            GetFullscreenSurfaceBounds();

        (double imageSurfaceWidth, double imageSurfaceHeight) = FitImageSurface(
            source.ImageWidth,
            source.ImageHeight,
            fullscreenWidth,
            fullscreenHeight);

        return new RaftTilePreview
        {
            Label = source.Label,
            Fov = source.Fov,
            TimePoint = source.TimePoint,
            Wavelength = source.Wavelength,
            ImageName = source.ImageName,
            HasImage = source.HasImage,
            IsSyntheticPreview = source.IsSyntheticPreview,
            SourceImage = source.SourceImage,
            ImageBuffer = source.ImageBuffer,
            PreviewImage = source.PreviewImage,
            DrawCommands = source.DrawCommands,
            SyntheticDrawCommands = source.SyntheticDrawCommands,
            ShowSynthetic = source.ShowSynthetic,
            SpotLabelCommands = source.SpotLabelCommands,
            SpotAssignmentCommands = source.SpotAssignmentCommands,
            SpotDetails = source.SpotDetails,
            ShowSpotLabels = source.ShowSpotLabels,
            ShowSpotAssignments = source.ShowSpotAssignments,
            SelectedSpotText = source.SelectedSpotText,
            ZoomKey = source.ZoomKey,
            ImageWidth = source.ImageWidth,
            ImageHeight = source.ImageHeight,
            ImageSurfaceWidth = imageSurfaceWidth,
            ImageSurfaceHeight = imageSurfaceHeight,
            ImageSurfaceSize = Math.Max(imageSurfaceWidth, imageSurfaceHeight),
            TileMargin = new Avalonia.Thickness(0),
            ImageSurfaceMargin = new Avalonia.Thickness(0),
            CardWidth = imageSurfaceWidth + 2,
            CardHeight = imageSurfaceHeight + TileHeaderHeight,
            IsFullSize = true
        };
    }

    /// <summary>
    /// Produces a ZoomPreviewWidth by ZoomPreviewHeight BGRA crop around the center using
    /// nearest-neighbour sampling. Pixels outside the source get only their alpha byte set to 255.
    /// </summary>
    private static ImageBuffer BuildZoomBuffer(ImageBuffer source, int centerX, int centerY, double zoomScale)
    {
        ImageBuffer buffer = ImageBuffer.Allocate(ZoomPreviewWidth, ZoomPreviewHeight, ImagePixelFormat.Bgra8888);
        byte[] destPixels = buffer.Pixels!;
        double zoom = Math.Clamp(zoomScale, ZoomScaleMin, ZoomScaleMax);
        // The locked center remains in the middle of the enlarged preview for every
        // zoom level. When the preview exceeds the source image, the outside remains
        // pure black through every resampling path below.
        (int drawSourceLeft, int drawSourceTop) =
            ZoomSourceOrigin(source, centerX, centerY, zoom);
        int srcX0 = drawSourceLeft;
        int srcY0 = drawSourceTop;
        // Fast path: at 1x zoom with BGRA input and the whole window inside the image, rows are
        // copied byte for byte without resampling.
        if (Math.Abs(zoom - 1.0) <= 0.001 &&
            source.Format == ImagePixelFormat.Bgra8888 &&
            srcX0 >= 0 &&
            srcY0 >= 0 &&
            srcX0 + ZoomPreviewWidth <= source.Width &&
            srcY0 + ZoomPreviewHeight <= source.Height)
        {
            int rowBytes = ZoomPreviewWidth * 4;
            unsafe
            {
                fixed (byte* srcPtr = source.Pixels)
                fixed (byte* dstPtr = destPixels)
                {
                    // When the window starts at column 0 and neither buffer has row padding, the
                    // rows are contiguous and can be copied in one block.
                    if (srcX0 == 0 && source.Stride == rowBytes && buffer.Stride == rowBytes)
                    {
                        byte* src = srcPtr + srcY0 * source.Stride;
                        byte* dst = dstPtr;
                        int count = rowBytes * ZoomPreviewHeight;
                        Buffer.MemoryCopy(src, dst, count, count);
                    }
                    else
                    {
                        for (int row = 0; row < ZoomPreviewHeight; row++)
                        {
                            byte* src = srcPtr + (srcY0 + row) * source.Stride + srcX0 * 4;
                            byte* dst = dstPtr + row * buffer.Stride;
                            Buffer.MemoryCopy(src, dst, rowBytes, rowBytes);
                        }
                    }
                }
            }

            return buffer;
        }

        for (int destY = 0; destY < ZoomPreviewHeight; destY++)
        {
            // Nearest-neighbour mapping: with zoom 4 and srcY0 10, destY 7 reads source row 10 +
            // (int)(1.75) = 11.
            int sourceY = srcY0 + (int)(destY / zoom);
            int destRow = destY * buffer.Stride;
            // The uint cast turns a negative row into a very large value, so one comparison
            // rejects rows both above and below the image.
            if ((uint)sourceY >= (uint)source.Height)
            {
                FillBlackRow(destPixels, destRow, ZoomPreviewWidth);
                continue;
            }

            for (int destX = 0; destX < ZoomPreviewWidth; destX++)
            {
                int destPixel = destRow + destX * 4;
                int sourceX = srcX0 + (int)(destX / zoom);
                if ((uint)sourceX >= (uint)source.Width)
                {
                    destPixels[destPixel + 3] = 255;
                    continue;
                }

                ReadPixelBgra(source, sourceX, sourceY,
                    out destPixels[destPixel],
                    out destPixels[destPixel + 1],
                    out destPixels[destPixel + 2],
                    out destPixels[destPixel + 3]);
            }
        }

        return buffer;
    }

    /// <summary>
    /// The visible source span is the preview size divided by zoom, rounded up and at least 1, and
    /// the origin is the center minus half of it. For a preview width of 300 at zoom 4 the span is
    /// 75, so a center x of 10 gives a left of 10 - 37 = -27.
    /// </summary>
    internal static (int Left, int Top) ZoomSourceOrigin(
        ImageBuffer source,
        int centerX,
        int centerY,
        double zoomScale)
    {
        double zoom = Math.Clamp(zoomScale, ZoomScaleMin, ZoomScaleMax);
        int visibleWidth = Math.Max(1, (int)Math.Ceiling(ZoomPreviewWidth / zoom));
        int visibleHeight = Math.Max(1, (int)Math.Ceiling(ZoomPreviewHeight / zoom));
        // The view may intentionally extend past the image boundary. The
        // renderer fills those regions with opaque black. This gives every
        // valid center, including image corners, the same visual context as
        // an interior pixel instead of forcing the view to stay in bounds.
        return (centerX - visibleWidth / 2, centerY - visibleHeight / 2);
    }

    /// <summary>
    /// When either tile has a ZoomKey, the keys are compared ordinally, so a set key and a missing
    /// key never match. Otherwise the two tiles match when they refer to the same SourceImage
    /// instance, which includes two tiles that both have none.
    /// </summary>
    private static bool IsSameTileForFullscreen(RaftTilePreview? current, RaftTilePreview next)
    {
        if (current == null || next == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(current.ZoomKey) || !string.IsNullOrWhiteSpace(next.ZoomKey))
        {
            return string.Equals(current.ZoomKey, next.ZoomKey, StringComparison.Ordinal);
        }

        return ReferenceEquals(current.SourceImage, next.SourceImage);
    }

    /// <summary>
    /// Only the alpha byte of each pixel is written; the colour bytes keep whatever the buffer
    /// already holds.
    /// </summary>
    private static void FillBlackRow(byte[] pixels, int destRow, int width)
    {
        for (int destX = 0; destX < width; destX++)
        {
            int destPixel = destRow + destX * 4;
            pixels[destPixel + 3] = 255;
        }
    }

    /// <summary>
    /// Returns opaque black when the format has no byte size, there are no pixels, or the position
    /// lies outside the array. The uint cast also rejects negative indexes, and formats not listed
    /// below stay black.
    /// </summary>
    private static void ReadPixelBgra(
        ImageBuffer source,
        int x,
        int y,
        out byte b,
        out byte g,
        out byte r,
        out byte a)
    {
        b = g = r = 0;
        a = 255;
        int bytesPerPixel = source.BytesPerPixel;
        if (bytesPerPixel <= 0 || source.Pixels == null)
        {
            return;
        }

        int index = y * source.Stride + x * bytesPerPixel;
        if ((uint)index >= (uint)source.Pixels.Length)
        {
            return;
        }

        byte[] pixels = source.Pixels;
        switch (source.Format)
        {
            case ImagePixelFormat.Bgr888:
                if (index + 2 >= pixels.Length) return;
                b = pixels[index];
                g = pixels[index + 1];
                r = pixels[index + 2];
                break;
            case ImagePixelFormat.Rgb888:
                if (index + 2 >= pixels.Length) return;
                r = pixels[index];
                g = pixels[index + 1];
                b = pixels[index + 2];
                break;
            case ImagePixelFormat.Bgra8888:
                if (index + 3 >= pixels.Length) return;
                b = pixels[index];
                g = pixels[index + 1];
                r = pixels[index + 2];
                a = pixels[index + 3];
                break;
            case ImagePixelFormat.Rgba8888:
                if (index + 3 >= pixels.Length) return;
                r = pixels[index];
                g = pixels[index + 1];
                b = pixels[index + 2];
                a = pixels[index + 3];
                break;
            case ImagePixelFormat.Gray8:
                r = g = b = pixels[index];
                break;
            // Uses only the second byte of each 16-bit sample as the grey level.
            case ImagePixelFormat.Gray16:
                if (index + 1 >= pixels.Length) return;
                r = g = b = pixels[index + 1];
                break;
        }
    }

    /// <summary>
    /// Splits the image into at most a 5 by 5 grid of cells, fewer when a side is under 5 pixels.
    /// It returns the center of the cell with the highest intensity spread. A null or empty image
    /// returns (0, 0).
    /// </summary>
    internal static (int X, int Y) SelectInterestingZoomCenter(ImageBuffer source)
    {
        if (source == null || source.Width <= 0 || source.Height <= 0)
        {
            return (0, 0);
        }

        int gridSize = Math.Min(5, Math.Max(1, Math.Min(source.Width, source.Height)));
        double bestStdDev = double.NegativeInfinity;
        int bestX = source.Width / 2;
        int bestY = source.Height / 2;

        for (int gy = 0; gy < gridSize; gy++)
        {
            int top = gy * source.Height / gridSize;
            int bottom = Math.Max(top + 1, ((gy + 1) * source.Height / gridSize));
            for (int gx = 0; gx < gridSize; gx++)
            {
                int left = gx * source.Width / gridSize;
                int right = Math.Max(left + 1, ((gx + 1) * source.Width / gridSize));
                double stdDev = ComputeIntensityStdDev(source, left, top, right, bottom);
                // The strict comparison keeps the earliest cell on ties, and any NaN result takes
                // over the best slot.
                if (stdDev > bestStdDev || double.IsNaN(stdDev) || double.IsNaN(bestStdDev))
                {
                    bestStdDev = stdDev;
                    // Takes the cell center; for a cell from 400 to 600 this is (400 + 600 - 1) /
                    // 2 = 499.
                    bestX = (left + right - 1) / 2;
                    bestY = (top + bottom - 1) / 2;
                }
            }
        }

        return (
            Math.Clamp(bestX, 0, source.Width - 1),
            Math.Clamp(bestY, 0, source.Height - 1));
    }

    /// <summary>
    /// Computes a population standard deviation in one pass with Welford's running mean and M2
    /// sums. The sampling stride grows with the cell size so that large cells are only sampled, not
    /// read in full.
    /// </summary>
    private static double ComputeIntensityStdDev(ImageBuffer source, int left, int top, int right, int bottom)
    {
        int width = Math.Max(1, right - left);
        int height = Math.Max(1, bottom - top);
        int step = Math.Max(1, width / InterestingZoomMaxSamplesPerAxis);
        int rowStep = Math.Max(1, height / InterestingZoomMaxSamplesPerAxis);
        int count = 0;
        double mean = 0;
        double m2 = 0;

        for (int y = top; y < bottom; y += rowStep)
        {
            for (int x = left; x < right; x += step)
            {
                double value = PixelIntensity(source, x, y);
                count++;
                double delta = value - mean;
                mean += delta / count;
                m2 += delta * (value - mean);
            }
        }

        // A single sample or none has no spread, so this returns 0.
        if (count <= 1)
        {
            return 0;
        }

        // The clamp keeps a tiny negative value caused by rounding from reaching Math.Sqrt.
        return Math.Sqrt(Math.Max(0, m2 / count));
    }

    private static double PixelIntensity(ImageBuffer source, int x, int y)
    {
        ReadPixelBgra(source, x, y, out byte b, out byte g, out byte r, out _);
        // Plain average of the three channels, with no colour weighting.
        return (r + g + b) / 3.0;
    }

    /// <summary>
    /// The key is "Preview" when ZoomKey starts with "Preview|" and "Tile" otherwise; a tile
    /// labelled B3 with FOV 2 and wavelength 1 gives "Tile|B3|2|1".
    /// </summary>
    private static string ZoomTileKey(RaftTilePreview tile)
    {
        string displayMode = tile.ZoomKey?.StartsWith("Preview|", StringComparison.Ordinal) == true
            ? "Preview"
            : "Tile";
        return $"{displayMode}|{tile.Label}|{tile.Fov}|{tile.Wavelength}";
    }

    /// <summary>
    /// A null well or FOV array becomes empty text; well "B3", wavelength 1 and FOVs [1, 2] give
    /// "B3|WV1|1,2".
    /// </summary>
    private static string BuildZoomDisplaySignature(string selectedWell, short wavelength, int[] fovs)
        => $"{selectedWell ?? ""}|WV{wavelength}|{string.Join(",", fovs ?? [])}";
}
