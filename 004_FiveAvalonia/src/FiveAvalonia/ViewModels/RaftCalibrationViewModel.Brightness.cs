/*
 * Chooses and applies the wavelength display settings for raft calibration, rebuilds the
 * per-wavelength rows from them, and flips row display formats as one undoable change. Brightness
 * steps are checked against display saturation, measured from 16-bit histograms of up to four
 * images of the selected well and cached per file version. A step that would clip too many pixels
 * is shrunk toward the current value or refused. Algorithmic brightness measures a few images per
 * visible wavelength on a worker thread and copies the results into the shared brightness state.
 * Most edits set `_suppressWavelengthUpdates` around batch row changes and reset it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CoreImageLoader;
using OpenCvSharp;
using FiveAvalonia.Mvvm;
using FIVE;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;
using DORNEVIA.Utilities;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Tries four sources in a fixed order and keeps the first one that yields at least one entry.
    /// These are the first existing app candidate file, then the wavelength notes, then image
    /// folder metadata, then the default load. The default load is returned as is, even when it is
    /// empty. Only the first two sources report LoadedFromFile as true.
    /// </summary>
    private (wvDisplayParams Params, string Source, bool LoadedFromFile) ResolveBestWavelengthSource()
    {
        wvDisplayParams? loaded = null;
        var source = "";
        var loadedFromFile = false;
        // Candidates are checked in the order given, and the first one present on disk wins.
        var appFile = GetFolderWavelengthAppCandidates().FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(appFile))
        {
            loaded = wvDisplayParams.Load(appFile);
            source = appFile;
            loadedFromFile = true;
        }

        // The `is not { Count: > 0 }` pattern matches both null and an empty result, so an app
        // file that loads no entries falls through to the notes.
        if (loaded is not { Count: > 0 })
        {
            var noteParams = TryLoadDisplayParamsFromWavelengthNotes(out var noteSource);
            if (noteParams is { Count: > 0 })
            {
                loaded = noteParams;
                source = noteSource;
                loadedFromFile = true;
            }
        }

        // Metadata is used only when a folder is open and is backed by image metadata. It is
        // flagged as not from file, so ApplyLoadedWavelengths will not take SquareMode from it
        // unless the parameters ask for it.
        if (loaded is not { Count: > 0 } && Folder != null && IsImageFolderMetadataBacked(Folder))
        {
            loaded = BuildImageFolderWavelengthParams(Folder);
            source = "Image folder metadata";
            loadedFromFile = false;
        }

        if (loaded is not { Count: > 0 })
        {
            loaded = wvDisplayParams.Load();
            source = wvDisplayParams.DefaultPath;
            loadedFromFile = false;
        }

        return (loaded!, source, loadedFromFile);
    }

    /// <summary>
    /// With silent set, no undo snapshot is taken and no status is written, but the state, clipping
    /// UI, rows and tiles are still refreshed.
    /// </summary>
    private void ApplyLoadedWavelengths(wvDisplayParams loaded, string source, bool loadedFromFile, bool silent)
    {
        if (!silent)
        {
            CaptureWavelengthInfoUndoSnapshot();
        }

        _currentWvParams = loaded;
        // Sanitizing happens before anything reads `_currentWvParams`, so the clipping fields and
        // rows below are built from the cleaned values.
        Segmentation.SanitizeWavelengthInfo(_currentWvParams);
        // Parameters from a file, or any that ask for square mode, set SquareMode directly.
        // Otherwise only the availability of square mode is recomputed.
        if (loadedFromFile || loaded.UseSquareMode)
            SquareMode = loaded.UseSquareMode;
        else
            RefreshSquareModeAvailability();
        ApplyLoadedClippingConfigToUi(_currentWvParams);
        RebuildWavelengthRowsFromCurrent();
        // Tiles are redrawn last, after the rows they read have been rebuilt.
        UpdateTiles();
        if (!silent)
        {
            Status = $"Wavelengths loaded from {source}";
            AppendOutput(Status);
        }
    }

    /// <summary>
    /// Returns true when any wavelength differs from the loaded values in
    /// the two seg-settings fields: <c>ObjectAnalysis</c> and <c>Threshold_Raw</c>.
    /// </summary>
    internal static bool SegSettingsDiffer(wvDisplayParams? current, wvDisplayParams? loaded)
    {
        // A null object or list on either side counts as no difference.
        if (current?.List is null || loaded?.List is null)
            return false;

        foreach (var loadedParam in loaded.List)
        {
            // Only wavelengths present on both sides are compared. A loaded wavelength missing
            // from current is skipped, and if an index appears twice in current, the first entry
            // is used.
            var currentParam = current.List.FirstOrDefault(p => p.wvIdx == loadedParam.wvIdx);
            if (currentParam is null)
                continue;

            if (currentParam.ObjectAnalysis != loadedParam.ObjectAnalysis)
                return true;

            // Thresholds are compared after normalizing, ignoring case. For example, a blank
            // current value and a loaded "85/10" compare equal, as do " 85/10 " and "85/10".
            if (!string.Equals(
                    NormalizeThresholdRawForCompare(currentParam.Threshold_Raw),
                    NormalizeThresholdRawForCompare(loadedParam.Threshold_Raw),
                    StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Overwrites the two seg-settings fields in <paramref name="into"/> from
    /// <paramref name="from"/>, leaving all visual settings (brightness, color,
    /// active, DI_Analysis, clipping) untouched.
    /// </summary>
    internal static void CopySegSettings(wvDisplayParams? from, wvDisplayParams? into)
    {
        // Either side being null makes this a no-op.
        if (from?.List is null || into?.List is null)
            return;

        foreach (var target in into.List)
        {
            // Entries in into that have no match by wvIdx in from keep their current seg settings.
            var source = from.List.FirstOrDefault(p => p.wvIdx == target.wvIdx);
            if (source is null)
                continue;

            target.ObjectAnalysis = source.ObjectAnalysis;
            target.Threshold_Raw = source.Threshold_Raw;
            // The _parsed flag is cleared on every entry whose threshold text was replaced.
            target._parsed = false;
        }
    }

    /// <summary>
    /// A blank threshold stands for "85/10", the same default RebuildWavelengthRowsFromCurrent puts
    /// into a new row.
    /// </summary>
    private static string NormalizeThresholdRawForCompare(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? "85/10" : raw.Trim();

    /// <summary>
    /// Writes each clipping value through SetProperty on its backing field, raising a change
    /// notification per named property. A null loaded falls back to a new ClippingConfig.
    /// </summary>
    private void ApplyLoadedClippingConfigToUi(wvDisplayParams? loaded)
    {
        var clip = loaded?.ClipConfig ?? new ClippingConfig();
        // Clipping shows as enabled if either the parameter flag or the config's own Enabled flag
        // is set.
        var enabled = loaded?.UseClipping == true || clip.Enabled;
        SetProperty(ref _clippingEnabled, enabled, nameof(ClippingEnabled));
        SetProperty(ref _positiveClipWavelength, FormatClipWavelengthForCurrentPlate(clip.PositiveClip_WavelengthIndex), nameof(PositiveClipWavelength));
        // The positive and negative thresholds use "G9" with the invariant culture, so they keep
        // '.' as the decimal point. The expansion values and the ONNX threshold use plain
        // ToString.
        SetProperty(ref _positiveClipThreshold, clip.PositiveClip_Threshold.ToString("G9", CultureInfo.InvariantCulture), nameof(PositiveClipThreshold));
        SetProperty(ref _positiveClipExpansion, clip.PositiveClip_Expansion.ToString(), nameof(PositiveClipExpansion));
        SetProperty(ref _negativeClipWavelength, FormatClipWavelengthForCurrentPlate(clip.NegativeClip_WavelengthIndex), nameof(NegativeClipWavelength));
        SetProperty(ref _negativeClipThreshold, clip.NegativeClip_Threshold.ToString("G9", CultureInfo.InvariantCulture), nameof(NegativeClipThreshold));
        SetProperty(ref _negativeClipExpansion, clip.NegativeClip_Expansion.ToString(), nameof(NegativeClipExpansion));
        SetProperty(ref _onnxClipWavelength, FormatClipWavelengthForCurrentPlate(clip.OnnxClip_WavelengthIndex), nameof(OnnxClipWavelength));
        SetProperty(ref _onnxClipThreshold, clip.OnnxClip_Threshold.ToString(), nameof(OnnxClipThreshold));
        SetProperty(ref _onnxClipExpansion, clip.OnnxClip_Expansion.ToString(), nameof(OnnxClipExpansion));
        // A true OnnxClip_Direction is shown as "NEG", false as "POS".
        SetProperty(ref _onnxClipDirection, clip.OnnxClip_Direction ? "NEG" : "POS", nameof(OnnxClipDirection));
        SetProperty(ref _onnxClipModelPath, clip.OnnxClip_ModelPath ?? "", nameof(OnnxClipModelPath));
        SetProperty(ref _onnxClipMetaPath, clip.OnnxClip_MetaPath ?? "", nameof(OnnxClipMetaPath));
    }

    /// <summary>
    /// Any negative index means clipping on that wavelength is off and is shown as "Off".
    /// </summary>
    private static string FormatClipWavelength(int wavelengthIndex) =>
        wavelengthIndex >= 0 ? RaftCalHelpers.FormatDisplayWavelength(wavelengthIndex) : "Off";

    /// <summary>
    /// The index is first normalized against the current plate, using the "Clipping" label and
    /// false, and only then formatted.
    /// </summary>
    private string FormatClipWavelengthForCurrentPlate(int wavelengthIndex) =>
        FormatClipWavelength(NormalizeClipWavelengthForCurrentPlate(wavelengthIndex, "Clipping", false));

    /// <summary>
    /// Builds rows from the union of wavelengths found in the images and those in
    /// `_currentWvParams`, sorted ascending and capped at eight. For example, images {0,1} and
    /// params {1,3} give rows 0, 1 and 3. Row 3 has Exists false, so it can be neither visible nor
    /// an object or degeneration channel.
    /// </summary>
    private void RebuildWavelengthRowsFromCurrent()
    {
        try
        {
            _suppressWavelengthUpdates = true;
            var available = ResolveAvailableImageWavelengths();
            var availableSet = new HashSet<short>(available);
            var all = available
                .Concat(_currentWvParams.List.Select(p => p.wvIdx))
                .Distinct()
                .OrderBy(i => i);

            // The old rows are cleared inside the suppressed block, so removing and re-adding rows
            // happens with the flag set.
            ClearWavelengthRows();
            foreach (var wavelength in all.Take(8))
            {
                var exists = availableSet.Contains(wavelength);
                var param = _currentWvParams.List.FirstOrDefault(x => x.wvIdx == wavelength);
                var note = GetWavelengthNote(wavelength);
                var notion = note?.QuickName;
                var abbreviation = RaftCalHelpers.NormalizeAbbreviation(note?.Abbrev, notion, wavelength);
                // Without a matching param, the row gets brightness "2", the wavelength's default
                // color and threshold "85/10". It is visible and an object channel only if it is
                // wavelength 0.
                AddWavelengthRow(new WavelengthRow
                {
                    Index = wavelength,
                    Abbreviation = abbreviation,
                    Name = string.IsNullOrWhiteSpace(notion) ? $"WV {RaftCalHelpers.FormatDisplayWavelength(wavelength)}" : notion!,
                    Brightness = string.IsNullOrWhiteSpace(param?.Brightness_Txt) ? "2" : param!.Brightness_Txt,
                    ColorHex = WavelengthColorChoice.NormalizeHexOrDefault(param?.Color, RaftCalHelpers.DefaultColor(wavelength)),
                    Exists = exists,
                    Visible = exists && (param?.Active ?? wavelength == 0),
                    ObjectChannel = exists && (param?.ObjectAnalysis ?? wavelength == 0),
                    DegenerationIndex = exists && (param?.DI_Analysis ?? false),
                    ThresholdRaw = string.IsNullOrWhiteSpace(param?.Threshold_Raw) ? "85/10" : param!.Threshold_Raw
                });
            }
        }
        finally
        {
            _suppressWavelengthUpdates = false;
        }
    }

    /// <summary>
    /// The session's brightness state is used when a session exists. Otherwise the view model's own
    /// `_brightnessState` is used.
    /// </summary>
    private RaftCalBrightnessState GetBrightnessState() => _session?.BrightnessState ?? _brightnessState;

    private void CaptureDrawingBrightnessState() => GetBrightnessState().CaptureFromDrawingUtils();

    private void ApplySessionBrightnessState() => GetBrightnessState().ApplyToDrawingUtils();

    /// <summary>
    /// Toggle between raw and relative brightness display/editing.
    /// </summary>
    private void ToggleBrightnessFormat()
    {
        // The new value is the negation of the first row's flag, applied to every row, so mixed
        // rows all converge on one value. With no rows, an undo snapshot is still taken but
        // nothing changes.
        var newVal = !(Wavelengths.FirstOrDefault()?.ShowRawBrightness ?? false);
        // The snapshot is taken before any row changes, so a single undo restores every row.
        CaptureWavelengthInfoUndoSnapshot();
        try
        {
            _suppressWavelengthUpdates = true;
            foreach (var w in Wavelengths)
                w.SetRawBrightnessPersistent(newVal);
        }
        finally
        {
            _suppressWavelengthUpdates = false;
        }
    }

    /// <summary>
    /// Toggle between predefined colors and hex (<c>#RRGGBB</c>) in the color field.
    /// </summary>
    private void ToggleColorFormat()
    {
        // Same first-row rule as the brightness toggle: every row takes the inverse of the first
        // row's hex flag.
        var newVal = !(Wavelengths.FirstOrDefault()?.ShowHexColor ?? false);
        CaptureWavelengthInfoUndoSnapshot();
        try
        {
            _suppressWavelengthUpdates = true;
            foreach (var w in Wavelengths)
                w.ShowHexColor = newVal;
        }
        finally
        {
            _suppressWavelengthUpdates = false;
        }
    }

    /// <summary>
    /// Cycles through fixed color presets sized to the number of rows with ColorEnabled. The next
    /// preset index is chosen with the current row colors in view, and its colors are assigned in
    /// row order. Nothing happens if no rows or no presets are available.
    /// </summary>
    private void ApplyNextColorPreset()
    {
        var visibleRows = Wavelengths.Where(row => row.ColorEnabled).ToList();
        if (visibleRows.Count == 0)
            return;

        var presets = WavelengthColorChoice.DistinctFixedPresetsForRows(visibleRows.Count);
        if (presets.Count == 0)
            return;

        _colorPresetIndex = WavelengthColorChoice.NextPresetIndex(
            presets,
            _colorPresetIndex,
            visibleRows.Select(row => row.ColorHex));
        var selectedPreset = presets[_colorPresetIndex];
        // The undo snapshot is taken after a preset is chosen but before any row color changes, so
        // cancelling out early records no undo step.
        CaptureWavelengthInfoUndoSnapshot();

        try
        {
            _suppressWavelengthUpdates = true;
            // One hex per visible row is produced from the chosen preset, so uniqueHexes[i] lines
            // up with visibleRows[i].
            var uniqueHexes = WavelengthColorChoice.MaterializeUniquePresetHexes(selectedPreset, visibleRows.Count);
            for (var i = 0; i < visibleRows.Count; i++)
                visibleRows[i].ColorHex = uniqueHexes[i];
        }
        finally
        {
            _suppressWavelengthUpdates = false;
        }

        Status = $"Applied color preset: {selectedPreset.Name}.";
        UpdateTiles();
    }

    /// <summary>
    /// Toggle between relative and raw threshold display.
    /// </summary>
    private void ToggleThresholdFormat()
    {
        // Like the other toggles, the first row's flag decides the new value for all rows.
        var newVal = !(Wavelengths.FirstOrDefault()?.ShowRawThreshold ?? false);
        CaptureWavelengthInfoUndoSnapshot();
        try
        {
            _suppressWavelengthUpdates = true;
            foreach (var w in Wavelengths)
                w.ShowRawThreshold = newVal;
        }
        finally
        {
            _suppressWavelengthUpdates = false;
        }
    }

    private void ToggleBackgroundSubtractionFormat()
    {
        // Flips the background-subtraction display flag on all rows to the inverse of the first
        // row's flag, as one undo step.
        var newVal = !(Wavelengths.FirstOrDefault()?.ShowRawBackgroundSubtractionOnly ?? false);
        CaptureWavelengthInfoUndoSnapshot();
        try
        {
            _suppressWavelengthUpdates = true;
            foreach (var w in Wavelengths)
                w.ShowRawBackgroundSubtractionOnly = newVal;
        }
        finally
        {
            _suppressWavelengthUpdates = false;
        }
    }

    /// <summary>
    /// Keyboard step for a display white or black level row. A step that would saturate
    /// the display is backed off, or held when no safe step remains.
    /// </summary>
    public void StepDisplayLevel(WavelengthRow row, bool whiteLevel, int direction, DisplayLevelStepModifier modifier)
    {
        // Missing or hidden rows, and a zero direction, are ignored without a status message.
        if (row is null || !row.Exists || !row.Visible || direction == 0)
            return;

        var currentWhite = row.WhiteGain;
        var currentBlack = row.BlackPoint;
        var proposedWhite = currentWhite;
        var proposedBlack = currentBlack;
        // Only the chosen level moves; the other keeps its current value. The black step comes
        // back as a double and is rounded to a whole level.
        if (whiteLevel)
            proposedWhite = direction > 0
                ? WavelengthRow.StepGainUp(currentWhite, modifier)
                : WavelengthRow.StepGainDown(currentWhite, modifier);
        else
            proposedBlack = (int)Math.Round(WavelengthRow.StepBlackPoint(currentBlack, direction, modifier));

        // When no safe step is found, the row's brightness is left unchanged and the last
        // saturation reason is reported.
        if (!TryResolveSafeDisplayStep(row, currentWhite, currentBlack, proposedWhite, proposedBlack, whiteLevel, direction,
                out var safeWhite, out var safeBlack, out var blockedReason))
        {
            var levelName = whiteLevel ? "White" : "Black";
            Status = $"{levelName} step held at WV {row.DisplayIndex}: {blockedReason}";
            AppendOutput(Status);
            return;
        }

        row.Brightness = WavelengthRow.FormatBrightnessText(safeWhite, safeBlack);
    }

    /// <summary>
    /// Returns true with safeWhite and safeBlack set to the values to apply. Each attempt moves the
    /// changed level halfway back toward the current value, using a geometric midpoint when both
    /// values are positive. It gives up when the back-off no longer moves in the requested
    /// direction or when the attempts run out.
    /// </summary>
    private bool TryResolveSafeDisplayStep(
        WavelengthRow row,
        double currentWhite,
        double currentBlack,
        double proposedWhite,
        double proposedBlack,
        bool whiteLevel,
        int direction,
        out double safeWhite,
        out double safeBlack,
        out string blockedReason)
    {
        safeWhite = proposedWhite;
        safeBlack = proposedBlack;
        blockedReason = "";

        // If no histogram can be read, the step is allowed as proposed. The guard only holds a
        // step when there is evidence of saturation.
        // A downward step never adds clipping, so it is always allowed.
        if (direction < 0 || !TryEvaluateDisplaySaturation(row, safeWhite, safeBlack, out var saturation) || !saturation.IsSaturated)
            return true;

        blockedReason = saturation.Reason;
        for (var attempt = 0; attempt < DisplaySaturationBackoffAttempts; attempt++)
        {
            if (whiteLevel)
            {
                safeWhite = BackOffWhiteGain(currentWhite, safeWhite);
            }
            else
            {
                safeBlack = BackOffBlackPoint(currentBlack, safeBlack);
            }

            // Once rounding pulls the candidate back to, or past, the current value, no step is
            // left in that direction, so the step is held instead of reversed.
            if (!IsStillMovingInDirection(whiteLevel ? safeWhite : safeBlack, whiteLevel ? currentWhite : currentBlack, direction))
                return false;

            // Any attempt that cannot be evaluated, or is no longer saturated, is accepted.
            if (!TryEvaluateDisplaySaturation(row, safeWhite, safeBlack, out saturation) || !saturation.IsSaturated)
                return true;

            blockedReason = saturation.Reason;
        }

        return false;
    }

    /// <summary>
    /// Checks an auto-computed white gain and black point, lowering whichever side is saturated one
    /// fine step per attempt. The ref values change only when an unsaturated pair is found. If the
    /// start is not saturated, or cannot be evaluated, they come back unchanged with true.
    /// </summary>
    private bool TryResolveSafeAutoBrightness(WavelengthRow row, ref double whiteGain, ref double blackPoint)
    {
        if (!TryEvaluateDisplaySaturation(row, whiteGain, blackPoint, out var saturation) || !saturation.IsSaturated)
            return true;

        var safeWhite = whiteGain;
        var safeBlack = blackPoint;
        for (var attempt = 0; attempt < DisplaySaturationBackoffAttempts; attempt++)
        {
            var previousWhite = safeWhite;
            var previousBlack = safeBlack;
            if (saturation.IsAllWhite)
                safeWhite = WavelengthRow.StepGainDown(safeWhite, DisplayLevelStepModifier.Fine);
            // An invalid window marks both sides saturated, so both levels step down together in
            // that case.
            if (saturation.IsAllBlack)
                safeBlack = WavelengthRow.StepBlackPoint(safeBlack, -1, DisplayLevelStepModifier.Fine);

            // If neither level moved, the step limits are reached and no further attempt can help.
            if (Math.Abs(safeWhite - previousWhite) < 0.000001 && Math.Abs(safeBlack - previousBlack) < 0.000001)
                return false;

            if (!TryEvaluateDisplaySaturation(row, safeWhite, safeBlack, out saturation) || !saturation.IsSaturated)
            {
                whiteGain = safeWhite;
                blackPoint = safeBlack;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For positive values the midpoint is geometric: for example, current 2 and candidate 8 give
    /// 2·√4 = 4 before RoundWhiteGain. If either value is zero or negative, the arithmetic midpoint
    /// is used instead.
    /// </summary>
    private static double BackOffWhiteGain(double current, double candidate)
    {
        if (current > 0 && candidate > 0)
            return WavelengthRow.RoundWhiteGain(current * Math.Sqrt(candidate / current));
        return WavelengthRow.RoundWhiteGain(current + ((candidate - current) * 0.5));
    }

    private static double BackOffBlackPoint(double current, double candidate)
    {
        if (current > 0 && candidate > 0)
            return WavelengthRow.RoundBlackPoint(current * Math.Sqrt(candidate / current));
        return WavelengthRow.RoundBlackPoint(current + ((candidate - current) * 0.5));
    }

    /// <summary>
    /// A candidate equal to current counts as not moving for either direction.
    /// </summary>
    private static bool IsStillMovingInDirection(double candidate, double current, int direction)
    {
        return direction > 0 ? candidate > current : candidate < current;
    }

    /// <summary>
    /// Returns false when there are no guard images or no readable histograms, which callers treat
    /// as permission to step. Otherwise, counts are pooled across all readable images before the
    /// fractions are computed.
    /// </summary>
    private bool TryEvaluateDisplaySaturation(WavelengthRow row, double whiteGain, double blackPoint, out DisplaySaturationResult result)
    {
        result = default;
        var images = ResolveDisplayGuardImages(row);
        if (images.Count == 0)
            return false;

        long total = 0;
        long blackClipped = 0;
        long whiteClipped = 0;
        var invalidWindow = false;

        foreach (var image in images)
        {
            if (!TryGetHistogram(image, out var histogram) || histogram is null)
                continue;

            AccumulateSaturationCounts(histogram, whiteGain, blackPoint, ref total, ref blackClipped, ref whiteClipped, ref invalidWindow);
        }

        if (total <= 0)
            return false;

        result = BuildSaturationResult(total, blackClipped, whiteClipped, invalidWindow);
        return true;
    }

    /// <summary>
    /// The same saturation check on one histogram without image lookup, usable without a view model
    /// instance.
    /// </summary>
    internal static DisplaySaturationResult EvaluateDisplaySaturation(uint[] histogram, double whiteGain, double blackPoint)
    {
        long total = 0;
        long blackClipped = 0;
        long whiteClipped = 0;
        var invalidWindow = false;
        AccumulateSaturationCounts(histogram, whiteGain, blackPoint, ref total, ref blackClipped, ref whiteClipped, ref invalidWindow);
        return BuildSaturationResult(total, blackClipped, whiteClipped, invalidWindow);
    }

    /// <summary>
    /// The histogram index is compared directly with 16-bit levels. A non-finite or non-positive
    /// gain is treated as 1, and the white point is 65535 / gain. For example, gain 2 gives
    /// 32767.5, so bins from 32768 upward count as white-clipped. Bins up to floor(black) count as
    /// black-clipped, so with black 0, pixels in bin 0 are still counted.
    /// </summary>
    private static void AccumulateSaturationCounts(uint[]? histogram, double whiteGain, double blackPoint, ref long total, ref long blackClipped, ref long whiteClipped, ref bool invalidWindow)
    {
        if (histogram is null || histogram.Length == 0)
            return;

        var safeGain = double.IsFinite(whiteGain) && whiteGain > 0 ? whiteGain : 1.0;
        var whitePoint = 65535.0 / safeGain;
        var safeBlack = double.IsFinite(blackPoint) ? Math.Clamp(blackPoint, 0, 65535.0) : 0;
        // A white point within one level of the black point leaves no usable display range, and
        // this is flagged.
        if (whitePoint <= safeBlack + 1.0)
            invalidWindow = true;

        // Both limits are clamped to the histogram, so a white point beyond the last bin still
        // counts the last bin.
        var blackMax = Math.Clamp((int)Math.Floor(safeBlack), 0, histogram.Length - 1);
        var whiteMin = Math.Clamp((int)Math.Ceiling(whitePoint), 0, histogram.Length - 1);

        for (var i = 0; i < histogram.Length; i++)
        {
            var count = histogram[i];
            total += count;
            if (i <= blackMax)
                blackClipped += count;
            if (i >= whiteMin)
                whiteClipped += count;
        }
    }

    /// <summary>
    /// An invalid window marks the result as both all-black and all-white. When both sides are
    /// saturated, the reason text describes the white clipping.
    /// </summary>
    private static DisplaySaturationResult BuildSaturationResult(long total, long blackClipped, long whiteClipped, bool invalidWindow)
    {
        if (total <= 0)
            return new DisplaySaturationResult(false, false, 0, 0, "");

        var blackFraction = (double)blackClipped / total;
        var whiteFraction = (double)whiteClipped / total;
        var isAllBlack = invalidWindow || blackFraction >= DisplaySaturationFraction;
        var isAllWhite = invalidWindow || whiteFraction >= DisplaySaturationFraction;

        var reason = isAllWhite
            ? $"candidate would clip {whiteFraction:P2} of sampled pixels to white"
            : isAllBlack
                ? $"candidate would clip {blackFraction:P2} of sampled pixels to black"
                : "";

        return new DisplaySaturationResult(isAllWhite, isAllBlack, whiteFraction, blackFraction, reason);
    }

    /// <summary>
    /// Collects up to four existing image files for the row's wavelength in the selected well,
    /// skipping duplicate paths regardless of case.
    /// </summary>
    private IReadOnlyList<XDCE_Image> ResolveDisplayGuardImages(WavelengthRow row)
    {
        var well = GetSelectedWellSilently();
        if (well is null)
            return [];

        var images = new List<XDCE_Image>(4);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddImage(XDCE_Image? image)
        {
            if (image is null || !File.Exists(image.FullPath))
                return;
            if (seen.Add(image.FullPath))
                images.Add(image);
        }

        // In square navigation, i = 0..3 gives offsets (0,0), (0,1), (1,0) and (1,1), a 2×2 block
        // starting at Row and Column.
        if (UsesSquareNavigation)
        {
            for (var i = 0; i < 4; i++)
                AddImage(well.GetImage(Row + (i / 2), Column + (i % 2), row.Index, TimePoint, false));
        }
        else if (Tiles.Count > 0)
        {
            foreach (var tile in Tiles.Where(t => t.HasImage).Take(4))
                AddImage(well.GetField(tile.Fov, row.Index, TimePoint));
        }
        else
        {
            var fovs = BuildDistinctFovPage(well, row.Index, TimePoint, CurrentFov, 4);
            for (var i = 0; i < fovs.Length; i++)
            {
                if (!fovs[i].HasValue)
                    continue;
                AddImage(well.GetField(fovs[i]!.Value, row.Index, TimePoint));
            }
        }

        // Only when the earlier sources produced nothing are the session's displayed images tried,
        // keeping their own FOV and time point.
        if (images.Count == 0 && _session?.DisplayedImages is not null)
        {
            foreach (var image in _session.DisplayedImages.Take(4))
                AddImage(well.GetField(image.FOV, row.Index, image.TimeSeriesOrder));
        }

        return images;
    }

    /// <summary>
    /// The cache key joins full path, file length and last write ticks, so a rewritten file gets a
    /// fresh histogram while an unchanged one is reused. Any exception is traced and reported as
    /// false.
    /// </summary>
    private bool TryGetHistogram(XDCE_Image image, out uint[]? histogram)
    {
        histogram = null;
        try
        {
            var path = DrawingUtils.AdjustImagePath(image);
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var file = new FileInfo(path);
            var key = $"{file.FullName}|{(file.Exists ? file.Length : 0L)}|{(file.Exists ? file.LastWriteTimeUtc.Ticks : 0L)}";
            histogram = _displayHistogramCache.GetOrAdd(key, _ => ComputeHistogram(file));
            // An empty histogram is still cached, but is reported as unusable.
            return histogram.Length > 0;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Display saturation histogram failed for {image?.FileName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The pointer walk covers width × height ushort values in one block, so a non-continuous Mat
    /// is cloned first. The clone is disposed in finally, and the decoded Mat is disposed by its
    /// using declaration.
    /// </summary>
    private static unsafe uint[] ComputeHistogram(FileInfo file)
    {
        using var raw = CoreLogic.DecodeToGray16(file);
        var analysis = raw.IsContinuous() ? raw : raw.Clone();
        try
        {
            var ptr = analysis.Data;
            return CoreLogicMath.Compute16BitGrayscaleHistogram((ushort*)ptr.ToPointer(), analysis.Width, analysis.Height);
        }
        finally
        {
            if (!ReferenceEquals(analysis, raw))
                analysis.Dispose();
        }
    }

    // ── Algorithmic brightness state resets ─────────────────────────────────

    /// <summary>
    /// Marks the brightness as non-algorithmic when there is no image, and resets the
    /// measurements when the image folder changed since the last render.
    /// </summary>
    private void UpdateBrightnessStateBeforeRender(XDCE_Image? image)
    {
        var brightnessState = GetBrightnessState();
        if (image is null)
        {
            brightnessState.NonAlgorithmicBrightness = true;
            return;
        }

        // A first render, when LastFolder is null, also counts as a folder change. Folder names
        // are compared ignoring case.
        var folder = Path.GetDirectoryName(image.FullPath) ?? "";
        if (brightnessState.LastFolder is null ||
            !string.Equals(brightnessState.LastFolder, folder, StringComparison.OrdinalIgnoreCase))
        {
            brightnessState.NonAlgorithmicBrightness = true;
            brightnessState.LastFolder = folder;
            brightnessState.ResetMeasurements();
            // The reset state is pushed back into DrawingUtils straight away so rendering uses it.
            ApplySessionBrightnessState();
        }
    }

    // ── Algorithmic brightness calculation ──────────────────────────────────

    private async Task CalculateAlgorithmicBrightnessAsync()
    {
        if (!TryGetSelectedWell(out var wellInfo) || wellInfo is null)
            return;

        var wavelengthCapacity = GetBrightnessState().MeasurementCount.Length;
        var rowsToMeasure = Wavelengths
            .Where(w => w.Visible)
            .Where(w => w.Index >= 0 && w.Index < wavelengthCapacity)
            .ToList();
        if (rowsToMeasure.Count == 0)
        {
            Status = "No visible wavelengths are available for algorithmic brightness.";
            AppendOutput(Status);
            return;
        }

        // A time point of zero or below is read as 1.
        var tp = Math.Max(1, TimePoint);
        var fovPaths = new Dictionary<int, List<string>>();

        foreach (var row in rowsToMeasure)
        {
            var wv = row.Index;
            var imgs = wellInfo.Images
                .Where(i => i.wavelength == wv && i.TimeSeriesOrder == tp)
                .OrderBy(i => i.FOV)
                .Take(3)
                .Select(i => DrawingUtils.AdjustImagePath(i))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
            // Wavelengths with no usable image paths are left out of the measurement rather than
            // given an empty list.
            if (imgs.Count > 0)
                fovPaths[wv] = imgs;
        }

        if (fovPaths.Count == 0)
        {
            Status = "No images found for the selected well/timepoint.";
            AppendOutput(Status);
            return;
        }

        Status = "Calculating algorithmic brightness…";
        _brightnessLoading = true;
        var brightnessAnimation = AnimateBrightnessLoadingAsync();
        try
        {
            // The transmitted-light channels are read on the calling thread before the worker
            // starts.
            var transmittedLight = Folder?.XDCE?.TransmittedLightChannels;
            var measured = await Task.Run(() =>
            {
                return ComputeBrightnessMeasurements(fovPaths, transmittedLight);
            });
            // Measurements are stored in the shared state before they are applied, so they stay
            // available even if applying them fails.
            GetBrightnessState().CopyMeasurementsFrom(measured);
            AppendOutput(FormatAutoBrightnessMeasurementSummary(measured, rowsToMeasure, CameraMaxIntensity));

            if (TryApplyCollectedAlgorithmicBrightness(rowsToMeasure, requireAlgorithmicText: false, captureDrawingState: false))
            {
                Status = "Algorithmic brightness calculated.";
                AppendOutput(Status);
                UpdateTiles();
            }
            else
            {
                Status = "Algorithmic brightness could not be computed for the selected well.";
                AppendOutput(Status);
            }
        }
        catch (Exception ex)
        {
            Status = "Algorithmic brightness failed: " + ex.Message;
            AppendOutput(Status);
        }
        finally
        {
            // The loading flag is cleared and the animation task awaited in finally, so both
            // happen on success, failure and exception.
            _brightnessLoading = false;
            await brightnessAnimation;
        }
    }
}
