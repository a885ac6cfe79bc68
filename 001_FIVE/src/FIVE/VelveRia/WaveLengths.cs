namespace FIVE.VelveRia
{
    /// <summary>
    /// strictly for jagged arrays of intensity and saftey checks with them.
    /// Not much more complex than list, keep it simple
    /// </summary>
    public enum WaveLength : byte
    {
       /// <summary>
       /// Values 0 to 7 serve as array indices into per-wavelength intensity data.
       /// </summary>
       wv1,
       wv2,
       wv3,
       wv4,
       wv5,
       wv6,
       wv7,
       wv8
    }

    /// <summary>
    /// Outcome of comparing a leaf's pixel size with the assembly's declared binning.
    /// </summary>
    internal enum PixelSizeVerdict
    {
        /// <summary>Not checked yet for this scope.</summary>
        Unchecked,
        /// <summary>Leaf matches Assembly as declared -- nothing wrong here.</summary>
        Consistent,
        /// <summary>Leaf carries the binning factor but Assembly already declares binned pixels. Zoom error.</summary>
        BinningAppliedTwice,
        /// <summary>Leaf omits the binning factor while Assembly declares unbinned pixels.</summary>
        BinningMissing,
        /// <summary>Neither missing binning nor a zoom discrepancy -- upstream metadata is inconsistent.</summary>
        Inconsistent
    }
    /// <summary>
    /// Missing, Loaded and Invalid separate an absent layout from one that failed to load.
    /// </summary>
    public enum ScanLayoutLoadStatus
    {
        Missing,
        Loaded,
        Invalid
    }
}
