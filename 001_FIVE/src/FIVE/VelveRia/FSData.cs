/*
 * Turns a delimited cell-results file into a tree of file, scan, ZTR and well nodes, and maps
 * header column names to the tables they belong to. LoadInCartaFile reads the header line, parses
 * each later line into a cell, and passes valid cells to AddCell. AddCell routes each cell down:
 * by source name to a file node, by PlateID to a scan, by ZTResultID to a ZTR node and by
 * WellLabel to a well, creating each node on first use. Along the way each level writes its own
 * key columns into the cell, and each node registers itself with the shared collector under its
 * table name. Header_Info uses one lazily built static lookup to decide which table a metadata
 * column belongs to.
 */
using System;
using System.Collections.Generic;
using System.IO; using FIVE.VelveRia;
using System.Linq;

namespace FIVE.VelveRia
{
    /// <summary>
    /// Column schema of the per-measurement value table: each pair is a column name and a type
    /// name, and the getter builds a new list on every read.
    /// </summary>
    public class FSDataTable
    {
        static public List<Tuple<string, string>> ListOfNames_Types
        {
            get
            {
                return new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("idCell","int"),
                    new Tuple<string, string>("idMeas","int"),
                    new Tuple<string, string>("val","double"),
                }; 
            }
        }
        public FSDataTable() { }
        static public string TableName = "d10data";
    }
    /// <summary>
    /// Classifies one header column as a measurement, a wanted metadata column, or an undesired
    /// one, and splits measurement names into mask, measure and wavelength.
    /// </summary>
    public class Header_Info
    {
        /// <summary>
        /// Maps an upper-case column name to the table and type it belongs to. It is built on the
        /// first FindMetadataEntry call and then shared by every instance.
        /// </summary>
        private static Dictionary<string, MemberTable_Type> _MetadataColumnLookup;

        public Header_Info(string columnOrig, short Order)
        {
            ColumnName_Original = columnOrig;
            ord = Order;
            Id = -1;
            // Matching uses the trimmed upper-case form, while ColumnName_Original keeps the text
            // exactly as given.
            HeaderName = columnOrig.ToUpper().Trim();
            IsMeasurement = false;
            IsUndesired = false;
            IsCellMetadata = false;
            // Feature and table fields start empty so every path leaves them set; Type_inDB and
            // Type_inClass are assigned only for measurements.
            string dbType = "", clsType = "", wavelength = "", mask = "", measure = "", foundTable = "";
            Feature_Mask = mask; Feature_Measure = measure; Feature_Wavelength = wavelength;
            Metadata_TableName = foundTable;
            // A measurement name is longer than six characters, with " WV" starting four from the
            // end. In "NUCLEI AREA WV1" (15 characters), the three characters from index 11 are "
            // WV".
            if (HeaderName.Length > 6 && HeaderName.Substring(HeaderName.ToUpper().Length - 4, 3) == " WV")
                IsMeasurement = true;

            if (IsMeasurement)
            {
                dbType = "double precision"; clsType = "double";
                Type_inDB = dbType;  Type_inClass = clsType; ;
                // The wavelength is the last character, and the text before " WV" is split at its
                // first space: "NUCLEI AREA WV1" gives wavelength "1", mask "NUCLEI" and measure
                // "AREA".
                wavelength = HeaderName.Substring(HeaderName.Length - 1, 1);
                string insides = HeaderName.Substring(0, HeaderName.Length - 4);
                if (insides.Contains(" "))
                {
                    mask = insides.Substring(0, insides.IndexOf(" "));
                    measure = insides.Substring(insides.IndexOf(" ") + 1);

                    Feature_Mask = mask;
                    Feature_Measure = measure;
                    Feature_Wavelength = wavelength;

                    return;
                }
                // With no space, the whole remaining name becomes the measure and the mask is
                // "UNK": "AREA WV2" gives measure "AREA".
                mask = "UNK"; measure = insides;
                Feature_Mask = mask;
                Feature_Measure = measure;
                Feature_Wavelength = wavelength;

            }
            else
            {
                // Names missing from the lookup return "", and names mapped to "_Ignore" start
                // with an underscore. Both are flagged undesired; every other name is cell
                // metadata, and its table name is kept.
                foundTable = FindMetadataEntry(HeaderName);
                IsUndesired = (foundTable == "" || foundTable.StartsWith("_"));
                IsCellMetadata = !IsUndesired;
                Metadata_TableName = foundTable;
            }
        }
        public override string ToString()
        {
            return ColumnName_Original;
        }
        public string ColumnName_Original { get; set; }
        public string HeaderName { get; set; }
        public bool IsNullable { get; set; }
        public bool IsMeasurement { get; set; }
        public bool IsCellMetadata { get; set; }
        public bool IsUndesired { get; set; }
       
        public object Type_inDB { get; set; }
        public string Type_inClass { get; set; }
        public int ord { get; set; }
        public int Id { get; set; }
        public string Metadata_TableName { get; set; }
        public string Feature_Mask { get; set; }
        public string Feature_Measure { get; set; }
        public string Feature_Wavelength { get; set; }

        /// <summary>
        /// Column schema of the header table: an id and a name.
        /// </summary>
        static public List<Tuple<string, string>> ListOfNames_Types
        {
            get
            {
                return new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("id","int"),
                    new Tuple<string, string>("Name","string"),
                };
            }
        }

        /// <summary>
        /// Returns name/type pairs for every lookup entry whose table equals the given name. The
        /// FindMetadataEntry call with an empty name is there to build the lookup, because
        /// iterating it before the first lookup would meet a null dictionary.
        /// </summary>
        public static List<Tuple<string, string>> Subset(string SimpleTableName)
        {
            var k = FindMetadataEntry("");
            var k1 = new List < Tuple<string, string>>();
            foreach (var entry in _MetadataColumnLookup)
            {
                if (entry.Value.Table == SimpleTableName)
                    k1.Add(new Tuple<string, string>(entry.Key, entry.Value.TypeName));
            }
            return k1;
        }
        public static string FindMetadataEntry(string ColumnName)
        {
            // Lazy initialization: build dictionary on first call
            if (_MetadataColumnLookup == null)
            {
                // Dictionary.Add throws on a repeated key, so each column name may appear only
                // once below, or the first lookup fails.
                _MetadataColumnLookup = new Dictionary<string, MemberTable_Type>();

                // Add all mappings
                _MetadataColumnLookup.Add("FFNS", new MemberTable_Type(Simple_File.TableName, "string"));
                _MetadataColumnLookup.Add("SM_FILENAME", new MemberTable_Type(Simple_File.TableName, "string"));
                _MetadataColumnLookup.Add("SM_FILEPATH", new MemberTable_Type(Simple_File.TableName, "string"));
                _MetadataColumnLookup.Add("SM_FILETIMESTAMP", new MemberTable_Type(Simple_File.TableName, "string"));
                _MetadataColumnLookup.Add("SM_INSERTTIMESTAMP", new MemberTable_Type(Simple_File.TableName, "string"));

                _MetadataColumnLookup.Add("PLATEID", new MemberTable_Type(Simple_Scan.TableName, "string"));
                _MetadataColumnLookup.Add("PLATE ID", new MemberTable_Type(Simple_Scan.TableName, "string"));
                _MetadataColumnLookup.Add("AQP", new MemberTable_Type(Simple_Scan.TableName, "string"));
                _MetadataColumnLookup.Add("MLPLATEINDEX", new MemberTable_Type(Simple_Scan.TableName, "int"));
                _MetadataColumnLookup.Add("FIVNUM", new MemberTable_Type(Simple_Scan.TableName, "string"));

                _MetadataColumnLookup.Add("WELL LABEL", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("ROW", new MemberTable_Type(Simple_Well.TableName, "char"));
                _MetadataColumnLookup.Add("COLUMN", new MemberTable_Type(Simple_Well.TableName, "int"));
                _MetadataColumnLookup.Add("MLTRAININGLAYOUT", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("MLCLASSLAYOUT", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("MLMIX", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("PLATE-WELL", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("MLREPLICATES", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("REPLICATES", new MemberTable_Type(Simple_Well.TableName, "string"));
                _MetadataColumnLookup.Add("MLCROSSVALFOLD", new MemberTable_Type(Simple_Well.TableName, "string"));

                _MetadataColumnLookup.Add("FOV", new MemberTable_Type(Simple_FOV.TableName, "int"));
                _MetadataColumnLookup.Add("IMAGENAME", new MemberTable_Type(Simple_FOV.TableName, "string"));
                _MetadataColumnLookup.Add("FOCUS Z POS", new MemberTable_Type(Simple_FOV.TableName, "double"));
                _MetadataColumnLookup.Add("FOCUS Z AVG OF ADJACENT FIELDS", new MemberTable_Type(Simple_FOV.TableName, "double"));
                _MetadataColumnLookup.Add("ACQUISITION TIME STAMP", new MemberTable_Type(Simple_FOV.TableName, "double"));
                _MetadataColumnLookup.Add("CELLSPERFIELD", new MemberTable_Type(Simple_FOV.TableName, "double"));

                _MetadataColumnLookup.Add("INCARTA_PROTOCOLNAME", new MemberTable_Type(Simple_ZTR.TableName, "string"));
                _MetadataColumnLookup.Add("RESULTSID", new MemberTable_Type(Simple_ZTR.TableName, "string"));
                _MetadataColumnLookup.Add("Z", new MemberTable_Type(Simple_ZTR.TableName, "double"));
                _MetadataColumnLookup.Add("T", new MemberTable_Type(Simple_ZTR.TableName, "double"));

                _MetadataColumnLookup.Add("OBJECT ID", new MemberTable_Type(Simple_Cell.TableName, "int"));
                _MetadataColumnLookup.Add("WELL X UM", new MemberTable_Type(Simple_Cell.TableName, "double"));
                _MetadataColumnLookup.Add("WELL Y UM", new MemberTable_Type(Simple_Cell.TableName, "double"));
                _MetadataColumnLookup.Add("PLATE X UM", new MemberTable_Type(Simple_Cell.TableName, "double"));
                _MetadataColumnLookup.Add("PLATE Y UM", new MemberTable_Type(Simple_Cell.TableName, "double"));
                _MetadataColumnLookup.Add("MLCELLSUSE", new MemberTable_Type(Simple_Cell.TableName, "string"));
                _MetadataColumnLookup.Add("INPUTROWINDEX", new MemberTable_Type(Simple_Cell.TableName, "int"));
                _MetadataColumnLookup.Add("MLTHRESHOLD", new MemberTable_Type(Simple_Cell.TableName, "string"));
                _MetadataColumnLookup.Add("MLC1CELLULAR", new MemberTable_Type(Simple_Cell.TableName, "bool"));
                _MetadataColumnLookup.Add("MITOORGINTEN", new MemberTable_Type(Simple_Cell.TableName, "double"));
                _MetadataColumnLookup.Add("NUCLEI ANTIHEALTH", new MemberTable_Type(Simple_Cell.TableName, "double"));
                _MetadataColumnLookup.Add("RAFTID", new MemberTable_Type(Simple_Raft.TableName, "string"));
                _MetadataColumnLookup.Add("RAFTROW", new MemberTable_Type(Simple_Raft.TableName, "string"));
                _MetadataColumnLookup.Add("RAFTCOL", new MemberTable_Type(Simple_Raft.TableName, "string"));
                _MetadataColumnLookup.Add("UMFROMBORDEROFRAFT", new MemberTable_Type(Simple_Raft.TableName, "double"));
                _MetadataColumnLookup.Add("IMAGECHECK", new MemberTable_Type(Simple_Raft.TableName, "string"));
                _MetadataColumnLookup.Add("MLQUAD", new MemberTable_Type(Simple_Raft.TableName, "string"));
                _MetadataColumnLookup.Add("MLFIDUCIARYRAFT", new MemberTable_Type(Simple_Raft.TableName, "bool"));
                _MetadataColumnLookup.Add("MLIMAGECHECK", new MemberTable_Type(Simple_Raft.TableName, "string"));
                _MetadataColumnLookup.Add("MLC0ALLOWEDREGION", new MemberTable_Type(Simple_Raft.TableName, "bool"));
                _MetadataColumnLookup.Add("MLVALIDRAFTS", new MemberTable_Type(Simple_Raft.TableName, "bool"));
                _MetadataColumnLookup.Add("MLCELLSPERRAFT", new MemberTable_Type(Simple_Raft.TableName, "int"));
                _MetadataColumnLookup.Add("MLC2ALLOWEDPERRAFT", new MemberTable_Type(Simple_Raft.TableName, "bool"));

                // Entries for columns to skip have an empty type and an underscore-prefixed table,
                // which Header_Info reads as undesired.
                _MetadataColumnLookup.Add("MLPREDICTIONPROB", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("MLCLASSPREDICTED", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("FILTERED", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("INDEX", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("VAL COUNT", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("MLCLASSLAYOUT REPLICATES", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("MLREPDENSITY", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("MLREPPLATES", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("MLREPTIME", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("MLREPHEALTH", new MemberTable_Type("_Ignore", ""));
                _MetadataColumnLookup.Add("COLUMN1", new MemberTable_Type("_Ignore", ""));
            }

            // Use the lookup
            var key = ColumnName.ToUpper();
            // The key is upper-cased but not trimmed, so callers pass trimmed text as Header_Info
            // does; an unknown name returns "".
            if (_MetadataColumnLookup.ContainsKey(key))
                return _MetadataColumnLookup[key].Table;
            return "";
        }
       
        static public string TableName = "m10measures";
    }
    /// <summary>
    /// Pairs a target table name with a type name for one metadata column.
    /// </summary>
    public class MemberTable_Type
    {
        public string Table { get; set; }
       
        public string TypeName { get; set; }
        public  MemberTable_Type() { }
        public MemberTable_Type(string table, string type)
        {
            Table = table;
            TypeName = type;
        }

    }
    /// <summary>
    /// Root of the tree: holds file nodes keyed by their source name, plus a registry of every node
    /// grouped by level.
    /// </summary>
    public class Simple_Collector : IEnumerable<Simple_File>
    {
        public Simple_Collector()
        {
            _Set = new Dictionary<string, Simple_File>();
        }
        internal Dictionary<string, Simple_File> _Set;

        /// <summary>
        /// Each node's constructor registers itself here under its own table name, so one level can
        /// be listed across every branch of the tree.
        /// </summary>
        private Dictionary<string, List<ISimpleBase>> _SiblingsRepo = new Dictionary<string, List<ISimpleBase>>();
        public INCARTA_Cell_Headers Headers { get; internal set; }
        public IEnumerable<Simple_Cell> Cells
        {
            // Reads the list registered under the cell table name; a Dictionary indexer throws
            // KeyNotFoundException when nothing was registered under that key.
            get { return _SiblingsRepo[Simple_Cell.TableName].Cast<Simple_Cell>(); }
        }
        static public Simple_Collector LoadInCartaFile(string PathToFile)
        {
            var _Set = new Simple_Collector();
            Simple_Cell CellSet = new Simple_Cell();
            // The first line is parsed as the header, and each later line becomes a cell split by
            // the header's delimiter. Cells whose IsValid is false are dropped instead of stored.
            string Location = PathToFile.Trim();
            using (var sr = new StreamReader(PathToFile))
            {
                _Set.Headers = new INCARTA_Cell_Headers(sr.ReadLine(), null);
                while (!sr.EndOfStream)
                {
                    // The trimmed path is handed to every cell as its source location, while the
                    // reader opens the path exactly as given.
                    CellSet = new Simple_Cell(_Set.Headers, sr.ReadLine(), _Set.Headers.delim, _Set, Location);
                    if (CellSet.IsValid)
                        _Set.AddCell(CellSet);
                }
                sr.Close();
                return _Set;
            }
        }
        internal void AddSibling(ISimpleBase ToAdd)
        {
            string Name = ToAdd.Table_Name;
            if (! _SiblingsRepo.ContainsKey(Name) )
            {
                _SiblingsRepo.Add(Name, new List<ISimpleBase>());
            }

            _SiblingsRepo[Name].Add(ToAdd);
        }

        public IEnumerable<ISimpleBase> GetSiblingsAtLevel(ISimpleBase ExampleLevel)
        {
            
            // Returns the stored list itself, so nodes registered later also appear when it is
            // enumerated.
            return _SiblingsRepo[ExampleLevel.Table_Name];
        }

        public void Add(Simple_File tFile)
        {
            _Set.Add(tFile.FullFileNameSource, tFile);
        }
        /// <summary>
        /// Creates the file node the first time a source name appears, then passes the cell down.
        /// Calling Add directly with a repeated name would throw, because Dictionary.Add rejects
        /// duplicates.
        /// </summary>
        public void AddCell(Simple_Cell tCell)
        {
            string Key = tCell.FullFileNameSource;

            if (!_Set.ContainsKey(Key))
                Add(new Simple_File(Key, this));
            _Set[Key].AddCell(tCell);
        }
        public IEnumerator<Simple_File> GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }
    }
    /// <summary>
    /// Top level under the collector: one node per source name, holding scans keyed by plate ID.
    /// </summary>
    public class Simple_File : IEnumerable<Simple_Scan>, ISimpleBase
    {
        /// <summary>
        /// One SHA-256 instance shared by all file nodes, used only to hash the source name into
        /// FFNS.
        /// </summary>
        static private System.Security.Cryptography.SHA256 SHA = System.Security.Cryptography.SHA256.Create();
        public int dbID { get { return _id; } set { _id = value; } }
        public string FullFileNameSource { get; set; }
        public Simple_File(string FullfileNameSource, Simple_Collector collector)
        {
            // FullFileNameSource must be set before SetupFileParams, because FileParams reads
            // FFNS, which hashes that name. _Parent must be set before AddSibling, because
            // Collector reads it.
            FullFileNameSource = FullfileNameSource;
            SetupFileParams(FullfileNameSource);
            _Set = new Dictionary<string, Simple_Scan>(1);
            _Parent = collector;
            Collector.AddSibling(this);
        }
        /// <summary>
        /// "-1" marks that FFNS has not been computed yet.
        /// </summary>
        private string _FFNS = "-1";
        private int _id;


        internal Dictionary<string, Simple_Scan> _Set;
        private Simple_Cell _BaseCell;
        private Simple_Collector _Parent;

        internal Dictionary<string, string> FileParams;
        /// <summary>
        /// Holds the column values written onto every cell of this file: the FFNS key plus file
        /// name, directory, file creation time, and the time this node was built. Because that last
        /// value is taken once here, all cells of one file share one insert timestamp.
        /// </summary>
        void SetupFileParams(string FullfileNameSource)
        {
            FileParams = new Dictionary<string, string>();
            FileParams.Add(this.Key_Col, this.Key_Val);
            FileParams.Add("SM_FILENAME", Path.GetFileName(FullFileNameSource));
            FileParams.Add("SM_FILEPATH", Path.GetDirectoryName(FullFileNameSource));
            FileParams.Add("SM_FILETIMESTAMP", File.GetCreationTime(FullfileNameSource).ToString());
            FileParams.Add("SM_INSERTTIMESTAMP", DateTime.Now.ToString());
        }

        public void Add(Simple_Scan Scan)
        {
            _Set.Add(Scan.PlateID, Scan);
        }
        internal void AddCell(Simple_Cell tCell)
        {

            // make sure ffns and filename FilePath Added into the set
            foreach (var Par in FileParams)
            {
                // A missing column is added to the cell's headers before its value is stored;
                // afterwards the cell goes to the scan for its PlateID, which is created the first
                // time that ID appears.
                if (!tCell.Headers.Contains(Par.Key))
                    tCell.Headers.AddNewColumn(Par.Key);

                tCell.AddData(Par.Key, Par.Value);
            }


            // assert the Simple_Scan exists
            var Key = tCell.PlateID;
            if (!_Set.ContainsKey(Key))
                Add(new Simple_Scan(Key, this));

            // add to the Simple_Scan
            _Set[Key].AddCell(tCell);


            // The first cell routed through the node is kept as CellBase, and later cells do not
            // replace it.
            if (_BaseCell == null)
                _BaseCell = tCell;

        }
        public IEnumerator<Simple_Scan> GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }

        public Simple_Cell CellBase { get { return _BaseCell; } }
        static public string TableName = "c10file";
        public string Table_Name { get { return Simple_File.TableName; } }

        public string Key_Col { get { return "FFNS"; } }
        public string Key_Val { get { return this.FFNS; } }

        /// <summary>
        /// BitConverter writes the hash as dash-separated hex, so the first six characters cover
        /// two bytes, such as "3F-A1-". The value is computed once and cached in _FFNS.
        /// </summary>
        public string FFNS
        {
            get
            {
                if (_FFNS == "-1")
                    _FFNS = BitConverter.ToString(SHA.ComputeHash(System.Text.Encoding.UTF8.GetBytes(this.FullFileNameSource))).Substring(0, 6);
                return _FFNS;
            }
        }

        /// <summary>
        /// Starts the path key that lower levels extend with their own key and a bar: file
        /// "3F-A1-|", its scan "3F-A1-|PLATE7|", and that scan's ZTR "3F-A1-|PLATE7|R1|".
        /// </summary>
        public string wtUID { get { return FFNS + "|"; } }

        /// <summary>
        /// The collector comes back only if it implements ISimpleBase; otherwise the as cast gives
        /// null.
        /// </summary>
        public ISimpleBase Parent
        {
            get { return _Parent as ISimpleBase; }
        }
        public int parentID
        {
            get
            {

                // Fixed at -1 for this level, while the scan and ZTR levels read their parent's
                // dbID.
                return -1;

            }
        }
        public Simple_Collector Collector { get { return _Parent; } }

        public IEnumerable<ISimpleBase> GetAllSiblings()
        {
            return Collector.GetSiblingsAtLevel(this);
        }

        public override string ToString()
        {
            return FullFileNameSource;
        }

    }
    /// <summary>
    /// Second level: one node per plate ID within a file, holding ZTR nodes keyed by result ID.
    /// </summary>
    public class Simple_Scan : IEnumerable<Simple_ZTR>, ISimpleBase
    {
        public int dbID { get { return _id; } set { _id = value; } }
        public string PlateID { get; internal set; }
        public string FIVNum { get; set; }
        public Simple_Scan(string PlateID, Simple_File file)
        {
            this.PlateID = PlateID;

            this._Set = new Dictionary<string, Simple_ZTR>(1);
            this._Parent = file;
            Collector.AddSibling(this);
            // Plate IDs starting with "FIV" are cut at the first 'A', 'P', '_' or 'S' found from
            // index 3, so "FIV123P4" gives "FIV123". With no such character the whole ID is kept,
            // and any other ID gets "FIV000". The search is case-sensitive.
            if (PlateID.StartsWith("FIV"))
            {
                var Location = PlateID.IndexOfAny(new char[] { 'A', 'P', '_', 'S'}, 3);
                FIVNum = Location < 0 ? PlateID : PlateID.Substring(0, Location);
            }
            else
            {
                FIVNum = "FIV000";
            }
        }

        internal Dictionary<string, Simple_ZTR> _Set;
        private int _id;
        private Simple_Cell _BaseCell;
        private Simple_File _Parent;


        public void Add(Simple_ZTR ZTR)
        {
            _Set.Add(ZTR.ZTResultID, ZTR);
        }
        internal void AddCell(Simple_Cell tCell)
        {
            // Every cell is stamped with this scan's FIVNum under FIVNUM before it goes to the ZTR
            // node for its ZTResultID.
            var fivnum = "FIVNUM";

            if (!tCell.Headers.Contains(fivnum))
                tCell.Headers.AddNewColumn(fivnum);

            tCell.AddData(fivnum, FIVNum);

            // assert the Simple_ZTR exists
            var Key = tCell.ZTResultID;
            if (!_Set.ContainsKey(Key))
                Add(new Simple_ZTR(Key, this));

            // add to the Simple_ZTR
            _Set[Key].AddCell(tCell);


            if (_BaseCell == null)
                _BaseCell = tCell;
        }
        public IEnumerator<Simple_ZTR> GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }

        public Simple_Cell CellBase { get { return _BaseCell; } }
        static public string TableName = "c20scan";
        public string Table_Name { get { return Simple_Scan.TableName; } }

        public string Key_Col { get { return "PlateID"; } }
        public string Key_Val { get { return PlateID; } }




        public string wtUID { get { return Parent.wtUID + Key_Val + "|"; } }

        public ISimpleBase Parent
        {
            get
            {
                return _Parent;
            }
        }

        /// <summary>
        /// Reads the file node's dbID, which stays 0 until something sets it.
        /// </summary>
        public int parentID => Parent.dbID;
        public Simple_Collector Collector { get { return _Parent.Collector; } }

        public IEnumerable<ISimpleBase> GetAllSiblings()
        {
            return Collector.GetSiblingsAtLevel(this);
        }

        public override string ToString()
        {
            return PlateID;
        }
    }
    /// <summary>
    /// Third level: one node per ZTResultID within a scan, holding wells keyed by well label.
    /// </summary>
    public class Simple_ZTR : IEnumerable<Simple_Well>, ISimpleBase
    {
        public Simple_ZTR(string ztResultsID, Simple_Scan parent)
        {
            ZTResultID = ztResultsID;
            _Set = new Dictionary<string, Simple_Well>();
            _Parent = parent;
            // The collector is copied from the parent here, before AddSibling needs it.
            Collector = parent.Collector;
            Collector.AddSibling(this);
        }
        
        public void AddCell(Simple_Cell Cell)
        {
            // Stamps the ZTR column with this node's result ID, then routes the cell to the well
            // for its WellLabel, creating that well on first use.
            if (!Cell.Headers.Contains(this.Key_Col))
                Cell.Headers.AddNewColumn(Key_Col);

            Cell.AddData(Key_Col, Key_Val);
            var wellLabel = Cell.WellLabel;

            if (!_Set.ContainsKey(wellLabel))
                Add(new Simple_Well(wellLabel, this));
            _Set[wellLabel].AddCell(Cell);

            if (_BaseCell == null)
                _BaseCell = Cell;
        }

        /// <summary>
        /// Dictionary.Add throws if a well with the same label is already present, so AddCell
        /// checks first.
        /// </summary>
        public void Add(Simple_Well Well)
        {
            _Set.Add(Well.WellLabel, Well);
        }

        public string ZTResultID { get; set; }
        internal Dictionary<string, Simple_Well> _Set;

        public IEnumerator<Simple_Well> GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _Set.Values.GetEnumerator();
        }

        private int _id;
        private Simple_Cell _BaseCell;
        private Simple_Scan _Parent;

        public int dbID { get { return _id; } set { _id = value; } }
        public Simple_Cell CellBase { get { return _BaseCell; } }

        static public string TableName = "c30ztr";
        public string Table_Name { get { return TableName; } }
        public string Key_Col { get { return "ZTR"; } }
        public string Key_Val { get { return ZTResultID; } }

        public override string ToString()
        {
            return this.Key_Val;
        }
        public string wtUID { get { return Parent.wtUID + Key_Val + "|"; } }

        public ISimpleBase Parent
        {
            get
            {
                return _Parent;
            }
        }

        public int parentID => Parent.dbID;
   

        public IEnumerable<ISimpleBase> GetAllSiblings()
        {
            return Collector.GetSiblingsAtLevel(this);
        }

        public Simple_Collector Collector { get; internal set; }
    }
}
