using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
namespace FIVE.VelveRia
{
    /// <summary>
    /// Holds the per-wavelength display settings and clipping options, converts between 1-based
    /// wavelength lists such as "1,3...5" and 64-bit masks, and reads and writes itself as XML.
    /// </summary>
    public class wvDisplayParams
    {
        private List<wvDisplayParam> _List;
        /// <summary>
        /// Matches the 64 bits of the ulong masks below: listed wavelength n (1 to 64) uses bit
        /// n-1, so wvIdx 0 is shown to the user as "1".
        /// </summary>
        private const int MaxListedWavelength = 64;

        /// <summary>
        /// Builds a one-line summary: calc type, clipping flag, the two expansions, then every
        /// active entry joined with "|", and the clip settings only when ClipConfig is not null.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(ColorCalcTypeStr);
            sb.Append(" ");
            sb.Append(UseClipping);
            sb.Append(" ");
            sb.Append(ClippingExpand_positive);
            sb.Append(",");
            sb.Append(ClippingExpand_negative);
            sb.Append(" ");
            string szList = string.Join("|", Actives.Select(x => x.ToString()));

            sb.Append(szList);
            if (ClipConfig != null)
            {
                sb.Append(" clip:");
                sb.Append(ClipConfig.Enabled);
                sb.Append(',');
                sb.Append(ClipConfig.PositiveClip_WavelengthIndex);
                sb.Append(',');
                // G9 with the invariant culture keeps the threshold's decimal point and digits the
                // same on any machine locale.
                sb.Append(ClipConfig.PositiveClip_Threshold.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(ClipConfig.PositiveClip_Expansion);
                sb.Append(',');
                sb.Append(ClipConfig.NegativeClip_WavelengthIndex);
                sb.Append(',');
                sb.Append(ClipConfig.NegativeClip_Threshold.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(ClipConfig.NegativeClip_Expansion);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_Enabled);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_WavelengthIndex);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_Threshold);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_Direction);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_Expansion);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_ModelPath);
                sb.Append(',');
                sb.Append(ClipConfig.OnnxClip_MetaPath);
            }
            return sb.ToString();
        }
        public List<wvDisplayParam> List {
			get {
				return _List;
			}
			set {
				_List = value;
			}
		}
		/// <summary>
		/// Each read filters _List into a new list, so adding to or removing from the result leaves
		/// _List unchanged.
		/// </summary>
		public List<wvDisplayParam> Actives {
			get {
				return _List.Where(x => x.Active).ToList();
			}
		}
		/// <summary>
		/// Same pattern as Actives, keeping only entries with ObjectAnalysis set.
		/// </summary>
		public List<wvDisplayParam> Tracings {
			get {
				return _List.Where(x => x.ObjectAnalysis).ToList();
			}
		}
		public string ColorCalcTypeStr { get; set; }
        
        public bool UseClipping { get; set; }

        public int ClippingExpand_positive { get; set; }
        public int ClippingExpand_negative { get; set; }
        public bool UseSquareMode { get; set; } = false;
        public ClippingConfig ClipConfig { get; set; } = new ClippingConfig();

        public int Count
        {
            get { return _List.Count; }
        }

        public wvDisplayParam this[int index]
        {
            get
            {
                return _List[index];
            }
        }

        public wvDisplayParams()
        {
            _List = new List<wvDisplayParam>();
        }

        /// <summary>
        /// A public GetEnumerator lets foreach run over the entries even though the class
        /// implements no collection interface.
        /// </summary>
        public IEnumerator<wvDisplayParam> GetEnumerator()
        {
            return _List.GetEnumerator();
        }

        public void Add(wvDisplayParam wvDisplayParam)
        {
            _List.Add(wvDisplayParam);
        }

        /// <summary>
        /// Returns true with mask 0 and an empty normalized text for null or blank input, and mask
        /// ulong.MaxValue for "All" in any case. Tokens are split on commas, semicolons, spaces and
        /// tabs, and each sets the bits of its range. For example "1,3-5" sets bits 0, 2, 3 and 4
        /// and gives normalized "1,3...5". The first bad token resets mask to 0, fills error and
        /// returns false.
        /// </summary>
        public static bool TryParseWavelengthList(string value, out ulong mask, out string normalized, out string error)
        {
            mask = 0;
            normalized = "";
            error = "";
            string raw = value?.Trim() ?? "";
            if (raw.Length == 0) return true;
            if (raw.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                mask = ulong.MaxValue;
                normalized = "All";
                return true;
            }

            foreach (string token in raw.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!TryParseWavelengthRange(token, out int first, out int last))
                {
                    mask = 0;
                    error = $"'{token}' is not a wavelength from 1 to {MaxListedWavelength}. Enter wavelengths such as 1, 1,3,4 or 1...5.";
                    return false;
                }
                for (int n = first; n <= last; n++) mask |= 1UL << (n - 1);
            }
            normalized = FormatWavelengthList(mask);
            return true;
        }

        /// <summary>
        /// Accepts "n", "a-b", "a..b" or "a...b". ".." is looked for before '-', and TrimStart
        /// removes a third dot, so for "1...5" the text after ".." is ".5" and becomes "5".
        /// </summary>
        private static bool TryParseWavelengthRange(string token, out int first, out int last)
        {
            first = last = 0;
            int rangeAt = token.IndexOf("..", StringComparison.Ordinal);
            int rangeLength = 2;
            if (rangeAt < 0)
            {
                rangeAt = token.IndexOf('-');
                rangeLength = 1;
            }
            string firstText = token;
            string lastText = token;
            if (rangeAt >= 0)
            {
                firstText = token.Substring(0, rangeAt);
                lastText = token.Substring(rangeAt + rangeLength).TrimStart('.');
            }
            // NumberStyles.None rejects signs, spaces and decimal points. The range must also lie
            // within 1 to 64 with last not below first, so "5-3", "0" and "65" all fail.
            return int.TryParse(firstText, NumberStyles.None, CultureInfo.InvariantCulture, out first) &&
                   int.TryParse(lastText, NumberStyles.None, CultureInfo.InvariantCulture, out last) &&
                   first >= 1 && last >= first && last <= MaxListedWavelength;
        }

        /// <summary>
        /// Walks the mask from bit 0. Each run of set bits is written as "a...b" when it covers
        /// three or more wavelengths, as "a,b" for two and as "a" for one. For example 0x1D gives
        /// "1,3...5". A full mask gives "All", so parsing "1...64" normalizes to "All".
        /// </summary>
        public static string FormatWavelengthList(ulong mask)
        {
            if (mask == ulong.MaxValue) return "All";
            var sb = new StringBuilder();
            for (int i = 0; i < MaxListedWavelength; ++i)
            {
                if ((mask & (1UL << i)) == 0) continue;
                int j = i;
                while (j + 1 < MaxListedWavelength && (mask & (1UL << (j + 1))) != 0) ++j;
                if (sb.Length > 0) sb.Append(',');
                sb.Append((i + 1).ToString(CultureInfo.InvariantCulture));
                if (j - i >= 2) sb.Append("...").Append((j + 1).ToString(CultureInfo.InvariantCulture));
                else if (j > i) sb.Append(',').Append((j + 1).ToString(CultureInfo.InvariantCulture));
                // Moves i to the end of the run; the loop's ++i then continues after it.
                i = j;
            }
            return sb.ToString();
        }

        public string InvertedWavelengthsText()
        {
            ulong mask = 0;
            // Skips null entries and wvIdx outside 0 to 63. wvIdx is already 0-based, so it is
            // used as the bit index without subtracting 1.
            foreach (var w in _List) if (w?.Invert == true && w.wvIdx >= 0 && w.wvIdx < MaxListedWavelength) mask |= 1UL << w.wvIdx;
            return FormatWavelengthList(mask);
        }

        public void ApplyInvertMask(ulong mask)
        {
            // Sets Invert on every non-null entry, clearing it where the mask bit is off or wvIdx
            // is out of range. A mask from TryParseWavelengthList lines up because wavelength n is
            // bit n-1, which is wvIdx n-1.
            foreach (var w in _List) if (w != null) w.Invert = w.wvIdx >= 0 && w.wvIdx < MaxListedWavelength && (mask & (1UL << w.wvIdx)) != 0;
        }
        /// <summary>
        /// The settings file sits in the user's temp folder. The field is static and writable, so
        /// reassigning it changes where the parameterless Load and Save go.
        /// </summary>
        public static string DefaultPath = Path.Combine(Path.GetTempPath(), "FIVToolsCal_settings.xml");

        public static wvDisplayParams Load()
        {
            return Load(DefaultPath);
        }

        /// <summary>
        /// A missing file, any read or XML error, or a null result all fall through to the five
        /// default entries (wvIdx 0 to 4, only the first active).
        /// </summary>
        public static wvDisplayParams Load(string Path)
        {
            if (File.Exists(Path))
            {
                try
                {
                    using (FileStream file = File.OpenRead(Path))
                    {
                        var xml = new XmlSerializer(typeof(wvDisplayParams));
                        wvDisplayParams param = (wvDisplayParams)xml.Deserialize(file);
                        if (param != null)
                        {
                            // ファイルを読んだとき、0件だった場合、設定ファイルが壊れているので、
                            // 暫定設定を戻して、エラーリカバリーする
                            if (param.Count == 0)
                            {
                                param.Add(new wvDisplayParam() { Active = true, Brightness = 2, Color = "FFFFFF", wvIdx = 0, ObjectAnalysis = false, Threshold = 128 });
                            }
                            return param;
                        }
                    }
                }catch { }
            }
            wvDisplayParams p = new wvDisplayParams();
            p.Add(new wvDisplayParam() { Active = true, Brightness = 2, Color= "FFFFFF", wvIdx = 0, ObjectAnalysis = false, Threshold = 128 });
            p.Add(new wvDisplayParam() { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 1, ObjectAnalysis = false, Threshold = 128 });
            p.Add(new wvDisplayParam() { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 2, ObjectAnalysis = false, Threshold = 128 });
            p.Add(new wvDisplayParam() { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 3, ObjectAnalysis = false, Threshold = 128 });
            p.Add(new wvDisplayParam() { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 4, ObjectAnalysis = false, Threshold = 128 });
            return p;
        }

        public void Save()
        {
            Save(DefaultPath);
        }

        /// <summary>
        /// StreamWriter replaces any existing file. Unlike Load, exceptions here are not caught and
        /// reach the caller. GetType() makes the serializer use the object's runtime type.
        /// </summary>
        public void Save(string Path)
        {
            using (StreamWriter wr = new StreamWriter(Path))
            {
                var xml = new XmlSerializer(GetType());
                xml.Serialize(wr, this);
                wr.Flush();
            }
        }
    }
}
