/*
 * Wraps one image record from a plate manifest. XML fragments or elements are flattened into an
 * upper-case key/value dictionary, and most properties parse a key on first read, cache it behind
 * a marker value, and write back into the dictionary when set. Geometry comes from the parent XDCE
 * object, whose pixel sizes and measured offsets turn stage positions into plate micrometre
 * coordinates; the pixel, fraction and containment helpers build on those coordinates.
 * RefreshRafts uses the parent group's raft calibration to find the rafts inside the image and
 * registers the image under each raft's group. A third constructor and NewBasedOn create synthetic
 * images that copy another image's metadata for a different field, and Export writes tab-separated
 * rows whose column order is held in a static list shared by all instances.
 */
using FIVE.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FIVE.VelveRia
{
    public class XDCE_Image
    {
        /// <summary>
        /// Keys are upper-cased ELEMENT or ELEMENT_ATTRIBUTE names built by AddKvp; the lazy
        /// properties read most values with "as string" or "(string)", so a non-string value makes
        /// their parse throw.
        /// </summary>
        public Dictionary<string, object> KVPs;
        /// <summary>
        /// Key that Parent.SetupFocusDeviation is called to fill; z_AvgAdjacent casts its value
        /// with (double), so any other boxed type throws.
        /// </summary>
        public static string ColName_AdjacentFocusAvg = "ADJACENT_FOCUS";
        /// <summary>
        /// Matches the keys AddKvp builds for the X and Y attributes of a PLATEPOSITION_UM element,
        /// e.g. PLATEPOSITION_UM_X.
        /// </summary>
        private static readonly string platePosBase = "PLATEPOSITION_UM_";
        private static readonly string plposNameX = platePosBase + "X";
        private static readonly string plposNameY = platePosBase + "Y";

        public string RaftCalCode { get; set; }

        public XDCE Parent { get; set; }

        /// <summary>
        /// Filled by RefreshRafts and keyed by raft ID; Clear sets it to null when it is non-empty,
        /// and it stays null until reassigned.
        /// </summary>
        public ConcurrentDictionary<string, xI_RaftInfo> Rafts = new ConcurrentDictionary<string, xI_RaftInfo>();

        /// <summary>
        /// NaN marks an unread coordinate; x and y store -1 when their key is missing, so the
        /// lookup runs only once.
        /// </summary>
        private double _x = double.NaN;
        private double _y = double.NaN;

        public bool IsTimeSeries { get; set; }

        public int TimeSeriesOrder = 1;

        private double _z = double.NaN;
        private double _z_AvgAdj = double.NaN;

        /// <summary>
        /// "-1" marks an unread timestamp; when the key is absent it stays "-1", so every read
        /// repeats the lookup.
        /// </summary>
        private string _timeStampSec = "-1";

        private double _PlateX_um = double.NaN;
        private double _PlateY_um = double.NaN;
        /// <summary>
        /// int.MinValue and -12 are unread markers for wavelength and FOV; a real value equal to
        /// the marker would be parsed again on every read.
        /// </summary>
        private int _wavelength = int.MinValue;
        private int _FOV = -12;
        private string _fullPath;
        /// <summary>
        /// An empty string means unread; if ImageFileNameOnly returns an empty name, the lookup
        /// repeats on the next read.
        /// </summary>
        private string _FileName = "";
        private string _SubFolder;
        /// <summary>
        /// -1 marks unread; the synthetic-image constructor sets row to the FOV and column to 0, so
        /// those images never parse ROW_NUMBER or COLUMN_NUMBER.
        /// </summary>
        private int _RowNumber = -1;
        private int _ColNumber = -1;
        private int _Index;
        /// <summary>
        /// Matches "(FLD " plus its digits, case-sensitively; SimilarName rewrites every match.
        /// </summary>
        private Regex patttern = new Regex(@"\(FLD \d+", RegexOptions.Compiled);

        /// <summary>
        /// Needs Parent to be set; a null Parent throws here and in every Parent-based path or
        /// geometry property.
        /// </summary>
        public string PlateID => Parent.NameString;

        public override string ToString()
        {
            return this.FileName;
        }
        /// <summary>
        /// Static, so one column order serves every image. The first Export call on an empty list
        /// fixes the columns from that image's keys, and Clear on any image discards the list for
        /// all images.
        /// </summary>
        internal static List<string> KVPHeaderOrder = new List<string>();

        public XDCE_Image() { }

        /// <summary>
        /// Collections are nulled only when non-empty; an empty KVPs or Rafts survives as an empty
        /// object. Once KVPs is null, any lazy property that still needs a key throws.
        /// KVPHeaderOrder is cleared whatever loseKVPS says, and Export recreates it.
        /// </summary>
        public void Clear(Boolean loseKVPS = true)
        {
            if (loseKVPS)
            {
                if (KVPs != null && KVPs.Count > 0)
                {
                    KVPs.Clear();
                    KVPs = null;
                }
            }
            if (Rafts != null && Rafts.Count > 0)
            {
                Rafts.Clear();
                Rafts = null;
            }
            if (KVPHeaderOrder != null && KVPHeaderOrder.Count > 0)
            {
                KVPHeaderOrder.Clear();
                KVPHeaderOrder = null;
            }
        }

        /// <summary>
        /// Rebuilds an attribute tag from a flattened key split on '_'. One part gives "&lt;KEY
        /// FAKE=", two give element and attribute, and three or more join the second and third
        /// parts with '_' and drop the rest. Example: "PLATEPOSITION_UM_X" → &lt;PLATEPOSITION
        /// UM_X="v"/&gt; plus CRLF; with EndTag false the tag ends with "&gt; instead.
        /// </summary>
        public static string KVP_TO_XML(string Key, object Value, bool EndTag = true)
        {
            string[] parts = Key.ToString().Split('_');
            string Key2 = "";
            switch (parts.Length)
            {
                case 1:
                    Key2 = parts[0] + " FAKE";
                    break;
                case 2:
                    Key2 = parts[0] + " " + parts[1];
                    break;
                default:
                    Key2 = parts[0] + " " + parts[1] + "_" + parts[2];
                    break;
            }
            return "<" + Key2 + "=\"" + Value.ToString() + (EndTag == true ? "\"/>\r\n" : "\">\r\n");
        }

        /// <summary>
        /// Empty or whitespace input yields an empty dictionary. Text starting with "&lt;?XML"
        /// (case-sensitive) is treated as a fragment: the declaration is cut off and closing tags
        /// are appended so XDocument.Parse accepts it. Any other text must already be well-formed,
        /// or Parse throws.
        /// </summary>
        public static Dictionary<string, object> XML_Extract_KVPs(string XML)
        {
            if (string.IsNullOrWhiteSpace(XML))
            {
                return new Dictionary<string, object>();
            }

            if (XML.StartsWith("<?XML"))
            {
                // The search starts after "<?XM"; if "?>" is not found, the text is kept whole
                // with its declaration.
                int declarationEnd = XML.IndexOf("?>", 4, StringComparison.OrdinalIgnoreCase);
                if (declarationEnd > 0)
                {
                    XML = XML.Substring(declarationEnd + 2).Trim();
                }

                // If the protocol element is already closed, only IMAGESTACK is closed. Otherwise
                // the inner list is closed as FIELDOFFSETS when that tag occurs, else as
                // POINTLIST, followed by the enclosing elements in nesting order.
                if (XML.Contains("</AUTOLEADACQUISITIONPROTOCOL>", StringComparison.OrdinalIgnoreCase))
                {
                    XML += "</IMAGESTACK>";
                }
                else
                {
                    XML += $"</{(XML.Contains("<FIELDOFFSETS", StringComparison.OrdinalIgnoreCase) ? "FIELDOFFSETS" : "POINTLIST")}></ACQUISITIONMODE></PLATEMAP></AUTOLEADACQUISITIONPROTOCOL></IMAGESTACK>";
                }

                // XDocument.Parse rejects unescaped ampersands that appear in some manifest fields.
                if (XML.Contains('&', StringComparison.Ordinal))
                {
                    // Every '&' is dropped, including those that start entity references, so
                    // "&amp;" ends up as the text "amp;".
                    XML = XML.Replace("&", "");
                }
            }

            // Descendants of the document visits every element, root included, in document order;
            // duplicate names receive their suffixes in that order.
            return XML_Extract_KVPs(XDocument.Parse(XML).Descendants());
        }

        /// <summary>
        /// A null element yields an empty dictionary; DescendantsAndSelf includes the element's own
        /// attributes and text.
        /// </summary>
        public static Dictionary<string, object> XML_Extract_KVPs(XElement element)
        {
            if (element == null)
            {
                return new Dictionary<string, object>();
            }

            return XML_Extract_KVPs(element.DescendantsAndSelf());
        }

        /// <summary>
        /// Each element adds ELEMENT_ATTRIBUTE for every attribute and, when its text is non-empty,
        /// an ELEMENT entry. XElement.Value concatenates all descendant text, so a parent element's
        /// entry repeats its children's text.
        /// </summary>
        private static Dictionary<string, object> XML_Extract_KVPs(IEnumerable<XElement> elements)
        {
            var kvps = new Dictionary<string, object>();

            foreach (XElement element in elements)
            {
                string elementPrefix = element.Name.LocalName;

                if (element.HasAttributes)
                {
                    foreach (XAttribute attribute in element.Attributes())
                    {
                        AddKvp(kvps, elementPrefix + "_" + attribute.Name?.ToString(), attribute.Value);
                    }
                }

                if (!string.IsNullOrEmpty(element.Value))
                {
                    AddKvp(kvps, elementPrefix, element.Value);
                }
            }

            return kvps;
        }

        private static void AddKvp(Dictionary<string, object> kvps, string key, object value)
        {
            // Keys are upper-cased invariantly, so names differing only by case collide. A
            // repeated key gets _0, _1 and so on: three IMAGE_X entries become IMAGE_X, IMAGE_X_0
            // and IMAGE_X_1, and the loop skips any suffix already taken.
            string baseKey = key.ToUpperInvariant();
            string uniqueKey = baseKey;
            int duplicateIndex = 0;

            while (kvps.ContainsKey(uniqueKey))
            {
                uniqueKey = baseKey + "_" + duplicateIndex++;
            }

            kvps.Add(uniqueKey, value);
        }

        /// <summary>
        /// Only Parent, index and KVPs are filled here; every other value is parsed from KVPs on
        /// first read.
        /// </summary>
        public XDCE_Image(string XML, int index, XDCE Parent)
        {
            this.Parent = Parent;
            _Index = index;
            if (KVPs == null)
            {
                KVPs = XML_Extract_KVPs(XML);
            }
        }
        public XDCE_Image(XElement element, int index, XDCE Parent)
        {
            this.Parent = Parent;
            _Index = index;
            if (KVPs == null)
            {
                KVPs = XML_Extract_KVPs(element);
            }
        }

        /// <summary>
        /// Builds a synthetic image. Metadata is copied from relatedImage when one is given, the
        /// file name is cut to its last segment, index and FOV are set to FOV_Param, and the image
        /// gets column 0 and row FOV_Param. A given relatedImage must have non-null KVPs.
        /// </summary>
        public XDCE_Image(string filePath, XDCE xDCEParent, string WellLabel, int FOV_Param, Int16 wavelength, RectangleF? newFOVRect_um = null, XDCE_Image relatedImage = null)
        {
            // A new dictionary, so the setters below change this image's keys without touching
            // relatedImage's.
            KVPs = relatedImage == null ? new Dictionary<string, object>() : new Dictionary<string, object>(relatedImage.KVPs);
            Parent = xDCEParent;
            _FileName = ImageFileNameOnly(filePath);
            _Index = FOV_Param;
            FOV = FOV_Param;
            _ColNumber = 0;
            _RowNumber = FOV_Param;
            this.wavelength = wavelength;
            // With no rectangle, the image is placed on a 1000 µm grid by row, e.g. FOV 3 → X
            // 3000, Y 0. These fields are set directly, so unlike the other branch nothing is
            // written to the PLATEPOSITION keys.
            if (newFOVRect_um.HasValue == false)
            {
                _PlateX_um = this._RowNumber * 1000;
                _PlateY_um = 0;
            }
            else
            {
                PlateX_um = newFOVRect_um.Value.X;
                PlateY_um = newFOVRect_um.Value.Y;
            }
            this.WellLabel = WellLabel;
        }

        public double x
        {
            get
            {
                if (double.IsNaN(_x))
                {
                    if (!KVPs.ContainsKey("OFFSETFROMWELLCENTER_X"))
                    {
                        _x = -1;
                    }
                    else
                    {
                        // Parses with the invariant culture first and falls back to the current
                        // culture, which throws if both fail; a missing key caches -1 instead.
                        _x = double.TryParse(KVPs["OFFSETFROMWELLCENTER_X"] as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedX) ? parsedX : double.Parse(KVPs["OFFSETFROMWELLCENTER_X"] as string);
                    }
                }
                return _x;
            }
        }
        public double y
        {
            get
            {
                if (double.IsNaN(_y))
                {
                    if (!KVPs.ContainsKey("OFFSETFROMWELLCENTER_Y"))
                    {
                        _y = -1;
                    }
                    else
                    {
                        _y = double.TryParse(KVPs["OFFSETFROMWELLCENTER_Y"] as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedY) ? parsedY : double.Parse(KVPs["OFFSETFROMWELLCENTER_Y"] as string);
                    }
                }
                return _y;
            }
        }

        public double z
        {
            get
            {
                if (double.IsNaN(_z))
                {
                    // There is no missing-key guard here, unlike x and y, so an absent
                    // FOCUSPOSITION_Z throws KeyNotFoundException.
                    _z = double.TryParse(KVPs["FOCUSPOSITION_Z"] as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedZ) ? parsedZ : double.Parse(KVPs["FOCUSPOSITION_Z"] as string);
                }
                return _z;
            }
        }
        public double z_AvgAdjacent
        {
            get
            {
                if (double.IsNaN(_z_AvgAdj))
                {
                    // If the key is missing, the parent's SetupFocusDeviation runs first; the read
                    // below still throws if the key is still absent.
                    if (!KVPs.ContainsKey(ColName_AdjacentFocusAvg))
                    {
                        Parent.SetupFocusDeviation();
                    }
                    _z_AvgAdj = (double)KVPs[ColName_AdjacentFocusAvg];
                }
                return _z_AvgAdj;
            }
        }
        public string timeStampSec
        {
            get
            {
                // A missing key leaves the "-1" marker; a present value is stored through
                // ToString, so any value type works.
                if (_timeStampSec == "-1")
                {
                    if (KVPs.ContainsKey(INCARTA_Cell_Headers.col_TimeStampSec))
                    {
                        _timeStampSec = KVPs[INCARTA_Cell_Headers.col_TimeStampSec].ToString();
                    }
                }
                return _timeStampSec;
            }
        }


        /// <summary>
        /// Computes both plate coordinates together. If either key is missing, both become -1,
        /// which is not NaN and so stays cached. Otherwise stage X and Y are parsed (invariant
        /// culture first) and passed, with the image size in µm, to the parent's MeasuredOffsets
        /// transforms.
        /// </summary>
        internal void RecalcPlateCoordinates()
        {
            if (!KVPs.ContainsKey(plposNameX) || !KVPs.ContainsKey(plposNameY))
            {
                _PlateX_um = -1;
                _PlateY_um = -1;
                return;
            }
            double StageX = double.TryParse(KVPs[plposNameX] as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedStageX) ? parsedStageX : double.Parse(KVPs[plposNameX] as string);
            double StageY = double.TryParse(KVPs[plposNameY] as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedStageY) ? parsedStageY : double.Parse(KVPs[plposNameY] as string);
            _PlateX_um = Parent.MeasuredOffsets.Transform_x(this.Width_microns, StageX, StageY);
            _PlateY_um = Parent.MeasuredOffsets.Transform_y(this.Height_microns, StageX, StageY);
        }
        public double PlateX_um
        {
            get
            {
                // Reading an axis that is still NaN recalculates both axes from KVPs, which
                // replaces a value set only on the other axis with Transform_x/Transform_y of it;
                // set both axes before reading either.
                if (double.IsNaN(_PlateX_um))
                {
                    RecalcPlateCoordinates();
                }
                return _PlateX_um;
            }
            internal set
            {
                // Stored in KVPs with a current-culture ToString, the format
                // RecalcPlateCoordinates falls back to when invariant parsing fails.
                _PlateX_um = value;
                KVPs[plposNameX] = _PlateX_um.ToString();
            }
        }
        public double PlateY_um
        {
            get
            {
                if (double.IsNaN(_PlateY_um))
                {
                    RecalcPlateCoordinates();
                }
                return _PlateY_um;
            }
            internal set
            {
                _PlateY_um = value;
                KVPs[plposNameY] = _PlateY_um.ToString();
            }
        }
        public PointF PlateXY_um
        {
            get
            {
                return new PointF((float)this.PlateX_um, (float)this.PlateY_um);
            }
        }

        public PointF PlateXY_Center_um
        {
            get
            {
                // Origin plus half the size, e.g. X 100 µm with a width of 1331.2 µm → 765.6.
                return new PointF((float)this.PlateX_um + (float)this.Width_microns / 2f, (float)this.PlateY_um + (float)this.Height_microns / 2f);
            }
        }
        public int wavelength
        {
            get
            {
                if (_wavelength == int.MinValue)
                {
                    // Throws if IDENTIFIER_WAVE_INDEX is missing or is not an integer string.
                    _wavelength = int.Parse((KVPs["IDENTIFIER_WAVE_INDEX"] as string));
                }
                return _wavelength;
            }
            internal set
            {
                _wavelength = value;
                KVPs["IDENTIFIER_WAVE_INDEX"] = _wavelength.ToString();
            }
        }

        public int Width_Pixels { get { return Parent.ImageWidth_in_Pixels; } }
        public int Height_Pixels { get { return Parent.ImageHeight_in_Pixels; } }
        /// <summary>
        /// Pixel count times µm per pixel, read from Parent on each call, e.g. 2048 × 0.65 = 1331.2
        /// µm.
        /// </summary>
        public double Width_microns { get { return Parent.ImageWidth_in_Pixels * this.Parent.PixelWidth_in_um; } }
        public double Height_microns { get { return Parent.ImageHeight_in_Pixels * this.Parent.PixelHeight_in_um; } }
        public int FOV
        {
            get
            {
                if (_FOV == -12)
                {
                    // The field index is used zero-based in this class; FileName_GenImageBaseWV
                    // and WellFieldKey add 1 when building names.
                    _FOV = int.Parse(KVPs["IDENTIFIER_FIELD_INDEX"] as string);
                }
                return this._FOV;
            }
            internal set
            {
                this._FOV = value;
                KVPs["IDENTIFIER_FIELD_INDEX"] = this._FOV.ToString();
            }
        }

        public string FullPath
        {
            get
            {
                // Rebuilt from Parent.FolderPath and RelativePath on every read.
                return Path.Combine(Parent.FolderPath, this.RelativePath);
            }
            set
            {
                this._fullPath = value;
            }
        }

        /// <summary>
        /// Returns the vendor-level folder name from IMAGE_SUBFOLDER.
        /// This may be empty or a path like "16_W".
        /// </summary>
        public string SubFolder
        {
            get
            {
                // Computed once. A vendor plate with an IMAGE_SUBFOLDER value gives its trimmed
                // text; every other case gives "", which is cached because it is not null.
                if (_SubFolder == null)
                {
                    object value;
                    _SubFolder = Parent?.IsVendorPlate == true
                        && KVPs != null
                        && KVPs.TryGetValue("IMAGE_SUBFOLDER", out value)
                        && value != null
                            ? Convert.ToString(value, CultureInfo.InvariantCulture).Trim()
                            : "";
                }
                return _SubFolder;
            }
        }

        /// <summary>
        /// Returns the image path relative to the plate root, including vendor
        /// subfolders when the metadata declares a vendor-organized plate.
        /// </summary>
        public string RelativePath
        {
            get
            {
                // Example: SubFolder "16_W" and FileName "A1.tif" give Path.Combine("16_W",
                // "A1.tif"); a blank SubFolder gives the file name alone.
                return string.IsNullOrWhiteSpace(SubFolder)
                    ? FileName
                    : Path.Combine(SubFolder, FileName);
            }
        }

        public string FileName
        {
            get
            {
                if (_FileName == "")
                {
                    // Throws if IMAGE_FILENAME is missing; the (string) cast throws for any other
                    // value type.
                    _FileName = ImageFileNameOnly((string)KVPs["IMAGE_FILENAME"]);
                }
                return _FileName;
            }
            set
            {
                string fileName = value;
                _FileName = ImageFileNameOnly(fileName);
            }
        }
        /// <summary>
        /// Null or whitespace input is returned unchanged. Otherwise surrounding whitespace and
        /// double quotes are trimmed, and the text after the last '\' or '/' is returned, so
        /// Windows paths split the same way on any OS: ' "D:\run/img1.tif" ' → "img1.tif". A
        /// trailing separator falls through to Path.GetFileName.
        /// </summary>
        public static string ImageFileNameOnly(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            string normalizedPath = path.Trim().Trim('"');
            int separatorIndex = normalizedPath.LastIndexOfAny(new[] { '\\', '/' });
            return separatorIndex >= 0 && separatorIndex < normalizedPath.Length - 1
                ? normalizedPath.Substring(separatorIndex + 1)
                : Path.GetFileName(normalizedPath);
        }

        public string FileName_GenImageBase
        {
            get
            {
                return FileName_GenImageBaseWV(this.wavelength);
            }
        }
        /// <summary>
        /// Built from well position, one-based field and a wavelength: row 1, column 2, FOV 0,
        /// wvUse 3 → "B-3(F1 Z0 T0 W3)".
        /// </summary>
        public string FileName_GenImageBaseWV(int wvUse)
        {
            return Well_Row + "-" + Well_Column.ToString() + "(F" + (this.FOV + 1).ToString() + " Z0 T0 W" + wvUse.ToString() + ")";
        }
        public int Index
        {
            get
            {
                return this._Index;
            }
        }
        public int RowNumber
        {
            get
            {
                if (this._RowNumber == -1)
                {
                    // ROW_NUMBER is read as one-based and stored zero-based; COLUMN_NUMBER below
                    // is handled the same way.
                    _RowNumber = (int.Parse(KVPs["ROW_NUMBER"] as string) - 1);
                }
                return _RowNumber;

            }
        }
        public int ColNumber
        {
            get
            {
                if (this._ColNumber == -1)
                {
                    _ColNumber = (int.Parse(KVPs["COLUMN_NUMBER"] as string) - 1);
                }
                return this._ColNumber;
            }
        }

        public string Well_Row
        {
            get
            {
                // 65 is 'A', so row 0 → "A" and row 7 → "H"; rows past 25 give non-letter
                // characters.
                return ((char)(RowNumber + 65)).ToString();
            }
        }

        public int Well_Column
        {
            get
            {
                return 1 + ColNumber;
            }
        }

        private const string Wellsz = "WELL_LABEL";
        public string WellLabel
        {
            get
            {
                // A missing label returns "X - 0" without storing it.
                if (!KVPs.ContainsKey(Wellsz))
                {
                    return "X - 0";
                }
                return KVPs[Wellsz].ToString();
            }
            set
            {
                if (!KVPs.ContainsKey(Wellsz))
                {
                    KVPs.Add(Wellsz, value);
                }
                else
                {
                    KVPs[Wellsz] = value;
                }
            }
        }

        public static string WellFieldKey(string WellLabel, int FOV)
        {
            // Appends the one-based field: ("B - 3", 0) → "B - 3.1".
            return WellLabel + "." + (FOV + 1).ToString();
        }

        public static string WellFieldKey(string WellLabel, string FOV)
        {
            // Takes a one-based field string and converts it back, so "1" gives the same key as
            // FOV 0; non-numeric text throws.
            return WellFieldKey(WellLabel, int.Parse(FOV) - 1);
        }

        public string WellField { get { return WellFieldKey(WellLabel, FOV); } }

        public PointF CenterPixel
        {
            get
            {
                // Integer division happens before the float conversion, so an odd width of 2047
                // gives 1023, not 1023.5.
                return new PointF((float)(Width_Pixels / 2), (float)(Height_Pixels / 2));
            }
        }

        public string MaskFileName
        {
            get
            {
                // The extension is replaced and the name upper-cased: "a1_w2.tif" → "A1_W2.TIF",
                // resolved against Parent.MaskFolder.
                return Path.GetFileNameWithoutExtension(FileName).ToUpper()
                    + ".TIF";
            }
        }
        public string MaskFullPath
        {
            get
            {
                return Path.Combine(Parent.MaskFolder,
                    MaskFileName);
            }
        }

        public string MaskShiftedName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(FileName).ToUpper()
                     + "_SHIFT.TIF";
            }
        }

        public string MaskShiftedFullPath
        {
            get
            {
                return Path.Combine(Parent.MaskFolder,
                    MaskShiftedName);
            }
        }

        public bool HasMask
        {
            get
            {
                // Checks the file system on every read; the result is not cached.
                return new FileInfo(MaskFullPath).Exists;
            }
        }

        /// <summary>
        /// Emits one tab-separated line, either header or values, with a tab after every field
        /// including the last. Later images write values in the shared column order, leave blanks
        /// for keys they lack, and drop keys not in the list. Parent.Wells must contain WellLabel,
        /// or the indexer throws.
        /// </summary>
        public string Export(bool ExportHeader)
        {
            char Split = '\t';
            StringBuilder XD = new StringBuilder();

            XD.Append((ExportHeader == true ? "PlateID" : PlateID) + Split);

            if (KVPHeaderOrder == null)
            {
                KVPHeaderOrder = new List<string>();
            }
            var needToSetHeader = KVPHeaderOrder.Count == 0;
            if (needToSetHeader)
            {
                foreach (var kv in KVPs)
                {
                    KVPHeaderOrder.Add(kv.Key);
                }
            }
            foreach (var k in KVPHeaderOrder)
            {
                var SVAL = KVPs.ContainsKey(k) ? KVPs[k].ToString() : "";
                XD.Append((ExportHeader == true ? k : SVAL) + Split);
            }
            var xWell = Parent.Wells[WellLabel];
            XD.Append((ExportHeader == true ? "RaftCal" : xWell.HasRaftCalibration.ToString()) + Split);
            XD.Append((ExportHeader == true ? "ImageCheck" : xWell.HasImageCheck.ToString()) + Split);
            return XD.ToString();
        }

        /// <summary>
        /// Edges are inclusive on both axes.
        /// </summary>
        internal bool ContainsPlateCoordinate(double plateX, double plateY)
        {
            if (plateX >= PlateX_um && plateX <= (PlateX_um + Width_microns))
            {
                if (plateY >= PlateY_um && plateY <= (PlateY_um + Height_microns))
                {
                    return true;
                }
            }
            return false;
        }

        public PointF PlateCoordinates_um_InCenterOfRectangle(RectangleF FractionalRectangleOfThisImageInPixelCoordinates)
        {
            // The unit multiplier means pixel offsets are scaled only by the parent's pixel size.
            var mp = new SizeF(1, 1);
            return PlateCoordinates_um_InCenterOfRectangle(FractionalRectangleOfThisImageInPixelCoordinates, mp);
        }

        public PointF PlateCoordinates_um_InCenterOfRectangle(RectangleF FractionalRectangleOfThisImageInPixelCoordinates, SizeF umPerPixelMultiplier)
        {
            // Takes the rectangle's centre in pixels, scales it to µm and offsets it by the image
            // origin: X 100 and width 20 → 110 px; at 0.5 µm/px with multiplier 1 → PlateX_um +
            // 55.
            var RF = FractionalRectangleOfThisImageInPixelCoordinates;
            // get x,y of the raft center
            var dxy = new PointF(RF.X + (RF.Width / 2), RF.Y + (RF.Height / 2));

            //convert pixel to um
            return new PointF((float)(PlateX_um + this.Parent.PixelWidth_in_um * dxy.X / umPerPixelMultiplier.Width), (float)(PlateY_um + this.Parent.PixelWidth_in_um * dxy.Y / umPerPixelMultiplier.Height));
        }

        public PointF Fraction_FromPlateCoordinates(PointF PlateCors)
        {
            // The inverse of PlateCoordinates_FromFraction, without its truncation to whole
            // pixels.
            var px = Pixel_FromPlateCoordinates(PlateCors);
            return new PointF(px.X / Parent.ImageWidth_in_Pixels, px.Y / Parent.ImageHeight_in_Pixels);
        }

        public void PlateCoordinates_FromFraction(double x, double y, out double fullX, out double fullY)
        {
            fullX = 0d; fullY = 0d;
            // Fractions are truncated to whole pixels: 0.5 of 2048 → 1024, 0.9999 of 2048 → 2047.
            PlateCoordinates_FromPixel((int)(x * this.Parent.ImageWidth_in_Pixels), (int)(y * this.Parent.ImageHeight_in_Pixels), out fullX, out fullY);
        }
        public void PlateCoordinates_FromPixel(int x, int y, out double fullX, out double fullY)
        {
            fullX = PlateX_um + this.Parent.PixelWidth_in_um * x;
            fullY = PlateY_um + this.Parent.PixelHeight_in_um * y;
        }

        public PointF Pixel_FromPlateCoordinates(PointF PlateCors)
        {
            // Offset from the image origin divided by pixel size; points outside the image give
            // values outside 0..size and are not clamped.
            float PixX = (float)((PlateCors.X - PlateX_um) / this.Parent.PixelWidth_in_um);
            float PixY = (float)((PlateCors.Y - PlateY_um) / this.Parent.PixelHeight_in_um);
            return new PointF(PixX, PixY);
        }

        /// <summary>
        /// Sets centers[i] = origin + i × step, four per pass. Length &amp; ~3 rounds down to a
        /// multiple of four, so length 10 runs 8 entries unrolled and 2 in the tail. Example:
        /// origin 100, step 50 → 100, 150, 200.
        /// </summary>
        private static void FillRaftCenters(float[] centers, float origin, float step)
        {
            int i = 0;
            int vectorisedLength = centers.Length & ~3;

            for (; i < vectorisedLength; i += 4)
            {
                centers[i] = MathF.FusedMultiplyAdd(i, step, origin);
                centers[i + 1] = MathF.FusedMultiplyAdd(i + 1, step, origin);
                centers[i + 2] = MathF.FusedMultiplyAdd(i + 2, step, origin);
                centers[i + 3] = MathF.FusedMultiplyAdd(i + 3, step, origin);
            }

            for (; i < centers.Length; i++)
            {
                centers[i] = MathF.FusedMultiplyAdd(i, step, origin);
            }
        }

        /// <summary>
        /// Has two paths. Without raft calibration, the image is registered under the groups of
        /// rafts already in Rafts. With calibration, rafts are sampled at three image corners,
        /// centres are spaced evenly between them and each centre is looked up. Every distinct raft
        /// found is registered in ParentRaftsInternal when it is given, and added to Rafts if new.
        /// </summary>
        public void RefreshRafts(XDCE_ImageGroup xParent, Dictionary<string, XDCE_ImageGroup> ParentRaftsInternal)
        {
            if (xParent.HasRaftCalibration == false)
            {
                //not vital for maskless raft calc; callers without a raft dictionary have nothing to register
                if (ParentRaftsInternal == null) return;
                // Groups are created on demand, copying path and parent folder from xParent, with
                // level "Rafts" and the raft ID as name.
                foreach (var ra in Rafts.Values)
                {
                    if (!ParentRaftsInternal.ContainsKey(ra.RaftID))
                    {
                        var rx = new XDCE_ImageGroup();
                        rx.FilePath = xParent.FilePath;
                        rx.Level = "Rafts";
                        rx.NameAtLevel = ra.RaftID;
                        rx.ParentFolder = xParent.ParentFolder;
                        ParentRaftsInternal.Add(ra.RaftID, rx);
                    }
                    ParentRaftsInternal[ra.RaftID].Add(this, true);
                }
                return;
            }

            FOVtoRaftID.ReturnRaft sw, nw, se;

            (FOVtoRaftID.ReturnRaft SW, int minRow, int minCol) aak(double fracXa, double fracYa)
            {
                // Maps an image fraction, (0,0), (0,1) or (1,0), to plate coordinates and then to
                // the raft under that point, returning its row and column indices.
                PlateCoordinates_FromFraction(fracXa, fracYa, out double jkl1_p2x, out double jkl1_p2y);
                var xt = xParent.CalibrationRaftSettings.FindRaftID_RR(jkl1_p2x, jkl1_p2y);
                return (xt, xt.RaftRowIdx, xt.RaftColIdx);
            }

            var (SW, minRow, minCol) = aak(0, 0);
            sw = SW;
            int minRowF = minRow;
            int minColF = minCol;
            var (NW, _, colMaxN) = aak(0, 1);
            nw = NW;
            int colMax = colMaxN;
            var (SE, rowMaxS, _) = aak(1, 0);
            se = SE;
            int rowMax = rowMaxS;
            // The span of column indices between the (0,0) and (0,1) rafts sizes the first array,
            // and the span of row indices between (0,0) and (1,0) the second: indices 3 and 6 → 4
            // centres.
            var nRows = Math.Abs(colMax - minColF) + 1; // should be rows
            var nCols = Math.Abs(rowMax - minRowF) + 1; // should be cols

            var pp1 = sw.RaftCenterFull;
            var pp2 = nw.RaftCenterFull;
            var pp3 = se.RaftCenterFull;

            //leftmost raft center nrows x, ncols y,center x ncols
            var stepY = nRows <= 1 ? 0f : (pp2.Y - pp1.Y) / (nRows - 1);
            // top raft center nrows x, ncols y, center y nrows
            var stepX = nCols <= 1 ? 0f : (pp3.X - pp1.X) / (nCols - 1);

            // XCorners holds Y positions starting at pp1.Y, and YCorners holds X positions
            // starting at pp1.X. A count of 1 gives step 0, avoiding division by zero; 4 centres
            // between Y 100 and Y 400 give step 100.
            var XCorners = new float[nRows];
            var YCorners = new float[nCols];

            // iteration is 0 to max by columns since the grid is loaded in row moves
            FillRaftCenters(XCorners, pp1.Y, stepY);
            FillRaftCenters(YCorners, pp1.X, stepX);
            RaftCalCode = xParent.CalibrationRaftSettings.CalCode;
            // Keyed by raft ID, so centres resolving to the same raft collapse, and the last one
            // visited wins.
            var tempRaftDict = new Dictionary<string, Tuple<FOVtoRaftID.ReturnRaft, double, double, PointF>>();
            foreach (var rx in YCorners)//columns
            {
                foreach (var ry in XCorners)//rows
                {
                    // FindRaftID_RR takes x then y; rx is an X position and ry a Y position.
                    var rr = xParent.CalibrationRaftSettings.FindRaftID_RR(rx, ry);
                    var rf = Fraction_FromPlateCoordinates(new PointF(rx, ry));
                    if (tempRaftDict.ContainsKey(rr.RaftID))
                    {
                        tempRaftDict[rr.RaftID] = new Tuple<FOVtoRaftID.ReturnRaft, double, double, PointF>(rr, rx, ry, rf);
                    }
                    else
                    {
                        tempRaftDict.Add(rr.RaftID, new Tuple<FOVtoRaftID.ReturnRaft, double, double, PointF>(rr, rx, ry, rf));
                    }
                }
            }
            //the rafts dictionary holds the rafts for each xImageGroup found in a field of view, so it will
            //include rafts that are not expected based on the grid, because of the image dimensions
            foreach (var ax in tempRaftDict.Values)
            {
                // A null dictionary skips group registration, but Rafts is still filled.
                if (ParentRaftsInternal != null)
                {
                    if (!ParentRaftsInternal.ContainsKey(ax.Item1.RaftID))
                    {
                        var rx = new XDCE_ImageGroup();
                        rx.FilePath = xParent.FilePath;
                        rx.Level = "Rafts";
                        rx.NameAtLevel = ax.Item1.RaftID;
                        rx.ParentFolder = xParent.ParentFolder;
                        ParentRaftsInternal.Add(ax.Item1.RaftID, rx);
                    }
                    ParentRaftsInternal[ax.Item1.RaftID].Add(this, true);
                }
                xI_RaftInfo xinfo = new xI_RaftInfo(ax.Item1, ax.Item2, ax.Item3, ax.Item4);
                // An existing entry for the raft is kept; info is added only for IDs not yet
                // present.
                if (!Rafts.ContainsKey(xinfo.RaftID))
                {
                    this.Rafts.TryAdd(xinfo.RaftID, xinfo);
                }
            }
        }

        /// <summary>
        /// Creates an image for another field. SimilarName swaps the field number in the related
        /// file name, and a "timepoint0" folder under the group path is preferred when it exists.
        /// The constructor keeps only the file-name part of searchPath and copies the related
        /// image's metadata and wavelength; the result is added to NewParent.
        /// </summary>
        public static XDCE_Image NewBasedOn(XDCE_ImageGroup NewParent, XDCE_Image RelatedImage, int FOV, RectangleF newFOVRect_um)
        {
            string newFileName = RelatedImage.SimilarName(FOV);

            string searchPath = Path.Combine(NewParent.FilePath, newFileName);
            if (!searchPath.Contains("timepoint0"))
            {
                var timeZero = Path.Combine(Path.GetDirectoryName(searchPath), "timepoint0");
                if (Directory.Exists(timeZero))
                {
                    searchPath = Path.Combine(timeZero, newFileName);
                }
            }
            var tempName = new XDCE_Image(searchPath,
                NewParent.ParentFolder.XDCE, NewParent.NameAtLevel, FOV, (Int16)RelatedImage.wavelength, newFOVRect_um, RelatedImage);
            NewParent.Add(tempName, false);
            return tempName;
        }

        /// <summary>
        /// Replaces every "(FLD n" with the one-based field padded to three digits: "W1(FLD 7
        /// Z0).tif" with newFOV 11 → "W1(FLD 012 Z0).tif". A name without a match comes back
        /// unchanged.
        /// </summary>
        public string SimilarName(int newFOV)
        {
            var fldToRepl = "(FLD " + (newFOV + 1).ToString("000");
            return patttern.Replace(FileName, fldToRepl);
        }
    }
}
