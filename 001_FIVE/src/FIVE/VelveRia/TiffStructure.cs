using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;


namespace FIVE.VelveRia {
    /// <summary>
    /// Reads the structure of a TIFF file: its pages, and the entries of their Image File Directories.
    ///
    /// What this deliberately does not do is decode pixels. That is the codec's job.
    ///
    /// It handles both ordinary TIFF and BigTIFF, and both byte orders.
    /// </summary>
    internal sealed class TiffStructure : IDisposable
    {
        // The TIFF tags Five reads.
        public const ushort TagCompression = 259;
        public const ushort TagImageDescription = 270;
        public const ushort TagStripOffsets = 273;
        public const ushort TagXResolution = 282;
        public const ushort TagYResolution = 283;
        public const ushort TagResolutionUnit = 296;
        public const ushort TagStripByteCounts = 279;
        public const ushort TagSoftware = 305;
        public const ushort TagTileOffsets = 324;
        public const ushort TagTileByteCounts = 325;

        // A page with more than this many entries is damaged, and reading it would run off into unrelated
        // bytes.
        private const int MaxEntriesPerDirectory = 4096;
        // No tag Five reads comes close to this. It stops a damaged count allocating a damaged size.
        private const long MaxValueBytes = 512L * 1024 * 1024;

        private readonly FileStream _stream;

        public string Path { get; }
        public bool LittleEndian { get; }
        public bool BigTiff { get; }
        public long FirstDirectoryOffset { get; }

        private TiffStructure(FileStream stream, string path)
        {
            _stream = stream;
            Path = path;

            // Sixteen bytes cover a BigTIFF header, and allowShort lets a classic file shorter
            // than that still be read, since only its first 8 bytes are required.
            var header = ReadAt(0, 16, allowShort: true);
            if (header.Length < 8)
                throw new InvalidDataException("'" + System.IO.Path.GetFileName(path) + "' is too short to be a TIFF.");

            // The byte-order mark must be decided before anything else, because U16, U32 and U64
            // all read LittleEndian.
            if (header[0] == 'I' && header[1] == 'I') LittleEndian = true;
            else if (header[0] == 'M' && header[1] == 'M') LittleEndian = false;
            else throw new InvalidDataException("'" + System.IO.Path.GetFileName(path) + "' is not a TIFF.");

            ushort version = U16(header, 2);
            if (version == 42)
            {
                FirstDirectoryOffset = U32(header, 4);
            }
            else if (version == 43 && header.Length >= 16 && U16(header, 4) == 8)
            {
                BigTiff = true;
                FirstDirectoryOffset = (long)U64(header, 8);
            }
            else
            {
                throw new InvalidDataException("'" + System.IO.Path.GetFileName(path) + "' is not a TIFF.");
            }
        }

        /// <summary>
        /// Opens a TIFF for shared reading.
        /// </summary>
        public static TiffStructure Open(string path, int bufferSize = 64 * 1024)
        {
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing, and RandomAccess suits the jumps between directories and values.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                bufferSize, FileOptions.RandomAccess);
            try { return new TiffStructure(stream, path); }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// The text in the first Image File Directory's ImageDescription tag, or an empty string when the
        /// file cannot be read.
        /// </summary>
        public static string ReadFirstDescription(string path)
        {
          try
          {
            using TiffStructure tiff = Open(path, 4096);

            // An offset of zero means the file has no directory, which is treated as no
            // description.
            if (tiff.FirstDirectoryOffset <= 0) return "";
            TiffDirectory dir = tiff.ReadDirectory(tiff.FirstDirectoryOffset);
            return tiff.ReadAscii(dir, TagImageDescription);
          }
          catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                      ex is InvalidDataException || ex is ArgumentException)
          {
            // A registry payload is metadata, not pixels.
            return "";
          }
        }

        public void Dispose() { _stream.Dispose(); }

        // -------------------------------------------------------------------------------------
        //  Directories
        // -------------------------------------------------------------------------------------

        public TiffDirectory ReadDirectory(long offset)
        {
            if (offset <= 0 || offset >= _stream.Length)
                throw new InvalidDataException("'" + System.IO.Path.GetFileName(Path) + "' has a directory outside the file.");

            // Classic entries are 12 bytes with a 2-byte count and a 4-byte next pointer; BigTIFF
            // uses 20, 8 and 8. For example, 10 classic entries need 2 + 120 + 4 = 126 bytes.
            int countSize = BigTiff ? 8 : 2;
            int entrySize = BigTiff ? 20 : 12;
            int nextSize  = BigTiff ? 8 : 4;

            byte[] head = ReadAt(offset, countSize);
            long count = BigTiff ? (long)U64(head, 0) : U16(head, 0);

            // A damaged count would otherwise wander off into unrelated bytes.
            if (count <= 0 || count > MaxEntriesPerDirectory)
                throw new InvalidDataException("'" + System.IO.Path.GetFileName(Path) + "' has a damaged directory at byte " + offset + ".");

            // The count is at most 4096 here, so 4096 * 20 + 8 fits in an int; checked still
            // guards the arithmetic.
            byte[] body = ReadAt(offset + countSize, checked((int)count * entrySize + nextSize));

            var dir = new TiffDirectory
            {
                Offset = offset,
                NextOffset = (long)(BigTiff ? U64(body, (int)count * entrySize) : U32(body, (int)count * entrySize)),
            };

            for (int i = 0; i < count; i++)
            {
                int p = i * entrySize;
                ushort tag  = U16(body, p);
                ushort type = U16(body, p + 2);
                ulong n     = BigTiff ? U64(body, p + 4) : U32(body, p + 4);
                int valueAt = p + (BigTiff ? 12 : 8);

                int size = TypeSize(type);
                // An entry of an unknown type is skipped, because its value size, and so whether
                // it is inline, cannot be known.
                if (size == 0) continue;          // A type whose size is unknown.

                ulong bytes = (ulong)size * n;
                // A value fits in the entry when it is no wider than the pointer field, which is 4
                // bytes classic and 8 bytes BigTIFF, so nextSize doubles as that width. For
                // example, two SHORTs take 4 bytes and are inline in a classic file.
                if (bytes <= (ulong)nextSize)
                {
                    // The value is stored in the entry itself.
                    byte[] inline = new byte[bytes];
                    Array.Copy(body, valueAt, inline, 0, (int)bytes);
                    // A repeated tag overwrites the earlier entry, so the last one in the
                    // directory wins.
                    dir.Entries[tag] = new TiffEntry(tag, type, n, -1, inline);
                }
                else
                {
                    long at = (long)(BigTiff ? U64(body, valueAt) : U32(body, valueAt));
                    dir.Entries[tag] = new TiffEntry(tag, type, n, at, null);
                }
            }

            return dir;
        }

        /// <summary>
        /// Every Image File Directory in the file, in order.
        /// </summary>
        public IEnumerable<TiffDirectory> Directories(int max = int.MaxValue)
        {
            var seen = new HashSet<long>();
            long at = FirstDirectoryOffset;
            int read = 0;
            while (at > 0 && read < max && seen.Add(at))
            {
                // A loop in the chain, or nonsense in a pointer, must not read forever. seen.Add returns
                // false for an offset the chain has already visited.
                TiffDirectory dir = ReadDirectory(at);
                yield return dir;
                read++;
                at = dir.NextOffset;
            }
        }

        /// <summary>
        /// The raw bytes of an entry's value, wherever it is stored.
        /// </summary>
        public byte[] ReadValueBytes(TiffEntry entry)
        {
            if (entry.Inline != null) return entry.Inline;

            // The product is computed as ulong so that a damaged count cannot overflow before it
            // is compared with MaxValueBytes.
            ulong bytes = (ulong)TypeSize(entry.Type) * entry.Count;
            if (bytes > (ulong)MaxValueBytes)
                throw new InvalidDataException("Tag " + entry.Tag + " in '" + System.IO.Path.GetFileName(Path) + "' is too large (" + bytes + " bytes).");

            return ReadAt(entry.ValueOffset, (int)bytes);
        }

        public string ReadAscii(TiffDirectory directory, ushort tag)
        {
            if (!directory.Entries.TryGetValue(tag, out TiffEntry e)) return "";
            byte[] bytes = ReadValueBytes(e);

            // ASCII values are NUL-terminated. Trailing NULs are dropped.
            int len = bytes.Length;
            while (len > 0 && bytes[len - 1] == 0) len--;
            // The text is decoded as UTF-8, which leaves plain ASCII unchanged.
            return Encoding.UTF8.GetString(bytes, 0, len);
        }

        public long[] ReadIntegers(TiffDirectory directory, ushort tag)
        {
            if (!directory.Entries.TryGetValue(tag, out TiffEntry e)) return Array.Empty<long>();
            return DecodeIntegers(e.Type, ReadValueBytes(e), (long)e.Count);
        }

        public long ReadInteger(TiffDirectory directory, ushort tag, long fallback = 0)
        {
            var values = ReadIntegers(directory, tag);
            return values.Length > 0 ? values[0] : fallback;
        }

        public double ReadRational(TiffDirectory directory, ushort tag)
        {
            // Only the first RATIONAL is read, and a zero denominator gives 0 rather than
            // infinity. For example, 300/1 gives 300.0.
            if (!directory.Entries.TryGetValue(tag, out TiffEntry e) || e.Type != 5 || e.Count == 0) return 0;
            byte[] bytes = ReadValueBytes(e);
            uint num = U32(bytes, 0), den = U32(bytes, 4);
            return den == 0 ? 0 : (double)num / den;
        }

        /// <summary>
        /// Turns the integer values of any of the TIFF's integer types into longs.
        /// </summary>
        internal long[] DecodeIntegers(ushort type, byte[] bytes, long count)
        {
            int size = TypeSize(type);
            // Types 2, 5 and 10 to 12 still have a size, so they fall through to the default arm
            // and decode as 0.
            if (size == 0 || count <= 0) return Array.Empty<long>();

            var values = new long[count];
            for (int i = 0; i < count; i++)
            {
                int at = i * size;
                values[i] = type switch
                {
                    1 or 7   => bytes[at],
                    6        => (sbyte)bytes[at],
                    3        => U16(bytes, at),
                    8        => (short)U16(bytes, at),
                    4 or 13  => U32(bytes, at),
                    9        => (int)U32(bytes, at),
                    16 or 18 => (long)U64(bytes, at),
                    17       => (long)U64(bytes, at),
                    _        => 0,
                };
            }
            return values;
        }

        // -------------------------------------------------------------------------------------
        //  Raw image data
        // -------------------------------------------------------------------------------------

        /// <summary>
        /// Copies a run of the file's raw bytes to a stream, without decoding them.
        /// </summary>
        public void CopyBytes(long offset, long count, Stream destination, byte[] buffer)
        {
            // The range is checked against the file length before copying, so a damaged offset
            // fails clearly instead of copying a short run.
            if (offset < 0 || count < 0 || offset + count > _stream.Length)
                throw new InvalidDataException("'" + System.IO.Path.GetFileName(Path) + "' has image data outside the file.");

            _stream.Position = offset;
            long remaining = count;
            while (remaining > 0)
            {
                int n = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (n <= 0) throw new EndOfStreamException("'" + System.IO.Path.GetFileName(Path) + "' ended inside its image data.");
                destination.Write(buffer, 0, n);
                remaining -= n;
            }
        }

        // -------------------------------------------------------------------------------------
        //  I/O
        // -------------------------------------------------------------------------------------

        public static int TypeSize(ushort type) => type switch
        {
            1 or 2 or 6 or 7 => 1,   // BYTE, ASCII, SBYTE, UNDEFINED
            3 or 8 => 2,             // SHORT, SSHORT
            4 or 9 or 11 or 13 => 4, // LONG, SLONG, FLOAT, IFD
            5 or 10 or 12 => 8,      // RATIONAL, SRATIONAL, DOUBLE
            16 or 17 or 18 => 8,     // LONG8, SLONG8, IFD8
            _ => 0,
        };

        private byte[] ReadAt(long offset, int count, bool allowShort = false)
        {
            var buf = new byte[count];
            _stream.Position = offset;
            int got = 0;
            while (got < count)
            {
                int n = _stream.Read(buf, got, count - got);
                // Stopping at the end of the file leaves got short, and that is handled below
                // rather than looping forever.
                if (n <= 0) break;
                got += n;
            }
            if (got != count)
            {
                // Only the header read asks for a short result, because its real length decides
                // between classic TIFF and BigTIFF.
                if (allowShort) return buf.AsSpan(0, got).ToArray();
                throw new InvalidDataException("'" + System.IO.Path.GetFileName(Path) + "' ended early (needed " + count + " bytes at " + offset + ").");
            }
            return buf;
        }

        internal ushort U16(byte[] bytes, int at)
            => LittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at))
                            : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at));

        internal uint U32(byte[] bytes, int at)
            => LittleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at))
                            : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at));

        internal ulong U64(byte[] bytes, int at)
            => LittleEndian ? BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(at))
                            : BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(at));
    }

    /// <summary>
    /// Writes a single standalone TIFF that reuses one IFD and its existing pixel data.
    ///
    /// The result is byte-for-byte the image data the source file had. Only a small header and a directory
    /// are new.
    /// </summary>
    internal static class TiffSingleImageWriter
    {
        // ImageDescription is replaced with the registry payload. Everything else that changes how an
        // image is decoded is copied verbatim.
        private static readonly ushort[] CopiedTags =
        {
            256, 257, 258, 259, 262, 266, 274, 277, 278, 282, 283, 284, 296, 317, 320, 322, 323, 338, 339, 347,
            529, 530, 531, 532,
        };

        // ---------- codecs Five can decode --------------------------------------------------
        //
        // The pixel data is copied out exactly as the source wrote it, so a file with a compression Five
        // cannot decode would be imported as a file it then refuses to open. Refusing it here, by name,
        // is the cheap way to say so instead.
        public static bool IsDecodableCompression(long compression) => compression switch
        {
            1     => true,   // Uncompressed
            5     => true,   // LZW
            7     => true,   // JPEG
            8     => true,   // Deflate (Adobe)
            32773 => true,   // PackBits
            32946 => true,   // Deflate
            _     => false,
        };

        /// <summary>
        /// Copies one image's pixel data and writes a fresh directory around it.
        /// </summary>
        public static long Write(
            TiffStructure source,
            TiffDirectory directory,
            string        destinationPath,
            string        description,
            byte[]        buffer)
        {
            bool tiled = directory.Entries.ContainsKey(TiffStructure.TagTileOffsets);
            long[] offsets = source.ReadIntegers(directory,
                tiled ? TiffStructure.TagTileOffsets : TiffStructure.TagStripOffsets);
            long[] counts  = source.ReadIntegers(directory,
                tiled ? TiffStructure.TagTileByteCounts : TiffStructure.TagStripByteCounts);

            // Every strip or tile needs exactly one byte count, so mismatched lengths cannot be
            // paired.
            if (offsets.Length == 0 || offsets.Length != counts.Length)
                throw new InvalidDataException("An image in '" + Path.GetFileName(source.Path) + "' has no usable pixel offsets.");

            // A missing Compression tag defaults to 1, which means uncompressed.
            long compression = source.ReadInteger(directory, TiffStructure.TagCompression, 1);
            if (!IsDecodableCompression(compression))
                throw new InvalidDataException(
                    "'" + Path.GetFileName(source.Path) + "' uses TIFF compression " + compression +
                    ", which Five cannot decode.");

            // A classic TIFF addresses 4 gigabytes. Anything larger cannot be represented in this form,
            // and truncating would produce a file that registers without complaint and then will not open.
            if (counts.Sum() > 0xFBFFFFFFL)
                throw new InvalidDataException("An image in '" + Path.GetFileName(source.Path) + "' is larger than a classic TIFF can hold.");
            bool little = source.LittleEndian;

            // Copy every listed tag the source image has.
            var copied = new List<(ushort tag, ushort type, uint count, byte[] value)>();
            foreach (ushort tag in CopiedTags)
            {
                if (!directory.Entries.TryGetValue(tag, out TiffEntry e)) continue;
                byte[] value = source.ReadValueBytes(e);

                // BigTIFF 64-bit values are narrowed to LONG. A value above 4 GiB cannot be represented in
                // this classic wrapper, so it fails rather than being truncated.
                ushort type = e.Type;
                // Types 16, 17 and 18 exist only in BigTIFF, so they must be narrowed before a
                // classic reader can use them. A value of 4 GiB or more throws OverflowException.
                if (type is 16 or 17 or 18)
                {
                    value = EncodeLongs(source.DecodeIntegers(type, value, (long)e.Count)
                        .Select(v => checked((uint)v)).ToArray(), little);
                    type = 4;
                }
                copied.Add((tag, type, checked((uint)e.Count), value));
            }

            // CreateNew refuses to overwrite an existing file, so a name clash fails instead of
            // replacing an earlier import.
            using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1024 * 1024);

            // Header. The directory goes at the end, so that it can point straight at the copied offsets
            // without having to rewrite them.
            output.Write(little ? new byte[] { (byte)'I', (byte)'I', 42, 0, 0, 0, 0, 0 }
                                : new byte[] { (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 0 });

            uint[] newOffsets = new uint[offsets.Length];
            for (int i = 0; i < offsets.Length; i++)
            {
                // Each strip or tile is placed where the output currently ends, so the new offsets
                // follow their copy order.
                newOffsets[i] = checked((uint)output.Position);
                source.CopyBytes(offsets[i], counts[i], output, buffer);
            }

            // The offsets and byte counts are always rewritten, which is why those tags are not in
            // CopiedTags.
            copied.Add((tiled ? TiffStructure.TagTileOffsets : TiffStructure.TagStripOffsets, 4, (uint)newOffsets.Length, EncodeLongs(newOffsets, little)));
            copied.Add((tiled ? TiffStructure.TagTileByteCounts : TiffStructure.TagStripByteCounts, 4, (uint)counts.Length,     EncodeLongs(counts.Select(c => checked((uint)c)).ToArray(), little)));

            FinishTiff(output, copied, description, little);
            return output.Length;
        }

        /// <summary>
        /// Writes an uncompressed one-sample TIFF from decoded pixels.
        /// </summary>
        /// <param name="pixels">Raw, row-major pixels. Each 16-bit sample must be little-endian.</param>
        /// <param name="bitsPerSample">8 or 16.</param>
        public static long WriteRaw(string destinationPath, int width, int height, int bitsPerSample, ReadOnlySpan<byte> pixels, string description)
        {
            if (bitsPerSample is not (8 or 16))
                throw new ArgumentOutOfRangeException(nameof(bitsPerSample), "Only 8- and 16-bit images are written.");

            // A 16-bit sample takes two bytes. For example, 512 x 512 at 16 bits needs 524288
            // bytes.
            long expected = (long)width * height * (bitsPerSample / 8);
            if (pixels.Length != expected)
                throw new ArgumentException(
                    $"Expected {expected} pixel bytes for {width} x {height} at {bitsPerSample} bits, got {pixels.Length}.",
                    nameof(pixels));

            using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1024 * 1024);

            // The header is always little-endian, which matches the little-endian 16-bit samples
            // the caller must supply.
            output.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 0, 0, 0, 0 });
            uint pixelAt = (uint)output.Position;
            output.Write(pixels);

            var entries = new List<(ushort, ushort, uint, byte[])>
            {
                (256, 4, 1, EncodeLongs(new[] { (uint)width }, true)),     // ImageWidth
                (257, 4, 1, EncodeLongs(new[] { (uint)height }, true)),    // ImageLength
                (258, 3, 1, EncodeShort((ushort)bitsPerSample, true)),     // BitsPerSample
                (259, 3, 1, EncodeShort(1, true)),                         // Compression: none
                (262, 3, 1, EncodeShort(1, true)),                         // Photometric: MinIsBlack
                (273, 4, 1, EncodeLongs(new[] { pixelAt }, true)),         // StripOffsets
                (277, 3, 1, EncodeShort(1, true)),                         // SamplesPerPixel
                (278, 4, 1, EncodeLongs(new[] { (uint)height }, true)),    // RowsPerStrip
                (279, 4, 1, EncodeLongs(new[] { checked((uint)pixels.Length) }, true)), // StripByteCounts
                (284, 3, 1, EncodeShort(1, true)),                         // PlanarConfig: chunky
                (339, 3, 1, EncodeShort(1, true)),                         // SampleFormat: unsigned
            };

            FinishTiff(output, entries, description, little: true);
            return output.Length;
        }

        // ---------- shared --------------------------------------------------------------------

        private static void FinishTiff(FileStream output, List<(ushort tag, ushort type, uint count, byte[] value)> entries,
            string description, bool little)
        {
            // The registry record itself.
            byte[] descriptionBytes = Encoding.UTF8.GetBytes(description + "\0");
            entries.Add((TiffStructure.TagImageDescription, 2, (uint)descriptionBytes.Length, descriptionBytes));

            byte[] who = Encoding.ASCII.GetBytes("Five\0");
            entries.Add((TiffStructure.TagSoftware, 2, (uint)who.Length, who));

            // TIFF requires a directory's entries in ascending tag order.
            entries.Sort((a, b) => a.tag.CompareTo(b.tag));

            // Values wider than 4 bytes cannot live in the entry, so they are written out first and the
            // entry points at them.
            var valueOffsets = new uint[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].value.Length <= 4) continue;
                // Values start on word boundaries, as TIFF requires for offsets.
                if ((output.Position & 1) != 0) output.WriteByte(0);
                valueOffsets[i] = checked((uint)output.Position);
                output.Write(entries[i].value);
            }

            // The directory itself must also begin on a word boundary.
            if ((output.Position & 1) != 0) output.WriteByte(0);
            uint directoryAt = checked((uint)output.Position);

            var dir = new byte[2 + entries.Count * 12 + 4];
            Put16(dir, 0, (ushort)entries.Count, little);
            for (int i = 0; i < entries.Count; i++)
            {
                int p = 2 + i * 12;
                Put16(dir, p, entries[i].tag, little);
                Put16(dir, p + 2, entries[i].type, little);
                Put32(dir, p + 4, entries[i].count, little);
                // An inline value is placed in the low bytes of the 4-byte field, and the rest
                // stays zero.
                if (entries[i].value.Length <= 4)
                    Array.Copy(entries[i].value, 0, dir, p + 8, entries[i].value.Length);
                else
                    Put32(dir, p + 8, valueOffsets[i], little);
            }
            output.Write(dir);

            // Only now is the directory offset known, so it is patched into the header at byte 4.
            // The stream is then returned to the end, so the length the caller reads is the full
            // file.
            output.Position = 4;
            var pointer = new byte[4];
            Put32(pointer, 0, directoryAt, little);
            output.Write(pointer);
            output.Position = output.Length;
        }

        private static byte[] EncodeShort(ushort value, bool little)
        {
            var b = new byte[2];
            Put16(b, 0, value, little);
            return b;
        }

        private static byte[] EncodeLongs(uint[] values, bool little)
        {
            var b = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++) Put32(b, i * 4, values[i], little);
            return b;
        }

        private static void Put16(byte[] bytes, int at, ushort value, bool little)
        {
            if (little) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(at), value);
            else BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(at), value);
        }

        private static void Put32(byte[] bytes, int at, uint value, bool little)
        {
            if (little) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at), value);
            else BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(at), value);
        }
    }
}
