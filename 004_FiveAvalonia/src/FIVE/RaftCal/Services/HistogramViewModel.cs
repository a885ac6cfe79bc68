/*
 * Records that carry histogram export progress, with counts, percent and status text, and the
 * number of files written and their output folder.
 */
namespace FIVE.RaftCal.Services
{
    public sealed record HistogramProgress(
        int Processed,
        int Total,
        double Percent,
        string Status);

    public sealed record HistogramExportResult(
        int FilesWritten,
        string OutputDirectory);
}
