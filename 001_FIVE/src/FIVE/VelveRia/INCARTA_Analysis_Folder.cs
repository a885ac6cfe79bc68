/*
 * Finds analysis result folders under a base path and builds one INCARTA_Analysis_Folder per
 * folder, taking plate, protocol and result identifiers from the folder's position in the tree and
 * from its name. GetAnalysesFromFolder walks the tree through TryReadAnalysisFolder and stops
 * descending at the first folder holding a file with one of the known suffixes. The constructor
 * then runs Init, which picks the cell export file and splits the path names. Every instance takes
 * the next value of a static counter as its Index. ExportLine and ExportLineThis give a matching
 * header and row, and Refresh_GenList indexes the GeneratedImages subfolder by a filename pattern.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace FIVE.VelveRia
{
    public class INCARTA_Analysis_Folder
    {
        /// <summary>
        /// Group 1 is the leading word-word+digit- prefix, group 2 the digits after " W" inside the
        /// parentheses, and group 3 whatever follows the closing parenthesis; for "AB-CD1-x (A1 B2
        /// C3 W4)tail" the groups are "AB-CD1-", "4" and "tail".
        /// </summary>
        private static Regex Re = new Regex(@"(\w+-\w+\d-).+\(\w\d+ \w\d+ \w\d+ W(\d+)\)(.*)",RegexOptions.Compiled);

        public static string CellAnalysisFileContains = "_Single_Target_Data.csv";
        public static string NewCellAnalysisFileContains = "_ObjectData.csv";

        /// <summary>
        /// This list copies the suffix values when the class loads, so the folder scan matches
        /// plain "_ObjectData.csv".
        /// </summary>
        public static List<string> FilesInFolder_INCARTAAnalysis = new(2)
        {  NewCellAnalysisFileContains, CellAnalysisFileContains};

        /// <summary>
        /// Shared by every instance, so Index values run in creation order across the whole
        /// process, whichever constructor is used.
        /// </summary>
        private static int IndexCounter = 0;

        /// <summary>
        /// A folder that holds an analysis file becomes one result and its subfolders are not
        /// searched; otherwise each kept child folder is searched the same way. Missing or
        /// unreadable folders add nothing.
        /// </summary>
        public static List<INCARTA_Analysis_Folder> GetAnalysesFromFolder(
            string BasePath,
            INCELL_Folder ParentFolder)
        {
            List<INCARTA_Analysis_Folder> FFLs = [];
            if (!TryReadAnalysisFolder(BasePath, out var hasAnalysisFiles, out var childDirectories))
            {
                return FFLs;
            }

            if (hasAnalysisFiles)
            {
                FFLs.Add(GetAnalysisFromFolder(BasePath, ParentFolder));
                return FFLs;
            }

            foreach (string directory in childDirectories)
            {
                var SubFolders = GetAnalysesFromFolder(directory, ParentFolder);
                FFLs.AddRange(SubFolders);
            }

            return FFLs;
        }

        public static INCARTA_Analysis_Folder
            GetAnalysisFromFolder(
            string fullName,
            INCELL_Folder ParentFolder)
        {
            return new INCARTA_Analysis_Folder(fullName, ParentFolder);
        }

        /// <summary>
        /// A null DirectoryInfo passes a null path, which TryReadAnalysisFolder rejects, so the
        /// result is false.
        /// </summary>
        public static bool ContainsAnalysisFiles(DirectoryInfo DI)
        {
            return TryReadAnalysisFolder(DI?.FullName, out var hasAnalysisFiles, out _)
                && hasAnalysisFiles;
        }

        /// <summary>
        /// Returns false when the path is blank, missing or cannot be enumerated. On true,
        /// hasAnalysisFiles tells whether any file ends with a listed suffix, ignoring case; if it
        /// does, childDirectories comes back empty, because the caller must not descend.
        /// </summary>
        private static bool TryReadAnalysisFolder(
            string? folderPath,
            out bool hasAnalysisFiles,
            out List<string> childDirectories)
        {
            hasAnalysisFiles = false;
            childDirectories = [];

            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return false;
            }

            try
            {
                foreach (FileSystemInfo entry in
                    new DirectoryInfo(folderPath).EnumerateFileSystemInfos())
                {
                    if (entry is FileInfo file
                        && FilesInFolder_INCARTAAnalysis.Any(suffix =>
                            file.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
                    {
                        hasAnalysisFiles = true;
                        childDirectories.Clear();
                        return true;
                    }

                    // Folders named "thumbs" or "temp", in any case, are never searched.
                    if (entry is DirectoryInfo directory
                        && !directory.Name.Equals(
                            "thumbs",
                            StringComparison.OrdinalIgnoreCase)
                        && !directory.Name.Equals(
                            "temp",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        childDirectories.Add(directory.FullName);
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Trace.WriteLine(
                    $"[INCARTA scan] Folder disappeared while scanning: {folderPath}. {ex.Message}");
                return false;
            }
            catch (IOException ex)
            {
                Trace.WriteLine(
                    $"[INCARTA scan] Could not scan folder: {folderPath}. {ex.Message}");
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.WriteLine(
                    $"[INCARTA scan] Access denied while scanning folder: {folderPath}. {ex.Message}");
                return false;
            }

            return true;
        }


        public string FolderPath { get; set; }
        public bool isNewFormat
        {
            get
            {
                // False both when the related XDCE path lacks "XDCE_INFO" and when that path is
                // null.
                return RelatedXDCE.FolderPath?.Contains("XDCE_INFO", System.StringComparison.OrdinalIgnoreCase) ?? false;
            }
        }
        public string FolderPath_GenImages
        {
            get
            {
                return (Path.Combine(FolderPath, "GeneratedImages"));
            }
        }
        public string FolderName { get; set; }
        public string Path_CellExport { get; set; }
        public List<string> newPaths_CellExport { get; set; }
        public string Path_CellExport_Adjusted
        {
            get
            {
                return (INCELL_Folder.AdjustPathOverall(this.Parent, Path_CellExport));
            }
        }
        public string AQP { get => AcquisitionProtocol; }//AcquisitionProtocol
        public string AcquisitionProtocol { get; set; }
        public string PlateID { get; set; }
        public string INCARTA_ProtocolName { get; set; } //Name with copy/number info, but not BarCode and date
        public string ResultsID { get; set; } //BarCode with Copy and *real* timestamp, but w/o protocol name
        [XmlIgnore] public XDCE RelatedXDCE => Parent.XDCE;
        [XmlIgnore] public INCELL_Folder Parent { get; set; }
        public int Index { get; set; }

        public override string ToString()
        {
            return PlateID;
        }

        public INCARTA_Analysis_Folder(string FolderPath, INCELL_Folder ParentFolder)
        {
            Parent = ParentFolder;
            this.FolderPath = FolderPath;
            Init();
        }

        /// <summary>
        /// Parameterless constructor for serializers: it does no folder scan and leaves Parent
        /// null, so Parent must be set before any member that reads it, such as RelatedXDCE.
        /// </summary>
        public INCARTA_Analysis_Folder()
        {
            Parent = null;
            FolderPath = "";
            newPaths_CellExport = new();
            Index = IndexCounter++;
        }
        private void Init()
        {
            Index = IndexCounter++;
            newPaths_CellExport = [];
            // An empty FolderPath leaves the path-derived properties unset.
            if (FolderPath != "")
            {
                string NewCellAnalysisFileContains_1st = "";
                DirectoryInfo DI_Run = new DirectoryInfo(FolderPath);
                //DataSampling folder
                var Di_Sampling = DI_Run.GetDirectories("DataSampling").FirstOrDefault();
                if (Di_Sampling != null)
                {
                    // The largest CSV gives the object name; "Nuclei_data_Sampling.csv" yields
                    // "Nuclei", so the file looked for below is "_Nuclei_ObjectData.csv". With no
                    // DataSampling folder or no CSV in it, the name falls back to
                    // "_Cells_ObjectData.csv".
                    var biggestsamplingfile = Di_Sampling.GetFiles("*.csv").OrderByDescending(f => f.Length).FirstOrDefault();
                    if (biggestsamplingfile != null)
                        NewCellAnalysisFileContains_1st = biggestsamplingfile.Name.Replace("_data_Sampling.csv", "", StringComparison.OrdinalIgnoreCase);
                }
                // Each folder picks its own suffix from its own sampling file; the shared static
                // keeps "_ObjectData.csv".
                string newCellAnalysisFileContains;
                if (NewCellAnalysisFileContains_1st == "")
                    newCellAnalysisFileContains = "_Cells" + NewCellAnalysisFileContains;
                else
                    newCellAnalysisFileContains = "_" + NewCellAnalysisFileContains_1st + NewCellAnalysisFileContains;


                // Matching is case-sensitive Contains and the first hit in enumeration order wins;
                // if nothing matches, Path_CellExport keeps its previous value.
                foreach (FileInfo FI in DI_Run.GetFiles())
                {
                    if (FI.Name.Contains(CellAnalysisFileContains) || FI.Name.Contains(newCellAnalysisFileContains))
                    {
                        Path_CellExport = FI.FullName;
                        break;
                    }
                }
                // Expects the layout Protocol/Protocol_Plate/X/Run: for
                // ".../Proto/Proto_Plate1/Results/Run_12", FolderName is "Proto_Plate1",
                // AcquisitionProtocol "Proto" and PlateID "Plate1".
                var DI_Temp = DI_Run.Parent;
                DI_Temp = DI_Temp.Parent;
                FolderName = DI_Temp.Name;
                AcquisitionProtocol = DI_Temp.Parent.Name;
                PlateID = FolderName.Replace(AcquisitionProtocol + "_", "");
                var Temp_LastUnderScoreIndex = DI_Run.Name.LastIndexOf("_");

                // No underscore gives -1, and an underscore at position 0 or 1 is also rejected,
                // so "A_1" gets "_Unknown" with ResultsID "A_1"; "Run_12" splits into "Run" and
                // "12".
                if (Temp_LastUnderScoreIndex < 2)
                {
                    INCARTA_ProtocolName = "_Unknown";
                    ResultsID = DI_Run.Name;
                }
                else
                {
                    INCARTA_ProtocolName = DI_Run.Name.Substring(0, Temp_LastUnderScoreIndex);
                    ResultsID = DI_Run.Name.Substring(Temp_LastUnderScoreIndex + 1);
                }
            }
        }
        /// <summary>
        /// The column order here must match ExportLineThis so header and rows line up.
        /// </summary>
        internal static string ExportLine(char delim)
        {
            return string.Join(delim, new[]
            {
                "AQP",
                "PlateID",
                "INCARTA_ProtocolName",
                "ResultsID",
                "Index"
            });
        }
        internal string ExportLineThis(char delim)
        {
            return string.Join(delim, new[]{
                AQP,
                PlateID,
                INCARTA_ProtocolName,
                ResultsID,
                this.Index.ToString()

            });
        }

        /// <summary>
        /// The instance is removed from its parent before the directory and all its contents are
        /// deleted; if the delete throws, the parent no longer lists it.
        /// </summary>
        public void Delete()
        {
            DirectoryInfo DI = new DirectoryInfo(FolderPath);
            Parent.RemoveAF(this);
            DI.Delete(true);
        }
        public void ExportTracedImages()
        {
            foreach (var temp_Image in RelatedXDCE.Images)
            {
                string FilePath = temp_Image.FileName_GenImageBase;
                string FolderPath = this.FolderPath_GenImages;
            }
        }
        [XmlIgnore]
        public Dictionary<string, string[]> GenImages_Dict;
        /// <summary>
        /// GenImages_Dict stays null until Refresh_GenList runs, so reading this before then
        /// throws.
        /// </summary>
        [XmlIgnore]
        public string[] GenImages_AppendList
        {
            get => GenImages_Dict.Keys.ToArray();
        }

        /// <summary>
        /// Rebuilds the dictionary from scratch on each call. A file counts only when its name
        /// without extension matches the pattern exactly once; the three groups joined with "|"
        /// form the key, and a later file with the same key is ignored.
        /// </summary>
        public void Refresh_GenList()
        {
            GenImages_Dict = new();
            DirectoryInfo DI = new DirectoryInfo(FolderPath_GenImages);
            foreach (FileInfo FI in DI.GetFiles())
            {
                var value = System.IO.Path.GetFileNameWithoutExtension(FI.Name);
                var CRW = Re.Matches(value);
                if (CRW.Count == 1)
                {
                    string[] vals = new string[] { CRW[0].Groups[1].Value, CRW[0].Groups[2].Value, CRW[0].Groups[3].Value };
                    string key = String.Join("|", vals);
                    if (!GenImages_Dict.ContainsKey(key))
                        GenImages_Dict.Add(key, vals);
                }
            }
        }
    }
}
