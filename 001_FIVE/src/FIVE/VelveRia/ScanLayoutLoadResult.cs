using System.Collections.Concurrent;
using System.Text.Json;

namespace FIVE.VelveRia
{
    /// <summary>
    /// Explicit result for optional pre-scan layout loading.
    /// Missing files and invalid sidecars are metadata conditions, not plate-map
    /// processing failures.
    /// </summary>
    /// <param name="Status">Why metadata was or was not loaded.</param>
    /// <param name="Layout">Loaded layout when available.</param>
    /// <param name="ErrorMessage">Actionable diagnostic detail.</param>
    public sealed record ScanLayoutLoadResult(
        ScanLayoutLoadStatus Status,
        ScanLayout? Layout,
        string ErrorMessage = "")
    {
        /// <summary>
        /// Loaded status alone is not enough; a null layout with that status still reports false,
        /// so callers reading Layout after this check never see null.
        /// </summary>
        public bool IsLoaded => Status == ScanLayoutLoadStatus.Loaded && Layout != null;
    }
}
