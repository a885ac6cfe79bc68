/*
 * Describes a spot-region document for one plate and well, with System.Text.Json imported
 * alongside. A SpotRegionFile maps string keys to SpotRegionField entries, each entry lists
 * SpotRegionShape items, and each shape holds SpotRegionRun entries. Every type has public setters
 * and non-null defaults for its collections and strings. As a result, a freshly made or partly
 * filled instance never exposes a null list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace DORNEVIA.Seg
{
    public sealed class SpotRegionFile
    {
        /// <summary>
        /// If these properties are left unset, they keep the initializer values 1 and
        /// "SpotRegions".
        /// </summary>
        public int Version { get; set; } = 1;
        public string Kind { get; set; } = "SpotRegions";
        public string PlateID { get; set; } = "";
        public string WellLabel { get; set; } = "";
        /// <summary>
        /// This dictionary uses the default comparer, so two keys that differ only in case are
        /// stored as separate fields.
        /// </summary>
        public Dictionary<string, SpotRegionField> Fields { get; set; } = new();
    }

    public sealed class SpotRegionField
    {
        public int FOV { get; set; }
        public int TimePoint { get; set; }
        public string WellField { get; set; } = "";
        public string ImageName { get; set; } = "";
        public string ImageFullPath { get; set; } = "";
        public int ImageWidthPixels { get; set; }
        public int ImageHeightPixels { get; set; }
        public double PlateOriginX_um { get; set; }
        public double PlateOriginY_um { get; set; }
        public double PixelWidth_um { get; set; }
        public double PixelHeight_um { get; set; }
        public int ShapeBinFactor { get; set; }
        public int ShapeGridWidth { get; set; }
        public int ShapeGridHeight { get; set; }
        public List<SpotRegionShape> Spots { get; set; } = new();
    }

    public sealed class SpotRegionShape
    {
        public int ObjectID { get; set; }
        public string SegObjectKey { get; set; } = "";
        public string SpotName { get; set; } = "";
        public string SpotWavelength { get; set; } = "";
        public string SpotCompartment { get; set; } = "";
        public int SpotIndex { get; set; }
        public int SpotsPerObject { get; set; }
        public int AreaPixels { get; set; }
        /// <summary>
        /// Nullable, so a missing intensity stays apart from a real reading of zero.
        /// </summary>
        public double? MeanIntensity { get; set; }
        public double CentroidX { get; set; }
        public double CentroidY { get; set; }
        public double CentroidPlateX_um { get; set; }
        public double CentroidPlateY_um { get; set; }
        public double CentroidWellX_um { get; set; }
        public double CentroidWellY_um { get; set; }
        public int BinnedMinX { get; set; }
        public int BinnedMinY { get; set; }
        public int BinnedMaxX { get; set; }
        public int BinnedMaxY { get; set; }
        public double PixelLeft { get; set; }
        public double PixelTop { get; set; }
        public double PixelRight { get; set; }
        public double PixelBottom { get; set; }
        public double PlateLeft_um { get; set; }
        public double PlateTop_um { get; set; }
        public double PlateRight_um { get; set; }
        public double PlateBottom_um { get; set; }
        public List<SpotRegionRun> Runs { get; set; } = new();
    }

    /// <summary>
    /// Three integers with no validation, so code that reads runs must handle a zero or negative
    /// Length itself.
    /// </summary>
    public sealed class SpotRegionRun
    {
        public int Y { get; set; }
        public int X { get; set; }
        public int Length { get; set; }
    }
}
