namespace FIVE.VelveRia
{
    /// <summary>
    /// Measured stage offsets of an InCell plate: the stage position (microns) that is the plate
    /// origin. The default (no offsets measured) takes stage positions as plate positions.
    /// </summary>
    public class INCELL_MeasuredOffsets
    {
        public double OffsetX_um { get; set; }
        public double OffsetY_um { get; set; }

        /// <summary>True when the stage reports the image centre rather than its corner.</summary>
        public bool StageAtImageCenter { get; set; }

        public double Transform_x(double imageWidth_um, double stageX, double stageY) =>
            stageX - OffsetX_um - (StageAtImageCenter ? imageWidth_um / 2 : 0);

        public double Transform_y(double imageHeight_um, double stageX, double stageY) =>
            stageY - OffsetY_um - (StageAtImageCenter ? imageHeight_um / 2 : 0);
    }
}
