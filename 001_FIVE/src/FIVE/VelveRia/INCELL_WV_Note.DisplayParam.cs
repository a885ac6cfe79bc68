/*
 * Holds one wavelength's display settings: its index, brightness, hex marker color and a compact
 * threshold text that also encodes an upper bound and background-subtraction options.
 * ThresholdBgParser turns that text into numbers and Format writes numbers back. The Threshold,
 * MaxThreshold, BGCorrect_Use, BGRadius and BGMin_Above properties parse Threshold_Raw lazily on
 * first access, and each setter rewrites Threshold_Raw through RebuildRaw. ClippingConfig is a
 * separate settings bag that detects edits by comparing a hash of its values with the hash taken
 * at the previous check.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FIVE.VelveRia
{
    /// <summary>
    /// Threshold_Raw is the only threshold state that JSON serializes; the typed threshold
    /// properties are marked JsonIgnore and XmlIgnore and are derived from it.
    /// </summary>
    public class wvDisplayParam
    {
        private string _Color;

        /// <summary>
        /// The c_R, c_G and c_B channels are filled in 0..1 by the Color setter and are not
        /// serialized, so after loading they come from Color alone.
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public double c_R = 0;
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public double c_G = 0;
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public double c_B = 0;

        /// <summary>
        /// The backing fields for the threshold properties are valid only once _parsed is true;
        /// read them through the properties so EnsureParsed runs first.
        /// </summary>
        private float _threshold;
        private float _bgRadius;
        private float _bg_MinAbove;
        private bool _bgCorrectUse;
        private int _maxThreshold;

        /// <summary>
        /// Delimiter used between fields of a wvDisplayParam
        /// </summary>
        public static char delim = ' ';

        /// <summary>
        /// Regular expression that will match all non-hex characters
        /// </summary>
        public static Regex regexString = new Regex("[^A-F0-9]", RegexOptions.Compiled);

        // Returns the index, brightness and color separated by delim
        public override string ToString()
        {
            // The result is index, brightness text and color separated by spaces, for example "2
            // 1/5 FF20FF".
            return wvIdx_Txt + delim + Brightness_Txt + delim + Color;
        }

        // Threshold field: accepts either a JSON string ("-0.722") or an unquoted
        // integer JSON number. Any other token type throws JsonException with
        // a clear message instead of the generic numeric-conversion error.
        [JsonPropertyName("Threshold")]
        [JsonConverter(typeof(ThresholdJsonConverter))]
        public string Threshold_Raw { get; set; }

        /// <summary>
        /// Converts json (string or integer number) to a plain .NET string.
        /// </summary>
        public class ThresholdJsonConverter : JsonConverter<string>
        {
            /// <summary>
            /// A JSON string is returned as it is, so text such as "90..500/4" or "-0.722" reaches
            /// ParsePrecise unchanged.
            /// </summary>
            public override string Read(
                ref Utf8JsonReader reader,
                Type typeToConvert,
                JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.String: return reader.GetString();
                    // An integer such as 90 becomes the string "90"; GetInt32 rejects numbers that
                    // do not fit an Int32, such as 0.5.
                    case JsonTokenType.Number: return reader.GetInt32().ToString();
                    default:
                        throw new JsonException(
                            $"Unexpected token {reader.TokenType} for Threshold. Expected string or number.");
                }
            }

            public override void Write(
                Utf8JsonWriter writer,
                string value,
                JsonSerializerOptions options)
            {
                writer.WriteStringValue(value);
            }
        }

        public float Brightness { get; set; }

        public float Brightness_Low { get; set; }

        /// <summary>
        /// The getter writes "primary/low" only when Brightness_Low is above zero. For example,
        /// Brightness 1 and Brightness_Low 5 give "1/5".
        /// </summary>
        public string Brightness_Txt
        {
            get
            {
                string txt = Brightness.ToString();
                if (Brightness_Low > 0f) txt = txt + "/" + Brightness_Low.ToString();
                return txt;
            }
            set
            {
                float val;
                string primaryBrightness = value.Replace(",", "/");
                // for 10X files (at least - may apply elsewhere)
                // comes as 1,1/5 (also comes as 1/15, or 1,2/0)
                if (value.Contains("/"))
                {
                    // Text before the first '/' is the primary value and text after it is the low
                    // value, so "1/15" gives Brightness 1 and Brightness_Low 15. Text after a
                    // second '/' is ignored. Without a '/', Brightness_Low keeps its previous
                    // value.
                    string[] split = value.Split('/');
                    primaryBrightness = split[0];
                    if (float.TryParse(split[1].Trim(), out val))
                        Brightness_Low = val;
                    else
                        Brightness_Low = 0f;
                }

                // A primary value that does not parse falls back to 1, and a low value that does
                // not parse falls back to 0.
                if (float.TryParse(primaryBrightness.Trim(), out val))
                    Brightness = val;
                else
                    Brightness = 1f;
            }
        }

        public short wvIdx { get; set; }

        public string wvIdx_Txt
        {
            get { return wvIdx.ToString(); }
            set
            {
                short idx;
                // Text that is non-numeric or outside the short range sets the index to 0.
                if (short.TryParse(value, out idx))
                    wvIdx = idx;
                else
                    wvIdx = 0;
            }
        }

        /// <summary>
        /// Wavelength Marker as hex string, e.g. "FF20FF"
        /// When read from XML, also generates the float R,G,B triad for quick conversion to Color type.
        /// </summary>
        public string Color
        {
            get => _Color;
            set
            {
                // Null and empty both become "FFFFF". FromString pads this to "FFFFF0", which
                // gives c_R = 1, c_G = 1 and c_B = 0.
                if (value == null) _Color = "FFFFF";
                else if (value == "") _Color = "FFFFF";
                else _Color = value;
                // The cached channels are refreshed on every set, including when the XML
                // serializer assigns Color.
                FromString(_Color, out c_R, out c_G, out c_B);
            }
        }

        /// <summary>
        /// Convert HexColor string to floating point RGB colors, 0 to 1
        /// </summary>
        public static void FromString(string HexColor, out double cR, out double cG, out double cB)
        {
            // After upper-casing, every non-hex character is removed and the result is padded with
            // '0' to six characters. Only the first six are read. For example, "#ff20ff" becomes
            // "FF20FF", giving R = 1, G = 32/255 ≈ 0.125 and B = 1. Whitespace-only text becomes
            // "000000".
            if (HexColor == null) HexColor = "FFFFF";
            HexColor = HexColor.Trim().ToUpper();
            HexColor = regexString.Replace(HexColor, ""); //remove non-hex characters
            while (HexColor.Length < 6) HexColor += "0"; //make it a full color
            cR = Convert.ToUInt16(HexColor.Substring(0, 2), 16) / 255.0;
            cG = Convert.ToUInt16(HexColor.Substring(2, 2), 16) / 255.0;
            cB = Convert.ToUInt16(HexColor.Substring(4, 2), 16) / 255.0;
        }

        /// <summary>
        /// Convert a hex string to a Scalar color
        /// </summary>
        /// <param name="HexColor"></param>
        /// <returns></returns>
        public static FIVE.Geometry.Scalar FromStringToColor(string HexColor)
        {
            double R, G, B;
            FromString(HexColor, out R, out G, out B);
            // The channels lie in 0..1, so multiplying by 255 and casting to byte gives 0..255
            // again. For example, 32/255 becomes 32.
            return FIVE.Geometry.Scalar.FromArgb((int) (byte) (R * 255), (int) (byte) (G * 255), (int) (byte) (B * 255));
        }

        /// <summary>
        /// Whether this wavelenth is being displayed on screen.
        /// </summary>
        /// <returns></returns>
        public bool Active { get; set; }

        /// <summary>
        /// Set once Threshold_Raw has been parsed into the threshold fields, or one of them was assigned. Internal to the class.
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public bool _parsed { get; set; } = false;

        /// <summary>
        /// Each threshold setter calls EnsureParsed before assigning, so the other fields are first
        /// loaded from the old raw text; otherwise RebuildRaw would write their zero defaults over
        /// it.
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public float Threshold
        {
            get
            {
                EnsureParsed();
                return _threshold;
            }
            set
            {
                EnsureParsed();
                _threshold = value;
                _parsed = true;
                // Threshold_Raw is rewritten right away, so serializing after any setter captures
                // the new values.
                RebuildRaw();
            }
        }
        /// <summary>
        /// Optional upper bound threshold
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public int MaxThreshold
        {
            get
            {
                EnsureParsed();
                return _maxThreshold;
            }
            set
            {
                EnsureParsed();
                _maxThreshold = value;
                _parsed = true;
                RebuildRaw();
            }
        }

        /// <summary>
        /// Whether or not the background subtraction filter is being applied, super important
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public bool BGCorrect_Use
        {
            get
            {
                EnsureParsed();
                return _bgCorrectUse;
            }
            set
            {
                EnsureParsed();
                _bgCorrectUse = value;
                _parsed = true;
                RebuildRaw();
            }
        }
        /// <summary>
        /// BGRadius is only written into Threshold_Raw while BGCorrect_Use is true.
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public float BGRadius
        {
            get
            {
                EnsureParsed();
                return _bgRadius;
            }
            set
            {
                EnsureParsed();
                _bgRadius = value;
                _parsed = true;
                RebuildRaw();
            }
        }

        // Writes the threshold fields back into Threshold_Raw,
        // inserting "..MaxThreshold" after the leading threshold number when set
        private void RebuildRaw()
        {
            // Format writes no min-above value, so a BGMin_Above set in memory is not kept in the
            // text; a fresh parse derives it from the threshold instead.
            string formatted = ThresholdBgParser.Format(_threshold, _bgCorrectUse, _bgRadius);
            // A MaxThreshold of 0 or below means there is no upper bound, and no ".." part is
            // written.
            if (_maxThreshold <= 0)
            {
                Threshold_Raw = formatted;
                return;
            }

            // The pattern matches the leading number of the formatted text, and the upper bound is
            // spliced in after it. For example, "120/4" with MaxThreshold 500 becomes
            // "120..500/4", which ParsePrecise splits back into the same parts.
            Match leading = Regex.Match(formatted, @"^\s*[+\-]?(?:\d+(?:\.\d*)?|\.\d+)");
            Threshold_Raw = leading.Success
                ? formatted.Substring(0, leading.Length) + ".." + _maxThreshold.ToString(CultureInfo.InvariantCulture) + formatted.Substring(leading.Length)
                : formatted;
        }

        // Parses Threshold_Raw into the threshold fields on first access
        private void EnsureParsed()
        {
            // This is a double-checked lock: the first test skips the lock once parsing is done,
            // and the second test stops a thread that waited on the lock from parsing again.
            if (_parsed) return;
            lock (_parseLock)
            {
                if (_parsed) return;
                // Null or whitespace raw text sets every field to zero rather than throwing.
                if (string.IsNullOrWhiteSpace(Threshold_Raw))
                {
                    _threshold = 0f;
                    _maxThreshold = 0;
                    _bgCorrectUse = false;
                    _bgRadius = 0f;
                    _bg_MinAbove = 0f;
                }
                else
                    ThresholdBgParser.ParsePrecise(Threshold_Raw, out _threshold, out _maxThreshold, out _bgCorrectUse, out _bgRadius, out _bg_MinAbove);
                // ParsePrecise throws FormatException on bad text. _parsed then stays false, so
                // each later property access retries the parse and throws again. Assigning
                // Threshold_Raw after a parse does not refresh the fields unless _parsed is
                // cleared.
                _parsed = true;
            }
        }
        private readonly object _parseLock = new();

        /// <summary>
        /// Object analysis field for ROI Filtering,
        /// Capture Verbose or Spot Verbose
        /// </summary>
        /// <returns></returns>
        public bool ObjectAnalysis { get; set; }

        public bool DI_Analysis { get; set; } = false;
        /// <summary>Shown with dark and bright swapped.</summary>
        public bool Invert { get; set; }

        /// <summary>
        /// This value is not stored in Threshold_Raw. When parsed, it is 0 without background use,
        /// and otherwise the larger of 5 and threshold minus 75.
        /// </summary>
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public float BGMin_Above
        {
            get
            {
                EnsureParsed();
                return _bg_MinAbove;
            }
            set
            {
                EnsureParsed();
                _bg_MinAbove = value;
                _parsed = true;
                RebuildRaw();
            }
        }

        /// <summary>
        /// Parses threshold text of the form "Threshold[..Max][ separator radius | auto]" using the
        /// invariant culture. The integer overloads call ParsePrecise and truncate its results, and
        /// the spot variants replace min-above with a fixed 12 whenever background use is on.
        /// </summary>
        public static class ThresholdBgParser
        {
            /// <summary>
            /// Group 1 is the leading signed decimal, with an optional exponent. Group 2 is
            /// everything after it, and this part decides whether background subtraction is on.
            /// </summary>
            private static readonly Regex RxThrRest = new Regex(
                @"^\s*([+\-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+\-]?\d+)?)\s*(.*)\s*$",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);

            private static readonly Regex RxFirstNumber = new Regex(
                @"([+\-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+\-]?\d+)?)",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);

            /// <summary>
            /// Background use requires at least one character in the remainder that is not a digit,
            /// sign, '.', 'e' or 'E', such as "/" or a word. So "90 4" gives no background use,
            /// while "90/4" does.
            /// </summary>
            private static readonly Regex RxHasNonNumericish = new Regex(
                @"[^0-9+\-\.eE]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            /// <summary>
            /// For background use, min-above is the larger of 5 and threshold minus 75. For
            /// example, threshold 90 gives 15, and threshold 60 gives 5.
            /// </summary>
            private const int MinAboveFactor = 75;
            private const int MinimumNuclearMinAbove = 5;
            public const int AutomaticSpotMinAbove = 12;

            // ---------------------------------------------------------------
            // Integer API. (legacy callers)
            // ---------------------------------------------------------------
            public static void Parse(
                string input,
                out int     threshold,
                out bool    bgUse,
                out int     bgRadius,
                out int     bgMinAbove)
            {
                int unusedMax;
                // The upper bound is parsed and discarded, so text with ".." still parses here.
                Parse(input, out threshold, out unusedMax, out bgUse, out bgRadius, out bgMinAbove);
            }

            public static void ParseSpot(
                string input,
                out int     threshold,
                out bool    bgUse,
                out int     bgRadius,
                out int     bgMinAbove)
            {
                int unusedMax;
                ParseSpot(input, out threshold, out unusedMax, out bgUse, out bgRadius, out bgMinAbove);
            }

            /// <summary>
            /// ParseSpot with upper-bound support. 12 minAbove applies only when
            /// background subtraction is active (<see cref="AutomaticSpotMinAbove"/>).
            /// </summary>
            public static void ParseSpot(
                string input,
                out int     threshold,
                out int     maxThreshold,
                out bool    bgUse,
                out int     bgRadius,
                out int     bgMinAbove)
            {
                Parse(input, out threshold, out maxThreshold, out bgUse, out bgRadius, out bgMinAbove);
                // When background use is on, min-above is overridden with 12, whatever the
                // threshold.
                if (bgUse)
                    bgMinAbove = AutomaticSpotMinAbove;
            }

            public static void Parse(
                string input,
                out int     threshold,
                out int     maxThreshold,
                out bool    bgUse,
                out int     bgRadius,
                out int     bgMinAbove)
            {
                float t, r, m;
                ParsePrecise(input, out t, out maxThreshold, out bgUse, out r, out m);
                // Casting to int truncates toward zero. For example, "12.9/3.7" gives threshold
                // 12, radius 3 and min-above 5, and "-0.722" gives threshold 0.
                threshold  = (int)t;
                bgRadius   = (int)r;
                bgMinAbove = (int)m;
            }

            // ---------------------------------------------------------------
            // FLOAT NATIVE API. (primary)
            //
            // The INTEGER API above delegates here and truncates.
            //
            // Unified "Threshold..MaxThreshold/Radius" form (e.g. "90..500/4") has its
            // MaxThreshold stripped before parsing the numeric + optional BG fields.
            // ---------------------------------------------------------------
            public static void ParsePrecise(
                string input,
                out float   threshold,
                out int     maxThreshold,
                out bool    bgUse,
                out float   bgRadius,
                out float   bgMinAbove)
            {
                // Null is treated as empty text. Empty text does not match RxThrRest and so ends
                // in a FormatException.
                if (input == null) input = "";
                input = input.Trim();
                maxThreshold = 0;

                // Strip optional "..MaxThreshold" so downstream parsing
                // sees a plain "Threshold/Radius" or "Threshold" string.
                int prefixEnd = input.IndexOf("..", StringComparison.Ordinal);
                // For "90..500/4", thresholdPart is "90" and maxPart is "500/4". The first number,
                // 500, becomes maxThreshold, and the tail "/4" is re-joined to give "90 /4". If no
                // number follows "..", the input is left as it is.
                if (prefixEnd >= 0)
                {
                    string thresholdPart = input.Substring(0, prefixEnd);
                    string maxPart       = input.Substring(prefixEnd + 2);
                    Match mMax = RxFirstNumber.Match(maxPart);
                    if (mMax.Success)
                    {
                        // A fractional upper bound is truncated, so 500.9 gives 500.
                        maxThreshold = (int)ParseFloatOrThrow(mMax.Groups[1].Value, "MaxThreshold");
                        string tail = maxPart.Substring(mMax.Index + mMax.Length).Trim();
                        input = thresholdPart.Trim() + (tail.Length > 0 ? " " + tail : "");
                    }
                }

                Match m = RxThrRest.Match(input);
                if (!m.Success)
                    throw new System.FormatException($"Could not parse threshold from '{input}'.");

                threshold = ParseFloatOrThrow(m.Groups[1].Value, "Threshold");

                string rest = m.Groups[2].Value?.Trim() ?? "";

                // In the "90 /4" example, the remainder is "/4". It contains '/', so background
                // use is on.
                bgUse = rest.Length > 0 && RxHasNonNumericish.IsMatch(rest);
                if (bgUse)
                {
                    // "auto" anywhere in the remainder, in any letter case, fixes the radius at 4
                    // and ignores any number that is present.
                    if (rest.Contains("auto", StringComparison.OrdinalIgnoreCase))
                    {
                        bgRadius = 4.0f;
                        bgMinAbove = (float)Math.Max(MinimumNuclearMinAbove, threshold - MinAboveFactor);
                    }
                    else
                    {
                        // Otherwise the radius is the first number in the remainder, so "/4" gives
                        // 4. A remainder with no number, such as "/x", throws.
                        Match mr = RxFirstNumber.Match(rest);
                        if (!mr.Success)
                            throw new System.FormatException($"BGRadius missing in '{input}'.");
                        bgRadius = ParseFloatOrThrow(mr.Groups[1].Value, "BGRadius");
                        bgMinAbove = (float)Math.Max(MinimumNuclearMinAbove, threshold - MinAboveFactor);
                    }
                }
                else
                {
                    bgRadius   = 0f;
                    bgMinAbove = 0f;
                }
            }

            /// <summary>
            /// Float-precise spot entry: applies 12 minAbove only when BG use is active.
            /// </summary>
            public static void ParseSpotPrecise(
                string input,
                out float   threshold,
                out int     maxThreshold,
                out bool    bgUse,
                out float   bgRadius,
                out float   bgMinAbove)
            {
                // Same as ParsePrecise, except that an active background use forces min-above to
                // 12.
                ParsePrecise(input, out threshold, out maxThreshold, out bgUse, out bgRadius, out bgMinAbove);
                if (bgUse)
                    bgMinAbove = AutomaticSpotMinAbove;
            }

            public static string Format(float threshold, bool bgUse, float bgRadius)
            {
                // A zero threshold is written as 90, so Format(0, false, 0) returns "90" and
                // Format(120, true, 4) returns "120/4". "G9" with the invariant culture keeps full
                // float precision and always uses '.' as the decimal point.
                float written = (threshold == 0f) ? 90f : threshold;
                string thTxt = written.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
                if (!bgUse)
                    return thTxt;
                return thTxt + "/" + bgRadius.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
            }

            private static float ParseFloatOrThrow(string s, string fieldName)
            {
                // Parsing uses the invariant culture, so the decimal point is always '.'. Values
                // that parse to infinity or NaN are rejected with a message that names the field.
                if (!float.TryParse(
                        s,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out float v) || !float.IsFinite(v))
                    throw new System.FormatException($"Could not parse {fieldName} from '{s}'.");
                return v;
            }
        }
    } // class wvDisplayParam

    /// <summary>
    /// Holds the positive, negative and ONNX clipping settings. HasChanged reports whether any of
    /// them changed since its last call by comparing hashes.
    /// </summary>
    public class ClippingConfig
    {
        private int _lastHash = 0;

        public bool Enabled { get; set; }

        /// <summary>
        /// XmlSerializer omits a property whose value equals its DefaultValue, so the initializers,
        /// the constructor and these attributes must stay in agreement; otherwise an omitted value
        /// would load with a different default.
        /// </summary>
        [DefaultValue(-1)] public int PositiveClip_WavelengthIndex { get; set; } = -1;

        [DefaultValue(90f)] public float PositiveClip_Threshold { get; set; } = 90;

        [DefaultValue(0)] public int PositiveClip_Expansion { get; set; } = 0;

        [DefaultValue(-1)] public int NegativeClip_WavelengthIndex { get; set; } = -1;

        [DefaultValue(90f)] public float NegativeClip_Threshold { get; set; } = 90;

        [DefaultValue(0)] public int NegativeClip_Expansion { get; set; } = 0;

        public bool OnnxClip_Enabled { get; set; } = false;

        [DefaultValue((byte)128)] public byte OnnxClip_Threshold { get; set; } = 128;

        [DefaultValue(-1)] public int OnnxClip_WavelengthIndex { get; set; } = -1;

        public string OnnxClip_ModelPath { get; set; } = string.Empty;

        public string OnnxClip_MetaPath { get; set; } = string.Empty;

        [DefaultValue(true)] public bool OnnxClip_Direction { get; set; } = true;

        [DefaultValue(0)] public int OnnxClip_Expansion { get; set; } = 0;

        /// <summary>
        /// The constructor sets the same values as the property initializers.
        /// </summary>
        public ClippingConfig()
        {
            PositiveClip_WavelengthIndex = -1;
            PositiveClip_Threshold = 90;
            PositiveClip_Expansion = 0;
            NegativeClip_WavelengthIndex = -1;
            NegativeClip_Threshold = 90;
            NegativeClip_Expansion = 0;
            OnnxClip_Enabled = false;
            OnnxClip_Threshold = 128;
            OnnxClip_WavelengthIndex = -1;
            OnnxClip_ModelPath = string.Empty;
            OnnxClip_MetaPath = string.Empty;
            OnnxClip_Direction = true;
            OnnxClip_Expansion = 0;
        }

        /// <summary>
        /// The first call returns true unless the hash happens to be 0, and it records the
        /// baseline. Later calls return true once per change, and equal hashes count as unchanged.
        /// The baseline lives only in memory, since _lastHash is a private field.
        /// </summary>
        public bool HasChanged()
        {
            int currentHash = GetHashCode();
            if (currentHash != _lastHash)
            {
                _lastHash = currentHash;
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Paths are hashed case-insensitively, so a change that only alters the letter case of
            // a path is not reported by HasChanged.
            int modelPathHash = StringComparer.OrdinalIgnoreCase.GetHashCode(OnnxClip_ModelPath ?? string.Empty);
            int metaPathHash = StringComparer.OrdinalIgnoreCase.GetHashCode(OnnxClip_MetaPath ?? string.Empty);

            // HashCode.Combine accepts at most eight values, so the fourteen inputs are combined
            // in two groups of seven and then combined again.
            return HashCode.Combine(
                HashCode.Combine(
                    Enabled,
                    PositiveClip_WavelengthIndex,
                    PositiveClip_Threshold,
                    PositiveClip_Expansion,
                    NegativeClip_WavelengthIndex,
                    NegativeClip_Threshold,
                    NegativeClip_Expansion),
                HashCode.Combine(
                    OnnxClip_Enabled,
                    OnnxClip_Threshold,
                    OnnxClip_WavelengthIndex,
                    OnnxClip_Direction,
                    OnnxClip_Expansion,
                    modelPathHash,
                    metaPathHash)
            );
        }

        /// <summary>
        /// The clone also copies _lastHash, so its HasChanged compares against the same baseline as
        /// the original.
        /// </summary>
        public ClippingConfig Clone()
        {
            return new ClippingConfig
            {
                Enabled = Enabled,
                PositiveClip_WavelengthIndex = PositiveClip_WavelengthIndex,
                PositiveClip_Threshold = PositiveClip_Threshold,
                PositiveClip_Expansion = PositiveClip_Expansion,
                NegativeClip_WavelengthIndex = NegativeClip_WavelengthIndex,
                NegativeClip_Threshold = NegativeClip_Threshold,
                NegativeClip_Expansion = NegativeClip_Expansion,
                OnnxClip_Enabled = OnnxClip_Enabled,
                OnnxClip_Threshold = OnnxClip_Threshold,
                OnnxClip_WavelengthIndex = OnnxClip_WavelengthIndex,
                OnnxClip_ModelPath = OnnxClip_ModelPath,
                OnnxClip_MetaPath = OnnxClip_MetaPath,
                OnnxClip_Direction = OnnxClip_Direction,
                OnnxClip_Expansion = OnnxClip_Expansion,
                _lastHash = _lastHash
            };
        }
    }
} // namespace INCELL
