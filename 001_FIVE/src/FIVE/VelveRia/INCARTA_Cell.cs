using System.Globalization;

namespace FIVE.VelveRia
{
    /// <summary>
    /// The column layout of a cell table (one header line of an INCARTA or segmentation export).
    /// Cells sharing one header object gain a column when any of them adds it. Names match
    /// case-insensitively after trimming; a name repeated in the source line is dropped, and its
    /// position is listed in SourceDuplicateIndices.
    /// </summary>
    public class INCARTA_Cell_Headers
    {
        public const string col_X_Well_um = "WELL X UM";
        public const string col_Y_Well_um = "WELL Y UM";
        public const string col_X_Plate_um = "PLATE X UM";
        public const string col_Y_Plate_um = "PLATE Y UM";
        public const string col_ImageName = "IMAGENAME";
        public const string col_ZRaw = "FOCUS Z POS";
        public const string col_ZAvgAdjacent = "FOCUS Z AVG OF ADJACENT FIELDS";
        /// <summary>Also the XDCE image key of the image's timestamp_sec attribute.</summary>
        public const string col_TimeStampSec = "IMAGE_TIMESTAMP_SEC";
        public const string col_CellsPerField = "CELLSPERFIELD";
        public const string col_CellsRaftID = "RAFTID";
        public const string col_CellsRaftRow = "RAFTROW";
        public const string col_CellsRaftCol = "RAFTCOL";
        public const string col_CellsRaftXOnRaft = "X ON RAFT UM";
        public const string col_CellsRaftYOnRaft = "Y ON RAFT UM";
        public const string col_CellsRaftDistBorder = "UMFROMBORDEROFRAFT";
        public const string col_CellsRaftXDistCenter = "X FROM RAFT CENTER UM";
        public const string col_CellsRaftYDistCenter = "Y FROM RAFT CENTER UM";
        public const string col_CellsRaftDistCenter = "UMFROMCENTEROFRAFT";
        public const string col_ImageCheckAnnotation = "IMAGECHECK";

        private readonly List<string> _Names = new();
        private readonly Dictionary<string, int> _Index = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _Excluded = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<int> _SourceDuplicateIndices = new();

        public char delim { get; } = ',';
        public int SourceCount { get; }
        public IReadOnlyList<int> SourceDuplicateIndices => _SourceDuplicateIndices;
        public IReadOnlyList<string> Names => _Names;
        public int Count => _Names.Count;
        public INCARTA_Analysis_Folder Folder { get; }

        public INCARTA_Cell_Headers() { }

        public INCARTA_Cell_Headers(string line, INCARTA_Analysis_Folder folder)
        {
            Folder = folder;
            line ??= "";
            // Tab-separated text tables are read as such; everything else is comma-separated.
            delim = line.Contains('\t') ? '\t' : ',';
            string[] names = line.Split(delim);
            SourceCount = names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                if (Contains(names[i])) _SourceDuplicateIndices.Add(i);
                else AddNewColumn(names[i]);
            }
        }

        public bool Contains(string name) => name != null && _Index.ContainsKey(name.Trim());

        public int IndexOf(string name) => name != null && _Index.TryGetValue(name.Trim(), out int i) ? i : -1;

        public void AddNewColumn(string name)
        {
            name = (name ?? "").Trim();
            if (_Index.ContainsKey(name)) return;
            _Index.Add(name, _Names.Count);
            _Names.Add(name);
        }

        /// <summary>Adds every column of the other headers that these lack, in its order.</summary>
        public void AddMerge(INCARTA_Cell_Headers other)
        {
            if (other == null) return;
            foreach (string name in other._Names) AddNewColumn(name);
            foreach (string name in other._Excluded) _Excluded.Add(name);
        }

        /// <summary>
        /// Leaves out of the export the columns that hold earlier predictions or filter flags
        /// (the "_Ignore" entries of the metadata lookup), so they cannot leak into a new model.
        /// </summary>
        public void ExcludeLeaky()
        {
            foreach (string name in _Names)
                if (Header_Info.FindMetadataEntry(name) == "_Ignore") _Excluded.Add(name);
        }

        public IEnumerable<string> ExportNames => _Names.Where(n => !_Excluded.Contains(n));

        public string ExportLine => string.Join(",", ExportNames);

        /// <summary>The export line with wavelength suffixes renamed through the folder's wavelength notes.</summary>
        public string ExportLine_Rename
        {
            get
            {
                var notes = Folder?.Parent?.InCell_Wavelength_Notes;
                return notes == null ? ExportLine : string.Join(",", ExportNames.Select(notes.Rename));
            }
        }
    }

    /// <summary>
    /// One row of a cell table, tied to its analysis folder: the well and image it was measured
    /// in and its well and plate position in microns.
    /// </summary>
    public class INCARTA_Cell
    {
        /// <summary>'0' takes the delimiter of the headers.</summary>
        public INCARTA_Cell(INCARTA_Analysis_Folder folder, INCARTA_Cell_Headers headers, string line, char delimiter)
        {
            Folder = folder;
            CellBase = new Simple_Cell(headers, line, delimiter == '0' ? headers.delim : delimiter, null, folder?.FolderPath ?? "");
            if (!CellBase.IsValid) return;
            var xdce = folder?.Parent?.XDCE;
            if (xdce?.Wells != null && xdce.Wells.TryGetValue(CellBase.WellLabel, out var well))
            {
                Well = well;
                if (int.TryParse(CellBase.FOV, out _)) RelatedImage = well.GetImage_FromWellFOV(WellField);
            }
        }

        public INCARTA_Analysis_Folder Folder { get; }
        public Simple_Cell CellBase { get; }
        public INCARTA_Cell_Headers Headers => CellBase.Headers;
        public XDCE_ImageGroup Well { get; }
        public XDCE_Image RelatedImage { get; }

        /// <summary>A row counts only once its well and image are found in the plate.</summary>
        public bool IsValid => CellBase.IsValid && Well != null && RelatedImage != null;

        public string WellLabel => CellBase.WellLabel;
        /// <summary>The 0-based field of XDCE images; the table counts fields from 1.</summary>
        public int FOV => int.TryParse(CellBase.FOV, out int fov) ? fov - 1 : -1;
        public string WellField => XDCE_Image.WellFieldKey(WellLabel, FOV);

        private (double X, double Y)? _Pixel;
        /// <summary>The cell centre in image pixels, from the first centre-of-gravity columns.</summary>
        private (double X, double Y) Pixel
        {
            get
            {
                if (_Pixel == null)
                {
                    string xName = Headers.Names.FirstOrDefault(n => n.Contains("CENTER OF GRAVITY X", StringComparison.OrdinalIgnoreCase) || n.Contains(" CG X", StringComparison.OrdinalIgnoreCase));
                    string yName = xName == null ? null : xName.Replace(" X", " Y").Replace(" x", " y");
                    _Pixel = (Number(xName), Number(yName));
                }
                return _Pixel.Value;
            }
        }

        private double Number(string name) =>
            name != null && double.TryParse(DataPerHeader(name) as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        private double PixelWidth => RelatedImage.Parent.PixelWidth_in_um;
        private double PixelHeight => RelatedImage.Parent.PixelHeight_in_um;
        public double x_plate_um => RelatedImage.PlateX_um + Pixel.X * PixelWidth;
        public double y_plate_um => RelatedImage.PlateY_um + Pixel.Y * PixelHeight;
        /// <summary>Relative to the well centre, through the image's offset from it.</summary>
        public double x_well_um => RelatedImage.x + Pixel.X * PixelWidth;
        public double y_well_um => RelatedImage.y + Pixel.Y * PixelHeight;

        public void AddData(string columnName, object value) => CellBase.AddData(columnName, value);
        public object DataPerHeader(string columnName) => CellBase.DataPerHeader(columnName);

        /// <summary>This cell's values in the export order of the given headers.</summary>
        public string ExportReOrder(INCARTA_Cell_Headers headers) =>
            string.Join(",", headers.ExportNames.Select(n => Convert.ToString(DataPerHeader(n), CultureInfo.InvariantCulture)));

        public override string ToString() => WellField;
    }

    /// <summary>
    /// One table row as named values. In the Simple_ hierarchy it is the leaf under its raft.
    /// </summary>
    public class Simple_Cell : ISimpleBase
    {
        static public string TableName = "c70cell";
        private readonly List<object> _Values = new();

        public Simple_Cell() { }

        /// <summary>A row holds either every source column or the headers' columns without repeats.</summary>
        public Simple_Cell(INCARTA_Cell_Headers headers, string line, char delimiter, Simple_Collector collector, string location)
        {
            Headers = headers;
            FullFileNameSource = location;
            if (line == null) return;
            var values = line.Split(delimiter).ToList();
            int duplicates = headers.SourceDuplicateIndices.Count;
            if (duplicates > 0 && values.Count == headers.SourceCount)
                for (int d = duplicates - 1; d >= 0; d--) values.RemoveAt(headers.SourceDuplicateIndices[d]);
            _Values.AddRange(values);
            // Columns added later by other cells are not in the row yet.
            IsValid = values.Count == headers.SourceCount - duplicates && !string.IsNullOrWhiteSpace(WellLabel);
        }

        public INCARTA_Cell_Headers Headers { get; }
        public bool IsValid { get; }
        public string FullFileNameSource { get; set; }

        public object DataPerHeader(string columnName)
        {
            int i = Headers?.IndexOf(columnName) ?? -1;
            return i >= 0 && i < _Values.Count ? _Values[i] : null;
        }

        public void AddData(string columnName, object value)
        {
            int i = Headers.IndexOf(columnName);
            if (i < 0) throw new ArgumentException("No column " + columnName, nameof(columnName));
            while (_Values.Count <= i) _Values.Add("");
            _Values[i] = value;
        }

        private string Text(params string[] names)
        {
            foreach (string name in names)
                if (DataPerHeader(name) is object v) return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return "";
        }

        public string PlateID => Text("PLATEID", "PLATE ID");
        public string ZTResultID => Text("RESULTSID");
        public string WellLabel => Text("WELL LABEL");
        public string FOV => Text("FOV");
        public string RaftID => Text(INCARTA_Cell_Headers.col_CellsRaftID);

        internal Simple_Raft _Parent;
        public int dbID { get; set; }
        public Simple_Cell CellBase => this;
        public string Table_Name => TableName;
        public string Key_Col => "OBJECT ID";
        public string Key_Val => Text(Key_Col);
        public string wtUID => Parent.wtUID + Key_Val + "|";
        public int parentID => Parent.dbID;
        public ISimpleBase Parent => _Parent;
        public IEnumerable<ISimpleBase> GetAllSiblings() => _Parent.Collector.GetSiblingsAtLevel(this);
        public override string ToString() => Key_Val;
    }

    /// <summary>
    /// A level of the Simple_ hierarchy below Simple_ZTR (well, field, raft): it writes its key
    /// onto each cell it receives and passes the cell to the child named by the cell's value.
    /// </summary>
    public abstract class Simple_Level<TChild> : IEnumerable<TChild>, ISimpleBase where TChild : class
    {
        protected Simple_Level(string key, ISimpleBase parent, Simple_Collector collector)
        {
            Key_Val = key;
            Parent = parent;
            Collector = collector;
            Collector.AddSibling(this);
        }

        internal Dictionary<string, TChild> _Set = new();
        private Simple_Cell _BaseCell;

        protected abstract string ChildKey(Simple_Cell cell);
        protected abstract TChild NewChild(string key, Simple_Cell cell);
        protected abstract void AddToChild(TChild child, Simple_Cell cell);

        public void AddCell(Simple_Cell cell)
        {
            if (!cell.Headers.Contains(Key_Col)) cell.Headers.AddNewColumn(Key_Col);
            cell.AddData(Key_Col, Key_Val);
            string key = ChildKey(cell);
            if (!_Set.TryGetValue(key, out TChild child)) _Set.Add(key, child = NewChild(key, cell));
            AddToChild(child, cell);
            _BaseCell ??= cell;
        }

        public IEnumerator<TChild> GetEnumerator() => _Set.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _Set.Values.GetEnumerator();

        public int dbID { get; set; }
        public Simple_Cell CellBase => _BaseCell;
        public abstract string Table_Name { get; }
        public abstract string Key_Col { get; }
        public string Key_Val { get; }
        public string wtUID => Parent.wtUID + Key_Val + "|";
        public int parentID => Parent.dbID;
        public ISimpleBase Parent { get; }
        public Simple_Collector Collector { get; }
        public IEnumerable<ISimpleBase> GetAllSiblings() => Collector.GetSiblingsAtLevel(this);
        public override string ToString() => Key_Val;
    }

    public class Simple_Well : Simple_Level<Simple_FOV>
    {
        static public string TableName = "c40well";
        public Simple_Well(string wellLabel, Simple_ZTR parent) : base(wellLabel, parent, parent.Collector) { }
        public string WellLabel => Key_Val;
        public override string Table_Name => TableName;
        public override string Key_Col => "WELL LABEL";
        protected override string ChildKey(Simple_Cell cell) => cell.FOV;
        protected override Simple_FOV NewChild(string key, Simple_Cell cell) => new Simple_FOV(key, this);
        protected override void AddToChild(Simple_FOV child, Simple_Cell cell) => child.AddCell(cell);
    }

    public class Simple_FOV : Simple_Level<Simple_Raft>
    {
        static public string TableName = "c50fov";
        public Simple_FOV(string fov, Simple_Well parent) : base(fov, parent, parent.Collector) { }
        public override string Table_Name => TableName;
        public override string Key_Col => "FOV";
        protected override string ChildKey(Simple_Cell cell) => cell.RaftID;
        protected override Simple_Raft NewChild(string key, Simple_Cell cell) => new Simple_Raft(key, this);
        protected override void AddToChild(Simple_Raft child, Simple_Cell cell) => child.AddCell(cell);
    }

    /// <summary>The cells of one raft in a field; cells without a raft share the raft "".</summary>
    public class Simple_Raft : Simple_Level<Simple_Cell>
    {
        static public string TableName = "c60raft";
        public Simple_Raft(string raftId, Simple_FOV parent) : base(raftId, parent, parent.Collector) { }
        public override string Table_Name => TableName;
        public override string Key_Col => INCARTA_Cell_Headers.col_CellsRaftID;
        protected override string ChildKey(Simple_Cell cell) => _Set.Count.ToString(CultureInfo.InvariantCulture);
        protected override Simple_Cell NewChild(string key, Simple_Cell cell) => cell;
        protected override void AddToChild(Simple_Cell child, Simple_Cell cell)
        {
            cell._Parent = this;
            Collector.AddSibling(cell);
        }
    }
}
