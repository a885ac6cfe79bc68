/*
 * Runs a tiled YOLO-style ONNX detector over an image field and returns boxes in field pixel
 * coordinates. A JSON manifest, cached by full path and write time, supplies input geometry,
 * normalization, thresholds and tiling, and per-call Options override any of these one by one. The
 * field is normalized to 8-bit grayscale and cut into overlapping windows. Each window becomes a
 * three-plane float tensor, runs on a pooled session and is decoded back through its tile
 * transform. Proposals then pass confidence and class filtering, per-tile NMS and a global
 * deduplicating NMS. Unfiltered proposals can be kept in a bounded memory cache when the caller
 * supplies a source key.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;

namespace VelveRia;

/// <summary>Runs a YOLO ONNX detector through the generic neural result contract.</summary>
public static class YoloOnnxRunner
{
    /// <summary>Creates at most eight resident ONNX sessions per physical model and input geometry.</summary>
    public const int SessionPoolCapacity = 8;

    /// <summary>Fields with six or more tiles use field-level scheduling rather than sequential intra-field fan-out.</summary>
    public const int MinimumFovsForParallelBatch = 6;

    /// <summary>Each ONNX Runtime session deliberately uses two CPU threads.</summary>
    public const int IntraOpThreadsPerSession = 2;

    /// <summary>Worker threads may prepare at most two neural tiles ahead of ONNX Runtime.</summary>
    public const int NeuralPreparedQueueCapacity = 2;

    /// <summary>Dual-lane adjacent-field scheduling may prepare at most sixteen unresolved fields.</summary>
    public const int NeuralLookaheadWindowCapacity = 16;

    /// <summary>
    /// The hardware-bounded session count mathematically equal to the available session permits.
    /// </summary>
    public static int MaximumParallelSessions
    {
        get
        {
            int physicalCores = Math.Max(1, CoreImageLoader.CpuBudget.Topology.EffectivePhysicalCores);
            // Example: 12 effective physical cores give 12 / 2 = 6 sessions; 20 cores give 10,
            // which is clamped to 8; a single core gives 0, which is raised to 1. Each session
            // gets two intra-op threads, so sessions times threads stays near the physical core
            // count.
            int logicalModelBudget = Math.Max(1, physicalCores / IntraOpThreadsPerSession);
            return Math.Clamp(logicalModelBudget, 1, SessionPoolCapacity);
        }
    }

    /// <summary>Preserves the historical property name for compatibility with callers that diagnosed it.</summary>
    public static int RecommendedParallelSessions => MaximumParallelSessions;

    /// <summary>Loads the model manifest written by the Five exporter.</summary>
    public static Manifest LoadManifest(string manifestPath)
    {
        // A blank path and a missing file both raise FileNotFoundException, so callers see one
        // exception type for an absent manifest.
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            throw new FileNotFoundException("Five model manifest was not found.", manifestPath);
        // The key is the full path plus the file's last-write ticks. Editing the manifest on disk
        // therefore yields a new key and a fresh parse, while earlier entries stay in the
        // dictionary.
        string key = BuildFileCacheKey(manifestPath);
        // If parsing or validation throws inside the factory, nothing is stored, so a broken
        // manifest is read and rejected again on every call. Concurrent first calls may each run
        // the factory, and the dictionary keeps one result.
        return ManifestCache.GetOrAdd(key, _ =>
        {
            // Property names match case-insensitively, although each property also declares an
            // explicit snake_case JSON name.
            Manifest? parsedManifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // Deserialize returns null for a JSON document that is the literal null. That case
            // becomes InvalidDataException here instead of a null reference later.
            if (parsedManifest == null)
                throw new InvalidDataException("The Five model manifest is empty or invalid.");
            // Validation runs before caching and fills missing preprocess sub-objects in place.
            // Every cached manifest therefore has non-null Preprocess, Normalization and
            // PreResize.
            ValidateManifest(parsedManifest);
            return parsedManifest;
        });
    }

    /// <summary>
    /// Executes inference and returns every detection that survives the manifest or caller overrides.
    /// Full fields are tiled on their original in-memory pixel grid by default.
    /// </summary>
    public static IReadOnlyList<Detection> RunDetections(Mat source, string modelPath, string manifestPath, Options? options = null)
    {
        // The source still needs grayscale conversion and normalization, which RunDetectionsCore
        // performs through PrepareSource.
        return RunDetectionsProfiled(source, modelPath, manifestPath, options, sourceIsPrepared: false);
    }

    /// <summary>
    /// Runs inference on a source that an earlier crop-warming pass has already normalized into an 8-bit grayscale Mat,
    /// so source normalization is skipped.
    /// </summary>
    internal static IReadOnlyList<Detection> RunPreparedDetections(Mat preparedSource, string modelPath, string manifestPath, Options? options = null)
    {
        if (preparedSource == null || preparedSource.Empty()) throw new ArgumentException("Prepared source image is empty.", nameof(preparedSource));
        // This type check matters because the prepared path skips PrepareSource. The Mat then goes
        // straight to byte-pointer readers and the 8-bit Pillow-style resampler.
        if (preparedSource.Type() != MatType.CV_8UC1) throw new ArgumentException("Prepared neural source images must be single-channel 8-bit Mats.", nameof(preparedSource));
        return RunDetectionsProfiled(preparedSource, modelPath, manifestPath, options, sourceIsPrepared: true);
    }

    /// <summary>Owns the profiled lifetime around the deliberately long tiled-inference implementation.</summary>
    private static IReadOnlyList<Detection> RunDetectionsProfiled(
        Mat source, string modelPath, string manifestPath, Options? options, bool sourceIsPrepared)
    {
        Profile? profile = options?.Timings;
        // The caller's profile is reset first, so one Profile describes only the latest run. The
        // finally block records total time even when inference throws; phase fields then hold only
        // the phases that completed.
        profile?.Reset();
        long profileStarted = Stopwatch.GetTimestamp();
        try
        {
            return RunDetectionsCore(source, modelPath, manifestPath, options, profile, sourceIsPrepared);
        }
        finally
        {
            profile?.SetTotal(Stopwatch.GetTimestamp() - profileStarted);
        }
    }

    /// <summary>The complete neural pipeline after common Options and profiling setup have been installed.</summary>
    private static IReadOnlyList<Detection> RunDetectionsCore(
        Mat source, string modelPath, string manifestPath, Options? options, Profile? profile, bool sourceIsPrepared)
    {
        // Checks run in order: source, then model file, then manifest and adapter. A missing model
        // therefore fails before the manifest is read.
        if (source == null || source.Empty()) throw new ArgumentException("Source image is empty.", nameof(source));
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            throw new FileNotFoundException("YOLO ONNX model was not found.", modelPath);
        long profileSetupStarted = Stopwatch.GetTimestamp();

        Manifest manifest = LoadManifest(manifestPath);
        // Only the detection adapter is accepted. DecodeOutput reads four box channels plus one
        // score per class, and ignores any further channels.
        if (!string.Equals(manifest.Adapter, "ultralytics-yolo-detect", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(
                $"RunDetections requires adapter 'ultralytics-yolo-detect'; manifest uses '{manifest.Adapter}'.");

        // Each option falls back independently. A caller can override only preprocessing,
        // tiling, thresholds, classes, or any combination without disturbing the rest.
        float confidence = Math.Clamp(options?.ConfidenceThreshold ?? manifest.Postprocess.ConfidenceThreshold, 0f, 1f);
        float tileIou = Math.Clamp(
            options?.IouThreshold ?? manifest.Postprocess.IouThreshold, 0f, 1f);
        // The deduplication IoU falls back in three steps: the caller's value, then the manifest's
        // optional dedup_iou_threshold, then the per-tile IoU resolved just above.
        float dedupIou = Math.Clamp(
            options?.DedupIouThreshold ?? manifest.Postprocess.DedupIouThreshold ?? tileIou, 0f, 1f);
        // At least one detection per tile is kept, so a zero or negative override cannot empty the
        // result on its own.
        int maxDetections = Math.Max(1, options?.MaxDetections ?? manifest.Postprocess.MaxDetections);
        // Tile size is floored at 32 pixels and overlap is clamped below it, which keeps the
        // stride in BuildTileStarts at least 1. Example: tile 448 with overlap 500 becomes overlap
        // 447 and stride 1.
        int sourceTileSize = Math.Max(32, options?.SourceTileSize ?? manifest.Tiling.SourceTileSize);
        int overlap = Math.Clamp(options?.TileOverlap ?? manifest.Tiling.Overlap, 0, sourceTileSize - 1);
        // A positive PreResizeSize replaces the manifest resize with a square bilinear one. Zero
        // or negative disables it, and null keeps the manifest's spec.
        ResizeSpec preResize = ResolveIntermediateResize(
            manifest.Preprocess.PreResize, options?.PreResizeSize);
        // A non-empty caller list wins over a non-empty manifest list. When both are empty the
        // filter is null and every class passes.
        IReadOnlyCollection<int>? selectedIds = options?.ClassIds is { Count: > 0 }
            ? options.ClassIds
            : manifest.Postprocess.SelectedClassIds is { Length: > 0 }
                ? manifest.Postprocess.SelectedClassIds
                : null;
        HashSet<int>? selectedClasses = selectedIds == null || selectedIds.Count == 0 ? null : new(selectedIds);
        // Setup time covers the manifest lookup and the resolution of all options above.
        profile?.SetSetup(Stopwatch.GetTimestamp() - profileSetupStarted);

        // PrepareSource is the generic layout and linear-quantile normalization entry point.
        long profileStarted = Stopwatch.GetTimestamp();
        using Mat preparedSourceOwner = sourceIsPrepared ? new Mat() : PrepareSource(source, manifest.Preprocess.Normalization);
        Mat gray = sourceIsPrepared ? source : preparedSourceOwner;
        profile?.SetSourcePreparation(Stopwatch.GetTimestamp() - profileStarted);
        profileStarted = Stopwatch.GetTimestamp();
        // Only the first declared output tensor is decoded. ValidateManifest has already rejected
        // an empty tensor list or a blank name.
        string outputName = manifest.Output.Tensors[0].Name;

        // Example: a 1000-pixel width with tile 448 and overlap 56 yields starts 0, 392 and 552.
        // The last start is pulled back so the final window ends exactly at the edge. Tiles are
        // the row-major product of the X and Y starts.
        IReadOnlyList<int> xStarts = BuildTileStarts(gray.Width, sourceTileSize, overlap);
        IReadOnlyList<int> yStarts = BuildTileStarts(gray.Height, sourceTileSize, overlap);
        List<TileWork> tiles = new(xStarts.Count * yStarts.Count);
        for (int yi = 0; yi < yStarts.Count; yi++)
        {
            int y = yStarts[yi];
            // The last start is at most the length minus the window, so this Min shortens a window
            // only when the field is smaller than the tile. Example: a 300-pixel-high field gives
            // one row of 300-pixel-high tiles.
            int height = Math.Min(sourceTileSize, gray.Height - y);
            for (int xi = 0; xi < xStarts.Count; xi++)
            {
                int x = xStarts[xi];
                int width = Math.Min(sourceTileSize, gray.Width - x);
                // Tiles are stored row by row. A tile's list index is also its slot in
                // resultsByTile and in any cached proposal array.
                tiles.Add(new TileWork(x, y, width, height));
            }
        }
        if (profile != null)
        {
            profile.TileCount = tiles.Count;
            profile.SetTilePlanning(Stopwatch.GetTimestamp() - profileStarted);
        }
        // One resample of the original complete field is shared by every source tile
        // when the tiles do not overlap; otherwise each tile is resampled from its own
        // original pixels.
        bool hasIntermediateResize = HasIntermediateResize(preResize);
        profileStarted = Stopwatch.GetTimestamp();
        using Mat preScaledGrid = options?.EnableWholeFieldPreScale == false || hasIntermediateResize
            ? new Mat()
            : BuildPreScaledGrid(
                gray, sourceTileSize, overlap,
                manifest.Input.Width, manifest.Input.Height,
                xStarts.Count, yStarts.Count);
        // An empty grid means each tile falls back to FillInputTensor, with its own resize and
        // letterboxing.
        bool usePreScaledGrid = !preScaledGrid.Empty();
        if (profile != null)
        {
            profile.UsedWholeFieldPreScale = usePreScaledGrid;
            profile.SetWholeFieldPreScale(Stopwatch.GetTimestamp() - profileStarted);
        }

        // Parallelism is bounded by the tile count and the hardware session budget.
        int requestedSessions = options?.MaxParallelSessions ?? RecommendedParallelSessions;
        // Example: a request for 16 sessions on an 8-session budget with 4 tiles gives 4
        // concurrent tiles. A request for 0 is raised to 1.
        int parallelism = Math.Min(tiles.Count, Math.Clamp(requestedSessions, 1, MaximumParallelSessions));
        // Without a caller SourceCacheKey this returns null, which turns off both cache lookup and
        // storage. The key covers model and manifest identity, field size, tile size, overlap and
        // pre-resize. It leaves out thresholds and class filters, because those are applied after
        // the cache.
        string? proposalKey = BuildProposalCacheKey(
            options?.SourceCacheKey, modelPath, manifestPath,
            gray.Width, gray.Height,
            sourceTileSize, overlap, preResize.Width, preResize.Height);
        if (proposalKey != null && ProposalCache.TryGetValue(proposalKey, out Detection[][]? cachedProposals))
        {
            if (profile != null) profile.ProposalCacheHit = true;
            // On a hit no session pool is touched and no inference runs. The cached unfiltered
            // proposals go through the same filtering and two-stage NMS as a fresh run, using this
            // call's thresholds and classes.
            return FinalizeTileProposals(
                cachedProposals!, confidence, tileIou, dedupIou, selectedClasses,
                manifest.Postprocess.ClassAgnosticNms, maxDetections, profile);
        }

        // A cache key belongs to one field and model, while its thresholds may vary.
        // Store unfiltered proposals so post-hoc threshold changes do not force
        // another neural pass and per-plate settings remain independent.
        bool storeFullProposals = proposalKey != null;
        // With caching on, decoding keeps every class and every finite best-class score at or
        // above zero, so stored proposals can serve any later threshold. FinalizeTileProposals
        // applies the real cutoff in both modes.
        float decodeConfidence = storeFullProposals ? 0f : confidence;
        IReadOnlySet<int>? decodeClasses = storeFullProposals ? null : selectedClasses;
        profileStarted = Stopwatch.GetTimestamp();
        // The pool is created on first use for this model file and input geometry, then reused
        // across calls. Its construction time shows in SessionPool only on that first call.
        InferenceWorkerPool pool = GetWorkerPool(modelPath, manifest);
        if (profile != null)
        {
            profile.SetSessionPool(Stopwatch.GetTimestamp() - profileStarted);
        }

        // Each tile writes only its own slot, so the parallel loop needs no locking. The readers
        // below treat a null slot as an empty list.
        List<Detection>[] resultsByTile = new List<Detection>[tiles.Count];

        void ProcessTile(int tileIndex, SessionWorker worker)
        {
            TileWork tile = tiles[tileIndex];
            OpenCvSharp.Rect bounds;
            TileTransform? preparedTransform = null;
            // By default the tile reads the normalized field itself; the prescaled branch switches
            // to the grid.
            Mat modelInputSource = gray;
            if (usePreScaledGrid)
            {
                // Exact-grid tiles start at multiples of the tile size, so dividing gives the
                // column and row. Example: with tile 896 and a 448 network, a tile at x 1792 is
                // column 2 and reads grid columns 896 to 1343.
                int columnIndex = tile.X / sourceTileSize;
                int rowIndex = tile.Y / sourceTileSize;
                bounds = new OpenCvSharp.Rect(
                    columnIndex * manifest.Input.Width, rowIndex * manifest.Input.Height,
                    manifest.Input.Width, manifest.Input.Height);
                modelInputSource = preScaledGrid;
                // The transform maps network pixels back with separate X and Y scales and no
                // padding, because the grid cell fills the whole network input. With 896-pixel
                // tiles and a 448 network, ScaleX is 0.5, so network x 100 maps to 200 plus the
                // tile's X.
                preparedTransform = new TileTransform(
                    tile.X, tile.Y, tile.Width, tile.Height,
                    manifest.Input.Width / (float)tile.Width,
                    manifest.Input.Height / (float)tile.Height,
                    0f, 0f);
            }
            else
                bounds = new OpenCvSharp.Rect(tile.X, tile.Y, tile.Width, tile.Height);
            using Mat view = new(modelInputSource, bounds);
            // The tile origin and field size are passed so decoded boxes land in field coordinates
            // and are clamped to the field rather than to the tile.
            resultsByTile[tileIndex] = RunTile(
                view, worker, manifest, preResize, outputName,
                decodeConfidence, decodeClasses,
                tile.X, tile.Y, gray.Width, gray.Height,
                preparedTransform, profile);
        }
        profileStarted = Stopwatch.GetTimestamp();
        // ReserveSessionForField holds one worker for the whole field and runs the tiles in order
        // on the calling thread, leaving the other pool sessions to concurrent callers. The
        // finally block returns the worker even when a tile throws.
        if (options?.ReserveSessionForField == true)
        {
            bool profileSessionWait = profile != null;
            long sessionWaitStarted = profileSessionWait ? Stopwatch.GetTimestamp() : 0L;
            SessionWorker worker = pool.Rent();
            if (profile != null) profile.AddSessionWait(Stopwatch.GetTimestamp() - sessionWaitStarted);
            try
            {
                for (int tileIndex = 0; tileIndex < tiles.Count; tileIndex++)
                    ProcessTile(tileIndex, worker);
            }
            finally { pool.Return(worker); }
        }
        else Parallel.For(0, tiles.Count,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Min(parallelism, pool.Capacity) },
            tileIndex =>
            {
                // Each iteration rents a session for one tile and returns it in finally. The
                // degree of parallelism never exceeds the pool capacity. The pool's semaphore also
                // blocks renters from other concurrent calls, and time spent blocked is summed
                // into SessionWaitAggregate.
                bool profileSessionWait = profile != null;
                long sessionWaitStarted = profileSessionWait ? Stopwatch.GetTimestamp() : 0L;
                SessionWorker worker = pool.Rent();
                if (profile != null) profile.AddSessionWait(Stopwatch.GetTimestamp() - sessionWaitStarted);
                try { ProcessTile(tileIndex, worker); }
                finally { pool.Return(worker); }
            });
        profile?.SetTileExecutionWall(Stopwatch.GetTimestamp() - profileStarted);

        // This counts decoded proposals before any filtering or NMS. With caching on, it includes
        // low-confidence and unselected-class proposals.
        int rawCandidateCount = 0;
        for (int i = 0; i < resultsByTile.Length; i++) rawCandidateCount += resultsByTile[i]?.Count ?? 0;
        if (profile != null) profile.RawCandidateCount = rawCandidateCount;

        if (storeFullProposals)
        {
            profileStarted = Stopwatch.GetTimestamp();
            // Lists are copied into arrays so the cache holds per-tile data in tile order, the
            // same indexing FinalizeTileProposals uses on a later hit.
            Detection[][] storedProposals = new Detection[resultsByTile.Length][];
            for (int i = 0; i < resultsByTile.Length; i++)
                storedProposals[i] = resultsByTile[i]?.ToArray() ?? Array.Empty<Detection>();
            // This bounded exact cache makes iterative detection/filter tuning non-destructive
            // without turning the process into an unbounded model-result store.
            if (rawCandidateCount <= 500000)
            {
                // The entry's size is its candidate count, floored at 1. Entries share a
                // cache-wide limit of 500000 and expire after ten minutes without access. Example:
                // three fields of 200000 proposals cannot all stay resident at once.
                ProposalCache.Set(proposalKey!, storedProposals, new MemoryCacheEntryOptions
                {
                    Size = Math.Max(1, rawCandidateCount),
                    SlidingExpiration = TimeSpan.FromMinutes(10)
                });
            }
            if (profile != null) profile.SetCacheStorage(Stopwatch.GetTimestamp() - profileStarted);
        }

        // Fresh results take the same FinalizeTileProposals path as a cache hit, so both give the
        // same filtering and NMS for the same thresholds.
        return FinalizeTileProposals(resultsByTile, confidence, tileIou, dedupIou, selectedClasses,
            manifest.Postprocess.ClassAgnosticNms, maxDetections, profile);
    }

    /// <summary>
    /// Applies proposal filtering and two-pass NMS. Tiled inference first keeps the configured
    /// maximum for each source tile, so a separated cluster cannot be suppressed before every
    /// tile has contributed all locally relevant proposals.
    /// </summary>
    private static IReadOnlyList<Detection> FinalizeTileProposals(
        IReadOnlyList<Detection>?[] tileProposals,
        float confidence,
        float tileIou,
        float dedupIou,
        IReadOnlySet<int>? selectedClasses,
        bool classAgnostic,
        int maxDetections,
        Profile? profile = null)
    {
        // Each tile is filtered and NMS-reduced on its own first, capped at maxDetections per
        // tile. A tile with many strong boxes therefore cannot crowd out another tile's proposals
        // before the global pass.
        long profileStarted = Stopwatch.GetTimestamp();
        List<Detection> combined = new();
        for (int i = 0; i < tileProposals.Length; i++)
        {
            IReadOnlyList<Detection> filtered = FilterProposals(
                tileProposals[i] ?? Array.Empty<Detection>(), confidence, selectedClasses);
            IReadOnlyList<Detection> tileKept = ApplyNms(
                filtered, tileIou, classAgnostic, maxDetections);
            combined.AddRange(tileKept);
        }
        profile?.AddTilePostprocess(Stopwatch.GetTimestamp() - profileStarted);

        // The global cap is maxDetections times the tile count, computed as long and then clamped
        // to int. Example: 1000 per tile over 9 tiles allows up to 9000 final boxes, so the
        // per-tile cap is the effective limit, not a field-wide 1000.
        long maximumCombined = (long)maxDetections * Math.Max(1, tileProposals.Length);
        int finalCandidateLimit = (int)Math.Min(int.MaxValue, maximumCombined);
        profileStarted = Stopwatch.GetTimestamp();
        // The second NMS uses the dedup IoU to remove repeated boxes for the same object found by
        // overlapping neighbouring tiles.
        IReadOnlyList<Detection> finalKept = ApplyNms(
            combined, dedupIou, classAgnostic, finalCandidateLimit);
        if (profile != null)
        {
            profile.AddGlobalDeduplication(Stopwatch.GetTimestamp() - profileStarted);
            profile.FinalDetectionCount = finalKept.Count;
        }
        return finalKept;
    }

    /// <summary>Performs cheap exact filtering before a proposal advances to global NMS.</summary>
    private static List<Detection> FilterProposals(
        IReadOnlyList<Detection> proposals,
        float confidence,
        IReadOnlySet<int>? selectedClasses)
    {
        List<Detection> filtered = new(proposals.Count);
        for (int i = 0; i < proposals.Count; i++)
        {
            Detection candidate = proposals[i];
            // A score equal to the threshold passes. A null class set lets every class through.
            if (candidate.Confidence < confidence) continue;
            if (selectedClasses != null && !selectedClasses.Contains(candidate.ClassId)) continue;
            filtered.Add(candidate);
        }
        return filtered;
    }

    /// <summary>Fills a worker's input tensor from one tile, runs its session, and decodes the primary output.</summary>
    private static List<Detection> RunTile(Mat tile, SessionWorker worker, Manifest manifest, ResizeSpec preResize,
        string outputName, float confidence, IReadOnlySet<int>? selectedClasses, int offsetX, int offsetY,
        int fieldWidth, int fieldHeight, TileTransform? preparedTransform = null, Profile? profile = null)
    {
        long profileStarted = Stopwatch.GetTimestamp();
        TileTransform transform;
        // Prescaled grid cells already have the network size. They are copied into the planes
        // without resizing, and the transform computed by the caller is used as is.
        if (preparedTransform.HasValue)
        {
            FillInputPlanes(tile, manifest.Input.Width, manifest.Input.Height, worker.InputBuffer);
            transform = preparedTransform.Value;
        }
        else
            FillInputTensor(tile, manifest.Input.Width, manifest.Input.Height, preResize,
                offsetX, offsetY, worker.InputBuffer, out transform);
        profile?.AddInputPreparation(Stopwatch.GetTimestamp() - profileStarted);

        profileStarted = Stopwatch.GetTimestamp();
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = worker.Session.Run(worker.Inputs);
        profile?.AddInference(Stopwatch.GetTimestamp() - profileStarted);
        profileStarted = Stopwatch.GetTimestamp();

        DisposableNamedOnnxValue? output = null;
        foreach (DisposableNamedOnnxValue candidate in results)
        {
            // Outputs are matched by exact, case-sensitive name.
            if (string.Equals(candidate.Name, outputName, StringComparison.Ordinal))
            {
                output = candidate;
                break;
            }
        }
        if (output == null)
            throw new InvalidDataException($"YOLO output tensor '{outputName}' was not returned.");

        Tensor<float> tensor = output.AsTensor<float>();
        ReadOnlySpan<int> dimensions = tensor.Dimensions;
        // Only batch 1 is accepted. dimensions[1] is the channel count and dimensions[2] the
        // prediction count, matching the channel-major indexing in DecodeOutput.
        if (dimensions.Length != 3 || dimensions[0] != 1)
            throw new InvalidDataException("YOLO detection output must have shape [1, channels, predictions].");
        // For a dense tensor the span points into memory owned by results. Decoding must therefore
        // finish before the using declaration disposes them when the method exits. Other tensor
        // types are first copied into an array.
        ReadOnlySpan<float> values = tensor is DenseTensor<float> dense
            ? dense.Buffer.Span
            : Enumerable.ToArray(tensor);
        List<Detection> detections = DecodeOutput(values, dimensions[1], dimensions[2],
            manifest.Output.ClassCount, manifest.Output.Classes, confidence, selectedClasses,
            transform, fieldWidth, fieldHeight);
        profile?.AddDecode(Stopwatch.GetTimestamp() - profileStarted);
        return detections;
    }

    /// <summary>
    /// Returns reusable ONNX sessions for a model and input shape. The pool's gate caps
    /// simultaneous session use at its capacity.
    /// </summary>
    private static InferenceWorkerPool GetWorkerPool(string modelPath, Manifest manifest)
    {
        // The key combines the model's path-and-timestamp identity with the input name and size. A
        // rewritten model file or a different geometry gets its own pool, and key comparison
        // ignores case.
        string key = $"{BuildFileCacheKey(modelPath)}|{manifest.Input.Name}|" +
            $"{manifest.Input.Width}x{manifest.Input.Height}";
        // Lazy with ExecutionAndPublication makes racing callers share one construction, so
        // sessions load once per key. A Lazy built this way also stores a construction exception
        // and rethrows it for that key. Capacity is read from MaximumParallelSessions at creation
        // and stays fixed afterwards.
        return WorkerPools.GetOrAdd(key, _ => new Lazy<InferenceWorkerPool>(() => new InferenceWorkerPool(
            modelPath, manifest.Input.Name, manifest.Input.Width, manifest.Input.Height,
            MaximumParallelSessions), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>Creates one optimized ONNX Runtime CPU session.</summary>
    private static InferenceSession CreateSession(string modelPath)
    {
        using var options = new SessionOptions();
        // The session uses full graph optimization, sequential execution and one inter-op thread.
        // Concurrency comes from running several sessions at once rather than from inside one
        // graph.
        options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
        options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
        options.IntraOpNumThreads = IntraOpThreadsPerSession;
        options.InterOpNumThreads = 1;
        // Session diversity comes from parallel model evaluation. Keeping ORT's two
        // intra-op threads non-spinning prevents simultaneous sessions from oversubscribing.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        return new InferenceSession(modelPath, options);
    }

    /// <summary>
    /// Resamples the original complete field once with OpenCV's bilinear interpolation so
    /// non-overlapping source windows avoid repeated source-to-network resampling. Returns an
    /// empty Mat unless the field is an exact grid of non-overlapping source tiles.
    /// </summary>
    private static Mat BuildPreScaledGrid(
        Mat source,
        int sourceTileSize,
        int overlap,
        int networkWidth,
        int networkHeight,
        int columns,
        int rows)
    {
        Mat grid = new();
        // Any overlap, a non-positive size, or a field that the tile size does not divide evenly
        // returns the empty Mat, which the caller reads as "not used".
        if (overlap != 0 || sourceTileSize <= 0 || networkWidth <= 0 || networkHeight <= 0) return grid;
        if (source.Width % sourceTileSize != 0 || source.Height % sourceTileSize != 0) return grid;
        // The column and row counts must also match the exact division. BuildTileStarts produces
        // exactly that count when overlap is zero and the division is exact. Example: a 1792 by
        // 1344 field with tile 448 gives 4 by 3 tiles.
        if (columns != source.Width / sourceTileSize || rows != source.Height / sourceTileSize) return grid;
        // The grid measures columns times network width by rows times network height, so each
        // source tile maps onto one network-size cell. Example: 4 by 3 tiles of 896 pixels with a
        // 448 network give a 1792 by 1344 grid.
        Cv2.Resize(source, grid, new OpenCvSharp.Size(columns * networkWidth, rows * networkHeight),
            interpolation: InterpolationFlags.Linear);
        return grid;
    }

    /// <summary>Uses the cached file timestamp in place of rehashing an unchanged mebibyte-sized model.</summary>
    private static string BuildFileCacheKey(string path)
    {
        string fullPath = Path.GetFullPath(path);
        // A missing file gives zero ticks instead of throwing.
        long updatedTicks = File.Exists(fullPath)
            ? File.GetLastWriteTimeUtc(fullPath).Ticks
            : 0L;
        // The key is the full path, a bar, then the UTC write time in ticks. Touching a file
        // changes the key even when its content is unchanged, and content replaced without a
        // timestamp change keeps the old key.
        return $"{fullPath}|{updatedTicks}";
    }

    /// <summary>Binds full-view proposals to the exact source pixels and geometry that produced them.</summary>
    private static string? BuildProposalCacheKey(
        string? sourceCacheKey,
        string modelPath,
        string manifestPath,
        int sourceWidth,
        int sourceHeight,
        int tileSize,
        int overlap,
        int preResizeWidth,
        int preResizeHeight)
    {
        // A blank or null source key turns caching off for this call.
        if (string.IsNullOrWhiteSpace(sourceCacheKey)) return null;
        // Model identity and every value that changes tile geometry are part of the key. A
        // different tiling or pre-resize therefore never reuses proposals computed for another
        // layout.
        return $"{sourceCacheKey}|model={BuildFileCacheKey(modelPath)}|manifest={BuildFileCacheKey(manifestPath)}" +
            $"|shape={sourceWidth}x{sourceHeight}|tile={tileSize}|overlap={overlap}" +
            $"|preResize={preResizeWidth}x{preResizeHeight}";
    }

    /// <summary>
    /// Decodes one serialized YOLO tiles and returns boxes in the caller's source-pixel coordinate space.
    /// Coordinates are clamped to the source bounds rather than silently discarded at field boundaries.
    /// </summary>
    internal static List<Detection> DecodeOutput(ReadOnlySpan<float> values, int channels, int predictionCount,
        int classCount, IReadOnlyList<ClassSpec> classes, float confidenceThreshold,
        IReadOnlySet<int>? selectedClasses, int sourceWidth, int sourceHeight,
        float scale = 1f, float padX = 0f, float padY = 0f, int offsetX = 0, int offsetY = 0,
        int fieldWidth = 0, int fieldHeight = 0)
    {
        // Wraps the scalar letterbox parameters into a TileTransform that uses the same scale on
        // both axes.
        var transform = new TileTransform(offsetX, offsetY, sourceWidth, sourceHeight,
            scale, scale, padX, padY);
        // A field size of zero falls back to the source size, so boxes are then clamped to the
        // source image.
        return DecodeOutput(values, channels, predictionCount, classCount, classes,
            confidenceThreshold, selectedClasses, transform,
            fieldWidth > 0 ? fieldWidth : sourceWidth,
            fieldHeight > 0 ? fieldHeight : sourceHeight);
    }

    /// <summary>Decodes one normalized YOLO channel-major view into the detector's declared source geometry.</summary>
    private static List<Detection> DecodeOutput(ReadOnlySpan<float> values, int channels, int predictionCount,
        int classCount, IReadOnlyList<ClassSpec> classes, float confidenceThreshold,
        IReadOnlySet<int>? selectedClasses, TileTransform transform, int fieldWidth, int fieldHeight)
    {
        // The head must have at least four box channels plus one per manifest class; the indexing
        // below ignores any extra channels.
        if (predictionCount <= 0 || classCount <= 0 || channels < 4 + classCount)
            throw new InvalidDataException("YOLO detection output channel count does not match the manifest classes.");
        // checked turns an int overflow in channels times predictions into OverflowException, so
        // the length test never runs against a wrapped value.
        if (values.Length < checked(channels * predictionCount))
            throw new ArgumentException("YOLO output buffer is smaller than channels * predictions.", nameof(values));

        // The divisor is floored at 1e-6, so a zero scale cannot cause a division by zero.
        float inverseScaleX = 1f / Math.Max(1e-6f, transform.ScaleX);
        float inverseScaleY = 1f / Math.Max(1e-6f, transform.ScaleY);
        var detections = new List<Detection>();

        // Values are channel-major: channel c of prediction p sits at c * predictionCount + p.
        // Example: with 8400 predictions, the width of prediction 10 is at 2 * 8400 + 10 = 16810.
        for (int prediction = 0; prediction < predictionCount; prediction++)
        {
            int bestClass = -1;
            float bestScore = float.NegativeInfinity;
            for (int c = 0; c < classCount; c++)
            {
                float score = values[(4 + c) * predictionCount + prediction];
                // The negated comparison means a NaN score never becomes the best. On equal scores
                // the lower class index is kept.
                if (!(score > bestScore)) continue;
                bestScore = score;
                bestClass = c;
            }
            // The class filter tests the arg-max class, so a prediction whose best class is
            // unselected is dropped rather than falling back to a selected runner-up.
            // FilterProposals tests the same stored class, so cached and uncached runs agree.
            if (bestClass < 0 || selectedClasses != null && !selectedClasses.Contains(bestClass)) continue;
            // Infinite scores are dropped here. With a threshold of 0, the only other rejections
            // are negative scores.
            if (bestScore < confidenceThreshold || !float.IsFinite(bestScore)) continue;

            float cx = values[prediction];
            float cy = values[predictionCount + prediction];
            float width = values[2 * predictionCount + prediction];
            float height = values[3 * predictionCount + prediction];
            // Non-finite values and non-positive box sizes are discarded before any mapping.
            if (!float.IsFinite(cx) || !float.IsFinite(cy) || !float.IsFinite(width) || !float.IsFinite(height)
                || width <= 0f || height <= 0f) continue;

            // Each corner is un-padded, divided by the scale and shifted by the tile origin.
            // Example: network x1 of 90 with PadX 0, ScaleX 0.5 and OffsetX 1792 gives 90 / 0.5 +
            // 1792 = 1972.
            float x1 = (cx - width * 0.5f - transform.PadX) * inverseScaleX + transform.OffsetX;
            float y1 = (cy - height * 0.5f - transform.PadY) * inverseScaleY + transform.OffsetY;
            float x2 = (cx + width * 0.5f - transform.PadX) * inverseScaleX + transform.OffsetX;
            float y2 = (cy + height * 0.5f - transform.PadY) * inverseScaleY + transform.OffsetY;
            // Corners are clamped to the last pixel of the field, not the tile, so a box reaching
            // past the field edge keeps its visible part. Example: on a 2000-wide field, an x2 of
            // 2050 becomes 1999.
            x1 = Math.Clamp(x1, 0f, Math.Max(0, fieldWidth - 1));
            y1 = Math.Clamp(y1, 0f, Math.Max(0, fieldHeight - 1));
            x2 = Math.Clamp(x2, 0f, Math.Max(0, fieldWidth - 1));
            y2 = Math.Clamp(y2, 0f, Math.Max(0, fieldHeight - 1));
            // A box that collapses to zero width or height after clamping, such as one lying fully
            // outside the field, is dropped.
            if (x2 <= x1 || y2 <= y1) continue;

            string name = ClassName(classes, bestClass);
            detections.Add(new Detection(bestClass, name, bestScore, x1, y1, x2, y2));
        }
        return detections;
    }

    /// <summary>Selects a class or every class in descending confidence order, then suppresses overlaps.</summary>
    internal static IReadOnlyList<Detection> ApplyNms(IReadOnlyList<Detection> candidates, float iouThreshold,
        bool classAgnostic, int maxDetections)
    {
        // A null candidate list counts as empty. The caller's list is not reordered, because
        // sorting works on a copy.
        var sorted = new List<Detection>(candidates ?? Array.Empty<Detection>());
        // Sorting is by descending confidence. List.Sort is not stable, so the order among equal
        // confidences, and which of them survives, is not fixed.
        sorted.Sort((left, right) => right.Confidence.CompareTo(left.Confidence));

        var kept = new List<Detection>(Math.Min(sorted.Count, Math.Max(1, maxDetections)));
        // This is greedy NMS: each candidate is compared with every box kept so far, and the loop
        // stops once maxDetections boxes are kept. Cost grows with candidates times kept boxes.
        for (int i = 0; i < sorted.Count && kept.Count < maxDetections; i++)
        {
            Detection candidate = sorted[i];
            bool suppressed = false;
            for (int k = 0; k < kept.Count; k++)
            {
                Detection reference = kept[k];
                // In class-aware mode, only boxes of the same class suppress each other.
                if (!classAgnostic && reference.ClassId != candidate.ClassId) continue;
                // Suppression needs an IoU strictly above the threshold. A threshold of 1
                // therefore suppresses nothing, and 0 suppresses any positive overlap.
                if (IntersectionOverUnion(reference, candidate) > iouThreshold) { suppressed = true; break; }
            }
            if (!suppressed) kept.Add(candidate);
        }
        return kept;
    }

    /// <summary>Computes IoU for two decoded detections; degenerate boxes produce zero.</summary>
    private static float IntersectionOverUnion(Detection first, Detection second)
    {
        float left = Math.Max(first.X1, second.X1);
        float top = Math.Max(first.Y1, second.Y1);
        float right = Math.Min(first.X2, second.X2);
        float bottom = Math.Min(first.Y2, second.Y2);
        // Example: boxes (0,0,10,10) and (5,0,15,10) overlap in a 5 by 10 region. Intersection is
        // 50, union is 100 + 100 - 50 = 150, and IoU is about 0.33.
        float intersection = Math.Max(0f, right - left) * Math.Max(0f, bottom - top);
        float union = first.Width * first.Height + second.Width * second.Height - intersection;
        // The negated comparison also returns 0 when the union is zero or NaN, as with two
        // degenerate boxes.
        return !(union > 0f) ? 0f : intersection / union;
    }

    /// <summary>Validates the manifest fields required by the fixed network input and output contract.</summary>
    private static void ValidateManifest(Manifest manifest)
    {
        // Checks stop at the first failure. The layout, dtype and channel tests match what
        // SessionWorker and FillInputPlanes build: one NCHW float tensor of three planes.
        if (manifest.SchemaVersion <= 0) throw new InvalidDataException("Five model manifest schema_version must be positive.");
        if (!string.Equals(manifest.Input.Layout, "NCHW", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.Input.Dtype, "float32", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("YOLO adapter requires an NCHW float32 input.");
        if (manifest.Input.Channels != 3 || manifest.Input.Width <= 0 || manifest.Input.Height <= 0)
            throw new NotSupportedException("YOLO adapter currently requires a fixed three-channel input.");
        // Missing JSON objects are replaced with defaults on this manifest instance, which is the
        // one later cached, so downstream code reads them without null checks.
        manifest.Preprocess ??= new PreprocessSpec();
        manifest.Preprocess.Normalization ??= new NormalizationSpec();
        manifest.Preprocess.PreResize ??= new ResizeSpec();
        // The normalization mode must be fixed or one of the three quantile spellings. Anything
        // else, including an empty mode, is rejected.
        if (!UsesFixedNormalization(manifest.Preprocess.Normalization) &&
            !UsesQuantileNormalization(manifest.Preprocess.Normalization))
            throw new NotSupportedException("YOLO object segmentation supports fixed or linear-quantile input normalization.");
        if (UsesQuantileNormalization(manifest.Preprocess.Normalization))
        {
            if (manifest.Preprocess.Normalization.LowerQuantile < 0 ||
                manifest.Preprocess.Normalization.UpperQuantile > 1 ||
                manifest.Preprocess.Normalization.LowerQuantile >= manifest.Preprocess.Normalization.UpperQuantile)
                throw new InvalidDataException("YOLO quantile normalization requires 0 <= lower_quantile < upper_quantile <= 1.");
        }
        // Width and height must both be zero (no resize) or both be positive. One zero with one
        // positive, or any negative value, is rejected.
        if ((manifest.Preprocess.PreResize.Width == 0) != (manifest.Preprocess.PreResize.Height == 0) ||
            manifest.Preprocess.PreResize.Width < 0 || manifest.Preprocess.PreResize.Height < 0)
            throw new InvalidDataException("YOLO pre_resize must provide positive width and height, or omit both.");
        if (HasIntermediateResize(manifest.Preprocess.PreResize) &&
            !string.Equals(manifest.Preprocess.PreResize.Interpolation, "bilinear", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("YOLO pre_resize currently supports bilinear interpolation.");
        // BCN layout and centre-width-height boxes in network pixels are what DecodeOutput's
        // indexing and corner math assume.
        if (!string.Equals(manifest.Output.Layout, "BCN", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.Output.BoxFormat, "cxcywh-input-pixels", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("YOLO adapter requires BCN cxcywh output coordinates.");
        if (manifest.Output.ClassCount <= 0 || manifest.Output.Tensors.Length == 0 ||
            string.IsNullOrWhiteSpace(manifest.Output.Tensors[0].Name))
            throw new InvalidDataException("YOLO manifest must declare classes and its primary output tensor.");
    }

    /// <summary>Resolves a class name from the shared class map or falls back to the numeric identifier.</summary>
    private static string ClassName(IReadOnlyList<ClassSpec> classes, int classId)
    {
        // A linear search returns the first matching entry. A null name falls back to the id as
        // text; an empty name is returned as is.
        if (classes != null)
            for (int i = 0; i < classes.Count; i++)
                if (classes[i] != null && classes[i].Id == classId)
                    return classes[i].Name ?? classId.ToString();
        return classId.ToString();
    }

    /// <summary>Builds stride-aligned source windows whose last window remains inside a dimension.</summary>
    private static List<int> BuildTileStarts(int length, int tileSize, int overlap)
    {
        // The window is clamped to the dimension, so a short axis gets one window of its full
        // length. Overlap is capped one below the window, which keeps the stride at least 1.
        int actualSize = Math.Min(Math.Max(1, tileSize), Math.Max(1, length));
        int step = Math.Max(1, actualSize - Math.Min(overlap, actualSize - 1));
        var starts = new List<int>();
        int lastStart = Math.Max(0, length - actualSize);
        // Starts advance by the stride while below the last valid start. The final start is then
        // appended only if it differs from the last one added. Example: length 896, tile 448 and
        // overlap 0 give 0 and 448, with no duplicate.
        int value = 0;
        while (value < lastStart)
        {
            starts.Add(value);
            value += step;
        }
        if (starts.Count == 0 || starts[^1] != lastStart) starts.Add(lastStart);
        return starts;
    }

    /// <summary>Determines whether the manifested normalization mode requests linear-quantile stretching.</summary>
    public static bool UsesQuantileNormalization(NormalizationSpec? normalization)
    {
        // The mode is trimmed and compared case-insensitively; linear-quantile, quantile and
        // percentile all select the same stretch.
        string? mode = normalization?.Mode?.Trim();
        return mode?.Equals("linear-quantile", StringComparison.OrdinalIgnoreCase) == true ||
               mode?.Equals("quantile", StringComparison.OrdinalIgnoreCase) == true ||
               mode?.Equals("percentile", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>Recognizes the explicit source-preserving normalization mode.</summary>
    private static bool UsesFixedNormalization(NormalizationSpec? normalization)
        => string.Equals(normalization?.Mode?.Trim(), "fixed", StringComparison.OrdinalIgnoreCase);

    /// <summary>Determines whether a complete field should undergo controlled intermediate resampling.</summary>
    private static bool HasIntermediateResize(ResizeSpec? resize)
        => resize is { Width: > 0, Height: > 0 };

    /// <summary>Applies an optional caller-owned square scale while retaining model metadata otherwise.</summary>
    private static ResizeSpec ResolveIntermediateResize(ResizeSpec? metadata, int? overrideSize)
    {
        if (overrideSize == null) return metadata ?? new ResizeSpec();
        // A caller override of zero or less clears the pre-resize even when the manifest defines
        // one.
        return overrideSize.Value <= 0
            ? new ResizeSpec()
            : new ResizeSpec { Width = overrideSize.Value, Height = overrideSize.Value, Interpolation = "bilinear" };
    }

    /// <summary>Converts acquisition-bit-depth Five layers into deterministic quantile-stretched 8-bit imagery.</summary>
    internal static Mat PrepareSource(Mat source, NormalizationSpec? normalization)
    {
        // Single-channel sources skip the grayscale copy and are stretched directly.
        // StretchByQuantiles returns a new Mat, so the caller's source is left unmodified.
        if (source.Channels() == 1 && UsesQuantileNormalization(normalization))
            return StretchByQuantiles(source, normalization!.LowerQuantile, normalization.UpperQuantile);

        Mat gray = new();
        // Three- and four-channel inputs are read as BGR and BGRA; any other channel count throws.
        if (source.Channels() == 1) source.CopyTo(gray);
        else if (source.Channels() == 3) Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        else if (source.Channels() == 4) Cv2.CvtColor(source, gray, ColorConversionCodes.BGRA2GRAY);
        else throw new NotSupportedException($"Unsupported source channel count: {source.Channels()}.");

        if (UsesQuantileNormalization(normalization))
        {
            Mat stretched = StretchByQuantiles(gray, normalization!.LowerQuantile, normalization.UpperQuantile);
            gray.Dispose();
            return stretched;
        }

        // Fixed mode keeps 8-bit data as the copy made above. 16-bit data is scaled by 255 /
        // 65535, so 65535 becomes 255 and 32768 about 128. Other depths are converted with scale 1
        // and saturated to 0 to 255.
        if (gray.Depth() == MatType.CV_8U) return gray;

        Mat normalized = new();
        double scale = gray.Depth() == MatType.CV_16U ? 255.0 / 65535.0 : 1.0;
        gray.ConvertTo(normalized, MatType.CV_8UC1, scale, 0);
        gray.Dispose();
        return normalized;
    }

    /// <summary>
    /// Applies one full-field linear transform to 8-bit and 16-bit layers.
    /// </summary>
    private static unsafe Mat StretchByQuantiles(Mat gray, double lowerQuantile, double upperQuantile)
    {
        // Histograms are dense: 256 bins for 8-bit and 65536 for 16-bit. Any other depth is first
        // converted to 16-bit with rounding and saturation, so values outside 0 to 65535 are
        // clipped before counting.
        Mat histogramSource = gray;
        Mat? ownedSource = null;
        int bins;
        if (gray.Depth() == MatType.CV_8U) bins = 256;
        else if (gray.Depth() == MatType.CV_16U) bins = 65536;
        else
        {
            ownedSource = new Mat();
            gray.ConvertTo(ownedSource, MatType.CV_16UC1, 1.0, 0);
            histogramSource = ownedSource;
            bins = 65536;
        }

        try
        {
            long[] histogram = new long[bins];
            if (histogramSource.Depth() == MatType.CV_8U)
            {
                for (int y = 0; y < histogramSource.Height; y++)
                {
                    // Rows are addressed through Step, so padded or region-of-interest Mats are
                    // read correctly without a continuous buffer.
                    byte* row = (byte*)histogramSource.DataPointer + y * histogramSource.Step();
                    for (int x = 0; x < histogramSource.Width; x++) histogram[row[x]]++;
                }
            }
            else
            {
                for (int y = 0; y < histogramSource.Height; y++)
                {
                    ushort* row = (ushort*)((byte*)histogramSource.DataPointer + y * histogramSource.Step());
                    for (int x = 0; x < histogramSource.Width; x++) histogram[row[x]]++;
                }
            }

            // checked guards the pixel count, which the quantile lookups use as the histogram
            // total.
            long count = checked((long)histogramSource.Width * histogramSource.Height);
            double lowest = QuantileFromHistogram(histogram, count, lowerQuantile);
            double highest = QuantileFromHistogram(histogram, count, upperQuantile);
            // Example: quantiles of 1000 and 3550 give scale 0.1, so 1000 maps to 0, 2275 to about
            // 128 and 3550 to 255, and values outside that range saturate. A flat image with equal
            // quantiles uses divisor 1 and maps to 0.
            double scale = 255.0 / Math.Max(1.0, highest - lowest);
            Mat result = new();
            histogramSource.ConvertTo(result, MatType.CV_8UC1, scale, -lowest * scale);
            return result;
        }
        finally
        {
            // Only the temporary 16-bit conversion is disposed; the input Mat stays with the
            // caller.
            ownedSource?.Dispose();
        }
    }

    /// <summary>Finds the quantile rank from a dense channel histogram.</summary>
    private static double QuantileFromHistogram(long[] histogram, long count, double quantile)
    {
        if (count <= 0) return 0;
        // The rank is the zero-based position q * (count - 1), interpolated linearly between the
        // two neighbouring ranks. Example: 100 pixels and q 0.01 give rank 0.99, so the result
        // lies 99% of the way from the smallest value to the second smallest.
        double rank = Math.Clamp(quantile, 0, 1) * (count - 1);
        long lower = (long)Math.Floor(rank);
        long upper = (long)Math.Ceiling(rank);
        int lowerValue = ValueAtRank(histogram, lower);
        if (lower == upper) return lowerValue;
        int upperValue = ValueAtRank(histogram, upper);
        double weight = rank - lower;
        return lowerValue + (upperValue - lowerValue) * weight;
    }

    /// <summary>Returns the histogram value at a zero-based cumulative rank.</summary>
    private static int ValueAtRank(long[] histogram, long rank)
    {
        // Returns the first value whose running count exceeds the rank. Example: with 3 pixels at
        // 0 and 2 at 5, rank 2 gives 0 and rank 3 gives 5. Each call scans from value 0, so a
        // 16-bit lookup can take up to 65536 steps.
        long cumulative = 0;
        for (int value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (cumulative > rank) return value;
        }
        // This is reached only when the rank is at least the total count.
        return histogram.Length - 1;
    }

    /// <summary>
    /// Optionally resamples the source tile with Pillow-compatible bilinear filtering, then centers it on
    /// the network canvas with gray padding. The grayscale tile is replicated into the model's three input planes.
    /// </summary>
    private static void FillInputTensor(Mat source, int networkWidth, int networkHeight, ResizeSpec preResize,
        int offsetX, int offsetY, float[] values, out TileTransform transform)
    {
        // The buffer must hold three network-size planes. The multiplication is checked, so an
        // oversized network throws OverflowException rather than passing the length test.
        int plane = checked(networkWidth * networkHeight);
        if (values == null || values.Length < checked(plane * 3))
            throw new ArgumentException("The reusable ONNX input buffer is too small.", nameof(values));

        Mat oriented = source;
        Mat? resampled = null;
        float preScaleX = 1f, preScaleY = 1f;
        // Pre-resize runs only when configured and the tile is not already that size. Its factors
        // are multiplied into the final transform. Example: an 896 tile with pre-resize 448 gets
        // factor 0.5.
        if (HasIntermediateResize(preResize) && (source.Width != preResize.Width || source.Height != preResize.Height))
        {
            resampled = ResizePillowBilinear(source, preResize.Width, preResize.Height);
            oriented = resampled;
            preScaleX = preResize.Width / (float)source.Width;
            preScaleY = preResize.Height / (float)source.Height;
        }

        try
        {
            // A tile already at network size is copied directly without letterboxing, and the
            // pre-scale alone forms the transform.
            if (oriented.Width == networkWidth && oriented.Height == networkHeight)
            {
                FillInputPlanes(oriented, networkWidth, networkHeight, values);
                transform = new TileTransform(offsetX, offsetY, source.Width, source.Height,
                    preScaleX, preScaleY, 0f, 0f);
                return;
            }

            // The letterbox scale keeps the aspect ratio by fitting the tighter axis. Example: a
            // 300 by 200 tile on a 448 by 448 network gives scale about 1.493, a 448 by 299 image
            // and a top margin of (448 - 299) / 2 = 74.
            float scale = Math.Min(networkWidth / (float)oriented.Width, networkHeight / (float)oriented.Height);
            int resizedWidth = Math.Max(1, (int)Math.Round(oriented.Width * scale));
            int resizedHeight = Math.Max(1, (int)Math.Round(oriented.Height * scale));
            int left = (networkWidth - resizedWidth) / 2;
            int top = (networkHeight - resizedHeight) / 2;

            using Mat resized = new();
            Cv2.Resize(oriented, resized, new OpenCvSharp.Size(resizedWidth, resizedHeight), interpolation: InterpolationFlags.Linear);
            // When the fitted image fills the canvas exactly, no padding is needed and it is
            // copied directly.
            if (left == 0 && top == 0 && resizedWidth == networkWidth && resizedHeight == networkHeight)
            {
                FillInputPlanes(resized, networkWidth, networkHeight, values);
                transform = new TileTransform(offsetX, offsetY, source.Width, source.Height,
                    preScaleX * scale, preScaleY * scale, 0f, 0f);
                return;
            }
            using Mat canvas = new(networkHeight, networkWidth, MatType.CV_8UC1, Scalar.All(114));
            using Mat target = new(canvas, new OpenCvSharp.Rect(left, top, resizedWidth, resizedHeight));
            // The resized tile is copied centred into a canvas filled with gray 114. The same left
            // and top become PadX and PadY, so decoding can subtract them. Example from above:
            // network y 74 maps back to tile row 0.
            resized.CopyTo(target);
            FillInputPlanes(canvas, networkWidth, networkHeight, values);
            transform = new TileTransform(offsetX, offsetY, source.Width, source.Height,
                preScaleX * scale, preScaleY * scale, left, top);
        }
        finally
        {
            // The pre-resized intermediate is disposed on every path, including the early returns
            // above.
            resampled?.Dispose();
        }
    }

    /// <summary>Resamples an 8-bit grayscale image with Pillow-compatible anti-aliased bilinear filtering.</summary>
    private static unsafe Mat ResizePillowBilinear(Mat source, int outputWidth, int outputHeight)
    {
        if (source.Type() != MatType.CV_8UC1)
            throw new ArgumentException("Pillow-compatible resize requires an 8-bit grayscale image.", nameof(source));

        // The resize is separable. Rows are first resampled horizontally into an intermediate of
        // source height by output width, rounded back to 8 bits; then columns are resampled
        // vertically.
        ResampleCoefficients horizontal = BuildBilinearCoefficients(source.Width, outputWidth);
        ResampleCoefficients vertical = BuildBilinearCoefficients(source.Height, outputHeight);
        using Mat intermediate = new(source.Height, outputWidth, MatType.CV_8UC1);
        Mat result = new(outputHeight, outputWidth, MatType.CV_8UC1);

        for (int inputY = 0; inputY < source.Height; inputY++)
        {
            byte* inputRow = (byte*)source.DataPointer + inputY * source.Step();
            byte* intermediateRow = (byte*)intermediate.DataPointer + inputY * intermediate.Step();
            for (int outputX = 0; outputX < outputWidth; outputX++)
            {
                // Weights are fixed point with 22 fraction bits, and starting the sum at 1 << 21
                // adds one half so the shift rounds. Example: weights 0.25 and 0.75 on pixels 100
                // and 200 sum to 175, plus one half, which the shift floors to 175.
                int fixedPoint = 1 << 21;
                int start = horizontal.Starts[outputX];
                int count = horizontal.Counts[outputX];
                int weightBase = outputX * horizontal.KernelSize;
                for (int j = 0; j < count; j++)
                    fixedPoint += inputRow[start + j] * horizontal.Weights[weightBase + j];
                // The clamp absorbs rounded weight sums that slightly exceed one.
                intermediateRow[outputX] = (byte)Math.Clamp(fixedPoint >> 22, 0, 255);
            }
        }

        for (int outputY = 0; outputY < outputHeight; outputY++)
        {
            byte* outputRow = (byte*)result.DataPointer + outputY * result.Step();
            int start = vertical.Starts[outputY];
            int count = vertical.Counts[outputY];
            int weightBase = outputY * vertical.KernelSize;
            for (int outputX = 0; outputX < outputWidth; outputX++)
            {
                int fixedPoint = 1 << 21;
                for (int j = 0; j < count; j++)
                {
                    // The vertical pass reads its taps from successive intermediate rows at the
                    // same column.
                    byte* intermediateRow = (byte*)intermediate.DataPointer + (start + j) * intermediate.Step();
                    fixedPoint += intermediateRow[outputX] * vertical.Weights[weightBase + j];
                }
                outputRow[outputX] = (byte)Math.Clamp(fixedPoint >> 22, 0, 255);
            }
        }
        return result;
    }

    /// <summary>Builds separable bilinear support identical in shape and normalization to Pillow's resize.</summary>
    private static ResampleCoefficients BuildBilinearCoefficients(int inputSize, int outputSize)
    {
        // When downsampling, the support widens to the scale, spreading each output over more
        // inputs; upsampling keeps support 1. Example: 896 to 448 gives scale 2, support 2 and a
        // kernel slot size of 5.
        double scale = inputSize / (double)outputSize;
        double filterScale = Math.Max(1.0, scale);
        double support = filterScale;
        int kernelSize = checked((int)Math.Ceiling(support) * 2 + 1);
        int[] starts = new int[outputSize];
        int[] counts = new int[outputSize];
        int[] weights = new int[checked(outputSize * kernelSize)];
        double inverseScale = 1.0 / filterScale;
        for (int output = 0; output < outputSize; output++)
        {
            double center = (output + 0.5) * scale;
            // Start and end round to nearest by adding 0.5 before the int cast, and are clipped to
            // the input. Example: for 896 to 448, output 0 has centre 1.0 and uses inputs 0 to 2;
            // output 1 has centre 3.0 and uses inputs 1 to 4.
            int start = (int)(center - support + 0.5);
            if (start < 0) start = 0;
            int end = (int)(center + support + 0.5);
            if (end > inputSize) end = inputSize;
            int count = end - start;
            starts[output] = start;
            counts[output] = count;
            double sum = 0;
            double[] raw = new double[count];
            for (int sample = 0; sample < count; sample++)
            {
                // The weight is a triangle on distance scaled by the filter width. Example: output
                // 1 above gets raw weights 0.25, 0.75, 0.75 and 0.25, normalized to 0.125, 0.375,
                // 0.375 and 0.125.
                double distance = Math.Abs(((sample + start) - center + 0.5) * inverseScale);
                double weight = distance < 1.0 ? 1.0 - distance : 0.0;
                raw[sample] = weight;
                sum += weight;
            }
            int target = output * kernelSize;
            // Weights are normalized to sum to one and stored as 22-bit fixed point (4194304 is 2
            // to the 22nd). A window whose weights are all zero stays zero.
            if (sum != 0)
                for (int sample = 0; sample < count; sample++)
                {
                    double normalized = raw[sample] / sum;
                    weights[target + sample] = (int)(normalized * 4194304.0 + 0.5);
                }
        }
        return new ResampleCoefficients(kernelSize, starts, counts, weights);
    }

    /// <summary>Converts one 8-bit grayscale image into three identical normalized input planes.</summary>
    private static unsafe void FillInputPlanes(Mat source, int width, int height, float[] values)
    {
        int plane = checked(width * height);
        // The array is pinned so vector stores can write through a pointer. Each value goes to
        // offsets 0, plane and 2 * plane, giving three identical planes in CHW order.
        fixed (float* sourcePtr = values)
        {
            const float inverseMaximum = 1f / 255f;
            Vector256<float> inverseMaximumVector = Vector256.Create(inverseMaximum);
            for (int y = 0; y < height; y++)
            {
                // The source must be 8-bit and at least width by height. Callers pass a
                // network-size grid cell, canvas or resized image.
                byte* row = (byte*)source.DataPointer + y * source.Step();
                int offset = y * width;
                int x = 0;
                // AVX2 widens eight bytes straight to eight int32 values; the AVX plus SSE4.1
                // branch does the same as two groups of four. Both multiply by 1/255, so 255
                // becomes 1.0 and 128 about 0.502. The scalar loop then handles the last width % 8
                // pixels, or the whole row when neither instruction set is present.
                if (Avx2.IsSupported)
                {
                    for (int limit = width - width % 8; x < limit; x += 8)
                    {
                        Vector256<float> normalized = Avx.Multiply(
                            Avx.ConvertToVector256Single(Avx2.ConvertToVector256Int32(row + x)),
                            inverseMaximumVector);
                        int destination = offset + x;
                        // These 256-bit stores do not require the destination to be 32-byte
                        // aligned.
                        Avx.Store(sourcePtr + destination, normalized);
                        Avx.Store(sourcePtr + plane + destination, normalized);
                        Avx.Store(sourcePtr + 2 * plane + destination, normalized);
                    }
                }
                else if (Avx.IsSupported && Sse41.IsSupported)
                {
                    for (int limit = width - width % 8; x < limit; x += 8)
                    {
                        Vector128<int> low = Sse41.ConvertToVector128Int32(row + x);
                        Vector128<int> high = Sse41.ConvertToVector128Int32(row + x + 4);
                        Vector256<float> normalized = Avx.Multiply(
                            Vector256.Create(Sse2.ConvertToVector128Single(low), Sse2.ConvertToVector128Single(high)),
                            inverseMaximumVector);
                        int destination = offset + x;
                        Avx.Store(sourcePtr + destination, normalized);
                        Avx.Store(sourcePtr + plane + destination, normalized);
                        Avx.Store(sourcePtr + 2 * plane + destination, normalized);
                    }
                }
                for (; x < width; x++)
                {
                    float value = row[x] * inverseMaximum;
                    int destination = offset + x;
                    sourcePtr[destination] = value;
                    sourcePtr[plane + destination] = value;
                    sourcePtr[2 * plane + destination] = value;
                }
            }
        }
    }

    /// <summary>Caches immutable worker pools by physical model file and session input geometry.</summary>
    private static readonly ConcurrentDictionary<string, Lazy<InferenceWorkerPool>> WorkerPools =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Caches validated manifests by physical file identity.</summary>
    private static readonly ConcurrentDictionary<string, Manifest> ManifestCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Caches full-view neural proposals for exact repeated field/model/geometry requests.</summary>
    private static readonly MemoryCache ProposalCache = new(new MemoryCacheOptions { SizeLimit = 500000 });

    /// <summary>JSON deserialization target for the stable Five model export contract.</summary>
    public sealed class Manifest
    {
        /// <summary>
        /// Each property maps to a snake_case key, and a missing key keeps the default shown.
        /// Sub-objects start non-null, but an explicit JSON null sets them to null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("task")] public string Task { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("adapter")] public string Adapter { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("input")] public InputSpec Input { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("preprocess")] public PreprocessSpec Preprocess { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("output")] public OutputSpec Output { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("postprocess")] public PostprocessSpec Postprocess { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("tiling")] public TilingSpec Tiling { get; set; } = new();
    }

    /// <summary>Describes the fixed network input tensor expected by a model manifest.</summary>
    public sealed class InputSpec
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "images";
        [System.Text.Json.Serialization.JsonPropertyName("layout")] public string Layout { get; set; } = "NCHW";
        [System.Text.Json.Serialization.JsonPropertyName("dtype")] public string Dtype { get; set; } = "float32";
        [System.Text.Json.Serialization.JsonPropertyName("channels")] public int Channels { get; set; } = 3;
        /// <summary>
        /// These defaults describe a 448 by 448 three-channel float input named images when the
        /// manifest omits them.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("height")] public int Height { get; set; } = 448;
        [System.Text.Json.Serialization.JsonPropertyName("width")] public int Width { get; set; } = 448;
        [System.Text.Json.Serialization.JsonPropertyName("semantic")] public string Semantic { get; set; } = "unassigned";
    }

    /// <summary>Records source and image-processing conventions embedded in model metadata.</summary>
    public sealed class PreprocessSpec
    {
        [System.Text.Json.Serialization.JsonPropertyName("source")] public string Source { get; set; } = "raw-wavelength";
        [System.Text.Json.Serialization.JsonPropertyName("normalization")] public NormalizationSpec Normalization { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("pre_resize")] public ResizeSpec PreResize { get; set; } = new();
    }

    /// <summary>Normalization constants used by artifacts compatible with the shared ML contract.</summary>
    public sealed class NormalizationSpec
    {
        /// <summary>
        /// The default is fixed mode. Quantiles 0.01 and 0.999 apply only when a quantile mode is
        /// selected.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("mode")] public string Mode { get; set; } = "fixed";
        [System.Text.Json.Serialization.JsonPropertyName("lower_quantile")] public double LowerQuantile { get; set; } = 0.01;
        [System.Text.Json.Serialization.JsonPropertyName("upper_quantile")] public double UpperQuantile { get; set; } = 0.999;
        [System.Text.Json.Serialization.JsonPropertyName("black_point")] public int? BlackPoint { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("white_point")] public int? WhitePoint { get; set; }
    }

    /// <summary>Optional global downsampling before YOLO letterboxing; identity when unspecified.</summary>
    public sealed class ResizeSpec
    {
        /// <summary>
        /// Both are zero by default, which HasIntermediateResize reads as no resize.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("width")] public int Width { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("height")] public int Height { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("interpolation")] public string Interpolation { get; set; } = "bilinear";
    }

    /// <summary>Identifies the detector head, class namespace, and output tensor consumed by this runner.</summary>
    public sealed class OutputSpec
    {
        /// <summary>
        /// After validation ClassCount is positive. Classes supplies display names only, and ids it
        /// lacks fall back to the number.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("class_count")] public int ClassCount { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("tensors")] public TensorSpec[] Tensors { get; set; } = Array.Empty<TensorSpec>();
        [System.Text.Json.Serialization.JsonPropertyName("layout")] public string Layout { get; set; } = "BCN";
        [System.Text.Json.Serialization.JsonPropertyName("box_format")] public string BoxFormat { get; set; } = "cxcywh-input-pixels";
        [System.Text.Json.Serialization.JsonPropertyName("class_scores")] public string ClassScores { get; set; } = "sigmoid-probabilities";
        [System.Text.Json.Serialization.JsonPropertyName("classes")] public ClassSpec[] Classes { get; set; } = Array.Empty<ClassSpec>();
        [System.Text.Json.Serialization.JsonPropertyName("mask_coefficients")] public string MaskCoefficients { get; set; } = "none";
        [System.Text.Json.Serialization.JsonPropertyName("prototype_tensor")] public string PrototypeTensor { get; set; } = "";
    }

    /// <summary>Names one exported ONNX tensor and its declared scalar contract.</summary>
    public sealed class TensorSpec
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "output0";
        /// <summary>
        /// Shape entries are kept as raw JSON elements, so both numeric and named dimensions parse.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("shape")] public System.Text.Json.JsonElement[] Shape { get; set; } = Array.Empty<System.Text.Json.JsonElement>();
        [System.Text.Json.Serialization.JsonPropertyName("dtype")] public string Dtype { get; set; } = "float32";
    }

    /// <summary>Associates a stable numeric class identifier with its human-readable name.</summary>
    public sealed class ClassSpec
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public int Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    }

    /// <summary>Provides default detection thresholds and class filters for a model.</summary>
    public sealed class PostprocessSpec
    {
        /// <summary>
        /// Defaults apply when keys are absent: confidence 0.25, IoU 0.7, 1000 detections per tile,
        /// class-aware NMS and no class filter. A missing dedup threshold falls back to the IoU
        /// threshold.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("confidence_threshold")] public float ConfidenceThreshold { get; set; } = 0.25f;
        [System.Text.Json.Serialization.JsonPropertyName("iou_threshold")] public float IouThreshold { get; set; } = 0.7f;
        [System.Text.Json.Serialization.JsonPropertyName("dedup_iou_threshold")] public float? DedupIouThreshold { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("max_detections")] public int MaxDetections { get; set; } = 1000;
        [System.Text.Json.Serialization.JsonPropertyName("class_agnostic_nms")] public bool ClassAgnosticNms { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("selected_class_ids")] public int[] SelectedClassIds { get; set; } = Array.Empty<int>();
    }

    /// <summary>Describes exported source-window geometry and cross-window merge strategy.</summary>
    public sealed class TilingSpec
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        /// <summary>
        /// The defaults are 448-pixel windows with 56 pixels of overlap, which gives a stride of
        /// 392.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("source_tile_size")] public int SourceTileSize { get; set; } = 448;
        [System.Text.Json.Serialization.JsonPropertyName("overlap")] public int Overlap { get; set; } = 56;
        [System.Text.Json.Serialization.JsonPropertyName("merge")] public string Merge { get; set; } = "global-class-aware-nms";
    }

    /// <summary>Optional per-run overrides that shadow model manifest postprocessing and tiling settings.</summary>
    public sealed class Options
    {
        /// <summary>
        /// Null leaves the manifest value in place; each option resolves independently in
        /// RunDetectionsCore.
        /// </summary>
        public float? ConfidenceThreshold { get; init; }
        public float? IouThreshold { get; init; }
        public float? DedupIouThreshold { get; init; }
        public int? MaxDetections { get; init; }
        /// <summary>
        /// An empty collection, the default, means no override, not "select no classes".
        /// </summary>
        public IReadOnlyCollection<int> ClassIds { get; init; } = Array.Empty<int>();
        public int? SourceTileSize { get; init; }
        public int? TileOverlap { get; init; }
        /// <summary>
        /// This is the side of a square pre-resize; zero or less disables pre-resize for this call.
        /// </summary>
        public int? PreResizeSize { get; init; }
        public int? MaxParallelSessions { get; init; }
        /// <summary>
        /// A non-blank value turns on the proposal cache. The key depends on it alone to tell apart
        /// different source images of the same size.
        /// </summary>
        public string? SourceCacheKey { get; init; }
        /// <summary>
        /// Only an explicit false disables the whole-field prescale; null and true both allow it.
        /// </summary>
        public bool? EnableWholeFieldPreScale { get; init; }
        /// <summary>
        /// When true, the field runs its tiles in order on one rented session instead of in
        /// parallel.
        /// </summary>
        public bool ReserveSessionForField { get; init; }
        public Profile? Timings { get; init; }
    }

    /// <summary>Reports disjoint neural phases for one field.</summary>
    public sealed class Profile
    {
        /// <summary>
        /// Raw Stopwatch tick counts, converted by the public TimeSpan properties using
        /// Stopwatch.Frequency.
        /// </summary>
        private long _totalTicks;
        private long _setupTicks;
        private long _sourcePreparationTicks;
        private long _tilePlanningTicks;
        private long _wholeFieldPreScaleTicks;
        private long _sessionPoolTicks;
        private long _tileExecutionWallTicks;
        private long _sessionWaitAggregateTicks;
        private long _inputPreparationAggregateTicks;
        private long _inferenceAggregateTicks;
        private long _decodeAggregateTicks;
        private long _tilePostprocessTicks;
        private long _globalDedupTicks;
        private long _cacheStorageTicks;
        public TimeSpan Total => ToTimeSpan(_totalTicks);
        public TimeSpan Setup => ToTimeSpan(_setupTicks);
        public TimeSpan SourcePreparation => ToTimeSpan(_sourcePreparationTicks);
        public TimeSpan TilePlanning => ToTimeSpan(_tilePlanningTicks);
        public TimeSpan WholeFieldPreScale => ToTimeSpan(_wholeFieldPreScaleTicks);
        public TimeSpan SessionPool => ToTimeSpan(_sessionPoolTicks);
        public TimeSpan TileExecutionWall => ToTimeSpan(_tileExecutionWallTicks);
        /// <summary>Sums workers' waits for a reusable ONNX session; concurrent waits overlap in wall time.</summary>
        public TimeSpan SessionWaitAggregate => ToTimeSpan(_sessionWaitAggregateTicks);
        public TimeSpan InputPreparationAggregate => ToTimeSpan(_inputPreparationAggregateTicks);
        public TimeSpan InferenceAggregate => ToTimeSpan(_inferenceAggregateTicks);
        public TimeSpan DecodeAggregate => ToTimeSpan(_decodeAggregateTicks);
        public TimeSpan TilePostprocess => ToTimeSpan(_tilePostprocessTicks);
        public TimeSpan GlobalDeduplication => ToTimeSpan(_globalDedupTicks);
        public TimeSpan CacheStorage => ToTimeSpan(_cacheStorageTicks);
        public int TileCount { get; internal set; }
        public int RawCandidateCount { get; internal set; }
        public int FinalDetectionCount { get; internal set; }
        public bool ProposalCacheHit { get; internal set; }
        public bool UsedWholeFieldPreScale { get; internal set; }

        /// <summary>
        /// Called at the start of every run so counters and flags do not carry over from a previous
        /// field.
        /// </summary>
        internal void Reset()
        {
            _totalTicks = 0;
            _setupTicks = 0;
            _sourcePreparationTicks = 0;
            _tilePlanningTicks = 0;
            _wholeFieldPreScaleTicks = 0;
            _sessionPoolTicks = 0;
            _tileExecutionWallTicks = 0;
            _sessionWaitAggregateTicks = 0;
            _inputPreparationAggregateTicks = 0;
            _inferenceAggregateTicks = 0;
            _decodeAggregateTicks = 0;
            _tilePostprocessTicks = 0;
            _globalDedupTicks = 0;
            _cacheStorageTicks = 0;
            TileCount = 0;
            RawCandidateCount = 0;
            FinalDetectionCount = 0;
            ProposalCacheHit = false;
            UsedWholeFieldPreScale = false;
        }

        /// <summary>
        /// Set methods record one phase timed on the calling thread.
        /// </summary>
        internal void SetTotal(long ticks) => _totalTicks = ticks;
        internal void SetSetup(long ticks) => _setupTicks = ticks;
        internal void SetSourcePreparation(long ticks) => _sourcePreparationTicks = ticks;
        internal void SetTilePlanning(long ticks) => _tilePlanningTicks = ticks;
        internal void SetWholeFieldPreScale(long ticks) => _wholeFieldPreScaleTicks = ticks;
        internal void SetSessionPool(long ticks) => _sessionPoolTicks = ticks;
        internal void SetTileExecutionWall(long ticks) => _tileExecutionWallTicks = ticks;
        /// <summary>
        /// Per-tile phases arrive from parallel workers, so they are summed atomically. These
        /// aggregates can exceed TileExecutionWall when tiles run at the same time.
        /// </summary>
        internal void AddSessionWait(long ticks) => Interlocked.Add(ref _sessionWaitAggregateTicks, ticks);
        internal void AddInputPreparation(long ticks) => Interlocked.Add(ref _inputPreparationAggregateTicks, ticks);
        internal void AddInference(long ticks) => Interlocked.Add(ref _inferenceAggregateTicks, ticks);
        internal void AddDecode(long ticks) => Interlocked.Add(ref _decodeAggregateTicks, ticks);
        /// <summary>
        /// These two are added only from the thread running FinalizeTileProposals, so a plain
        /// addition is used.
        /// </summary>
        internal void AddTilePostprocess(long ticks) => _tilePostprocessTicks += ticks;
        internal void AddGlobalDeduplication(long ticks) => _globalDedupTicks += ticks;
        internal void SetCacheStorage(long ticks) => _cacheStorageTicks = ticks;

        /// <summary>
        /// Example: at a stopwatch frequency of 10 MHz, 25000000 ticks are 2.5 seconds.
        /// </summary>
        private static TimeSpan ToTimeSpan(long ticks)
            => TimeSpan.FromSeconds(ticks / (double)Stopwatch.Frequency);
    }

    /// <summary>One predicted source-pixel bounding box and the class that generated it.</summary>
    public readonly record struct Detection(int ClassId, string ClassName, float Confidence,
        float X1, float Y1, float X2, float Y2)
    {
        /// <summary>Returns the non-negative right minus left coordinate difference.</summary>
        public float Width => Math.Max(0f, X2 - X1);

        /// <summary>Returns the non-negative bottom minus top coordinate difference.</summary>
        public float Height => Math.Max(0f, Y2 - Y1);

        /// <summary>Returns the horizontal midpoint of the axis-aligned box.</summary>
        public float CenterX => (X1 + X2) * 0.5f;

        /// <summary>Returns the vertical midpoint of the axis-aligned box.</summary>
        public float CenterY => (Y1 + Y2) * 0.5f;
    }

    /// <summary>Maps model-input coordinates back to the original source tile and resize geometry.</summary>
    private readonly record struct TileTransform(int OffsetX, int OffsetY, int SourceWidth, int SourceHeight,
        float ScaleX, float ScaleY, float PadX, float PadY);

    /// <summary>One clipped source window scheduled for independent neural inference.</summary>
    private readonly record struct TileWork(int X, int Y, int Width, int Height);

    /// <summary>One reusable ONNX session with its private CPU input buffer and input tensor view.</summary>
    private sealed class SessionWorker
    {
        /// <summary>Allocates one thread-confined ONNX session and its reusable input tensor storage.</summary>
        public SessionWorker(InferenceSession session, string inputName, int inputWidth, int inputHeight)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            // The buffer starts uninitialized, but every fill path writes all three full network
            // planes before a run, so stale memory is never read.
            InputBuffer = GC.AllocateUninitializedArray<float>(checked(inputWidth * inputHeight * 3));
            // The tensor wraps InputBuffer with shape 1 by 3 by height by width. Later writes to
            // the buffer therefore change the tensor without rebuilding the inputs.
            InputTensor = new DenseTensor<float>(InputBuffer, new[] { 1, 3, inputHeight, inputWidth });
            Inputs = new List<NamedOnnxValue>(1) { NamedOnnxValue.CreateFromTensor(inputName, InputTensor) };
        }

        /// <summary>Gets the resident ONNX Runtime inference session owned by this worker.</summary>
        public InferenceSession Session { get; }
        /// <summary>Gets the normalized RGB plane scratch storage reused for every rented tile.</summary>
        public float[] InputBuffer { get; }
        /// <summary>Gets the tensor view bound permanently to this worker's input buffer.</summary>
        public DenseTensor<float> InputTensor { get; }
        /// <summary>Gets the reusable named ONNX input collection containing the worker's input tensor.</summary>
        public List<NamedOnnxValue> Inputs { get; }
    }

    /// <summary>Semaphore-gated worker pool keyed by model file and fixed network geometry.</summary>
    private sealed class InferenceWorkerPool
    {
        /// <summary>Counts available inference permits and initializes all bounded concurrent sessions.</summary>
        public InferenceWorkerPool(string modelPath, string inputName, int inputWidth, int inputHeight, int capacity)
        {
            // A capacity of zero or less becomes one, and the semaphore starts with as many
            // permits as there are workers.
            Capacity = Math.Max(1, capacity);
            _gate = new SemaphoreSlim(Capacity, Capacity);
            var initialized = new SessionWorker[Capacity];
            try
            {
                // Sessions load in parallel. If any load fails, the sessions already created are
                // disposed and the exception from Parallel.For is rethrown, so a half-built pool
                // is never returned.
                Parallel.For(0, Capacity, index => initialized[index] = new SessionWorker(
                    CreateSession(modelPath), inputName, inputWidth, inputHeight));
            }
            catch
            {
                for (int i = 0; i < initialized.Length; i++) initialized[i]?.Session.Dispose();
                throw;
            }
            // Workers join the bag only after every session exists, so idle workers and free
            // permits start equal in number.
            for (int i = 0; i < initialized.Length; i++) _available.Add(initialized[i]);
        }

        /// <summary>Gets the number of distinct ONNX sessions created by this pool.</summary>
        public int Capacity { get; }

        /// <summary>Waits for an inference permit, then hands one idle worker to the caller.</summary>
        public SessionWorker Rent()
        {
            // A permit implies a free worker, because Return adds the worker before releasing its
            // permit. If the bag is empty anyway, the permit is given back and an exception is
            // thrown.
            _gate.Wait();
            if (_available.TryTake(out SessionWorker? worker)) return worker;
            _gate.Release();
            throw new InvalidOperationException("An ONNX session permit was acquired without an available worker.");
        }

        /// <summary>Returns a non-null worker to the pool, then releases its permit.</summary>
        public void Return(SessionWorker worker)
        {
            if (worker != null) _available.Add(worker);
            // The permit is released after the worker is back in the bag, so a renter woken by it
            // finds a worker to take.
            _gate.Release();
        }

        private readonly SemaphoreSlim _gate;
        private readonly ConcurrentBag<SessionWorker> _available = new();
    }

    /// <summary>Normalized filter taps cached once for each horizontal and vertical output coordinate.</summary>
    private readonly record struct ResampleCoefficients(
        int KernelSize, int[] Starts, int[] Counts, int[] Weights);
}
