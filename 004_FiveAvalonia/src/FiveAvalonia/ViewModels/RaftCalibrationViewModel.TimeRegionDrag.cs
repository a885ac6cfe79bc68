/*
 * Declares nested helper types for the partial RaftCalibrationViewModel: a segmentation-mask draw
 * cache key, a bundle of neural-model defaults, the state of one time-region drag, and a
 * display-saturation verdict. The record structs compare by value, so equal field sets count as
 * the same key or result.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.HighPerformance;
using CoreImageLoader;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FIVE.VelveRia.TimeRegions;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels
{
    public sealed partial class RaftCalibrationViewModel : ObservableObject
    {
        // SegEllipseDrawCacheKey (RaftCalibrationViewModel.StitchedPreviewWindow.cs) is a positional record struct: its
        // generated Equals compares the well key ordinally and each of the six integers exactly, so a
        // change in source or target size gives a new cache entry.

        private readonly record struct SegMaskDrawCacheKey(int Fov, int Timepoint, int TargetWidth, int TargetHeight);
        /// <summary>
        /// As a positional record struct, two instances are equal only when all ten values match,
        /// with Classes compared as string contents.
        /// </summary>
        private readonly record struct NeuralModelDefaults(
            int TileSize,
            int TileOverlap,
            int PreResizeSize,
            float Confidence,
            float IoU,
            float DedupIoU,
            int MaxDetections,
            string Classes,
            int FixedBlackPoint,
            int FixedWhitePoint);
        private sealed class TimeRegionDrag
        {
            public TimeRegionDragKind Kind { get; init; }
            public TimeRegion? Region { get; init; }
            public RaftTilePreview? Tile { get; init; }
            public int VertexIndex { get; init; }
            public TimeRegionPoint Start { get; init; }
            /// <summary>
            /// Starts as an empty list, so a drag built without setting Original never holds a null
            /// list.
            /// </summary>
            public List<TimeRegionPoint> Original { get; init; } = new();
            public double FullPerScreen { get; init; }
            /// <summary>
            /// The only member that can change after the drag is created; all others are fixed by
            /// init.
            /// </summary>
            public bool Moved { get; set; }
        }

        internal readonly record struct DisplaySaturationResult(
            bool IsAllWhite,
            bool IsAllBlack,
            double WhiteFraction,
            double BlackFraction,
            string Reason)
        {
            /// <summary>
            /// Depends on the two flags alone and ignores the fractions. For example, IsAllWhite
            /// false and IsAllBlack true gives true.
            /// </summary>
            public bool IsSaturated => IsAllWhite || IsAllBlack;
        }
    }
}
