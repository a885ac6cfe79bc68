using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;

namespace FIVE_Tools_Main.FIVE;

/// <summary>
/// Byte-oriented fast path for tab-delimited SEG partitions. It returns false for
/// anything it cannot handle so the caller can fall back to the slower path.
/// </summary>
internal static class SegByteProjectionCompiler
{
    /// <summary>
    /// Upper bound on columns in both the canonical header and each source header. It also bounds
    /// the per-row offset arrays that ProjectRange stackallocs: with 2048 columns plus 16 spare,
    /// two int arrays of 2064 entries take 16,512 bytes of stack per worker.
    /// </summary>
    private const int MaxHeaderColumns = 2048;
    /// <summary>
    /// 1 GiB plus 256 MiB, that is 1,342,177,280 bytes, held in one rented array. It stays below
    /// int.MaxValue, which the int cast and int offsets in PooledByteFile.Read and the scanners
    /// rely on.
    /// </summary>
    private const long MaxFastPathFileBytes = 1024L * 1024 * 1024 + 256L * 1024 * 1024;
    /// <summary>
    /// Count of TryCompile runs that closed their output; incremented with Interlocked so
    /// concurrent calls do not lose counts.
    /// </summary>
    internal static long SuccessfulCompilations;

    /// <summary>
    /// Rule for a canonical column whose projected cell is blank: copy the value under
    /// FromSourceHeader, fall back to Constant, or, with DeriveFolder, write the name of the folder
    /// in the source value's path. Headers are matched after SegCompiler.NormalizeHeader.
    /// </summary>
    internal readonly record struct SynthFill(
        string DestHeader,
        string? FromSourceHeader,
        string? Constant,
        bool DeriveFolder);

    /// <summary>
    /// One input file and the fill rules that apply to its rows.
    /// </summary>
    internal sealed record FileSpec(string Path, IReadOnlyList<SynthFill> Fills);

    /// <summary>
    /// A SynthFill bound to column indices for one file: DestCol in the canonical header,
    /// FromSrcCol in the file's header or -1 when absent, and Constant already encoded as UTF-8 so
    /// rows can copy it without re-encoding.
    /// </summary>
    private readonly record struct ResolvedFill(
        int DestCol,
        int FromSrcCol,
        byte[] Constant,
        bool DeriveFolder);

    /// <summary>
    /// Stops at the first path that fails the peek; an empty sequence counts as eligible.
    /// </summary>
    internal static bool AllFilesEligible(IEnumerable<string> paths)
    {
        foreach (string path in paths)
            if (!PeekEligible(path))
                return false;
        return true;
    }

    // Cheap rejection so a fallback search/convert run never loads files it is
    // about to discard. A UTF-16 BOM or a NUL byte in the header line rejects here.
    private static bool PeekEligible(string path)
    {
        // Any exception while probing counts as not eligible rather than propagating to the
        // caller.
        try
        {
            if (!IsFastPathFileLengthEligible(new FileInfo(path)))
                return false;

            // Only the start of the file is read, so the header line must fit in this rented
            // block, which holds at least 64 KiB.
            byte[] peek = ArrayPool<byte>.Shared.Rent(64 * 1024);
            try
            {
                int read;
                using (FileStream s = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    64 * 1024, FileOptions.SequentialScan))
                    read = s.Read(peek, 0, peek.Length);

                // Fewer than 2 bytes are rejected before the BOM test, which reads the first two
                // bytes.
                if (read < 2)
                    return false;
                if (peek[0] == 0xFF && peek[1] == 0xFE || peek[0] == 0xFE && peek[1] == 0xFF)
                    return false;

                // A UTF-8 BOM is skipped so the header checks start at the first byte after it.
                int header = read >= 3 && peek[0] == 0xEF && peek[1] == 0xBB && peek[2] == 0xBF ? 3 : 0;
                ReadOnlySpan<byte> headRegion = peek.AsSpan(header, read - header);
                int firstNewline = headRegion.IndexOf((byte)'\n');
                ReadOnlySpan<byte> headLine = firstNewline >= 0
                    ? headRegion[..firstNewline]
                    : headRegion;
                // No newline in a completely filled block means the header line is longer than the
                // peek and cannot be checked, so the file is rejected; a shorter file with no
                // newline is judged on its whole content.
                if (firstNewline < 0 && read == peek.Length)
                    return false;
                if (headLine.IndexOf((byte)0) >= 0)
                    return false;
                // A header without a tab has only one column, and such files are left to the
                // slower path.
                return headLine.IndexOf((byte)'\t') >= 0;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(peek);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shared by PeekEligible and PooledByteFile.Read so both apply the same size rule: the file
    /// must exist, be non-empty and not exceed MaxFastPathFileBytes.
    /// </summary>
    private static bool IsFastPathFileLengthEligible(FileInfo info)
    {
        return info.Exists && info.Length > 0 && info.Length <= MaxFastPathFileBytes;
    }

    /// <summary>
    /// Writes the output in one pass over the files in the given order. A false result means the
    /// caller should use the slower path; in that case Fail has disposed the writer and tried to
    /// delete the output.
    /// </summary>
    internal static bool TryCompile(
        IReadOnlyList<FileSpec> files,
        IReadOnlyList<string> canonicalHeader,
        string outputPath)
    {
        // Empty inputs leave nothing to project and are handed back to the caller.
        if (files == null || files.Count == 0 || canonicalHeader == null || canonicalHeader.Count == 0)
            return false;
        if (canonicalHeader.Count > MaxHeaderColumns)
            return false;

        Dictionary<string, int> canonicalIndex = SegCompiler.BuildHeaderIndex(canonicalHeader);
        // Chunks per file follow the core count but stay between 2 and 8: 1 core gives 2 chunks,
        // 16 cores give 8. BuildChunks may still produce fewer.
        int chunksPerFile = Math.Clamp(Environment.ProcessorCount, 2, 8);

        PooledByteWriter? output = null;
        // Set only after the writer constructor returns, so a failure to open the output does not
        // delete a file already at that path.
        bool outputCreated = false;
        try
        {
            output = new PooledByteWriter(outputPath);
            outputCreated = true;

            // Emit the UTF-8 BOM ahead of the header.
            byte[] preamble = Encoding.UTF8.GetPreamble();
            if (preamble.Length > 0)
                output.Write(preamble);

            // The header comes from the canonical names, not from any source file, so the rows of
            // every file are projected onto this one column order.
            WriteHeaderBytes(output, canonicalHeader);

            // Files are handled one at a time in list order, and parallel work happens only across
            // chunks of the current file. The file's pooled buffer is returned when the using
            // scope ends.
            foreach (FileSpec spec in files)
            {
                using PooledByteFile file = PooledByteFile.Read(spec.Path);
                // A source header with more columns than the cap aborts the whole compile and
                // deletes the output, rather than skipping the file.
                if (file.Header.Length == 0 || file.Header.Length > MaxHeaderColumns)
                {
                    return Fail(ref output, outputPath);
                }

                Dictionary<string, int> sourceIndex = SegCompiler.BuildHeaderIndex(file.Header);
                // Canonical columns missing from this file map to -1 and are written empty unless
                // a fill covers them.
                int[] destToSource = BuildDestToSource(canonicalHeader, sourceIndex);
                ResolvedFill[] fills = ResolveFills(spec.Fills, canonicalIndex, sourceIndex, file);
                // Maps each canonical column to its index in fills, or -1 where no fill applies.
                int[] destFill = BuildDestFillMap(canonicalHeader.Count, fills);
                // Rows may carry up to 16 more fields than the header. A row with more throws from
                // AddField, which fails the compile and sends the caller to the slower path.
                int offsetCapacity = file.Header.Length + 16;

                List<(int Start, int End)> chunks = BuildChunks(file, chunksPerFile);
                // A file with nothing after its header line adds no rows.
                if (chunks.Count == 0)
                    continue;

                // Each worker stores its buffer in its own slot, so no locking is needed and slot
                // order matches file order.
                ChunkBufferByteWriter[] chunkOutputs = new ChunkBufferByteWriter[chunks.Count];
                try
                {
                    // Each chunk starts at a line start and ends at a line start or at the end of
                    // data, so workers never split a row and only read the shared inputs.
                    Parallel.For(0, chunks.Count, i =>
                    {
                        ChunkBufferByteWriter chunkOutput = new();
                        ProjectRange(
                            file,
                            chunkOutput,
                            chunks[i].Start,
                            chunks[i].End,
                            offsetCapacity,
                            destToSource,
                            destFill,
                            fills);
                        chunkOutputs[i] = chunkOutput;
                    });

                    // Copying in index order keeps rows in source order, whatever order the
                    // workers finished in.
                    for (int i = 0; i < chunkOutputs.Length; i++)
                        chunkOutputs[i].CopyTo(output);
                }
                finally
                {
                    // Runs even when a worker throws; slots of chunks that never finished are
                    // null, hence the null check.
                    foreach (ChunkBufferByteWriter buffer in chunkOutputs)
                        buffer?.Dispose();
                }
            }

            // Disposing flushes the last buffered bytes and closes the file before success is
            // counted. Clearing output keeps the catch block from disposing it a second time.
            output.Dispose();
            output = null;
            Interlocked.Increment(ref SuccessfulCompilations);
            return true;
        }
        catch
        {
            // A failure must never leave a partial SEG behind; returning false
            // lets the caller fall back.
            return Fail(ref output, outputCreated ? outputPath : null);
        }
    }


    /// <summary>
    /// Always returns false so callers can write return Fail(...). It clears the caller's writer
    /// through ref so no later code touches a disposed writer, and it deletes outputPath when one
    /// is given; a null path leaves any existing file alone.
    /// </summary>
    private static bool Fail(ref PooledByteWriter? writer, string? outputPath)
    {
        try
        {
            writer?.Dispose();
        }
        catch
        {
            // Preserve the original fallback decision even if cleanup fails.
        }

        writer = null;
        if (!string.IsNullOrEmpty(outputPath))
        {
            try
            {
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
            }
            catch
            {
                // A later successful write will overwrite this path.
            }
        }
        return false;
    }
    /// <summary>
    /// Looks up each canonical name, after NormalizeHeader, in the source index. For example, a
    /// source index of {A:1, C:0}, keyed by normalized names, turns canonical [A, B, C] into [1,
    /// -1, 0].
    /// </summary>
    private static int[] BuildDestToSource(
        IReadOnlyList<string> canonicalHeader,
        Dictionary<string, int> sourceIndex)
    {
        int[] map = new int[canonicalHeader.Count];
        for (int c = 0; c < canonicalHeader.Count; c++)
        {
            map[c] = sourceIndex.TryGetValue(SegCompiler.NormalizeHeader(canonicalHeader[c]), out int source)
                ? source
                : -1;
        }
        return map;
    }

    /// <summary>
    /// Binds each fill rule to this file's columns. Rules whose destination is not in the canonical
    /// header are dropped, so indices into the result refer only to the rules that were kept.
    /// </summary>
    private static ResolvedFill[] ResolveFills(
        IReadOnlyList<SynthFill> fills,
        Dictionary<string, int> canonicalIndex,
        Dictionary<string, int> sourceIndex,
        PooledByteFile file)
    {
        if (fills == null || fills.Count == 0)
            return Array.Empty<ResolvedFill>();

        List<ResolvedFill> resolved = new(fills.Count);
        foreach (SynthFill fill in fills)
        {
            if (!canonicalIndex.TryGetValue(SegCompiler.NormalizeHeader(fill.DestHeader), out int destCol))
                continue;

            // Stays -1 when the rule names no source header or this file lacks that column, and
            // WriteLine then has no source value for the rule.
            int fromSrcCol = -1;
            if (!string.IsNullOrEmpty(fill.FromSourceHeader)
                && sourceIndex.TryGetValue(SegCompiler.NormalizeHeader(fill.FromSourceHeader), out int source))
            {
                fromSrcCol = source;
            }

            string constant = fill.Constant ?? string.Empty;
            // A DeriveFolder rule with no constant gets one from DeriveFolderFallback, computed
            // once per file here rather than once per row.
            if (fill.DeriveFolder && constant.Length == 0)
                constant = DeriveFolderFallback(file, fromSrcCol);

            resolved.Add(new ResolvedFill(destCol, fromSrcCol, Encoding.UTF8.GetBytes(constant), fill.DeriveFolder));
        }
        return resolved.ToArray();
    }

    /// <summary>
    /// When two rules target the same column, the later one in fills wins, because its index
    /// overwrites the earlier one.
    /// </summary>
    private static int[] BuildDestFillMap(int destCount, ResolvedFill[] fills)
    {
        int[] map = new int[destCount];
        for (int i = 0; i < destCount; i++)
            map[i] = -1;
        for (int i = 0; i < fills.Length; i++)
        {
            if (fills[i].DestCol >= 0 && fills[i].DestCol < destCount)
                map[fills[i].DestCol] = i;
        }
        return map;
    }

    /// <summary>
    /// Returns the folder name from the first data row whose source cell yields one. Otherwise, or
    /// when there is no source column, it returns the name of the folder above the file's
    /// directory, for example run1 for /data/run1/seg/part.seg, or SEG when the path has no such
    /// folder.
    /// </summary>
    private static string DeriveFolderFallback(PooledByteFile file, int cropImageNameSrc)
    {
        if (cropImageNameSrc >= 0)
        {
            // The rented arrays hold at least 1024 entries. A row with more fields throws in
            // ParseTabFields, and the catch below ends the scan.
            int[] fieldStarts = ArrayPool<int>.Shared.Rent(1024);
            int[] fieldLengths = ArrayPool<int>.Shared.Rent(1024);
            try
            {
                foreach (ReadOnlyMemory<byte> lineMemory in EnumerateDataLines(file))
                {
                    ReadOnlySpan<byte> line = lineMemory.Span;
                    int fieldCount = ParseTabFields(line, fieldStarts, fieldLengths);
                    // Rows too short to reach the source column are skipped rather than treated as
                    // a failure.
                    if (cropImageNameSrc >= fieldCount)
                        continue;
                    if (TryExtractFolderName(line.Slice(fieldStarts[cropImageNameSrc], fieldLengths[cropImageNameSrc]), out ReadOnlySpan<byte> folder))
                        return Encoding.UTF8.GetString(folder);
                }
            }
            catch
            {
                // Fall through to the parent-folder default below.
            }
            finally
            {
                ArrayPool<int>.Shared.Return(fieldStarts);
                ArrayPool<int>.Shared.Return(fieldLengths);
            }
        }

        return Directory.GetParent(file.Path)?.Parent?.Name ?? "SEG";
    }

    /// <summary>
    /// Lazily yields every line after the first as a slice of the file's buffer, without its LF or
    /// a CR before it. The slices are valid only while the file is not disposed. Lines split only
    /// on LF, and a final newline yields no trailing empty line.
    /// </summary>
    private static IEnumerable<ReadOnlyMemory<byte>> EnumerateDataLines(PooledByteFile file)
    {
        int start = 0;
        bool firstLine = true;
        byte[] buffer = file.Buffer;
        int length = file.Length;

        while (start < length)
        {
            int relativeNewline = buffer.AsSpan(start, length - start).IndexOf((byte)'\n');
            int lineEnd = relativeNewline >= 0 ? start + relativeNewline : length;
            // A CR right before the LF is excluded from the content, so CRLF and LF files give the
            // same lines.
            int lineContentEnd = lineEnd > start && buffer[lineEnd - 1] == (byte)'\r'
                ? lineEnd - 1
                : lineEnd;

            // The first line is the header and is not yielded.
            if (!firstLine)
                yield return new ReadOnlyMemory<byte>(buffer, start, lineContentEnd - start);

            firstLine = false;
            start = relativeNewline >= 0 ? lineEnd + 1 : length;
        }
    }

    /// <summary>
    /// Splits on every tab with no quote handling and returns the field count, one more than the
    /// tab count. For example, a, tab, tab, b gives starts [0, 2, 3], lengths [1, 0, 1] and a count
    /// of 3. An empty line gives one empty field.
    /// </summary>
    private static int ParseTabFields(ReadOnlySpan<byte> line, int[] starts, int[] lengths)
    {
        int count = 0;
        int start = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] != (byte)'\t')
                continue;
            // Throws rather than writing past the caller's arrays; the check after the loop covers
            // the field after the last tab.
            if (count >= starts.Length)
                throw new InvalidOperationException("Row has more fields than parser capacity.");
            starts[count] = start;
            lengths[count] = i - start;
            count++;
            start = i + 1;
        }
        if (count >= starts.Length)
            throw new InvalidOperationException("Row has more fields than parser capacity.");
        starts[count] = start;
        lengths[count] = line.Length - start;
        return count + 1;
    }

    /// <summary>
    /// Writes the names joined by tabs, escaping each one that holds a tab, line break or quote and
    /// writing null names as empty, then ends the line with the platform newline.
    /// </summary>
    private static void WriteHeaderBytes(PooledByteWriter writer, IReadOnlyList<string> header)
    {
        for (int i = 0; i < header.Count; i++)
        {
            if (i > 0)
                writer.WriteByte((byte)'\t');
            ReadOnlySpan<byte> value = Encoding.UTF8.GetBytes(header[i] ?? string.Empty);
            WriteEscaped(writer, value);
        }
        WriteNewLine(writer);
    }

    /// <summary>
    /// Splits the bytes after the header line into up to chunksPerFile ranges, each starting at a
    /// line start. Cut targets fall at even fractions of the data and move forward to the next line
    /// start: data from 100 to 1100 with 4 chunks gives targets 350, 600 and 850. A boundary that
    /// does not move past the previous one, or that reaches the end, is skipped, so long lines can
    /// leave fewer chunks.
    /// </summary>
    private static List<(int Start, int End)> BuildChunks(PooledByteFile file, int chunksPerFile)
    {
        List<(int Start, int End)> chunks = new();
        int dataStart = FindDataStart(file.Buffer, file.Length);
        // A file that is header only, or has no line break at all, has no data rows.
        if (dataStart >= file.Length)
            return chunks;

        if (chunksPerFile <= 1)
        {
            chunks.Add((dataStart, file.Length));
            return chunks;
        }

        int start = dataStart;
        long byteCount = file.Length - dataStart;
        for (int i = 1; i < chunksPerFile; i++)
        {
            // The product is computed as a long because byteCount times i can exceed the int range
            // for files near the size cap; the checked cast throws if the result does not fit.
            int target = checked((int)(dataStart + byteCount * i / chunksPerFile));
            int boundary = FindNextLineStart(file.Buffer, target, file.Length);
            if (boundary <= start || boundary >= file.Length)
                continue;
            chunks.Add((start, boundary));
            start = boundary;
        }

        // The last range runs to the end of data, including a final row with no line break.
        if (start < file.Length)
            chunks.Add((start, file.Length));
        return chunks;
    }

    private static int FindDataStart(byte[] buffer, int length)
    {
        return FindNextLineStart(buffer, 0, length);
    }

    /// <summary>
    /// Returns the index just after the first LF, lone CR or CRLF at or after target, or length
    /// when none follows. Consuming the LF of a CRLF keeps a chunk from starting on that LF, where
    /// ApplyDelimiter would see an empty row.
    /// </summary>
    private static int FindNextLineStart(byte[] buffer, int target, int length)
    {
        int cursor = Math.Clamp(target, 0, length);
        while (cursor < length)
        {
            byte value = buffer[cursor++];
            if (value == (byte)'\n')
                return cursor;
            if (value == (byte)'\r')
            {
                if (cursor < length && buffer[cursor] == (byte)'\n')
                    cursor++;
                return cursor;
            }
        }
        return length;
    }

    /// <summary>
    /// Projects the rows in [rangeStart, rangeEnd) into writer. The range must begin at a line
    /// start, because its first byte is taken as the start of a row. The scanners stop at rangeEnd,
    /// so a row is never continued past the chunk.
    /// </summary>
    private static void ProjectRange<TWriter>(
        PooledByteFile file,
        TWriter writer,
        int rangeStart,
        int rangeEnd,
        int offsetCapacity,
        int[] destToSource,
        int[] destFill,
        ResolvedFill[] fills)
        where TWriter : IByteWriter
    {
        unsafe
        {
            // Field offsets for the current row live on this worker's stack, offsetCapacity ints
            // each, and are reused for every row.
            int* starts = stackalloc int[offsetCapacity];
            int* lengths = stackalloc int[offsetCapacity];

            rangeStart = Math.Clamp(rangeStart, 0, file.Length);
            rangeEnd = Math.Clamp(rangeEnd, rangeStart, file.Length);
            if (rangeStart >= rangeEnd)
                return;

            int length = rangeEnd;
            int lineStart = rangeStart;
            int fieldStart = rangeStart;
            int fieldCount = 0;
            bool rowHasQuote = false;

            // Pins the pooled array so the scanners and row spans can use raw pointers into it.
            fixed (byte* buffer = file.Buffer)
            {
                int scan = rangeStart;
                // Picks the widest vector compare the hardware accelerates. All three paths end in
                // ScanScalar and feed the same ApplyDelimiter.
                if (Vector256.IsHardwareAccelerated)
                {
                    ScanAvx2(scan, length, buffer, ref lineStart, ref fieldStart, starts, lengths,
                        offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills,
                        length);
                }
                else if (Vector128.IsHardwareAccelerated)
                {
                    ScanSse(scan, length, buffer, ref lineStart, ref fieldStart, starts, lengths,
                        offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills,
                        length);
                }
                else
                {
                    ScanScalar(scan, length, buffer, ref lineStart, ref fieldStart, starts, lengths,
                        offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills,
                        length);
                }

                // A row not ended by a line break, such as the last row of a file with no final
                // newline, is still open here; its last field is closed at the range end and the
                // row is written. When the range ends just after a line break, lineStart equals
                // length and nothing is written.
                if (lineStart < length)
                {
                    AddField(lineStart, fieldStart, length, starts, lengths, offsetCapacity, ref fieldCount);
                    ReadOnlySpan<byte> line = new ReadOnlySpan<byte>(buffer + lineStart, length - lineStart);
                    WriteLine(writer, line, starts, lengths, fieldCount, destToSource, destFill, fills, rowHasQuote);
                }
            }
        }
    }

    /// <summary>
    /// Records one field as an offset from the row start plus a length, so WriteLine can slice the
    /// row span. For example, a field from 14 to 17 in a row starting at 10 is stored as start 4,
    /// length 3. Throws once the row already has capacity fields.
    /// </summary>
    private static unsafe void AddField(
        int lineStart,
        int fieldStart,
        int fieldEnd,
        int* starts,
        int* lengths,
        int capacity,
        ref int fieldCount)
    {
        if (fieldCount >= capacity)
            throw new InvalidOperationException("Row has more fields than the projection allocated capacity for.");
        starts[fieldCount] = fieldStart - lineStart;
        lengths[fieldCount] = fieldEnd - fieldStart;
        fieldCount = fieldCount + 1;
    }

    /// <summary>
    /// Writes one output row in canonical order. Each cell is the mapped source field, or empty
    /// when the column is unmapped or the row is too short. Source fields that no canonical column
    /// maps to are not written.
    /// </summary>
    private static unsafe void WriteLine<TWriter>(
        TWriter writer,
        ReadOnlySpan<byte> line,
        int* starts,
        int* lengths,
        int fieldCount,
        int[] destToSource,
        int[] destFill,
        ResolvedFill[] fills,
        bool rowHasQuote)
        where TWriter : IByteWriter
    {
        for (int c = 0; c < destToSource.Length; c++)
        {
            if (c > 0)
                writer.WriteByte((byte)'\t');

            int source = destToSource[c];
            ReadOnlySpan<byte> value = source >= 0 && source < fieldCount
                ? line.Slice(starts[source], lengths[source])
                : ReadOnlySpan<byte>.Empty;

            int fillIndex = destFill[c];
            bool fillActive = false;
            // A fill applies only when the projected cell is empty or holds nothing but bytes at
            // or below a space.
            if (fillIndex >= 0 && IsWhiteSpace(value))
            {
                ResolvedFill fill = fills[fillIndex];
                ReadOnlySpan<byte> srcValue = fill.FromSrcCol >= 0 && fill.FromSrcCol < fieldCount
                    ? line.Slice(starts[fill.FromSrcCol], lengths[fill.FromSrcCol])
                    : ReadOnlySpan<byte>.Empty;

                // For a DeriveFolder rule, the folder name from the source value wins. Failing
                // that, the constant is written only when the rule has no source column; otherwise
                // the cell stays empty.
                if (fill.DeriveFolder)
                {
                    value = TryExtractFolderName(srcValue, out ReadOnlySpan<byte> folder)
                        ? folder
                        : (fill.FromSrcCol < 0
                            ? fill.Constant
                            : ReadOnlySpan<byte>.Empty);
                }
                else
                {
                    // A plain rule copies the source value unless that value is blank too, in
                    // which case it writes the constant.
                    value = IsWhiteSpace(srcValue) ? fill.Constant : srcValue;
                }
                fillActive = true;
            }

            // Once any quote has been seen in the row, every cell goes through WriteEscaped, and
            // filled values always do. Other cells are copied raw: the scanner splits on tabs and
            // line breaks, so a raw cell holds none of the bytes WriteEscaped looks for.
            if (rowHasQuote || fillActive)
                WriteEscaped(writer, value);
            else
                writer.Write(value);
        }
        WriteNewLine(writer);
    }

    /// <summary>
    /// Writes CRLF on Windows and LF elsewhere, for the header and rows alike, whatever line
    /// endings the source files used.
    /// </summary>
    private static void WriteNewLine<TWriter>(TWriter writer) where TWriter : IByteWriter
    {
        if (OperatingSystem.IsWindows())
            writer.WriteByte((byte)'\r');
        writer.WriteByte((byte)'\n');
    }

    /// <summary>
    /// Leaves a value unchanged unless it holds a tab, CR, LF or quote. In that case it wraps the
    /// value in quotes and doubles each inner quote, so a"b becomes "a""b".
    /// </summary>
    private static void WriteEscaped<TWriter>(TWriter writer, ReadOnlySpan<byte> value) where TWriter : IByteWriter
    {
        bool needsQuote = false;
        foreach (byte b in value)
        {
            if (b == (byte)'\t' || b == (byte)'\n' || b == (byte)'\r' || b == (byte)'"')
            {
                needsQuote = true;
                break;
            }
        }

        if (!needsQuote)
        {
            writer.Write(value);
            return;
        }

        writer.WriteByte((byte)'"');
        foreach (byte b in value)
        {
            if (b == (byte)'"')
            {
                writer.WriteByte((byte)'"');
                writer.WriteByte((byte)'"');
            }
            else
            {
                writer.WriteByte(b);
            }
        }
        writer.WriteByte((byte)'"');
    }

    // Returns the name of the folder that directly holds the file in a
    // .../<crop>/<stem>.png path; a value without a folder part yields nothing.
    private static bool TryExtractFolderName(ReadOnlySpan<byte> cropImageName, out ReadOnlySpan<byte> folder)
    {
        folder = ReadOnlySpan<byte>.Empty;
        cropImageName = TrimQuoted(cropImageName);
        if (cropImageName.IsEmpty)
            return false;

        // No separator, or a separator at index 0, means there is no folder part; for example
        // img.png and /img.png both give false.
        int stemSlash = LastIndexOfSlash(cropImageName);
        if (stemSlash <= 0)
            return false;

        // The folder runs from just after the previous separator, or from the start, up to the
        // last separator, so C:\x\crop\img.png yields crop.
        int previousSlash = LastIndexOfSlash(cropImageName.Slice(0, stemSlash));
        int start = previousSlash >= 0 ? previousSlash + 1 : 0;
        // Adjacent separators, as in a//b.png, leave an empty folder and give false.
        if (stemSlash <= start)
            return false;

        folder = cropImageName.Slice(start, stemSlash - start);
        return !folder.IsEmpty;
    }

    /// <summary>
    /// Treats both / and \ as separators, so forward- and back-slash paths give the same folder.
    /// </summary>
    private static int LastIndexOfSlash(ReadOnlySpan<byte> value)
    {
        for (int i = value.Length - 1; i >= 0; i--)
        {
            if (value[i] == (byte)'/' || value[i] == (byte)'\\')
                return i;
        }
        return -1;
    }

    // Strips every byte <= ' ' (0x20) at each end, then at most one '"' per end.
    private static ReadOnlySpan<byte> TrimQuoted(ReadOnlySpan<byte> value)
    {
        int start = 0;
        int end = value.Length;
        while (start < end && value[start] <= (byte)' ')
            start++;
        while (end > start && value[end - 1] <= (byte)' ')
            end--;
        // Only one quote is removed from each end, and whitespace inside the quotes is kept.
        if (end > start && value[start] == (byte)'"')
            start++;
        if (end > start && value[end - 1] == (byte)'"')
            end--;
        return value.Slice(start, end - start);
    }

    /// <summary>
    /// True for an empty span or one whose bytes are all 0x20 or below, control bytes included. The
    /// UTF-8 bytes of non-ASCII text are above 0x7F and so count as content.
    /// </summary>
    private static bool IsWhiteSpace(ReadOnlySpan<byte> value)
    {
        foreach (byte b in value)
            if (b > 32)
                return false;
        return true;
    }

    /// <summary>
    /// Lets the projection code be generic over its sink: rows go to per-chunk
    /// ChunkBufferByteWriter instances, while the header and the copied chunks go to
    /// PooledByteWriter.
    /// </summary>
    private interface IByteWriter
    {
        void WriteByte(byte value);

        void Write(ReadOnlySpan<byte> value);
    }

    /// <summary>
    /// Buffers writes in a rented array of at least 1 MiB in front of a FileStream that creates or
    /// truncates the output and allows no sharing. Dispose flushes, closes the stream and returns
    /// the array.
    /// </summary>
    private sealed class PooledByteWriter : IDisposable, IByteWriter
    {
        private readonly FileStream _stream;
        private readonly byte[] _buffer;
        private int _position;

        public PooledByteWriter(string path)
        {
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                1024 * 1024, FileOptions.SequentialScan);
            _buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        }

        public void WriteByte(byte value)
        {
            if (_position == _buffer.Length)
                FlushBuffer();

            _buffer[_position++] = value;
        }

        public void Write(ReadOnlySpan<byte> value)
        {
            if (value.Length == 0)
                return;

            // A value larger than the whole buffer is flushed ahead of and then written straight
            // to the stream, which keeps byte order.
            if (value.Length > _buffer.Length)
            {
                FlushBuffer();
                _stream.Write(value);
                return;
            }

            // Flushes first when the value does not fit in the remaining space, so the value is
            // copied into the buffer in one piece.
            if (_buffer.Length - _position < value.Length)
                FlushBuffer();

            value.CopyTo(_buffer.AsSpan(_position));
            _position += value.Length;
        }

        public void Dispose()
        {
            FlushBuffer();
            _stream.Dispose();
            ArrayPool<byte>.Shared.Return(_buffer);
        }

        private void FlushBuffer()
        {
            if (_position == 0)
                return;
            _stream.Write(_buffer.AsSpan(0, _position));
            _position = 0;
        }
    }

    /// <summary>
    /// In-memory sink for one chunk's rows, built from rented segments that are filled only up to
    /// SegmentSize bytes each, even if the pool returns larger arrays. _position is the fill level
    /// of the last segment. Segments go back to the pool on Dispose, after CopyTo has run.
    /// </summary>
    private sealed class ChunkBufferByteWriter : IDisposable, IByteWriter
    {
        private const int SegmentSize = 1024 * 1024;
        private readonly List<byte[]> _segments = new();
        private int _position;
        private bool _disposed;

        public void WriteByte(byte value)
        {
            EnsureSegment();
            // EnsureSegment has guaranteed room for one byte in the last segment.
            _segments[^1][_position++] = value;
        }

        public void Write(ReadOnlySpan<byte> value)
        {
            while (!value.IsEmpty)
            {
                EnsureSegment();
                // Copies as much as fits in the current segment and carries the rest into new
                // ones; for example, 1.5 MiB written to a fresh writer fills one segment and puts
                // 0.5 MiB in a second.
                int take = Math.Min(value.Length, SegmentSize - _position);
                value[..take].CopyTo(_segments[^1].AsSpan(_position));
                _position += take;
                value = value[take..];
            }
        }

        /// <summary>
        /// Every segment but the last is full at SegmentSize, and the last holds _position bytes.
        /// </summary>
        public void CopyTo(IByteWriter writer)
        {
            for (int i = 0; i < _segments.Count; i++)
            {
                int length = i == _segments.Count - 1 ? _position : SegmentSize;
                if (length > 0)
                    writer.Write(_segments[i].AsSpan(0, length));
            }
        }

        /// <summary>
        /// Repeat calls return at once, so each segment goes back to the pool only once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            foreach (byte[] segment in _segments)
                ArrayPool<byte>.Shared.Return(segment);
            _segments.Clear();
            _position = 0;
            _disposed = true;
        }

        private void EnsureSegment()
        {
            // Writing after Dispose throws, because the segments are already back in the pool.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A new segment is rented only when a byte is about to be written, so in a non-empty
            // writer the last segment is never empty.
            if (_segments.Count == 0 || _position == SegmentSize)
            {
                _segments.Add(ArrayPool<byte>.Shared.Rent(SegmentSize));
                _position = 0;
            }
        }
    }

    /// <summary>
    /// Holds the whole file in one rented array, with any UTF-8 BOM removed and the header split
    /// into names. Buffer may be longer than Length, so readers bound their work by Length; Dispose
    /// returns the array, and the object must not be used after that.
    /// </summary>
    private sealed class PooledByteFile : IDisposable
    {
        private PooledByteFile(string path, byte[] buffer, int length, string[] header)
        {
            Path = path;
            Buffer = buffer;
            Length = length;
            Header = header;
        }

        public string Path { get; }
        public byte[] Buffer { get; }
        public int Length { get; }
        public string[] Header { get; }

        public static PooledByteFile Read(string path)
        {
            FileInfo info = new(path);
            if (!IsFastPathFileLengthEligible(info))
                throw new InvalidOperationException("Byte compilation only supports non-empty files up to the fast-path memory cap: " + path);

            int fileLength = (int)info.Length;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, fileLength));
            int length = 0;
            try
            {
                using (FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    1024 * 1024, FileOptions.SequentialScan))
                {
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // expected length or the end of the stream.
                    while (length < fileLength)
                    {
                        int read = input.Read(buffer, length, fileLength - length);
                        if (read == 0)
                            break;
                        length += read;
                    }
                }

                // A file that shrank between the length check and the read fails here instead of
                // projecting a truncated tail. Bytes added after the check are not read.
                if (length != fileLength)
                    throw new EndOfStreamException($"Expected {fileLength:N0} bytes but read {length:N0} from {path}.");

                // Skip a leading UTF-8 BOM so it does not end up in the first header cell.
                int bom = length >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
                // The header is parsed from the bytes after the BOM, before the shift below.
                string[] header = ReadHeader(buffer.AsSpan(bom, length - bom));
                if (bom > 0)
                {
                    // Moves the content left over the BOM so offset 0 is the first header byte, as
                    // BuildChunks and EnumerateDataLines expect.
                    System.Buffer.BlockCopy(buffer, bom, buffer, 0, length - bom);
                    length -= bom;
                }
                return new PooledByteFile(path, buffer, length, header);
            }
            catch
            {
                // Returns the array on failure, because no PooledByteFile owns it yet, then
                // rethrows.
                ArrayPool<byte>.Shared.Return(buffer);
                throw;
            }
        }

        public void Dispose()
        {
            ArrayPool<byte>.Shared.Return(Buffer);
        }

        /// <summary>
        /// Decodes the first line, without its LF or a trailing CR, as UTF-8 and splits it on tabs
        /// with no quote handling. Split always returns at least one name, so a blank first line
        /// gives one empty name.
        /// </summary>
        private static string[] ReadHeader(ReadOnlySpan<byte> text)
        {
            int firstNewline = text.IndexOf((byte)'\n');
            ReadOnlySpan<byte> firstLine = firstNewline >= 0
                ? text[..firstNewline]
                : text;
            if (firstLine.Length > 0 && firstLine[^1] == (byte)'\r')
                firstLine = firstLine[..^1];

            string headerText = Encoding.UTF8.GetString(firstLine);
            return headerText.Split('\t');
        }
    }

    // ---- Hardware-vectorised delimiter scan (Vector256/Vector128) ----
    // These intrinsics scan 32 (Vector256) or 16 (Vector128) bytes per compare.
    // Identical semantics to the scalar path: each delimiter is applied inline as it
    // is found, with lookback from the line start, so a quote in an untouched leading
    // field still marks the whole row for escaping.
    private static unsafe void ScanAvx2<TWriter>(
        int scan, int length, byte* buf,
        ref int lineStart, ref int fieldStart,
        int* starts, int* lengths, int offsetCapacity, ref int fieldCount,
        ref bool rowHasQuote, TWriter writer, int[] destToSource, int[] destFill, ResolvedFill[] fills, int length0)
        where TWriter : IByteWriter
    {
        Vector256<byte> tab = Vector256.Create((byte)'\t');
        Vector256<byte> cr = Vector256.Create((byte)'\r');
        Vector256<byte> lf = Vector256.Create((byte)'\n');
        Vector256<byte> quote = Vector256.Create((byte)'"');
        // One pass of the loop below covers 8 blocks of 32 bytes, 256 bytes in all. For a
        // 1000-byte range starting at 0, the loop runs at 0, 256 and 512, single blocks then run
        // from 768 to 960, and ScanScalar takes the last 8 bytes.
        int w = Vector256<byte>.Count;
        int unrolled = w * 8;
        // Negative for ranges shorter than 256 bytes, which skips the loop. Every block read ends
        // at or before length, so no read goes past the range end.
        int limit = length - unrolled;

        // 8x unrolled main loop, then single blocks, then the scalar tail.
        while (scan <= limit)
        {
            ScanVector256(scan, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w * 2, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w * 3, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w * 4, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w * 5, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w * 6, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            ScanVector256(scan + w * 7, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            scan += unrolled;
        }

        int aligned = length - w;
        while (scan <= aligned)
        {
            ScanVector256(scan, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            scan += w;
        }

        ScanScalar(scan, length, buf, ref lineStart, ref fieldStart, starts, lengths, offsetCapacity,
            ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length);
    }

    /// <summary>
    /// Compares 32 bytes against the four delimiters at once and turns the match mask into one bit
    /// per byte. Hits are handled in byte order, lowest bit first, and clearing the lowest bit each
    /// time ends the loop.
    /// </summary>
    private static unsafe void ScanVector256<TWriter>(
        int blockStart, Vector256<byte> tab, Vector256<byte> cr, Vector256<byte> lf, Vector256<byte> quote,
        ref int lineStart, ref int fieldStart, int* starts, int* lengths,
        int offsetCapacity, ref int fieldCount, ref bool rowHasQuote,
        TWriter writer, int[] destToSource, int[] destFill, ResolvedFill[] fills, int length, byte* buf)
        where TWriter : IByteWriter
    {
        Vector256<byte> block = Unsafe.ReadUnaligned<Vector256<byte>>(buf + blockStart);
        Vector256<byte> mask = Vector256.Equals(block, tab) | Vector256.Equals(block, cr)
            | Vector256.Equals(block, lf) | Vector256.Equals(block, quote);
        uint bits = Vector256.ExtractMostSignificantBits(mask);
        while (bits != 0)
        {
            int i = BitOperations.TrailingZeroCount(bits);
            int at = blockStart + i;
            // After a CRLF, ApplyDelimiter has already moved lineStart past the LF, so that LF's
            // bit in this mask is skipped here.
            if (at >= lineStart)
                ApplyDelimiter(at, buf[at], ref lineStart, ref fieldStart, starts, lengths,
                    offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            bits &= bits - 1;
        }
    }

    /// <summary>
    /// Same structure as ScanAvx2 with 16-byte blocks, 128 bytes per unrolled pass, then a scalar
    /// tail of up to 15 bytes.
    /// </summary>
    private static unsafe void ScanSse<TWriter>(
        int scan, int length, byte* buf,
        ref int lineStart, ref int fieldStart,
        int* starts, int* lengths, int offsetCapacity, ref int fieldCount,
        ref bool rowHasQuote, TWriter writer, int[] destToSource, int[] destFill, ResolvedFill[] fills, int length0)
        where TWriter : IByteWriter
    {
        Vector128<byte> tab = Vector128.Create((byte)'\t');
        Vector128<byte> cr = Vector128.Create((byte)'\r');
        Vector128<byte> lf = Vector128.Create((byte)'\n');
        Vector128<byte> quote = Vector128.Create((byte)'"');
        int w = Vector128<byte>.Count;
        int unrolled = w * 8;
        int limit = length - unrolled;

        while (scan <= limit)
        {
            ScanVector128(scan, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w * 2, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w * 3, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w * 4, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w * 5, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w * 6, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            ScanVector128(scan + w * 7, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            scan += unrolled;
        }

        int aligned = length - w;
        while (scan <= aligned)
        {
            ScanVector128(scan, tab, cr, lf, quote, ref lineStart, ref fieldStart,
                starts, lengths, offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            scan += w;
        }

        ScanScalar(scan, length, buf, ref lineStart, ref fieldStart, starts, lengths, offsetCapacity,
            ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0);
    }

    /// <summary>
    /// 16-byte counterpart of ScanVector256, with the same lowest-bit-first order and the same
    /// line-start check.
    /// </summary>
    private static unsafe void ScanVector128<TWriter>(
        int blockStart, Vector128<byte> tab, Vector128<byte> cr, Vector128<byte> lf, Vector128<byte> quote,
        ref int lineStart, ref int fieldStart, int* starts, int* lengths,
        int offsetCapacity, ref int fieldCount, ref bool rowHasQuote,
        TWriter writer, int[] destToSource, int[] destFill, ResolvedFill[] fills, int length, byte* buf)
        where TWriter : IByteWriter
    {
        Vector128<byte> block = Unsafe.ReadUnaligned<Vector128<byte>>(buf + blockStart);
        Vector128<byte> mask = Vector128.Equals(block, tab) | Vector128.Equals(block, cr)
            | Vector128.Equals(block, lf) | Vector128.Equals(block, quote);
        uint bits = Vector128.ExtractMostSignificantBits(mask);
        while (bits != 0)
        {
            int i = BitOperations.TrailingZeroCount(bits);
            int at = blockStart + i;
            if (at >= lineStart)
                ApplyDelimiter(at, buf[at], ref lineStart, ref fieldStart, starts, lengths,
                    offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length, buf);
            bits &= bits - 1;
        }
    }

    /// <summary>
    /// Tests one byte at a time. It handles the tail after the vector loops and the whole range
    /// when no vector width is accelerated; every delimiter is passed on, and ApplyDelimiter drops
    /// any that lie before the line start.
    /// </summary>
    private static unsafe void ScanScalar<TWriter>(
        int scan, int length, byte* buf,
        ref int lineStart, ref int fieldStart,
        int* starts, int* lengths, int offsetCapacity, ref int fieldCount,
        ref bool rowHasQuote, TWriter writer, int[] destToSource, int[] destFill, ResolvedFill[] fills, int length0)
        where TWriter : IByteWriter
    {
        while (scan < length)
        {
            byte delimiter = buf[scan];
            if (delimiter == (byte)'\t' || delimiter == (byte)'\r'
                || delimiter == (byte)'\n' || delimiter == (byte)'"')
            {
                ApplyDelimiter(scan, delimiter, ref lineStart, ref fieldStart, starts, lengths,
                    offsetCapacity, ref fieldCount, ref rowHasQuote, writer, destToSource, destFill, fills, length0, buf);
            }
            scan++;
        }
    }

    /// <summary>
    /// Applies one delimiter byte at <paramref name="delimiterIndex"/>: a tab closes the
    /// in-flight field, a quote marks the row for escaping, and a newline finalises the
    /// row. Delimiters before the current line start are ignored.
    /// </summary>
    private static unsafe void ApplyDelimiter<TWriter>(
        int delimiterIndex,
        byte delimiter,
        ref int lineStart,
        ref int fieldStart,
        int* starts,
        int* lengths,
        int offsetCapacity,
        ref int fieldCount,
        ref bool rowHasQuote,
        TWriter writer,
        int[] destToSource,
        int[] destFill,
        ResolvedFill[] fills,
        int length,
        byte* buf)
        where TWriter : IByteWriter
    {
        // Needed on the scalar path: when a CRLF row ends at the CR, the loop still reaches the
        // LF, which then lies before the new line start.
        if (delimiterIndex < lineStart)
            return;

        if (delimiter == (byte)'\t')
        {
            AddField(lineStart, fieldStart, delimiterIndex, starts, lengths, offsetCapacity, ref fieldCount);
            fieldStart = delimiterIndex + 1;
            return;
        }

        // A quote only sets the flag; field and row boundaries are set by tabs and line breaks
        // alone.
        if (delimiter == (byte)'"')
        {
            rowHasQuote = true;
            return;
        }

        // A CR or LF closes the last field and writes the row. For x, tab, y, CR, LF starting at
        // 10, the fields are (0,1) and (2,1), the row span covers 10 to 12, and the next row
        // starts at 15.
        AddField(lineStart, fieldStart, delimiterIndex, starts, lengths, offsetCapacity, ref fieldCount);

        // The span stops before the terminator, and the field offsets from AddField are relative
        // to its start.
        ReadOnlySpan<byte> line = new ReadOnlySpan<byte>(buf + lineStart, delimiterIndex - lineStart);
        WriteLine(writer, line, starts, lengths, fieldCount,
            destToSource, destFill, fills, rowHasQuote);

        int next = delimiterIndex + 1;
        // \r\n terminates one row: consume the LF so it is not emitted as an empty row.
        if (delimiter == (byte)'\r' && next < length && buf[next] == (byte)'\n')
            next++;

        // Resets the per-row state so the next row starts with no fields and no quote flag.
        lineStart = next;
        fieldStart = next;
        fieldCount = 0;
        rowHasQuote = false;
    }
}
