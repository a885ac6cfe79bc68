namespace DORNEVIA.Seg;

/// <summary>
/// One combine-operand mask layer's own identity — measure-only counterpart to
/// <see cref="SpotGroup"/>. Not a voxel mask; lives here only to
/// avoid a circular project dependency.
/// </summary>
public sealed class CellMaskSource
{
    /// <summary>
    /// The wavelength whose own threshold seeds this operand's mask —
    /// for a pure base mask this is also the measured wavelength.
    /// </summary>
    public int WvIdx { get; init; }

    /// <summary>
    /// The default is an empty map, never null.
    /// </summary>
    public byte[] Map { get; init; } = Array.Empty<byte>();
}
