using ComponentLabelResult = CoreImageLoader.CoreLogicMath.ComponentLabelResult;

namespace DORNEVIA.Seg;

/// <summary>
/// Classifies final spot pixels for the colored preview.
///
/// <para>Every pixel set in any of the given threshold maps starts as <c>Rejected</c>.
/// Pixels of an accepted spot become <c>Detected</c> where they were seeds and
/// <c>Growth</c> where they were added later. Pixels of a rejected spot are marked
/// <c>Rejected</c> unless an accepted spot already holds them.</para>
/// </summary>
public sealed class SpotPreviewStatus
{
    /// <summary>
    /// The order matters: RecordComponent compares against Detected, so Rejected must stay below
    /// Detected and Growth.
    /// </summary>
    public const byte Rejected = 1;
    public const byte Detected = 2;
    public const byte Growth = 3;

    private readonly bool[] _seeds;

    public byte[] Pixels { get; }
    public int AcceptedSpotCount { get; private set; }

    /// <summary>
    /// A map shorter than size marks only its own length. Entries past size are ignored.
    /// </summary>
    public SpotPreviewStatus(IReadOnlyList<byte[]> maps, int size)
    {
        Pixels = new byte[size];
        _seeds = new bool[size];
        foreach (var map in maps)
            for (int i = 0; i < Math.Min(size, map.Length); i++)
                if (map[i] != 0) Pixels[i] = Rejected;
    }

    /// <summary>
    /// This must run before RecordComponent, or accepted pixels all come out as Growth. Indices
    /// must lie below size.
    /// </summary>
    public void RecordSeeds(ComponentLabelResult labels)
    {
        for (int i = 0; i < labels.PixelCount; i++)
            _seeds[labels.PixelIndices[i]] = true;
    }

    public void RecordComponent(ReadOnlySpan<int> pixels, bool accepted)
    {
        if (accepted) AcceptedSpotCount++;
        foreach (int pixel in pixels)
        {
            // An accepted spot always sets its pixels; a rejected one never demotes
            // pixels that an accepted spot already holds.
            if (accepted)
                Pixels[pixel] = _seeds[pixel] ? Detected : Growth;
            else if (Pixels[pixel] < Detected)
                Pixels[pixel] = Rejected;
        }
    }
}
