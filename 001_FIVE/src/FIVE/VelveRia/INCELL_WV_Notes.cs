using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using FIVE;

namespace FIVE.VelveRia
{
    public class INCELL_WV_Notes
    {
        private List<INCELL_WV_Note> _List;

        [XmlIgnore]
        internal bool LoadedFromXML;
        private Dictionary<string, string> _RenameHash;

        public List<INCELL_WV_Note> List
        {
            get => _List;
            set => _List = value;
        }
        /// <summary>
        /// Quality Control Note 1, initialized with NA
        /// </summary>
        /// <returns></returns>
        public string AQPNote { get; set; }
        /// <summary>
        /// Quality Control Note 2, initialized with NA
        /// </summary>
        /// <returns></returns>
        public string AdditionalNote { get; set; }
        public string XDCEFolder { get; set; }
        public string ParentFolder { get; set; }
        public wvDisplayParams DisplayParams { get; set; }
        /// <summary>
        /// Should only be used to convert wvDisplayParams for displaying purposes AND nothing else
        /// </summary>
        public short NoXDCE_ChannelCount { get; set; }
        /// <summary>
        /// Should only be used to convert wvDisplayParams for displaying purposes AND nothing else
        /// </summary>
        public double NoXDCE_PixelWidthMicrons { get; set; }
        /// <summary>
        /// Should only be used to convert wvDisplayParams for displaying purposes AND nothing else
        /// </summary>
        public int NoXDCE_ImageWidthPixels { get; set; }
        /// <summary>
        /// Should only be used to convert wvDisplayParams for displaying purposes AND nothing else
        /// </summary>
        public int NoXDCE_ImageHeightPixels { get; set; }
        /// <summary>
        /// Should only be used to convert wvDisplayParams for displaying purposes AND nothing else
        /// </summary>
        public string NoXDCE_WellLabel { get; set; }

        public INCELL_WV_Notes()
        {
            // XmlSerializer runs this constructor before reading elements, so a file lacking the
            // notes keeps "NA".
            LoadedFromXML = false;
            AQPNote = "NA";
            AdditionalNote = "NA";
            _List = new List<INCELL_WV_Note>();
        }
        /// <summary>
        /// The number of wavelengths for which information is contained within
        /// </summary>
        /// <returns></returns>
        public int Count => _List.Count;

        /// <summary>
        /// Adds a wavelength_note to the collection
        /// </summary>
        /// <returns></returns>
        /// <param name="wvNote"></param>
        public void Add(INCELL_WV_Note wvNote)
        {
            _List.Add(wvNote);
        }

        /// <summary>
        /// Returns wavelength_note enumerator for traversals
        /// </summary>
        /// <returns></returns>
        public IEnumerator<INCELL_WV_Note> GetEnumerator() => (IEnumerator<INCELL_WV_Note>)_List.GetEnumerator();

        /// <summary>
        /// Full XML path expected by legacy callers. Delegates to
        /// <see cref="DefaultXMLPathXDCE"/> so there is one canonical
        /// "WavelengthNotes.xml" filename per recording folder.
        /// </summary>
        public string DefaultXMLPath => DefaultXMLPathXDCE(XDCEFolder);

        /// <summary>
        /// Canonical sidecar path for the recording folder that holds the
        /// .XDCE/.INI — i.e. <c>Path.Combine(XDCEFolder, "WavelengthNotes.xml")</c>.
        /// </summary>
        public static string DefaultXMLPathXDCE(string XDCEFolder)
        {
            return Path.Combine(XDCEFolder, "WavelengthNotes.xml");
        }

        // Deserialize a wavelength note set from file
        public static INCELL_WV_Notes Load(string XMLFullPath)
        {
            FileInfo fi = new FileInfo(XMLFullPath);
            try
            {
                string xmlParentPath = Path.GetDirectoryName(XMLFullPath);

                XmlSerializer xmlSer = new XmlSerializer(typeof(INCELL_WV_Notes));
                using (FileStream rd = new FileStream(XMLFullPath, FileMode.Open))
                {
                    INCELL_WV_Notes wvNotes = (INCELL_WV_Notes)xmlSer.Deserialize(rd);
                    rd.Close();
                    wvNotes.LoadedFromXML = true;
                    var XdceFolder = wvNotes.XDCEFolder;
                    //Manually move RayXDC files in an XDCE folder, all bets are off
                    bool XDCEFolder_wasChanged = false;
                    // & binds tighter than |, so this reads (saved folder missing and the XML's
                    // own folder present) or (the two roots differ). Both operands of & and | are
                    // always evaluated.
                    if (!Directory.Exists(XdceFolder) & Directory.Exists(xmlParentPath) | Path.GetPathRoot(XMLFullPath)!=Path.GetPathRoot(xmlParentPath))
                    {
                        wvNotes.XDCEFolder = xmlParentPath;
                        wvNotes.ParentFolder = xmlParentPath;
                        XDCEFolder_wasChanged = true;
                    }

                    if (XDCEFolder_wasChanged)
                    {
                        // Writes the relocated folder back into the same file so later loads skip
                        // this step. A failed write is only traced, and the corrected object is
                        // still returned.
                        UpdateXMLPath(XMLFullPath, wvNotes);
                    }

                    return wvNotes;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error loading INCELL_WV_Notes: " + e.Message);
                // Any failure, including a missing file or malformed XML, yields null, so callers
                // must check for it.
                return null;
            }
        }

        public static void UpdateXMLPath(string XMLFullPath, INCELL_WV_Notes incellNotes)
        {
            try
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(INCELL_WV_Notes));
                using (var writer = new StreamWriter(XMLFullPath))
                {
                    xmlSer.Serialize(writer, incellNotes);
                }

                Trace.WriteLine("Successfully saved updates to " + XMLFullPath);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error saving INCELL_WV_Notes: " + e.Message);
            }
        }

        // Loads the "WavelengthNotes.xml" sidecar from this recording folder
        public static INCELL_WV_Notes Load_Folder(string XDCEFolder)
        {
            return Load(DefaultXMLPathXDCE(XDCEFolder));
        } // Load

        public bool Save(string SavePath)
        {
            // Create file to save the wvNotes
            XmlSerializer xmlSer = new XmlSerializer(typeof(INCELL_WV_Notes));
            // Unlike UpdateXMLPath, IO and serialization errors propagate here; otherwise the
            // result is always true.
            using (StreamWriter rd = new StreamWriter(SavePath))
            {
                xmlSer.Serialize(rd, this);
                rd.Close();
                return true;
            }
        }

        public bool Save()
        {
            // ParentFolder is set by Load only when it relocates the notes, and it takes
            // precedence over XDCEFolder.
            return Save(ParentFolder != null ? Path.Combine(ParentFolder, "WavelengthNotes.xml") : DefaultXMLPath);
        }

        public static INCELL_WV_Notes GetFromXDCE(XDCE LookHere, string FolderPath)
        {
            // Null is returned when there is no XDCE or it has no key-value pairs.
            if (LookHere == null || LookHere.KVPs == null)
                return null;

            // Build out the default return object with a first wavelength note
            INCELL_WV_Notes wvNotes = new INCELL_WV_Notes();
            // The list always starts with one note, even when no wavelength keys match, so List[0]
            // below always exists.
            INCELL_WV_Note wvNote = new INCELL_WV_Note();
            wvNotes.Add(wvNote);
            wvNotes.XDCEFolder = FolderPath;
            if (LookHere.KVPs.ContainsKey("USERCOMMENT"))
            {
                wvNotes.AQPNote = LookHere.KVPs.ContainsKey("USERCOMMENT") ? LookHere.KVPs["USERCOMMENT"].ToString() : "NA";
            }

            wvNotes.AdditionalNote = "NA";

            // Get all fields from wvNote
            var wvNoteFields = typeof(INCELL_WV_Note).GetFields().ToDictionary(x => x.Name, x => x);

            // Look through all the wavelength-specific key-value-pairs
            // for ones that correspond to fields in wavelength_note
            foreach (KeyValuePair<string, object> kvp in LookHere.KVPs)
            {
                bool newLabel = LookHere.KVPs.ContainsKey("WAVELENGTH_LABEL");
                if (kvp.Key.StartsWith("WAVEL") || kvp.Key.StartsWith("EMISSIONFILTER_NAME"))
                {
                    string kvpKey = kvp.Key;

                    // Strips a one- or two-digit index suffix, e.g. "WAVELENGTH_LABEL_1" and
                    // "WAVELENGTH_LABEL_12" both become "WAVELENGTH_LABEL". The second check runs
                    // on the already shortened key.
                    if ((kvpKey.Substring(kvpKey.Length - 2, 1) == "_"))
                        kvpKey = kvpKey.Substring(0, kvpKey.Length - 2);
                    if ((kvpKey.Substring(kvpKey.Length - 3, 1) == "_"))
                        kvpKey = kvpKey.Substring(0, kvpKey.Length - 3);

                    // With no WAVELENGTH_LABEL key present, the emission filter name fills the
                    // label field instead.
                    if (!newLabel & kvpKey == "EMISSIONFILTER_NAME") kvpKey = "WAVELENGTH_LABEL";

                    if (wvNoteFields.ContainsKey(kvpKey))
                    {
                        //if assigned, create new copy to hold the next fields
                        if (wvNoteFields[kvpKey].GetValue(wvNote) != null)
                        {
                            wvNote = new INCELL_WV_Note();
                            wvNotes.Add(wvNote);
                        }

                        string valueStr = kvp.Value.ToString();

                        // Set value on cached field
                        wvNoteFields[kvpKey].SetValue(wvNote, valueStr);
                    }
                }
            }

            //now check for defaults on missing index
            if (wvNotes.List[0].WAVELENGTH_INDEX == null)
            {
                // Only the first note gets this default; later notes keep whatever the keys set.
                wvNotes.List[0].WAVELENGTH_INDEX = "0";
            }

            return wvNotes;
        }


        /// <summary>
        /// This looks to see if this is an automatically generated object, and is not yet saved to disk.
        /// Used internaly only, at the moment.
        /// </summary>
        public void CheckSave()
        {
            if (!LoadedFromXML)
            {
                // Only objects built in memory, such as by GetFromXDCE, are written out; any
                // exception from Save propagates to the caller.
                Save();
            }
        }


        /// <summary>
        /// Maps each 1-based wavelength index to its normalized abbreviation, built on first use
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> RenameHash
        {
            get
            {
                // Lazy load if necesary
                if (_RenameHash == null)
                {
                    _RenameHash = new Dictionary<string, string>();

                    foreach (var wvNote in List)
                    {
                        // Built once and cached, so later edits to List or to abbreviations are
                        // not reflected. A duplicate Index1 makes Add throw.
                        _RenameHash.Add(wvNote.Index1.ToString(),
                                        NormalizeAbbreviationForFeatureName(wvNote.Abbrev, wvNote.Index1 - 1));
                    }
                } // lazy load if null

                return _RenameHash;
            } // RenameHash
        }

        public bool HasAllAbbreviations
        {
            get
            {
                int abbrevCount = 0;
                foreach (INCELL_WV_Note Note in List)
                {
                    // Non-short-circuit &; only "-" and "" count as missing, so a null
                    // abbreviation is counted as present.
                    if (Note.Abbrev != "-" & Note.Abbrev != "") abbrevCount++;
                }

                return (abbrevCount == List.Count);
            }
        }

        /// <summary>
        /// Canonicalise a wavelength abbreviation before using it in a feature
        /// name or CGAL channel label. Empty, "-", and legacy "wv-" values all
        /// collapse to the 1-based wavelength index.
        /// </summary>
        public static string NormalizeAbbreviationForFeatureName(string abbreviation, int wavelengthIndex = -1)
        {
            string normalized = (abbreviation ?? string.Empty).Trim().ToUpperInvariant();
            // Repeated "WV" prefixes and their separators are removed, e.g. " wv-dapi " gives
            // "DAPI". A bare "WV" (length 2) is kept as is.
            while (normalized.StartsWith("WV", StringComparison.Ordinal) && normalized.Length > 2)
            {
                normalized = normalized.Substring(2).TrimStart('-', '_', ' ');
            }

            if (string.IsNullOrWhiteSpace(normalized) || normalized == "-" || normalized == "WV-")
            {
                // An index of 2 gives "3"; the default of -1 gives "1".
                int displayIndex = wavelengthIndex >= 0 ? wavelengthIndex + 1 : 1;
                return displayIndex.ToString();
            }

            return normalized;
        }

        /// <summary>
        /// XDCE wavelength labels are written as "\\path\\rootname wv#", where
        /// "#" is the 1-based wavelength index. This function has the job of
        /// rewriting the feature names after the abbreviations for each wv are assigned by the
        /// analyst in the wavelength notes.
        /// </summary>
        /// <param name="originalName"></param>
        /// <returns></returns>
        public string Rename(string originalName)
        {
            // Process name, here's how it starts for 2017 or so XDCE's
            // 2149--0--1 b2--t1740 wv1
            if (originalName.Contains(" wv"))
            {
                // For "2149--0--1 b2--t1740 wv1" this gives index "1" and root "2149--0--1
                // b2--t1740 wv". Everything after the first " wv" is the key, so any trailing text
                // makes the lookup miss.
                string wavelengthIndex = originalName.Substring(originalName.IndexOf(" wv") + 3);
                string originalRootName = originalName.Substring(0, originalName.IndexOf(" wv") + 3);
                if (RenameHash.ContainsKey(wavelengthIndex))
                {
                    // The root keeps " wv", so an abbreviation "DAPI" yields "... WVDAPI". Only
                    // one pass of double-space collapsing is made.
                    return (originalRootName + RenameHash[wavelengthIndex]).ToUpper().Replace("  ", " ").Trim();
                }
            }

            // no rename
            return originalName.Trim().Replace("  ", " ").ToUpper();
        }
    } // class wavelength_Notes
}
