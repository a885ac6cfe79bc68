/*
 * Validates, builds and runs INCARTA and SEG compilations into an output folder, and deletes
 * analysis folders. Each run first creates the output folder and sends a 0% start message. It then
 * drives the compiler through a BackgroundWorker bridge that turns compiler progress into percent
 * and text for the caller's callback. After the compiler returns, the run checks for cancellation
 * and finally sends a 100% summary. The INCARTA summary lists CSV files missing from a snapshot
 * taken before compiling, so that snapshot must stay ahead of the compile call.
 */
using FIVE.VelveRia;
using FIVE_Tools_Main;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace FiveAvalonia.Services;

/// <summary>
/// Defaults to an empty output folder string and an empty folder list, so neither is null unless
/// set that way.
/// </summary>
public sealed record SegCompilationRequest
{
    public string OutputFolder { get; init; } = "";
    public List<SEG_Analysis_Folder> SegFolders { get; init; } = new();
}

public sealed class FormMainCompilationService
{
    /// <summary>
    /// Rejects a null or empty selection here, before the SEG compiler runs its own check on a
    /// copied list.
    /// </summary>
    public (bool ok, string message) ValidateSegCompilation(IReadOnlyList<SEG_Analysis_Folder> analyses)
    {
        if (analyses == null || analyses.Count < 1)
        {
            return (false, "No SEG analyses selected.");
        }

        return FIVE_Tools_Main.FIVE.SegCompiler.ValidateForCellCompilation(analyses.ToList());
    }

    public IncartaCompilationRequest CreateIncartaCompilationRequest(
        INCELL_DB database,
        string outputFolder,
        int startIndex,
        int maxRows,
        IReadOnlyList<INCARTA_Analysis_Folder> analyses,
        bool includeImages)
    {
        return new IncartaCompilationRequest(database, outputFolder, startIndex, maxRows, analyses, includeImages);
    }

    public SegCompilationRequest CreateSegCompilationRequest(
        IReadOnlyList<SEG_Analysis_Folder> analyses,
        string outputFolder)
    {
        return new SegCompilationRequest
        {
            OutputFolder = outputFolder,
            SegFolders = analyses != null ? analyses.ToList() : new List<SEG_Analysis_Folder>()
        };
    }

    public void RunCompilation(IncartaCompilationRequest request, Action<int, string> progress, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(request.OutputFolder);

        if (progress != null)
        {
            progress(0, $"INCARTA compile started for {request.Analyses.Count} analysis folder(s).");
        }

        // The snapshot compares full paths without regard to case. A CSV rewritten under a name
        // already in the snapshot is therefore not reported as new.
        HashSet<string> existingCsvFiles = Directory
            .EnumerateFiles(request.OutputFolder, "*.csv")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Starts at -1 so that the first analysis-name message advances the index to 0.
        int currentAnalysisIndex = -1;
        string currentAnalysisName = "";
        // Is at least 1, which keeps the rows-read percentage from dividing by zero.
        int totalAnalyses = Math.Max(1, request.Analyses.Count);

        using var worker = new BackgroundWorkerBridge(progress, cancellationToken, (percent, state) =>
        {
            // The compiler's UserState is read in three ways. Blank text gives a generic message,
            // a whole number is a rows-read count, and any other text names the next analysis.
            string line = state?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(line))
            {
                return (percent, "Compiling INCARTA...");
            }

            if (long.TryParse(line, out long rowsRead))
            {
                // Shows the reported count times 1500, so a report of 4 displays as ~6,000.
                long approxReadK = rowsRead * 1500L;
                // Places progress at the middle of the current analysis's share, capped at 99 so
                // that only the final summary reaches 100. For example, index 1 of 4 gives (1 +
                // 0.5) / 4 = 37.5%, which rounds to 38.
                int uiPct = Math.Clamp((int)Math.Round(((Math.Max(currentAnalysisIndex, 0) + 0.5) / totalAnalyses) * 100.0), 0, 99);
                string current = string.IsNullOrWhiteSpace(currentAnalysisName) ? "current analysis" : currentAnalysisName;
                return (uiPct, $"Compiling INCARTA {Math.Max(currentAnalysisIndex + 1, 1)}/{request.Analyses.Count}: {current} (~{approxReadK:n0} rows read)");
            }

            // Is capped at the last analysis, so extra name messages cannot push the shown count
            // past the total.
            currentAnalysisIndex = Math.Min(currentAnalysisIndex + 1, request.Analyses.Count - 1);
            currentAnalysisName = line;
            // Reports the start of the current analysis's share; for example, index 2 of 4 gives
            // 50. With no analyses, the compiler's own percent is passed through.
            return (
                request.Analyses.Count == 0
                    ? percent
                    : Math.Clamp((int)Math.Round((currentAnalysisIndex / (double)request.Analyses.Count) * 100.0), 0, 99),
                $"Compiling INCARTA {currentAnalysisIndex + 1}/{request.Analyses.Count}: {line}"
            );
        });
        INCELL_Helper.CompileAnalyses(
            request.Database,
            request.OutputFolder,
            request.StartIndex,
            request.MaxRows,
            request.Analyses.ToList(),
            request.RenameWavelengths,
            worker.Worker
        );
        // Turns a cancellation request into OperationCanceledException after the compiler returns,
        // which skips the summary.
        cancellationToken.ThrowIfCancellationRequested();

        // Without a callback, the output folder is never scanned for the summary.
        if (progress == null)
        {
            return;
        }

        string resultText = FormatIncartaCompilationResult(request, existingCsvFiles);
        progress(100, resultText);
    }

    public void RunCompilation(SegCompilationRequest request, Action<int, string> progress, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(request.OutputFolder);

        if (progress != null)
        {
            progress(0, $"SEG compile started for {request.SegFolders.Count} analysis folder(s).");
        }

        // Without a formatter, the bridge passes the compiler's percent and UserState text through
        // unchanged.
        using var worker = new BackgroundWorkerBridge(progress, cancellationToken);
        // Requests every SEG output: cell, aggregate, DI, spots and histogram copies.
        FIVE_Tools_Main.FIVE.SegCompilationResult result = FIVE_Tools_Main.FIVE.SegCompiler.Compile(new FIVE_Tools_Main.FIVE.SegCompilationRequest
        {
            OutputFolder = request.OutputFolder,
            CompileCell = true,
            CompileAgg = true,
            CompileDI = true,
            CompileSpots = true,
            CopyHistograms = true,
            SegFolders = request.SegFolders
        }, worker.Worker);
        cancellationToken.ThrowIfCancellationRequested();

        if (progress == null)
        {
            return;
        }

        progress(100, FormatSegCompilationResult(result));
    }

    /// <summary>
    /// Lists only the outputs the result marks as present, and adds a histogram line only when at
    /// least one file was copied.
    /// </summary>
    private static string FormatSegCompilationResult(FIVE_Tools_Main.FIVE.SegCompilationResult result)
    {
        var lines = new List<string>
        {
            "SEG compile finished."
        };

        if (result.HasCellOutput)
        {
            lines.Add("Cell: " + result.CellFilePath);
        }

        if (result.HasAggOutput)
        {
            lines.Add("Agg: " + result.AggFilePath);
        }

        if (result.HasDIOutput)
        {
            lines.Add("DI: " + result.DIFilePath);
        }

        if (result.HasSpotsOutput)
        {
            lines.Add("Spots: " + result.SpotsFilePath);
        }

        if (result.HistogramFilesCopied > 0)
        {
            lines.Add("Histograms copied: " + result.HistogramFilesCopied.ToString());
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string FormatIncartaCompilationResult(IncartaCompilationRequest request, HashSet<string> existingCsvFiles)
    {
        var lines = new List<string>
        {
            "INCARTA compile finished."
        };

        // Any CSV absent from the pre-run snapshot counts as produced by this run and is listed
        // newest first.
        var newCsv = Directory
            .EnumerateFiles(request.OutputFolder, "*.csv")
            .Where(path => !existingCsvFiles.Contains(path))
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
            .ToList();

        foreach (string path in newCsv)
        {
            lines.Add("CSV: " + path);
        }

        if (newCsv.Count == 0)
        {
            lines.Add("No new CSV detected in " + request.OutputFolder);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Treats null lists as empty and skips null folders. Failures are collected as messages
    /// instead of being thrown, so one bad folder does not stop the rest.
    /// </summary>
    public AnalysisDeleteResult DeleteAnalyses(
        IReadOnlyList<INCARTA_Analysis_Folder> incarta,
        IReadOnlyList<SEG_Analysis_Folder> seg,
        Action<string> progress)
    {
        int incartaDeleted = 0;
        int segDeleted = 0;
        var errors = new List<string>();

        foreach (INCARTA_Analysis_Folder folder in incarta ?? Array.Empty<INCARTA_Analysis_Folder>())
        {
            Delete(folder?.FolderPath, ref incartaDeleted, errors, progress);
        }

        foreach (SEG_Analysis_Folder folder in seg ?? Array.Empty<SEG_Analysis_Folder>())
        {
            Delete(folder?.FolderPath, ref segDeleted, errors, progress);
        }

        return new AnalysisDeleteResult(incartaDeleted, segDeleted, errors);
    }

    /// <summary>
    /// Counts and reports a path only after a recursive delete succeeds. A missing directory is
    /// skipped without an error, and any exception is recorded with its path.
    /// </summary>
    private static void Delete(string path, ref int counter, List<string> errors, Action<string> progress)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
                counter++;
                progress?.Invoke(path);
            }
        }
        catch (Exception ex)
        {
            errors.Add(path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Adapts BackgroundWorker progress events to the caller's callback, optionally reshaping each
    /// event through a formatter.
    /// </summary>
    private sealed class BackgroundWorkerBridge : IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Func<int, object?, (int, string)>? _formatProgress;

        public BackgroundWorkerBridge(Action<int, string>? progress, CancellationToken cancellationToken, Func<int, object?, (int, string)>? formatProgress = null)
        {
            _cancellationToken = cancellationToken;
            _formatProgress = formatProgress;
            Worker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            Worker.ProgressChanged += (_, e) =>
            {
                // Checks the token on every progress event and throws if cancellation was
                // requested, before the formatter or callback runs.
                _cancellationToken.ThrowIfCancellationRequested();
                (int pct, string message) = _formatProgress != null
                    ? _formatProgress(e.ProgressPercentage, e.UserState)
                    : (e.ProgressPercentage, e.UserState?.ToString() ?? "");
                progress?.Invoke(pct, message);
            };
        }

        public BackgroundWorker Worker { get; }

        /// <summary>
        /// Sends a cancel request to the worker only when the token was cancelled, then disposes
        /// it.
        /// </summary>
        public void Dispose()
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                Worker.CancelAsync();
            }

            Worker.Dispose();
        }
    }
}
