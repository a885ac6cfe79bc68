/*
 * Defines immutable records that capture an open plate's viewing state, with one nested snapshot
 * per channel, and that pair a raft calibration view model with the window showing it.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services.LiveMcp;

/// <summary>
/// As a positional record, two snapshots are equal when every field matches, but Channels is
/// compared by list reference, not by its elements.
/// </summary>
public sealed record LiveMcpOpenPlateSnapshot(
    string PlateId,
    string FolderPath,
    string SelectedWell,
    int CurrentFov,
    int Row,
    int Column,
    int TimePoint,
    string Status,
    bool SegMasksMode,
    bool SegEllipsesMode,
    string SegOverlayRun,
    bool SegMaskLoadInProgress,
    int SegMaskObjectsLoaded,
    bool SegEllipseLoadInProgress,
    int SegEllipseRowsLoaded,
    IReadOnlyList<LiveMcpChannelSnapshot> Channels);

/// <summary>
/// One element of the plate snapshot's Channels list.
/// </summary>
public sealed record LiveMcpChannelSnapshot(
    int DisplayWavelength,
    string Abbreviation,
    string Name,
    string Brightness,
    double WhiteGain,
    int BlackPoint,
    bool Visible,
    bool Exists,
    bool ObjectChannel,
    bool DegenerationIndex,
    bool AnalysisEnabled,
    string ColorHex,
    string ThresholdRaw,
    double Sensitivity,
    string SensitivityLabel,
    string BackgroundSubtraction);

/// <summary>
/// Keeps a calibration view model together with its Avalonia window, so one entry reaches both.
/// </summary>
public sealed record LiveMcpCalibrationEntry(
    RaftCalibrationViewModel ViewModel,
    Window Window);
