/*
 * Immutable progress snapshot: processed count, total, percentage and status text.
 */
namespace FiveAvalonia.Services;

public sealed record RaftExportProgress(int Processed, int Total, double Percent, string Status);
