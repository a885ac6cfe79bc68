/*
 * Immutable result of a histogram computation, with two derived strings that format its statistics
 * and binning for display.
 */
namespace FIVE.RaftCal.Services;

public sealed record HistogramSnapshot(
    string Title,
    string Subtitle,
    string SuggestedFileName,
    int BitDepth,
    int SourceMaximum,
    int DisplayBinWidth,
    long[] DisplayBins,
    long PixelCount,
    int Minimum,
    int PercentileOne,
    int Median,
    int PercentileNinetyNine,
    int Maximum,
    double Mean)
{
    /// <summary>
    /// Counts use thousands grouping with no decimals; only the mean keeps one decimal place, so a
    /// mean of 1234.56 reads as "1,234.6" in the current culture.
    /// </summary>
    public string StatisticsText =>
        $"{PixelCount:N0} pixels    Min {Minimum:N0}    P1 {PercentileOne:N0}    " +
        $"Median {Median:N0}    Mean {Mean:N1}    P99 {PercentileNinetyNine:N0}    Max {Maximum:N0}";

    /// <summary>
    /// Only a bit depth of exactly 8 gets the exact-levels wording; any other value takes the
    /// grouped-bins branch built from the bin count and width.
    /// </summary>
    public string BinningText =>
        BitDepth == 8
            ? "Exact 8-bit histogram: 256 displayed intensity levels."
            : $"16-bit source histogram grouped into {DisplayBins.Length:N0} display bins " +
              $"({DisplayBinWidth:N0} source levels per bin). Statistics use all 65,536 source levels.";
}
