using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace FIVE.VelveRia {
    /// <summary>
    /// What a plate scanner records about a plate, read from the XML in the TIFF's first Image File
    /// Directory.
    /// </summary>
    internal sealed class VendorPlate
    {
        public string Vendor { get; set; } = "";
        public string ApplicationName { get; set; } = "";
        public string ApplicationVersion { get; set; } = "";
        public DateTime? Created { get; set; }
        public string PlateId { get; set; } = "";
        public string PlateTypeName { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string User { get; set; } = "";

        public int Rows { get; set; }
        public int Columns { get; set; }

        /// <summary>Physical pitch between pixels, in micrometres.</summary>
        public double PixelWidthUm { get; set; }
        public double PixelHeightUm { get; set; }

        /// <summary>
        /// True when the pixel size above was not given by the XML.
        /// </summary>
        public bool PixelSizeAssumed { get; set; }

        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        /// <summary>
        /// Field size is pixel count times pitch. For example, 2048 pixels at 0.325 um gives 665.6
        /// um.
        /// </summary>
        public double FieldWidthUm => ImageWidth * PixelWidthUm;
        public double FieldHeightUm => ImageHeight * PixelHeightUm;

        /// <summary>Recorded well pitch and the centre of well A1, in millimetres.</summary>
        public double WellPitchXMm { get; set; }
        public double WellPitchYMm { get; set; }
        public double TopLeftWellCenterXMm { get; set; }
        public double TopLeftWellCenterYMm { get; set; }

        /// <summary>
        /// True when the well pitch and the centre of well A1 were all recorded.
        /// </summary>
        public bool HasRecordedGeometry =>
            WellPitchXMm > 0 && WellPitchYMm > 0 &&
            TopLeftWellCenterXMm > 0 && TopLeftWellCenterYMm > 0;

        /// <summary>
        /// Row and column are 1-based, so well A1 is row 1, column 1.
        /// </summary>
        public (double X, double Y) WellCenterUm(int row, int column)
        {
            if (!HasRecordedGeometry)
                return MicroplateGeometry.WellCenterUm(Rows, Columns, row, column);

            // The centre of A1 plus whole pitches, converted from millimetres to micrometres.
            return (
                (TopLeftWellCenterXMm + (column - 1) * WellPitchXMm) * 1000.0,
                (TopLeftWellCenterYMm + (row - 1) * WellPitchYMm) * 1000.0);
        }

        public double Magnification { get; set; }
        public int MaxIntensity { get; set; }

        public List<VendorChannel> Channels { get; } = new List<VendorChannel>();
        public List<VendorImage> Images { get; } = new List<VendorImage>();
        public List<string> Notes { get; } = new List<string>();

        public string ObjectiveName { get; set; } = "";
        public string Binning { get; set; } = "";
        /// <summary>
        /// Defaults to one time point when none is recorded.
        /// </summary>
        public int TimePointCount { get; set; } = 1;

        public string ImageFolder { get; set; } = "";
    }

    internal sealed class VendorChannel
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        public double ExcitationNm { get; set; }
        public double EmissionNm { get; set; }
        public double ExposureMs { get; set; }
        public bool TransmittedLight { get; set; }
    }
}
