/*
 * Builds the Avalonia editor controls for a dialog session's labeled fields and lays them out in a
 * two-column grid. BuildFieldControl picks one kind of control per label and BuildAdjustmentEditor
 * builds a composite row; each registers reader and writer delegates under its label or keys, and
 * most control changes call DynamicValidationChanged. ReadValues calls every registered reader to
 * take a snapshot keyed by label. RefreshVisibleFields uses that snapshot, computeHiddenFields and
 * the advanced toggle to decide which built fields to hide, then rebuilds fieldsGrid. A field's
 * value only appears in ReadValues after its builder has registered a reader, and a later
 * registration under the same key replaces the earlier one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace FiveAvalonia.Services;

/// <summary>
/// Avalonia dialog service implementation.
/// </summary>
public sealed partial class AvaloniaDialogService : IDialogService
{
    private sealed partial class DialogSession
    {
        /// <summary>
        /// Returns the value of the first entry in fields whose label matches exactly (ordinal,
        /// case-sensitive); a null value or no match yields the fallback, so GetFieldValue("Units",
        /// "px") returns "px" when no "Units" entry exists.
        /// </summary>
        internal string GetFieldValue(string label, string fallback = "")
        {
            foreach (var (Label, Value) in fields)
            {
                if (Label.Equals(label, StringComparison.Ordinal))
                {
                    return Value ?? fallback;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Builds one row of label, operation combo, amount box and units combo, and registers two
        /// keys: offsetKey holds an encoded offset such as "3pe" or "3pi", and unitsKey holds "px",
        /// "um" or "%".
        /// </summary>
        internal Control BuildAdjustmentEditor(string region, string offsetKey, string unitsKey, string fallback)
        {
            // Child names are prefixed with the region, so a region of "Nucleus" yields
            // "NucleusOperation", "NucleusAmount" and "NucleusUnits"; the four fixed column widths
            // keep rows for different regions aligned.
            var adjustment = new Grid
            {
                Name = $"{region}Adjustment",
                ColumnDefinitions = new ColumnDefinitions("84,110,80,100"),
                ColumnSpacing = 8
            };
            var label = new TextBlock
            {
                Text = region,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            var operation = new ComboBox
            {
                Name = $"{region}Operation",
                ItemsSource = new[] { "Off", "Expand", "Contract" },
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 28,
                FontSize = 12
            };
            var amount = new TextBox
            {
                Name = $"{region}Amount",
                MinWidth = 0,
                MinHeight = 28,
                FontSize = 12,
                Padding = new Thickness(5, 2)
            };
            var units = new ComboBox
            {
                Name = $"{region}Units",
                ItemsSource = new[] { "Pixels", "µm", "%" },
                MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 28,
                FontSize = 12
            };

            // Keeps the amount box consistent with the chosen operation: Expand and Contract show
            // a suggested amount as a watermark, and any other selection clears the text so an old
            // amount is not kept.
            void Sync()
            {
                var selectedOperation = operation.SelectedItem?.ToString();
                amount.IsEnabled = !string.Equals(selectedOperation, "Off", StringComparison.Ordinal);
                if (string.Equals(selectedOperation, "Expand", StringComparison.Ordinal))
                {
                    amount.Watermark = "100";
                }
                else if (string.Equals(selectedOperation, "Contract", StringComparison.Ordinal))
                {
                    amount.Watermark = "6";
                }
                else
                {
                    amount.Text = "";
                    amount.Watermark = null;
                }
            }

            // Loads an encoded offset into the controls. A string that NucleusAdjustment.TryParse
            // rejects resets to Off with no amount, and a parsed operation of None also shows Off
            // with an empty amount.
            void WriteOffset(string value)
            {
                if (!FiveCore.Models.NucleusAdjustment.TryParse(value, out var parsedAdjustment))
                {
                    operation.SelectedItem = "Off";
                    amount.Text = "";
                }
                else
                {
                    operation.SelectedItem = parsedAdjustment.Operation switch
                    {
                        FiveCore.Models.NucleusAdjustmentOperation.Expand => "Expand",
                        FiveCore.Models.NucleusAdjustmentOperation.Contract => "Contract",
                        _ => "Off"
                    };
                    // The invariant culture always writes the decimal point as '.', whatever the
                    // user's locale.
                    amount.Text = parsedAdjustment.Operation == FiveCore.Models.NucleusAdjustmentOperation.None
                        ? ""
                        : parsedAdjustment.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // Sync runs directly because this writer is also called during construction,
                // before the SelectionChanged handler that would otherwise run Sync is attached.
                Sync();
            }

            void WriteUnits(string value)
            {
                // Normalization lets spellings that NormalizeUnits maps to "um" or "%" select the
                // matching item; any other result shows Pixels.
                var unit = DORNEVIA.Seg.SegmentationMaskAdjustments.NormalizeUnits(value);
                units.SelectedItem = unit == "um" ? "µm" : unit == "%" ? "%" : "Pixels";
            }

            // Encodes the selection back to the offset form: Expand with amount "2.5" gives
            // "2.5pe", Contract with "6" gives "6pi", and Off or no selection gives "".
            string ReadOffset() => operation.SelectedItem?.ToString() switch
            {
                "Expand" => $"{amount.Text}pe",
                "Contract" => $"{amount.Text}pi",
                _ => ""
            };

            // Maps the displayed unit back to its stored key; "Pixels" and no selection both read
            // as "px".
            string ReadUnits() => units.SelectedItem?.ToString() switch
            {
                "µm" => "um",
                "%" => "%",
                _ => "px"
            };

            // Initial load reads the offset with the caller's fallback and the units with "px" as
            // the default, then syncs the amount box once both combos are set.
            WriteOffset(GetFieldValue(offsetKey, fallback));
            WriteUnits(GetFieldValue(unitsKey, "px"));
            Sync();

            // Changing the operation only updates the amount box through Sync; edits to the amount
            // text or units also raise DynamicValidationChanged.
            operation.SelectionChanged += (_, _) => Sync();
            amount.TextChanged += (_, _) => DynamicValidationChanged();
            units.SelectionChanged += (_, _) => DynamicValidationChanged();
            // The region label keeps the default column 0.
            Grid.SetColumn(operation, 1);
            Grid.SetColumn(amount, 2);
            Grid.SetColumn(units, 3);
            adjustment.Children.Add(label);
            adjustment.Children.Add(operation);
            adjustment.Children.Add(amount);
            adjustment.Children.Add(units);
            // The row tooltip depends on the region: "Nucleus" gets the nucleus description, and
            // any other region gets the collar description.
            ToolTip.SetTip(
                adjustment,
                region == "Nucleus"
                    ? "Off keeps the detected nucleus. Expand grows its measurement mask; Contract shrinks it. Adjustments follow detection and size filtering. Contraction keeps the deepest nonempty core."
                    : "Expand creates an outer collar. Contract moves an inner rim into the collar and leaves a smaller primary region. Off disables the collar. Applied after the nucleus adjustment.");
            ToolTip.SetTip(
                units,
                "Pixels use the segmentation grid at the selected bin factor. µm uses image calibration. % uses this nucleus's equivalent radius (sqrt(area / pi)), not its area. Amounts round to grid pixels.");
            // Registering under both keys lets ReadValues and external writers treat this
            // composite row as two independent fields.
            readers[offsetKey] = ReadOffset;
            writers[offsetKey] = WriteOffset;
            readers[unitsKey] = ReadUnits;
            writers[unitsKey] = WriteUnits;
            return adjustment;
        }

        /// <summary>
        /// Chooses a control by label in a fixed order, and the first branch that matches returns.
        /// That order is channel list, segmentation channel row, "(y)" checkbox, non-empty choice
        /// list, the named numeric fields, and finally a text box with an optional picker button.
        /// </summary>
        internal Control BuildFieldControl(string label, string value)
        {
            var panel = new StackPanel { Spacing = 1 };
            var fieldToolTip = GetFieldToolTip(label, fieldToolTips);

            if (IsChannelListField(label))
            {
                // A channel list with no choices entry still gets a multi-select control, backed
                // by an empty option list.
                var channelChoices = choices is not null && choices.TryGetValue(label, out var channelOptions)
                    ? channelOptions
                    : Array.Empty<string>();
                return BuildBoundedMultiSelectFieldControl(label, value, channelChoices);
            }

            if (label.Equals("Segmentation_Wavelength", StringComparison.Ordinal))
            {
                return BuildSegmentationChannelRow(label, value);
            }

            // The "(y)" suffix is matched case-insensitively; the checkbox reads back as "y" when
            // checked and "" otherwise, and IsYesFieldValue decides the checked state on write.
            if (label.EndsWith("(y)", StringComparison.OrdinalIgnoreCase))
            {
                var checkbox = new CheckBox
                {
                    Content = label,
                    IsChecked = IsYesFieldValue(value),
                    Foreground = Brushes.WhiteSmoke,
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                ApplyFieldToolTip(checkbox, fieldToolTip);
                readers[label] = () => checkbox.IsChecked == true ? "y" : "";
                writers[label] = nextValue => checkbox.IsChecked = IsYesFieldValue(nextValue);
                checkbox.IsCheckedChanged += (_, _) => DynamicValidationChanged();
                return checkbox;
            }

            // Only a non-empty option list produces a combo; a label mapped to an empty list falls
            // through to the later branches.
            if (choices is not null && choices.TryGetValue(label, out var options) && options.Count > 0)
            {
                var isSegmentationAlgorithmField = label.Equals("Segmentation Algorithm", StringComparison.Ordinal);
                var isNuclearSplittingField = label.Equals("Nuclear Splitting Algorithm", StringComparison.Ordinal);
                // The two algorithm selectors lay out caption and combo side by side with short
                // captions; other choice fields stack the full label above the combo.
                var isSelectorField = isSegmentationAlgorithmField || isNuclearSplittingField;
                if (isSelectorField)
                {
                    panel.Orientation = Orientation.Horizontal;
                    panel.Spacing = 6;
                    panel.VerticalAlignment = VerticalAlignment.Center;
                }

                var captionText = isSegmentationAlgorithmField
                    ? "Algorithm"
                    : isNuclearSplittingField
                        ? "Splitting"
                        : label;

                var caption = new TextBlock
                {
                    Text = captionText,
                    FontSize = isSelectorField ? 12 : 11,
                    Foreground = Brushes.WhiteSmoke,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ApplyFieldToolTip(caption, fieldToolTip);

                // Blank options are dropped and duplicates removed ignoring case, with the first
                // spelling kept. For options ["Otsu", "otsu", ""] and value "Custom", the list
                // becomes ["Otsu"], and the next step turns it into ["Custom", "Otsu"].
                var comboOptions = options
                    .Where(option => !string.IsNullOrWhiteSpace(option))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A current value missing from the options is inserted at the front, so opening
                // the dialog does not silently replace a stored value.
                if (!String.IsNullOrWhiteSpace(value) &&
                    !comboOptions.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    comboOptions.Insert(0, value);
                }

                // Selection matches ignoring case and otherwise falls back to the first option, so
                // a blank value reads back as the first option rather than "".
                var combo = new ComboBox
                {
                    ItemsSource = comboOptions,
                    SelectedItem = comboOptions.FirstOrDefault(option =>
                                           string.Equals(option, value, StringComparison.OrdinalIgnoreCase)) ??
                                   comboOptions.FirstOrDefault(),
                    MinHeight = 25,
                    FontSize = 12,
                    MinWidth = isNuclearSplittingField ? 180 : isSegmentationAlgorithmField ? 150 : 0
                };
                ApplyFieldToolTip(combo, fieldToolTip);

                readers[label] = () => combo.SelectedItem?.ToString() ?? "";
                // Null is treated as "". An unknown value is added, and ItemsSource is reset to
                // null and back because a List<T> raises no collection-change notification the
                // combo could observe.
                writers[label] = nextValue =>
                {
                    var text = nextValue ?? "";
                    if (!String.IsNullOrWhiteSpace(text) &&
                        !comboOptions.Contains(text, StringComparer.OrdinalIgnoreCase))
                    {
                        comboOptions.Insert(0, text);
                        combo.ItemsSource = null;
                        combo.ItemsSource = comboOptions;
                    }

                    combo.SelectedItem =
                        comboOptions.FirstOrDefault(option =>
                            string.Equals(option, text, StringComparison.OrdinalIgnoreCase)) ??
                        comboOptions.FirstOrDefault();
                };

                combo.SelectionChanged += (_, _) => DynamicValidationChanged();
                panel.Children.Add(caption);
                panel.Children.Add(combo);
                return panel;
            }

            // Numeric fields get a clamped NumericUpDown. A stored value may carry the "__auto__:"
            // prefix, which marks automatic mode while keeping the number.
            var isMinAboveField = label.Equals("Nuclear MinAbove", StringComparison.Ordinal) ||
                                  label.Equals("Minimum Foreground Above Background", StringComparison.Ordinal) ||
                                  label.Equals("BGMinAbove(y)", StringComparison.Ordinal);
            if (isMinAboveField ||
                label.Equals("Dense Nuclei Background Correction (%)", StringComparison.Ordinal) ||
                label.Equals("Dense Nuclei Edge Delta", StringComparison.Ordinal) ||
                label.Equals("Dense Nuclei Core Delta", StringComparison.Ordinal))
            {
                // "__auto__:12.5" sets automatic and parses 12.5 with invariant culture;
                // unparsable or empty text leaves numeric at 0, which the clamp below raises to
                // the field's minimum.
                var numericValue = value?.Trim() ?? "";
                var automatic = numericValue.StartsWith("__auto__:", StringComparison.Ordinal);
                _ = decimal.TryParse(
                    automatic ? numericValue["__auto__:".Length..] : numericValue,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var numeric);
                var caption = new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    Foreground = Brushes.WhiteSmoke
                };
                var isFullPercentField = label.Equals(
                    "Dense Nuclei Background Correction (%)",
                    StringComparison.Ordinal);
                var isFractionalField = isMinAboveField;
                // Ranges by field: the MinAbove fields run from 4 to 255 in steps of 0.1 with up
                // to two decimals, background correction (%) runs from 0 to 100, and the edge and
                // core deltas run from 1 to 255, both as whole numbers.
                var minimum = (decimal)(isFractionalField ? 4 : !isFullPercentField ? 1 : 0);
                var maximum = (decimal)(isFullPercentField ? 100 : 255);
                var numericCtrl = new NumericUpDown
                {
                    Minimum = minimum,
                    Maximum = maximum,
                    Increment = isFractionalField ? 0.1m : 1,
                    Value = Math.Clamp(numeric, minimum, maximum),
                    FormatString = isFractionalField ? "0.##" : "0",
                    MinHeight = 25,
                    FontSize = 12
                };
                ApplyFieldToolTip(caption, fieldToolTip);
                ApplyFieldToolTip(numericCtrl, fieldToolTip);
                CheckBox? automaticCheck = null;
                Control editor = caption;
                // Only whole-number fields get an Auto checkbox, placed to the right of the
                // caption in a two-column row; the fractional fields show the caption alone.
                if (!isFractionalField)
                {
                    automaticCheck = new CheckBox
                    {
                        Content = "Auto",
                        IsChecked = automatic,
                        FontSize = 11,
                        Foreground = Brushes.WhiteSmoke,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var row = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto")
                    };
                    Grid.SetColumn(caption, 0);
                    Grid.SetColumn(automaticCheck, 1);
                    row.Children.Add(caption);
                    row.Children.Add(automaticCheck);
                    editor = row;
                }
                // Set while a writer updates the controls, so a programmatic value change does not
                // clear the Auto checkbox that the same write may have just set.
                var isUpdatingInteger = false;
                readers[label] = () =>
                {
                    // A null value reads as the minimum; with Auto checked, a value of 12 reads as
                    // "__auto__:12", and a fractional 4.25 reads as "4.25".
                    var text = (numericCtrl.Value ?? minimum).ToString(
                        isFractionalField ? "0.##" : "0",
                        System.Globalization.CultureInfo.InvariantCulture);
                    return automaticCheck?.IsChecked == true ? "__auto__:" + text : text;
                };
                // The writer parses the same way as the initial load, so a missing or bad number
                // is clamped up to the minimum and Auto follows the prefix.
                writers[label] = nextValue =>
                {
                    var nextText = nextValue?.Trim() ?? "";
                    var nextAutomatic = nextText.StartsWith("__auto__:", StringComparison.Ordinal);
                    _ = decimal.TryParse(
                        nextAutomatic ? nextText["__auto__:".Length..] : nextText,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var nextNumberValue);
                    isUpdatingInteger = true;
                    if (automaticCheck is not null)
                    {
                        automaticCheck.IsChecked = nextAutomatic;
                    }
                    numericCtrl.Value = Math.Clamp(nextNumberValue, minimum, maximum);
                    isUpdatingInteger = false;
                };
                if (automaticCheck is not null)
                {
                    automaticCheck.IsCheckedChanged += (_, _) => DynamicValidationChanged();
                }
                // A user edit of the number while Auto is checked turns Auto off, since the value
                // is then chosen by hand; validation runs on every change, including programmatic
                // ones.
                numericCtrl.ValueChanged += (_, _) =>
                {
                    if (!isFractionalField && automaticCheck?.IsChecked == true && !isUpdatingInteger)
                    {
                        isUpdatingInteger = true;
                        automaticCheck.IsChecked = false;
                        isUpdatingInteger = false;
                    }
                    DynamicValidationChanged();
                };
                panel.Children.Add(editor);
                panel.Children.Add(numericCtrl);
                return panel;
            }

            // Any label not matched above becomes a text box, shown with either a caption or a
            // picker button depending on the label.
            var ctrl = new TextBox
            {
                Text = value ?? "",
                Padding = new Thickness(5, 2),
                FontSize = 12,
                MinHeight = 25
            };
            ApplyFieldToolTip(ctrl, fieldToolTip);
            // Only a watermark is set, so an empty Spot_BinFactor still reads back as "".
            if (String.Equals(label, "Spot_BinFactor", StringComparison.Ordinal))
            {
                ctrl.Watermark = "Same as SegDI_BinFactor";
            }
            // Diagnostic fields are checked first and become tall, wrapping, read-only boxes;
            // documentation fields get the same multi-line layout but stay editable.
            if (IsReadOnlyDiagnosticField(label))
            {
                ctrl.AcceptsReturn = true;
                ctrl.IsReadOnly = true;
                ctrl.TextWrapping = TextWrapping.Wrap;
                ctrl.MinHeight = 96;
                ctrl.FontSize = 13;
            }
            else if (IsMultiLineDocumentationTextField(label))
            {
                ctrl.AcceptsReturn = true;
                ctrl.TextWrapping = TextWrapping.Wrap;
                ctrl.MinHeight = 120;
                ctrl.FontSize = 13;
            }
            readers[label] = () => ctrl.Text ?? "";
            writers[label] = nextValue => ctrl.Text = nextValue ?? "";
            ctrl.TextChanged += (_, _) => DynamicValidationChanged();

            // Classification fields, model and metadata fields, and executable fields replace the
            // plain caption with a link-style button that fills the text box.
            var isClassificationField = label.StartsWith("Classification_", StringComparison.OrdinalIgnoreCase);
            var isSegmentationModelField = label.Equals("Segmentation Model", StringComparison.OrdinalIgnoreCase) ||
                                           label.Equals("Neural Net Model", StringComparison.OrdinalIgnoreCase);
            var isModelMetadataField = isSegmentationModelField ||
                                       label.Equals("Segmentation Model Metadata", StringComparison.OrdinalIgnoreCase) ||
                                       label.Equals("Neural Net Metadata", StringComparison.OrdinalIgnoreCase);
            if (isClassificationField || isModelMetadataField ||
                IsExecutableField(label))
            {
                var chooseBtn = new Button
                {
                    Content = label,
                    FontSize = 11,
                    Foreground = Brushes.DeepSkyBlue,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The model hint only appears when a model loader is supplied; executable fields
                // always get the folder hint, which overrides either earlier choice.
                var pickerHint = isSegmentationModelField && onLoadModel is not null
                    ? "Click to choose a segmentation model. Its metadata and model-specific settings will appear below."
                    : "Click to choose a file - selection populates the textbox below.";
                if (IsExecutableField(label))
                {
                    pickerHint = "Click to choose a folder; selection populates the textbox below.";
                }
                ToolTip.SetTip(chooseBtn, CombineToolTips(pickerHint, fieldToolTip));
                // Picker results only replace the text when at least one path comes back, and only
                // the first path is used. Choosing a segmentation model with a loader takes a
                // different path that snapshots the current state and can undo itself.
                chooseBtn.Click += async (_, _) =>
                {
                    if (IsExecutableField(label))
                    {
                        var paths = await PickFoldersAsync();
                        if (paths.Length > 0) ctrl.Text = paths[0];
                        return;
                    }

                    if (!isSegmentationModelField || onLoadModel is null)
                    {
                        var paths = await PickFilesAsync();
                        if (paths.Length > 0) ctrl.Text = paths[0];
                        return;
                    }

                    // The previous path and model gate state are captured before the loading
                    // status overwrites the text box, so a failed or cancelled load can restore
                    // both.
                    var previousModelPath = ctrl.Text?.Trim() ?? "";
                    var previousModelGate = FieldEditUtils.BuildModelGateState(fields);
                    ctrl.Text = FieldEditUtils.LoadingSegmentationModelMetadataStatus;
                    var metadataUpdate = await onLoadModel();
                    if (metadataUpdate is not null &&
                        IsSuccessfulSegmentationMetadataUpdate(readers, metadataUpdate))
                    {
                        // On success the update is written through the registered writers, and the
                        // threshold editors are refreshed from a fresh snapshot so they see the
                        // new model's values.
                        ApplySegmentationUpdate(readers, writers, metadataUpdate);
                        refreshSegmentationThresholdEditors?.Invoke(ReadValues());
                    }
                    else
                    {
                        RestoreSegmentationModelSelection(readers, writers, previousModelPath, previousModelGate);
                    }
                };
                panel.Children.Add(chooseBtn);
                panel.Children.Add(ctrl);
                return panel;
            }

            var cap = new TextBlock { Text = label, FontSize = 11, Foreground = Brushes.WhiteSmoke };
            ApplyFieldToolTip(cap, fieldToolTip);
            panel.Children.Add(cap);
            panel.Children.Add(ctrl);
            return panel;
        }

        internal void OnShowRejectedToggled(object? sender, RoutedEventArgs e)
        {
            // A null IsChecked state is reported as false.
            onShowRejectedChanged(showRejectedToggle.IsChecked == true);
        }

        internal void OnAdvancedToggled(object? sender, RoutedEventArgs e)
        {
            RefreshVisibleFields();
        }

        /// <summary>
        /// Re-evaluates which fields are visible and rebuilds the grid only when the hidden set has
        /// changed. Threshold editors are refreshed first, so the values read next reflect them.
        /// </summary>
        internal void RefreshVisibleFields()
        {
            refreshSegmentationThresholdEditors?.Invoke(ReadValues());

            var hidden = new HashSet<string>(StringComparer.Ordinal);
            if (computeHiddenFields is not null)
            {
                foreach (var label in computeHiddenFields(ReadValues()))
                {
                    hidden.Add(label);
                }
            }

            // Advanced fields are hidden when no advanced toggle exists or when it is not checked,
            // in addition to any labels computeHiddenFields returns.
            if (advancedToggle is null || advancedToggle.IsChecked != true)
            {
                foreach (var label in advanced)
                {
                    hidden.Add(label);
                }
            }

            // The first call always rebuilds because lastHidden starts unset; after that, an
            // unchanged hidden set leaves the current grid untouched.
            if (lastHidden is not null && lastHidden.SetEquals(hidden))
            {
                return;
            }

            lastHidden = hidden;

            fieldsGrid.Children.Clear();
            fieldsGrid.RowDefinitions.Clear();

            var visibleFields = built.Where(field => !hidden.Contains(field.Item1)).ToList();
            // Visible fields are grouped as ordinary, then advanced, then pinned-bottom, keeping
            // their built order within each group; pinned-bottom takes precedence over advanced.
            var orderedFields = visibleFields
                .Where(field => !advanced.Contains(field.Item1) && !pinnedBottom.Contains(field.Item1))
                .Concat(visibleFields.Where(field => advanced.Contains(field.Item1) && !pinnedBottom.Contains(field.Item1)))
                .Concat(visibleFields.Where(field => pinnedBottom.Contains(field.Item1)))
                .ToList();

            // Packs the fields into rows. A full-width field takes a row spanning both columns;
            // other fields pair up, but a full-width field in the second slot ends the row unused.
            // For example [A, B(full), C, D] gives row 0: A, row 1: B, row 2: C and D.
            var row = 0;
            var index = 0;
            while (index < orderedFields.Count)
            {
                var (_, fullWidth, control) = orderedFields[index];
                fieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                if (fullWidth)
                {
                    Grid.SetRow(control, row);
                    Grid.SetColumn(control, 0);
                    Grid.SetColumnSpan(control, 2);
                    fieldsGrid.Children.Add(control);
                    row++;
                    index++;
                }
                else
                {
                    for (var column = 0; column < 2 && index < orderedFields.Count; column++, index++)
                    {
                        var (_, cellFullWidth, cell) = orderedFields[index];
                        if (column > 0 && cellFullWidth)
                        {
                            // Breaking before the loop increment leaves index on the full-width
                            // field, so the outer loop places it on its own row next.
                            break;
                        }

                        Grid.SetRow(cell, row);
                        Grid.SetColumn(cell, column);
                        fieldsGrid.Children.Add(cell);
                    }
                    row++;
                }
            }
        }

        /// <summary>
        /// Calls each registered reader once and returns a new dictionary keyed ordinally, so the
        /// result is a snapshot that later control edits do not change.
        /// </summary>
        internal IReadOnlyDictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>(readers.Count, StringComparer.Ordinal);
            foreach (var (key, reader) in readers)
            {
                values[key] = reader();
            }

            return values;
        }
    }
}
