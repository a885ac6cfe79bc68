/*
 * Reads per-cell CSV exports from analysis folders into INCARTA_Cell objects and adds derived
 * columns to each valid cell: well and plate coordinates, image name, z values, timestamp, raft
 * placement or an image-check annotation, and the number of cells in its field. The cells are
 * either kept in memory for filtering and export, or streamed straight into one compiled CSV by
 * CompileExport. Cells-per-field is counted over consecutive rows that share a WellField, so the
 * input rows must be grouped by field. The removal and per-field statistics are static and shared
 * by every instance and call.
 */
using FIVE.FOVtoRaftID;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
namespace FIVE.VelveRia
{
    public class INCARTA_Analysis
    {
        /// <summary>
        /// Collects the columns of every loaded folder, including the derived columns added during
        /// loading, and sets the column order on export.
        /// </summary>
        public INCARTA_Cell_Headers CombinedHeaders { get; }//Merge ALL headers.

        public List<INCARTA_Cell> Cells { get; internal set; }
        /// <summary>
        /// These statistics are static. Only the multi-folder constructor resets them; the
        /// single-folder constructor and the compile paths keep adding to whatever values are
        /// already there.
        /// </summary>
        public static int CellsRemoved;
        public static int CellsPerField_Min, CellsPerField_Max;
        public static double CellsPerField_Mean;
        public static int FOV_Count;
        public INCARTA_Analysis(IEnumerable<INCARTA_Analysis_Folder> Analyses, System.ComponentModel.BackgroundWorker BW = null)
        {
            CellsPerField_Max = CellsRemoved = FOV_Count = 0;
            CellsPerField_Mean = 0;
            // The minimum starts at a high sentinel so that the first field's count replaces it.
            // If no field is loaded, it stays at 100000.
            CellsPerField_Min = 100000;
            CombinedHeaders = new INCARTA_Cell_Headers();
            Cells = new List<INCARTA_Cell>();
            foreach (INCARTA_Analysis_Folder folder in Analyses)
            {
                if (BW != null) BW.ReportProgress(0, folder.FolderName);
                Cells.AddRange(LoadFromFolder(folder, BW));
                // Merges the header set of the last cell loaded so far, which carries any columns
                // added during enrichment.
                if (Cells.Count > 0)
                    CombinedHeaders.AddMerge(Cells.Last().Headers);
            }
            // Mean cells per field across all folders. For example, 1200 cells over 40 fields
            // gives 30. With no fields the mean is 0, which avoids dividing by zero.
            CellsPerField_Mean = FOV_Count == 0 ? 0 : (double)Cells.Count / FOV_Count;
        }

        public INCARTA_Analysis(INCARTA_Analysis_Folder folder, System.ComponentModel.BackgroundWorker BW = null)
        {
            CombinedHeaders = new INCARTA_Cell_Headers();
            Cells = LoadFromFolder(folder, BW);
            if (Cells.Count > 0)
                CombinedHeaders.AddMerge(Cells.Last().Headers);
        }

        /// <summary>
        /// Reads the adjusted cell export. A missing file yields an empty list. The first line is
        /// parsed as the header row, and every later line becomes one cell.
        /// </summary>
        private static List<INCARTA_Cell> LoadFromFolder(INCARTA_Analysis_Folder folder, System.ComponentModel.BackgroundWorker BW = null) {

            List<INCARTA_Cell> Cell_List = new List<INCARTA_Cell>();
            long Count = 0;
            FileInfo FI = new FileInfo(folder.Path_CellExport_Adjusted);
            if (!FI.Exists)
                return Cell_List;
            using (StreamReader SR = new StreamReader(FI.FullName))
            {
                string Line = SR.ReadLine();
                INCARTA_Cell_Headers HDS = new INCARTA_Cell_Headers(Line, folder);
                INCARTA_Cell tCell;
                string PrevField = "";
                HashSet<INCARTA_Cell> CurrentFOVCells = new HashSet<INCARTA_Cell>();
                while (!SR.EndOfStream)
                {
                    Line = SR.ReadLine();
                    if (BW != null)
                    {
                        // The counter is post-incremented, so a report goes out at the 1st,
                        // 2501st, 5001st line and so on. The reported value is the number of
                        // completed 2500-line blocks.
                        if (Count++ % 2500 == 0)
                        {
                            BW.ReportProgress(0, Count / 2500);
                        }
                    }

                    tCell = new INCARTA_Cell(folder, HDS, Line, '0');

                    if (tCell.IsValid)
                    {

                        // Coordinates are added first. A well with raft calibration takes the raft
                        // path, which also adds the image-check annotation by raft. Only
                        // uncalibrated wells with an image check are annotated by FOV.
                        Add_Cells_Coordinates_Name(tCell);
                        if (tCell.Well.HasRaftCalibration)
                        {
                            Add_Cells_RaftID(tCell);
                        }
                        else if (tCell.Well.HasImageCheck)
                        {
                            Add_Cells_ImageCheck(tCell);
                        }
                        Cell_List.Add(tCell);
                        // A change of WellField closes the previous field's group. For the first
                        // valid cell, PrevField is empty and the group is still empty, so the
                        // flush does nothing. If a field reappears later in the file, it is
                        // counted as a separate group.
                        if (PrevField != tCell.WellField)
                        {
                            Add_CellsPerFieldColumn(CurrentFOVCells);
                            PrevField = tCell.WellField;
                            CurrentFOVCells = new HashSet<INCARTA_Cell>();
                        }
                        CurrentFOVCells.Add(tCell);
                    }
                    else
                        CellsRemoved++;
                }
                SR.Close();
                // Flushes the last field's group, which no later field change would close.
                Add_CellsPerFieldColumn(CurrentFOVCells);
            }
            return Cell_List;
        }
        /// <summary>
        /// Writes eight derived columns. RelatedImage is dereferenced, so it must be set on the
        /// cell.
        /// </summary>
        private static void Add_Cells_Coordinates_Name(INCARTA_Cell tCell)
        {
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_X_Well_um, tCell.x_well_um);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_Y_Well_um, tCell.y_well_um);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_X_Plate_um, tCell.x_plate_um);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_Y_Plate_um, tCell.y_plate_um);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_ImageName, (string)tCell.RelatedImage.FileName);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_ZRaw, tCell.RelatedImage.z);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_ZAvgAdjacent, tCell.RelatedImage.z_AvgAdjacent);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_TimeStampSec, tCell.RelatedImage.timeStampSec);
        }

        /// <summary>
        /// Finds the raft from plate coordinates. The raft ID is split by position: an ID "ABCD"
        /// gives row "AB" and column "CD", so it needs at least four characters.
        /// </summary>
        private static void Add_Cells_RaftID(INCARTA_Cell tCell)
        {
            double X = tCell.x_plate_um;
            double Y = tCell.y_plate_um;
            FOVtoRaftID.ReturnRaft _RR = tCell.Well.CalibrationRaftSettings.FindRaftID_RR(X, Y);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftID, _RR.RaftID);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftRow, _RR.RaftID.Substring(0, 2));
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftCol, _RR.RaftID.Substring(2, 2));
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftXOnRaft, _RR.XOnRaft);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftYOnRaft, _RR.YOnRaft);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftDistBorder, _RR.MinDistToEdge);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftXDistCenter, _RR.XFromCenter);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftYDistCenter, _RR.YFromCenter);
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_CellsRaftDistCenter, _RR.DistanceFromCenter);

            if (tCell.Well.HasImageCheck)
            {
                string A = tCell.Well.ImageCheck_PointsList.FromDictionaryRaftID_Combined(_RR.RaftID);
                // An empty annotation is written as "-", so this column is not left blank for
                // annotated cells.
                if (A == "") A = "-";
                AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_ImageCheckAnnotation, A);
            }
        }


        private static void Add_Cells_ImageCheck(INCARTA_Cell tCell) {

            string A = tCell.Well.ImageCheck_PointsList.FromDictionaryFOV_Combined(tCell.FOV);
            if (A == "")
                A = "-";
            AddData_AndMaybeNewColumn(tCell, INCARTA_Cell_Headers.col_ImageCheckAnnotation, A);



        }

        /// <summary>
        /// Adds the column to the cell's header set only if it is absent. When cells share one
        /// header object, the column is therefore added once and each cell only adds its value.
        /// </summary>
        internal static void AddData_AndMaybeNewColumn(INCARTA_Cell tCell, string ColumnHeaderName, object Value) {
            if (!tCell.Headers.Contains(ColumnHeaderName))
            {
                tCell.Headers.AddNewColumn(ColumnHeaderName);
            }
            tCell.AddData(ColumnHeaderName, Value);
        }


        /// <summary>
        /// Records one field's cell count. An empty set returns before touching the statistics,
        /// which is what makes the initial boundary call harmless. Otherwise it updates min, max
        /// and FOV_Count, adds the column through the first cell's headers, and gives every cell of
        /// the field the count as a string.
        /// </summary>
        private static void Add_CellsPerFieldColumn(HashSet<INCARTA_Cell> currentFOVCells)
        {
            if (currentFOVCells.Count == 0) return;
            int Abund = currentFOVCells.Count;
            if (Abund < CellsPerField_Min) CellsPerField_Min = Abund;
            if (Abund > CellsPerField_Max) CellsPerField_Max = Abund;
            FOV_Count++;
            if (!currentFOVCells.First().Headers.Contains(INCARTA_Cell_Headers.col_CellsPerField))
            {
                currentFOVCells.First().Headers.AddNewColumn(INCARTA_Cell_Headers.col_CellsPerField);
            }
            string Data_Column = Abund.ToString();// Add in the report the Cells Per Field column
            foreach (var i in currentFOVCells)
            {
                i.AddData(INCARTA_Cell_Headers.col_CellsPerField, Data_Column);
            }

        }
        /// <summary>
        /// Filters run in list order, and each one replaces Cells. A later filter therefore only
        /// sees the cells that earlier filters kept.
        /// </summary>
        public void ApplyFilters(List<Cell_Filter> Filters)
        {
            foreach (Cell_Filter _Filter in Filters)
            {
                _Filter.Apply(this);
            }
        }
        /// <summary>
        /// Writes one header line from CombinedHeaders, then every cell reordered to that header,
        /// without renaming wavelengths.
        /// </summary>
        public void Export(string Path)
        {
            using (StreamWriter SW = new StreamWriter(Path)) { 
                ExportCells(CombinedHeaders, Cells, true, false, SW); 
            }
        }
        /// <summary>
        /// The header line is optional so that compiled exports can write it once.
        /// RenameWavelengths chooses which header text is written.
        /// </summary>
        internal static void ExportCells(INCARTA_Cell_Headers CHeaders, List<INCARTA_Cell> CellsList, bool ExportHeaders, bool RenameWavelengths, StreamWriter SW)
        {
            if (ExportHeaders) SW.WriteLine(RenameWavelengths ? CHeaders.ExportLine_Rename : CHeaders.ExportLine);
            foreach (var _Cell in CellsList)
            {
                SW.WriteLine(_Cell.ExportReOrder(CHeaders));
            }
        }

        /// <summary>
        /// All folders go into one writer. The header text returned by each folder is passed to the
        /// next one; the initial empty string marks the first folder, which writes the header row.
        /// The writer is flushed after each folder.
        /// </summary>
        internal static void CompileExport(List<INCARTA_Analysis_Folder> compileList_AFs, string pathExport, bool Rename_Wavelengths, BackgroundWorker bW)
        {
            StreamWriter SW = new StreamWriter(pathExport);
            string PrevHeaders = "";
            foreach (INCARTA_Analysis_Folder folder in compileList_AFs)
            {
                if (bW != null) bW.ReportProgress(0, folder.FolderName);
                PrevHeaders = CompileExport_I1(folder, PrevHeaders, SW, Rename_Wavelengths, bW);
                SW.Flush();
            }
            SW.Close();
        }

        /// <summary>
        /// Joins the header lines of several files into one header and drops repeated names. The
        /// counter is a column index that runs across all files. Lines "A,B" and "B,C" give indices
        /// [2] and header "A,B,C". The indices come out ascending, and at least one column is
        /// needed, because the final trailing comma is removed.
        /// </summary>
        static Tuple<List<int>, string> RemoveDuplicateHeaders(List<string> headers)
        {
            HashSet<string> UniqueHeaders = new HashSet<string>();
            string ClearHeader = "";
            List<int> Indices = new List<int>();
            int counter = 0;
            foreach (var Line in headers)
            {
                List<string> PreSplitHeaders = Line.Split(',').ToList();
                string Source = "";
                foreach (var h in PreSplitHeaders)
                {
                    if (!UniqueHeaders.Contains(h.Trim()))
                    {
                        UniqueHeaders.Add(h.Trim());
                        Source += h + ",";
                    }
                    else
                        Indices.Add(counter);
                    counter++;
                }
                ClearHeader += Source;
            }

            return new Tuple<List<int>, string>(Indices, ClearHeader.Remove(ClearHeader.Length - 1));
        }


        internal static string CompileExport_I1( INCARTA_Analysis_Folder folder,  string PrevHeaders,  StreamWriter SW, bool Rename_Wavelengths, BackgroundWorker BW)
        {
            // A folder with a legacy single export path takes the older single-file route.
            if (folder.Path_CellExport != null)
                return CompileExport_I1_old(folder, PrevHeaders, SW, Rename_Wavelengths, BW);

            long Count = 0;
            bool first = false;
            DirectoryInfo DL = new DirectoryInfo(folder.FolderPath);

            int i = 0;
            //Here we get a detected_OBject or Something we can get the data, and if we don't have that, we could just use what we have.
            string[] Names = new string[3] { "CELL", "COLLAR", "NUCLEI" };
            string FallBackPath = "";
            // Tries the names CELL, then COLLAR, then NUCLEI against the "*_ObjectData.csv" files,
            // ignoring case. Among several matches, the shortest path wins. The search is skipped
            // when paths are already recorded on the folder.
            while (folder.newPaths_CellExport.Count == 0 && i < Names.Length)
            {

                List<string> foundIron = new List<string>();
                foreach (var se in DL.GetFiles("*_ObjectData.csv"))
                {
                    // This ends as the last file listed and is used only when no name matched.
                    // With no such file at all, the folder is skipped and the previous header is
                    // returned unchanged.
                    FallBackPath = se.FullName;
                    if (se.Name.ToUpper().Contains(Names[i].ToUpper()))
                        foundIron.Add(se.FullName);
                }
                if (foundIron.Count > 1)
                {
                    string ShortestPathname = foundIron.OrderBy(path => path.Length).FirstOrDefault();
                    foundIron = new List<string>() { ShortestPathname };
                }

                if (foundIron.Count == 1)
                {
                    folder.newPaths_CellExport.Add(foundIron[0]);
                    break;
                }
                i++;

            }
            if (folder.newPaths_CellExport.Count == 0)
            {
                if (FallBackPath == "")
                    return PrevHeaders;
                folder.newPaths_CellExport.Add(FallBackPath);
            }

            // One reader per file. Their rows are later joined side by side into one combined row.
            List<StreamReader> SRs = folder.newPaths_CellExport.Select(path => new StreamReader(path)).ToList();

            List<string> Headers = SRs.Select(sr => sr.ReadLine()).ToList();

            List<int> IndicesToClean = new List<int>();
            string bigHeader = "";
            (IndicesToClean, bigHeader) = RemoveDuplicateHeaders(Headers);

            INCARTA_Cell_Headers HDS = new INCARTA_Cell_Headers(bigHeader, folder);
            IReadOnlyList<int> DuplicateIndices = HDS.SourceDuplicateIndices;
            // If any file's header line differs from the previous folder's header, the column
            // differences against the first file are reported, and the folder is skipped with the
            // previous header returned.
            if (!string.IsNullOrEmpty(PrevHeaders) && Headers.Any(x => x != PrevHeaders))
            {

                try
                {
                    var PreviousSet = PrevHeaders.Split(',').ToHashSet();
                    var CurrentSet = Headers.First().Split(',').ToHashSet();

                    // For example, a previous header "A,B,C" and a current one "A,C,D" report B as
                    // missing and D as extra.
                    var MissingFromCurrent = PreviousSet.Except(CurrentSet).ToList();  // Items in HashSet1 but not in HashSet2
                    var ExtraInCurrent = CurrentSet.Except(PreviousSet).ToList();  // Items in HashSet2 but not in HashSet1
                    if (MissingFromCurrent.Any() || ExtraInCurrent.Any())
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("Line differs from PrevHeaders:");

                        if (MissingFromCurrent.Any())
                        {

                            sb.AppendLine($"{MissingFromCurrent.Count}Missing columns:");
                            int counter = 0;
                            foreach (var h in MissingFromCurrent)
                            {
                                sb.AppendLine($"{++counter} column: {h}");

                            }

                        }
                        else
                            sb.AppendLine(" Zero Missing columns...");

                        if (ExtraInCurrent.Any())
                        {
                            sb.AppendLine($"{ExtraInCurrent.Count}  Extra columns: ");
                            int counter = 0;
                            foreach (var h in ExtraInCurrent)
                            {
                                sb.AppendLine($"{++counter} column: {h}");
                            }
                        }
                        else
                            sb.AppendLine("  Zero Extra columns...");

                        BW?.ReportProgress(0, sb.ToString());

                        foreach (var reader in SRs)
                        {
                            reader.Dispose();
                        }
                    }


                }
                catch (Exception ex)
                {
                    BW?.ReportProgress(0, "Error, " + ex.Message);
                }
                Debugger.Break();
                return PrevHeaders;
            }
            // The header row is written only for the first folder of a compiled export.
            if (string.IsNullOrEmpty(PrevHeaders))
                first = true;


            PrevHeaders = bigHeader;
            string WellField = "";

            HashSet<INCARTA_Cell> currentFOVCells = new HashSet<INCARTA_Cell>();
            List<INCARTA_Cell> cellList = new List<INCARTA_Cell>();
            INCARTA_Cell Cell;
            bool AExit = false;
            // Each pass reads one line from every reader and joins them with commas. When any
            // reader is exhausted, AExit ends the loop, and the partial row is not processed.
            while (!AExit && SRs.Any(sr => !sr.EndOfStream))
            {
                string line = "";


                for (int eachSR = 0; eachSR < SRs.Count; eachSR++)
                {
                    if (SRs[eachSR].EndOfStream) { AExit = true; }
                    else
                    {
                        if (AExit) break;
                        string ALine = SRs[eachSR].ReadLine();
                        line += ALine + ",";
                        if (BW != null)
                        {
                            if (Count++ % 1500 == 0)
                            {
                                BW.ReportProgress(0, Count / 1500);
                            }
                        }
                    }
                }
                if (!AExit)
                {
                    line = line.Remove(line.Length - 1);
                    List<string> secOrTrdLine = line.Split(",").ToList();
                    // Removal runs backwards so that earlier positions stay valid. With indices
                    // [2] and a row "1,2,3,4", the result is "1,2,4".
                    for (int d = IndicesToClean.Count - 1; d > -1; d--)
                    {
                        secOrTrdLine.RemoveAt(IndicesToClean[d]);

                    }

                    // The header object's own duplicate positions are removed next, with a bounds
                    // check because the row is already shorter.
                    for (int d = DuplicateIndices.Count - 1; d > -1; d--)
                    {
                        int id = DuplicateIndices[d];
                        if (id >= 0 && id < secOrTrdLine.Count)
                            secOrTrdLine.RemoveAt(id);

                    }

                    int emptyc = 0;
                    foreach (var c in secOrTrdLine)
                    {
                        if (c == "")
                            emptyc++;
                    }
                    // A row is kept when its empty values do not exceed count/(1+files), using
                    // integer division. For example, 60 values from 2 files allow up to 20 empty
                    // values.
                    if (emptyc <= secOrTrdLine.Count / (1 + SRs.Count))
                    {

                        line = string.Join(",", secOrTrdLine);
                        Cell = new INCARTA_Cell(folder, HDS, line, '0');
                        // RelatedImage is required because the coordinate step dereferences it.
                        if (Cell.IsValid && Cell.RelatedImage != null)
                        {

                            if (WellField != Cell.WellField)
                            {

                                // Flushes the previous field before starting a new one. On the
                                // first cell, WellField is empty and ExportFieldCells does
                                // nothing.
                                ExportFieldCells(currentFOVCells, HDS, cellList, ref first, Rename_Wavelengths, SW, WellField);
                                WellField = Cell.WellField;
                                currentFOVCells = new HashSet<INCARTA_Cell>();
                                cellList = new List<INCARTA_Cell>();
                            }

                            Add_Cells_Coordinates_Name(Cell);
                            if (Cell.Well.HasRaftCalibration)
                            {
                                Add_Cells_RaftID(Cell);
                            }
                            else if (Cell.Well.HasImageCheck)
                            {
                                Add_Cells_ImageCheck(Cell);
                            }
                            currentFOVCells.Add(Cell);
                            cellList.Add(Cell);
                        }
                    }//line has too many empty spaces
                }
            }
            foreach (var SR in SRs)
            {
                SR.Dispose();
            }
            // Count advances only when a progress reporter is given, and once per line per reader.
            if (Count == 0 && BW != null)
            {
                BW.ReportProgress(0, "Empty File");
            }
            // Writes the final field, which no later field change would flush.
            ExportFieldCells(currentFOVCells, HDS, cellList, ref first, Rename_Wavelengths, SW, WellField);
            return PrevHeaders;
        }


        /// <summary>
        /// Handles a single adjusted export file. Its parsed header must match the previous
        /// folder's header by ExportLine; otherwise the folder is skipped and the previous header
        /// is returned.
        /// </summary>
        internal static string CompileExport_I1_old(INCARTA_Analysis_Folder folder, string PrevHeaders, StreamWriter SW, bool Rename_Wavelengths, BackgroundWorker BW)
        {
            long Count = 0;
            bool First = false;
            FileInfo FI = new FileInfo(folder.Path_CellExport_Adjusted);
            if (!FI.Exists) return PrevHeaders;
            StreamReader SR = new StreamReader(FI.FullName);
            string Line = SR.ReadLine();
            INCARTA_Cell_Headers IncartaHeaders = new INCARTA_Cell_Headers(Line, folder);
            INCARTA_Cell Cell;
            if (PrevHeaders == "")
                First = true;
            else
            {
                string prev_Line = IncartaHeaders.ExportLine;
                string line = new INCARTA_Cell_Headers(PrevHeaders, folder).ExportLine;
                if (prev_Line != line)
                {
                    //ERROR IN ANALYSIS!
                    Debugger.Break();
                    return PrevHeaders;
                }
            }

            string Well_Field = "";
            List<INCARTA_Cell> CellList = null;
            HashSet<INCARTA_Cell> CurrentFOVCells = null;
            // The raw header line, captured before ExcludeLeaky, is what the next folder is
            // compared against.
            PrevHeaders = Line;
            IncartaHeaders.ExcludeLeaky(); //Exclude leaky columns

            bool TargetDataFolderMode = false;
            string[] TargetFiles = new string[0];
            int TargetFileIdx = 0;
            //Use the targetdata folder as the default way of exporting TargetFinder files
            TargetDataFolderMode = SR.EndOfStream;
            if (TargetDataFolderMode)
            {
                string targetDataFolder = Path.Combine(folder.FolderPath, "TargetData");
                if (!Directory.Exists(targetDataFolder))
                {
                    if (BW != null) BW.ReportProgress(0, "!No data found");
                    Debugger.Break();
                }
                else
                    TargetFiles = Directory.GetFiles(targetDataFolder, "singleTargetData*.csv");
                TargetFileIdx = 0;
                if (SR.EndOfStream && TargetFileIdx < TargetFiles.Length)
                {
                    SR.Close();
                    SR = new StreamReader(TargetFiles[TargetFileIdx++]);
                    SR.ReadLine();
                }
            }
            while (!SR.EndOfStream)
            {
                if (BW != null)
                {
                    if (Count++ % 1500 == 0)
                    {
                        BW.ReportProgress(0, Count / 1500);
                    }
                }
                Line = SR.ReadLine();

                Cell = new INCARTA_Cell(folder, IncartaHeaders, Line, '0');


                // This route also accepts a row whose base data is valid even if the full cell is
                // not.
                if (Cell.IsValid || Cell.CellBase.IsValid)
                {
                    if (Well_Field != Cell.WellField)
                    {
                        // Nothing is flushed before the first field. Each later field change adds
                        // cells-per-field to the previous field and writes it, and First is
                        // cleared so the header appears once.
                        if (Well_Field != "")
                        {
                            Add_CellsPerFieldColumn(CurrentFOVCells);
                            ExportCells(IncartaHeaders, CellList, First, Rename_Wavelengths, SW);
                            First = false;
                        }
                        Well_Field = Cell.WellField;
                        CurrentFOVCells = new HashSet<INCARTA_Cell>();
                        CellList = new List<INCARTA_Cell>();
                    }
                    Add_Cells_Coordinates_Name(Cell);
                    if (Cell.Well.HasRaftCalibration)
                    {
                        Add_Cells_RaftID(Cell);
                    }
                    else if (Cell.Well.HasImageCheck)
                    {
                        Add_Cells_ImageCheck(Cell);
                    }
                    CurrentFOVCells.Add(Cell);
                    CellList.Add(Cell);
                }
                else
                    CellsRemoved++;
                //Next File?
                if (TargetDataFolderMode && SR.EndOfStream && TargetFileIdx < TargetFiles.Length)
                {
                    SR.Close();
                    SR = new StreamReader(TargetFiles[TargetFileIdx++]);
                    SR.ReadLine();
                }

            }
            if (Count == 0 && BW != null)
            {
                BW.ReportProgress(0, "Empty File");
            }
            SR.Close();
            // The final field is written only if at least one accepted row was seen.
            if (Well_Field != "")
            {
                Add_CellsPerFieldColumn(CurrentFOVCells);
                ExportCells(IncartaHeaders, CellList, First, Rename_Wavelengths, SW);
            }
            return PrevHeaders;
        }

        /// <summary>
        /// Does nothing while wellField is empty, before any cell. Otherwise it adds
        /// cells-per-field, writes the field's cells, and clears first so that later fields skip
        /// the header row.
        /// </summary>
        private static void ExportFieldCells(HashSet<INCARTA_Cell> currentFOVCells,INCARTA_Cell_Headers bigHeader, List<INCARTA_Cell> cellList, ref bool first, bool Rename_Wavelengths, StreamWriter SW, string wellField)
        {
            if (!string.IsNullOrEmpty(wellField))
            {
                Add_CellsPerFieldColumn(currentFOVCells);
                ExportCells(bigHeader, cellList, first, Rename_Wavelengths, SW);
                first = false;
            }
        }
    }
}
