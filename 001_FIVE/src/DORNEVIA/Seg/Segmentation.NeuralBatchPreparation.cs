using System.Collections.Concurrent;
using FIVE.VelveRia;
using VelveRia;

namespace DORNEVIA.Seg;

public static partial class Segmentation
{
    /// <summary>
    /// Prepares neural-batch inputs: each work item's fixed inference source, normalized per the
    /// model manifest, handed to the consumers through <see cref="prepared"/>. A slot of
    /// <see cref="preparationSlots"/> is held from preparation until the consumer is done.
    /// </summary>
    private sealed partial class NeuralBatchPreparation
    {
        private readonly SemaphoreSlim preparationSlots;
        private readonly IReadOnlyList<XDCE_Image> workItems;
        private readonly CropImageSettings settings;
        private readonly YoloOnnxRunner.Manifest manifest;
        private readonly BlockingCollection<PreparedNeuralBatchItem> prepared;

        internal NeuralBatchPreparation(SemaphoreSlim preparationSlots, IReadOnlyList<XDCE_Image> workItems,
            CropImageSettings settings, YoloOnnxRunner.Manifest manifest, BlockingCollection<PreparedNeuralBatchItem> prepared)
        {
            this.preparationSlots = preparationSlots;
            this.workItems = workItems;
            this.settings = settings;
            this.manifest = manifest;
            this.prepared = prepared;
        }
    }
}
