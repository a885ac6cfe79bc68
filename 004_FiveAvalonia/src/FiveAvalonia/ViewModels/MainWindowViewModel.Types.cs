/*
 * Declares nested types for the main window view model: a partial record that holds the result of
 * an analysis folder refresh, and the set of columns the plate list can be sorted by.
 */
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CoreImageLoader;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.Geometry;
using DORNEVIA.Seg;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed partial record AnalysisFolderRefreshResult;

    private enum PlateSortColumn
    {
        PlateId,
        Aqp,
        Analyses,
        LatestEvent
    }

}
