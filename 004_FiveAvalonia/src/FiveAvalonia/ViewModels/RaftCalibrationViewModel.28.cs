using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.HighPerformance;
using CoreImageLoader;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;
using FiveAvalonia.Services.Models;
using FiveAvalonia.ViewModels.Calibration;
using FiveAvalonia.Views;
using FIVE.Analysis;
using FIVE.Analysis.Nis;
using FIVE.Calibration;
using FIVE.Imaging;
using FIVE.VelveRia.TimeRegions;
using FIVE.Processing;
using FIVE.Instruments.Nis;
using FIVE.Services;
using FIVE.Models.Raft;
using FIVE.Models.Calibration;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels
{
    public sealed partial class RaftCalibrationViewModel : ObservableObject
    {
        private readonly partial struct SegEllipseDrawCacheKey : IEquatable<SegEllipseDrawCacheKey>
        {
            /// <summary>
            /// Key equality compares the well key with the default string comparer, so it is
            /// ordinal and case-sensitive, and each of the six integers must match exactly. A
            /// change in source or target size therefore gives a new cache entry.
            /// </summary>
            public bool Equals(SegEllipseDrawCacheKey other) =>
                EqualityComparer<string>.Default.Equals(krw, other.krw) &&
                krx == other.krx &&
                kry == other.kry &&
                krz == other.krz &&
                ksa == other.ksa &&
                ksb == other.ksb &&
                ksc == other.ksc;

            /// <summary>
            /// Deconstruction reads the public properties, not the krw to ksc fields that Equals
            /// compares. A new field must be added to Equals too, or keys differing only in that
            /// field collide.
            /// </summary>
            public void Deconstruct(out string WellKey, out int Fov, out int Timepoint, out int SourceWidth, out int SourceHeight, out int TargetWidth, out int TargetHeight)
            {
                WellKey = this.WellKey;
                Fov = this.Fov;
                Timepoint = this.Timepoint;
                SourceWidth = this.SourceWidth;
                SourceHeight = this.SourceHeight;
                TargetWidth = this.TargetWidth;
                TargetHeight = this.TargetHeight;
            }
        }

        /// <summary>
        /// Unlike the ellipse key, this key has no well, so it covers a single well's masks at a
        /// time.
        /// </summary>
        private readonly record struct SegMaskDrawCacheKey(int Fov, int Timepoint, int TargetWidth, int TargetHeight);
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
            /// Holds the region's points as they were at drag start, so the shape can be moved or
            /// restored relative to them.
            /// </summary>
            public List<TimeRegionPoint> Original { get; init; } = new();
            /// <summary>
            /// Full-resolution units per screen unit, used to scale pointer movement while
            /// dragging.
            /// </summary>
            public double FullPerScreen { get; init; }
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
            /// True when either the all-white or the all-black flag is set.
            /// </summary>
            public bool IsSaturated => IsAllWhite || IsAllBlack;
        }
    }
}
