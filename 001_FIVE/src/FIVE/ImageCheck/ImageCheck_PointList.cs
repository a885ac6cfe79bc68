/*
 * Holds a named list of checked image points, saved to and loaded from XML, and keeps three
 * private lookups over them: by well row, column and FOV, by raft id, and by FOV. Add indexes one
 * point at a time; RemoveLast and RemovePoints replace all three dictionaries and rebuild them
 * with RefreshDictionaries, which Load also calls, because the dictionaries are not part of the
 * XML. Dirty_Saved is set on every change and cleared by Save. The static From methods build new
 * lists from a folder's rafts or from cells grouped by well-field.
 */
using FIVE.Geometry;
using FIVE.VelveRia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FIVE.ImageCheck
{
    public partial class ImageCheck_PointList
    {
        public static string DefaultSaveName = "ImageCheckList";
        public static string DefaultExtension = "XML";
        [XmlIgnore]
        public bool Dirty_Saved;
        public string Name { get; set; }
        public string Well { get; set; }
        public DateTime Created { get; set; }
        public List<ImageCheck_Point> Points { get; set; }
        [XmlIgnore]
        public int Count { get { return Points.Count; } }
        public void Add(ImageCheck_Point Point)
        {
            Points.Add(Point);
            AddToDictionaries(Point);
            Dirty_Saved = true;
        }
        public void RemoveLast()
        {
            Dirty_Saved = true;
            // Enumerable.Last throws InvalidOperationException when the list is empty.
            ImageCheck_Point Last = Points.Last(); 
            Points.Remove(Last);
            _Dict = new Dictionary<string, List<ImageCheck_Point>>();
            _DictFOV = new Dictionary<int, List<ImageCheck_Point>>();
            _DictRaftID = new Dictionary<string, List<ImageCheck_Point>>();

            RefreshDictionaries();
        }
        public void RemovePoints(List<ImageCheck_Point> pointsToRemove)
        {
            Dirty_Saved = true;
            // Except returns a set difference, so repeated entries of the same point in Points
            // collapse to one.
            Points = Points.Except(pointsToRemove).ToList();
            _Dict = new Dictionary<string, List<ImageCheck_Point>>();
            _DictFOV = new Dictionary<int, List<ImageCheck_Point>>();
            _DictRaftID = new Dictionary<string, List<ImageCheck_Point>>();

            RefreshDictionaries();
        }
        /// <summary>
        /// A public field without XmlIgnore, so collected raft errors are written into the saved
        /// XML.
        /// </summary>
        public string Errors = "";
        /// <summary>
        /// Every point goes into the well-field and FOV lookups; it goes into the raft lookup only
        /// when RaftID is not null.
        /// </summary>
        private void AddToDictionaries(ImageCheck_Point Point)
        {
            string KeyMakeX = KeyMaker(Point);
            if (!this._Dict.ContainsKey(KeyMakeX))
                this._Dict.Add(KeyMakeX, new List<ImageCheck_Point>());
            this._Dict[KeyMakeX].Add(Point);

            if (Point.RaftID != null)
            {
                if (!this._DictRaftID.ContainsKey(Point.RaftID))
                    this._DictRaftID.Add(Point.RaftID, new List<ImageCheck_Point>());

                this._DictRaftID[Point.RaftID].Add(Point);
            }

            if (!this._DictFOV.ContainsKey(Point.FOV))
                this._DictFOV.Add(Point.FOV, new List<ImageCheck_Point>());
            this._DictFOV[Point.FOV].Add(Point);
        }
        /// <summary>
        /// Adds each point to the lookups without clearing them first, so it must run only on empty
        /// dictionaries; callers either replace them just before the call or use a freshly
        /// deserialized list.
        /// </summary>
        internal void RefreshDictionaries()
        {
            foreach(ImageCheck_Point ICP in Points)
            {
                // A missing, empty or "UNK" plate id is replaced by the last path segment of Name.
                if(ICP.PlateID == null || ICP.PlateID == "" || ICP.PlateID == "UNK")
                    ICP.PlateID = new DirectoryInfo(this.Name).Name;

                foreach(ImageCheck_Annotation ICA in ICP.Annotations)
                {
                    // Only uncoloured "General" annotations whose value is "Bad" or "Good" get a
                    // default colour; other annotations are left as they are.
                    if (ICA.Color.IsEmpty && ICA.Name == "General" && (string)ICA.Value == "Bad")
                        ICA.Color = Scalar.Red;
                    if (ICA.Color.IsEmpty && ICA.Name == "General" && (string)ICA.Value == "Good")
                        ICA.Color = Scalar.LightGreen;
                }
                AddToDictionaries(ICP);
            }
        }
        public ImageCheck_Point this[int index]
        {
            get { return Points[index]; }
        }
        private Dictionary<string, List<ImageCheck_Point>> _Dict = new Dictionary<string, List<ImageCheck_Point>>();
        private Dictionary<string, List<ImageCheck_Point>> _DictRaftID = new Dictionary<string, List<ImageCheck_Point>>();
        private Dictionary<int, List<ImageCheck_Point>> _DictFOV = new Dictionary<int, List<ImageCheck_Point>>();
        #region Constructor
        public ImageCheck_PointList() { Points = new List<ImageCheck_Point>(); }
        #endregion

        #region Save & Load
        /// <summary>
        /// Stamps Created with the current time before writing, overwrites any existing file and
        /// clears Dirty_Saved; write errors propagate rather than returning false.
        /// </summary>
        public bool Save(string SavePath)
        {
            this.Created = DateTime.Now;
            XmlSerializer Serizalier = new XmlSerializer(typeof(ImageCheck_PointList));
            using (var stream = new StreamWriter(path: SavePath))
            {
                Serizalier.Serialize(stream, this);
                stream.Close();
                this.Dirty_Saved = false;
                return true;
            }
        }
        public bool SaveDefault(string FolderPath)
        {
            string SavePath = System.IO.Path.Combine(FolderPath, DefaultName);
            return Save(SavePath);
        }
        public string DefaultName { get { return DefaultNameConstruct(Well); } }
        /// <summary>
        /// Trim drops the space when the well label is empty, so "" gives "ImageCheckList.XML" and
        /// "B03" gives "ImageCheckList B03.XML".
        /// </summary>
        public static string DefaultNameConstruct(string WellLabel = "")
        { return (DefaultSaveName + " "+ WellLabel).Trim() + "." + DefaultExtension; }
        #endregion
        #region Dictionary Getting
        public List<int> FOVs { get { return _DictFOV.Keys.ToList(); } }
        public IEnumerable<string> WellFields { get { return _Dict.Keys; } }
        /// <summary>
        /// Counts annotations across all points by value text, with a null value counted under "",
        /// and gives pairs such as "Bad:3,Good:5" with no trailing comma.
        /// </summary>
        public string Overview
        {
            get
            {
                Dictionary<string, int> DictOverview = new Dictionary<string, int>();
                foreach (List<ImageCheck_Point> vals in _Dict.Values)
                {
                    foreach(ImageCheck_Point Point in vals)
                    {
                        foreach(ImageCheck_Annotation ICA in Point.Annotations)
                        {
                            string ICA_Val = ICA.Value?.ToString() ?? "";
                            if (!DictOverview.ContainsKey(ICA_Val))
                                DictOverview.Add(ICA_Val, 0);
                            DictOverview[ICA_Val]++;
                        }
                    }
                }
                System.Text.StringBuilder Overview = new System.Text.StringBuilder();
                foreach(var annotation in DictOverview)
                    Overview.Append($"{annotation.Key}:{annotation.Value},");
                return Overview.ToString().TrimEnd(',');
            }
        }
        /// <summary>
        /// Wavelength is not used and the key always ends in ":0"; for row "B", column 3 and FOV 5
        /// both overloads give "B_3-5:0", and they must stay in step for lookups to hit.
        /// </summary>
        public static string KeyMaker(string well_Row, int well_Col, int fOV, int Wavelength)
        {
            return $"{well_Row}_{well_Col}-{fOV}:0"; 
        }
        public static string KeyMaker(ImageCheck_Point P)
        {
            return $"{P.Well_Row}_{P.Well_Col}-{P.FOV}:0";
        }
        public List<ImageCheck_Point> FromDictionary(string well_Row, int well_Col, int fOV, int Wavelength)
        {
            List<ImageCheck_Point> ListReturn = new List<ImageCheck_Point>();
            string KeyMake = KeyMaker(well_Row, well_Col, fOV, Wavelength);
            // Returns the indexed list itself, so changes made by the caller also change the
            // lookup; a miss returns a new empty list.
            if (_Dict.ContainsKey(KeyMake))
                ListReturn = _Dict[KeyMake];
            return ListReturn;
        }
        public IEnumerable<string> RaftIDs { get { return _DictRaftID.Keys; } }
        public List<ImageCheck_Point> FromDictionaryRaftID(string raftID)
        {
            List<ImageCheck_Point> ListReturn = new List<ImageCheck_Point>();
            if (_DictRaftID.ContainsKey(raftID))
                ListReturn = _DictRaftID[raftID];
            return ListReturn;
        }
        public List<ImageCheck_Point> FromDictionarySpecific(string wellLabel, string fOV, string raftID)
        {
            List<ImageCheck_Point> ListReturn = new List<ImageCheck_Point>();
            
            // Copies the raft's list so that the filter below does not alter the index.
            if (_DictRaftID.ContainsKey(raftID))
                ListReturn = new List<ImageCheck_Point>(_DictRaftID[raftID]);

            // Filtering is skipped only when both well and FOV are empty; otherwise each point
            // must match both, so an empty FOV with a real well removes every point.
            if (wellLabel == "" && fOV == "") return ListReturn;

            ListReturn.RemoveAll(x => x.Well_Label != wellLabel || x.FOV.ToString() != fOV);

            return ListReturn;            
        }
        public string FromDictionaryRaftID_Combined(string raftID)
        {
            if (raftID == null) return "";
            List<ImageCheck_Point> ListReturn = FromDictionaryRaftID(raftID);
            if (ListReturn.Count == 0) return "";
            // A set keeps each annotation value once across all of the raft's points before they
            // are joined with spaces.
            var distinctValues = new HashSet<string>();
            foreach (var item in ListReturn)
                foreach (var annotation in item.Annotations)
                    distinctValues.Add(annotation.Value?.ToString() ?? "");
            string CombinedString = string.Join(" ", distinctValues);
            if (CombinedString.Length == 0) return "";
            return CombinedString;
        }
        public List<ImageCheck_Point> FromDictionaryFOV(int FOV)
        {
            List<ImageCheck_Point> ListReturn = new List<ImageCheck_Point>();
            if (_DictFOV.ContainsKey(FOV))
                ListReturn = _DictFOV[FOV];
            return ListReturn;
        }
        public string FromDictionaryFOV_Combined(int FOV)
        {
            List<ImageCheck_Point> ListReturn = FromDictionaryFOV(FOV);
            // The early return keeps Aggregate from being called on an empty sequence, where it
            // would throw.
            if (ListReturn.Count == 0) return "";
            var distinctResults = ListReturn.Select(x => x.Result()).Distinct();
            return distinctResults.Aggregate((v1, v2) => v1 + " " + v2);
        }
        public List<ImageCheck_Point> FromDictionaryWellField(string well_Field)
        {
            List<ImageCheck_Point> ListReturn = new List<ImageCheck_Point>();
            // Unlike the other lookups, an unknown key throws KeyNotFoundException here instead of
            // returning an empty list.
            return _Dict[well_Field];
        }
        internal static ImageCheck_PointList Load_Assumed(string FolderThatXDCEisIn, string WellLabel = "")
        {
            string FilePath = System.IO.Path.Combine(FolderThatXDCEisIn, DefaultNameConstruct(WellLabel));
            FileInfo FileICPL = new FileInfo(FilePath);
            // A missing file gives null; an existing file goes through Load.
            if (FileICPL.Exists)
                return Load(FilePath);
            return null;
        }
        public static ImageCheck_PointList Load(string LoadPath)
        {
            XmlSerializer Serizalier = new XmlSerializer(typeof(ImageCheck_PointList));
            // Opening the stream is outside the try, so a missing or locked file throws, while any
            // deserialization failure returns null.
            using (var stream = new FileStream(LoadPath, FileMode.Open))
            {
                try
                {
                    ImageCheck_PointList ICPL_LOAD = (ImageCheck_PointList)Serizalier.Deserialize(stream);
                    stream.Close();
                    ICPL_LOAD.RefreshDictionaries();
                    return ICPL_LOAD;
                }
                catch { /* Version is new - won't currently open*/ }
                return null;
            }
        }
        /// <summary>
        /// Lets foreach walk the list one well-field group at a time, through this public
        /// GetEnumerator.
        /// </summary>
        public IEnumerator<List<ImageCheck_Point>> GetEnumerator()
        {
            return this._Dict.Values.GetEnumerator();
        }
        #endregion
        #region Static Generation
        #region Rafts
        public static bool FromRaft(INCELL_Folder IC_Folder, RaftInfoS RaftInfo, ImageCheck_PointList ICPL
            , bool ExportMultiFieldsForSameRaft_ID = true)
        {
            string RaftID = RaftInfo.RaftID;
            if (RaftID == null) return false;
            // Ids that are null or contain '/', '.', '-' or ',' are rejected and return false;
            // every other path returns true, even when the raft is unknown and nothing is added.
            if (RaftID.Contains('/') || RaftID.Contains('.') || RaftID.Contains('-') || RaftID.Contains(',')) return false;
            // Loads the folder's rafts only when none are present yet.
            if (IC_Folder.Rafts.Count == 0)
                IC_Folder.XDCE.Refresh_Wells_Rafts(21);
            if (IC_Folder.Rafts.ContainsKey(RaftID))
            {
                XDCE_Image XI;
                XDCE_ImageGroup XIG = IC_Folder.Rafts[RaftID];
                // With a usable FOV (not "" or "-1") and a well label, exactly one point is added
                // for that well-field, or "FOV_RaftID" plus a tab is appended to Errors when no
                // image matches.
                if (RaftInfo.FOV != "" && RaftInfo.FOV != "-1" && RaftInfo.WellLabel != "")
                {
                    XI = XIG.GetImage_FromWellFOV(RaftInfo.WellField);
                    if (XI == null)
                        ICPL.Errors += RaftInfo.FOV + "_" + RaftID +"\t";
                    else
                    {
                        ImageCheck_Point ICP = ImageCheck_Point.FromImage(XI, RaftID);
                        ICP.Annotations.Add(new ImageCheck_Annotation() { Value = RaftInfo.ClassLabel });
                        ICPL.Add(ICP);
                    }
                    return true;
                }
                else
                {
                    // Without a specific field, the raft gets one point per distinct well-field
                    // among its images, each annotated with the class label.
                    HashSet<string> WellFieldNames = new(XIG.Images.Select(x => x.WellField));
                    int WellFieldCount = WellFieldNames.Count;

                    foreach (string WellField in WellFieldNames)
                    {
                        XI = XIG.GetImage_FromWellFOV(WellField);
                        ImageCheck_Point ICP = ImageCheck_Point.FromImage(XI, RaftID);
                        ICP.Annotations.Add(new ImageCheck_Annotation() { Value = RaftInfo.ClassLabel });
                        ICPL.Add(ICP);
                    }
                }
            }
            return true;            
        }
        public static ImageCheck_PointList FromRafts(INCELL_Folder IC_Folder, HashSet<RaftInfoS> Rafts)
        {
            var Rafts_All = IC_Folder.Rafts;
            ImageCheck_PointList ICPL = new ImageCheck_PointList();
            bool MultiID = true;
            // The result of FromRaft is ignored, so rejected and unknown rafts are skipped
            // silently.
            foreach (RaftInfoS RI in Rafts)
            {
                FromRaft(IC_Folder, RI, ICPL, MultiID);
            }
            return ICPL;
        }
        public static ImageCheck_PointList FromRafts(INCELL_Folder IC_Folder, IEnumerable<string> RaftIDs = null)
        {
            ImageCheck_PointList ICPL = new ImageCheck_PointList();
            XDCE_Image XI;
            List<string> FilledOut = new();
            bool MultiID = true;
            // With no ids given, every raft in the folder is used; unlike FromRaft, this does not
            // load rafts when the folder has none.
            if (RaftIDs == null)
                RaftIDs = IC_Folder.Rafts.Keys;
            foreach (string raft in RaftIDs)
            {
                // Uses the same character filter as FromRaft, and the points added here carry no
                // annotation.
                if (!raft.Contains('/') && !raft.Contains('.') && !raft.Contains('-') && !raft.Contains(','))
                {
                    if (IC_Folder.Rafts.ContainsKey(raft))
                    {
                        XDCE_ImageGroup RaftImages = IC_Folder.Rafts[raft];
                        HashSet<string> WellFieldNames = new(RaftImages.Images.Select(x => x.WellField));
                        int WellFieldCount = WellFieldNames.Count;
                        foreach (string WellField in WellFieldNames)
                        {
                            XI = RaftImages.GetImage_FromWellFOV(WellField);
                            ICPL.Add(ImageCheck_Point.FromImage(XI, raft));
                        }
                        FilledOut.Add(raft);
                    }
                }
            }
            return ICPL;
        }
        #endregion
        #region Cells
        public static ImageCheck_PointList FromWellFieldCells(INCELL_Folder IC_Folder
            , Dictionary<string, HashSet<CellInfoS>> WellField_Cells)
        {
            ImageCheck_PointList ICPL = new ImageCheck_PointList();
            XDCE_Image EachImage;
            foreach (var WellField_Cell in WellField_Cells)
            {
                // Well-fields not found in the folder's image index are skipped, and each cell
                // point is built from the first image of its field.
                if (IC_Folder.XDCE.WellFOV_Dict.ContainsKey(WellField_Cell.Key))
                {
                    var EachField = IC_Folder.XDCE.WellFOV_Dict[WellField_Cell.Key];
                    EachImage = EachField.Images[0];
                    foreach (var CellInfo in WellField_Cell.Value)
                    {
                        ICPL.Add(ImageCheck_Point.FromImageCell(EachImage, CellInfo));
                    }
                }
            }
            return ICPL;
        }
        #endregion
        #endregion
    }
}
