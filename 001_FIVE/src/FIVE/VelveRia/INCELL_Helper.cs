using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace FIVE.VelveRia
{
    /// <summary>
    /// Name patterns of InCell plates and images, loading a plate's metadata, and compiling
    /// INCARTA analyses into CSV tables.
    /// </summary>
    public static class INCELL_Helper
    {
        /// <summary>The running image number before the extension of an image without XDCE, e.g. "img_0012.tif" gives 12.</summary>
        public static readonly Regex Reg = new(@"(\d+)\.\w+$", RegexOptions.Compiled);
        /// <summary>The number a plate id (scan index removed) ends in: "FIV123P4" gives 4.</summary>
        public static readonly Regex rePlateIndex = new(@"(\d+)\s*$", RegexOptions.Compiled);
        /// <summary>What follows the FIV number of a plate id: "FIV1234P2" gives "P2".</summary>
        public static readonly Regex RFiv = new(@"^FIV\d+(.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>A time point folder of a time series: "timepoint" and digits, e.g. "TimePoint3".</summary>
        public static readonly Regex TimePointReg = new(@"^timepoint\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public static readonly EnumerationOptions Recurse_Seg = SEG_Analysis_Folder.Recurse_Seg;

        /// <summary>
        /// Loads the plate metadata (JDCE, XDCE, archive or image-folder metadata) of a folder with
        /// its INCELL_Folder; false when none is found, it cannot be read or it lists no image.
        /// </summary>
        public static bool TryLoadXDCE(string folderPath, out XDCE xdce, out ConcurrentDictionary<string, XDCE_ImageGroup> wellFields)
        {
            xdce = null;
            wellFields = null;
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath) || XDCE.GetXDCEPaths(folderPath, Recurse_Seg).Length == 0)
                    return false;
                var folder = new INCELL_Folder(folderPath);
                if (folder.XDCE?.Images == null || folder.XDCE.Images.Count == 0)
                    return false;
                xdce = folder.XDCE;
                wellFields = xdce.WellFOV_Dict;
                return true;
            }
            catch (Exception ex)
            {
                INCELL_Folder.ErrorLog = folderPath + ": " + ex.Message;
                xdce = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the analyses' cells into CSV files of at most maxRows lines each, named
        /// INCARTA_Compiled_n.csv from n = startIndex; a new file starts after the folder that
        /// filled the previous one.
        /// </summary>
        public static void CompileAnalyses(INCELL_DB database, string outputFolder, int startIndex, int maxRows,
            List<INCARTA_Analysis_Folder> analyses, bool renameWavelengths, BackgroundWorker worker)
        {
            Directory.CreateDirectory(outputFolder);
            int index = startIndex;
            LineCountingWriter writer = null;
            string prevHeaders = "";
            try
            {
                foreach (INCARTA_Analysis_Folder folder in analyses)
                {
                    if (writer != null && writer.Lines >= maxRows)
                    {
                        writer.Dispose();
                        writer = null;
                    }
                    if (writer == null)
                    {
                        writer = new LineCountingWriter(Path.Combine(outputFolder, $"INCARTA_Compiled_{index++}.csv"));
                        prevHeaders = "";
                    }
                    worker?.ReportProgress(0, folder.FolderName);
                    prevHeaders = INCARTA_Analysis.CompileExport_I1(folder, prevHeaders, writer, renameWavelengths, worker);
                    writer.Flush();
                }
            }
            finally
            {
                writer?.Dispose();
            }
        }

        private sealed class LineCountingWriter : StreamWriter
        {
            public LineCountingWriter(string path) : base(path) { }
            public long Lines { get; private set; }
            public override void WriteLine(string value)
            {
                Lines++;
                base.WriteLine(value);
            }
        }
    }
}
