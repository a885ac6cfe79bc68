namespace FiveAvalonia.Services;

/// <summary>
/// Display-only wavelength choices for the segmented image output of a settings-create run:
/// which wavelengths show inverted ("1,3", "1...5", "All" or "None"; null keeps the saved flags)
/// and an optional wavelength display settings file. Neither changes the measured wavelength.
/// </summary>
public sealed record WavelengthDisplayOptions(string? InvertPixels, string? WavelengthSettingsPath);
