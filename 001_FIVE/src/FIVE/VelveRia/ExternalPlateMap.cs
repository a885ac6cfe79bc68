using System.Collections.Generic;

namespace FIVE.VelveRia
{
    /// <summary>
    /// Tabular design/login record for external plate assets.
    /// </summary>
    /// <param name="Columns">Preserved header order.</param>
    /// <param name="Rows">Rows keyed by their header names.</param>
    /// <param name="Delimiter">Delimiter used by the source file.</param>
    public sealed record ExternalPlateMap(
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
        char Delimiter);

    /// <summary>
    /// Explicit result for optional external plate-map loading.
    /// </summary>
    /// <param name="Map">Loaded metadata when available.</param>
    /// <param name="ErrorMessage">Actionable failure detail.</param>
    public sealed record ExternalPlateMapLoadResult(
        ExternalPlateMap? Map,
        string ErrorMessage = "")
    {
        /// <summary>
        /// Success needs both a map and an empty message, so a map returned alongside a warning or
        /// partial-failure text still counts as failed. A null map with no message is also a
        /// failure, which keeps the default error argument from implying success.
        /// </summary>
        public bool IsSuccess => Map != null && string.IsNullOrEmpty(ErrorMessage);
    }
}
