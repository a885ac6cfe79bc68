/*
 * Produces dispense volumes spread evenly across DispenseVolume ± DispenseVolRand and shuffled
 * with the supplied Random. Create builds the whole list once, and Next hands it out in order,
 * then falls back to the default volume.
 */
namespace FiveAvalonia.Services;

internal sealed class BalancedVolumePlanner
{
    private readonly float _defaultVolume;
    private readonly List<float> _volumes;
    private int _index;

    private BalancedVolumePlanner(float defaultVolume, List<float> volumes)
    {
        _defaultVolume = defaultVolume;
        _volumes = volumes;
    }

    public static BalancedVolumePlanner Create(FiveLayoutSettings settings, int count, Random random)
    {
        if (!settings.BalancedRandomVolumes || settings.DispenseVolRand <= 0 || count <= 0)
        {
            return new BalancedVolumePlanner(settings.DispenseVolume, []);
        }

        var volumes = new List<float>(count);
        if (count == 1)
        {
            volumes.Add(settings.DispenseVolume);
        }
        else
        {
            for (var i = 0; i < count; i++)
            {
                // The spacing runs linearly from -rand to +rand. For example, volume 10, rand 2
                // and count 5 give 8, 9, 10, 11 and 12, and each result is clamped at no less than
                // 0.1.
                var delta = -settings.DispenseVolRand + 2f * settings.DispenseVolRand * i / (count - 1);
                volumes.Add(Math.Max(0.1f, settings.DispenseVolume + delta));
            }
        }

        // A Fisher–Yates shuffle, so every ordering of the planned volumes is equally likely.
        for (var i = volumes.Count - 1; i > 0; i--)
        {
            var swapIndex = random.Next(i + 1);
            (volumes[i], volumes[swapIndex]) = (volumes[swapIndex], volumes[i]);
        }

        return new BalancedVolumePlanner(settings.DispenseVolume, volumes);
    }

    public float Next()
    {
        return _index >= _volumes.Count ? _defaultVolume : _volumes[_index++];
    }
}
