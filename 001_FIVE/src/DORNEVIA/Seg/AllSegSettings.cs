using FIVE.VelveRia;
using System;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Stored as a byte, so persisted values must stay within 0 to 255 and keep their numbers.
    /// </summary>
    public enum SegmentationObjectEngine : byte
    {
        /// <summary>
        /// Thresholded mask/particle analysis path.
        /// </summary>
        Core = 0,

        /// <summary>
        /// Scanning/force-seed path for bright subset recovery in dense cells.
        /// </summary>
        Dense = 1,

        /// <summary>
        /// Historical migration source retained so old feature histories remain readable.
        /// New object choices should use the current segmentation stack while this enum
        /// remains the neutral request API.
        /// </summary>
        NeuralNetwork = 2,

        /// <summary>
        /// Feature-guided local Otsu segmentation for cells and sparse-transfection bodies.
        /// </summary>
        AdaptiveOtsu = 3
    }

    public enum NuclearSplittingAlgorithm
    {
        /// <summary>
        /// No default nuclear splitting. Flat nuclei are exported whole.
        /// </summary>
        None = 0,

        /// <summary>
        /// Shape-based watershed for clumps that are separable as whole nuclei.
        /// </summary>
        ShapeWatershed = 1,

        /// <summary>
        /// Historical shape-plus-brightness split, retained for old feature histories.
        /// </summary>
        LegacyDense = 2,

        /// <summary>
        /// Brightness/object-strength watershed selected w/ Dense's fixed parameters.
        /// </summary>
        IntensityWatershed = 3
    }
    /// <summary>
    /// Flags for the pathology class applied by dense-nucleus splitting after clump fission.
    /// </summary>
    [Flags]
    public enum DenseNucleiClassification : byte
    {
        /// <summary>
        /// No dense-nucleus pathology criterion triggered.
        /// </summary>
        None = 0,

        /// <summary>
        /// The original connected nuclear component was oversized within the FOV.
        /// </summary>
        OversizedComponent = 1 << 0,

        /// <summary>
        /// A fissioned lobe was disproportionately large within its complex.
        /// </summary>
        RelativeSizeOutlier = 1 << 1,

        /// <summary>
        /// The original connected nuclear component was enclosed by many cell objects.
        /// </summary>
        CrowdedNeighborhood = 1 << 2
    }


    /// <summary>
    /// Ordered execution stages for a preview or capture. Correction pixels are drawn after the observed
    /// stage and before the requested stage; numeric order is retained for discrete-stage progress scaling.
    /// </summary>
    internal enum SegmentationStage
    {
        /// <summary>
        /// Members are in execution order and have no explicit values, so inserting one shifts
        /// every later stage's number and the progress scaling.
        /// </summary>
        PixelCache,
        DisplayImages,
        CellMaskAndSpots,
        ThresholdAndDeclump,
        ThresholdImage,
        ObjectExtraction,
        FilterAndPrepare,
        Measure,
        SpatialAndRows,
        DeOverlap,
        Crops,
        Commit
    }


    public enum SpotOrganelle
    {
        /// <summary>
        /// 4MR Vim cell, transfection exp.
        /// </summary>
        Puncta = 0,

        Mitochondria = 1
    }


    /// <summary>
    /// Spot compartment scopes can be individually or combined by the caller.
    /// </summary>
    [Flags]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SpotCompartmentScope
    {
        /// <summary>
        /// None is zero, so a HasFlag check against None is always true.
        /// </summary>
        None = 0,
        Primary = 1 << 0,
        Collar = 1 << 1,
        Distal = 1 << 2,
        Extended = 1 << 3,
        Bounding = 1 << 4,
        /// <summary>
        /// Bounding is left out, so it must be requested separately.
        /// </summary>
        All = Primary | Collar | Distal | Extended
    }

    /// <summary>
    /// Threshold regime applied to isolated spot seeds after they are localized.
    /// <para>The two regimes produce dramatically different spot counts on real data:
    /// raw images of dim puncta can sit just a few grey-levels above the per-FOV noise floor,
    /// while the contrast-normalized display image push those same puncta to saturation.
    /// What "real" signal looks like is therefore image-space dependent and must be selectable
    /// per call rather than hardcoded.</para>
    /// <list type="bullet">
    /// <item><description><see cref="Display"/>: Otsu on the per-object normalized TIFF. Legacy scale-1 path.</description></item>
    /// <item><description><see cref="RawNoise"/>: noise floor + K*sigma on raw signal. Scale-normalized path.</description></item>
    /// </list>
    /// </summary>
    public enum SpotThresholdMode
    {
        /// <summary>Otsu thresholding in display ushort space. Legacy behavior.</summary>
        Display = 0,

        /// <summary>Noise floor + K*sigma on raw signal. Recommended for scale-normalized production.</summary>
        RawNoise = 1
    }
}
