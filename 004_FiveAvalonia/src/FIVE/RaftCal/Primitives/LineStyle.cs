/*
 * Lists the three stroke patterns a line can use: solid, dashed or dotted.
 */
namespace FIVE.RaftCal.Primitives;

public enum LineStyle
{
    Solid,
    Dashed,
    Dotted
}
