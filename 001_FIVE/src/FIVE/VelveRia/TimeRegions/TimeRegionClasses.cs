namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Regions carry their own class strings. <see cref="Defaults"/> just seeds the inspector's
/// suggestions so the common case is one click rather than free typing.
/// </summary>
public static class TimeRegionClasses
{
    public static IReadOnlyList<string> Defaults { get; } = Array.AsReadOnly(new[]
    {
        "Soma", "Neurite", "Cytoplasm", "Mito", "Puncta",
    });

    /// <summary>All known classes: the defaults first, then unique saved and used entries.</summary>
    public static List<string> Build(IEnumerable<string> saved = null,
        IEnumerable<TimeRegion> regions = null)
    {
        // The defaults stay first in fixed order; other names are appended in first-seen order.
        var classes = new List<string>(Defaults);
        if (saved != null) foreach (var value in saved) GetOrAdd(classes, value);
        if (regions != null) foreach (var region in regions) GetOrAdd(classes, region.Class);
        return classes;
    }

    /// <summary>
    /// Normalise typed user text into the list, returning "" only when it is blank.
    /// Known names come back in their stored spelling; new names keep their first spelling.
    /// </summary>
    public static string GetOrAdd(List<string> classes, string value)
    {
        string name = value?.Trim() ?? "";
        // Blank text is never added.
        if (name.Length == 0) return "";
        foreach (var existing in classes)
            if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) return existing;
        classes.Add(name);
        return name;
    }
}
