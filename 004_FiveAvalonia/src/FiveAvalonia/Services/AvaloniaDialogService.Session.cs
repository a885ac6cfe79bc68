using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    /// <summary>
    /// The state of one field editor (ShowFieldEditorAsync): its arguments, the value readers and
    /// writers by field label, and the controls its editors and handlers share.
    /// </summary>
    private sealed partial class DialogSession
    {
        public AvaloniaDialogService service = null!;
        public string title = "";
        public IReadOnlyList<(string Field, string Value)> fields = [];
        public Action<IReadOnlyDictionary<string, string>?>? onPreview;
        public Action<IReadOnlyDictionary<string, string>>? onSave;
        public Func<Task<IReadOnlyDictionary<string, string>?>>? onLoad;
        public IReadOnlyDictionary<string, IReadOnlyList<string>>? choices;
        public Action<IReadOnlyDictionary<string, string>, Action<string, string>>? onChanged;
        public Func<IReadOnlyDictionary<string, string>, string?>? onValidate;
        public Func<IReadOnlyDictionary<string, string>, string?>? onWarning;
        public Func<IReadOnlyDictionary<string, string>, IReadOnlyCollection<string>>? computeHiddenFields;
        public IReadOnlyDictionary<string, string>? fieldToolTips;
        public Action<IReadOnlyDictionary<string, string>?>? onCellMaskPreview;
        public Func<Task<IReadOnlyDictionary<string, string>?>>? onLoadModel;
        public Action<IReadOnlyDictionary<string, string>, int>? onSpotMaskPreview;
        public Action<bool>? onShowRejectedChanged;

        public TaskCompletionSource<IReadOnlyDictionary<string, string>?> tcs = new();
        public Dictionary<string, Func<string>> readers = new(StringComparer.Ordinal);
        public Dictionary<string, Action<string>> writers = new(StringComparer.Ordinal);
        public Action<IReadOnlyDictionary<string, string>>? refreshSegmentationThresholdEditors;
        public bool suppressChangeNotifications;
        public CheckBox? autoPreviewToggle;
        public CheckBox? showRejectedToggle;
        public Slider? transparencySlider;
        public DispatcherTimer? autoPreviewTimer;
        public TextBlock? previewFreshness;
        public bool previewHasRun;
        public TextBlock validationError = null!;
        public TextBlock warningNotice = null!;
        public List<Action> contextualRefreshers = [];
        public List<Func<string?>> internalValidators = [];
        public List<Func<string?>> internalWarnings = [];
        public Grid fieldsGrid = null!;
        public HashSet<string> advanced = new(StringComparer.Ordinal);
        public HashSet<string> pinnedBottom = new(StringComparer.Ordinal);
        public HashSet<string>? lastHidden;
        public CheckBox? advancedToggle;
        public List<(string Field, bool Visible, Control Control)> built = [];
        public Window dialog = null!;
        public Border dialogChrome = null!;

        /// <summary>The current values, read through the readers (the parameters a preview gets).</summary>
        internal IReadOnlyDictionary<string, string> GetParams() => ReadValues();

        /// <summary>One field's current value: its reader when it has one, else its given value.</summary>
        internal string GetParam(string label)
            => readers.TryGetValue(label, out var reader) ? reader() : GetFieldValue(label);

        /// <summary>A spot-mask preview runs only on values that pass validation.</summary>
        internal bool CanPreviewSpotMask(IReadOnlyDictionary<string, string> parameters) => Validate(parameters);

        /// <summary>Runs the preview on the current values when they are valid.</summary>
        internal void TryPreview() => OnPreviewClick(null!, null!);

        /// <summary>
        /// Shows whether the preview follows the values: not run yet, out of date, or updating
        /// (auto preview on).
        /// </summary>
        internal void ApplyPreviewFreshness()
        {
            if (previewFreshness is null)
                return;
            previewFreshness.Text = autoPreviewToggle?.IsChecked == true
                ? "Preview updating..."
                : previewHasRun
                    ? "Preview out of date - click Preview"
                    : "Preview not run - click Preview";
            previewFreshness.Foreground = Brushes.Gold;
        }

        /// <summary>
        /// Runs after every edit (unless values are being written by the form itself): refreshes
        /// contextual text and the visible fields, marks the preview out of date and restarts the
        /// auto-preview wait, lets onChanged write dependent values, then validates.
        /// </summary>
        internal void DynamicValidationChanged()
        {
            if (suppressChangeNotifications)
                return;
            foreach (var refresh in contextualRefreshers.ToArray())
                refresh();
            RefreshVisibleFields();
            ApplyPreviewFreshness();
            if (autoPreviewToggle?.IsChecked == true && onPreview is not null && autoPreviewTimer is not null)
            {
                autoPreviewTimer.Stop();
                autoPreviewTimer.Start();
            }
            if (onChanged is not null && readers.Count > 0)
            {
                var dependent = new DependentValueWriter { session = this };
                onChanged(ReadValues(), dependent.Write);
                if (dependent.wroteDependentValue)
                {
                    foreach (var refresh in contextualRefreshers.ToArray())
                        refresh();
                    RefreshVisibleFields();
                }
            }
            Validate(ReadValues());
        }
    }
}
