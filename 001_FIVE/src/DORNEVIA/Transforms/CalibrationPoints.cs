/*
 * Holds the three reference rafts of a calibration with their grid IDs and measured X/Y positions,
 * saves and loads them as XML, and hands coordinate lookups to a Transform it builds on first use.
 * KnownPoint derives grid row and column numbers from the first four characters of its ID.
 * Transform.SetOrientation may overwrite those numbers, and KnownPoint also holds the rotated
 * coordinates a Transform computes. UnknownPoint carries a query point plus the intermediate
 * values Transform fills in. ReturnPoint bundles the raft ID, position within the raft, edge
 * distance and raft corners for one lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DORNEVIA.Transforms
{
    public class CalibrationPoints
    {
        /// <summary>
        /// Excluded from the XML. The parameterless constructor, which XmlSerializer uses during
        /// Load, sets it false, and Save clears it after writing.
        /// </summary>
        [XmlIgnore]
        public bool Dirty; //should be false if loaded or saved

        /// <summary>
        /// Backing list for KnownPoints; being private, XmlSerializer does not write it.
        /// </summary>
        private List<KnownPoint> _KnownPoints;


        public static string CalibrationNamePart = "IMGCalibration";
        public static string CalibrationExtension = "XML";

        /// <summary>
        /// Built lazily by Find_RR and then reused, so later edits to the three points do not reach
        /// it.
        /// </summary>
        private Transform MainTransform;
        public CalibrationPoints()
        {
            Dirty = false;
        }
        /// <summary>
        /// Does not build the Transform; that waits for the first Find_RR call.
        /// </summary>
        public CalibrationPoints(KnownPoint ll, KnownPoint ul, KnownPoint ur)
        {
            LowerLeft = ll;
            UpperLeft = ul;
            UpperRight = ur;
        }

        public KnownPoint LowerLeft
        {
            get;
            set;
        }
        public KnownPoint UpperLeft
        {
            get;
            set;
        }
        public KnownPoint UpperRight
        {
            get;
            set;
        }

        public DateTime DateCalibrated
        {
            get;
            set;
        }

        public string Well
        {
            get;
            set;
        }

        /// <summary>
        /// Built once from the three corner points on first read, in LowerLeft, UpperLeft,
        /// UpperRight order; replacing a corner property afterwards leaves the old object in the
        /// list.
        /// </summary>
        [XmlIgnore]
        public List<KnownPoint> KnownPoints
        {
            get
            {
                if (_KnownPoints == null)
                {
                    _KnownPoints = new List<KnownPoint>(3) { LowerLeft, UpperLeft, UpperRight};
                }
                return _KnownPoints;
            }
        }

        /// <summary>
        /// Constructing the Transform rewrites RowGE, ColGE, XPrime and YPrime on the three known
        /// points, so those values reflect this calibration only after the first call.
        /// </summary>
        public ReturnPoint Find_RR(double X, double Y)
        {
            UnknownPoint u = new UnknownPoint(X, Y);
            if (MainTransform == null)
            {
                MainTransform = new Transform(this);
            }

            return MainTransform.Find_RR(u);
        }

        public bool Save(string SavePath)
        {
            // The stamp is taken before serializing so the written file carries the save time.
            DateCalibrated = DateTime.Now;
            // Only public read-write members without XmlIgnore are written: the three points with
            // their ID, X and Y, plus DateCalibrated and Well.
            XmlSerializer xmlser = new XmlSerializer(typeof(CalibrationPoints));
            using (StreamWriter writer = new StreamWriter(SavePath))
            {
                xmlser.Serialize(writer, this);
                writer.Close();
                Dirty = false;
                // Returns true on success; IO failures surface as exceptions rather than as false.
                return true;
            }
        }

        public bool SaveDefault(string FolderPath)
        {
            string SavePath = Path.Combine(FolderPath, CalibrationName);
            return Save(SavePath);
        }

        public string CalibrationName
        {
            get
            {
                return CalibrationNameConstruct(Well);
            }
        }

        /// <summary>
        /// With the default label this yields "IMGCalibration.XML"; with "B2" it yields
        /// "IMGCalibration B2.XML". Trim drops the space when the label is empty, and a null label
        /// concatenates like an empty one.
        /// </summary>
        public static string CalibrationNameConstruct(string WellLabel = "")
        {
            return (CalibrationNamePart + " " + WellLabel).Trim() +"." + CalibrationExtension;
        }

        /// <summary>
        /// Returns null instead of throwing when no calibration file exists for the label.
        /// </summary>
        public static CalibrationPoints Load_Assumed(string FolderThatXDCEisIn, string WellLabel = "")
        {
            string CalFileName = Path.Combine(FolderThatXDCEisIn, (CalibrationNameConstruct(WellLabel)));
            if (new FileInfo(CalFileName).Exists)
            {
                return Load(CalFileName);
            }
            return null;
        }

        public static CalibrationPoints Load(string LoadPath)
        {
            XmlSerializer xmlser = new XmlSerializer(typeof(CalibrationPoints));
            using (FileStream reader = new FileStream(LoadPath, System.IO.FileMode.Open))
            {
                // Deserialization fills only the XML-backed members; the Transform and the
                // KnownPoints cache start empty.
                CalibrationPoints cp = ((CalibrationPoints)xmlser.Deserialize(reader));
                reader.Close();
                // Calibrations dated earlier than a fixed cutoff are raised to that cutoff. This
                // includes files without a date element, which keep DateTime.MinValue.
                if (cp.DateCalibrated < new DateTime(2019, 8, 15))
                {
                    cp.DateCalibrated = new DateTime(2019, 08, 15);
                }
                return cp; //total success
            }
        }

        #region Sanity / cal point choosing checks
        /// <summary>
        /// Compares the first two characters of the IDs, so both strings need at least two
        /// characters or the indexer throws.
        /// </summary>
        public static bool OnSameVertAxis(string pointOne, string pointTwo)
        {
            return (pointOne[0] == pointTwo[0] && pointOne[1] == pointTwo[1]); //AB01XX000Y & AB01XX000Y
        }
        /// <summary>
        /// Compares characters 2 and 3, so both IDs need at least four characters.
        /// </summary>
        public static bool OnSameHorAxis(string pointOne, string pointTwo)
        {
            return (pointOne[2] == pointTwo[2] && pointOne[3] == pointTwo[3]); //ZZ25XX000Y & AA25XX000Y
        }
        #endregion
    }
    public class KnownPoint
    {
        /// <summary>
        /// int.MinValue marks the value as not yet computed from ID; any assignment through the
        /// setter, as SetOrientation does, replaces it.
        /// </summary>
        private int _RowGE = int.MinValue;
        private int _ColGE = int.MinValue;
        public KnownPoint() { }
        public KnownPoint(string ID, double x, double y)
        {
            this.ID = ID;
            X = x;
            Y = y;
        }
        public string ID
        {
            get;
            set;
        }



        public double X
        {
            get;
            set;
        }
        public double Y
        {
            get;
            set;
        }
        [XmlIgnore]
        public double XPrime
        {
            get;
            set;
        }
        [XmlIgnore]
        public double YPrime
        {
            get;
            set;
        }

        [XmlIgnore]
        public int RowGE
        {
            get
            {
                if (_RowGE == int.MinValue)
                {
                    // For ID "B3C7" the row part is (67−65)*10 + (55−48) = 27, giving RowGE 73.
                    // Rows therefore count down from 100 as the third and fourth characters rise.
                    _RowGE =  100-((ID[2] - 65) * 10 + (ID[3] - 48));
                }

                return _RowGE;
            }
            set { _RowGE = value; }
        } //1-100L

        [XmlIgnore]
        public int ColGE
        {
            get
            {
                if (_ColGE == int.MinValue)
                { 
                    // Same ID "B3C7": (66−65)*10 + 51 − 48 + 1 = 14, so column numbers run upward
                    // from 1.
                    _ColGE = (ID[0] - 65) * 10 + ID[1] - 48 + 1;
                }

                return _ColGE;
            }
            set { _ColGE = value; }
        } //1-100L

        /// <summary>
        /// For X &gt; 0 and Y &gt; 0 the results equal X·cos Phi + Y·sin Phi and Y·cos Theta −
        /// X·sin Theta, so with both angles zero XPrime = X and YPrime = Y. Transform.Find_RR
        /// applies the same formulas to query points.
        /// </summary>
        public void Setup_XYPrime(double Phi, double Theta)
        {
            XPrime = Math.Sqrt(X * X + Y * Y) * Math.Cos(Math.Atan((Y) / (X)) - Phi);
            YPrime = Math.Sqrt(X * X + Y * Y) * Math.Cos(Math.Atan((X) / (Y)) + Theta);
        }
    }

    /// <summary>
    /// Query point; Transform.Find_RR fills every property beyond X and Y.
    /// </summary>
    public class UnknownPoint
    {
        public UnknownPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
        public double X
        {
            get;
            set;
        }
        public double XPrime
        {
            get;
            set;
        }
        public double XX
        {
            get;
            set;
        }

        public double Y
        {
            get;
            set;
        }
        public double YPrime
        {
            get;
            set;
        }
        public double YY
        {
            get;
            set;
        }

        public int RowGE
        {
            get;
            set;
        }

        public int ColGE
        {
            get;
            set;
        }

        public int RowRaft
        {
            get;
            set;
        }
        public int ColRaft
        {
            get;
            set;
        }

        public string Find_ID(Transform t)
        {
            return t.Find_ID(this);
        }
    }

    /// <summary>
    /// Result of one Find_RR lookup, keeping the filled UnknownPoint in U.
    /// </summary>
    public class ReturnPoint
    {
        public ReturnPoint(UnknownPoint u)
        {
            U = u;
        }
        public UnknownPoint U
        {
            get;
            set;
        }
        public string RaftID
        {
            get;
            set;
        }
        public double XOnRaft
        {
            get;
            set;
        }
        public double YOnRaft
        {
            get;
            set;
        }
        public double MinDistToEdge
        {
            get;
            set;
        }

        public List<Tuple<double, double>> RaftCorners
        {
            get;
            set;
        }

    }
}
