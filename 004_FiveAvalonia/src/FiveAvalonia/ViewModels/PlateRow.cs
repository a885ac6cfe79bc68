/*
 * Wraps a plate folder as a list row. Name and date fields are copied once at construction, while
 * the analysis counts and the metadata flag can be refreshed later. Count changes also notify the
 * derived summary and total, so bound views stay current.
 */
using FiveAvalonia.Mvvm;
using FIVE.VelveRia;

namespace FiveAvalonia.ViewModels;

public sealed class PlateRow : ObservableObject
{
    private bool _isSelected;
    private bool _hasMetadata;
    private int _incartaCount;
    private int _segCount;

    /// <summary>
    /// A null folder gives empty strings, zero counts, DateTime.MinValue and an empty date text.
    /// RefreshMetadataState then sets HasMetadata to false.
    /// </summary>
    public PlateRow(INCELL_Folder folder)
    {
        Folder = folder;
        PlateId = folder?.PlateID ?? "";
        Aqp = folder?.AQP ?? "";
        _incartaCount = folder?.AnalysisFolders?.Count ?? 0;
        _segCount = folder?.SegAnalysisFolders?.Count ?? 0;
        LatestEventValue = folder?.LatestEvent ?? DateTime.MinValue;
        LatestEvent = folder == null ? "" : LatestEventValue.ToString("yyyy-MM-dd");
        RefreshMetadataState();
    }

    public INCELL_Folder Folder { get; }
    public string PlateId { get; }
    public string Aqp { get; }
    public int IncartaCount
    {
        get => _incartaCount;
        private set
        {
            // SetProperty returns true only when the value actually changes, so the two derived
            // properties are notified only then.
            if (SetProperty(ref _incartaCount, value))
            {
                OnPropertyChanged(nameof(AnalysisSummary));
                OnPropertyChanged(nameof(TotalAnalysisCount));
            }
        }
    }
    public int SegCount
    {
        get => _segCount;
        private set
        {
            if (SetProperty(ref _segCount, value))
            {
                OnPropertyChanged(nameof(AnalysisSummary));
                OnPropertyChanged(nameof(TotalAnalysisCount));
            }
        }
    }
    public int TotalAnalysisCount => IncartaCount + SegCount;
    public DateTime LatestEventValue { get; }
    public string LatestEvent { get; }
    /// <summary>
    /// Lists only the nonzero counts. For example, 3 and 2 give "3 INCARTA · 2 SEG", 0 and 4 give
    /// "4 SEG", and two zeros give an empty string.
    /// </summary>
    public string AnalysisSummary
    {
        get
        {
            if (IncartaCount > 0 && SegCount > 0) return $"{IncartaCount} INCARTA · {SegCount} SEG";
            if (IncartaCount > 0) return $"{IncartaCount} INCARTA";
            if (SegCount > 0) return $"{SegCount} SEG";
            return "";
        }
    }
    public bool HasMetadata
    {
        get => _hasMetadata;
        private set => SetProperty(ref _hasMetadata, value);
    }

    /// <summary>
    /// Reads the counts again from the folder's current lists. Each setter raises notifications
    /// only if its count differs from before.
    /// </summary>
    public void RefreshAnalysisCounts()
    {
        IncartaCount = Folder?.AnalysisFolders?.Count ?? 0;
        SegCount = Folder?.SegAnalysisFolders?.Count ?? 0;
    }

    public void RefreshMetadataState()
    {
        // True only for a folder with a non-blank path where the file at ScanLayout.PathFor
        // exists. The disk is checked each time this runs.
        HasMetadata = Folder != null
                      && !string.IsNullOrWhiteSpace(Folder.FullPath)
                      && File.Exists(ScanLayout.PathFor(Folder.FullPath));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
