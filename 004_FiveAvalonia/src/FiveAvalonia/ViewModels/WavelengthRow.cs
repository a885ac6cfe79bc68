/*
 * Holds the editable settings of one wavelength channel for an Avalonia view: a
 * white-gain/black-point pair stored as one "white/black" string, a threshold with an optional max
 * and a background-subtraction radius stored as text and mirrored by sliders, and a display color.
 * Each tracked setter reports the pending change through BeforeWavelengthInfoChange while the old
 * value is still in place, stores the new value, then raises change notifications for every
 * derived label, tooltip, brush and visibility flag. SetThresholdParts, ApplyThresholdSlidersToRaw
 * and SyncThresholdSlidersFromRaw keep the threshold text and the slider values in step. While
 * they write, they set _updatingThresholdControls, so setters entered meanwhile skip the reverse
 * sync. Static helpers step gain and black point along geometric ladders and convert between
 * sensitivity 0..100 and raw thresholds 10..255.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using FiveAvalonia.Mvvm;

namespace FiveAvalonia.ViewModels;

/// <summary>
/// Brightness is kept only as text, so WhiteGain, BlackPoint and the brightness tooltips parse
/// _brightness on every read, while the threshold state lives in _threshold, _maxThresholdValue and
/// _backgroundSubtraction and ThresholdRaw composes them.
/// </summary>
public sealed class WavelengthRow : ObservableObject {
    /// <summary>
    /// Default threshold pieces: main threshold 85 and background radius 10, joined as "85/10" when
    /// ThresholdRaw is reset by empty input.
    /// </summary>
    public const string DefaultThreshold = "85";
    public const string DefaultBackgroundSubtraction = "10";
    public const string DefaultThresholdRaw = "85/10";
    /// <summary>
    /// The sensitivity slider runs 0..100 and maps onto raw thresholds 10..255; DefaultSensitivity
    /// 50 maps to threshold 85 through the curve built from SensitivityGamma.
    /// </summary>
    public const int MinSensitivity = 0;
    public const int MaxSensitivity = 100;
    public const int MinSensitivityThreshold = 10;
    public const int MaxSensitivityThreshold = 255;
    public const int DefaultSensitivity = 50;
    /// <summary>
    /// Background slider index 0 means subtraction off and indexes 1..6 stand for radii 7..12, so
    /// the default index 4 gives radius 10, matching DefaultBackgroundSubtraction.
    /// </summary>
    public const int BackgroundSubtractionOffIndex = 0;
    public const int MinBackgroundSubtractionRadius = 7;
    public const int MaxBackgroundSubtractionRadius = 12;
    public const int DefaultBackgroundSliderIndex = 4;
    private const int DefaultThresholdValue = 85;
    /// <summary>
    /// Floor of the power-curve part of the mapping; sensitivities below LowSensitivityCutover use
    /// a straight line down to MinSensitivityThreshold instead.
    /// </summary>
    private const int PreviousMinSensitivityThreshold = 50;
    private const int LowSensitivityCutover = 30;
    /// <summary>
    /// Exponent that makes the curve pass through sensitivity 50 → threshold 85: (85 − 50) / (255 −
    /// 50) = 35/205 ≈ 0.1707 = 0.5^gamma, so gamma ≈ 2.55.
    /// </summary>
    private static readonly double SensitivityGamma = Math.Log((double)(DefaultThresholdValue - PreviousMinSensitivityThreshold) / (double)(MaxSensitivityThreshold - PreviousMinSensitivityThreshold)) / Math.Log(0.5);
    /// <summary>
    /// Threshold where the low linear segment meets the curve: 50 + 205 × 0.3^2.55 ≈ 59.5, rounded
    /// to 60. Static initializers run in textual order, so this must stay after SensitivityGamma,
    /// which PreviousSensitivityToThreshold reads.
    /// </summary>
    private static readonly int LowSensitivityCutoverThreshold = PreviousSensitivityToThreshold(LowSensitivityCutover);
    /// <summary>
    /// Max threshold in raw units, where 0 means no max; the snapping helpers keep it either 0 or
    /// within 10..255.
    /// </summary>
    private double _maxThresholdValue;

    /// <summary>
    /// Called before a tracked property changes, with the row and the property name, so a
    /// subscriber can read the row while it still holds the old value.
    /// </summary>
    internal Action<WavelengthRow, string>? BeforeWavelengthInfoChange { get; set; }

    /// <summary>
    /// Fires only when the values differ by default equality, so assigning the current value again
    /// reports nothing.
    /// </summary>
    private void NotifyBeforeWavelengthInfoChange<T>(T current, T next, string propertyName) {
        if (!EqualityComparer<T>.Default.Equals(current, next)) {
            this.BeforeWavelengthInfoChange?.Invoke(this, propertyName);
        }
    }
    public short Index { get; init; }
    /// <summary>
    /// One-based number for display, one more than Index.
    /// </summary>
    public int DisplayIndex => (int)this.Index + 1;
    private bool _visible;
    private bool _objectChannel;
    private bool _degenerationIndex;
    private bool _showRawBrightness;
    private bool _rawBrightnessIsTransient;
    /// <summary>
    /// While true, BrightnessEditText returns its own buffer instead of Brightness, and Brightness
    /// changes leave that buffer alone.
    /// </summary>
    private bool _brightnessEditInProgress;
    private ThresholdEditMode _thresholdEditMode;
    private bool _showHexColor;
    /// <summary>
    /// Re-entrancy guard set by the three sync routines while they write fields directly; setters
    /// entered while it is set skip their own slider or text sync.
    /// </summary>
    private bool _updatingThresholdControls;

    /// <summary>
    /// ColorEnabled depends on Exists, so a change refreshes the whole color-enabled group.
    /// </summary>
    public bool Exists {
        get => this._exists;
        set {
            if (SetProperty(ref this._exists, value)) NotifyColorEnabledChanged();
        }
    }

    /// <summary>
    /// Turning raw mode on loads the edit buffer from Brightness. Turning it off clears the
    /// transient flag, so a later EndTransientBrightnessEdit does nothing.
    /// </summary>
    public bool ShowRawBrightness {
        get => this._showRawBrightness;
        set {
            this.NotifyBeforeWavelengthInfoChange(this._showRawBrightness, value, nameof(ShowRawBrightness));
            if (!SetProperty(ref this._showRawBrightness, value)) return;
            if (value) BeginBrightnessEdit();
            else this._rawBrightnessIsTransient = false;
        }
    }

    public bool RawBrightnessIsTransient => this._rawBrightnessIsTransient;

    /// <summary>
    /// Opens raw mode through the setter first, which loads the edit buffer on a false-to-true
    /// switch, and then marks the mode transient. If raw mode is already open persistently, this
    /// call marks it transient.
    /// </summary>
    public void BeginTransientBrightnessEdit() {
        ShowRawBrightness = true;
        this._rawBrightnessIsTransient = true;
    }

    /// <summary>
    /// Closes raw mode only when it was opened transiently and returns whether it did, so a
    /// persistent raw view stays open.
    /// </summary>
    public bool EndTransientBrightnessEdit() {
        if (!this._rawBrightnessIsTransient) return false;
        ShowRawBrightness = false;
        return true;
    }

    /// <summary>
    /// Clearing the flag first makes the mode persistent even when show is true and the setter
    /// returns early because nothing changed.
    /// </summary>
    internal void SetRawBrightnessPersistent(bool show) {
        this._rawBrightnessIsTransient = false;
        ShowRawBrightness = show;
    }

    /// <summary>
    /// Re-applies a saved mode. BeginBrightnessEdit is called directly because the setter skips it
    /// when ShowRawBrightness already equals show. The transient flag is set after the setter, and
    /// its notification is raised by hand because RawBrightnessIsTransient has no setter of its
    /// own.
    /// </summary>
    internal void RestoreRawBrightnessMode(bool show, bool transient) {
        this._rawBrightnessIsTransient = false;
        ShowRawBrightness = show;
        if (show) BeginBrightnessEdit();
        this._rawBrightnessIsTransient = show && transient;
        OnPropertyChanged(nameof(RawBrightnessIsTransient));
    }

    /// <summary>
    /// Null is stored as an empty string; Name and Brightness follow the same rule, so these
    /// getters never return null.
    /// </summary>
    public string Abbreviation {
        get => this._abbreviation;
        set {
            var next = value ?? "";
            this.NotifyBeforeWavelengthInfoChange(this._abbreviation, next, nameof(Abbreviation));
            SetProperty(ref this._abbreviation, next);
        }
    }

    public string Name {
        get => this._name;
        set {
            var next = value ?? "";
            this.NotifyBeforeWavelengthInfoChange(this._name, next, nameof(Name));
            SetProperty(ref this._name, next);
        }
    }

    /// <summary>
    /// Canonical brightness text, normally "white/black" as written by FormatBrightnessText.
    /// </summary>
    public string Brightness {
        get => this._brightness;
        set {
            var next = value ?? "";
            this.NotifyBeforeWavelengthInfoChange(this._brightness, next, nameof(Brightness));
            if (!SetProperty(ref this._brightness, next)) return;
            // A running edit (field focused, possibly mid-typing) keeps displaying whatever the
            // user typed; the text commits on focus-exit, at which point this guard releases and
            // the edit buffer resyncs.
            if (!this._brightnessEditInProgress) {
                this._brightnessEditText = this._brightness;
                OnPropertyChanged(nameof(BrightnessEditText));
            }
            // Even during an edit, the knob displays, the tooltips and the command states refresh
            // from the new value.
            NotifyBrightnessKnobsChanged();
        }
    }

    private string _abbreviation = "";
    private string _name = "";
    private string _brightness = "";
    private string _brightnessEditText = "";
    /// <summary>
    /// This is the white gain used when text or a value cannot be parsed or is not finite; the
    /// black point falls back to 0 in those cases.
    /// </summary>
    private const double DefaultWhiteGain = 2.0;
    /// <summary>
    /// Upper clamp for the black point, set below the 65535 white-gain ceiling.
    /// </summary>
    private const int MaxBlackPoint = 65000;
    private string _threshold = DefaultThreshold;
    private string _backgroundSubtraction = DefaultBackgroundSubtraction;
    private string _colorHex = "";
    /// <summary>
    /// Slider fields start at sensitivity 50, max sensitivity 100 (max off) and background index 4,
    /// which is the slider form of the default "85/10".
    /// </summary>
    private double _sensitivity = DefaultSensitivity;
    private double _maxSensitivityValue = MaxSensitivity;
    private double _backgroundSliderIndex = DefaultBackgroundSliderIndex;
    private bool _exists = true;

    /// <summary>
    /// Gain and black-point stepping entry points. The overloads without a modifier use Normal
    /// steps.
    /// </summary>
    internal static double SnapGain(double gain) {
        return RoundWhiteGain(gain);
    }

    internal static double StepGainUp(double gain) {
        return StepGainUp(gain, DisplayLevelStepModifier.Normal);
    }

    internal static double StepGainUp(double gain, DisplayLevelStepModifier modifier) {
        return StepGain(gain, 1, modifier);
    }

    internal static double StepGainDown(double gain) {
        return StepGainDown(gain, DisplayLevelStepModifier.Normal);
    }

    internal static double StepGainDown(double gain, DisplayLevelStepModifier modifier) {
        return StepGain(gain, -1, modifier);
    }

    /// <summary>
    /// StepBlackPoint already lands on whole numbers, because RoundBlackPoint rounds to ones, tens
    /// or hundreds, so Math.Round here only converts the value to int.
    /// </summary>
    internal static int StepBlackUp(int black) {
        return (int)Math.Round(StepBlackPoint(black, +1, DisplayLevelStepModifier.Normal));
    }

    internal static int StepBlackUp(int black, DisplayLevelStepModifier modifier) {
        return (int)Math.Round(StepBlackPoint(black, +1, modifier));
    }

    internal static int StepBlackDown(int black) {
        return (int)Math.Round(StepBlackPoint(black, -1, DisplayLevelStepModifier.Normal));
    }

    internal static int StepBlackDown(int black, DisplayLevelStepModifier modifier) {
        return (int)Math.Round(StepBlackPoint(black, -1, modifier));
    }

    /// <summary>
    /// Non-finite input is treated as 0 and clamped to 0..65000. Direction 0 returns the rounded
    /// current value, and only the sign of any other direction matters.
    /// </summary>
    internal static double StepBlackPoint(double blackPoint, int direction, DisplayLevelStepModifier modifier) {
        double current = ClampBlackPoint(!double.IsFinite(blackPoint) ? 0.0 : blackPoint);
        if (direction == 0) return RoundBlackPoint(current);
        double factor = StepFactor(modifier);
        if (direction > 0) {
            // One multiplicative step per click, rounded to the display precision; a step that
            // rounds back onto the current value is pushed up by the smallest displayed increment.
            // Starting from 0, the seed ramps with the modifier: fine 1, standard 10, coarse 50.
            double raised = RoundBlackPoint(current <= 0.0 ? BlackPointSeed(modifier) : current * factor);
            // Example with Normal (×1.0905): 100 × 1.0905 = 109.05, rounded to tens, gives 110.
            // With Fine at 5, 5 × 1.0293 = 5.15 rounds back to 5, so the minimum increment lifts
            // it to 6.
            if (raised <= current) raised = current + BlackPointMinimumIncrement(current);
            return ClampBlackPoint(raised);
        }
        // Values at or below the seed drop straight to 0, so stepping down from 10 in Normal gives
        // 0. Otherwise 11 / 1.0905 ≈ 10.09 rounds to 10.
        if (current <= BlackPointSeed(modifier)) return 0.0;
        double lowered = RoundBlackPoint(current / factor);
        if (lowered >= current) lowered = current - BlackPointMinimumIncrement(current);
        return ClampBlackPoint(lowered);
    }

    /// <summary>
    /// A non-finite gain is replaced by 2.0 before clamping to 1..65535.
    /// </summary>
    private static double StepGain(double gain, int direction, DisplayLevelStepModifier modifier) {
        double current = ClampWhiteGain(!double.IsFinite(gain) ? DefaultWhiteGain : gain);
        if (direction == 0) return RoundWhiteGain(current);
        double factor = StepFactor(modifier);
        // The raw multiply/divide is rounded before the floor/ceiling checks and before clamping,
        // on the same ladder that display and storage round to.
        double scaled = RoundWhiteGain(direction > 0 ? current * factor : current / factor);
        // Example in Normal from 2.0: up gives 2 × 1.0905 = 2.181, which becomes 2.18, and down
        // gives 2 / 1.0905 = 1.834, which becomes 1.83. From 99.9, up gives 108.94, which rounds
        // to the whole number 109.
        if (direction > 0 && scaled <= current) scaled = current + WhiteGainMinimumIncrement(current);
        else if (direction < 0 && scaled >= current) scaled = current - WhiteGainMinimumIncrement(current);
        // The final clamp keeps 1.0 and 65535 as hard limits, so stepping down from 1.0 returns
        // 1.0 again.
        return ClampWhiteGain(RoundWhiteGain(scaled));
    }

    private static double ClampWhiteGain(double gain) {
        return Math.Clamp(gain, MinWhiteGain, MaxWhiteGain);
    }

    private static double ClampBlackPoint(double blackPoint) {
        return Math.Clamp(blackPoint, 0.0, MaxBlackPoint);
    }

    private const double MinWhiteGain = 1.0;
    private const double MaxWhiteGain = 65535.0;

    /// <summary>
    /// Geometric step ladders for the white gain and black point, one multiplicative step per click.
    /// </summary>
    private const double FineLogStepFactor = 1.0293022366434920; // 2^(1/24)
    private const double NormalLogStepFactor = 1.0905077326652577; // 2^(1/8)
    private const double CoarseLogStepFactor = 1.2599210498948732; // 2^(1/4), four multiplicative steps per doubling.

    /// <summary>
    /// Clamps to 1..65535, then rounds half away from zero to two decimals below 10, one decimal
    /// below 100, and whole numbers above: 3.14159 → 3.14, 42.25 → 42.3, 123.5 → 124.
    /// </summary>
    internal static double RoundWhiteGain(double gain) {
        if (!double.IsFinite(gain)) return DefaultWhiteGain;
        gain = ClampWhiteGain(gain);
        if (gain < 10.0) return Math.Round(gain, 2, MidpointRounding.AwayFromZero);
        if (gain < 100.0) return Math.Round(gain, 1, MidpointRounding.AwayFromZero);
        return Math.Round(gain, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Zero, negative or non-finite input gives 0. Otherwise the value is clamped to 65000 and
    /// rounded to ones below 100, tens below 1000 and hundreds above: 57.5 → 58, 109.05 → 110, 1234
    /// → 1200.
    /// </summary>
    internal static double RoundBlackPoint(double blackPoint) {
        if (!double.IsFinite(blackPoint) || blackPoint <= 0.0) return 0.0;
        blackPoint = ClampBlackPoint(blackPoint);
        if (blackPoint < 100.0) return Math.Round(blackPoint, MidpointRounding.AwayFromZero);
        if (blackPoint < 1000.0) return Math.Round(blackPoint / 10.0, MidpointRounding.AwayFromZero) * 10.0;
        return Math.Round(blackPoint / 100.0, MidpointRounding.AwayFromZero) * 100.0;
    }

    /// <summary>
    /// Any modifier other than Fine or Coarse, Normal included, uses the 2^(1/8) step.
    /// </summary>
    internal static double StepFactor(DisplayLevelStepModifier modifier) {
        return modifier switch {
            DisplayLevelStepModifier.Fine => FineLogStepFactor,
            DisplayLevelStepModifier.Coarse => CoarseLogStepFactor,
            _ => NormalLogStepFactor,
        };
    }

    private static double BlackPointSeed(DisplayLevelStepModifier modifier) {
        return modifier switch {
            DisplayLevelStepModifier.Fine => MinSensitivityThreshold / 10.0,
            DisplayLevelStepModifier.Coarse => 50.0,
            _ => MinSensitivityThreshold,
        };
    }

    /// <summary>
    /// Smallest change visible at the RoundWhiteGain precision for the current range. It is used
    /// when a multiplicative step rounds back onto the current value.
    /// </summary>
    private static double WhiteGainMinimumIncrement(double current) {
        return current < 10.0 ? 0.01 : current < 100.0 ? 0.1 : 1.0;
    }

    /// <summary>
    /// Black-point counterpart of <see cref="WhiteGainMinimumIncrement"/>: the smallest displayed
    /// step is 1 below 100, 10 from 100 to 999, and 100 from 1000 upwards.
    /// </summary>
    private static double BlackPointMinimumIncrement(double current) {
        return current < 100.0 ? 1.0 : current < 1000.0 ? 10.0 : 100.0;
    }

    /// <summary>
    /// Camera ceilings outside 255..65535 are treated as 65535, which returns the fixed
    /// AutoGainCap. Other ceilings give 694671 / max, e.g. 4095 → about 169.6, so a lower ceiling
    /// gives a higher cap. At 65535 the formula gives about 10.60 as well.
    /// </summary>
    internal static double AutoGainCapFor(int cameraMaxIntensity) {
        int maxIntensity = cameraMaxIntensity is >= MaxSensitivityThreshold and <= 65535 ? cameraMaxIntensity : 65535;
        return maxIntensity == 65535 ? AutoGainCap : 694671.0 / maxIntensity;
    }

    /// <summary>
    /// Gain that lifts the white mean to 65535, capped per camera and snapped to the gain ladder:
    /// mean 10000 gives 6.5535, snapped to 6.55; mean 5000 gives 13.107, capped at 10.60. A
    /// non-positive or non-finite mean returns the fallback 2.0.
    /// </summary>
    internal static double ResolveAutoGain(double whiteMean, int cameraMaxIntensity = 65535) {
        return !double.IsFinite(whiteMean) || whiteMean <= 0.0
        ? AutoGainFallbackGain
            : SnapGain(Math.Min(MaxWhiteGain / whiteMean, AutoGainCapFor(cameraMaxIntensity)));
    }

    internal const double AutoGainCap = 10.60;
    internal const double AutoGainFallbackGain = 2.0;

    /// <summary>
    /// Reads the stored text without clamping: "2.5/100" → (2.5, 100) and "3" → (3, 0). A leading
    /// slash such as "/5", or an unparsable black part such as "2.5/abc", fails the split and then
    /// the whole-text parse, giving (2.0, 0).
    /// </summary>
    private (double White, double Black) ParseBrightnessPoints() {
        var parts = (this._brightness ?? "").Trim();
        int slash = parts.IndexOf('/');
        if (slash > 0
            && double.TryParse(parts.AsSpan(0, slash), NumberStyles.Float, CultureInfo.InvariantCulture, out double white)
            && double.TryParse(parts.AsSpan(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double black)) {
            return (white, black);
        }
        return double.TryParse(parts, NumberStyles.Float, CultureInfo.InvariantCulture, out double whiteOnly)
            ? (whiteOnly, 0.0)
            : (DefaultWhiteGain, 0.0);
    }

    /// <summary>
    /// The setter snaps and clamps the gain and rewrites the whole text with the current black
    /// point, e.g. 3.14159 over "2/100" gives "3.14/100". The getter returns the parsed value
    /// unclamped.
    /// </summary>
    public double WhiteGain {
        get => ParseBrightnessPoints().White;
        set {
            double snapped = ClampWhiteGain(SnapGain(value));
            double currentBlack = ParseBrightnessPoints().Black;
            Brightness = FormatBrightnessText(snapped, currentBlack);
        }
    }

    /// <summary>
    /// The setter clamps to 0..65000 and rewrites the text with the current white gain. The getter
    /// rounds the parsed black half away from zero.
    /// </summary>
    public int BlackPoint {
        get => (int)Math.Round(ParseBrightnessPoints().Black, MidpointRounding.AwayFromZero);
        set {
            int snapped = Math.Clamp(value, 0, MaxBlackPoint);
            double currentWhite = ParseBrightnessPoints().White;
            Brightness = FormatBrightnessText(currentWhite, snapped);
        }
    }

    public string WhiteGainDisplay => FormatWhiteGainForDisplay(ParseBrightnessPoints().White);
    public string BlackPointDisplay => FormatBlackPointForDisplay(ParseBrightnessPoints().Black);

    /// <summary>
    /// Any write marks an edit in progress, so typed text stays in the buffer and is not parsed
    /// until CommitBrightnessEditText.
    /// </summary>
    public string BrightnessEditText {
        get => this._brightnessEditInProgress ? this._brightnessEditText : this._brightness;
        set {
            this._brightnessEditInProgress = true;
            SetProperty(ref this._brightnessEditText, value ?? "");
        }
    }

    /// <summary>
    /// Loads the buffer from the committed text and raises its change so the field shows it before
    /// typing starts.
    /// </summary>
    public void BeginBrightnessEdit() {
        this._brightnessEditInProgress = true;
        this._brightnessEditText = this._brightness;
        OnPropertyChanged(nameof(BrightnessEditText));
    }

    /// <summary>
    /// The flag is cleared before assigning Brightness, so the Brightness setter resyncs the buffer
    /// when the value changes. The explicit resync below also covers an unchanged value, where that
    /// setter returns early.
    /// </summary>
    public void CommitBrightnessEditText() {
        var text = this._brightnessEditText;
        this._brightnessEditInProgress = false;
        if (TryNormalizeBrightnessText(text, out var normalized)) Brightness = normalized;
        // Unparsable text keeps Brightness; resync the edit buffer so the field repaints with the
        // stored value instead of lingering on the typed text.
        this._brightnessEditText = this._brightness;
        OnPropertyChanged(nameof(BrightnessEditText));
    }

    /// <summary>
    /// Accepts "white", "white/black" or "white,black" (the comma becomes a slash), parsed in
    /// invariant culture and clamped: "3,120" → "3/120", "70000" → "65535", "2.5/-5" → "2.5/0". A
    /// single value normalizes to white only, with no black part. A second part that is not a
    /// number makes it return false, as with "1/2/3", whose second part is "2/3".
    /// </summary>
    internal static bool TryNormalizeBrightnessText(string? value, out string normalized) {
        normalized = "";
        string text = (value ?? "").Trim().Replace(',', '/');
        if (text.Length == 0) return false;
        string[] parts = text.Split('/', 2, StringSplitOptions.TrimEntries);
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double white)
            || !double.IsFinite(white)) return false;
        white = Math.Clamp(white, MinWhiteGain, MaxWhiteGain);
        if (parts.Length == 1) {
            normalized = FormatWhiteGainForDisplay(white);
            return true;
        }
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double black)
            || !double.IsFinite(black)) return false;
        black = Math.Clamp(black, 0.0, MaxBlackPoint);
        normalized = FormatBrightnessText(white, black);
        return true;
    }

    /// <summary>
    /// White then black, both in invariant culture, so the InvariantCulture parsers in this class
    /// read the text back.
    /// </summary>
    internal static string FormatBrightnessText(double white, double black) {
        return $"{FormatWhiteGainForDisplay(white)}/{FormatBlackPointForDisplay(black)}";
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 2.18 → "2.18", 10.0 → "10"; a non-finite
    /// value prints as "2".
    /// </summary>
    internal static string FormatWhiteGainForDisplay(double white) {
        double value = double.IsFinite(white) ? white : DefaultWhiteGain;
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Values within 0.0001 of a whole number print as integers and others keep up to two decimals:
    /// 12.0 → "12", 12.5 → "12.5". Zero, negative or non-finite input prints "0".
    /// </summary>
    internal static string FormatBlackPointForDisplay(double black) {
        if (!double.IsFinite(black) || black <= 0.0) return "0";
        double rounded = Math.Round(black, MidpointRounding.AwayFromZero);
        return Math.Abs(black - rounded) < 0.0001
            ? rounded.ToString("0", CultureInfo.InvariantCulture)
            : black.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rebuilt on each read from the current black point with Normal steps.
    /// NotifyBrightnessKnobsChanged raises it and the other brightness tooltips whenever Brightness
    /// changes.
    /// </summary>
    public string BlackTooltip {
        get {
            double current = ParseBrightnessPoints().Black;
            double up = StepBlackPoint(current, +1, DisplayLevelStepModifier.Normal);
            double down = StepBlackPoint(current, -1, DisplayLevelStepModifier.Normal);
            return $"Black point maps this raw level to black. Current {FormatBlackPointForDisplay(current)}; normal step {FormatBlackPointForDisplay(down)} to {FormatBlackPointForDisplay(up)}. Shift = finer, Ctrl = faster. Click the number to type an exact white/black value.";
        }
    }

    public string WhiteTooltip {
        get {
            double current = ParseBrightnessPoints().White;
            double up = StepGainUp(current);
            double down = StepGainDown(current);
            return $"White gain maps the channel white point. Current {FormatWhiteGainForDisplay(current)}; normal step {FormatWhiteGainForDisplay(down)} to {FormatWhiteGainForDisplay(up)}. Shift = finer, Ctrl = faster. Click the number to type an exact white/black value.";
        }
    }

    public string IncreaseBlackTooltip {
        get {
            double current = ParseBrightnessPoints().Black;
            double next = StepBlackPoint(current, +1, DisplayLevelStepModifier.Normal);
            return $"Raise Black from {FormatBlackPointForDisplay(current)} to {FormatBlackPointForDisplay(next)} on a log scale. Shift = finer, Ctrl = faster. Click the number for exact entry.";
        }
    }

    public string DecreaseBlackTooltip {
        get {
            double current = ParseBrightnessPoints().Black;
            double next = StepBlackPoint(current, -1, DisplayLevelStepModifier.Normal);
            return $"Lower Black from {FormatBlackPointForDisplay(current)} to {FormatBlackPointForDisplay(next)} on a log scale. Shift = finer, Ctrl = faster. Click the number for exact entry.";
        }
    }

    public string IncreaseWhiteTooltip {
        get {
            double current = ParseBrightnessPoints().White;
            double next = StepGainUp(current);
            return $"Raise White gain from {FormatWhiteGainForDisplay(current)} to {FormatWhiteGainForDisplay(next)} on a log scale. Shift = finer, Ctrl = faster. Click the number for exact entry.";
        }
    }

    public string DecreaseWhiteTooltip {
        get {
            double current = ParseBrightnessPoints().White;
            double next = StepGainDown(current);
            return $"Lower White gain from {FormatWhiteGainForDisplay(current)} to {FormatWhiteGainForDisplay(next)} on a log scale. Shift = finer, Ctrl = faster. Click the number for exact entry.";
        }
    }

    public RelayCommand IncreaseWhiteCommand { get; }
    public RelayCommand DecreaseWhiteCommand { get; }
    public RelayCommand IncreaseBlackCommand { get; }
    public RelayCommand DecreaseBlackCommand { get; }

    /// <summary>
    /// Each command steps from the parsed values and writes through WhiteGain or BlackPoint, so a
    /// click reformats Brightness and refreshes everything through that setter. canExecute turns
    /// false at the limits: white 65535 and 1.0, black 65000 and 0. The black commands start from
    /// the rounded int BlackPoint.
    /// </summary>
    public WavelengthRow() {
        IncreaseWhiteCommand = new RelayCommand(
            () => WhiteGain = StepGainUp(ParseBrightnessPoints().White),
            () => ParseBrightnessPoints().White < MaxWhiteGain);
        DecreaseWhiteCommand = new RelayCommand(
            () => WhiteGain = StepGainDown(ParseBrightnessPoints().White),
            () => ParseBrightnessPoints().White > MinWhiteGain);
        IncreaseBlackCommand = new RelayCommand(
            () => BlackPoint = StepBlackUp(BlackPoint),
            () => ParseBrightnessPoints().Black < MaxBlackPoint);
        DecreaseBlackCommand = new RelayCommand(
            () => BlackPoint = StepBlackDown(BlackPoint),
            () => ParseBrightnessPoints().Black > 0.0);
    }

    private void NotifyBrightnessKnobsChanged() {
        // BrightnessEditText tracks Brightness wholesale (suppressed only while an edit is in
        // progress), so notifying every knob's own label/display property is enough.
        OnPropertyChanged(nameof(WhiteGain));
        OnPropertyChanged(nameof(BlackPoint));
        OnPropertyChanged(nameof(WhiteGainDisplay));
        OnPropertyChanged(nameof(BlackPointDisplay));
        OnPropertyChanged(nameof(WhiteTooltip));
        OnPropertyChanged(nameof(BlackTooltip));
        OnPropertyChanged(nameof(IncreaseWhiteTooltip));
        OnPropertyChanged(nameof(DecreaseWhiteTooltip));
        OnPropertyChanged(nameof(IncreaseBlackTooltip));
        OnPropertyChanged(nameof(DecreaseBlackTooltip));
        // Re-queries the canExecute lambdas so the step buttons enable or disable as the limits
        // are reached.
        IncreaseWhiteCommand?.RaiseCanExecuteChanged();
        DecreaseWhiteCommand?.RaiseCanExecuteChanged();
        IncreaseBlackCommand?.RaiseCanExecuteChanged();
        DecreaseBlackCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Accepts plain or range text: "90..200" stores main "90" with max 200, "300" stores "255",
    /// and unparsable text stores "85". Text without ".." sets the max to 0, i.e. off. Only the
    /// main text goes to the before-change callback; both fields are then written, and the sliders
    /// resync unless a sync routine is already running.
    /// </summary>
    public string Threshold {
        get => this._threshold;
        set {
            var split = SplitThresholdRangeText(NormalizeThresholdText(value));
            var next = split.MainValue;
            var nextMax = split.MaxValue;
            this.NotifyBeforeWavelengthInfoChange(this._threshold, next, nameof(Threshold));
            bool thresholdChanged = SetProperty(ref this._threshold, next);
            bool maxChanged = SetProperty(ref this._maxThresholdValue, nextMax, nameof(MaxThresholdValue));
            if (thresholdChanged || maxChanged) {
                if (!this._updatingThresholdControls) SyncThresholdSlidersFromRaw();
                NotifyThresholdControlsChanged();
            }
        }
    }

    /// <summary>
    /// Off forms ("", "0", "off" in any case) normalize to "0". Any other text is stored as typed,
    /// and the slider index is derived from it later by BackgroundSliderIndexFromText.
    /// </summary>
    public string BackgroundSubtraction {
        get => this._backgroundSubtraction;
        set {
            var next = NormalizeBackgroundText(value);
            this.NotifyBeforeWavelengthInfoChange(this._backgroundSubtraction, next, nameof(BackgroundSubtraction));
            if (!SetProperty(ref this._backgroundSubtraction, next)) return;
            if (!this._updatingThresholdControls) SyncThresholdSlidersFromRaw();
            NotifyThresholdControlsChanged();
        }
    }

    /// <summary>
    /// Combined per-channel threshold(+max)/background text.
    ///
    /// Supported string forms:
    ///   * <c>"85/10"</c> = object threshold 85, background-correction radius 10. A single value
    ///     with no <c>/</c> (<c>"85"</c>) means background subtraction is off.
    ///   * threshold range: <c>"85..255/10"</c> — a main object threshold through a max threshold,
    ///     then the background-correction radius.
    ///
    /// Empty/whitespace input resets to the default "85/10".
    /// </summary>
    public string ThresholdRaw {
        // Composes main, an optional "..max" and "/background": main "85" with max 200 and radius
        // 10 gives "85..200/10". With background off, the slash part is dropped, giving "85..200".
        get {
            var main = string.IsNullOrWhiteSpace(this._threshold) ? DefaultThreshold : this._threshold.Trim();
            int maxThreshold = SnapMaxThreshold(this._maxThresholdValue);
            if (maxThreshold > 0) main += ".." + maxThreshold.ToString(CultureInfo.InvariantCulture);
            var back = this._backgroundSubtraction?.Trim() ?? "";
            return IsBackgroundOffText(back) ? main : $"{main}/{back}";
        }
        set {
            var text = value?.Trim() ?? "";
            var next = string.IsNullOrWhiteSpace(text) ? DefaultThresholdRaw : text;
            // The callback compares the current composed text with the new trimmed text as typed,
            // not with a normalized form.
            this.NotifyBeforeWavelengthInfoChange(ThresholdRaw, next, nameof(ThresholdRaw));

            if (string.IsNullOrWhiteSpace(text)) {
                SetThresholdParts(DefaultThreshold, DefaultBackgroundSubtraction, 0, syncSliders: true);
                return;
            }

            // Only the first slash splits: "90..200/9" passes main "90..200" and background "9",
            // and the max found in the main part is used.
            var parts = text.Split('/', 2, StringSplitOptions.TrimEntries);
            var mainPart = parts.Length > 0 ? parts[0] : DefaultThreshold;
            // A missing or empty part after the slash means background subtraction is off; for
            // example "85" keeps background off, as the summary above says.
            var backgroundPart = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1])
                ? parts[1]
                : BackgroundSubtractionOffIndex.ToString(CultureInfo.InvariantCulture);
            var split = SplitThresholdRangeText(mainPart);
            var maxThreshold = split.MaxValue;
            SetThresholdParts(split.MainValue, backgroundPart, maxThreshold, syncSliders: true);
        }
    }

    /// <summary>
    /// Snapped to whole numbers in 0..100, with non-finite input giving 50. A change made from
    /// outside the sync routines rewrites the threshold text from both sensitivity sliders.
    /// </summary>
    public double Sensitivity {
        get => this._sensitivity;
        set {
            double sensitivity = SnapSensitivity(value);
            this.NotifyBeforeWavelengthInfoChange(this._sensitivity, sensitivity, nameof(Sensitivity));
            if (!SetProperty(ref this._sensitivity, sensitivity)) return;
            if (!this._updatingThresholdControls) ApplyThresholdSlidersToRaw();
            NotifyThresholdControlsChanged();
        }
    }


    /// <summary>
    /// Exposes the main threshold in raw units 10..255, with unparsable text reading as 85. Moving
    /// it above an enabled max drags the max along: with max 120, moving the slider to 150 sets max
    /// 150.
    /// </summary>
    public double ThresholdSliderValue {
        get => SnapThresholdSliderValue(ParseThresholdOrDefault(this._threshold));
        set {
            int snapped = SnapThresholdSliderValue(value);
            int currentMain = ParseThresholdOrDefault(this._threshold);
            this.NotifyBeforeWavelengthInfoChange(currentMain, snapped, nameof(ThresholdSliderValue));
            if (currentMain == snapped) return;
            int currentMax = SnapMaxThreshold(this._maxThresholdValue);
            if (currentMax > 0 && currentMax < snapped) currentMax = snapped;
            SetThresholdParts(snapped.ToString(CultureInfo.InvariantCulture), this._backgroundSubtraction, currentMax, syncSliders: true);
        }
    }

    /// <summary>
    /// Zero, negative or non-finite input snaps to 0 (off), and anything else to 10..255: 5 → 10,
    /// 300 → 255.
    /// </summary>
    public double MaxThresholdValue {
        get => this._maxThresholdValue;
        set {
            double snapped = SnapMaxThreshold(value);
            this.NotifyBeforeWavelengthInfoChange(this._maxThresholdValue, snapped, nameof(MaxThresholdValue));
            if (SetProperty(ref this._maxThresholdValue, snapped)) {
                if (!this._updatingThresholdControls) SyncThresholdSlidersFromRaw();
                NotifyThresholdControlsChanged();
            }
        }
    }

    /// <summary>
    /// Position of the max slider on the sensitivity scale. A value of 100, or any value at or
    /// below the main sensitivity, turns the max off when the sliders are applied.
    /// </summary>
    public double MaxSensitivityValue {
        get => this._maxSensitivityValue;
        set {
            double sensitivity = SnapSensitivity(value);
            this.NotifyBeforeWavelengthInfoChange(this._maxSensitivityValue, sensitivity, nameof(MaxSensitivityValue));
            if (!SetProperty(ref this._maxSensitivityValue, sensitivity)) return;
            if (!this._updatingThresholdControls) ApplyThresholdSlidersToRaw();
            NotifyThresholdControlsChanged();
        }
    }


    /// <summary>
    /// Raw-unit max slider. It reads 255 when the max is off so the thumb rests at the right end.
    /// Dragging to 255 turns the max off, and a drag below the main threshold stops at the main:
    /// with main 85, a drag to 60 gives 85.
    /// </summary>
    public double MaxThresholdSliderValue {
        get {
            int maxThreshold = SnapMaxThreshold(this._maxThresholdValue);
            return maxThreshold > 0 ? maxThreshold : MaxSensitivityThreshold;
        }
        set {
            int snapped = SnapThresholdSliderValue(value);
            int currentMain = ParseThresholdOrDefault(this._threshold);
            int nextMax = snapped >= MaxSensitivityThreshold ? 0 : Math.Max(snapped, currentMain);
            int currentMax = SnapMaxThreshold(this._maxThresholdValue);
            this.NotifyBeforeWavelengthInfoChange(currentMax, nextMax, nameof(MaxThresholdSliderValue));
            if (currentMax == nextMax) return;
            SetThresholdParts(this._threshold, this._backgroundSubtraction, nextMax, syncSliders: true);
        }
    }

    /// <summary>
    /// A change made from outside the sync routines writes the radius text straight into the field,
    /// then stores the parts with syncSliders false. The slider therefore keeps the index just
    /// chosen rather than having it derived again from the text.
    /// </summary>
    public double BackgroundSliderIndex {
        get => this._backgroundSliderIndex;
        set {
            double snapped = SnapBackgroundSliderIndex(value);
            this.NotifyBeforeWavelengthInfoChange(this._backgroundSliderIndex, snapped, nameof(BackgroundSliderIndex));
            if (SetProperty(ref this._backgroundSliderIndex, snapped)) {
                if (!this._updatingThresholdControls) {
                    SetProperty(ref this._backgroundSubtraction, BackgroundTextFromSliderIndex(snapped), nameof(BackgroundSubtraction));
                    SetThresholdParts(this._threshold, this._backgroundSubtraction, SnapMaxThreshold(this._maxThresholdValue), syncSliders: false);
                }
                NotifyThresholdControlsChanged();
            }
        }
    }

    /// <summary>
    /// Three edit modes sit behind two flags. Sliders shows both sliders; RawThresholdAndBackground
    /// hides both sliders and shows the raw text; RawBackgroundOnly keeps the threshold slider and
    /// shows the raw background text. Setting either flag false returns to Sliders.
    /// </summary>
    public bool ShowRawThreshold {
        get => this._thresholdEditMode == ThresholdEditMode.RawThresholdAndBackground;
        set => SetThresholdEditMode(value ? ThresholdEditMode.RawThresholdAndBackground : ThresholdEditMode.Sliders, nameof(ShowRawThreshold));
    }
    public bool ShowRawBackgroundSubtractionOnly {
        get => this._thresholdEditMode == ThresholdEditMode.RawBackgroundOnly;
        set => SetThresholdEditMode(value ? ThresholdEditMode.RawBackgroundOnly : ThresholdEditMode.Sliders, nameof(ShowRawBackgroundSubtractionOnly));
    }
    public bool ShowThresholdSlider => this._thresholdEditMode != ThresholdEditMode.RawThresholdAndBackground;
    public bool ShowBackgroundSlider => this._thresholdEditMode == ThresholdEditMode.Sliders;
    public bool ShowRawBackgroundSubtraction => this._thresholdEditMode != ThresholdEditMode.Sliders;
    public string SensitivityLabel => $"Sensitivity {(int)SnapSensitivity(this._sensitivity)}";
    /// <summary>
    /// Shows the main threshold as a sensitivity and the max in raw units, e.g. "Sens 50 / Max
    /// 157". It shows "Max Off" unless main &lt; max &lt; 255.
    /// </summary>
    public string ThresholdRangeLabel {
        get {
            int mainThreshold = ParseThresholdOrDefault(this._threshold);
            int maxThreshold = SnapMaxThreshold(this._maxThresholdValue);
            int mainSensitivity = ThresholdToSensitivity(mainThreshold);
            return maxThreshold > mainThreshold && maxThreshold < MaxSensitivityThreshold
                ? $"Sens {mainSensitivity} / Max {maxThreshold}"
                : $"Sens {mainSensitivity} / Max Off";
        }
    }
    /// <summary>
    /// Gives "BS Off" for off text, otherwise "BS" followed by the stored radius text, e.g. "BS
    /// 10".
    /// </summary>
    public string BackgroundSliderLabel => BackgroundLabelFromText(this._backgroundSubtraction);
    public string SensitivityTooltip => "Threshold sliders for this wavelength. Drag left toward lower raw thresholds and right toward 255; Max caps very bright pixels when not Off. Backing value: " + ThresholdRaw + ".";
    public string BackgroundSliderTooltip => SnapBackgroundSliderIndex(this._backgroundSliderIndex) == BackgroundSubtractionOffIndex
        ? "Local background-correction radius slider, in pixels. This setting disables local background subtraction. Backing value: " + ThresholdRaw + "."
        : "Local background-correction radius slider, in pixels. Subtracts local background before detection. Backing value: " + ThresholdRaw + ".";

    /// <summary>
    /// Dim-vs-full styling hint: a row that is neither an object channel nor a degeneration index
    /// is drawn semi-transparent rather than disabled.
    /// </summary>
    public double AnalysisOpacity => this.AnalysisEnabled ? 1.0 : 0.45;

    /// <summary>
    /// If both flags are true, the raw-threshold mode wins; the change is reported under
    /// ShowRawThreshold whatever mode results.
    /// </summary>
    internal void RestoreThresholdEditMode(bool showRawThreshold, bool showRawBackgroundSubtractionOnly) {
        var mode = showRawThreshold
            ? ThresholdEditMode.RawThresholdAndBackground
            : showRawBackgroundSubtractionOnly
                ? ThresholdEditMode.RawBackgroundOnly
                : ThresholdEditMode.Sliders;
        SetThresholdEditMode(mode, nameof(ShowRawThreshold));
    }

    /// <summary>
    /// Only a real mode change reports and notifies, and all five visibility flags are raised
    /// because each derives from the one mode field.
    /// </summary>
    private void SetThresholdEditMode(ThresholdEditMode mode, string propertyName) {
        if (this._thresholdEditMode == mode) return;
        this.NotifyBeforeWavelengthInfoChange(this._thresholdEditMode, mode, propertyName);
        this._thresholdEditMode = mode;
        OnPropertyChanged(nameof(ShowRawThreshold));
        OnPropertyChanged(nameof(ShowRawBackgroundSubtractionOnly));
        OnPropertyChanged(nameof(ShowThresholdSlider));
        OnPropertyChanged(nameof(ShowBackgroundSlider));
        OnPropertyChanged(nameof(ShowRawBackgroundSubtraction));
    }

    /// <summary>
    /// Two-piece mapping from sensitivity to raw threshold. Below 30 it is a straight line from 10
    /// to 60; from 30 up it follows the gamma curve from 60 to 255. Examples: 0 → 10, 15 → 10 + 50
    /// × 0.5 = 35, 50 → 85, 100 → 255.
    /// </summary>
    public static int SensitivityToThreshold(double sensitivity) {
        double value = SnapSensitivity(sensitivity);
        if (value < LowSensitivityCutover) {
            double fraction = value / LowSensitivityCutover;
            return Math.Clamp((int)Math.Round(MinSensitivityThreshold
                + ((LowSensitivityCutoverThreshold - MinSensitivityThreshold) * fraction), MidpointRounding.AwayFromZero),
                MinSensitivityThreshold, LowSensitivityCutoverThreshold);
        }
        return PreviousSensitivityToThreshold(value);
    }

    /// <summary>
    /// Power curve 50 + 205 × (s / 100)^gamma, rounded and clamped to 50..255; the static
    /// initializer also uses it to find the cutover threshold.
    /// </summary>
    private static int PreviousSensitivityToThreshold(double sensitivity) {
        double value = ((sensitivity - MinSensitivity) / (double)(MaxSensitivity - MinSensitivity));
        return Math.Clamp((int)Math.Round(
            PreviousMinSensitivityThreshold + ((MaxSensitivityThreshold - PreviousMinSensitivityThreshold) * Math.Pow(value, SensitivityGamma)),
            MidpointRounding.AwayFromZero),
            PreviousMinSensitivityThreshold, MaxSensitivityThreshold);
    }

    /// <summary>
    /// Inverse mapping. Thresholds up to 60 map linearly onto 0..30 (35 → 15); higher ones go
    /// through ((t − 50) / 205)^(1/gamma) scaled to 0..100, so 85 → 50 and 255 → 100. Input is
    /// first clamped to 10..255.
    /// </summary>
    public static int ThresholdToSensitivity(int threshold) {
        int value = Math.Clamp(threshold, MinSensitivityThreshold, MaxSensitivityThreshold);
        if (value <= LowSensitivityCutoverThreshold) {
            double fraction = (value - MinSensitivityThreshold) / (double)(LowSensitivityCutoverThreshold - MinSensitivityThreshold);
            return Math.Clamp((int)Math.Round(MinSensitivity + (fraction * LowSensitivityCutover), MidpointRounding.AwayFromZero),
                MinSensitivity, LowSensitivityCutover);
        }

        double normalized = (value - PreviousMinSensitivityThreshold) / (double)(MaxSensitivityThreshold - PreviousMinSensitivityThreshold);
        double curved = Math.Pow(normalized, 1.0 / SensitivityGamma);
        return Math.Clamp((int)Math.Round(MinSensitivity + (curved * (MaxSensitivity - MinSensitivity)), MidpointRounding.AwayFromZero),
            MinSensitivity, MaxSensitivity);
    }

    /// <summary>
    /// Turns slider positions into threshold text. Sensitivity 50 with max 100 gives "85" with the
    /// max off, while max sensitivity 90 gives 50 + 205 × 0.9^2.55 ≈ 156.7 → 157, i.e. "85..157". A
    /// computed max at or below the main, or at 255, is stored as off. syncSliders is false, so the
    /// sliders keep the positions just set.
    /// </summary>
    private void ApplyThresholdSlidersToRaw() {
        _updatingThresholdControls = true;
        try {
            int sensitivity = (int)SnapSensitivity(this._sensitivity);
            int maxSensitivity = (int)SnapSensitivity(this._maxSensitivityValue);
            int main = SensitivityToThreshold(sensitivity);
            int max;
            if (IsMaxSensitivityOff(sensitivity, maxSensitivity)) {
                max = 0;
            }
            else {
                max = SensitivityToThreshold(maxSensitivity);
                if (max <= main || max >= MaxSensitivityThreshold) max = 0;
            }
            var mainText = main.ToString(CultureInfo.InvariantCulture);

            var backgroundText = this._backgroundSubtraction;
            SetThresholdParts(mainText, backgroundText, max, syncSliders: false);
        }
        finally {
            _updatingThresholdControls = false;
        }
        NotifyThresholdControlsChanged();
    }

    /// <summary>
    /// Shared write path for threshold, max and background. An explicit maxThreshold above 0
    /// overrides any range in the threshold text, otherwise the text's own range is used, and a max
    /// below the main is raised to it. Background text is normalized so the off forms become "0".
    /// </summary>
    private void SetThresholdParts(string threshold, string background, int maxThreshold, bool syncSliders) {
        _updatingThresholdControls = true;
        try {
            var normalizedThreshold = SplitThresholdRangeText(NormalizeThresholdText(threshold));
            var main = normalizedThreshold.MainValue;
            int thresholdMax = normalizedThreshold.MaxValue;
            int mainValue = ParseThresholdOrDefault(main);
            var max = SnapMaxThreshold(maxThreshold > 0 ? maxThreshold : thresholdMax);
            if (max > 0 && max < mainValue) max = mainValue;
            // Threshold, max and background are written directly so they land as one consistent
            // state without going through the individual setters.
            SetProperty(ref this._threshold, main, nameof(Threshold));
            SetProperty(ref this._maxThresholdValue, max, nameof(MaxThresholdValue));
            SetProperty(ref this._backgroundSubtraction, NormalizeBackgroundText(background), nameof(BackgroundSubtraction));
        }
        finally {
            _updatingThresholdControls = false;
        }
        if (syncSliders) SyncThresholdSlidersFromRaw();
        NotifyThresholdControlsChanged();
    }

    /// <summary>
    /// Derives the slider state from the stored text. Sensitivity comes from the main threshold,
    /// max sensitivity from the max (or 100 when it is off), and the background index from the
    /// radius text. The max field is written back in its snapped form, and every write goes to a
    /// field with a change notification, not through a setter.
    /// </summary>
    private void SyncThresholdSlidersFromRaw() {
        _updatingThresholdControls = true;
        try {
            var mainTextForSlider = ParseThresholdOrDefault(this._threshold);
            var max = SnapMaxThreshold(this._maxThresholdValue);
            if (max > 0) {
                SetProperty(ref this._sensitivity,
                    ThresholdToSensitivity(mainTextForSlider), nameof(Sensitivity));
                SetProperty(ref this._maxSensitivityValue,
                    ThresholdToSensitivity(max), nameof(MaxSensitivityValue));
            }
            else {
                SetProperty(ref this._sensitivity, ThresholdToSensitivity(mainTextForSlider), nameof(Sensitivity));
                SetProperty(ref this._maxSensitivityValue, MaxSensitivity, nameof(MaxSensitivityValue));
            }
            SetProperty(ref this._maxThresholdValue, max, nameof(MaxThresholdValue));
            SetProperty(ref this._backgroundSliderIndex,
                BackgroundSliderIndexFromText(this._backgroundSubtraction), nameof(BackgroundSliderIndex));
        }
        finally {
            _updatingThresholdControls = false;
        }
    }

    /// <summary>
    /// Raised after any threshold or background change, because every composed label and tooltip
    /// reads these fields.
    /// </summary>
    private void NotifyThresholdControlsChanged() {
        OnPropertyChanged(nameof(ThresholdRaw));
        OnPropertyChanged(nameof(ThresholdSliderValue));
        OnPropertyChanged(nameof(MaxThresholdSliderValue));
        OnPropertyChanged(nameof(MaxSensitivityValue));
        OnPropertyChanged(nameof(SensitivityLabel));
        OnPropertyChanged(nameof(ThresholdRangeLabel));
        OnPropertyChanged(nameof(BackgroundSliderLabel));
        OnPropertyChanged(nameof(SensitivityTooltip));
        OnPropertyChanged(nameof(BackgroundSliderTooltip));
    }

    /// <summary>
    /// Non-finite input gives 50; anything else is rounded half away from zero and clamped to
    /// 0..100.
    /// </summary>
    private static double SnapSensitivity(double sensitivity) {
        if (double.IsNaN(sensitivity) || double.IsInfinity(sensitivity)) return DefaultSensitivity;
        return Math.Clamp(Math.Round(sensitivity, MidpointRounding.AwayFromZero), MinSensitivity, MaxSensitivity);
    }

    /// <summary>
    /// Non-finite input gives index 4; anything else is rounded and clamped to 0..6, index 0
    /// meaning off.
    /// </summary>
    private static int SnapBackgroundSliderIndex(double value) {
        if (double.IsNaN(value) || double.IsInfinity(value)) return DefaultBackgroundSliderIndex;
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero),
            0, MaxBackgroundSubtractionRadius - MinBackgroundSubtractionRadius + 1);
    }

    /// <summary>
    /// Returns 0 for off; anything that rounds to 1..9 is raised to 10.
    /// </summary>
    private static int SnapMaxThreshold(double value) {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        int snapped = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        if (snapped <= 0) return 0;
        return Math.Clamp(snapped, MinSensitivityThreshold, MaxSensitivityThreshold);
    }

    /// <summary>
    /// Non-finite input gives 85; anything else is rounded and clamped to 10..255.
    /// </summary>
    private static int SnapThresholdSliderValue(double value) {
        if (double.IsNaN(value) || double.IsInfinity(value)) return DefaultThresholdValue;
        return (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), MinSensitivityThreshold, MaxSensitivityThreshold);
    }

    /// <summary>
    /// The max is off when it sits at 100 or is not above the main sensitivity.
    /// </summary>
    private static bool IsMaxSensitivityOff(int sensitivity, int maxSensitivity) {
        return maxSensitivity >= MaxSensitivity || maxSensitivity <= sensitivity;
    }

    /// <summary>
    /// Splits "main..max": "90..200" → ("90", 200), "90..abc" → ("90", 0), "..200" → main "85",
    /// "150..100" → max raised to 150, "5" → ("10", 0). The max must parse as an integer, so
    /// "90..200.5" gives max 0.
    /// </summary>
    private static (string MainValue, int MaxValue) SplitThresholdRangeText(string? threshold) {
        string text = threshold?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text)) text = DefaultThreshold;
        int rangeIndex = text.IndexOf("..", StringComparison.Ordinal);
        if (rangeIndex < 0) return (FormatThreshold(ParseThresholdValueOrDefault(text)), 0);
        string main = text[..rangeIndex].Trim();
        int max = int.TryParse(text[(rangeIndex + 2)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMax)
            ? SnapMaxThreshold(parsedMax)
            : 0;
        double mainValue = ParseThresholdValueOrDefault(string.IsNullOrWhiteSpace(main) ? DefaultThreshold : main);
        if (max > 0 && max < mainValue) max = Math.Clamp((int)Math.Ceiling(mainValue), MinSensitivityThreshold, MaxSensitivityThreshold);
        return (FormatThreshold(mainValue), max);
    }

    /// <summary>
    /// Produces "main" or "main..max" text; a range whose max snaps to 0 collapses to the main
    /// alone.
    /// </summary>
    private static string NormalizeThresholdText(string? value) {
        string text = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text)) return DefaultThreshold;
        if (text.IndexOf("..", StringComparison.Ordinal) >= 0) {
            var split = SplitThresholdRangeText(text);
            return split.MaxValue > 0
                ? $"{split.MainValue}..{split.MaxValue.ToString(CultureInfo.InvariantCulture)}"
                : split.MainValue;
        }
        return FormatThreshold(ParseThresholdValueOrDefault(text));
    }

    private static string NormalizeBackgroundText(string? value) {
        string text = value?.Trim() ?? "";
        if (IsBackgroundOffText(text)) return BackgroundSubtractionOffIndex.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(text)) return text;
        return BackgroundSubtractionOffIndex.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounded int form of the threshold: "12.5" → 13, unparsable → 85.
    /// </summary>
    private static int ParseThresholdOrDefault(string? value) {
        return Math.Clamp((int)Math.Round(ParseThresholdValueOrDefault(value), MidpointRounding.AwayFromZero), MinSensitivityThreshold, MaxSensitivityThreshold);
    }

    /// <summary>
    /// Unparsable or non-finite input gives 85; parsed values are clamped to 10..255 but keep any
    /// fraction.
    /// </summary>
    private static double ParseThresholdValueOrDefault(string? value) {
        if (!double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            || !double.IsFinite(parsed)) {
            return DefaultThresholdValue;
        }
        return Math.Clamp(parsed, MinSensitivityThreshold, MaxSensitivityThreshold);
    }

    /// <summary>
    /// G9 in invariant culture keeps fractional thresholds such as 12.5 and writes whole ones
    /// without a decimal point.
    /// </summary>
    private static string FormatThreshold(double threshold) {
        return threshold.ToString("G9", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns radius text into a slider index. Off forms give 0 and "10" gives 4; radii outside
    /// 7..12 are clamped first ("3" → 1, "20" → 6); text that is not an integer falls back to
    /// radius 10, i.e. index 4.
    /// </summary>
    public static int BackgroundSliderIndexFromText(string? value) {
        string text = value?.Trim() ?? "";
        if (IsBackgroundOffText(text)) return BackgroundSubtractionOffIndex;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int radius)) {
            int.TryParse(DefaultBackgroundSubtraction, NumberStyles.Integer, CultureInfo.InvariantCulture, out radius);
        }
        radius = Math.Clamp(radius, MinBackgroundSubtractionRadius, MaxBackgroundSubtractionRadius);
        return radius - MinBackgroundSubtractionRadius + 1;
    }

    /// <summary>
    /// Index 0 gives "0", and any other index gives radius 7 + index − 1 as text.
    /// </summary>
    public static string BackgroundTextFromSliderIndex(double sliderIndex) {
        int snapped = SnapBackgroundSliderIndex(sliderIndex);
        return snapped == BackgroundSubtractionOffIndex ? BackgroundSubtractionOffIndex.ToString(CultureInfo.InvariantCulture) : RadiusFromBackgroundSliderIndex(snapped).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gives "BS Off" for index 0, otherwise "BS" with the radius, e.g. index 3 → "BS 9".
    /// </summary>
    public static string BackgroundLabelFromSliderIndex(double sliderIndex) {
        int snapped = SnapBackgroundSliderIndex(sliderIndex);
        return snapped == BackgroundSubtractionOffIndex ? "BS Off" : $"BS {RadiusFromBackgroundSliderIndex(snapped)}";
    }

    /// <summary>
    /// Built from the stored text rather than the slider, so a radius text that is not an integer
    /// still shows as typed.
    /// </summary>
    private static string BackgroundLabelFromText(string? value) {
        string text = NormalizeBackgroundText(value);
        return text == BackgroundSubtractionOffIndex.ToString(CultureInfo.InvariantCulture) ? "BS Off" : $"BS {text}";
    }

    private static int RadiusFromBackgroundSliderIndex(int index) {
        int clamped = Math.Clamp(index, 1, MaxBackgroundSubtractionRadius - MinBackgroundSubtractionRadius + 1);
        return MinBackgroundSubtractionRadius + clamped - 1;
    }

    /// <summary>
    /// Empty text, "0" or "off" in any case count as off.
    /// </summary>
    private static bool IsBackgroundOffText(string? value) {
        string text = value?.Trim() ?? "";
        return text.Length == 0 || text == BackgroundSubtractionOffIndex.ToString(CultureInfo.InvariantCulture) || text.Equals("off", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the row is an object channel, a degeneration index, or both.
    /// </summary>
    public bool AnalysisEnabled => this._objectChannel || this._degenerationIndex;

    /// <summary>
    /// Normalized through WavelengthColorChoice with a default for this Index. A change refreshes
    /// every brush, label and palette selection derived from the hex.
    /// </summary>
    public string ColorHex {
        get => this._colorHex;
        set {
            var next = WavelengthColorChoice.NormalizeHexOrDefault(value, WavelengthColorChoice.DefaultHexForIndex(Index));
            this.NotifyBeforeWavelengthInfoChange(this._colorHex, next, nameof(ColorHex));
            if (!SetProperty(ref this._colorHex, next)) return;
            OnPropertyChanged(nameof(ColorBrush));
            OnPropertyChanged(nameof(ColorTextBrush));
            OnPropertyChanged(nameof(ColorDisplayBrush));
            OnPropertyChanged(nameof(ColorDisplayTextBrush));
            OnPropertyChanged(nameof(ColorDisplayLabel));
            OnPropertyChanged(nameof(SelectedColorChoice));
            OnPropertyChanged(nameof(ColorCustomHexVisible));
        }
    }

    /// <summary>
    /// Switches the color cell between the palette dropdown and the hex editor, and also decides
    /// whether the custom-hex entry appears.
    /// </summary>
    public bool ShowHexColor {
        get => this._showHexColor;
        set {
            this.NotifyBeforeWavelengthInfoChange(this._showHexColor, value, nameof(ShowHexColor));
            if (!SetProperty(ref this._showHexColor, value)) return;
            OnPropertyChanged(nameof(ColorDropdownVisible));
            OnPropertyChanged(nameof(ColorHexEditorVisible));
            OnPropertyChanged(nameof(ColorCustomHexVisible));
        }
    }

    public IReadOnlyList<WavelengthColorChoice> ColorChoices => WavelengthColorChoice.Palette;

    /// <summary>
    /// Palette entry whose hex matches the stored color case-insensitively, with leading '#'
    /// removed; null for a custom color. Setting null is ignored.
    /// </summary>
    public WavelengthColorChoice? SelectedColorChoice {
        get {
            string cleaned = (this._colorHex ?? "").Trim().TrimStart('#');
            return WavelengthColorChoice.Palette.FirstOrDefault(c =>
                string.Equals(c.Hex, cleaned, StringComparison.OrdinalIgnoreCase));
        }
        set { if (value != null) ColorHex = value.Hex; }
    }

    /// <summary>
    /// Builds a new brush on each read; hex that does not parse gives DimGray.
    /// </summary>
    public IBrush ColorBrush => new SolidColorBrush(ParseColor(this.ColorHex, out var color) ? color : Colors.DimGray);
    /// <summary>
    /// Color controls are enabled only for a row that both exists and is visible.
    /// </summary>
    public bool ColorEnabled => this._exists && this._visible;
    public bool ColorDisabled => !ColorEnabled;
    /// <summary>
    /// The colored swatch-dropdown picker, shown for an enabled channel unless the raw-hex editor
    /// is open.
    /// </summary>
    public bool ColorDropdownVisible => ColorEnabled && !ShowHexColor;
    /// <summary>
    /// The raw <c>#rrggbb</c> editor, shown for an enabled channel when hex editing is on.
    /// </summary>
    public bool ColorHexEditorVisible => ColorEnabled && ShowHexColor;
    /// <summary>
    /// True when the row carries a custom hex that isn't one of the palette swatches — the picker
    /// then shows a literal <c>#rrggbb</c> custom option first.
    /// </summary>
    public bool ColorCustomHexVisible => ColorDropdownVisible && !WavelengthColorChoice.IsPaletteHex(this.ColorHex);

    /// <summary>
    /// Shared brushes for disabled rows, used in place of the channel color and its text color.
    /// </summary>
    private static readonly IBrush DisabledColorBrush = new SolidColorBrush(Color.FromRgb(91, 99, 106));
    private static readonly IBrush DisabledColorTextBrush = new SolidColorBrush(Color.FromRgb(213, 219, 224));
    public IBrush ColorDisplayBrush => ColorEnabled ? ColorBrush : DisabledColorBrush;
    public IBrush ColorDisplayTextBrush => ColorEnabled ? ColorTextBrush : DisabledColorTextBrush;
    /// <summary>
    /// Empty when disabled and the palette name when the color matches one. Otherwise it is the
    /// six-digit hex upper-cased with '#', or "Disabled" for any other length.
    /// </summary>
    public string ColorDisplayLabel {
        get {
            if (!ColorEnabled) return "";
            var choice = this.SelectedColorChoice;
            if (choice is not null) return choice.Name;
            string hex = (this._colorHex ?? "").Trim().TrimStart('#');
            return hex.Length == 6 ? "#" + hex.ToUpperInvariant() : "Disabled";
        }
    }

    /// <summary>
    /// Picks black or white text by weighted luma 0.299R + 0.587G + 0.114B on 0..255: yellow FFFF00
    /// ≈ 226 &gt; 150 gives black, pure blue ≈ 29 gives white. Unparsable hex gives white.
    /// </summary>
    public IBrush ColorTextBrush {
        get {
            if (!ParseColor(this.ColorHex, out var color)) return Brushes.White;
            double luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            return luminance > 150 ? Brushes.Black : Brushes.White;
        }
    }

    /// <summary>
    /// Needs exactly six hex digits once whitespace and any leading '#' characters are trimmed;
    /// "#abc" fails and leaves DimGray.
    /// </summary>
    private static bool ParseColor(string? hex, out Color color) {
        color = Colors.DimGray;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        string cleaned = hex.Trim().TrimStart('#');
        if (cleaned.Length == 6
            && byte.TryParse(cleaned.Substring(0, 2), NumberStyles.HexNumber, null, out byte r)
            && byte.TryParse(cleaned.Substring(2, 2), NumberStyles.HexNumber, null, out byte g)
            && byte.TryParse(cleaned.Substring(4, 2), NumberStyles.HexNumber, null, out byte b)) {
            color = Color.FromRgb(r, g, b);
            return true;
        }
        return false;
    }

    /// <summary>
    /// ColorEnabled depends on Visible, so a change refreshes the whole color-enabled group.
    /// </summary>
    public bool Visible {
        get => this._visible;
        set {
            this.NotifyBeforeWavelengthInfoChange(this._visible, value, nameof(Visible));
            if (SetProperty(ref this._visible, value)) NotifyColorEnabledChanged();
        }
    }

    /// <summary>
    /// ObjectChannel and DegenerationIndex each refresh AnalysisEnabled, AnalysisOpacity and
    /// ShowManualAnalysisThreshold, which all read both fields.
    /// </summary>
    public bool ObjectChannel {
        get => this._objectChannel;
        set {
            this.NotifyBeforeWavelengthInfoChange(this._objectChannel, value, nameof(ObjectChannel));
            if (!SetProperty(ref this._objectChannel, value)) return;
            OnPropertyChanged(nameof(AnalysisEnabled));
            OnPropertyChanged(nameof(AnalysisOpacity));
            OnPropertyChanged(nameof(ShowManualAnalysisThreshold));
        }
    }

    public bool DegenerationIndex {
        get => this._degenerationIndex;
        set {
            this.NotifyBeforeWavelengthInfoChange(this._degenerationIndex, value, nameof(DegenerationIndex));
            if (!SetProperty(ref this._degenerationIndex, value)) return;
            OnPropertyChanged(nameof(AnalysisEnabled));
            OnPropertyChanged(nameof(AnalysisOpacity));
            OnPropertyChanged(nameof(ShowManualAnalysisThreshold));
        }
    }

    private bool _adaptiveSegmentation;

    /// <summary>
    /// The manual threshold is hidden only for an object channel under adaptive segmentation that
    /// is not also a degeneration index.
    /// </summary>
    public bool ShowManualAnalysisThreshold => !this._adaptiveSegmentation || !this._objectChannel || this._degenerationIndex;

    public bool AdaptiveSegmentation {
        get => this._adaptiveSegmentation;
        set {
            if (!SetProperty(ref this._adaptiveSegmentation, value)) return;
            OnPropertyChanged(nameof(ShowManualAnalysisThreshold));
        }
    }

    /// <summary>
    /// Raised when Exists or Visible changes, since every one of these properties reads
    /// ColorEnabled.
    /// </summary>
    private void NotifyColorEnabledChanged() {
        OnPropertyChanged(nameof(ColorEnabled));
        OnPropertyChanged(nameof(ColorDisabled));
        OnPropertyChanged(nameof(ColorDropdownVisible));
        OnPropertyChanged(nameof(ColorHexEditorVisible));
        OnPropertyChanged(nameof(ColorCustomHexVisible));
        OnPropertyChanged(nameof(ColorDisplayBrush));
        OnPropertyChanged(nameof(ColorDisplayTextBrush));
        OnPropertyChanged(nameof(ColorDisplayLabel));
    }
    /// <summary>
    /// The one field behind ShowRawThreshold, ShowRawBackgroundSubtractionOnly and the three slider
    /// or raw visibility flags.
    /// </summary>
    private enum ThresholdEditMode {
        Sliders,
        RawThresholdAndBackground,
        RawBackgroundOnly
    }
}
