namespace FIVE.VelveRia;

public sealed partial class ImageFolderMetadata
{
    /// <summary>
    /// Every image file's resolved assignment (pattern, defaults and overrides applied) in the
    /// override form the file's "files" list holds, so it can be edited and stored back as overrides.
    /// defaultField is the channel count BuildAssignments splits file order by.
    /// </summary>
    public List<ImageFolderFileOverride> GetEffectiveFileAssignments(string folderPath, short defaultField, string defaultWell) =>
        BuildAssignments(folderPath, defaultField, defaultWell).Select(a => new ImageFolderFileOverride
        {
            FileName = Path.GetFileName(a.FilePath),
            WellRow = null,
            WellLabel = a.WellLabel,
            Fov = a.Fov,
            Wavelength = a.Wavelength,
            TimePoint = a.TimePoint,
            ZIndex = a.ZIndex,
            PlateXUm = a.PlateXUm,
            PlateYUm = a.PlateYUm
        }).ToList();
}
