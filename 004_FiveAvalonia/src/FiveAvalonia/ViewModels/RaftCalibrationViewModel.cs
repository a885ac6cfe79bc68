/*
 * Holds the state of one part of a partial view-model class built on ObservableObject. That state
 * includes setting-key strings, many of them in two or three spellings, the services the class
 * works with, and several caches and timers. It also covers undo history and the zoom, overlay,
 * annotation and time-region state. No methods are declared here, so these fields are read and
 * written by members in other parts of the class. Most fields belong to one instance, but
 * s_segSettingsTouchedThisSession and ForegroundTileRenderGate are static, so every instance in
 * the process shares the same values.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using DORNEVIA;
using DORNEVIA.Seg;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    private ImageCheckShape _selectedAnnotationShape;
    private int _annotationPolygonSides;
    private AnnotationShapeDrag _annotationShapeDrag;
    private IReadOnlyList<DrawCommand> _zoomAnnotationShapeCommands;
    private const int RaftCalibrationStartupSteps = 8;
    /// <summary>
    /// The legacy key spellings below show a (1-5) range in their text, and these defaults of 4, 2,
    /// 1 and 2 all fall inside it. The two Pearson defaults differ, 1 against 2, so A and B start
    /// on different wavelengths. The spot-detection default equals the Pearson B default.
    /// </summary>
    private const int DefaultCellMaskDisplayWavelength = 4;
    private const int DefaultSpotDetectionDisplayWavelength = 2;
    private const int DefaultPearsonCorrelationWithinMaskDisplayWavelengthA = 1;
    private const int DefaultPearsonCorrelationWithinMaskDisplayWavelengthB = 2;
    /// <summary>
    /// Four FOVs per page and three clicks each way give 4 × 3 = 12 FOVs per direction, if each
    /// click moves one full page.
    /// </summary>
    private const int LinearFovPageSize = 4;
    private const int LinearBackgroundPreloadClicksPerDirection = 3;
    private const int BackgroundPreloadIdleDelayMs = 1000;
    /// <summary>
    /// Many setting keys come as a current spelling plus a Legacy one, such as "Seg Collar Pixels"
    /// and "Seg_Collar_Pixels". Neither ordinal nor case-insensitive comparison treats the two as
    /// equal, because they differ in separators and some carry a (1-5) suffix. Matching either form
    /// needs each string checked on its own.
    /// </summary>
    private const string SegCollarPixelsField = "Seg Collar Pixels";
    private const string LegacySegCollarPixelsField = "Seg_Collar_Pixels";
    private const string CellMaskWavelengthField = "Cell Mask Wavelength";
    private const string LegacyCellMaskWavelengthField = "Cell_Mask_Wavelength(1-5)";
    private const string CellMaskThresholdField = "Cell Mask Threshold";
    private const string LegacyCellMaskThresholdField = "Cell_Mask_Threshold";
    /// <summary>
    /// This key has only an underscored spelling with no spaced partner, as do Spot_Channels,
    /// Segmentation_Wavelength and Spot_BinFactor.
    /// </summary>
    private const string CellMaskChannelsField = "Cell_Mask_Channels";
    private const string SpotDetectionWavelengthField = "Spot Detection Wavelength";
    private const string LegacySpotDetectionWavelengthField = "Spot_Detection_Wavelength(1-5)";
    private const string SpotDetectionThresholdField = "Spot Detection Threshold";
    private const string LegacySpotDetectionThresholdField = "Spot_Detection_Threshold";
    private const string SpotChannelsField = "Spot_Channels";
    private const string SegmentationWavelengthField = "Segmentation_Wavelength";
    private const string SpotMinAreaField = "Spot Min Area";
    private const string LegacySpotMinAreaField = "Spot_Min_Area";
    private const string SpotMaxAreaField = "Spot Max Area";
    private const string LegacySpotMaxAreaField = "Spot_Max_Area";
    private const string SpotNameField = "Spot Name";
    private const string LegacySpotNameField = "Spot_Name";
    /// <summary>
    /// The Pearson settings have three spellings each: spaced, spaced with a (1-5) suffix, and
    /// fully underscored. Code that looks up any one of these settings has three strings to
    /// consider.
    /// </summary>
    private const string PearsonCorrelationWithinMaskField = "Pearson Correlation Within Mask(y)";
    private const string UnderscoredPearsonCorrelationWithinMaskField = "Pearson_Correlation_Within_Mask(y)";
    private const string PearsonCorrelationWavelengthAField = "Pearson Correlation WV A";
    private const string PearsonCorrelationWavelengthBField = "Pearson Correlation WV B";
    private const string LegacyPearsonCorrelationWavelengthAField = "Pearson Correlation WV A(1-5)";
    private const string LegacyPearsonCorrelationWavelengthBField = "Pearson Correlation WV B(1-5)";
    private const string UnderscoredPearsonCorrelationWavelengthAField = "Pearson_Correlation_Wavelength_A(1-5)";
    private const string UnderscoredPearsonCorrelationWavelengthBField = "Pearson_Correlation_Wavelength_B(1-5)";
    /// <summary>
    /// Three spellings name this setting, and the current one, "Nuclear MinAbove", shares no words
    /// with the legacy "BGMinAbove(y)". Searching for either text will not find the other.
    /// </summary>
    private const string BgMinAboveOverrideField = "Nuclear MinAbove";
    private const string LegacyFriendlyBgMinAboveOverrideField = "Minimum Foreground Above Background";
    private const string LegacyBgMinAboveOverrideField = "BGMinAbove(y)";
    private const string Legacy8BitThresholdingField = "Legacy 8-bit Thresholding(y)";
    /// <summary>
    /// The label spells out max(5, Threshold - 75). For a threshold of 100 that gives max(5, 25) =
    /// 25; for 50 it gives max(5, -25) = 5, so the floor of 5 takes over at any threshold of 80 or
    /// less.
    /// </summary>
    private const string AutomaticBgMinAboveValue = "Auto (max(5, Threshold - 75))";
    private const string EncodedAutomaticBgMinAbovePrefix = "__auto__:";
    private const string SegmentationAlgorithmField = "Segmentation Algorithm";
    private const string TraditionalAlgorithm = "Traditional";
    private const string DenseAlgorithm = "Dense";
    /// <summary>
    /// The stored text is just "Adaptive", not the longer identifier, so comparisons and saved
    /// values use that single word.
    /// </summary>
    private const string AdaptiveOtsuAlgorithm = "Adaptive";
    private string _lastSegmentationDialogAlgorithm;
    /// <summary>
    /// Traditional and Adaptive each keep their own minimum-threshold string, so text entered under
    /// one algorithm is held apart from the other's.
    /// </summary>
    private string _traditionalDialogMinimumThreshold;
    private string _adaptiveDialogMinimumThreshold;
    private const string NeuralNetworkAlgorithm = "Neural Network";
    /// <summary>
    /// This value contains both "Dense" and "Neural Network" as substrings. A Contains test for
    /// either part also matches it, while exact comparison keeps the three names distinct.
    /// </summary>
    private const string DenseNeuralAlgorithm = "Dense + Neural Network";
    private const string DenseNucleiModeField = "Dense Nuclei Mode(y)";
    private const string DenseNucleiBackgroundCorrectionField = "Dense Nuclei Background Correction (%)";
    private const string DenseNucleiEdgeDeltaField = "Dense Nuclei Edge Delta";
    private const string DenseNucleiCoreDeltaField = "Dense Nuclei Core Delta";
    private const string DenseNucleiWellsField = "Dense Nuclei Wells";
    private const string DenseNucleiFovsField = "Dense Nuclei FOVs";
    private const string AdaptiveOtsuModeField = "Adaptive Otsu Mode(y)";
    private const string AdaptiveOtsuWindowField = "Adaptive Otsu Window (px)";
    private const string AdaptiveOtsuSmoothingScaleField = "Adaptive Otsu Smoothing Scale";
    private const string AdaptiveOtsuCorrectionFactorField = "Adaptive Otsu Correction Factor";
    private const string AdaptiveOtsuLowerBoundField = "Adaptive Otsu Lower Bound";
    private const string AdaptiveOtsuUpperBoundField = "Adaptive Otsu Upper Bound";
    internal const string AdaptiveOtsuMultiLevelField = "Adaptive Otsu Multi-Level(y)";
    internal const string AdaptiveOtsuBackgroundField = "Adaptive Otsu Background Subtraction (px)";
    private const string AdaptiveOtsuFloorField = "Adaptive Otsu Minimum Floor (%)";
    private const string AdaptiveOtsuClumpLimitField = "Adaptive Otsu Clump Limit (x largest nucleus)";
    private const string NeuralModelField = "Segmentation Model";
    private const string NeuralMetadataField = "Segmentation Model Metadata";
    private const string NeuralTileSizeField = "Neural Net Tile Size";
    private const string NeuralTileOverlapField = "Neural Net Tile Overlap";
    private const string NeuralPreResizeSizeField = "Neural Net Pre-Resize Size";
    private const string NeuralConfidenceField = "Neural Net Confidence";
    private const string NeuralIouField = "Neural Net NMS IoU";
    private const string NeuralDedupIouField = "Neural Net De-dup IoU";
    private const string NeuralMaxDetectionsField = "Neural Net Max Detections / Tile";
    private const string NeuralClassesField = "Neural Net Included Classes";
    private const string NeuralWellsField = "Neural Net Wells";
    private const string NeuralFovsField = "Neural Net FOVs";
    private const string NeuralFixedBlackField = "Neural Net Fixed Black";
    private const string NeuralFixedWhiteField = "Neural Net Fixed White";
    /// <summary>
    /// The key groups are static readonly arrays: the array references cannot be reassigned, but
    /// their elements still can, and any change would be seen by every instance. This group holds
    /// two keys.
    /// </summary>
    private static readonly string[] NeuralObjectFields =
    {
        NeuralMaxDetectionsField,
        NeuralClassesField
    };

    /// <summary>
    /// Five dense-nuclei keys, all declared above as constants, so renaming a constant updates this
    /// list too.
    /// </summary>
    private static readonly string[] DenseNucleiDetailFields =
    {
        DenseNucleiBackgroundCorrectionField,
        DenseNucleiEdgeDeltaField,
        DenseNucleiCoreDeltaField,
        DenseNucleiWellsField,
        DenseNucleiFovsField
    };

    /// <summary>
    /// Five adaptive Otsu keys. The multi-level and background keys are not included here and are
    /// internal rather than private.
    /// </summary>
    private static readonly string[] AdaptiveOtsuDetailFields =
    {
        AdaptiveOtsuWindowField,
        AdaptiveOtsuSmoothingScaleField,
        AdaptiveOtsuCorrectionFactorField,
        AdaptiveOtsuLowerBoundField,
        AdaptiveOtsuUpperBoundField
    };

    /// <summary>
    /// Two keys: the current BgMinAbove spelling and the segmentation wavelength. Neither legacy
    /// BgMinAbove spelling appears in this list.
    /// </summary>
    private static readonly string[] SegmentationBottomFields =
    {
        BgMinAboveOverrideField,
        SegmentationWavelengthField
    };
    /// <summary>
    /// Readonly service fields can be assigned only in a constructor or initializer, so an instance
    /// keeps the same service objects for its whole life.
    /// </summary>
    private readonly BackendServices _backend;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// An asynchronous callback taking a folder and a cancellation token. The returned Task lets a
    /// caller await completion and observe cancellation.
    /// </summary>
    private readonly Func<INCELL_Folder, CancellationToken, Task> _refreshAnalysesAfterSegmentation;
    private readonly RaftCalNavigator _navigator;
    private readonly TileLayoutService _tileLayout;
    private readonly RaftDrawingService _drawing;
    private readonly RaftCalibrationService _calibration;
    private readonly RaftDisplayService _display;
    private readonly ImageRenderer _renderer;
    private readonly SegmentationDIService _segmentation;
    private readonly OnnxService _onnx;
    private readonly ClippingConfigurationService _clipping;
    private readonly ImageQueue _imageQueue;
    private readonly WriteableBitmap[] _tileBitmapPool;
    /// <summary>
    /// Created with exactly nine slots. Readonly fixes the array reference and its length, but each
    /// slot can still be replaced.
    /// </summary>
    private readonly FIVE.RaftCal.Primitives.ImageBuffer[] _tileBitmapSourcePool = new FIVE.RaftCal.Primitives.ImageBuffer[9];
    private readonly StitchedExportService _stitched;
    private readonly HistogramExportService _histogram;
    private readonly RaftExportService _raftExport;
    private readonly ImageExportService _imageExport;
    private readonly AnnotationCheckService _annotationCheck;
    private readonly SegObjectsAnnotationService _segObjectsAnnotations;
    private AutoRaftAnnotationOptions _autoRaftAnnotationOptions;
    private bool _hasClassifiedSegRun;
    private readonly FolderCheckoutService _checkout;
    private readonly BackgroundImageLoaderService _preloader;
    private readonly BackgroundHybridCacheWarmService _hybridCacheWarmer;
    private readonly SpotOverlayService _spots;
    /// <summary>
    /// A stack returns the most recently pushed action first, so undo steps come back in reverse
    /// order of recording.
    /// </summary>
    private readonly Stack<ImageCheckUndoAction> _imageCheckUndoStack = new();
    private UndoContext _lastUndoContext;
    private CancellationTokenSource _exportCts;
    private CancellationTokenSource _preloadCts;
    private BackgroundWorker _segmentationDiWorker;
    private bool _folderCheckedOut;
    private CropImageSettings _cropSettings;
    private bool _segmentationSettingsChosen;

    private readonly RaftCalBrightnessState _brightnessState = new();
    /// <summary>
    /// Keys compare ordinally and case-sensitively, so "A" and "a" become separate entries. The
    /// concurrent dictionary tolerates reads and writes from several threads without an outer lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, uint[]> _displayHistogramCache = new(StringComparer.Ordinal);
    private wvDisplayParams _currentWvParams;
    private wvDisplayParams _referenceWvParams;
    private static bool s_segSettingsTouchedThisSession;   // shared across all RAFTCal windows
    private bool _segSettingsTouchedInThisWindow;          // per this VM's window
    private List<KnownRaft> _pendingCalibrationRafts;
    private RaftCalSessionState _session = new();
    private bool _suppressWavelengthUpdates;
    private WavelengthInfoUndoSnapshot _wavelengthInfoUndoSnapshot;
    private bool _restoringWavelengthInfoUndo;
    private int _colorPresetIndex;
    private int _brightnessHarvestVersion;

    private readonly List<string> _allWells = new();
    private string _selectedWell;
    private MetadataWellFilterOption _selectedMetadataCondition;
    private string _raftIdToSave;
    private string _calibrationGuidance;
    private string _savedCalibrationText;
    private double _tileImageSize;
    private double _windowWidth;
    private double _windowHeight;
    private double _leftRailWidth;
    private double _rightRailWidth;
    private int _currentFov;
    private int _timePoint;
    /// <summary>
    /// Both lists start as shared empty arrays rather than null, so a count or loop over them works
    /// before any data arrives.
    /// </summary>
    private IReadOnlyList<int> _availableTimePoints = Array.Empty<int>();
    private int _row;
    private int _column;
    private int _wellRow;
    private int _wellColumn;
    private bool _suppressWellPositionNavigation;
    private string _status;
    private string _operationOutputText;
    private string _operationProgressLine;
    private double _operationProgressValue;
    private bool _operationProgressVisible;
    private bool _showLoadingSplash;
    private string _loadingSplashMessage;
    private bool _formLoadCompleted;
    private int _tileRenderVersion;
    private CancellationTokenSource _foregroundRenderCts;
    /// <summary>
    /// A long counter paired with a concurrent map from string to long lets several overlay
    /// requests keep their own numbers. A long counter stays far from overflow even at high request
    /// rates.
    /// </summary>
    private long _annotationOverlayRequestId;
    private readonly ConcurrentDictionary<string, long> _annotationOverlayRequests = new();
    private string _lastDuplicateQuadrantSignature;
    private WriteableBitmap _zoomPreviewImage;
    private string _zoomLabel;
    private string _zoomPixelInfo;
    private string _zoomLockStatus;
    private bool _hasZoomPreview;
    private IReadOnlyList<DrawCommand> _zoomDrawCommands = Array.Empty<DrawCommand>();
    private int _zoomSourceLeft;
    private int _zoomSourceTop;
    private int _zoomSourceCenterX;
    private int _zoomSourceCenterY;
    private double _zoomScale;
    /// <summary>
    /// Initialised to 5.0, the same value as ZoomDefaultMagnificationFallback, but written as a
    /// literal rather than a reference to that constant.
    /// </summary>
    private double _zoomDefaultMagnification = 5.0;
    private double _zoomRenderedScale;
    private RaftTilePreview _zoomRenderedTile;
    private readonly DispatcherTimer _zoomHoverTimer;
    private ZoomHoverCandidate _zoomHoverCandidate;
    private ZoomAnchor? _zoomPinnedAnchor;
    private ZoomAnchor? _zoomFallbackAnchor;
    private int _clipboardCopyInProgress; // 0 = idle, 1 = a zoom-image clipboard copy is running
    private Bitmap _clipboardBitmapLease;
    private bool _isLockedZoomCopyReady;
    private bool _isLockedFovCopyReady;
    /// <summary>
    /// The debounce timer keeps a pending preview mode and an optional wavelength index. A null
    /// index is a separate state from any real index, including zero.
    /// </summary>
    private readonly DispatcherTimer _segmentationPreviewDebounceTimer;
    private PreviewMode _pendingPreviewMode;
    private int? _pendingPreviewWavelengthIndex;
    private string _zoomDisplaySignature;
    private bool _zoomUserHovered;
    // Zoom view lock.
    private bool _isViewLockEnabled = true;
    private bool _zoomShowSynthetic = true;
    private bool _showSpotAssignments;
    private bool _spotAssignmentsAvailable;
    private bool _showSpotLabels;
    private bool _spotPreviewLabelsAvailable;
    private string _spotPreviewPrimaryLabel = "Primary";
    private string _selectedSpotPreviewText = "Select a detected spot to view its ROI data.";
    /// <summary>
    /// Of the four marker kinds, only the primary markers start visible; collar, distal and
    /// extended markers start hidden.
    /// </summary>
    private bool _showPrimarySpotMarkers = true;
    private bool _showCollarSpotMarkers;
    private bool _showDistalSpotMarkers;
    private bool _showExtendedSpotMarkers;
    private bool _gridMode;
    private bool _squareMode;
    private bool _viewAnnotatedMode;
    private bool _viewSchemaMode = true;
    private bool _copyMetadataOverlay = true;
    private bool _spotGridMode;
    private bool _spotPixelMode;
    private const string AnnotationDefaultChoice = "Click: Good / Bad";
    /// <summary>
    /// The annotation label starts as the default click choice, and the scope starts at FOV.
    /// </summary>
    private string _selectedAnnotationLabel = AnnotationDefaultChoice;
    private ImageCheckScope _selectedAnnotationScope = ImageCheckScope.FOV;
    /// <summary>
    /// Dictionary is not thread-safe, so this lock object sits beside the count cache. The dirty
    /// flag starts true, matching a cache dictionary that is null at construction.
    /// </summary>
    private readonly object _annotationCountCacheLock = new();
    private Dictionary<string, int> _annotationCountCache;
    private bool _annotationCountCacheDirty = true;
    private int _annotationCountCacheVersion;
    private Task _annotationCountWarmupTask;
    /// <summary>
    /// Twelve colours, each written as #RRGGBB hex text.
    /// </summary>
    private static readonly string[] DefaultClassColorPalette =
    {
        "#FFD93D", "#26A69A", "#EF5350", "#7E57C2",
        "#42A5F5", "#66BB6A", "#FFA726", "#8D6E63",
        "#EC407A", "#29B6F6", "#AB47BC", "#26C6DA",
    };

    // Class schema: (label, hex color).
    private readonly List<(string Label, string Color)> _classSchema = new();
    private bool _calibrationMode;
    private bool _seeCalibrationMode;
    private bool _clippingEnabled;
    private bool _wavelengthInfoExpanded;
    private bool _displayDrawingExpanded;
    private bool _raftCalibrationExpanded;
    private bool _segmentationDiExpanded;
    private bool _exportExpanded;

    // Per-well directories already added to the region assigner.
    private readonly HashSet<string> _regionLoadedWells = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// HashSet and Dictionary are not thread-safe, which is why the lock object on the next line
    /// accompanies them. Both use OrdinalIgnoreCase, so well keys such as "A01" and "a01" land on
    /// the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _regionLoadedSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _regionLoadedWellsLock = new();
    private CancellationTokenSource _segRegionDiscoveryCts;
    private bool _isFullscreen;
    private bool _isWindowFullscreen;
    private bool _isSegmentationDiRunning;
    private bool _isExportRunning;
    private RaftTilePreview _fullscreenTile;
    private RaftTilePreview _lastHoveredTile;
    private CalibrationDragState _activeCalibrationDrag;
    private AnnotationCheckViewModel _lastAnnotationCheckViewModel;
    private int _lastSquareDirection;
    private string _imageCheckStatus;
    private string _customAnnotationText;
    // Per-round clipping wavelength/threshold/expansion inputs.
    private string _positiveClipWavelength;
    private string _positiveClipThreshold;
    private string _positiveClipExpansion;
    private string _negativeClipWavelength;
    private string _negativeClipThreshold;
    private string _negativeClipExpansion;
    private string _onnxClipWavelength;
    private string _onnxClipThreshold;
    private string _onnxClipExpansion;
    private string _onnxClipDirection;
    private string _onnxClipModelPath;
    private string _onnxClipMetaPath;
    private string _classificationModelPath;
    private string _classificationMetaPath;
    /// <summary>
    /// The preview is 239 by 207 pixels, both odd numbers, so the centre falls on half-pixels. The
    /// crosshair's horizontal line runs at y = 207 / 2f = 103.5 from x = 0 to 238. The vertical
    /// line runs at x = 119.5 from y = 0 to 206, each one pixel wide in opaque red.
    /// </summary>
    private const int ZoomPreviewWidth = 239;
    private const int ZoomPreviewHeight = 207;
    private const double ZoomDefaultScale = 1.0; // 1:1 physical pixels
    private const double ZoomScaleMin = 0.1;
    /// <summary>
    /// From the 1.0 default, 0.1 steps reach the 8.0 ceiling after 70 steps up and the 0.1 floor
    /// after 9 steps down. Repeated binary adds of 0.1 do not land exactly on these values.
    /// </summary>
    private const double ZoomScaleMax = 8.0;
    private const double ZoomScaleStep = 0.1;
    private const double ZoomDefaultMagnificationFallback = 5.0;
    private const float ZoomDotSizeMultiplier = 2.5f;
    /// <summary>
    /// Measured in 100 ms hover-timer intervals, the initial 2000 ms lock spans 20 intervals and
    /// the 3000 ms relock spans 30.
    /// </summary>
    private const int ZoomInitialLockMilliseconds = 2000;
    private const int ZoomRelockMilliseconds = 3000;
    private const int ZoomHoverTimerIntervalMilliseconds = 100;
    private const int ZoomHoverMovementTolerancePixels = 12;
    /// <summary>
    /// A 5 by 5 grid has 25 cells; capping each axis at 32 samples allows at most 32 × 32 = 1024
    /// sample points when both axes are capped.
    /// </summary>
    private const int InterestingZoomGrid = 5;
    private const int InterestingZoomMaxSamplesPerAxis = 32;
    /// <summary>
    /// Settings changes within 700 ms of each other fall inside one debounce window.
    /// </summary>
    private const int SegmentationPreviewDebounceMilliseconds = 700;
    // Pre-built crosshair overlay (two full-width red lines meeting at the center).
    private static readonly IReadOnlyList<DrawCommand> ZoomCrosshairCommands = new[]
    {
        new DrawPolyline([new(0, ZoomPreviewHeight / 2f), new(ZoomPreviewWidth - 1, ZoomPreviewHeight / 2f)],
            new ColorRgba(255, 0, 0, 255), 1),
        new DrawPolyline([new(ZoomPreviewWidth / 2f, 0), new(ZoomPreviewWidth / 2f, ZoomPreviewHeight - 1)],
            new ColorRgba(255, 0, 0, 255), 1),
    };

    // Slide show (play / pause the tile cycle at a fixed interval)
    private DispatcherTimer _slideShowTimer;
    /// <summary>
    /// The slide-show interval is stored in milliseconds as an int.
    /// </summary>
    private bool _isSlideShowRunning;
    private int _slideShowIntervalMs;
    private bool _scanMetadataLoaded;
    private ScanLayout _scanLayout;
    private const string DefaultAlgorithmicBrightnessLabel = "Auto Bright";
    private bool _brightnessLoading;
    private string _algorithmicBrightnessLabel;
    private bool _segmentationPreviewActive;
    private bool _segmentationPreviewOverlayEnabled = true;
    private bool _showRejectedSegmentationObjects;
    private bool _segmentationPreviewOverlayAvailable;
    private SegmentationPreviewResult _lastSegmentationPreviewResult;
    private string _lastSegmentationPreviewTitle;
    private XDCE_Image _lastSegmentationPreviewSourceImage;
    // Stitched-image export thresholds (bytes)
    private const long StitchedTotalRamWarnBytes = 3L * 1024 * 1024 * 1024;  // 3 GB
    /// <summary>
    /// The L suffix makes these products long. Without it, 3 * 1024 * 1024 * 1024 = 3,221,225,472
    /// would exceed int.MaxValue of 2,147,483,647, and C# rejects an overflowing constant
    /// expression at compile time. The limits are 3,221,225,472 and 10,737,418,240 bytes.
    /// </summary>
    private const long StitchedTotalDiskWarnBytes = 10L * 1024 * 1024 * 1024; // 10 GB

    // Per-FOV 90° rotation.
    private readonly Dictionary<string, int> _fieldRotationDegrees = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Public display strings for the drift models. The Per Well drift option has the same text,
    /// "Per Well", as FindMasksPerWell below.
    /// </summary>
    public const string TimeRegionDriftNone = "None";
    public const string TimeRegionDriftPerWell = "Per Well";
    public const string TimeRegionDriftPerObject = "Per object";
    public const string TimeRegionDriftHybrid = "Hybrid";
    public const string TimeRegionDriftFollowSamples = "Follow samples";
    public const string TimeRegionDriftStraightLine = "Straight line";
    public const string FindMasksGlobally = "Globally";
    /// <summary>
    /// Shares its text with TimeRegionDriftPerWell, so the string alone cannot tell which option
    /// list a value came from.
    /// </summary>
    public const string FindMasksPerWell = "Per Well";
    private string _selectedFindMasksScope = FindMasksGlobally;
    private bool _isFindingMasks;
    private int _timeRegionDriftEvery = 4;
    /// <summary>
    /// The scope starts as "Use images", a literal that matches none of the drift constants
    /// declared above.
    /// </summary>
    private string _selectedTimeRegionDriftScope = "Use images";
    private string _selectedTimeRegionDriftModel = TimeRegionDriftFollowSamples;
    private AsyncRelayCommand _findMasksCommand;
    private TimeRegionDriftOptions _savedTimeRegionDriftOptions;
    private string _timeRegionMinimumSize = "";
    private string _timeRegionMaximumSize = "";
    private bool _timeRegionSubtractBackground;
    private TimeRegionSizeLimits _savedTimeRegionSizeLimits;
    private const int SquareModeFovCountAllowance = 3;
    /// <summary>
    /// A dictionary and a queue of the same key type let drawings be found by key and also visited
    /// in enqueue order, with 64 declared as this cache's limit.
    /// </summary>
    private const int MaxSegEllipseDrawCacheEntries = 64;
    internal const string NoPlateRegionsMessage = "No Regions Information was found for this plate";
    internal const string NoPlateMasksMessage = "No exact segmentation mask information was found for this plate";
    internal const string NoPlateEllipsesMessage = "No SegObjsCell ellipse information was found for this plate";
    private bool _segRegionsMode;
    private bool _segMasksMode;
    private bool _segEllipsesMode;
    private SegRegionRunOption _selectedSegRegionRun;
    private IReadOnlyList<SEG_Analysis_Folder> _segRegionRunCandidates = Array.Empty<SEG_Analysis_Folder>();
    /// <summary>
    /// Keyed by the image object itself, so lookups follow XDCE_Image's equality rules.
    /// </summary>
    private readonly ConcurrentDictionary<XDCE_Image, IReadOnlyList<xI_RaftInfo>> _segRegionOverlays = new();
    private readonly ConcurrentDictionary<string, string> _segRegionLoadedSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<SegEllipseDrawCacheKey, IReadOnlyList<DrawCommand>> _segEllipseDrawCache = new();
    private readonly ConcurrentQueue<SegEllipseDrawCacheKey> _segEllipseDrawCacheOrder = new();
    private CancellationTokenSource _segEllipseLoadCts;
    private Task _segEllipseLoadTask;
    private string _segEllipseLoadingSource;
    private SegEllipseGeometryTable _segEllipseTable;
    /// <summary>
    /// Mask drawings use the same dictionary-plus-queue arrangement and the same limit of 64 as the
    /// ellipse drawings.
    /// </summary>
    private const int MaxSegMaskDrawCacheEntries = 64;
    private readonly ConcurrentDictionary<SegMaskDrawCacheKey, IReadOnlyList<DrawCommand>> _segMaskDrawCache = new();
    private readonly ConcurrentQueue<SegMaskDrawCacheKey> _segMaskDrawCacheOrder = new();
    private CancellationTokenSource _segMaskLoadCts;
    private Task _segMaskLoadTask;
    private string _segMaskLoadingSource;
    private SegMaskGeometryTable _segMaskTable;
    /// <summary>
    /// The two literals are joined at compile time into one constant string.
    /// </summary>
    private const string SpotsNeedUsableCompartmentMessage =
        "Spot detection without a Cell Mask requires Primary, Collar and/or Bounding. " +
        "Distal is inactive until a Cell Mask Wavelength and Threshold are configured.";
    /// <summary>
    /// A nullable tuple, so having no stored defaults is distinct from stored areas of zero.
    /// </summary>
    private (int MinimumArea, int MaximumArea)? _adaptiveAreaDefaultsFrom;
    private bool _segmentationAreaSettingsLoaded;
    private const string SpotBinFactorField = "Spot_BinFactor";
    private const string OffChoice = "OFF";
    /// <summary>
    /// Plain literals not tied to any constant. Their text shows ranges of 1-5 for the wavelength
    /// and 1-100 for the percentile.
    /// </summary>
    private static readonly string[] DegenerationIndexAdvancedFields =
    {
        "Degeneration_Index_WV(1-5)",
        "Degeneration_Percentile(1-100)"
    };
    /// <summary>
    /// Nine keys drawn from the spot, collar, thresholding, Pearson and channel families. Only the
    /// current Pearson spellings appear, not the legacy or underscored ones.
    /// </summary>
    private static readonly string[] SegmentationAdvancedFields =
    {
        SpotMinAreaField,
        SpotMaxAreaField,
        SegCollarPixelsField,
        Legacy8BitThresholdingField,
        PearsonCorrelationWithinMaskField,
        PearsonCorrelationWavelengthAField,
        PearsonCorrelationWavelengthBField,
        SpotChannelsField,
        SpotBinFactorField
    };
    private const int ForegroundTileRenderConcurrency = 2;
    /// <summary>
    /// Static and created with a count of 2, so across every instance in the process at most two
    /// callers can hold this gate at once.
    /// </summary>
    private static readonly SemaphoreSlim ForegroundTileRenderGate = new(ForegroundTileRenderConcurrency);
    /// <summary>
    /// Time-point changes less than 150 ms apart fall inside one settle window.
    /// </summary>
    private const int TimePointScrubSettleMilliseconds = 150;
    private DispatcherTimer _timePointScrubTimer;
    private int? _pendingTimePointScrub;
    private string _elapsedTimesKey;
    private Dictionary<int, double> _elapsedSecondsByTimePoint;
    private double _fieldDurationSeconds;
    /// <summary>
    /// 600 seconds is ten minutes.
    /// </summary>
    internal const double ShortMovieSeconds = 600;
    public const string TimeRegionTriangle = "Triangle";
    public const string TimeRegionRectangle = "Rectangle";
    public const string TimeRegionNGon = "N-Gon";
    public const string TimeRegionCircle = "Circle";
    public const string TimeRegionEllipse = "Ellipse";
    public const string TimeRegionLine = "Line";
    public const string TimeRegionCreateHint = "Click to Draw ROI";
    public const string TimeRegionReshapeHint = "Drag to Reshape";
    public const string TimeRegionMoveHint = "Drag to Move · Right-click to Delete";
    public const string TimeRegionKeepHint = "Right-click to Keep";
    /// <summary>
    /// If measured in the same screen units, two handles of radius 7 with a 10-unit gap between
    /// their edges sit 7 + 10 + 7 = 24 apart, equal to the minimum handle spacing.
    /// </summary>
    private const double TimeRegionHandleScreenRadius = 7.0;
    private const double TimeRegionLabelScreenSize = 9.0;
    private const double TimeRegionClickScreenThreshold = 4.0;
    private const double TimeRegionDefaultPictureBoxFraction = 0.5;
    private const double TimeRegionMinimumHandleSpacing = 24.0;
    private const double TimeRegionHandleMinimumScreenGap = 10.0;
    /// <summary>
    /// The halo alpha of 225 out of 255 is about 88 percent opaque; the other three colours are
    /// fully opaque.
    /// </summary>
    private static readonly ColorRgba TimeRegionSavedColor = new(58, 205, 111, 255);
    private static readonly ColorRgba TimeRegionUnsavedColor = new(255, 216, 77, 255);
    private static readonly ColorRgba TimeRegionDeleteColor = new(255, 72, 72, 255);
    private static readonly ColorRgba TimeRegionHaloColor = new(0, 0, 0, 225);
    private readonly List<TimeRegion> _timeRegions = new();
    /// <summary>
    /// Saved outlines and labels are keyed by the region object, so they follow TimeRegion's
    /// equality rules.
    /// </summary>
    private readonly Dictionary<TimeRegion, List<TimeRegionPoint>> _savedTimeRegionOutlines = new();
    private readonly Dictionary<TimeRegion, (string Id, string OriginalClass)> _savedTimeRegionLabels = new();
    private List<string> _timeRegionClasses = new();
    private List<string> _savedTimeRegionClasses = new();
    private TimeRegion _highlightedTimeRegion;
    private readonly HashSet<TimeRegion> _timeRegionsPendingDelete = new();
    private readonly HashSet<TimeRegion> _timeRegionsReplaced = new();
    private bool _savedTimeRegionsLoaded;
    /// <summary>
    /// Ids start at 1. The reusable set is a SortedSet, so it keeps ids in ascending order, rejects
    /// duplicates, and its Min is the smallest free id.
    /// </summary>
    private int _nextTimeRegionId = 1;
    private readonly SortedSet<int> _reusableTimeRegionIds = new();
    private string _selectedTimeRegionShapeName = TimeRegionTriangle;
    /// <summary>
    /// Eight sides by default, while the shape choice starts as Triangle.
    /// </summary>
    private int _timeRegionSides = 8;
    private double _savedTimeRegionCollarPercent;
    private string _timeRegionStatus = TimeRegionCreateHint;
    private TimeRegionDrag _timeRegionDrag;
    private AsyncRelayCommand _saveTimeRegionsCommand;
    private RelayCommand _resetTimeRegionsCommand;
    private RelayCommand _clearTimeRegionWellCommand;
    private CancellationTokenSource _timeRegionOperationCancellation;
    /// <summary>
    /// The preferred and legacy settings file names differ in both name and letter case.
    /// </summary>
    private const string PreferredWavelengthSettingsFileName = "WavelengthSettings.XML";
    private const string LegacyWavelengthSettingsFileName = "wvDisplayParams.xml";
    /// <summary>
    /// 0.9999 leaves 1 in 10,000 pixels above the saturation point; for a one-megapixel image that
    /// is 100 pixels. Up to 10 backoff attempts are declared.
    /// </summary>
    private const double DisplaySaturationFraction = 0.9999;
    private const int DisplaySaturationBackoffAttempts = 10;
    private bool _singleFieldZoomDismissed;
    private string _fullSizeLabelBeforePreview;
    private INCELL_Folder _singleFieldCheckedFolder;
    private bool _isSingleFieldPlate;
}
