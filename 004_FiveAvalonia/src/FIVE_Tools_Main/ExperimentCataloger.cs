/*
 * Scans configured drive roots breadth-first for file and folder names that contain an experiment
 * ID, groups each hit by ID with the folder that contains it, and publishes the result as a local
 * CSV, a catalog snapshot and, when enabled, a Google Sheet. RunAsync visits roots in priority
 * order, each under its own time budget, while a background timer rewrites the CSV whenever AddHit
 * has set the shared dirty flag. Hits land in a concurrent dictionary of per-ID groups, and each
 * group guards its own data with a lock, so the timer can read while the scan writes. Once
 * scanning ends, the finally block stops the timer and waits for it, then writes the CSV, the
 * snapshot and the sheet, in that order. Directory reads pass through a semaphore and bounded
 * file-system helpers that receive DirectoryTimeout.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;

//使用Google Sheet查找存于多硬盘的实验后辍
namespace FIVE_Tools_Main;

public sealed class ExperimentCataloger
{
    /// <summary>
    /// Matches F, two letters and three digits anywhere in a name, ignoring case, and group 1 is
    /// the whole match; "run_fab123_p1.zip" yields "fab123", which callers uppercase to "FAB123".
    /// GetExpPrefix and GetExpNumber rely on this fixed three-plus-three layout.
    /// </summary>
    private static readonly Regex ExpIdRegex = new(
        @"(?i)(F[A-Z]{2}\d{3})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Suffixes that GetPlateOrName peels off, compared ignoring case, so "FAB123_P1.TAR.GZ" is
    /// reduced to "FAB123_P1".
    /// </summary>
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz"
    };

    private readonly ExperimentCatalogOptions _options;
    /// <summary>
    /// One accumulator per experiment ID. IDs are uppercased before lookup, so the ignore-case
    /// comparer only adds safety.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExperimentHitGroup> _groups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest status per root path; scanning the same path again replaces the earlier entry instead
    /// of adding another.
    /// </summary>
    private readonly ConcurrentDictionary<string, CatalogRootStatus> _rootStatuses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caps concurrent directory enumerations across the whole cataloger. It is sized once in the
    /// constructor, so later changes to MaxParallelDirectoryReads do not affect this instance.
    /// </summary>
    private readonly SemaphoreSlim _dirReadGate;
    /// <summary>
    /// Set by AddHit and cleared at the end of each successful WriteCsvAtomic. It is volatile so
    /// the timer task sees writes made by the scanning code, and it lets the periodic flush skip an
    /// unchanged CSV.
    /// </summary>
    private volatile bool _dirty;

    public string OutputCsvPath =>
        Path.Combine(_options.OutputFolder, _options.OutputFileName);

    /// <summary>
    /// Builds the sheet's edit link from the spreadsheet ID, putting the gid in both the query and
    /// the fragment when one is set. It returns an empty string when no ID is configured, and
    /// RunAsync passes that value into the result unchanged.
    /// </summary>
    public string GoogleSheetUrl
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_options.GoogleSheets.SpreadsheetId))
            {
                if (!string.IsNullOrWhiteSpace(_options.GoogleSheets.SheetGid))
                {
                    return
                        $"https://docs.google.com/spreadsheets/d/{_options.GoogleSheets.SpreadsheetId}/edit?gid={_options.GoogleSheets.SheetGid}#gid={_options.GoogleSheets.SheetGid}";
                }

                return
                    $"https://docs.google.com/spreadsheets/d/{_options.GoogleSheets.SpreadsheetId}/edit";
            }

            return "";
        }
    }

    /// <summary>
    /// Null options fall back to defaults. The semaphore count comes from the options chosen here.
    /// </summary>
    public ExperimentCataloger(ExperimentCatalogOptions? options = null)
    {
        _options = options ?? new ExperimentCatalogOptions();
        _dirReadGate = new SemaphoreSlim(_options.MaxParallelDirectoryReads);
    }

    /// <summary>
    /// Scans every root, then always writes the outputs in the finally block, so a cancelled or
    /// partial run still leaves a CSV and a snapshot behind. The Google write uses its own token
    /// rather than the caller's.
    /// </summary>
    public async Task<ExperimentCatalogRunResult> RunAsync(
        CancellationToken cancellationToken = default)
    {
        // The output folder has to exist before the flush timer or the final write creates the
        // temporary CSV there.
        Directory.CreateDirectory(_options.OutputFolder);

        var googleSheetSuccess = false;
        var errorLogPath = Path.Combine(_options.OutputFolder, "ExperimentCatalog_GoogleSheet_Error.txt");

        // Linked to the caller's token, so caller cancellation also stops the timer, and the
        // finally block can stop it on its own after a normal finish.
        using var flushCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var flushTask = PeriodicFlushAsync(flushCts.Token);

        try
        {
            // Lower Priority numbers scan first, and ties are ordered by path ignoring case; roots
            // with priorities 2, 1 and 1 scan as the two priority-1 roots by path, then the
            // priority-2 root.
            foreach (var root in _options.Roots.OrderBy(r => r.Priority).ThenBy(r => r.Path, StringComparer.OrdinalIgnoreCase))
            {
                // ScanRootWithBudgetAsync turns every exception from a root into a status, so this
                // check is what ends the loop after the caller cancels. If the interrupted root
                // was the last one, the loop ends without throwing.
                cancellationToken.ThrowIfCancellationRequested();
                await ScanRootWithBudgetAsync(root, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Stops the timer before the final CSV write, so the two writers never share the
            // temporary file.
            await flushCts.CancelAsync().ConfigureAwait(false);

            try
            {
                // PeriodicTimer reports cancellation as OperationCanceledException, which is
                // expected here and ignored.
                await flushTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            // Written even when nothing was found; the file then holds only the header row.
            WriteCsvAtomic();
            // The snapshot goes to CatalogStoreFolder when it is set and to OutputFolder
            // otherwise; SnapshotPath in the result repeats the same choice.
            var storeRoot = string.IsNullOrWhiteSpace(_options.CatalogStoreFolder)
                ? _options.OutputFolder
                : _options.CatalogStoreFolder;
            // GeneratedUtc and the records' FoundUtc come from two separate clock reads, so they
            // can differ slightly.
            var snapshot = new ExperimentCatalogSnapshot
            {
                GeneratedUtc = DateTime.UtcNow,
                Records = GetRecords(DateTime.UtcNow),
                Roots = _rootStatuses.Values
                    .OrderBy(s => s.Priority)
                    .ThenBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };
            ExperimentCatalogStore.WriteAtomic(storeRoot, snapshot);

            // The sheet update uses a fixed 60 second budget that is not linked to the caller's
            // token, so it still runs after the caller has cancelled the scan.
            if (_options.GoogleSheets.Enabled)
            {
                using var googleWriteCts =
                    new CancellationTokenSource(TimeSpan.FromSeconds(60));

                googleSheetSuccess =
                    await TryWriteGoogleSheetAsync(googleWriteCts.Token).ConfigureAwait(false);
            }
        }

        // ErrorLogPath and the message depend only on whether the log file exists. Only a
        // successful sheet write deletes it, so with sheets disabled a log left by an earlier run
        // is still reported.
        return new ExperimentCatalogRunResult
        {
            GoogleSheetSuccess = googleSheetSuccess,
            GoogleSheetUrl = GoogleSheetUrl,
            LocalCsvPath = OutputCsvPath,
            ErrorLogPath = File.Exists(errorLogPath) ? errorLogPath : "",
            SnapshotPath = string.IsNullOrWhiteSpace(_options.CatalogStoreFolder)
                ? ExperimentCatalogStore.GetSnapshotPath(_options.OutputFolder)
                : ExperimentCatalogStore.GetSnapshotPath(_options.CatalogStoreFolder),
            RootStatuses = _rootStatuses.Values
                .OrderBy(s => s.Priority)
                .ThenBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Message = googleSheetSuccess
                ? "Finished. Google Sheet updated:\r\n" + GoogleSheetUrl
                : "Finished. Local CSV written:\r\n" + OutputCsvPath +
                  (File.Exists(errorLogPath) ? "\r\n\r\nGoogle Sheet error log:\r\n" + errorLogPath : "")
        };
    }

    /// <summary>
    /// Runs one root under RootTimeout linked to the caller's token and records exactly one status
    /// for it: "Ready", "Timed out" or "Unavailable", each with the start time and elapsed
    /// milliseconds. Hits found before a timeout stay in the groups.
    /// </summary>
    private async Task ScanRootWithBudgetAsync(SearchRoot root, CancellationToken cancellationToken)
    {
        var scannedUtc = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budgetCts.CancelAfter(_options.RootTimeout);
        try
        {
            await ScanRootAsync(root, budgetCts.Token).ConfigureAwait(false);
            // The queue loop in ScanRootAsync exits quietly when the token fires between
            // directories, so this check turns that quiet exit into the timeout branch instead of
            // a "Ready" status.
            if (budgetCts.IsCancellationRequested)
            {
                throw new OperationCanceledException(budgetCts.Token);
            }
            _rootStatuses[root.Path] = new CatalogRootStatus
            {
                Path = root.Path,
                Priority = root.Priority,
                Tier = root.Tier,
                MaxDepth = root.MaxDepth,
                State = "Ready",
                ScannedUtc = scannedUtc,
                DurationMilliseconds = stopwatch.ElapsedMilliseconds
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the root's own budget expired while the caller's token is still
            // live.
            _rootStatuses[root.Path] = new CatalogRootStatus
            {
                Path = root.Path,
                Priority = root.Priority,
                Tier = root.Tier,
                MaxDepth = root.MaxDepth,
                State = "Timed out",
                Message = $"Stopped after {_options.RootTimeout.TotalSeconds:0} seconds.",
                ScannedUtc = scannedUtc,
                DurationMilliseconds = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Also catches OperationCanceledException when the caller cancelled, because the
            // filter above rejects that case; the root is then marked "Unavailable" with the
            // cancellation message. A missing root arrives here through
            // DirectoryNotFoundException.
            _rootStatuses[root.Path] = new CatalogRootStatus
            {
                Path = root.Path,
                Priority = root.Priority,
                Tier = root.Tier,
                MaxDepth = root.MaxDepth,
                State = "Unavailable",
                Message = ex.Message,
                ScannedUtc = scannedUtc,
                DurationMilliseconds = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Breadth-first walk from the root, with each queue item holding a directory and its depth,
    /// where the root is depth 0. A blank path returns at once and is then marked "Ready" with no
    /// hits.
    /// </summary>
    private async Task ScanRootAsync(
        SearchRoot root,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(root.Path))
            return;

        var normalizedRoot = NormalizeDir(root.Path);

        if (!await DirectoryExistsFastAsync(normalizedRoot, cancellationToken).ConfigureAwait(false))
            throw new DirectoryNotFoundException("Root is unavailable: " + root.Path);

        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((normalizedRoot, 0));

        // The token is checked here without throwing, which is why the caller re-checks it after
        // the loop.
        while (queue.Count > 0 && !cancellationToken.IsCancellationRequested)
        {
            var (dir, depth) = queue.Dequeue();

            // Children are queued only below MaxDepth, so this guard only rejects the root itself
            // when MaxDepth is negative.
            if (depth > root.MaxDepth)
                continue;

            // Null means the directory could not be read; it is skipped and the walk continues.
            var entries = await TryEnumerateDirectoryAsync(dir, cancellationToken).ConfigureAwait(false);
            if (entries is null)
                continue;

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Separators are trimmed first, so an entry listed as a directory with a trailing
                // separator still yields its last segment.
                var name = Path.GetFileName(entry.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));

                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // 在 Experiment root 下加入大量非 Experiment 實驗：
                // 凡是 expId 匹配到的檔案 / 資料夾名稱，所在資料夾就算命中。
                var m = ExpIdRegex.Match(name);

                // Only the first match in a name counts: "FAB123_FAB124.zip" is recorded under
                // FAB123 only. A matched entry is never descended into.
                if (m.Success)
                {
                    // Uppercasing makes "fab123" and "FAB123" share one group.
                    var expId = m.Groups[1].Value.ToUpperInvariant();

                    // 命中位置是包含此檔案 / 資料夾的資料夾，不是 expId 自己的資料夾。
                    var containingFolder = NormalizeDir(Path.GetDirectoryName(entry) ?? dir);

                    // PlateIDs 只當作這一筆命中的備忘，不拿來建立另外的 Experiment list。
                    var plateOrName = GetPlateOrName(name);

                    // For the entry "/data/run/FAB123_P1.zip", the hit is recorded under FAB123
                    // with folder "/data/run/" and plate "FAB123_P1".
                    AddHit(
                        expId,
                        containingFolder,
                        plateOrName,
                        root.Priority);

                    continue;
                }

                // 沒匹配才繼續往下找。
                // 所以若 Experiment 裡面還有 Experiment，只會命中最外層那個。
                if (depth >= root.MaxDepth)
                    continue;

                // The cheap name test runs before the slower directory probe. With MaxDepth 2,
                // directories at depth 2 are still checked for IDs, but nothing inside them is
                // queued.
                if (!LooksWorthDescending(name, entry))
                    continue;

                // Files without an extension get through the name test, and this probe drops them.
                if (!await LooksLikeDirectoryFastAsync(entry, cancellationToken).ConfigureAwait(false))
                    continue;

                // Normalized so the queued path, and any folder derived from it, carries a
                // trailing separator.
                queue.Enqueue((NormalizeDir(entry), depth + 1));
            }
        }
    }

    /// <summary>
    /// GetOrAdd may build a spare group under a race, but only one is kept, and Add locks that
    /// group. The dirty flag is set after the group changes, so the next flush includes the hit.
    /// </summary>
    private void AddHit(
        string expId,
        string containingFolder,
        string plateOrName,
        int rootPriority)
    {
        var group = _groups.GetOrAdd(
            expId,
            static id => new ExperimentHitGroup(id));

        group.Add(
            containingFolder,
            plateOrName,
            rootPriority);

        _dirty = true;
    }

    /// <summary>
    /// Returns the entries of one directory, or null on any failure other than cancellation. The
    /// wait happens before the try, so a cancelled wait never releases a slot it did not take.
    /// </summary>
    private async Task<List<string>?> TryEnumerateDirectoryAsync(
        string dir,
        CancellationToken cancellationToken)
    {
        await _dirReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await FiveAvalonia.Services.BoundedFileSystem.EnumerateFileSystemEntriesAsync(
                dir,
                _options.DirectoryTimeout,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 手動強制掃描會連同 root 一起取消；不能把它吞成沒有目錄。
            throw;
        }
        catch
        {
            // 壞路徑、滑鼠移開、暫時 I/O error 等：略過即可。
            return null;
        }
        finally
        {
            // Returns the slot on success, failure and cancellation alike, so later reads are not
            // starved.
            _dirReadGate.Release();
        }
    }

    /// <summary>
    /// Bounded existence check, used only for the root before the walk starts.
    /// </summary>
    private async Task<bool> DirectoryExistsFastAsync(
        string dir,
        CancellationToken cancellationToken)
    {
        return await FiveAvalonia.Services.BoundedFileSystem.DirectoryExistsAsync(
            dir,
            _options.DirectoryTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether an entry is queued; it is limited by the same DirectoryTimeout as the other
    /// reads.
    /// </summary>
    private async Task<bool> LooksLikeDirectoryFastAsync(
        string path,
        CancellationToken cancellationToken)
    {
        return await FiveAvalonia.Services.BoundedFileSystem.IsDirectoryAsync(
            path,
            _options.DirectoryTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Name-only test for descending. It rejects names starting with "$", two well-known system
    /// folders, and any name that has an extension.
    /// </summary>
    private static bool LooksWorthDescending(
        string name,
        string fullPath)
    {
        // 這只是遞迴條件，不是承認條件。
        // 任何 non-Experiment folder 都可以被往下找，
        // 只要它本身不是一眼可略過的系統資料夾。
        if (name.StartsWith("$", StringComparison.OrdinalIgnoreCase))
            return false;

        if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
            return false;

        if (name.Equals("Recovery", StringComparison.OrdinalIgnoreCase))
            return false;

        // Any dot suffix counts, so a folder named "run.old" is not descended; this also drops
        // most files before the slower probe.
        if (!string.IsNullOrEmpty(Path.GetExtension(name)))
            return false;

        return true;
    }

    /// <summary>
    /// Strips archive suffixes repeatedly and stops at the first suffix that is not an archive
    /// type: "FAB123.tar.gz" becomes "FAB123.tar" and then "FAB123", "FAB123.csv.zip" becomes
    /// "FAB123.csv", and "FAB123.csv" is kept as is.
    /// </summary>
    private static string GetPlateOrName(string fileOrFolderName)
    {
        var s = fileOrFolderName;

        while (true)
        {
            var ext = Path.GetExtension(s);

            if (string.IsNullOrEmpty(ext))
                break;

            if (!ArchiveExtensions.Contains(ext))
                break;

            s = Path.GetFileNameWithoutExtension(s);
        }

        return s;
    }

    private async Task PeriodicFlushAsync(CancellationToken cancellationToken)
    {
        // The first tick comes one FlushEvery period after the start, so very short runs rely on
        // the final write in RunAsync.
        using var timer = new PeriodicTimer(_options.FlushEvery);

        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_dirty)
            {
                try
                {
                    // Rewrites the whole file from the current groups, which also clears the dirty
                    // flag.
                    WriteCsvAtomic();
                }
                catch (IOException)
                {
                    // The CSV may be locked for a moment; _dirty stays set, so the next tick tries again.
                }
            }
        }
    }

    /// <summary>
    /// Writes every record to a temporary file and then moves it over the CSV, so a reader never
    /// sees a half-written file. UTF8Encoding(true) writes a byte order mark. If any step throws,
    /// the dirty flag stays set.
    /// </summary>
    private void WriteCsvAtomic()
    {
        var csvPath = Path.Combine(_options.OutputFolder, _options.OutputFileName);
        var tempPath = csvPath + ".tmp";
        var foundUtc = DateTime.UtcNow;

        var records = GetRecords(foundUtc);

        using (var writer = new StreamWriter(tempPath, false, new UTF8Encoding(true)))
        {
            writer.WriteLine("FIV#,Primary Location,Other Locations,PlateIDs,FoundTime");

            foreach (var r in records)
            {
                writer.Write(Csv(r.ExpId));
                writer.Write(',');
                writer.Write(Csv(r.PrimaryLocation));
                writer.Write(',');
                writer.Write(Csv(r.OtherLocations));
                writer.Write(',');
                writer.Write(Csv(r.PlateIds));
                writer.Write(',');
                // Every row gets the same time, the moment of this write converted to local time,
                // not the moment its hit was found.
                writer.Write(Csv(r.FoundUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")));
                writer.WriteLine();
            }
        }

        // Overwrites the existing CSV; an IOException here is what the periodic flush tolerates.
        File.Move(tempPath, csvPath, true);
        _dirty = false;
    }

    /// <summary>
    /// Returns true only when the sheet write completed, and then removes any old error log. On
    /// failure it writes the local time and the exception to the log and returns false; timeouts
    /// get an extra explanatory line.
    /// </summary>
    private async Task<bool> TryWriteGoogleSheetAsync(
        CancellationToken cancellationToken)
    {
        var errorPath = Path.Combine(
            _options.OutputFolder,
            "ExperimentCatalog_GoogleSheet_Error.txt");

        try
        {
            await WriteGoogleSheetAsync(cancellationToken);

            if (File.Exists(errorPath))
                File.Delete(errorPath);

            return true;
        }
        catch (OperationCanceledException ex)
        {
            File.WriteAllText(
                errorPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                "Google Sheets write was canceled or timed out." + Environment.NewLine +
                ex.ToString(),
                Encoding.UTF8);

            return false;
        }
        catch (Exception ex)
        {
            File.WriteAllText(
                errorPath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                Environment.NewLine +
                ex.ToString(),
                Encoding.UTF8);

            return false;
        }
    }

    /// <summary>
    /// Checks the configuration and credential file, builds a header row plus one row per record,
    /// clears the content area and writes all rows from StartCell. Any failure throws and is logged
    /// by the caller.
    /// </summary>
    private async Task WriteGoogleSheetAsync(CancellationToken cancellationToken)
    {
        var google = _options.GoogleSheets;

        if (string.IsNullOrWhiteSpace(google.SpreadsheetId))
            throw new InvalidOperationException("Google SpreadsheetId is empty.");

        if (string.IsNullOrWhiteSpace(google.SheetName))
            throw new InvalidOperationException("Google SheetName is empty.");

        if (string.IsNullOrWhiteSpace(google.CredentialJsonPath))
            throw new InvalidOperationException("Google CredentialJsonPath is empty.");

        if (!await FiveAvalonia.Services.BoundedFileSystem.FileExistsAsync(
                google.CredentialJsonPath,
                _options.DirectoryTimeout,
                cancellationToken).ConfigureAwait(false))
        {
            throw new FileNotFoundException(
                "Google credential JSON file was not found.",
                google.CredentialJsonPath);
        }

        var credential = await LoadGoogleCredentialAsync(
            google.CredentialJsonPath,
            cancellationToken).ConfigureAwait(false);

        var service = new SheetsService(
            new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = google.ApplicationName
            });

        using (service)
        {
            var records = GetRecords(DateTime.UtcNow);

            var values = new List<IList<object>>
            {
                new List<object>
                {
                    "FIV#",
                    "Primary Location",
                    "Other Locations",
                    "PlateIDs",
                    "FoundTime"
                }
            };

            foreach (var r in records)
            {
                values.Add(new List<object>
                {
                    r.ExpId,
                    r.PrimaryLocation,
                    r.OtherLocations,
                    r.PlateIds,
                    r.FoundUtc.ToLocalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss")
                });
            }

            // The sheet name is quoted for A1 notation; a sheet named "Exp Catalog" with StartCell
            // "A2" gives "'Exp Catalog'!A2".
            var startRange = $"{QuoteSheetName(google.SheetName)}!{google.StartCell}";

            // 清掉舊資料，只清 A:E，不清第 2 行。
            // 這裡 clear 的是 A3:E 起的整個內容區。
            var clearRange = $"{QuoteSheetName(google.SheetName)}!A3:E";

            // The clear range is fixed to columns A to E from row 3, whatever StartCell is.
            var clearRequest = service.Spreadsheets.Values.Clear(
                new ClearValuesRequest(),
                google.SpreadsheetId,
                clearRange);

            await clearRequest.ExecuteAsync(cancellationToken);

            var valueRange = new ValueRange
            {
                Values = values
            };

            var updateRequest = service.Spreadsheets.Values.Update(
                valueRange,
                google.SpreadsheetId,
                startRange);

            // RAW stores each value as given, so paths and time strings are not parsed by the
            // sheet.
            updateRequest.ValueInputOption =
                SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.RAW;

            await updateRequest.ExecuteAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Opens the file once, validates it as JSON, rewinds it and builds the matching credential
    /// type, then scopes it to spreadsheet access.
    /// </summary>
    private static async Task<GoogleCredential> LoadGoogleCredentialAsync(
        string credentialJsonPath,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            credentialJsonPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var credentialType = await ValidateGoogleCredentialJsonAsync(
            stream,
            credentialJsonPath,
            cancellationToken).ConfigureAwait(false);

        // Parsing consumed the stream, so it has to be rewound before the credential factory reads
        // it again.
        stream.Position = 0;

        // Validation already rejects every other type, so only the two named arms are reached in
        // practice.
        GoogleCredential credential = credentialType switch
        {
            "service_account" =>
                (await CredentialFactory.FromStreamAsync<ServiceAccountCredential>(
                    stream,
                    cancellationToken).ConfigureAwait(false))
                    .ToGoogleCredential(),

            "authorized_user" =>
                (await CredentialFactory.FromStreamAsync<UserCredential>(
                    stream,
                    cancellationToken).ConfigureAwait(false))
                    .ToGoogleCredential(),

            _ =>
                throw new InvalidOperationException(
                    $"Unsupported Google credential JSON type '{credentialType}' in '{credentialJsonPath}'.")
        };

        return credential.CreateScoped(SheetsService.Scope.Spreadsheets);
    }

    /// <summary>
    /// Requires a JSON object with a non-blank "type" and the three string fields that type needs,
    /// and returns the trimmed type. Any gap throws InvalidOperationException naming the file.
    /// </summary>
    private static async Task<string> ValidateGoogleCredentialJsonAsync(
        Stream stream,
        string credentialJsonPath,
        CancellationToken cancellationToken)
    {
        using var document = await System.Text.Json.JsonDocument.ParseAsync(
            stream,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var root = document.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidOperationException(
                "Google credential JSON must be a JSON object.");

        var credentialType = GetRequiredCredentialString(
            root,
            "type",
            credentialJsonPath);

        switch (credentialType)
        {
            case "service_account":
                GetRequiredCredentialString(
                    root,
                    "client_email",
                    credentialJsonPath);
                GetRequiredCredentialString(
                    root,
                    "private_key",
                    credentialJsonPath);
                GetRequiredCredentialString(
                    root,
                    "token_uri",
                    credentialJsonPath);
                return credentialType;

            case "authorized_user":
                GetRequiredCredentialString(
                    root,
                    "client_id",
                    credentialJsonPath);
                GetRequiredCredentialString(
                    root,
                    "client_secret",
                    credentialJsonPath);
                GetRequiredCredentialString(
                    root,
                    "refresh_token",
                    credentialJsonPath);
                return credentialType;

            default:
                throw new InvalidOperationException(
                    $"Unsupported Google credential JSON type '{credentialType}' in '{credentialJsonPath}'. " +
                    "Experiment catalog only accepts service_account or authorized_user credentials; " +
                    "credential-source configs such as external_account are rejected unless explicitly validated.");
        }
    }

    /// <summary>
    /// The property has to exist, be a JSON string and be non-blank. Only the "type" value is used
    /// by callers; the other calls serve purely as checks.
    /// </summary>
    private static string GetRequiredCredentialString(
        System.Text.Json.JsonElement root,
        string propertyName,
        string credentialJsonPath)
    {
        if (!root.TryGetProperty(propertyName, out var value)
            || value.ValueKind != System.Text.Json.JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidOperationException(
                $"Google credential JSON '{credentialJsonPath}' is missing required '{propertyName}' value.");
        }

        // Trimmed, so a padded type value still matches the switch cases.
        return value.GetString()!.Trim();
    }

    /// <summary>
    /// Takes a record from each group under that group's lock, then sorts by prefix, then by
    /// numeric part, then by full ID; "FAB012" comes before "FAB120", and both come before
    /// "FAC001".
    /// </summary>
    private List<ExperimentCatalogRecord> GetRecords(DateTime foundUtc)
    {
        return _groups.Values
            .Select(g => g.ToRecord(foundUtc))
            .OrderBy(r => GetExpPrefix(r.ExpId), StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => GetExpNumber(r.ExpId))
            .ThenBy(r => r.ExpId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// First three characters of the match, so "FAB123" gives "FAB". Text without a match is
    /// returned whole.
    /// </summary>
    private static string GetExpPrefix(string expId)
    {
        var m = ExpIdRegex.Match(expId);
        if (!m.Success)
            return expId;

        return m.Groups[1].Value.Substring(0, 3).ToUpperInvariant();
    }

    /// <summary>
    /// Digits after the prefix, so "FAB012" gives 12. Text without a match gives int.MaxValue,
    /// which sorts it last within its prefix.
    /// </summary>
    private static int GetExpNumber(string expId)
    {
        var m = ExpIdRegex.Match(expId);
        if (!m.Success)
            return int.MaxValue;

        return int.TryParse(m.Groups[1].Value.Substring(3), out var n) ? n : int.MaxValue;
    }

    /// <summary>
    /// Doubles any embedded single quote and wraps the name in single quotes: "Q1's" becomes
    /// "'Q1''s'".
    /// </summary>
    private static string QuoteSheetName(string sheetName)
        => "'" + sheetName.Replace("'", "''") + "'";

    /// <summary>
    /// Trims and adds a trailing separator, so "/data/run" and "/data/run/" become the same
    /// dictionary key. Blank input is returned unchanged.
    /// </summary>
    private static string NormalizeDir(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;

        path = path.Trim();

        if (!path.EndsWith(Path.DirectorySeparatorChar) &&
            !path.EndsWith(Path.AltDirectorySeparatorChar))
        {
            path += Path.DirectorySeparatorChar;
        }

        return path;
    }

    /// <summary>
    /// Null becomes empty. A value that contains a quote, comma, CR or LF is wrapped in quotes with
    /// its quotes doubled, so a,"b becomes "a,""b".
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= "";

        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";

        return value;
    }

    /// <summary>
    /// Accumulates hits for one ID. Every member works under _lock, so the scan and the flush timer
    /// can use the same group.
    /// </summary>
    private sealed class ExperimentHitGroup
    {
        private readonly object _lock = new();
        /// <summary>
        /// For each folder: the number of hits there and the lowest root priority among them.
        /// </summary>
        private readonly Dictionary<string, (int HitCount, int BestPriority)> _locations = new(StringComparer.OrdinalIgnoreCase);
        private readonly SortedSet<string> _plateIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ExperimentCatalogPlateLocation> _plateLocations = new(StringComparer.OrdinalIgnoreCase);

        public string ExpId { get; }

        public ExperimentHitGroup(string expId)
        {
            ExpId = expId;
        }

        public void Add(
            string containingFolder,
            string plateOrName,
            int rootPriority)
        {
            lock (_lock)
            {
                // A folder hit first from priority 2 and then from priority 1 becomes (2, 1).
                if (_locations.TryGetValue(containingFolder, out var old))
                    _locations[containingFolder] = (old.HitCount + 1, Math.Min(old.BestPriority, rootPriority));
                else
                    _locations[containingFolder] = (1, rootPriority);

                // PlateIDs 是同一筆命中的備忘。
                // 同名檔案若散在多個資料夾，位置在上面 _locations；每組檔名與個別資料夾的關係在這裡。
                if (!string.IsNullOrWhiteSpace(plateOrName))
                {
                    _plateIds.Add(plateOrName);
                    // One entry per plate-name and folder pair, joined with NUL, so the same plate
                    // name in two folders is kept twice.
                    var key = plateOrName + "\0" + containingFolder;
                    if (_plateLocations.TryGetValue(key, out var existingPlate))
                    {
                        // For a repeated pair, only the lowest root priority is kept.
                        if (rootPriority < existingPlate.RootPriority)
                            _plateLocations[key] = new ExperimentCatalogPlateLocation
                            {
                                PlateId = existingPlate.PlateId,
                                Location = existingPlate.Location,
                                RootPriority = rootPriority
                            };
                    }
                    else
                        _plateLocations[key] = new ExperimentCatalogPlateLocation
                        {
                            PlateId = plateOrName,
                            Location = containingFolder,
                            RootPriority = rootPriority
                        };
                }

            }
        }

        /// <summary>
        /// The primary location is the one with the lowest priority, then the most hits, then by
        /// path: A (1 hit, priority 1) beats B (3 hits, priority 2), but at equal priority B wins.
        /// It is empty if a flush reads a group that GetOrAdd created before its first Add.
        /// </summary>
        public ExperimentCatalogRecord ToRecord(DateTime foundUtc)
        {
            lock (_lock)
            {
                var primary = _locations
                    .OrderBy(kvp => kvp.Value.BestPriority)
                    .ThenByDescending(kvp => kvp.Value.HitCount)
                    .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kvp => kvp.Key)
                    .FirstOrDefault() ?? "";

                // The other locations are ordered by priority and path, without the primary, and
                // joined with "; ".
                var others = _locations
                    .OrderBy(kvp => kvp.Value.BestPriority)
                    .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kvp => kvp.Key)
                    .Where(k => !string.Equals(k, primary, StringComparison.OrdinalIgnoreCase));

                return new ExperimentCatalogRecord
                {
                    ExpId = ExpId,
                    PrimaryLocation = primary,
                    OtherLocations = string.Join("; ", others),
                    PlateIds = string.Join("; ", _plateIds),
                    PlateLocations = _plateLocations.Values
                        .OrderBy(hit => hit.PlateId, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(hit => hit.RootPriority)
                        .ThenBy(hit => hit.Location, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    FoundUtc = foundUtc
                };
            }
        }
    }
}
