/*
 * Loads a tab-delimited mask table into MaskListEntry objects, each holding an object's bounding
 * box, axis lengths and angle, intensity, and well, field and plate identifiers. The header row is
 * matched against FeatureNameLookup to build FeatureIndex, which Add(string[]) then uses to pick
 * columns from every data row. Each entry is stored in insertion order and also bucketed in
 * WellFieldDict by its well-field key. XDCEImages_from_MaskList uses those keys to find one image
 * per field. Problems while loading a file are appended to the static INCELL_Folder.ErrorLog
 * rather than thrown from the constructor.
 */
using FIVE.VelveRia;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using FIVE.Geometry;

namespace FIVE.Masks
{
    public class MaskListEntry
    {
        /// <summary>
        /// Needed by the axis-length pixel properties, which divide by Parent.PixelWidth_um.
        /// </summary>
        public MaskList Parent { get; set; }
        public string[] Cols { get; set; }
        public string PlateID { get; set; }
        public string FileName { get; set; }
        public string WellLabel { get; set; }
        public int FOV { get; set; }
        public string WellField { get { return FIVE.VelveRia.XDCE_Image.WellFieldKey(WellLabel, FOV); } }
        public string ObjectID { get; set; }
        public float Left_pix { get; set; }
        public float Top_pix { get; set; }
        public float Width_pix { get; set; }
        public float Height_pix { get; set; }
        public FIVE.Geometry.PointF Pos_Pix { get { return new FIVE.Geometry.PointF(this.Left_pix, this.Top_pix); } }
        public FIVE.Geometry.SizeF Size_Pix { get { return new FIVE.Geometry.SizeF(this.Width_pix, this.Height_pix); } }
        /// <summary>
        /// Center_Pix is derived from the box; for example, Left 10, Width 20, Top 4, Height 6
        /// gives (20, 7).
        /// </summary>
        [XmlIgnore]
        public FIVE.Geometry.PointF Center_Pix { get { return new FIVE.Geometry.PointF(this.Left_pix + this.Width_pix / 2, this.Top_pix + this.Height_pix / 2); } }

        [XmlIgnore]
        public FIVE.Geometry.Scalar DisplayOnlyColor { get; set; }



        public float axisAngle_deg { get; set; }
        public float Intensity { get; set; }
        public string Intensity_Method { get; set; }



        /// <summary>
        /// Converts micrometres to pixels and truncates toward zero: 12.5 um at 0.65 um per pixel
        /// is 19.2, giving 19.
        /// </summary>
        public int majorAxisLength_Pix { get { return (int)(this.majorAxisLength_um / this.Parent.PixelWidth_um); } }
        public int minorAxisLength_Pix { get { return (int)(this.minorAxisLength_um / this.Parent.PixelWidth_um); } }
        public float majorAxisLength_um { get; set; }
        public float minorAxisLength_um { get; set; }



        public FIVE.Geometry.RectangleF Rectangle { get; set; }
        public float CropSizeDimension { get; set; }


        public Point[] NucleusBoundaryPixels { get; set; }
        public Point[] NucleusCenterpixels { get; set; }
        public Point[] CollarInterior { get; set; }
        public Point[] CollarBoundary { get; set; }
        public int collarPixelsUser { get; set; }
        public bool From_Watershed { get; set; }
        public Point[] CellMaskPixels { get; set; }

        public MaskListEntry()
        {
            // Defaults for entries not built from a file; Add(string[]) overwrites both.
            FOV = 0; WellLabel = "N0";
        }

    }
    public class MaskList : IEnumerable<MaskListEntry>, IEnumerable
    {
        /// <summary>
        /// Static, so changing it affects parsing for every MaskList.
        /// </summary>
        public static char delimeter = '\t';
        /// <summary>
        /// Maps each feature to its column header. The nuclei geometry headers take a wavelength
        /// number, so X_pix with wv 2 gives "NUCLEI MAX LEFT BORDER WV2", while the rest ignore it.
        /// </summary>
        static readonly Dictionary<MaskFeatureEnum, Func<int, string>> FeatureNameLookup = new Dictionary<MaskFeatureEnum, Func<int, string>>
        {
            [MaskFeatureEnum.PlateID] = _ => "PLATEID",
            [MaskFeatureEnum.WellLabel] = _ => "WELL LABEL",
            [MaskFeatureEnum.FOV] = _ => "FOV",
            [MaskFeatureEnum.ObjectID] = _ => "OBJECT ID",
            [MaskFeatureEnum.FileName] = _ => "IMAGENAME",
            [MaskFeatureEnum.X_pix] = wv => $"NUCLEI MAX LEFT BORDER WV{wv}",
            [MaskFeatureEnum.Y_pix] = wv => $"NUCLEI MAX TOP BORDER WV{wv}",
            [MaskFeatureEnum.Width_pix] = wv => $"NUCLEI MAX WIDTH WV{wv}",
            [MaskFeatureEnum.Height_pix] = wv => $"NUCLEI MAX HEIGHT WV{wv}",
            [MaskFeatureEnum.AxisAngle_Deg] = wv => $"NUCLEI MAJOR AXIS ANGLE WV{wv}",
            [MaskFeatureEnum.MinorAxis_um] = wv => $"NUCLEI MINOR AXIS WV{wv}",
            [MaskFeatureEnum.MajorAxis_um] = wv => $"NUCLEI MAJOR AXIS WV{wv}",
            [MaskFeatureEnum.Intensity] = _ => "INTENSITY",
            [MaskFeatureEnum.Intensity_Method] = _ => "INTENSITY_METHOD",
        };

        private List<MaskListEntry> _entries;
        /// <summary>
        /// Groups entries by WellField key. Add appends to these buckets, so entries in a bucket
        /// keep the order they were added.
        /// </summary>
        public Dictionary<string, List<MaskListEntry>> WellFieldDict;
        public double PixelWidth_um { get; set; }
        public MaskList() { Init(); }
        private void Init()
        {
            _entries = new List<MaskListEntry>();
            WellFieldDict = new Dictionary<string, List<MaskListEntry>>();
        }
        public static string GetFeatureName(MaskFeatureEnum feature, int wv = 1)
        {
            if (!FeatureNameLookup.TryGetValue(feature, out var nameFactory))
                throw new ArgumentOutOfRangeException(nameof(feature), $"Unknown feature: {feature}");
            return nameFactory(wv);
        }
        public Dictionary<MaskFeatureEnum, int> FeatureIndex { get; set; }

        public static bool CheckStringAgainst_IntensityType(string toCheck, MaskIntensityType intensityType)
        {
            // Null or empty input never matches.
            if (toCheck == null || toCheck == "") return false;

            // Trimmed and uppercased first, so " binary " matches Binary; an intensity type
            // without a case here gives false.
            toCheck = toCheck.ToUpper().Trim();
            return intensityType switch
            {
                MaskIntensityType.Binary => (toCheck == "BINARY"),
                MaskIntensityType.Dither => (toCheck == "DITHER"),
                MaskIntensityType.Skeleton => (toCheck == "SKELETON"),
                MaskIntensityType.Grayscale => (toCheck == "GRAYSCALE"),
                _ => false,
            };

        }
        /// <summary>
        /// The given pixel width is used for axis conversions; the parameterless constructor leaves
        /// PixelWidth_um at 0.
        /// </summary>
        public MaskList(string FullPath, string PlateID = "", double pixel_width_um = 1)
        {
            Init();
            this.PixelWidth_um = pixel_width_um;
            // A blank path or missing file leaves the list empty and only logs a message.
            if (FullPath == "") { INCELL_Folder.ErrorLog += "No file given"; return; }
            if (new System.IO.FileInfo(FullPath).Exists == false) { INCELL_Folder.ErrorLog += "MaskList New Cant Find File"; return; };
            try
            {
                var lines = System.IO.File.ReadAllLines(FullPath);
                INCELL_Folder.ErrorLog += (lines == null) ? "Empty Mask File" : "Lines.len " + lines.Length.ToString();
                // The header row is uppercased and split on delimeter; an empty file throws here
                // and lands in the catch below.
                var headers = lines[0].ToUpper().Split(delimeter);


                SetupHeader_Lookup(headers);
                // With fewer than 12 matched columns no data rows are read; Add reads twelve
                // columns unconditionally.
                if (FeatureIndex.Count < 12) return;

                for (var i = 1; i < lines.Length; i++)
                {
                    var cols = lines[i].Split(delimeter);
                    // A row that fails to parse ends the loop through the catch, and the entries
                    // added before it are kept.
                    Add(cols, this, PlateID);
                }
            }
            catch { INCELL_Folder.ErrorLog += "Issue parsing mask."; }
            INCELL_Folder.ErrorLog += $"\r\n Entries count {_entries.Count}\r\n";
        }
        /// <summary>
        /// Looks each feature up under its column name for wavelength 1, ignoring case and
        /// surrounding spaces. For a repeated header the last column wins.
        /// </summary>
        private void SetupHeader_Lookup(string[] headers)
        {
            var headerIndexByName = new Dictionary<string, int>(headers.Length, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Length; i++)
            {
                var headerName = headers[i].Trim();
                headerIndexByName[headerName] = i;
            }

            FeatureIndex = new Dictionary<MaskFeatureEnum, int>();
            var missingHeaders = new List<string>();
            foreach (MaskFeatureEnum feature in Enum.GetValues(typeof(MaskFeatureEnum)).Cast<MaskFeatureEnum>())
            {
                // Features absent from FeatureNameLookup are looked up under their enum name. All
                // names use wavelength 1, so only WV1 geometry columns are matched.
                var featureName = FeatureNameLookup.TryGetValue(feature, out var nameFactory) ? nameFactory(1) : feature.ToString();
                if (headerIndexByName.TryGetValue(featureName, out var idx))
                    FeatureIndex[feature] = idx;
                else
                    missingHeaders.Add(featureName);
            }

            if (missingHeaders.Count > 0)
            {
                // Missing headers are logged, not thrown; the count check in the constructor
                // decides whether rows are read.
                INCELL_Folder.ErrorLog += $"\r\nFeatures missing: {string.Join(", ", missingHeaders)}\r\n";
            }
        }

        public void Add(MaskListEntry Entry)
        {
            _entries.Add(Entry);
            // The key is read once here, so changing an entry's WellLabel or FOV afterwards leaves
            // it in its old bucket.
            if (!WellFieldDict.ContainsKey(Entry.WellField)) { WellFieldDict.Add(Entry.WellField, new List<MaskListEntry>()); }
            WellFieldDict[Entry.WellField].Add(Entry);
        }
        /// <summary>
        /// Builds one entry from a split row using Parent.FeatureIndex rather than this list's own,
        /// then stores it in this list through Add(MaskListEntry).
        /// </summary>
        public void Add(string[] cols, MaskList Parent, string PlateID = "")
        {
            var Entry = new MaskListEntry();

            Entry.Parent = Parent;
            Entry.Cols = cols;

            // Numbers are parsed with the invariant culture, so "1.5" reads as one and a half on
            // any machine locale.
            Entry.Left_pix = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.X_pix]], CultureInfo.InvariantCulture);
            Entry.Top_pix = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.Y_pix]], CultureInfo.InvariantCulture);
            Entry.Width_pix = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.Width_pix]], CultureInfo.InvariantCulture);
            Entry.Height_pix = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.Height_pix]], CultureInfo.InvariantCulture);
            Entry.majorAxisLength_um = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.MajorAxis_um]], CultureInfo.InvariantCulture);
            Entry.minorAxisLength_um = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.MinorAxis_um]], CultureInfo.InvariantCulture);
            Entry.axisAngle_deg = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.AxisAngle_Deg]], CultureInfo.InvariantCulture);
            // Stored one lower than the file value, so "3" becomes 2; this int.Parse uses the
            // current culture.
            Entry.FOV = int.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.FOV]]) - 1;
            Entry.WellLabel = cols[(int)Parent.FeatureIndex[MaskFeatureEnum.WellLabel]];
            Entry.ObjectID = cols[(int)Parent.FeatureIndex[MaskFeatureEnum.ObjectID]];
            Entry.FileName = cols[(int)Parent.FeatureIndex[MaskFeatureEnum.FileName]];
            Entry.PlateID = cols[(int)Parent.FeatureIndex[MaskFeatureEnum.PlateID]];

            // Intensity is read only when an Intensity_Method column exists, and then the
            // Intensity column is required too. The method text is trimmed and uppercased so that
            // CheckStringAgainst_IntensityType can compare it.
            if (Parent.FeatureIndex.ContainsKey(MaskFeatureEnum.Intensity_Method))
            {
                Entry.Intensity = float.Parse(cols[(int)Parent.FeatureIndex[MaskFeatureEnum.Intensity]], CultureInfo.InvariantCulture);
                Entry.Intensity_Method = cols[(int)Parent.FeatureIndex[MaskFeatureEnum.Intensity_Method]].Trim().ToUpper();
            }


            Add(Entry);
            return;
        }
        /// <summary>
        /// Indexing and enumeration follow the insertion order of _entries.
        /// </summary>
        public MaskListEntry this[int index] { get { return this._entries[index]; } }
        public int Count { get { return this._entries.Count; } }

        public IEnumerator<MaskListEntry> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _entries.GetEnumerator();
        }


        internal static List<XDCE_Image> XDCEImages_from_MaskList(XDCE_ImageGroup Plate, string FullPathMaskList)
        {
            // Loads the mask file with the plate's ID and the folder's pixel width; a missing or
            // unreadable file yields an empty list and so an empty result.
            var abridgedMaskList = new MaskList(FullPathMaskList, Plate.PlateID, Plate.ParentFolder.XDCE.PixelWidth_in_um);
            INCELL_Folder.ErrorLog += $"XDCEImages_from_MaskList {abridgedMaskList.Count}";

            var XDCETiles = new List<XDCE_Image>();
            foreach (var wellField in abridgedMaskList.WellFieldDict.Keys)
            {
                // Runs one lookup per distinct well-field key, so a field with many mask entries
                // contributes a single image.
                var tile = Plate.GetImage_FromWellFOV(wellField);
                if (tile != null)
                {
                    XDCETiles.Add(tile);
                }
                else
                {
                    // Keys with no matching image are logged and left out of the result.
                    INCELL_Folder.ErrorLog += "XDCEImages_from_MaskList Key UnMatched" + wellField;
                }

            }

            return XDCETiles;
        }
    }
}
