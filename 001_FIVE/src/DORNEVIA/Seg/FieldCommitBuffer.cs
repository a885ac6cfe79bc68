using FIVE.VelveRia;

namespace DORNEVIA.Seg;

/// <summary>
/// Post-CellPose and post-decay work of the channels that have not been committed
/// yet, across every XDCE in the multi-field queue (the cross-field overlap buffer).
///
/// A timepoint's commit winds down with draining gaps between bursts: crop file
/// writes, afterglow decay passes, and regionprops timeouts. Dispatching a second
/// field only once the first was all committed idled the GPU for the whole of the
/// tail. Instead the commit of field N drains this buffer first, and while it waits
/// for its own stages to come back it starts the next field (load, normalization,
/// resizing, CellPose) on threads that the tail left idle.
/// </summary>
internal sealed partial class FieldCommitBuffer
{
    /// <summary>One unit of deferred commit work for one image, waiting for
    /// CellPose and the writer.</summary>
    internal sealed class Pass
    {
        /// <summary>
        /// The image this pass belongs to; the only member that must be set when the pass is
        /// created.
        /// </summary>
        internal required XDCE_Image Image { get; init; }
        /// <summary>
        /// The null! defaults mean these are assigned after construction, so reading them before
        /// the segmenter fills them yields null.
        /// </summary>
        internal SegResultFovContext FovContext { get; set; } = null!;
        internal SegResultsObj[] Rows { get; set; } = null!;
        internal string[] RaftIds { get; set; } = null!;
        internal bool AppendMasks { get; set; }

        // Post-CellPose object construction: regionprops, measurement columns and
        // the committed segmentation pixels.
        internal SegObject[] Objects { get; init; } = Array.Empty<SegObject>();
        /// <summary>
        /// Null until region objects are built for this pass; Objects defaults to an empty array
        /// instead.
        /// </summary>
        internal SegObject[]? RegionObjects { get; set; }
        internal SegObject.RaftContext? RegionContext { get; set; }

        // Post-CellPose crops of this pass, and whether they have been classified.
        internal PendingCrop[]? Crops { get; set; }
        /// <summary>
        /// Stays false until the crops have been classified, so Crops can be set while their class
        /// fields are not yet final.
        /// </summary>
        internal bool CropsClassified { get; set; }
    }

    /// <summary>One written segmentation crop awaiting post-CellPose decode +
    /// resize, with its classification.</summary>
    internal sealed class PendingCrop
    {
        /// <summary>
        /// Rejected and ClassProbabilities are optional; ClassProbabilities is null when not given.
        /// </summary>
        internal byte[] Buffer { get; init; }
        internal  bool Rejected { get; init; }
        internal string ClassName { get; init; }
        internal float Confidence { get; init; }
        internal  string ClassProbabilities { get; init; }
    }

    /// <summary>Set by the segmenter; called when a pass's CellPose output has
    /// been processed.</summary>
    internal Action<FieldCommitBuffer>? PassCompleted { get; set; }

    /// <summary>
    /// Takes over another buffer's work, in order after this one's: its passes, and its DI
    /// records with their images (read back from its spool if spilled). The other buffer is left
    /// empty and disposed.
    /// </summary>
    internal void Commit(FieldCommitBuffer other)
    {
        if (other == null || ReferenceEquals(other, this)) return;
        Passes.AddRange(other.Passes);
        other.Passes.Clear();
        for (int i = 0; i < other.DegenerationIndex.Count; i++)
        {
            byte[] image = other.TakeDiImage(i);
            AddDegenerationIndex(other.DegenerationIndex[i] with { ImageBuffer = image, ImageOffset = -1, ImageLength = 0 });
        }
        other.DegenerationIndex.Clear();
        other.Dispose();
    }
}
