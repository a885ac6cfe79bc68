using System;
using System.Numerics;
using System.Runtime.Intrinsics;

namespace FIVE.VelveRia
{
    // Stable 16-bit FOV key with zero collision risk for plates up to 128 rows ×
    // 256 columns.  Other sizes round-trip through the flat index.
    public readonly struct FovId : IEquatable<FovId>
    {
        /// <summary>
        /// Bit 15 set means packed row and column; clear means a flat index. The default value 0 is
        /// therefore flat index 0.
        /// </summary>
        private readonly ushort _value;

        // -----------------------------------------------------------------------
        // Factories
        // -----------------------------------------------------------------------

        // Distinguishes a genuine (0,0) packed FOV from the default (zero) state.
        // Bit 15 = 1 → packed (row,col) form; bits 0-7 = column; bits 8-14 = row.
        // Bit 15 = 0 → raw flat index (0 … 32767).
        public static FovId FromFlatIndex(ushort index)
        {
            // Values of 32768 and up would set bit 15 and be read as packed.
            if (index >= 32_768)
                throw new ArgumentOutOfRangeException(nameof(index));
            return new FovId(index);
        }

        public static FovId FromRowCol(byte column, byte row)
        {
            // The column check can never fail for a byte; only rows above 127 are rejected,
            // because row bit 7 would land on the packed flag.
            if (column > 255 || row > 127)          // 128 rows max (128 × 256 = 32 768)
                throw new ArgumentOutOfRangeException();
            // For example, row 2, column 5 gives 0x8000 | 0x0205 = 0x8205.
            return new FovId((ushort)(0x8000u | (uint)((row << 8) | column)));
        }

        private FovId(ushort value) => _value = value;

        // -----------------------------------------------------------------------
        // Decoded accessors
        // -----------------------------------------------------------------------
        public bool IsPacked => (_value & 0x8000) != 0;
        public byte Column => IsPacked
                            ? (byte)(_value & 0xFF)
                            : throw new InvalidOperationException("Column requires packed FOV");
        public byte Row => IsPacked
                            ? (byte)(_value >> 8 & 0x7F)
                            : throw new InvalidOperationException("Row requires packed FOV");

        // Only valid for non-packed (flat-index) FOVs
        public ushort FlatIndex
        {
            get => !IsPacked ? _value
                                 : throw new InvalidOperationException("Packed FOV has no flat index");
        }

        // Raw value — useful for serialisation / dictionary keys
        public ushort AsUShort => _value;

        // -----------------------------------------------------------------------
        // Convenience: unpack to (row, col) using a known plate width
        // -----------------------------------------------------------------------
        public (byte Row, byte Column) ToRowCol(byte columnsPerRow)
        {
            if (columnsPerRow == 0)
                throw new ArgumentOutOfRangeException(nameof(columnsPerRow));
            if (IsPacked)
                return (Row, Column);

            // For a flat index, the column comes from the remainder: index 27 with 12 columns
            // gives row 2, column 3. Rows above 255 wrap when cast to byte.
            byte col = (byte)(_value % columnsPerRow);
            byte row = (byte)(_value / columnsPerRow);
            return (row, col);
        }

        // -----------------------------------------------------------------------
        // Equality / hashing
        // -----------------------------------------------------------------------
        public bool Equals(FovId other) => _value == other._value;
        public override bool Equals(object obj) => obj is FovId f && Equals(f);
        public override int GetHashCode() => _value;
        public static bool operator ==(FovId a, FovId b) => a._value == b._value;
        public static bool operator !=(FovId a, FovId b) => a._value != b._value;

        public override string ToString() => IsPacked ? $"({Row},{Column})" : $"idx {_value}";
    }
}
