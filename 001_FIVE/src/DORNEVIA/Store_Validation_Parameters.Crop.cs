using DORNEVIA.Seg;

namespace DORNEVIA;

public partial class Store_Validation_Parameters
{
    /// <summary>Default crop and segmentation settings; null until a class mapping or setup creates them.</summary>
    public CropImageSettings? CropSettings { get; set; }
}
