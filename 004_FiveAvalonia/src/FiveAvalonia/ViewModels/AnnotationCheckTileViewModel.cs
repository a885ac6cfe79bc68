/*
 * Drives one tile in the annotation-check grid: either a text-only header tile, or a record tile
 * that shows a preview image and lets the user relabel the object and choose an image-check scope.
 * Option definitions are turned into option view-models whose commands select a label by its
 * position in the parallel _annotations list. Each selection recomputes the effective annotation,
 * where "Original" stands for the record's own annotation. It can also apply a default scope, and
 * it raises notifications for the derived display and brush properties and then calls the owner's
 * callback. A group view-model collects tiles under a header, and an option definition record
 * assigns keyboard shortcuts by position.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.ImageCheck;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FiveAvalonia.ViewModels
{
    /// <summary>
    /// View-model for one checkable object in the annotation-check window.
    /// The annotation dropdown allows re-labeling; exports run from the
    /// selected export tiles.
    /// </summary>
    public sealed class AnnotationCheckTileViewModel : ObservableObject
    {
        public string HeaderText { get; } = "";

        /// <summary>
        /// _annotation is the label as listed among the options; _effectiveAnnotation is that label
        /// after EffectiveAnnotationFromLabel has resolved it, and export reads it through
        /// EffectiveAnnotation.
        /// </summary>
        private string _annotation;
        private string _effectiveAnnotation;
        private int _annotationIndex;
        private List<string> _annotations;
        /// <summary>
        /// Called after the export selection, annotation or scope actually changes, so the owner
        /// can recount or refresh changed tiles.
        /// </summary>
        private readonly Action? _onChangedStateChanged;
        /// <summary>
        /// When set, every selection by option index also tries to apply the scope this returns.
        /// </summary>
        private readonly Func<ImageCheckScope>? _defaultScopeProvider;
        private bool _isSelectedForExport;
        private IReadOnlyList<AnnotationOptionViewModel> _options;
        private ImageCheckScope _scope;
        /// <summary>
        /// Lets the owner hide the saved-click marker without affecting
        /// HasSavedManualClickPosition.
        /// </summary>
        private bool _showClickMarker = true;

        /// <summary>
        /// Header tiles have no Record, so every Record-based property falls back to HeaderText,
        /// Auto or false, and the toggle command does nothing.
        /// </summary>
        private AnnotationCheckTileViewModel(string headerText, int tileSize)
        {
            IsHeader = true;
            HeaderText = headerText;
            TileSize = tileSize;
            _annotations = new List<string>();
            _annotation = headerText;
            _effectiveAnnotation = headerText;
            _scope = ImageCheckScope.Auto;
            ToggleExportSelectionCommand = new RelayCommand(() => { });
            _options = Array.Empty<AnnotationOptionViewModel>();
        }

        /// <summary>
        /// Plain labels become definitions: "Original" in any case gets usage count 0 and every
        /// other label gets 1, none is common, and shortcuts follow list position, so the twelfth
        /// label (index 11) gets 'B'.
        /// </summary>
        public AnnotationCheckTileViewModel(
            AnnotationCheckRecord record,
            IReadOnlyList<string> annotations,
            int tileSize,
            string? selectedAnnotation = null,
            Action? onChangedStateChanged = null,
            ImageCheckScope? selectedScope = null,
            Func<ImageCheckScope>? defaultScopeProvider = null)
            : this(
                record,
                annotations.Select((label, index) => new AnnotationOptionDefinition(
                    label,
                    string.Equals(label, "Original", StringComparison.OrdinalIgnoreCase) ? 0 : 1,
                    false,
                    AnnotationOptionDefinition.ShortcutForIndex(index))).ToArray(),
                tileSize,
                selectedAnnotation,
                onChangedStateChanged,
                selectedScope,
                defaultScopeProvider)
        {
        }

        public AnnotationCheckTileViewModel(
            AnnotationCheckRecord record,
            IReadOnlyList<AnnotationOptionDefinition> annotations,
            int tileSize,
            string? selectedAnnotation = null,
            Action? onChangedStateChanged = null,
            ImageCheckScope? selectedScope = null,
            Func<ImageCheckScope>? defaultScopeProvider = null)
        {
            Record = record;
            TileSize = tileSize;
            _onChangedStateChanged = onChangedStateChanged;
            _defaultScopeProvider = defaultScopeProvider;
            // An explicit scope overrides the raft's stored scope; IsScopeChanged still compares
            // against the raft's stored value.
            _scope = selectedScope ?? record.Raft.Scope;
            // A blank or missing selection falls back to the record's original annotation.
            string annotation = string.IsNullOrWhiteSpace(selectedAnnotation) ? record.OriginalAnnotation : selectedAnnotation!;
            _annotations = new List<string>();
            _options = Array.Empty<AnnotationOptionViewModel>();
            // SetOptions appends the chosen label when no definition matches it, so the lookup
            // below can find it.
            SetOptions(annotations, annotation);

            // Both sides are trimmed and compared without case; if nothing matches, Math.Max falls
            // back to the first option.
            _annotationIndex = Math.Max(0, _annotations.ToList().FindIndex(a =>
                string.Equals(a?.Trim(), annotation?.Trim(), StringComparison.OrdinalIgnoreCase)));
            _annotation = _annotations[_annotationIndex];
            _effectiveAnnotation = EffectiveAnnotationFromLabel(_annotation);
            // The in-memory preview buffer is preferred; otherwise the PNG bytes are decoded, and
            // CreateBitmap returns null for null or empty bytes.
            Image = record.PreviewBuffer != null
                ? ImageBufferWriteableBitmapAdapter.ToWriteableBitmap(record.PreviewBuffer)!
                : CreateBitmap(record.PreviewPng);
            ToggleExportSelectionCommand = new RelayCommand(ToggleExportSelection);
        }

        public static AnnotationCheckTileViewModel Header(string text, int tileSize) =>
            new(text, tileSize);

        public AnnotationCheckRecord? Record { get; }
        public bool IsHeader { get; }
        public Bitmap Image { get; }
        public double TileSize { get; }
        public RelayCommand ToggleExportSelectionCommand { get; }

        public IReadOnlyList<AnnotationOptionViewModel> Options => _options;

        public bool IsSelectedForExport
        {
            get => _isSelectedForExport;
            set
            {
                // SetProperty returns false for an unchanged value, so re-setting the same value
                // raises nothing and skips the callback.
                if (SetProperty(ref _isSelectedForExport, value))
                {
                    OnPropertyChanged(nameof(MarkerBrush));
                    OnPropertyChanged(nameof(BorderThickness));
                    _onChangedStateChanged?.Invoke();
                }
            }
        }

        /// <summary>Current annotation label shown/edited in the card.</summary>
        public string Annotation
        {
            get => _annotation;
            // Only SelectAnnotation assigns this. EffectiveAnnotation is raised only when the
            // resolved text differs without regard to case. For example, switching from "Original"
            // to the record's own label leaves it unchanged, but Caption and the other dependents
            // are still refreshed.
            private set
            {
                if (SetProperty(ref _annotation, value))
                {
                    string effective = EffectiveAnnotationFromLabel(value);
                    if (!string.Equals(_effectiveAnnotation, effective, StringComparison.OrdinalIgnoreCase))
                    {
                        _effectiveAnnotation = effective;
                        OnPropertyChanged(nameof(EffectiveAnnotation));
                    }
                    OnPropertyChanged(nameof(Caption));
                    OnPropertyChanged(nameof(IsAnnotationChanged));
                    OnPropertyChanged(nameof(IsChanged));
                    OnPropertyChanged(nameof(AnnotationDisplay));
                    OnPropertyChanged(nameof(AnnotationBrush));
                    OnPropertyChanged(nameof(MarkerBrush));
                    OnPropertyChanged(nameof(BorderThickness));
                    _onChangedStateChanged?.Invoke();
                }
            }
        }

        /// <summary>The annotation value that export commands should use.</summary>
        public string EffectiveAnnotation => _effectiveAnnotation;

        /// <summary>
        /// Compares effective forms, so selecting "Original" or the record's own label both count
        /// as unchanged.
        /// </summary>
        public bool IsAnnotationChanged =>
            Record is not null &&
            !string.Equals(EffectiveAnnotation, EffectiveAnnotationFromLabel(Record.OriginalAnnotation), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Header tiles never report a scope change.
        /// </summary>
        public bool IsScopeChanged =>
            Record is not null && Scope != Record.Raft.Scope;

        public bool IsChanged => IsAnnotationChanged || IsScopeChanged;

        public ImageCheckScope Scope
        {
            get => _scope;
            private set
            {
                // The early return keeps notifications and the owner callback from firing when the
                // scope is unchanged.
                if (!SetProperty(ref _scope, value)) return;
                OnPropertyChanged(nameof(EffectiveScope));
                OnPropertyChanged(nameof(ScopeDisplay));
                OnPropertyChanged(nameof(ContextMenuScopeHeader));
                OnPropertyChanged(nameof(IsScopeChanged));
                OnPropertyChanged(nameof(IsChanged));
                OnPropertyChanged(nameof(ToolTip));
                OnPropertyChanged(nameof(MarkerBrush));
                OnPropertyChanged(nameof(AnnotationBrush));
                _onChangedStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Header tiles report Auto. Otherwise the scope is inferred from the object and raft
        /// IDs.
        /// </summary>
        public ImageCheckScope AutomaticScope =>
            Record is null ? ImageCheckScope.Auto
                : ImageCheckScopeResolver.Infer(Record.Raft.ObjectID, Record.Raft.RaftID);

        /// <summary>
        /// The resolver turns Auto into a concrete scope from the object and raft IDs; an explicit
        /// scope is passed through to it as well.
        /// </summary>
        public ImageCheckScope EffectiveScope =>
            Record is null ? ImageCheckScope.Auto
                : ImageCheckScopeResolver.Resolve(Scope, Record.Raft.ObjectID, Record.Raft.RaftID);

        /// <summary>
        /// When Auto is selected, the resolved scope is shown after an arrow, so the user sees both
        /// the choice and its result.
        /// </summary>
        public string ScopeDisplay =>
            Scope == ImageCheckScope.Auto
                ? $"Auto → {EffectiveScope}"
                : EffectiveScope.ToString();

        public string ContextMenuScopeHeader => "Scope: " + ScopeDisplay;

        public bool IsPicked => Record?.IsPicked ?? false;

        /// <summary>
        /// True only for records with a blank ObjectID that the service treats as manual and that
        /// carry a saved click position.
        /// </summary>
        public bool HasSavedManualClickPosition =>
            Record is not null &&
            string.IsNullOrWhiteSpace(Record.Raft.ObjectID) &&
            AnnotationCheckService.IsManualAnnotation(Record.Raft) &&
            AnnotationCheckService.HasSavedClickPosition(Record.Raft);

        public bool IsClickMarkerVisible => _showClickMarker && HasSavedManualClickPosition;

        internal void SetClickMarkerVisibility(bool show)
        {
            if (_showClickMarker == show) return;
            _showClickMarker = show;
            OnPropertyChanged(nameof(IsClickMarkerVisible));
        }

        /// <summary>
        /// Short title for what this tile is: the well + FOV, plus
        /// picked/score flags.
        /// </summary>
        public string Caption =>
            Record is not null ? BuildCaption(Record) : HeaderText;

        /// <summary>
        /// A changed annotation is shown with a "-&gt; " prefix in front of the effective label,
        /// marking it as a pending relabel.
        /// </summary>
        public string AnnotationDisplay =>
            Record is not null
                ? (IsAnnotationChanged ? "-> " + EffectiveAnnotation : EffectiveAnnotation)
                : HeaderText;

        public string ToolTip =>
            Record is not null ? BuildToolTip(Record) + Environment.NewLine + "Scope: " + ScopeDisplay : HeaderText;

        public string ContextMenuRaftHeader =>
            Record is not null
                ? (string.IsNullOrWhiteSpace(Record.Raft.RaftID) ? "Raft: (no ID)" : "Raft: " + Record.Raft.RaftID)
                : HeaderText;

        /// <summary>
        /// Compares effective forms, so the "Original" option is marked current whenever the
        /// record's own label is selected, and the reverse also holds.
        /// </summary>
        public bool IsCurrentOption(AnnotationOptionViewModel option) =>
            option is not null &&
            string.Equals(EffectiveAnnotationFromLabel(option.Label), EffectiveAnnotation, StringComparison.OrdinalIgnoreCase);

        public bool IsCurrentScope(ImageCheckScope scope) => Scope == scope;

        /// <summary>
        /// Header tiles accept any scope; record tiles ask the resolver using the raft's IDs, well
        /// and FOV.
        /// </summary>
        public bool CanUseScope(ImageCheckScope scope) =>
            Record is null ||
            ImageCheckScopeResolver.CanUse(
                    scope, Record.Raft.ObjectID, Record.Raft.RaftID,
                    Record.Raft.WellLabel, Record.Raft.FOV);

        public bool SelectScope(ImageCheckScope scope)
        {
            // A rejected scope leaves the current scope untouched and reports false.
            if (!CanUseScope(scope)) return false;
            Scope = scope;
            return true;
        }

        /// <summary>
        /// Priority order is picked (red), then selected for export (blue), then changed (orange);
        /// otherwise transparent.
        /// </summary>
        public IBrush MarkerBrush =>
            IsPicked ? Brushes.Red : IsSelectedForExport ? Brushes.DeepSkyBlue : IsChanged ? Brushes.Orange : Brushes.Transparent;
        public IBrush AnnotationBrush =>
            IsChanged ? Brushes.Orange : Brushes.LightGray;
        public Thickness BorderThickness => new(3);
        private void ToggleExportSelection() => IsSelectedForExport = !IsSelectedForExport;

        /// <summary>
        /// Out-of-range indexes are ignored. The default scope is applied after the label and is
        /// silently skipped when CanUseScope rejects it, so one selection can raise two rounds of
        /// notifications and callbacks.
        /// </summary>
        private void SelectAnnotation(int index)
        {
            if (index < 0 || index >= _annotations.Count) return;
            _annotationIndex = index;
            Annotation = _annotations[_annotationIndex];
            if (_defaultScopeProvider is not null)
                SelectScope(_defaultScopeProvider());
        }

        public bool SelectAnnotation(string label)
        {
            // Exact match ignoring case but without trimming, unlike the constructor's lookup.
            int index = _annotations.FindIndex(annotation => string.Equals(annotation, label, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return false;
            SelectAnnotation(index);
            return true;
        }

        public bool SelectShortcut(char shortcut)
        {
            // Shortcuts match without regard to case, options without a shortcut compare as '\0',
            // and the first match wins.
            AnnotationOptionViewModel? option = Options.FirstOrDefault(candidate =>
                char.ToUpperInvariant(candidate.Shortcut ?? '\0') == char.ToUpperInvariant(shortcut));
            // Returns false when no option matches or its command refuses to run.
            if (option is null || !option.SelectCommand.CanExecute(null)) return false;
            option.SelectCommand.Execute(null);
            return true;
        }

        /// <summary>
        /// Rebuilds the options while keeping the current effective annotation, which is appended
        /// as an option if the new list lacks it; only Options is re-announced.
        /// </summary>
        public void SetOptions(IReadOnlyList<AnnotationOptionDefinition> annotations)
        {
            SetOptions(annotations, EffectiveAnnotation);
            OnPropertyChanged(nameof(Options));
        }

        /// <summary>
        /// Each option's command captures its index into the _annotations list built here, so both
        /// are replaced together to keep indexes aligned.
        /// </summary>
        private void SetOptions(IReadOnlyList<AnnotationOptionDefinition>? annotations, string? annotationToPreserve)
        {
            List<AnnotationOptionDefinition> definitions = annotations?.ToList() ?? new List<AnnotationOptionDefinition>();
            // An empty or null list still yields one "Original" option with shortcut '0'.
            if (definitions.Count == 0)
                definitions.Add(new AnnotationOptionDefinition("Original", 0, false, '0'));
            string preserved = !string.IsNullOrWhiteSpace(annotationToPreserve)
                ? annotationToPreserve.Trim()
                : Record?.OriginalAnnotation ?? "Original";
            // A missing preserved label is appended with usage count 1 and no shortcut, so the
            // current label stays selectable.
            if (!definitions.Any(option => string.Equals(option.Label, preserved, StringComparison.OrdinalIgnoreCase)))
                definitions.Add(new AnnotationOptionDefinition(preserved, 1, false, null));

            _annotations = definitions.Select(option => option.Label).ToList();
            _options = definitions
                .Select((option, index) => new AnnotationOptionViewModel(
                    option.Label,
                    option.UsageCount,
                    option.IsCommon,
                    option.Shortcut,
                    new RelayCommand(() => SelectAnnotation(index))))
                .ToArray();
            // The stored index follows the preserved label, or falls back to 0 if no label matches
            // it.
            _annotationIndex = Math.Max(0, _annotations.FindIndex(annotation =>
                string.Equals(annotation, preserved, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Prefers the option equal to the record's original annotation, then the "Original"
        /// option, then the first option; going through SelectAnnotation may also apply the default
        /// scope.
        /// </summary>
        public void ResetAnnotation()
        {
            if (Record is null) return;
            int original = _annotations.ToList().FindIndex(a =>
                string.Equals(a, Record.OriginalAnnotation, StringComparison.OrdinalIgnoreCase));
            int generic = original >= 0 ? original : _annotations.ToList().FindIndex(a =>
                string.Equals(a, "Original", StringComparison.OrdinalIgnoreCase));
            if (generic < 0) generic = 0;
            SelectAnnotation(generic);
        }

        private string EffectiveAnnotationFromLabel(string? label)
        {
            // On a record tile, "Original" resolves to the record's trimmed original annotation,
            // or stays "Original" when that is blank. A blank label becomes "Original", other
            // labels are trimmed, and header tiles keep "Original" literally.
            string clean = string.IsNullOrWhiteSpace(label) ? "" : label.Trim();
            if (Record is not null && string.Equals(clean, "Original", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(Record.OriginalAnnotation)
                    ? "Original"
                    : Record.OriginalAnnotation.Trim();
            }

            return string.IsNullOrWhiteSpace(clean) ? "Original" : clean;
        }

        private static Bitmap? CreateBitmap(byte[]? bytes)
        {
            // Null or empty bytes give no bitmap instead of a decode failure.
            if (bytes is null || bytes.Length == 0) return null;
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }

        private static string BuildCaption(AnnotationCheckRecord record)
        {
            // A NaN score is omitted; otherwise it is rounded to three decimals without trailing
            // zeros, so well B03, FOV 4, picked, score 0.91234 gives "B03 FOV 4 PICKED P0.912".
            string score = float.IsNaN(record.Raft.Score)
                ? ""
                : " P" + record.Raft.Score.ToString("0.###", CultureInfo.InvariantCulture);
            string picked = record.IsPicked ? " PICKED" : "";
            return $"{record.Raft.WellLabel} FOV {record.Raft.FOV}{picked}{score}";
        }

        private static string BuildToolTip(AnnotationCheckRecord record)
        {
            List<string> lines = new()
            {
                $"{record.Raft.PlateID}.{record.Raft.WellLabel} FOV {record.Raft.FOV}",
                "Object: " + record.Raft.RaftID,
                "Original: " + record.OriginalAnnotation,
                "Model: " + record.ModelName
            };
            if (record.IsPicked)
                lines.Add("Picked: yes");
            if (!float.IsNaN(record.Raft.Score))
                lines.Add("Probability: " + record.Raft.Score.ToString("0.###", CultureInfo.InvariantCulture));
            // The click line appears only when both fractions are finite and within 0..1, shown as
            // percentages, so 0.25 and 0.5 give "Click: 25.0%, 50.0%".
            if (float.IsFinite(record.Raft.PixelX_Fraction) &&
                float.IsFinite(record.Raft.PixelY_Fraction) &&
                record.Raft.PixelX_Fraction >= 0f && record.Raft.PixelX_Fraction <= 1f &&
                record.Raft.PixelY_Fraction >= 0f && record.Raft.PixelY_Fraction <= 1f)
            {
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "Click: {0:0.0}%, {1:0.0}%",
                    record.Raft.PixelX_Fraction * 100f,
                    record.Raft.PixelY_Fraction * 100f));
            }
            lines.AddRange(FormatAnnotationNote(record.Note));
            lines.Add(record.Status);
            // Blank lines are dropped here, so an empty status or note adds nothing.
            return string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        }

        /// <summary>
        /// Handles two note formats. A note with '=' but no '|' is split into trimmed lines. Any
        /// other note is split on '|' into label=value entries. Source and Crop entries are
        /// skipped, and Probabilities values are split on ';' into indented lines, so
        /// "Class=A|Probabilities=A 0.9;B 0.1" yields "Class: A", "Probabilities:", "  A 0.9" and "
        /// B 0.1".
        /// </summary>
        private static IEnumerable<string> FormatAnnotationNote(string? note)
        {
            if (string.IsNullOrWhiteSpace(note)) yield break;
            string clean = note.Trim();
            if (!clean.Contains('|') && clean.Contains('='))
            {
                foreach (string raw in clean.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    yield return raw.Trim();
                yield break;
            }

            foreach (string raw in clean.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // An entry with no '=' or a leading '=' has an empty label and is returned as its
                // value alone.
                int idx = raw.IndexOf('=');
                string label = idx > 0 ? raw[..idx].Trim() : "";
                string value = idx > 0 ? raw[(idx + 1)..].Trim() : raw.Trim();
                if (string.Equals(label, "Source", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(label, "Crop", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(label, "Probabilities", StringComparison.OrdinalIgnoreCase))
                {
                    yield return "Probabilities:";
                    foreach (string probability in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        yield return "  " + probability;
                    continue;
                }

                yield return string.IsNullOrWhiteSpace(label) ? value : $"{label}: {value}";
            }
        }
    }

    /// <summary>
    /// Holds the tiles shown under one group header; the observable collection lets the view follow
    /// tiles as they are added or removed.
    /// </summary>
    public sealed class AnnotationCheckGroupViewModel
    {
        public AnnotationCheckGroupViewModel(string header)
        {
            Header = header;
            Tiles = new System.Collections.ObjectModel.ObservableCollection<AnnotationCheckTileViewModel>();
        }

        public string Header { get; }
        public System.Collections.ObjectModel.ObservableCollection<AnnotationCheckTileViewModel> Tiles { get; }
    }

    /// <summary>
    /// A null Shortcut means the option has no keyboard key; UsageCount and IsCommon are only
    /// carried through to the option view-model here.
    /// </summary>
    public sealed record AnnotationOptionDefinition(
        string Label,
        int UsageCount,
        bool IsCommon,
        char? Shortcut)
    {
        /// <summary>
        /// Indexes 0–9 map to digits and 10–35 to letters, so index 10 gives 'A' and index 35 gives
        /// 'Z'; negative or larger indexes get no shortcut.
        /// </summary>
        public static char? ShortcutForIndex(int index) =>
            index switch
            {
                >= 0 and <= 9 => (char)('0' + index),
                >= 10 and < 36 => (char)('A' + index - 10),
                _ => null
            };
    }
}
