namespace FIVE.Masks
{
   
    /// <summary>
    /// Numeric values the features of a mask. 
    /// Primarily used as an alternative to enum strings.
    /// </summary>
    public enum MaskFeatureEnum
    {
        FileName,
        PlateID,
        WellLabel,
        FOV,
        X_pix,
        Y_pix,
        X_um,
        Y_um,
        /// <summary>
        /// Explicit values are interleaved with implicit ones; AxisAngle_Deg resets to 8 so the
        /// next members take 9 to 13, and Intensity follows Grayscale as 23.
        /// </summary>
        Width_pix = 20,
        Height_pix = 21,
        AxisAngle_Deg = 8,
        MajorAxis_pix,
        MinorAxis_pix,
        MajorAxis_um,
        MinorAxis_um,
        ObjectID,
        Grayscale = 22,
        Intensity,
        Intensity_Method

    }


    /// <summary>
    /// how to deliniate intensity levels
    /// </summary>
    public enum MaskIntensityType
    {
        /// <summary>
        /// The usual (1-bit) pixel value, value of zero or one
        /// </summary>
        Binary = 0,
        /// <summary>
        /// Use a star pattern to simulate grayscale
        /// </summary>
        Dither = 10,
        /// <summary>
        /// Gaps between values leave room for new types without renumbering.
        /// </summary>
        Skeleton = 15,
        //0c - 255c
        Grayscale = 100

    }
    
}
