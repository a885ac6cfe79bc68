/*
 * Two settings holders for compiling segmentation output folders: a request that lists folders, an
 * output location and which outputs to compile, and a result that records the written file paths
 * and a copied-histogram count.
 */
using FIVE.VelveRia;
using System.Collections.Generic;

#nullable enable

namespace FIVE_Tools_Main.FIVE
{
    public sealed class SegCompilationRequest
    {
        public List<SEG_Analysis_Folder> SegFolders { get; set; } = new();
        public string CellOutputFileName { get; set; }

        public string OutputFolder { get; set; } = "";

        /// <summary>
        /// Every compile and copy option starts enabled, so a caller must turn off any output it
        /// does not want.
        /// </summary>
        public bool CompileCell { get; set; } = true;
        public bool CompileAgg { get; set; } = true;
        public bool CompileDI { get; set; } = true;
        public bool CompileSpots { get; set; } = true;
        public bool CopyHistograms { get; set; } = true;
    }

    public sealed class SegCompilationResult
    {
        public string CellFilePath { get; set; } = string.Empty;
        public string AggFilePath { get; set; } = string.Empty;
        public string DIFilePath { get; set; } = string.Empty;
        public string SpotsFilePath { get; set; } = string.Empty;

        /// <summary>
        /// These flags are true only when the matching path holds text other than whitespace; the
        /// empty default leaves them false.
        /// </summary>
        public bool HasCellOutput => !string.IsNullOrWhiteSpace(CellFilePath);
        public bool HasAggOutput => !string.IsNullOrWhiteSpace(AggFilePath);
        public bool HasDIOutput => !string.IsNullOrWhiteSpace(DIFilePath);
        public bool HasSpotsOutput => !string.IsNullOrWhiteSpace(SpotsFilePath);

        public int HistogramFilesCopied { get; set; }
    }
}
