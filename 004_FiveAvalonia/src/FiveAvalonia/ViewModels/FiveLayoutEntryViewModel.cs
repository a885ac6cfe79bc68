/*
 * Holds one editable layout row (name, well and relative representation as text) that raises
 * change notifications through SetProperty, plus plain data classes for an exported form. The
 * exported form has a header with export time, format tag and version, a bag of nullable form
 * fields, and entry rows. Those rows carry the same three values as strings, so the two shapes map
 * without numeric conversion here.
 */
using FiveAvalonia.Mvvm;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;

namespace FiveAvalonia.ViewModels
{
    public sealed class FiveLayoutEntryViewModel : ObservableObject
    {
        private string _name;
        private string _well;
        private string _relativeRepresentationText;

        /// <summary>
        /// Formats the float with the invariant culture, so 1.5 becomes "1.5" and never "1,5" under
        /// a comma-decimal locale.
        /// </summary>
        public FiveLayoutEntryViewModel(string name, string well, float relativeRepresentation)
            : this(
                name,
                well,
                relativeRepresentation.ToString(CultureInfo.InvariantCulture))
        {
        }

        /// <summary>
        /// Stores the arguments as given without the setters' null replacement, so a null passed
        /// here stays null until the property is set.
        /// </summary>
        public FiveLayoutEntryViewModel(string name, string well, string relativeRepresentationText)
        {
            _name = name;
            _well = well;
            _relativeRepresentationText = relativeRepresentationText;
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value ?? string.Empty);
        }

        public string Well
        {
            get => _well;
            set => SetProperty(ref _well, value ?? string.Empty);
        }

        public string RelativeRepresentationText
        {
            get => _relativeRepresentationText;
            // Null falls back to "1" rather than empty; the text is not checked to be numeric.
            set => SetProperty(ref _relativeRepresentationText, value ?? "1");
        }
    }

    internal sealed class FivLayoutFormFieldsDocument
    {
        public DateTime ExportedAt { get; set; }

        /// <summary>
        /// Defaults mark a newly built document; all properties are settable so loaded values
        /// replace them.
        /// </summary>
        public string Format { get; set; } = "FivLayoutsFormFields";

        public int Version { get; set; } = 1;

        public FivLayoutFormFields Fields { get; set; } = new FivLayoutFormFields();

        public List<FivLayoutFormFieldsEntry> Entries { get; set; } = new List<FivLayoutFormFieldsEntry>();
    }

    internal sealed class FivLayoutFormFields
    {
        /// <summary>
        /// Every field is nullable so any may be absent; numeric settings are kept as strings and
        /// only switches are booleans.
        /// </summary>
        public string? ExpName { get; set; }
        public string? ExportFolder { get; set; }
        public string? PlateStart { get; set; }
        public string? PlateCount { get; set; }
        public string? RandomEmpty { get; set; }
        public string? RowFirst { get; set; }
        public string? RowLast { get; set; }
        public string? ColFirst { get; set; }
        public string? ColLast { get; set; }
        public bool? RandomizeOrdered { get; set; }
        public string? ActiveTips { get; set; }
        public string? WellsPerAspirate { get; set; }
        public string? FFactor { get; set; }
        public string? MinSourceVolume { get; set; }
        public string? DispenseVolume { get; set; }
        public string? DispenseVolRand { get; set; }
        public bool? AbPlateUse { get; set; }
        public string? AbPlateReps { get; set; }
        public string? AbPlateStartCol { get; set; }
        public string? CellsPerWell { get; set; }
        public string? SourcePlateActualRows { get; set; }
        public string? SourcePlateActualCols { get; set; }
        public string? SourcePlateMappedRows { get; set; }
        public string? SourcePlateMappedCols { get; set; }
        public bool? BalancedRandomVolumes { get; set; }
        public bool? AutoMixes { get; set; }
        public bool? BalanceTopBottom { get; set; }
    }

    internal sealed class FivLayoutFormFieldsEntry
    {
        public string? Name { get; set; }
        public string? Well { get; set; }
        public string? RelativeRepresentation { get; set; }
    }
}
