namespace FiveAvalonia;

/// <summary>
/// UI text by key for the annotation check menus. A key without an entry is shown as the key.
/// </summary>
internal static class Loc
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["image_check_show_scale"] = "Show scale",
    };

    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
