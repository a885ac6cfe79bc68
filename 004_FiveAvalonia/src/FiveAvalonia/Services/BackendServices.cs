/*
 * Creates one instance of each backend service and exposes them as properties. The persistence
 * service can be passed in, and only Session can be replaced after construction.
 */
namespace FiveAvalonia.Services;

/// <summary>
/// Central container for the backend services.
/// </summary>
public sealed class BackendServices
{
    public BackendServices(IDatabasePersistenceService? databasePersistence = null)
    {
        // Property initializers run before the constructor body, so SegmentationRuns already
        // exists here and the batch service shares that instance.
        BatchSegmentation = new BatchSegmentationService(SegmentationRuns);
        // Without an injected implementation, the default persistence service is created.
        DatabasePersistence = databasePersistence ?? new DatabasePersistenceService();
    }
    public FormMainTraversalService Traversal { get; } = new();
    public FormMainCompilationService Compilation { get; } = new();
    public FormMainWatcherService Watcher { get; } = new();
    public TecanProcessingService Tecan { get; } = new();
    public ExperimentCatalogService ExperimentCatalog { get; } = new();
    /// <summary>
    /// Shared form-level session state.
    /// </summary>
    public FormMainSessionState Session { get; set; } = new();
    public PhotoActivationService PhotoActivation { get; } = new();
    public DatabaseLoaderService DatabaseLoader { get; } = new();
    public IncartaToSegConverter IncartaToSeg { get; } = new();
    public SegmentationRunService SegmentationRuns { get; } = new();
    public BatchSegmentationService BatchSegmentation { get; }
    public IDatabasePersistenceService DatabasePersistence { get; }
}
