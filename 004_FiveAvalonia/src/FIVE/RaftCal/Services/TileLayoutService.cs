/*
 * Holds fixed tile layout spacing constants: Edge and Gap.
 */
namespace FIVE.RaftCal.Services;

public sealed class TileLayoutService
{
    public const int Edge = 6;
    public const int Gap = 4;
}
