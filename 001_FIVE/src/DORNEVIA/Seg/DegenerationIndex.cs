using FIVE.VelveRia;

namespace DORNEVIA.Seg;

/// <summary>
/// The degeneration index (DI) of a field: the fragmented share of the neurite area, and the
/// run policy when only DI wavelengths are analysed.
/// </summary>
public static class DegenerationIndex
{
    /// <summary>DI = FAA / TAA (fragmented over total accumulated area); 0 when there is no area.</summary>
    public static double Calculate(double fragmentedArea, double totalArea) =>
        totalArea > 0 ? fragmentedArea / totalArea : 0;

    /// <summary>File name of a plate's DI table.</summary>
    public static string NameDI(string PlateID) => "SegDI_" + PlateID + ".txt";

    /// <summary>Some wavelength is analysed for DI and none for objects.</summary>
    public static bool IsDegenerationIndexOnly(wvDisplayParams displayParams)
    {
        var list = displayParams?.List;
        return list != null && list.Any(w => w?.DI_Analysis == true) && !list.Any(w => w?.ObjectAnalysis == true);
    }

    public static bool IsDegenerationIndexOnly(INCELL_WV_Notes wvNotes) => IsDegenerationIndexOnly(wvNotes?.DisplayParams);

    /// <summary>
    /// In a DI-only run, region assignment and spot export are switched off on the settings.
    /// Returns whether the run is DI-only.
    /// </summary>
    public static bool ApplyDegenerationIndexOnlyOutputPolicy(CropImageSettings crop, wvDisplayParams displayParams)
    {
        bool diOnly = IsDegenerationIndexOnly(displayParams);
        if (diOnly && crop != null)
        {
            crop.OnlyForRegionAssignment = false;
            crop.AlsoAssignRegions = false;
            crop.Export_Spots = false;
        }
        return diOnly;
    }

    public static bool ApplyDegenerationIndexOnlyOutputPolicy(CropImageSettings crop, INCELL_WV_Notes wvNotes) =>
        ApplyDegenerationIndexOnlyOutputPolicy(crop, wvNotes?.DisplayParams);
}
