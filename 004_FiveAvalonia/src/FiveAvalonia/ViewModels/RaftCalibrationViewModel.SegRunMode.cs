using FIVE.VelveRia;

namespace FiveAvalonia.ViewModels;

/// <summary>
/// What a wavelength table asks a run to do: segmentation (an object channel), degeneration
/// index (a DI channel), or only DI.
/// </summary>
internal readonly record struct SegRunMode(bool AnySegmentation, bool AnyDI)
{
    public bool DIOnly => AnyDI && !AnySegmentation;

    public static SegRunMode From(IEnumerable<wvDisplayParam>? list)
    {
        var rows = list?.Where(p => p != null).ToList() ?? [];
        return new SegRunMode(rows.Any(p => p.ObjectAnalysis), rows.Any(p => p.DI_Analysis));
    }
}
