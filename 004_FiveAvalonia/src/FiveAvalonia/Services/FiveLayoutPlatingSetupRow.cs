/*
 * An immutable record of one plating setup line: a name, a source well, a DestWells value and a
 * note, all fixed at construction.
 */
namespace FiveAvalonia.Services;

internal sealed class FiveLayoutPlatingSetupRow
{
    public FiveLayoutPlatingSetupRow(string name, string well, double destWells, string note)
    {
        Name = name;
        Well = well;
        DestWells = destWells;
        Note = note;
    }

    public string Name { get; }

    public string Well { get; }

    public double DestWells { get; }

    public string Note { get; }
}
