/*
 * Containers for a planned script. A step group ties one FiveLayoutEntry source to a steps list
 * that starts empty and is filled by callers. Each step names a destination, a volume and a note.
 */
using Avalonia.Media;

namespace FiveAvalonia.Services;

internal sealed class FiveLayoutScriptStepGroup
{
    public FiveLayoutScriptStepGroup(FiveLayoutEntry source)
    {
        Source = source;
        Steps = [];
    }

    public FiveLayoutEntry Source { get; }

    public List<FiveLayoutScriptStep> Steps { get; }
}

internal sealed class FiveLayoutScriptStep
{
    public FiveLayoutScriptStep(FiveLayoutDestination destination, float volume, string note)
    {
        Destination = destination;
        Volume = volume;
        Note = note;
    }

    public FiveLayoutDestination Destination { get; }

    public float Volume { get; }

    public string Note { get; }
}
