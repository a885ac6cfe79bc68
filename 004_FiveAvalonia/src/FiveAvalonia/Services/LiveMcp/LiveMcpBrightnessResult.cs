/*
 * Record of one channel's brightness change: its identity, white gain and black point before and
 * after, visibility, and action.
 */
namespace FiveAvalonia.Services.LiveMcp;

public sealed record LiveMcpBrightnessResult(
    int DisplayWavelength,
    string Abbreviation,
    string Name,
    string Brightness,
    double PreviousWhiteGain,
    double WhiteGain,
    int PreviousBlackPoint,
    int BlackPoint,
    bool Visible,
    string Action);
