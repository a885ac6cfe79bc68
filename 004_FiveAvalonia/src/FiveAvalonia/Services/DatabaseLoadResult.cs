/*
 * Reports the outcome of a database load, which counts as successful only when a database is
 * present and no error is set.
 */
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

public sealed record DatabaseLoadResult(
    INCELL_DB? Database,
    string? BasePath,
    string? Error)
{
    public bool Success => Database != null && Error == null;
}
