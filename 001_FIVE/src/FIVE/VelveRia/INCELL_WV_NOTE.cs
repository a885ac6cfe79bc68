/*
 * Holds one imaging wavelength's settings as text fields and derives from them a display name, a
 * one-based index and a numeric threshold.
 */
namespace FIVE.VelveRia {

	public class INCELL_WV_Note
	{
	    public INCELL_WV_Note() { }

		public override string ToString()
		{
			return QuickName;
		}

		public string WAVELENGTH_INDEX;
		public string WAVELENGTH_LABEL;
		public String WAVELENGTH_NAME;
		public String Threshold = "90";
        public String Staining = "N/A";
		public String WAVELENGTH_IMAGING_MODE;
		public String WAVELENGTH_APERTURE_ROWS;
		public String WAVELENGTH_LASER_POWER;
		public String WAVELENGTH_OPEN_APERTURE;

        public String Abbrev = "-";
        public String ExtraNote = "N/A";

        public int Index1
        {
            get
            {
                // -1 means not yet computed, so the first read caches WAVELENGTH_INDEX plus one
                // ("2" gives 3, null gives 0). Later edits to the index are ignored unless the
                // setter writes a new value.
                if (_Index1 == -1)
                {
                    if(WAVELENGTH_INDEX == null) { _Index1 = 0; }
					else { _Index1 = int.Parse(WAVELENGTH_INDEX) + 1; }
                }

				return _Index1;
			}

            set
            {
                _Index1 = value;


            }
		}
		int _Index1 = -1;

		public string QuickName
		{
			get
			{
				if (WAVELENGTH_NAME == null) { WAVELENGTH_NAME = ""; }
				if (WAVELENGTH_LABEL == null) { WAVELENGTH_LABEL = ""; }

				// Staining wins unless it is still "N/A", then a non-empty label, else the name.
				// Null label and name are first replaced by "" in the fields themselves.
				if (Staining != "N/A") { return Staining; }
				if (WAVELENGTH_LABEL != "") { return WAVELENGTH_LABEL; }

				return WAVELENGTH_NAME;
			}
		}

        public double Threshold_Value { get { return double.Parse(Threshold); } }
	}
}
