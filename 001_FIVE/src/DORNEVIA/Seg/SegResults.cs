/*
 * Collects segmentation output as per-object rows, per-key aggregates, per-spot rows and other
 * per-key aggregate records, then writes them out as delimited tables and per-well JSON files.
 * Header names are turned into integer ids once by MasterHeaderKeyMaker, and row templates and
 * every exporter look up columns by those ids. SpillCompletedRowsAtSafeBoundary moves queued
 * object and spot rows into append-only JSON-lines spool files and swaps in empty queues. Each
 * exporter then either writes the retained queue alone or streams the spool followed by the
 * retained tail. Object masks follow their own locked path into a per-well temporary file that is
 * renamed into place when the well is complete.
 */
using CoreImageLoader;
using FIVE;
using FIVE.VelveRia;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Aggregates (BagAgg) and header ids are never spilled, so they cover every committed row,
    /// while object and spot rows may be split between a spool file and a live queue.
    /// </summary>
    public class SegResults
    {
        /// <summary>
        /// Retained object rows in arrival order. A spill replaces this reference with a new queue
        /// rather than emptying it, so a reader keeps whichever instance it loaded.
        /// </summary>
        internal ConcurrentQueue<SegResultsObj> BagObj;
        /// <summary>
        /// One aggregate per AggKey, created by GetOrAdd on the first row with that key and
        /// appended to for every later row with the same key.
        /// </summary>
        internal ConcurrentDictionary<string, SegResultsAgg> BagAgg;
        /// <summary>
        /// Keyed by each aggregate's AggKey; TryAdd keeps the first record for a key and silently
        /// drops later ones with the same key.
        /// </summary>
        internal ConcurrentDictionary<string, DIResultAgg> DIAgg;
        /// <summary>
        /// Forward map from trimmed header name to id. It is always written together with
        /// MasterHeadersLabel under _headerLock, so the two stay inverse maps.
        /// </summary>
        internal ConcurrentDictionary<string, int> MasterHeaders;
        /// <summary>
        /// Reverse map from id to header name. The exporters sort it to fix column order.
        /// </summary>
        internal ConcurrentDictionary<int, string> MasterHeadersLabel;
        /// <summary>
        /// Null until the first object spill creates it through CreateSpoolPath, and set back to
        /// null by a successful CleanupSpillFiles.
        /// </summary>
        private string _objectSpoolPath;
        /// <summary>
        /// Same lifecycle as _objectSpoolPath, but for spot rows. Only SpillSpotRowsLocked creates
        /// it.
        /// </summary>
        private string _spotSpoolPath;
        /// <summary>
        /// Rows already written to the object spool. It is changed with Interlocked.Add and read
        /// with Volatile.Read, and ResultsCount adds it to the live queue count.
        /// </summary>
        private int _spilledObjectCount;
        /// <summary>
        /// Rows already written to the spot spool. A value above zero is what sends the spot
        /// exporters down their spool path.
        /// </summary>
        private int _spilledSpotCount;
        /// <summary>
        /// Stored as an int so Volatile can be used on it: 0 means no spill yet, 1 means either
        /// spill wrote rows. Nothing in this class sets it back to 0.
        /// </summary>
        private int _hasIntermediateDump;
        /// <summary>
        /// Progress intervals in rows for object/bin exports and spot exports. A callback fires on
        /// each multiple of the interval and on the last row.
        /// </summary>
        internal const int ExportProgressRowInterval = 10_000;
        internal const int SpotExportProgressRowInterval = 25_000;
        /// <summary>
        /// These sizes serve as character buffer sizes for StreamWriter and as byte buffer sizes
        /// for FileStream and File.Create.
        /// </summary>
        internal const int LargeExportBufferChars = 4 * 1024 * 1024;
        internal const int SmallExportBufferChars = 1 * 1024 * 1024;
        /// <summary>
        /// Next header id to hand out. It starts at 0 and is only incremented under _headerLock, so
        /// ids are dense and -1 never names a real header.
        /// </summary>
        private int _nextHeaderId;
        /// <summary>
        /// Kept as a public field rather than a property because Interlocked.Increment needs a ref
        /// to it.
        /// </summary>
        public int ProcessedCount;
        /// <summary>
        /// Counts object rows whose construction threw in BuildObjectRow, across the whole run.
        /// </summary>
        private int _droppedRowCount;
        
        /// <summary>
        /// The aggregate captures HasMultipleTimepoints as it is at call time. A second result with
        /// the same AggKey is discarded by TryAdd.
        /// </summary>
        internal void AppendDI(XDCE_Image xI, string raftID, string channelName, BasicSegmentatioResults result)
        {
            DIResultAgg Agg = new DIResultAgg(xI, raftID, channelName, result, HasMultipleTimepoints);
            _ = DIAgg.TryAdd(Agg.AggKey, Agg);
        }
        /// <summary>
        /// First FillIntactRetained runs over a list snapshot of all aggregates, then the whole
        /// text is built in memory and written in one call as UTF-8 without a byte-order mark. Line
        /// order follows ConcurrentDictionary enumeration, which is not sorted. With no aggregates
        /// the target file is still created, empty.
        /// </summary>
        public void ExportDIs(string ExportFilePath)
        {
            DIResultAgg.FillIntactRetained(DIAgg.Values.ToList());
            StringBuilder s = new StringBuilder();
            bool first = true;
            foreach (KeyValuePair<string, DIResultAgg> KVP in DIAgg)
            {
                // The first entry writes two lines, the header from Export(true) and then its own
                // data row; every later entry writes only its data row.
                if (first) { s.Append(KVP.Value.Export(true) + "\r\n"); first = false; }
                s.Append(KVP.Value.Export(false) + "\r\n");
            }
            using StreamWriter w = new StreamWriter(ExportFilePath, false, new UTF8Encoding(false), SmallExportBufferChars);
            w.Write(s.ToString());
        }
        /// <summary>
        /// Folder for spool files. When it is blank, CreateSpoolPath falls back to a subfolder of
        /// the system temp path.
        /// </summary>
        public string TextFolder = string.Empty;
        /// <summary>
        /// Read when an image template is first built and when a DI aggregate is created. A
        /// template already cached for an image keeps the TIMEPOINT value it got at build time.
        /// </summary>
        public bool HasMultipleTimepoints { get; set; }
        private readonly object _spillLock = new object();
        /// <summary>
        /// Keyed by XDCE_Image reference identity. The table does not keep an image alive, and its
        /// cached template goes away with the image.
        /// </summary>
        private readonly ConditionalWeakTable<XDCE_Image, Dictionary<int, object>> _imageTpl = new ConditionalWeakTable<XDCE_Image, Dictionary<int, object>>();
        /// <summary>
        /// Builds the ten per-image columns once per image instance and returns that same
        /// dictionary to every later caller. Building it also registers these ten header names.
        /// Under a race the factory may run more than once, which is harmless because header
        /// registration returns the existing id. TIMEPOINT is the image's series order only when
        /// HasMultipleTimepoints is set, and 1 otherwise.
        /// </summary>
        internal Dictionary<int, object> GetTemplate(XDCE_Image xi) => _imageTpl.GetValue(xi, a => new Dictionary<int, object>
        {
                                { MasterHeaderKeyMaker("PlateID"), xi.Parent.PlateID },
                                { MasterHeaderKeyMaker("PLATE ID"), xi.Parent.ParentFolder.PlateID_NoScanIndex },
                                { MasterHeaderKeyMaker("ResultsID"), SegResultsObj.AssemblyVersion },
                                { MasterHeaderKeyMaker("WELL LABEL"), xi.WellLabel },
                                { MasterHeaderKeyMaker("ROW"), xi.Well_Row },
                                { MasterHeaderKeyMaker("COLUMN"), xi.Well_Column },
                                { MasterHeaderKeyMaker("FOV"), xi.FOV },
                                { MasterHeaderKeyMaker("FOCUS Z POS"), xi.z },
                                { MasterHeaderKeyMaker("IMAGENAME"), xi.FileName },
                                { MasterHeaderKeyMaker("TIMEPOINT"), HasMultipleTimepoints ? xi.TimeSeriesOrder : 1 }
                            });
        public string ObjectPrefix { get; set; } = "NUCLEI";
        private readonly object _headerLock = new object();
        public SegRunProblems Problems { get; } = new SegRunProblems();
        /// <summary>
        /// Filled by RegisterForSpatialLookup, where a later write to the same key wins. It is
        /// cleared after every object spill, so it only holds rows registered since the last spill.
        /// </summary>
        public ConcurrentDictionary<string, SegResultsObj> spatialLookup = new ConcurrentDictionary<string, SegResultsObj>();

        /// <summary>
        /// Bundles the image, its cached template, the well origin and the grid sizes into one
        /// context that object rows, spot rows and mask fields all read. The optional pixel sizes
        /// and plate origins are passed through unchanged, including null.
        /// </summary>
        internal SegResultFovContext CreateFovContext(XDCE_Image image, double wellOriginX, double wellOriginY, string channel, int binFactor,
            int sourceWidthPixels, int sourceHeightPixels, int segmentationGridWidth, int segmentationGridHeight,
            double? pixelWidthUm = null, double? pixelHeightUm = null, double? imagePlateOriginXUm = null, double? imagePlateOriginYUm = null) =>
                new SegResultFovContext(image, GetTemplate(image), wellOriginX, wellOriginY, channel, binFactor,
                    sourceWidthPixels, sourceHeightPixels, segmentationGridWidth, segmentationGridHeight,
                    HasMultipleTimepoints, pixelWidthUm, pixelHeightUm, imagePlateOriginXUm, imagePlateOriginYUm);

        /// <summary>
        /// TotalCount is both the initial capacity of the aggregate and header dictionaries and the
        /// denominator of ProcessedPercent.
        /// </summary>
        public SegResults(int TotalCount)
        {
            BagObj = new ConcurrentQueue<SegResultsObj>();
            BagSpots = new ConcurrentQueue<SegSpotResult>();
            // The concurrency level comes from CpuBudget and is shared by the three pre-sized
            // dictionaries; DIAgg and the queues use library defaults.
            int Concurrency = CpuBudget.RecommendedConcurrentDictionaryConcurrencyLevel;
            BagAgg = new ConcurrentDictionary<string, SegResultsAgg>(Concurrency, TotalCount);
            DIAgg = new ConcurrentDictionary<string, DIResultAgg>();
            MasterHeaders = new ConcurrentDictionary<string, int>(Concurrency, TotalCount);
            MasterHeadersLabel = new ConcurrentDictionary<int, string>(Concurrency, TotalCount);
            TotalCountToProcess = TotalCount;
        }
        public int TotalCountToProcess { get; private set; }

        /// <summary>
        /// Spilled rows plus retained rows, read as two separate values. checked makes a sum past
        /// int.MaxValue throw OverflowException instead of wrapping.
        /// </summary>
        public int ResultsCount => checked(Volatile.Read(ref _spilledObjectCount) + BagObj.Count);

        public int RetainedObjectCount => BagObj.Count;

        public int SpotsCount => checked(Volatile.Read(ref _spilledSpotCount) + BagSpots.Count);
        public int RetainedSpotCount => BagSpots.Count;
        /// <summary>
        /// Becomes true after any spill, including one that moved only spot rows or only object
        /// rows.
        /// </summary>
        public bool HasIntermediateDump => Volatile.Read(ref _hasIntermediateDump) != 0;

        /// <summary>
        /// The spot exporters test this instead of HasIntermediateDump, because an object-only
        /// spill sets the dump flag without any spot spool existing.
        /// </summary>
        private bool HasSpilledSpotRows => Volatile.Read(ref _spilledSpotCount) > 0;

        /// <summary>
        /// The private setter is used only by SillSpotRowsLocked to swap in an empty queue after a
        /// spill.
        /// </summary>
        public ConcurrentQueue<SegSpotResult> BagSpots { get; private set; }

        /// <summary>
        /// UTF-8 without a byte-order mark. Its second argument makes encoding throw on invalid
        /// characters such as an unpaired surrogate instead of quietly substituting them.
        /// </summary>
        private static readonly Encoding ObjectExportEncoding = new UTF8Encoding(false, true);
        /// <summary>
        /// AllowNamedFloatingPointLiterals lets NaN and infinity values round-trip through the
        /// spool as named strings. Without it, serializing a row holding NaN would throw and roll
        /// back the spill.
        /// </summary>
        private static readonly JsonSerializerOptions SpoolJsonOptions = new()
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// BytesWritten is the combined current length of both spool files after this call, not the
        /// number of bytes this call added.
        /// </summary>
        internal readonly record struct SpillSummary(int ObjectRows, int SpotRows, long BytesWritten)
        {
            public bool HasRows => ObjectRows > 0 || SpotRows > 0;
        }

        /// <summary>
        /// Spills object rows and then spot rows under _spillLock, so it cannot interleave with
        /// CleanupSpillFiles or EnsureAllSpotsSpooled. The row snapshot and the queue swap are
        /// separate steps, so the caller must invoke it at a boundary where no rows are being
        /// enqueued. If the object spill throws, the spot spill does not run and the exception
        /// propagates.
        /// </summary>
        internal SpillSummary SpillCompletedRowsAtSafeBoundary()
        {
            lock (_spillLock)
            {
                int objectRows = SpillObjectRowsLocked();
                int spotRows = SpillSpotRowsLocked();
                long bytesWritten = GetSpoolLength(_objectSpoolPath) + GetSpoolLength(_spotSpoolPath);
                return new SpillSummary(objectRows, spotRows, bytesWritten);
            }
        }

        /// <summary>
        /// Caller must hold _spillLock. The queue is swapped and the counters are updated only
        /// after the append has been flushed. If the append throws, BagObj and the counts are
        /// untouched and the rows stay in memory. An empty queue returns 0 without creating a file.
        /// </summary>
        private int SpillObjectRowsLocked()
        {
            SegResultsObj[] rows = BagObj.ToArray();
            if (rows.Length == 0) return 0;

            // The spool file name is fixed on first use and appended to by every later spill in
            // this instance.
            _objectSpoolPath ??= CreateSpoolPath("objects");
            ConcurrentQueue<SegResultsObj> replacement = new ConcurrentQueue<SegResultsObj>();
            // SpilledObjectRow.From runs lazily inside the append's try block, so a conversion
            // failure also rolls the file back.
            AppendJsonLinesTransactional(_objectSpoolPath, rows.Select(SpilledObjectRow.From));

            // Publish a new queue instead of clearing the old one in place. Export/count snapshots in
            // other threads continue enumerating the queue they already observed. Finalization writes
            // the spool first and then this tail.
            BagObj = replacement;
            // The counter grows only after BagObj points at the new queue. ResultsCount read at
            // that moment can briefly miss these rows.
            Interlocked.Add(ref _spilledObjectCount, rows.Length);
            // Any spill switches ExportObjects and ExportBinIntensities to their spool-reading
            // paths from now on.
            Volatile.Write(ref _hasIntermediateDump, 1);
            // Rows just moved to disk are no longer reachable through BagObj, so their spatial
            // lookup entries are dropped too.
            spatialLookup.Clear();
            return rows.Length;
        }

        /// <summary>
        /// Caller must hold _spillLock. It has the same commit-after-flush rule as the object
        /// spill. Each chunk is sorted before writing, so the spool is sorted within each chunk but
        /// not across chunks.
        /// </summary>
        private int SpillSpotRowsLocked()
        {
            SegSpotResult[] rows = BagSpots.ToArray();
            if (rows.Length == 0) return 0;

            // A checkpoint can split rows from one well/FOV. Sorting each already-complete chunk
            // gives ExportSpotRegions less live state to materialize while still allowing it to
            // group a well across chunks.
            Array.Sort(rows, (left, right) =>
            {
                // Well labels compare ignoring case, so "a1" and "A1" tie here and fall through to
                // FOV. For example, (B2, FOV 3) sorts before (b2, FOV 4), which sorts before (C1,
                // FOV 1).
                int result = StringComparer.OrdinalIgnoreCase.Compare(left.WellLabel, right.WellLabel);
                if (result != 0) return result;
                result = left.FOV.CompareTo(right.FOV);
                if (result != 0) return result;
                result = left.TimePoint.CompareTo(right.TimePoint);
                if (result != 0) return result;
                result = left.ObjectID.CompareTo(right.ObjectID);
                if (result != 0) return result;
                return left.SpotIndex.CompareTo(right.SpotIndex);
            });

            // Created only when spot rows actually exist, which is why HasSpilledSpotRows can be
            // false after an object spill.
            _spotSpoolPath ??= CreateSpoolPath("spots");
            ConcurrentQueue<SegSpotResult> replacement = new ConcurrentQueue<SegSpotResult>();
            AppendJsonLinesTransactional(_spotSpoolPath, rows.Select(SpilledSpotRow.From));

            // Spots enqueued after the ToArray snapshot above would not be carried into this
            // replacement queue, which is part of the caller's safe-boundary contract.
            BagSpots = replacement;
            Interlocked.Add(ref _spilledSpotCount, rows.Length);
            Volatile.Write(ref _hasIntermediateDump, 1);
            return rows.Length;
        }

        /// <summary>
        /// Moves every retained spot into the spool, so the spot exporters can read all spots from
        /// the one file.
        /// </summary>
        private void EnsureAllSpotsSpooled()
        {
            lock (_spillLock) SpillSpotRowsLocked();
        }

        /// <summary>
        /// The name starts with a dot and carries a new 32-hex-digit GUID (format "N"), so spool
        /// files from different runs or instances in the same folder never share a name. The kind,
        /// "objects" or "spots", keeps the two spools apart. The folder is created if it is
        /// missing.
        /// </summary>
        private string CreateSpoolPath(string kind)
        {
            string folder = string.IsNullOrWhiteSpace(TextFolder)
                ? Path.Combine(Path.GetTempPath(), "FiveAvalonia", "SegmentationSpool")
                : TextFolder;
            Directory.CreateDirectory(folder);
            // Example result: a file named ".five-seg-" followed by the GUID digits and
            // ".objects.jsonl" inside TextFolder.
            return Path.Combine(folder, $".five-seg-{Guid.NewGuid():N}.{kind}.jsonl");
        }

        /// <summary>
        /// Appends each row as one UTF-8 JSON line ended by a newline, then forces the data to
        /// disk. The return value is the byte offset where this batch began, which the callers here
        /// ignore. FileShare.Read lets readers open the file during the append while blocking other
        /// writers.
        /// </summary>
        private static long AppendJsonLinesTransactional<T>(string path, IEnumerable<T> rows)
        {
            using FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.Read, SmallExportBufferChars, FileOptions.SequentialScan);
            // The length before this batch is the rollback point. If a 1,000-byte file fails on
            // the third new row, it is cut back to exactly 1,000 bytes.
            long originalLength = stream.Length;
            stream.Position = originalLength;
            try
            {
                // rows is enumerated only here, so conversion and serialization of each row happen
                // inside the try block.
                foreach (T row in rows)
                {
                    byte[] json = JsonSerializer.SerializeToUtf8Bytes(row, SpoolJsonOptions);
                    stream.Write(json);
                    stream.WriteByte((byte)'\n');
                }
                // Flush(true) asks the OS to write to the physical disk, so the spill counts as
                // done only once the data is on disk.
                stream.Flush(true);
            }
            catch
            {
                // Never leave a partial JSON line behind: that would corrupt every later checkpoint.
                // The in-memory rows stay in the current queue.
                try
                {
                    // Truncating to the saved length removes every line from this batch, complete
                    // or partial, so earlier batches stay whole lines.
                    stream.SetLength(originalLength);
                    stream.Flush(true);
                }
                catch (Exception rollback)
                {
                    Trace.WriteLine("[SegResults] Could not roll back failed spool append: " + rollback.Message);
                }
                // The original exception reaches the spill method, which then skips the queue swap
                // and the counter update.
                throw;
            }
            // Reached only after a full flush, so callers can treat a normal return as a committed
            // batch.
            return originalLength;
        }

        private IEnumerable<SpilledObjectRow> EnumerateSpilledObjects() =>
            EnumerateJsonLines<SpilledObjectRow>(_objectSpoolPath);

        private IEnumerable<SpilledSpotRow> EnumerateSpilledSpots() =>
            EnumerateJsonLines<SpilledSpotRow>(_spotSpoolPath);

        /// <summary>
        /// A lazy iterator: the file check and each read happen as the caller enumerates, and only
        /// one line is in memory at a time. A missing or unset path yields nothing.
        /// </summary>
        private static IEnumerable<T> EnumerateJsonLines<T>(string path)
        {
            // Because this is an iterator, the check runs on the first MoveNext, not when the
            // method is called.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) yield break;
            foreach (string line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A malformed line throws JsonException in the middle of enumeration, and the
                // calling exporter's catch decides what happens next.
                T row = JsonSerializer.Deserialize<T>(line, SpoolJsonOptions);
                // A line holding the JSON literal null deserializes to null and is skipped rather
                // than yielded.
                if (row != null) yield return row;
            }
        }

        /// <summary>
        /// Returns 0 for a spool that was never created, so SpillSummary can add both lengths
        /// unconditionally.
        /// </summary>
        private static long GetSpoolLength(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 0;
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// Deletes both spool files under the same lock the spills use. The spill counters and the
        /// dump flag keep their values; only the files and their paths are cleared.
        /// </summary>
        public void CleanupSpillFiles()
        {
            lock (_spillLock)
            {
                DeleteSpoolFile(ref _objectSpoolPath);
                DeleteSpoolFile(ref _spotSpoolPath);
            }
        }

        /// <summary>
        /// Takes the field by ref so it can be cleared in place.
        /// </summary>
        private static void DeleteSpoolFile(ref string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
                // Cleared only when deletion succeeded or the file was already gone. After a
                // failure the path is kept, so a later call can try again.
                path = null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SegResults] Could not delete spool '" + path + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a stable integer id for a header name. Names are trimmed, so " FOV " and "FOV"
        /// share an id, but comparison is ordinal and case-sensitive, so "fov" gets its own. A null
        /// name throws at Trim. For example, on a fresh instance the first image template registers
        /// "PlateID" as 0 and "PLATE ID" as 1.
        /// </summary>
        public int MasterHeaderKeyMaker(string name)
        {
            string trimmedName = name.Trim();
            // Lock-free fast path for names that already exist, which is the common case once the
            // first rows are built.
            if (MasterHeaders.TryGetValue(trimmedName, out int existingKey))
                return existingKey;

            // Double-checked: two threads can miss the fast path together, and the second lookup
            // under the lock stops them from minting two ids for one name.
            lock (_headerLock)
            {
                // If another thread registered the name while this one waited for the lock, that
                // id is returned.
                if (MasterHeaders.TryGetValue(trimmedName, out existingKey))
                    return existingKey;

                int newKey = _nextHeaderId++;
                // The label is written before the name, so any thread that finds the name on the
                // lock-free path can also find its label.
                MasterHeadersLabel[newKey] = trimmedName;
                MasterHeaders[trimmedName] = newKey;
                return newKey;
            }
        }

        public static string AggKeyMaker(SegResultsObj tSRO) => tSRO.AggKey;

        public void ProcessedCountIncrement()
        {
       
            _ = Interlocked.Increment(ref ProcessedCount);                       
        }
        /// <summary>
        /// The float ratio is formatted with "0.0%", which multiplies by 100. For example, 250 of
        /// 1,000 gives "25.0%". A zero total does not throw, because float division yields NaN or
        /// infinity text instead.
        /// </summary>
        public string ProcessedPercent => ((Single)ProcessedCount / (Single)TotalCountToProcess).ToString("0.0%");
        public long Last10SumMs { get; internal set; }
        public int Last10Count { get; internal set; }

        /// <summary>
        /// Builds a new FOV context on every call, though its template comes from the per-image
        /// cache, and then uses the context-based overload. Zero grid and source sizes and null
        /// plate values are passed through as given.
        /// </summary>
        public SegResultsObj AppendObject(XDCE_Image xI, double WellOriginX, double WellOriginY, int binFactor, string raftID, string regionID, string channelName, SegObject Obj, int TotalObjects, int NearestNeighborId, double NearestNeighborDist, 
                                                    double KDE_48, double KDE_96, bool FromWatershed = false,int sourceWidthPixels = 0, int sourceHeightPixels = 0, int segmentationGridWidth = 0, int segmentationGridHeight = 0,
                                                    SegmentationObjectEngine objectEngine = SegmentationObjectEngine.Core,
                                                    double? cachedPixelWidth_um = null, double? cachedPixelHeight_um = null,
                                                    double? cachedImagePlateOriginX_um = null, double? cachedImagePlateOriginY_um = null)
        {
            SegResultFovContext fovContext = CreateFovContext(xI, WellOriginX, WellOriginY, channelName, binFactor,
                sourceWidthPixels, sourceHeightPixels, segmentationGridWidth, segmentationGridHeight,
                cachedPixelWidth_um, cachedPixelHeight_um, cachedImagePlateOriginX_um, cachedImagePlateOriginY_um);
            return AppendObject(fovContext, raftID, regionID, Obj, TotalObjects,
                NearestNeighborId, NearestNeighborDist, KDE_48, KDE_96, FromWatershed, objectEngine);
        }

        /// <summary>
        /// Build and commit run back to back here. A null row means construction failed and was
        /// recorded, and then nothing is queued, aggregated or spotted for this object.
        /// </summary>
        internal SegResultsObj AppendObject(
            SegResultFovContext fovContext,
            string raftID,
            string regionID,
            SegObject obj,
            int totalObjects,
            int nearestNeighborId,
            double nearestNeighborDist,
            double kde48,
            double kde96,
            bool fromWatershed,
            SegmentationObjectEngine objectEngine)
        {
            SegResultsObj row = BuildObjectRow(
                fovContext,
                raftID,
                regionID,
                obj,
                totalObjects,
                nearestNeighborId,
                nearestNeighborDist,
                kde48,
                kde96,
                fromWatershed,
                objectEngine);

            if (row != null)
            {
                CommitObjectRow(row, fovContext, raftID, obj);
            }

            return row;
        }

        /// <summary>
        /// The SegResultsObj constructor receives this instance, so it can register header ids and
        /// read shared state while it fills the row.
        /// </summary>
        internal SegResultsObj BuildObjectRow(
            SegResultFovContext fovContext,
            string raftID,
            string regionID,
            SegObject obj,
            int totalObjects,
            int nearestNeighborId,
            double nearestNeighborDist,
            double kde48,
            double kde96,
            bool fromWatershed,
            SegmentationObjectEngine objectEngine)
        {
            SegResultsObj row;
            try
            {
                // Any exception from the constructor is caught below, so one bad object costs one
                // row rather than the run.
                row = new SegResultsObj(
                    this,
                    fovContext,
                    raftID,
                    regionID,
                    obj,
                    totalObjects,
                    nearestNeighborId,
                    nearestNeighborDist,
                    kde48,
                    kde96,
                    fromWatershed,
                    objectEngine);
            }
            catch (Exception ex)
            {
                // Per-row fault isolation: one bad object must not abort the whole run.
                _ = Interlocked.Increment(ref _droppedRowCount);
                // The message names the image and object id so the drop can be traced. obj?.ObjID
                // keeps a null object from throwing inside the catch.
                Problems.ObjectDropped($"{fovContext.ImageName} object {obj?.ObjID}", "row", ex);
                // Clearing the link means UpdateObject on this SegObject later returns false, and
                // the mask export skips it.
                if (obj != null) obj.ResultsRow = null;
                return null;
            }

            // This link is what the SegObject overloads of UpdateObject and AppendObjectMaskField
            // follow to reach the row.
            obj.ResultsRow = row;
            return row;
        }

        /// <summary>
        /// Queues the row, folds it into its aggregate, drops the per-object measurements the
        /// aggregate needed, then emits the object's spot rows. Exceptions from these steps are not
        /// caught here.
        /// </summary>
        internal void CommitObjectRow(
            SegResultsObj row,
            SegResultFovContext fovContext,
            string raftID,
            SegObject obj)
        {
            BagObj.Enqueue(row);

            // GetOrAdd may run the factory more than once under contention, but only one aggregate
            // per key is kept and receives Append.
            BagAgg.GetOrAdd(AggKeyMaker(row), k => new SegResultsAgg(this, k))
                  .Append(row);
            // This must follow Append: the aggregate reads these measurements, and releasing them
            // first would aggregate empty data.
            row.ReleaseAggregationMeasurements();

            // Spots come after the object row is queued, so each spot's parent row is already in
            // BagObj.
            AppendSpots(fovContext, raftID, obj);
        }

        /// <summary>
        /// Turns each detection into a spot row stored in two places: on the object, for later
        /// crop-name updates, and in BagSpots, for export.
        /// </summary>
        private void AppendSpots(
            SegResultFovContext fovContext,
            string raftID,
            SegObject obj)
        {
            // Spots are written only when the object opts in with ExportSpots and has at least one
            // detection.
            if (obj?.ExportSpots != true || obj.SpotDetections == null || obj.SpotDetections.Count == 0) return;

            // Every spot row records the full detection count, even when some of its sibling spots
            // fail to build.
            int spotsPerObject = obj.SpotDetections.Count;
            foreach (SegSpotDetection spot in obj.SpotDetections)
            {
                try
                {
                    SegSpotResult spotResult = new SegSpotResult(fovContext, raftID, obj, spot, spotsPerObject);
                    // Added to the object before the queue; if the constructor throws, neither
                    // list gets the spot.
                    obj.SpotResults.Add(spotResult);
                    BagSpots.Enqueue(spotResult);
                }
                catch (Exception ex)
                {
                    Problems.SpotDropped($"{fovContext.ImageName} object {obj.ObjID}", "spot row", ex);
                }
            }
        }

        public int DroppedRowCount => Volatile.Read(ref _droppedRowCount);

        /// <summary>
        /// Returns false only for a null row or a blank name. Otherwise it returns true whatever
        /// SetField did.
        /// </summary>
        public bool UpdateObject(SegResultsObj row, string name, object value, bool isMetadata = false)
        {
            if (row == null || string.IsNullOrWhiteSpace(name)) return false;
            row.SetField(name, value, isMetadata);
            return true;
        }

        /// <summary>
        /// Blank names are skipped one by one, and the method still returns true even when every
        /// name was blank. These fields are always written as non-metadata.
        /// </summary>
        public bool UpdateObject(SegResultsObj row, params (string Name, object Value)[] fields)
        {
            if (row == null || fields == null || fields.Length == 0) return false;
            foreach ((string name, object value) in fields)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // This overload has no isMetadata parameter, so the call uses SetField's default.
                row.SetField(name, value); // metadata defaults to false
            }
            return true;
        }

		/// <summary>
		/// A null object or one whose row build failed gives false through the row overload.
		/// </summary>
		public bool UpdateObject(SegObject obj, string name, object value, bool isMetadata = false)
		{
			bool updated = UpdateObject(obj?.ResultsRow, name, value, isMetadata);
			// The CROPIMAGENAME column is copied onto each of the object's spot rows so they match
			// the object row.
			if (updated && IsCropImageNameColumn(name)) UpdateSpotCropImageNames(obj, value);
			return updated;
		}

		/// <summary>
		/// Each crop-name field in the list is pushed to the spot rows in turn, so when it appears
		/// twice the last value wins on the spots.
		/// </summary>
		public bool UpdateObject(SegObject obj, params (string Name, object Value)[] fields)
		{
			bool updated = UpdateObject(obj?.ResultsRow, fields);
			// Crop names are not propagated when the row update did not happen.
			if (!updated || fields == null) return updated;
			foreach ((string name, object value) in fields)
			{
				if (IsCropImageNameColumn(name)) UpdateSpotCropImageNames(obj, value);
			}
			return true;
		}

		/// <summary>
		/// Trimmed and case-insensitive, so " cropImageName" matches.
		/// </summary>
		private static bool IsCropImageNameColumn(string name)
		{
			return string.Equals(name?.Trim(), "CROPIMAGENAME", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Does nothing when the object built no spot rows.
		/// </summary>
		private static void UpdateSpotCropImageNames(SegObject obj, object cropImageName)
		{
			if (obj?.SpotResults == null || obj.SpotResults.Count == 0) return;
			foreach (SegSpotResult spot in obj.SpotResults) spot.SetCropImageName(cropImageName);
		}



		// Dual export path; objects and histogram are written concurrently
		public void ExportObjectsAndHistogram(string objectPath, string histogramPath, Action<int, int> objectProgress = null,
            Action<int, int> histogramProgress = null)
        {
            // The two exports run as separate thread-pool tasks that read the same queue and spool
            // at once. Each exporter catches most of its own failures, and anything that escapes
            // comes back from WaitAll wrapped in an AggregateException.
            var tasks = new[]
            {
                Task.Run(() =>
                {
                    ExportObjects(objectPath, objectProgress);
                }),
                Task.Run(() =>
                {
                    ExportBinIntensities(histogramPath, histogramProgress);
                })
            };
            // Blocks the caller until both files have been written or both tasks have faulted.
            Task.WaitAll(tasks);
        }

        // NOTE: KEEP ORDER AND COLUMN NAMES IN SEGRESULTSOBJ CONSTRUCTOR
        // Export object data table - ALL objects, not just nuclei
        public void ExportObjects(string exportFilePath) => ExportObjects(exportFilePath, null);

        /// <summary>
        /// The path depends on HasIntermediateDump, not on whether objects were spilled. After a
        /// spot-only spill, the checkpointed path runs with an empty object spool and writes just
        /// the retained rows.
        /// </summary>
        public void ExportObjects(string exportFilePath, Action<int, int> progress)
        {
            // Without any spill, every object row is still in BagObj and can be written from one
            // snapshot.
            if (!HasIntermediateDump)
            {
                ExportRetainedObjectsDirect(exportFilePath);
                return;
            }

            ExportCheckpointedObjects(exportFilePath, progress);
        }

        /// <summary>
        /// Writes one header line and one line per row, all against the same sorted header
        /// snapshot, so every line has the same columns. An empty queue or a failed snapshot
        /// returns before any file is created. A row that fails to export still leaves a blank
        /// line, and the totals are reported at the end.
        /// </summary>
        private void ExportRetainedObjectsDirect(string exportFilePath)
        {
            List<KeyValuePair<int, string>> orderedHeaders;
            SegResultsObj[] rows;
            try
            {
                // Returning here leaves no file at all rather than a header-only file.
                if (BagObj.Count == 0) return;
                // Headers registered after this point are not in the snapshot, so their values do
                // not appear in this export.
                orderedHeaders = MasterHeadersLabel.OrderBy(kvp => kvp.Value, new SegHeaderComparer()).ToList();
                // Snapshot once; never enumerate the live queue afterward.
                rows = BagObj.ToArray();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportObjects] Header/snapshot failed: {ex}");
                return;
            }

            int badRows = 0;
            try
            {
                using var w = new StreamWriter(exportFilePath, false, ObjectExportEncoding, LargeExportBufferChars);
                // The header line comes from the first row's Export(true) over the shared header
                // list; a failure there is logged and the data rows are still written.
                try { if (rows.Length > 0) w.WriteLine(rows[0].Export(true, orderedHeaders)); }
                catch (Exception ex) { Trace.WriteLine($"[ExportObjects] Header write failed: {ex}"); }

                // rows is the array snapshot taken above, so rows that arrive during the write are
                // not included.
                foreach (var row in rows)
                {
                    try { w.WriteLine(row.Export(false, orderedHeaders)); }
                    catch (Exception ex)
                    {
                        badRows++;
                        w.WriteLine(); // Don't skip a row: keep row positions aligned. Count the blank row as one bad object.
                        Trace.WriteLine($"[ExportObjects] Row export failed ({row?.AggKey ?? "<null>"}): {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportObjects] Fatal write failure: {ex}");
            }
            ReportObjectExportProblems(badRows);
        }


        /// <summary>
        /// The same table built from two sources: the spool in file order first, then the rows
        /// still in BagObj. The header line is built from the label snapshot directly, because
        /// spilled rows have no SegResultsObj to render it.
        /// </summary>
        private void ExportCheckpointedObjects(string exportFilePath, Action<int, int> progress)
        {
            List<KeyValuePair<int, string>> orderedHeaders;
            try
            {
                // Counts spilled and retained rows, so a run whose rows were all spilled still
                // exports.
                if (ResultsCount == 0) return;
                // As in the direct path, headers first registered after this point are left out.
                orderedHeaders = MasterHeadersLabel.OrderBy(kvp => kvp.Value, new SegHeaderComparer()).ToList();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportObjects] Header preparation failed: {ex}");
                return;
            }

            int rowExportFailures = 0;
            try
            {
                using var w = new StreamWriter(exportFilePath, false, ObjectExportEncoding, LargeExportBufferChars);
                // Joins the sorted labels with the same delimiter ExportSpilledObject uses, so the
                // spilled row cells line up under these names.
                w.WriteLine(string.Join(SegResultsObj.delim, orderedHeaders.Select(h => h.Value)));
                int completed = 0;
                // Spilled rows come first, since they are older than anything left in the queue.
                foreach (SpilledObjectRow row in EnumerateSpilledObjects())
                {
                    try { w.WriteLine(ExportSpilledObject(row, orderedHeaders)); }
                    catch (Exception ex) { rowExportFailures++; w.WriteLine(); Trace.WriteLine($"[ExportObjects] Spilled row export failed: {ex}"); }
                    // The total is re-read for each report, so concurrent growth changes it, and
                    // the last-row report only fires when completed equals the current total.
                    ReportLargeExportProgress(++completed, ResultsCount, progress);
                }
                // Enumerating a ConcurrentQueue works on a moment-in-time snapshot, so rows
                // enqueued during the write are not seen.
                foreach (var row in BagObj)
                {
                    try { w.WriteLine(row.Export(false, orderedHeaders)); }
                    catch (Exception ex)
                    {
                        rowExportFailures++;
                        w.WriteLine(); // Keep positional consumers aligned: this row may be bad, later rows must remain intact.
                        Trace.WriteLine($"[ExportObjects] Row export failed ({row?.AggKey ?? "<null>"}): {ex}");
                    }
                    ReportLargeExportProgress(++completed, ResultsCount, progress);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportObjects] Fatal write failure: {ex}");
            }

            ReportObjectExportProblems(rowExportFailures);
        }

        /// <summary>
        /// Reports two counts: rows that failed in this export, and rows dropped during
        /// construction at any point in the run. The drop count is repeated on every export call.
        /// </summary>
        private void ReportObjectExportProblems(int badRows)
        {
            if (badRows > 0)
                Segmentation.ReportProgress(0, $"[ExportObjects] {badRows} row(s) failed to serialize; see Trace for details.");
            // DroppedRowCount is cumulative and is never reset by exporting.
            int drops = DroppedRowCount;
            if (drops > 0)
                Segmentation.ReportProgress(0, $"[ExportObjects] {drops} row(s) were dropped during AppendObject — see Trace for details.");
        }

        /// <summary>
        /// Example with 25,000 rows: reports at 10,000, 20,000 and 25,000. Zero completed rows
        /// never reports.
        /// </summary>
        internal static bool ShouldReportLargeExportProgress(int completedRows, int totalRows)
            => completedRows > 0 && (completedRows % ExportProgressRowInterval == 0 || completedRows == totalRows);

		/// <summary>
		/// Example with 60,000 spot rows: reports at 25,000, 50,000 and 60,000.
		/// </summary>
		internal static bool ShouldReportSpotExportProgress(int completedRows, int totalRows)
			=> completedRows > 0 && (completedRows % SpotExportProgressRowInterval == 0 || completedRows == totalRows);

		/// <summary>
		/// A null callback turns progress reporting off entirely.
		/// </summary>
		private static void ReportLargeExportProgress(int completedRows, int totalRows, Action<int, int> progress)
        {
            if (progress == null || !ShouldReportLargeExportProgress(completedRows, totalRows)) return;
            progress(completedRows, totalRows);
        }

		private static void ReportSpotExportProgress(int completedRows, int totalRows, Action<int, int> progress)
		{
			if (progress == null || !ShouldReportSpotExportProgress(completedRows, totalRows)) return;
			progress(completedRows, totalRows);
		}

        /// <summary>
        /// Emits a cell for every ordered header whether or not the row has a value, so each line
        /// has the same number of delimiters as the header line.
        /// </summary>
        private static string ExportSpilledObject(
            SpilledObjectRow row,
            IReadOnlyList<KeyValuePair<int, string>> orderedHeaders)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < orderedHeaders.Count; i++)
            {
                if (i > 0) builder.Append(SegResultsObj.delim);
                // Spilled cell values are already text, so they are appended as-is. For example,
                // with headers ids 0, 1, 2 and data {0: "P1", 2: "5"} the line is "P1", delimiter,
                // delimiter, "5".
                if (row.Data.TryGetValue(orderedHeaders[i].Key, out string value)) builder.Append(value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Aggregates are never spilled, so this path is the same before and after a spill. An
        /// empty snapshot writes no file.
        /// </summary>
        public void ExportAggregations(string ExportFilePath)
        {
            // ToArray takes one snapshot, so the header order and the rows both come from the same
            // set of aggregates.
            SegResultsAgg[] allAggs = BagAgg.Values.ToArray();
            if (allAggs.Length == 0) return;
            // The header list is built from every aggregate, not from the first one only.
            List<KeyValuePair<int, string>> orderedHeaders = SegResultsAgg.BuildOrderedHeaders(allAggs, MasterHeadersLabel);

            using var w = new StreamWriter(ExportFilePath, false, ObjectExportEncoding, SmallExportBufferChars);
            // The first aggregate renders the header line; every aggregate, including the first,
            // then writes its own data row.
            w.WriteLine(allAggs[0].Export(true, orderedHeaders));

            foreach (var agg in allAggs)
                w.WriteLine(agg.Export(false, orderedHeaders));
        }

        public void ExportSpots(string exportFilePath) => ExportSpots(exportFilePath, null);

        /// <summary>
        /// Without a spot spool, the retained queue is sorted and written directly. Otherwise every
        /// retained spot is spooled first and the file is streamed back in spool order, which is
        /// sorted within each chunk but not across chunks. Any exception is only logged, and the
        /// file can then be left partly written.
        /// </summary>
        public void ExportSpots(string exportFilePath, Action<int, int> progress)
        {
            try
            {
                // Progress is forwarded only after some spill has happened, so small in-memory
                // runs report nothing.
                if (!HasSpilledSpotRows)
                {
                    ExportRetainedSpotsDirect(exportFilePath, HasIntermediateDump ? progress : null);
                    return;
                }
                // Once a spool exists, the remaining queue joins it, so the file below is a single
                // complete source.
                EnsureAllSpotsSpooled();
                if (SpotsCount == 0) return;
                // Encoding.UTF8 writes a byte-order mark at the start of this file, unlike the
                // object exports.
                using var writer = new StreamWriter(exportFilePath, false, Encoding.UTF8, LargeExportBufferChars);
                writer.WriteLine(SegSpotResult.ExportHeader());
                int completed = 0;
                // The header line comes from the static ExportHeader, since there is no live spot
                // to ask.
                foreach (SpilledSpotRow row in EnumerateSpilledSpots())
                {
                    writer.WriteLine(row.Export());
                    ReportSpotExportProgress(++completed, SpotsCount, progress);
                }
            }
            catch (Exception ex) { Trace.WriteLine($"[ExportSpots] {ex}"); }
        }

        /// <summary>
        /// Sorts a snapshot by the same keys as the spill sort, which gives one global order here.
        /// An empty snapshot writes no file.
        /// </summary>
        private void ExportRetainedSpotsDirect(string exportFilePath, Action<int, int> progress = null)
        {
            SegSpotResult[] rows = BagSpots?.ToArray() ?? Array.Empty<SegSpotResult>();
            if (rows.Length == 0) return;
            using var writer = new StreamWriter(exportFilePath, false, Encoding.UTF8, LargeExportBufferChars);
            // The header is rendered from the first row of the unsorted snapshot; any row would
            // do, since the header does not depend on row values.
            writer.WriteLine(rows[0].Export(true));
            int completed = 0;
            // Progress counts against the snapshot length, so the final report fires exactly on
            // the last row.
            foreach (SegSpotResult spot in rows.OrderBy(s => s.WellLabel, StringComparer.OrdinalIgnoreCase)
                                               .ThenBy(s => s.FOV)
                                               .ThenBy(s => s.TimePoint)
                                               .ThenBy(s => s.ObjectID)
                                               .ThenBy(s => s.SpotIndex))
            {
                writer.WriteLine(spot.Export(false));
                ReportSpotExportProgress(++completed, rows.Length, progress);
            }
        }
        /// <summary>
        /// Reads the spool in two passes. The first finds, for each well, which timepoints have
        /// shaped spots. The second rereads the whole spool once per well, filters, sorts and
        /// groups, and streams one JSON file per well. Only one well's shaped spots are held in
        /// memory at a time.
        /// </summary>
        public void ExportSpotRegions(string regionsFolder)
        {
            // Writes one spot-region JSON file per well, keeping crop/region metadata out of the
            // object/spot columns. Each well is gathered from the whole spool, so chunks may split it.
            try
            {
                // A blank folder disables the export without error.
                if (string.IsNullOrWhiteSpace(regionsFolder)) return;
                if (!HasSpilledSpotRows)
                {
                    ExportRetainedSpotRegionsDirect(regionsFolder);
                    return;
                }

                EnsureAllSpotsSpooled();
                if (SpotsCount == 0) return;
                // The folder is created before the no-shapes check, so it can exist with no files
                // in it.
                Directory.CreateDirectory(regionsFolder);
                // WhenWritingNull drops null shape properties, such as a MeanIntensity nulled for
                // NaN, instead of writing them.
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                // A well whose shaped spots span two or more distinct timepoints gets ".T"
                // suffixes on its field keys.
                var timepointsByWell = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
                bool hasShapes = false;
                // First pass over the spool: only shaped spots count, so a well whose spots have
                // no shape pixels gets no file.
                foreach (SpilledSpotRow spot in EnumerateSpilledSpots())
                {
                    if (spot.ShapePixels == null || spot.ShapePixels.Length == 0) continue;
                    hasShapes = true;
                    string well = spot.WellLabel ?? "";
                    if (!timepointsByWell.TryGetValue(well, out HashSet<int> timepoints))
                    {
                        timepoints = new HashSet<int>();
                        timepointsByWell[well] = timepoints;
                    }
                    timepoints.Add(spot.TimePoint);
                }
                // Nothing shaped anywhere means no files at all.
                if (!hasShapes) return;
                FileStream output = null;
                Utf8JsonWriter writer = null;
                string currentWell = null;
                string currentField = null;
                var closedFields = new HashSet<string>(StringComparer.Ordinal);
                // Closes the open Spots array and field object, and records the key so a repeat of
                // it can be detected.
                void CloseField()
                {
                    if (writer == null || currentField == null) return;
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    closedFields.Add(currentField);
                    currentField = null;
                }
                // Closes any open field, then the Fields object and the root, and disposes the
                // writer before its stream. It does nothing when no well is open, which lets
                // finally call it unconditionally.
                void CloseWell()
                {
                    if (writer == null) return;
                    CloseField();
                    writer.WriteEndObject(); // Fields
                    writer.WriteEndObject(); // root
                    writer.Flush();
                    writer.Dispose();
                    output.Dispose();
                    writer = null;
                    output = null;
                }
                try
                {
                    // A checkpoint can split a well across spool chunks, so each well's spots are
                    // read from the whole spool and grouped by field before being written.
                    foreach (string wellKey in timepointsByWell.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                    {
                    // Computed once per well from the first pass.
                    bool wellMultipleTimepoints = timepointsByWell[wellKey].Count > 1;
                    // OrderBy then GroupBy keeps groups in the order their keys first appear and
                    // keeps spots sorted within each group. SelectMany then makes each field key
                    // one contiguous block, which the repeat check below depends on.
                    foreach (SpilledSpotRow spot in EnumerateSpilledSpots()
                        .Where(s => s.ShapePixels != null && s.ShapePixels.Length > 0 &&
                                    string.Equals(s.WellLabel ?? "", wellKey, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(s => s.FOV)
                        .ThenBy(s => s.TimePoint)
                        .ThenBy(s => s.ObjectID)
                        .ThenBy(s => s.SpotIndex)
                        .GroupBy(s => BuildSpotRegionFieldKey(s, wellMultipleTimepoints), StringComparer.Ordinal)
                        .SelectMany(g => g))
                    {
                        // Already guaranteed by the Where clause above.
                        if (spot.ShapePixels == null || spot.ShapePixels.Length == 0) continue;
                        string well = spot.WellLabel ?? "";
                        // The outer loop handles one well at a time, so this runs once per well
                        // and replaces the previous well's file with a new one.
                        if (!string.Equals(currentWell, well, StringComparison.OrdinalIgnoreCase))
                        {
                            CloseWell();
                            currentWell = well;
                            currentField = null;
                            closedFields.Clear();
                            // For example, well "A1" goes to "A1_Spots.json", with any character
                            // the platform forbids in file names replaced.
                            string fileName = SanitizeRegionFileName(well + "_Spots.json");
                            output = File.Create(Path.Combine(regionsFolder, fileName), SmallExportBufferChars);
                            writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = false });
                            writer.WriteStartObject();
                            writer.WriteNumber("Version", 1);
                            writer.WriteString("Kind", "SpotRegions");
                            writer.WriteString("PlateID", spot.PlateID ?? "");
                            writer.WriteString("WellLabel", well);
                            writer.WritePropertyName("Fields");
                            writer.WriteStartObject();
                        }
                        // Same value as wellMultipleTimepoints, looked up again by the spot's own
                        // label.
                        bool multipleTimepoints = timepointsByWell.TryGetValue(well, out HashSet<int> wellTimepoints) && wellTimepoints.Count > 1;
                        string fieldKey = BuildSpotRegionFieldKey(spot, multipleTimepoints);
                        if (!string.Equals(currentField, fieldKey, StringComparison.Ordinal))
                        {
                            CloseField();
                            // Should a field key appear again after its block closed, the throw
                            // here is caught below and logged. finally still closes the JSON, so
                            // the file ends as valid but incomplete JSON.
                            if (closedFields.Contains(fieldKey))
                                throw new InvalidDataException($"Spot spool is not grouped by field; '{fieldKey}' appeared more than once.");
                            currentField = fieldKey;
                            WriteSpotRegionFieldStart(writer, fieldKey, spot);
                        }
                        // Each shape is written straight into the open Spots array, so no
                        // whole-field list is built.
                        JsonSerializer.Serialize(writer, CreateSpotRegionShape(spot), jsonOptions);
                    }
                    }
                }
                finally { CloseWell(); }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportSpotRegions] {ex}");
            }
        }

        /// <summary>
        /// Builds each well's complete SpotRegionFile in memory and serializes it in one call.
        /// Grouping ignores case, so "a1" and "A1" share a file named after the label of whichever
        /// spot came first.
        /// </summary>
        private void ExportRetainedSpotRegionsDirect(string regionsFolder)
        {
            SegSpotResult[] allSpots = (BagSpots?.ToArray() ?? Array.Empty<SegSpotResult>())
                .Where(spot => spot?.ShapePixels != null && spot.ShapePixels.Length > 0)
                .ToArray();
            if (allSpots.Length == 0) return;
            Directory.CreateDirectory(regionsFolder);

            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            // Wells are written in case-insensitive label order, one file each.
            foreach (IGrouping<string, SegSpotResult> wellGroup in allSpots
                                                                   .GroupBy(s => s.WellLabel ?? "", StringComparer.OrdinalIgnoreCase)
                                                                   .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The file's PlateID and WellLabel come from the first spot of the group in queue
                // order.
                SegSpotResult firstSpot = wellGroup.First();
                var file = new SpotRegionFile
                {
                    PlateID = firstSpot.PlateID ?? "",
                    WellLabel = firstSpot.WellLabel ?? ""
                };
                // True when at least two distinct timepoints exist: Skip(1).Any() stops as soon as
                // a second distinct value appears.
                bool wellHasMultipleTimepoints = wellGroup.Select(s => s.TimePoint).Distinct().Skip(1).Any();

                foreach (SegSpotResult spot in wellGroup
                                                .OrderBy(s => s.FOV)
                                                .ThenBy(s => s.TimePoint)
                                                .ThenBy(s => s.ObjectID)
                                                .ThenBy(s => s.SpotIndex))
                {
                    string fieldKey = BuildSpotRegionFieldKey(spot, wellHasMultipleTimepoints);
                    // The field metadata comes from the first spot seen for the key after sorting,
                    // that is the lowest FOV, timepoint, object and spot index.
                    if (!file.Fields.TryGetValue(fieldKey, out SpotRegionField spotField))
                    {
                        spotField = CreateSpotRegionField(spot);
                        file.Fields[fieldKey] = spotField;
                    }

                    spotField.Spots.Add(CreateSpotRegionShape(spot));
                }

                // Uses the group key, which is the first spot's label, as the file name stem.
                string fileName = SanitizeRegionFileName(wellGroup.Key + "_Spots.json");
                using FileStream stream = File.Create(Path.Combine(regionsFolder, fileName), SmallExportBufferChars);
                JsonSerializer.Serialize(stream, file, jsonOptions);
            }
        }

        /// <summary>
        /// Uses the spot's own WellField when it has one, and otherwise derives a key from well
        /// label and FOV. Timepoints are zero-padded to at least three digits, so timepoint 7 gives
        /// ".T007" and 1234 gives ".T1234".
        /// </summary>
        private static string BuildSpotRegionFieldKey(SegSpotResult spot, bool includeTimepoint)
        {
            string fieldId = string.IsNullOrWhiteSpace(spot.WellField)
                ? XDCE_Image.WellFieldKey(spot.WellLabel, spot.FOV)
                : spot.WellField;
            // Without the suffix, all timepoints of one FOV share a single field entry.
            return includeTimepoint ? $"{fieldId}.T{spot.TimePoint:D3}" : fieldId;
        }

        /// <summary>
        /// ShapeBinFactor is raised to at least 1 so a reader can always scale by it.
        /// </summary>
        private static SpotRegionField CreateSpotRegionField(SegSpotResult spot)
        {
            return new SpotRegionField
            {
                WellField = spot.WellField ?? "",
                FOV = spot.FOV,
                TimePoint = spot.TimePoint,
                ImageWidthPixels = spot.ImageWidthPixels,
                ImageHeightPixels = spot.ImageHeightPixels,
                PlateOriginX_um = spot.ImagePlateOriginX_um,
                PlateOriginY_um = spot.ImagePlateOriginY_um,
                PixelWidth_um = spot.PixelWidth_um,
                PixelHeight_um = spot.PixelHeight_um,
                ShapeBinFactor = Math.Max(1, spot.ShapeBinFactor),
                ShapeGridWidth = spot.ShapeGridWidth,
                ShapeGridHeight = spot.ShapeGridHeight,
                ImageName = spot.ImageName ?? "",
                ImageFullPath = spot.ImageFullPath ?? ""
            };
        }

        /// <summary>
        /// Turns a spot's binned mask into runs plus a bounding box in binned cells, source pixels
        /// and plate micrometres. The scale is image size over grid size when the grid size is
        /// known, and the bin factor (at least 1) otherwise. A NaN or infinite mean intensity
        /// becomes null and is then omitted from the JSON.
        /// </summary>
        private static SpotRegionShape CreateSpotRegionShape(SegSpotResult spot)
        {
            List<SpotRegionRun> runs = BuildSpotRegionRuns(spot.ShapePixels, spot.ShapeGridWidth,
                out int minX, out int minY, out int maxX, out int maxY);
            // Example: image width 2048 over grid width 512 gives scaleX 4.
            double scaleX = spot.ShapeGridWidth > 0
                ? (double)spot.ImageWidthPixels / spot.ShapeGridWidth
                : Math.Max(1, spot.ShapeBinFactor);
            double scaleY = spot.ShapeGridHeight > 0
                ? (double)spot.ImageHeightPixels / spot.ShapeGridHeight
                : Math.Max(1, spot.ShapeBinFactor);
            // Boxes are clamped to the image. Right and bottom use max + 1, so they sit on the far
            // edge of the last cell: minX 10 and maxX 12 at scale 4 give left 40 and right 52.
            double left = Math.Clamp(minX * scaleX, 0, spot.ImageWidthPixels);
            double top = Math.Clamp(minY * scaleY, 0, spot.ImageHeightPixels);
            // Plate extents further down are origin plus pixel offset times pixel size, so right
            // 52 at 0.5 µm per pixel adds 26 µm to the origin.
            double right = Math.Clamp((maxX + 1) * scaleX, 0, spot.ImageWidthPixels);
            double bottom = Math.Clamp((maxY + 1) * scaleY, 0, spot.ImageHeightPixels);
            return new SpotRegionShape
            {
                ObjectID = spot.ObjectID,
                SegObjectKey = spot.SegObjectKey ?? "",
                SpotName = spot.SpotName ?? "",
                SpotWavelength = spot.SpotWavelength ?? "",
                SpotCompartment = spot.SpotCompartment ?? "",
                SpotIndex = spot.SpotIndex,
                SpotsPerObject = spot.SpotsPerObject,
                AreaPixels = spot.SpotAreaPixels,
                MeanIntensity = double.IsNaN(spot.SpotMeanIntensity) || double.IsInfinity(spot.SpotMeanIntensity)
                    ? null : spot.SpotMeanIntensity,
                CentroidX = spot.X,
                CentroidY = spot.Y,
                CentroidPlateX_um = spot.PlateX_um,
                CentroidPlateY_um = spot.PlateY_um,
                CentroidWellX_um = spot.WellX_um,
                CentroidWellY_um = spot.WellY_um,
                BinnedMinX = minX,
                BinnedMinY = minY,
                BinnedMaxX = maxX,
                BinnedMaxY = maxY,
                PixelLeft = left,
                PixelTop = top,
                PixelRight = right,
                PixelBottom = bottom,
                PlateLeft_um = spot.ImagePlateOriginX_um + left * spot.PixelWidth_um,
                PlateTop_um = spot.ImagePlateOriginY_um + top * spot.PixelHeight_um,
                PlateRight_um = spot.ImagePlateOriginX_um + right * spot.PixelWidth_um,
                PlateBottom_um = spot.ImagePlateOriginY_um + bottom * spot.PixelHeight_um,
                Runs = runs
            };
        }

        /// <summary>
        /// Spilled-row twin of the key builder above. It must produce the same keys, because the
        /// two spot-region exporters write into the same file layout.
        /// </summary>
        private static string BuildSpotRegionFieldKey(SpilledSpotRow spot, bool includeTimepoint)
        {
            string fieldId = string.IsNullOrWhiteSpace(spot.WellField)
                ? XDCE_Image.WellFieldKey(spot.WellLabel, spot.FOV)
                : spot.WellField;
            return includeTimepoint ? $"{fieldId}.T{spot.TimePoint:D3}" : fieldId;
        }

        /// <summary>
        /// Writes the same field metadata CreateSpotRegionField copies, by hand, and leaves the
        /// Spots array open for shapes to stream into. CloseField ends it.
        /// </summary>
        private static void WriteSpotRegionFieldStart(Utf8JsonWriter writer, string fieldKey, SpilledSpotRow spot)
        {
            writer.WritePropertyName(fieldKey);
            writer.WriteStartObject();
            writer.WriteString("WellField", spot.WellField ?? "");
            writer.WriteNumber("FOV", spot.FOV);
            writer.WriteNumber("TimePoint", spot.TimePoint);
            writer.WriteNumber("ImageWidthPixels", spot.ImageWidthPixels);
            writer.WriteNumber("ImageHeightPixels", spot.ImageHeightPixels);
            writer.WriteNumber("PlateOriginX_um", spot.ImagePlateOriginX_um);
            writer.WriteNumber("PlateOriginY_um", spot.ImagePlateOriginY_um);
            writer.WriteNumber("PixelWidth_um", spot.PixelWidth_um);
            writer.WriteNumber("PixelHeight_um", spot.PixelHeight_um);
            writer.WriteNumber("ShapeBinFactor", Math.Max(1, spot.ShapeBinFactor));
            writer.WriteNumber("ShapeGridWidth", spot.ShapeGridWidth);
            writer.WriteNumber("ShapeGridHeight", spot.ShapeGridHeight);
            writer.WriteString("ImageName", spot.ImageName ?? "");
            writer.WriteString("ImageFullPath", spot.ImageFullPath ?? "");
            writer.WritePropertyName("Spots");
            writer.WriteStartArray();
        }

        /// <summary>
        /// Spilled-row twin of CreateSpotRegionShape, with identical scaling, clamping and NaN
        /// handling.
        /// </summary>
        private static SpotRegionShape CreateSpotRegionShape(SpilledSpotRow spot)
        {
            List<SpotRegionRun> runs = BuildSpotRegionRuns(spot.ShapePixels, spot.ShapeGridWidth,
                out int minX, out int minY, out int maxX, out int maxY);
            double scaleX = spot.ShapeGridWidth > 0
                ? (double)spot.ImageWidthPixels / spot.ShapeGridWidth
                : Math.Max(1, spot.ShapeBinFactor);
            double scaleY = spot.ShapeGridHeight > 0
                ? (double)spot.ImageHeightPixels / spot.ShapeGridHeight
                : Math.Max(1, spot.ShapeBinFactor);
            double left = Math.Clamp(minX * scaleX, 0, spot.ImageWidthPixels);
            double top = Math.Clamp(minY * scaleY, 0, spot.ImageHeightPixels);
            double right = Math.Clamp((maxX + 1) * scaleX, 0, spot.ImageWidthPixels);
            double bottom = Math.Clamp((maxY + 1) * scaleY, 0, spot.ImageHeightPixels);
            return new SpotRegionShape
            {
                ObjectID = spot.ObjectID,
                SegObjectKey = spot.SegObjectKey ?? "",
                SpotName = spot.SpotName ?? "",
                SpotWavelength = spot.SpotWavelength ?? "",
                SpotCompartment = spot.SpotCompartment ?? "",
                SpotIndex = spot.SpotIndex,
                SpotsPerObject = spot.SpotsPerObject,
                AreaPixels = spot.SpotAreaPixels,
                MeanIntensity = double.IsNaN(spot.SpotMeanIntensity) || double.IsInfinity(spot.SpotMeanIntensity)
                    ? null : spot.SpotMeanIntensity,
                CentroidX = spot.X,
                CentroidY = spot.Y,
                CentroidPlateX_um = spot.PlateX_um,
                CentroidPlateY_um = spot.PlateY_um,
                CentroidWellX_um = spot.WellX_um,
                CentroidWellY_um = spot.WellY_um,
                BinnedMinX = minX,
                BinnedMinY = minY,
                BinnedMaxX = maxX,
                BinnedMaxY = maxY,
                PixelLeft = left,
                PixelTop = top,
                PixelRight = right,
                PixelBottom = bottom,
                PlateLeft_um = spot.ImagePlateOriginX_um + left * spot.PixelWidth_um,
                PlateTop_um = spot.ImagePlateOriginY_um + top * spot.PixelHeight_um,
                PlateRight_um = spot.ImagePlateOriginX_um + right * spot.PixelWidth_um,
                PlateBottom_um = spot.ImagePlateOriginY_um + bottom * spot.PixelHeight_um,
                Runs = runs
            };
        }

        /// <summary>
        /// Each entry is a flat index y * gridW + x on the binned grid. Sorting gives row-major
        /// order, and runs of consecutive x on one row merge. Example with gridW 10 and pixels [23,
        /// 21, 22, 25]: sorted [21, 22, 23, 25] gives runs (y 2, x 1, length 3) and (y 2, x 5,
        /// length 1), with box x 1 to 5 and y 2 to 2.
        /// </summary>
        private static List<SpotRegionRun> BuildSpotRegionRuns(int[] shapePixels, int gridW,
            out int minX, out int minY, out int maxX, out int maxY)
        {
            minX = int.MaxValue; minY = int.MaxValue; maxX = 0; maxY = 0;
            var runs = new List<SpotRegionRun>();
            if (shapePixels == null || shapePixels.Length == 0 || gridW <= 0)
            {
                minX = minY = maxX = maxY = 0;
                return runs;
            }

            // Outline coordinates are most useful in visual order for ImageJ ROI assembly.
            // Keep the raw values in the spool; sorting a copy avoids changing row provenance.
            int[] sortedShape = (int[])shapePixels.Clone();
            // Sorting only the copy keeps the spot's stored pixel order unchanged.
            Array.Sort(sortedShape);
            int currentY = -1;
            int currentX = -1;
            int currentLength = 0;
            void FlushRun()
            {
                if (currentLength <= 0) return;
                runs.Add(new SpotRegionRun { Y = currentY, X = currentX, Length = currentLength });
            }

            int previousIndex = -1;
            foreach (int packed in sortedShape)
            {
                // Negative indices are ignored and do not widen the box.
                if (packed < 0) continue;
                // Integer division recovers the row and the remainder the column: 23 with gridW 10
                // gives y 2 and x 3.
                int y = packed / gridW;
                int x = packed - y * gridW;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;

                bool sameY = y == currentY;
                // A duplicate pixel neither extends nor breaks the current run.
                if (sameY && x == previousIndex) continue;
                // On a new row, previousIndex still holds the last x of the old row, but sameY is
                // false, so a new run starts anyway.
                bool adjacent = x == previousIndex + 1;
                if (sameY && adjacent)
                {
                    currentLength++;
                    previousIndex = x;
                    continue;
                }

                // Any gap or row change closes the current run before the new one starts.
                FlushRun();
                currentY = y;
                currentX = x;
                currentLength = 1;
                previousIndex = x;
            }
            FlushRun();
            // If every index was negative the sentinels were never replaced, and the box is
            // reported as zeros.
            if (minX == int.MaxValue) minX = minY = maxX = maxY = 0;
            return runs;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'. For example,
        /// "A/1_Spots.json" becomes "A_1_Spots.json".
        /// </summary>
        private static string SanitizeRegionFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return "Spots.json";
            // The forbidden set depends on the operating system, so the same label can map to
            // different names on different platforms.
            char[] invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
                builder.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return builder.ToString();
        }

        public void ExportBinIntensities(string exportFilePath) => ExportBinIntensities(exportFilePath, null);

        /// <summary>
        /// Picks its path by HasIntermediateDump, like ExportObjects, so it agrees with the object
        /// export run alongside it in ExportObjectsAndHistogram.
        /// </summary>
        public void ExportBinIntensities(string exportFilePath, Action<int, int> progress)
        {
            // Without any spill, all rows and their bin arrays are still in BagObj.
            if (!HasIntermediateDump)
            {
                ExportRetainedBinIntensitiesDirect(exportFilePath);
                return;
            }

            ExportCheckpointedBinIntensities(exportFilePath, progress);
        }

        /// <summary>
        /// Two passes over the queue. The first collects one column per bin for each prefix whose
        /// array has exactly NumBinsPerMarker values. The second writes five identity cells plus
        /// every bin column per row. Rows with no bin blocks are left out of the file. A row
        /// missing a prefix gets "0" in each of that prefix's columns.
        /// </summary>
        private void ExportRetainedBinIntensitiesDirect(string exportFilePath)
        {
            try
            {
                // An empty queue returns before any file is created.
                if (BagObj.IsEmpty) return;

                // Each marker prefix splits into 32 columns.
                var seenPrefixes = new HashSet<string>(StringComparer.Ordinal);
                // Each column keeps its prefix and bin index so WriteBinValues can find the value
                // without parsing the name.
                var binColumns = new List<(string Name, string Prefix, int Index)>();
                foreach (var row in BagObj)
                {
                    var blocks = row.BinIntensityBlocks;
                    if (blocks == null || blocks.Count == 0) continue;
                    foreach (var (prefix, values) in blocks)
                    {
                        // Arrays of the wrong length are ignored, so they never add columns or
                        // values.
                        if (string.IsNullOrWhiteSpace(prefix) || values == null || values.Length != SegResultsObj.NumBinsPerMarker) continue;
                        // The first valid block of a prefix defines its columns; later rows with
                        // that prefix reuse them.
                        if (!seenPrefixes.Add(prefix)) continue;
                        for (int i = 0; i < values.Length; i++)
                            binColumns.Add(($"{prefix}{i:D2}", prefix, i));
                    }
                }
                if (binColumns.Count == 0) return;
                // Ordinal sort on names keeps each prefix's columns together and in bin order,
                // since indices are zero-padded: "P_00" < "P_01" < … < "P_31", all before "Q_00".
                binColumns.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));

                // A header that was never registered gives -1, which no row holds, so its cells
                // come out empty.
                int plateKey = ExistingExportHeaderKey("PlateID");
                int wellKey = ExistingExportHeaderKey("WELL LABEL");
                int fovKey = ExistingExportHeaderKey("FOV");
                int timepointKey = ExistingExportHeaderKey("TIMEPOINT");
                int objectIdKey = ExistingExportHeaderKey("OBJECT ID");
                // UTF-8 with a byte-order mark, tab-delimited whatever delimiter the object table
                // uses.
                using var writer = new StreamWriter(exportFilePath, false, Encoding.UTF8, LargeExportBufferChars);

                writer.Write("PlateID\tWELL LABEL\tFOV\tTIMEPOINT\tOBJECT ID");
                foreach (var column in binColumns) { writer.Write('\t'); writer.Write(column.Name); }
                writer.WriteLine();

                foreach (var row in BagObj)
                {
                    var blocks = row.BinIntensityBlocks;
                    // The skip rule here matches the column pass, so no output line is written for
                    // a row without bins.
                    if (blocks == null || blocks.Count == 0) continue;
                    var valuesByPrefix = new Dictionary<string, float[]>(blocks.Count, StringComparer.Ordinal);
                    foreach (var (prefix, values) in blocks)
                    {
                        if (!string.IsNullOrWhiteSpace(prefix) && values != null && values.Length == SegResultsObj.NumBinsPerMarker)
                            valuesByPrefix[prefix] = values;
                    }

                    // Values come from the row's own field map and are formatted by
                    // MeasurementText.FormatCell.
                    WriteLiveCell(writer, row.Data, plateKey);
                    writer.Write('\t');
                    WriteLiveCell(writer, row.Data, wellKey);
                    writer.Write('\t');
                    WriteLiveCell(writer, row.Data, fovKey);
                    writer.Write('\t');
                    WriteLiveCell(writer, row.Data, timepointKey);
                    writer.Write('\t');
                    WriteLiveCell(writer, row.Data, objectIdKey);
                    // Writes a leading tab before each bin value and then ends the line.
                    WriteBinValues(writer, binColumns, valuesByPrefix);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportBinIntensities] {ex}");
            }
        }

        /// <summary>
        /// The same table built from the spool plus the retained tail. The spool is read twice,
        /// once for columns and once for rows. Progress counts every row, including those left out
        /// for lacking bins, so the count can reach ResultsCount.
        /// </summary>
        private void ExportCheckpointedBinIntensities(string exportFilePath, Action<int, int> progress)
        {
            try
            {
                // Spilled and retained rows both count, so a run with only spilled rows still
                // exports.
                if (ResultsCount == 0) return;

                var seenPrefixes = new HashSet<string>(StringComparer.Ordinal);
                var binColumns = new List<(string Name, string Prefix, int Index)>();
                // Columns must cover prefixes that exist only in spilled rows as well as those in
                // the live tail.
                foreach (SpilledObjectRow row in EnumerateSpilledObjects())
                    AddBinColumns(row.Bins, seenPrefixes, binColumns);
                foreach (var row in BagObj)
                    AddBinColumns(row.BinIntensityBlocks, seenPrefixes, binColumns);
                // No valid bin block anywhere means no file.
                if (binColumns.Count == 0) return;
                binColumns.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));

                int plateKey = ExistingExportHeaderKey("PlateID");
                int wellKey = ExistingExportHeaderKey("WELL LABEL");
                int fovKey = ExistingExportHeaderKey("FOV");
                int timepointKey = ExistingExportHeaderKey("TIMEPOINT");
                int objectIdKey = ExistingExportHeaderKey("OBJECT ID");
                using var writer = new StreamWriter(exportFilePath, false, Encoding.UTF8, LargeExportBufferChars);
                writer.Write("PlateID\tWELL LABEL\tFOV\tTIMEPOINT\tOBJECT ID");
                foreach (var column in binColumns) { writer.Write('\t'); writer.Write(column.Name); }
                writer.WriteLine();
                // One counter runs across both sources, so progress keeps rising from spool into
                // tail.
                int completed = 0;

                foreach (SpilledObjectRow row in EnumerateSpilledObjects())
                {
                    // Spilled rows keep their bins as a list of blocks; the same length rule
                    // decides which ones count.
                    if (row.Bins != null && row.Bins.Count > 0)
                    {
                        var valuesByPrefix = new Dictionary<string, float[]>(row.Bins.Count, StringComparer.Ordinal);
                        foreach (var bin in row.Bins)
                            if (!string.IsNullOrWhiteSpace(bin?.Prefix) && bin.Values?.Length == SegResultsObj.NumBinsPerMarker)
                                valuesByPrefix[bin.Prefix] = bin.Values;
                        WriteSpilledCell(writer, row.Data, plateKey); writer.Write('\t');
                        WriteSpilledCell(writer, row.Data, wellKey); writer.Write('\t');
                        WriteSpilledCell(writer, row.Data, fovKey); writer.Write('\t');
                        WriteSpilledCell(writer, row.Data, timepointKey); writer.Write('\t');
                        WriteSpilledCell(writer, row.Data, objectIdKey);
                        WriteBinValues(writer, binColumns, valuesByPrefix);
                    }
                    // Progress advances even for skipped rows, so the final report lines up with
                    // the total.
                    ReportLargeExportProgress(++completed, ResultsCount, progress);
                }

                // The live tail is written after the spool, matching the order used by the object
                // export.
                foreach (var row in BagObj)
                {
                    var blocks = row.BinIntensityBlocks;
                    if (blocks != null && blocks.Count > 0)
                    {
                        var valuesByPrefix = new Dictionary<string, float[]>(blocks.Count, StringComparer.Ordinal);
                        foreach (var (prefix, values) in blocks)
                            if (!string.IsNullOrWhiteSpace(prefix) && values?.Length == SegResultsObj.NumBinsPerMarker)
                                valuesByPrefix[prefix] = values;
                        WriteLiveCell(writer, row.Data, plateKey); writer.Write('\t');
                        WriteLiveCell(writer, row.Data, wellKey); writer.Write('\t');
                        WriteLiveCell(writer, row.Data, fovKey); writer.Write('\t');
                        WriteLiveCell(writer, row.Data, timepointKey); writer.Write('\t');
                        WriteLiveCell(writer, row.Data, objectIdKey);
                        WriteBinValues(writer, binColumns, valuesByPrefix);
                    }
                    ReportLargeExportProgress(++completed, ResultsCount, progress);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[ExportBinIntensities] {ex}");
            }

            // Spilled cells are already text, so no MeasurementText formatting is needed; a
            // missing key leaves the cell empty.
            void WriteSpilledCell(StreamWriter writer, Dictionary<int, string> data, int key)
            {
                if (data.TryGetValue(key, out string value)) writer.Write(value);
            }
        }

        /// <summary>
        /// Registers columns from spooled bin blocks. Null blocks, blank prefixes and wrong-length
        /// arrays are skipped.
        /// </summary>
        private static void AddBinColumns(
            IEnumerable<SpilledBinBlock> blocks,
            HashSet<string> seenPrefixes,
            List<(string Name, string Prefix, int Index)> columns)
        {
            if (blocks == null) return;
            foreach (SpilledBinBlock block in blocks)
            {
                string prefix = block?.Prefix;
                float[] values = block?.Values;
                // seenPrefixes.Add runs only after the other checks pass, so a prefix first seen
                // with a bad array can still register from a later valid block.
                if (string.IsNullOrWhiteSpace(prefix) || values == null ||
                    values.Length != SegResultsObj.NumBinsPerMarker || !seenPrefixes.Add(prefix))
                    continue;
                for (int i = 0; i < values.Length; i++)
                    columns.Add(($"{prefix}{i:D2}", prefix, i));
            }
        }

        /// <summary>
        /// Live-row twin of the spooled version, with the same skip rules and the same column
        /// names.
        /// </summary>
        private static void AddBinColumns(
            List<(string Prefix, float[] Values)> blocks,
            HashSet<string> seenPrefixes,
            List<(string Name, string Prefix, int Index)> columns)
        {
            if (blocks == null) return;
            foreach ((string prefix, float[] values) in blocks)
            {
                if (string.IsNullOrWhiteSpace(prefix) || values == null ||
                    values.Length != SegResultsObj.NumBinsPerMarker || !seenPrefixes.Add(prefix))
                    continue;
                for (int i = 0; i < values.Length; i++)
                    columns.Add(($"{prefix}{i:D2}", prefix, i));
            }
        }

        /// <summary>
        /// Writes one tab-led cell per column in sorted column order, then ends the line.
        /// </summary>
        private static void WriteBinValues(
            StreamWriter writer,
            List<(string Name, string Prefix, int Index)> columns,
            Dictionary<string, float[]> valuesByPrefix)
        {
            foreach (var column in columns)
            {
                writer.Write('\t');
                // Falls back to '0' when the row lacks the prefix or the index is out of range, so
                // every line has the full column count.
                if (valuesByPrefix.TryGetValue(column.Prefix, out float[] values) && column.Index >= 0 && column.Index < values.Length)
                    writer.Write(MeasurementText.Format(values[column.Index]));
                else
                    writer.Write('0');
            }
            writer.WriteLine();
        }
        /// <summary>
        /// Read-only lookup: unlike MasterHeaderKeyMaker it never registers a name.
        /// </summary>
        private int ExistingExportHeaderKey(string name)
            => MasterHeaders.TryGetValue(name, out int key) ? key : -1;

        /// <summary>
        /// A missing key writes nothing, which leaves an empty cell between the tabs.
        /// </summary>
        private static void WriteLiveCell(StreamWriter writer,
            Dictionary<int, object> data, int key)
            => writer.Write(data.TryGetValue(key, out object value)
                ? MeasurementText.FormatCell(value)
                : string.Empty);

        /// <summary>
        /// A later row registered under the same key replaces the earlier one. Entries are lost on
        /// the next object spill.
        /// </summary>
        public void RegisterForSpatialLookup(string key, SegResultsObj row)
        {
            spatialLookup[key] = row;
        }

        // Exact FOV-local masks are intentionally a sidecar artifact, not a result column. They are
        // written through a bounded JSON writer and committed only after the complete well succeeds.
        private readonly object _objectMaskExportLock = new object();
        /// <summary>
        /// Checked without the lock as a cheap early exit in AppendObjectMaskField, then checked
        /// again under the lock.
        /// </summary>
        private bool _objectMaskExportEnabled;
        /// <summary>
        /// Folder for the mask files, set by ConfigureObjectMaskExport.
        /// </summary>
        private string _objectMaskRegionsFolder = string.Empty;
        /// <summary>
        /// The well whose file is open; an empty value means no file is open. A change in it,
        /// ignoring case, closes one file and opens the next.
        /// </summary>
        private string _objectMaskCurrentWell = string.Empty;
        /// <summary>
        /// Writer and stream are opened together by OpenObjectMaskWell and are either both null or
        /// both set.
        /// </summary>
        private FileStream _objectMaskStream;
        private Utf8JsonWriter _objectMaskWriter;
        /// <summary>
        /// Data goes to this hidden temporary path and reaches _objectMaskFinalPath only through
        /// the rename on commit.
        /// </summary>
        private string _objectMaskTempPath = string.Empty;
        /// <summary>
        /// Target name, for example "A1_Masks.json" in the configured folder.
        /// </summary>
        private string _objectMaskFinalPath = string.Empty;
        /// <summary>
        /// The first exception from a field append; CompleteObjectMaskExport rethrows it wrapped in
        /// an IOException.
        /// </summary>
        private Exception _objectMaskExportFailure;

        /// <summary>
        /// Throws away any open, uncommitted well file, clears a stored failure, and enables export
        /// only when a non-blank folder is given.
        /// </summary>
        internal void ConfigureObjectMaskExport(string regionsFolder, bool enabled)
        {
            lock (_objectMaskExportLock)
            {
                // An open temporary file from an earlier configuration is deleted, never
                // committed.
                AbortObjectMaskExportLocked();
                _objectMaskExportFailure = null;
                _objectMaskRegionsFolder = regionsFolder ?? string.Empty;
                _objectMaskExportEnabled = enabled && !string.IsNullOrWhiteSpace(regionsFolder);
            }
        }

        /// <summary>
        /// Appends one field object, holding every object that has a row and a mask, to the current
        /// well's file. Fields of one well must arrive consecutively. If fields from an earlier
        /// well arrive again, a fresh file is opened, and its commit replaces the earlier file
        /// because the rename overwrites.
        /// </summary>
        internal void AppendObjectMaskField(SegResultFovContext context,
            IReadOnlyList<SegObject> objects)
        {
            // This pre-scan runs outside the lock, so fields with no masked object never wait on
            // it.
            if (!_objectMaskExportEnabled || context == null || objects == null || objects.Count == 0) return;
            bool hasMask = false;
            for (int i = 0; i < objects.Count; i++)
            {
                SegObject candidate = objects[i];
                if (candidate?.ResultsRow != null && candidate.PrimaryMaskAreaPixels > 0)
                {
                    hasMask = true;
                    break;
                }
            }
            if (!hasMask) return;

            // One lock serializes every write to the shared writer and every well switch.
            lock (_objectMaskExportLock)
            {
                // Export may have been disabled by a failure on another thread while this one
                // waited.
                if (!_objectMaskExportEnabled) return;
                try
                {
                    // On the first call the current well is empty, so any non-empty label opens a
                    // file.
                    bool wellChanged = !string.Equals(_objectMaskCurrentWell, context.WellLabel, StringComparison.OrdinalIgnoreCase);
                    if (wellChanged)
                    {
                        // The previous well is finished, so it is committed before the next one
                        // starts; with no open file this only resets state.
                        CompleteObjectMaskExportLocked(commit: true);
                        OpenObjectMaskWell(context);
                    }

                    // Each field is one object inside the root Fields array opened by
                    // OpenObjectMaskWell.
                    var json = _objectMaskWriter;
                    json.WriteStartObject();
                    json.WriteString("WellField", context.WellField ?? string.Empty);
                    json.WriteNumber("FOV", context.FOV);
                    json.WriteNumber("TimePoint", context.TimePoint);
                    json.WriteString("Channel", context.Channel ?? string.Empty);
                    json.WriteNumber("ImageWidthPixels", context.SourceWidthPixels);
                    json.WriteNumber("ImageHeightPixels", context.SourceHeightPixels);
                    json.WriteNumber("ShapeBinFactor", context.BinFactor);
                    json.WriteNumber("ShapeGridWidth", context.SegmentationGridWidth);
                    json.WriteNumber("ShapeGridHeight", context.SegmentationGridHeight);
                    json.WriteString("ImageName", context.ImageName ?? string.Empty);
                    json.WriteString("ImageFullPath", context.ImageFullPath ?? string.Empty);
                    // A fixed description string written to every field record.
                    json.WriteString("OwnershipRule", "stable-mask-frontier-v2; existing compartments first; nearest owned mask fallback; object-ID ties; reach only clips ownership; whole-spot majority");
                    json.WritePropertyName("Objects");
                    json.WriteStartArray();
                    // Indexed by the CellRegionKind integer values the loop below visits; the
                    // first two slots are empty strings.
                    var encodingLabels = new[] { string.Empty, string.Empty, "CollarRuns", "DistalRuns", "ExtendedRuns" };
                    for (int i = 0; i < objects.Count; i++)
                    {
                        SegObject obj = objects[i];
                        // Objects whose row build failed or whose mask is empty are left out of
                        // the Objects array.
                        if (obj?.ResultsRow == null || obj.PrimaryMaskAreaPixels == 0) continue;
                        json.WriteStartObject();
                        json.WriteNumber("ObjectID", obj.ObjID);
                        json.WriteString("SegObjectKey", obj.ResultsRow.SegObjectKey ?? string.Empty);
                        json.WritePropertyName("Runs");
                        json.WriteStartArray();
                        // Runs come from the owned non-overlapping region when ownership data
                        // exists, and from the packed primary mask otherwise.
                        if (obj.OwnedRegions != null)
                            WriteOwnedMaskRuns(json, obj.OwnedRegions.Pixels[(int)CellRegionKind.NonOverlappingCopy],
                                context.SegmentationGridWidth);
                        else
                            WriteObjectMaskRuns(json, obj.PrimaryMaskFlatPixels);
                        json.WriteEndArray();
                        // Each further owned region gets its own named run array, built the same
                        // way as Runs.
                        if (obj.OwnedRegions != null)
                        {
                            for (int region = (int)CellRegionKind.CollarCopyOnly; region <= (int)CellRegionKind.Extended; region++)
                            {
                                json.WritePropertyName(encodingLabels[region]);
                                json.WriteStartArray();
                                WriteOwnedMaskRuns(json, obj.OwnedRegions.Pixels[region], context.SegmentationGridWidth);
                                json.WriteEndArray();
                            }
                            // The envelope is written only for objects whose ownership has an
                            // extension.
                            if (obj.OwnedRegions.HasExtension)
                            {
                                CellRegionOwnership.Cell envelope = obj.OwnedRegions;
                                json.WritePropertyName("ExtendedEnvelope");
                                json.WriteStartObject();
                                json.WriteNumber("CenterX", envelope.CenterX);
                                json.WriteNumber("CenterY", envelope.CenterY);
                                json.WriteNumber("RadiusX", envelope.RadiusX);
                                json.WriteNumber("RadiusY", envelope.RadiusY);
                                json.WriteBoolean("FieldEdgeClipped", envelope.EdgeClipped);
                                json.WriteEndObject();
                            }
                        }
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                    json.WriteEndObject();
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept; later ones are not recorded.
                    if (_objectMaskExportFailure == null) _objectMaskExportFailure = ex;
                    // Turning export off makes every later field call return early, both before
                    // and under the lock.
                    _objectMaskExportEnabled = false;
                    AbortObjectMaskExportLocked();
                    // The field caller sees the original exception, and CompleteObjectMaskExport
                    // will report it again.
                    throw;
                }
            }
        }

        /// <summary>
        /// Finishes the mask export: throws if a field append failed, and otherwise commits or
        /// discards the open well. In every case it leaves export disabled with no stored failure,
        /// so ConfigureObjectMaskExport must run before another export.
        /// </summary>
        internal void CompleteObjectMaskExport(bool commit)
        {
            lock (_objectMaskExportLock)
            {
                try
                {
                    // A stored failure means the current temporary file is incomplete, so it is
                    // deleted rather than committed.
                    if (_objectMaskExportFailure != null)
                    {
                        AbortObjectMaskExportLocked();
                        throw new IOException("Exact segmentation mask export failed during field processing.", _objectMaskExportFailure);
                    }
                    // With no open well this only resets state.
                    CompleteObjectMaskExportLocked(commit);
                }
                finally
                {
                    // Runs even when an exception escapes, so a failed export cannot keep
                    // appending.
                    _objectMaskExportEnabled = false;
                    _objectMaskExportFailure = null;
                }
            }
        }

        /// <summary>
        /// Opens a new temporary file for a well and writes the root object header, leaving the
        /// Fields array open for field appends.
        /// </summary>
        private void OpenObjectMaskWell(SegResultFovContext context)
        {
            Directory.CreateDirectory(_objectMaskRegionsFolder);
            string fileName = SanitizeRegionFileName(context.WellLabel + "_Masks.json");
            _objectMaskFinalPath = Path.Combine(_objectMaskRegionsFolder, fileName);
            // The temporary file sits in the target folder, starts with a dot and has a new GUID,
            // so the commit is a rename within one folder and concurrent exports do not clash.
            _objectMaskTempPath = Path.Combine(_objectMaskRegionsFolder, $".{fileName}.{Guid.NewGuid():N}.tmp");
            _objectMaskCurrentWell = context.WellLabel ?? string.Empty;
            // CreateNew throws if the path already exists, so an existing file is never truncated.
            _objectMaskStream = new FileStream(_objectMaskTempPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.Read, SmallExportBufferChars, FileOptions.SequentialScan);
            _objectMaskWriter = new Utf8JsonWriter(_objectMaskStream, new JsonWriterOptions { Indented = false });
            // The root object and Fields array stay open here; CompleteObjectMaskExportLocked
            // closes them.
            _objectMaskWriter.WriteStartObject();
            _objectMaskWriter.WriteNumber("Version", 1);
            _objectMaskWriter.WriteString("Kind", "SegObjectMasks");
            _objectMaskWriter.WriteString("PlateID", context.PlateID ?? string.Empty);
            _objectMaskWriter.WriteString("WellLabel", context.WellLabel ?? string.Empty);
            _objectMaskWriter.WritePropertyName("Fields");
            _objectMaskWriter.WriteStartArray();
        }

        /// <summary>
        /// Closes the JSON, flushes it to disk, releases the file, and then renames it over the
        /// final name or deletes it. If any step throws, the temporary file is removed, an earlier
        /// final file is left as it was, and the exception propagates.
        /// </summary>
        private void CompleteObjectMaskExportLocked(bool commit)
        {
            var writer = _objectMaskWriter;
            var stream = _objectMaskStream;
            string tempPath = _objectMaskTempPath;
            string finalPath = _objectMaskFinalPath;
            // Nothing open: only the path and well fields are reset.
            if (writer == null) { ResetObjectMaskWriterState(); return; }
            try
            {
                writer.WriteEndArray(); // Fields
                writer.WriteEndObject(); // root
                writer.Flush();
                // Forcing the data to disk before the rename means the final name never points at
                // unflushed data.
                stream.Flush(flushToDisk: true);
                writer.Dispose();
                stream.Dispose();
                // overwrite: true replaces a file from an earlier run or an earlier visit to the
                // same well.
                if (commit) File.Move(tempPath, finalPath, overwrite: true);
                else DeleteObjectMaskTempFile(tempPath);
            }
            catch
            {
                // Abort reads the fields again; they still hold this well's handles because reset
                // runs only after success.
                AbortObjectMaskExportLocked();
                throw;
            }
            ResetObjectMaskWriterState();
        }

        /// <summary>
        /// Drops the open well without committing. Errors during dispose are swallowed so the
        /// temporary file is still deleted and the state still reset.
        /// </summary>
        private void AbortObjectMaskExportLocked()
        {
            // The writer is disposed before its underlying stream.
            try { _objectMaskWriter?.Dispose(); } catch (Exception) { }
            try { _objectMaskStream?.Dispose(); } catch (Exception) { }
            // Works on the field value, which still holds the temporary path at this point.
            DeleteObjectMaskTempFile(_objectMaskTempPath);
            ResetObjectMaskWriterState();
        }

        /// <summary>
        /// Leaves the instance ready for OpenObjectMaskWell to start a new well.
        /// </summary>
        private void ResetObjectMaskWriterState()
        {
            _objectMaskWriter = null;
            _objectMaskStream = null;
            _objectMaskCurrentWell = string.Empty;
            _objectMaskTempPath = string.Empty;
            _objectMaskFinalPath = string.Empty;
        }

        /// <summary>
        /// File.Delete on a missing file does not throw, and I/O or permission errors are ignored,
        /// so cleanup never masks the original failure.
        /// </summary>
        private static void DeleteObjectMaskTempFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Blank paths were returned above, so only a real temporary path reaches the delete.
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Each value packs y in its high 16 bits and x in its low 16 bits, so ascending order is
        /// row-major. For example, y 2 and x 5 pack as 2 * 65536 + 5 = 131077, and [131077, 131078,
        /// 131080] gives runs [2, 5, 2] and [2, 8, 1].
        /// </summary>
        private static void WriteObjectMaskRuns(Utf8JsonWriter writer, uint[] packedPixels)
        {
            if (packedPixels == null || packedPixels.Length == 0) return;
            // Sorting a copy only when necessary keeps callers' mask arrays unchanged.
            uint[] ordered = packedPixels;
            // The array is cloned and sorted only when an out-of-order pair is found; an already
            // sorted array is read in place.
            for (int i = 1; i < packedPixels.Length; i++)
            {
                if (packedPixels[i] < packedPixels[i - 1])
                {
                    ordered = (uint[])packedPixels.Clone();
                    Array.Sort(ordered);
                    break;
                }
            }

            uint first = ordered[0];
            // The cast to ushort keeps exactly 16 bits for each coordinate.
            int runY = (ushort)(first >> 16);
            int runX = (ushort)first;
            int previousX = runX;
            int length = 1;
            for (int i = 1; i < ordered.Length; i++)
            {
                uint packed = ordered[i];
                int y = (ushort)(packed >> 16);
                int x = (ushort)packed;
                // A repeated pixel is skipped without ending the run.
                if (y == runY && x == previousX) continue;
                if (y == runY && x == previousX + 1)
                {
                    previousX = x;
                    length++;
                    continue;
                }
                // A gap in x or a new row writes the finished run before starting the next.
                WriteObjectMaskRun(writer, runY, runX, length);
                runY = y;
                runX = x;
                previousX = x;
                length = 1;
            }
            WriteObjectMaskRun(writer, runY, runX, length);
        }

        /// <summary>
        /// Takes flat indices y * width + x in ascending order without sorting them, and merges
        /// consecutive indices on the same row. Example with width 100: [205, 206, 207, 300] gives
        /// [2, 5, 3] and [3, 0, 1].
        /// </summary>
        private static void WriteOwnedMaskRuns(Utf8JsonWriter writer, int[] pixels, int width)
        {
            if (pixels.Length == 0 || width <= 0) return;
            int start = pixels[0];
            int previous = start;
            int length = 1;
            for (int i = 1; i < pixels.Length; i++)
            {
                int pixel = pixels[i];
                // The row check keeps a run from wrapping: 299 and 300 are consecutive indices but
                // lie on different rows, so they become two runs.
                if (pixel == previous + 1 && pixel / width == start / width) { length++; previous = pixel; continue; }
                WriteObjectMaskRun(writer, start / width, start % width, length);
                start = previous = pixel;
                length = 1;
            }
            WriteObjectMaskRun(writer, start / width, start % width, length);
        }

        /// <summary>
        /// Each run is a three-number array [y, x, length], matching the order of the spot-region
        /// runs.
        /// </summary>
        private static void WriteObjectMaskRun(Utf8JsonWriter writer, int y, int x, int length)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(y);
            writer.WriteNumberValue(x);
            writer.WriteNumberValue(length);
            writer.WriteEndArray();
        }
    }
}
