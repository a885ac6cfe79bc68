/*
 * Supplies a mutable string wrapper over a StringBuilder, a set that counts repeated items, and a
 * two-dimensional k-d tree for nearest-point search. Most RString operations edit its builder in
 * place and walk it chunk by chunk through GetChunks, counting positions across chunk boundaries.
 * The struct holds its builder by reference, so static helpers that take an RString by value still
 * change the caller's text. MultiSet keeps a copy count per item in a dictionary and answers set
 * questions on the distinct items alone. KDTree builds a balanced tree by median selection on
 * alternating axes, and its nearest search walks the tree with an explicit stack, pruning any side
 * the best distance so far rules out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FIVE
{
    public static partial class Generics
    {
        public partial struct RString : ICollection<char>, IEnumerable<char>, IEnumerable<RString>, IComparable<RString>, IEquatable<RString>, IEqualityComparer<RString>, IJsonOnSerializing, IJsonOnDeserialized, IJsonOnSerialized, IJsonOnDeserializing, IFormattable
        {
            /// <summary>
            /// A text holding only one '\0' counts as empty, so "\0" gives true while "\0\0" and
            /// "a" give false.
            /// </summary>
            public static bool IsNullOrEmpty(RString value) => value.Count == 0 || (value.Count == 1 && value[0] == '\0');
            public bool IsNullOrEmpty() => sb.Length == 0 || (sb.Length == 1 && sb[0] == '\0');

            /// <summary>
            /// Editing input.sb reaches the caller's text: the struct copy still refers to the same
            /// StringBuilder.
            /// </summary>
            public static void Replace(RString input, ReadOnlySpan<char> oldValue, ReadOnlySpan<char> newValue)
            {
                input.sb.Replace(oldValue.ToString(), newValue.ToString());
            }
            public static void Replace(RString input, RString oldValue, RString newValue)
            {
                input.sb.Replace(oldValue.SerializedValue, newValue.SerializedValue);
            }
            public static void Replace(RString input, char oldChar, char newChar)
            {
                input.sb.Replace(oldChar, newChar);
            }
            public void Replace(string oldValue, string newValue)
            {
                sb.Replace(oldValue, newValue);
                InvalidateSerializedValue();
            }
            public void Replace(RString value, string oldValue, string newValue)
            {
                value.sb.Replace(oldValue, newValue);
                InvalidateSerializedValue();
            }
            public void Replace(char oldValue, char newValue)
            {
                sb.Replace(oldValue, newValue);
                InvalidateSerializedValue();
            }
            public void Replace(RString oldValue, string newValue)
            {
                sb.Replace(oldValue.SerializedValue, newValue);
                InvalidateSerializedValue();
            }
            /// <summary>
            /// The evaluator returns replacement for every match, so the text goes in literally and
            /// "$1" style group references are not expanded. The result is then written back into
            /// input's shared builder.
            /// </summary>
            public static void RegexReplace(RString input, System.Text.RegularExpressions.Regex regex, string replacement)
            {
                string result = regex.Replace(input.SerializedValue, match => replacement);

                input.sb.Clear();
                input.sb.Append(result);
            }
            /// <summary>
            /// A new Regex is compiled from pattern on each call.
            /// </summary>
            public void RegexReplace(RString input, string pattern, string replacement, System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.None)
            {
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, options);
                RegexReplace(input, regex, replacement);
            }
            /// <summary>
            /// Walks the chunks and adds the lengths of the chunks already passed to turn a
            /// chunk-local hit into a position in the whole text; with chunks "ab" and "cd",
            /// searching for 'd' gives 2 + 1 = 3.
            /// </summary>
            public int IndexOf(char value)
            {
                int offset = 0;
                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    int index = chunk.Span.IndexOf(value);
                    if (index != -1)
                    {
                        return offset + index;
                    }
                    offset += chunk.Length;
                }
                return -1;
            }
            /// <summary>
            /// Uses the private character-by-character matcher, so an empty value gives 0.
            /// </summary>
            public int IndexOf(string value) => IndexOf(sb, value.AsSpan());
            public bool Normalize(RString value)
            {
                // Puts value's text in Unicode form C in place and tells whether it changed.
                string text = value.sb.ToString();
                if (text.IsNormalized()) return false;
                value.sb.Clear().Append(text.Normalize());
                return true;
            }
            /// <summary>
            /// These three factories first copy the characters into an array and then into a
            /// builder sized to it.
            /// </summary>
            public static RString From(char[] chars)
            {
                return new RString(chars);
            }
            public static RString From(IEnumerable<char> chars)
            {
                return new RString(chars.ToArray());
            }
            public static RString From(ReadOnlySpan<char> chars)
            {
                return new RString(chars.ToArray());
            }

            /// <summary>
            /// Clears result first, then emits only non-empty tokens, so leading, trailing and
            /// repeated delimiters yield nothing. start and length count characters of the whole
            /// text, not of one chunk, which lets a token cross a chunk boundary. Tracing "a,,b,"
            /// on ',': 'a' gives length 1; the first ',' adds (0,1) and sets start 2; the second
            /// ',' only moves start to 3; 'b' gives length 1; the last ',' adds (3,1). The result
            /// is "a" and "b".
            /// </summary>
            public void Split(char delimiter, List<RString> result)
            {
                result.Clear();
                int start = 0;
                int length = 0;

                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        if (chunk.Span[i] == delimiter)
                        {
                            if (length > 0)
                            {
                                AddOrUpdateRStringInResult(result, start, length);
                                start += length + 1;
                                length = 0;
                            }
                            else
                            {
                                start++;
                            }
                        }
                        else
                        {
                            length++;
                        }
                    }
                }

                if (length > 0)
                {
                    AddOrUpdateRStringInResult(result, start, length);
                }
            }
            /// <summary>
            /// Each token gets its own builder sized to the token and filled from this text's
            /// builder by range.
            /// </summary>
            private void AddOrUpdateRStringInResult(List<RString> result, int start, int length)
            {
                RString newToken = new RString(new System.Text.StringBuilder(length));
                newToken.UpdateFromRangeInPlace(this.sb, start, length);
                result.Add(newToken);
            }
            /// <summary>
            /// start is a position in the whole of source: it is reduced by each chunk length
            /// passed until it lands inside a chunk, and then the copy runs on from chunk to chunk.
            /// With chunks of length 4 and 4, start 6 and length 3, the first chunk sets start to 2
            /// and the second copies 2 characters; a range running past the end copies only the
            /// characters that exist.
            /// </summary>
            public void UpdateFromRangeInPlace(System.Text.StringBuilder source, int start, int length)
            {
                sb.Length = 0;

                int remain = length;

                foreach (ReadOnlyMemory<char> chunk in source.GetChunks())
                {
                    if (start < chunk.Length)
                    {
                        int take = Math.Min(remain, chunk.Length - start);
                        sb.Append(chunk.Span.Slice(start, take));
                        remain -= take;
                        start = 0;
                        if (remain <= 0)
                        {
                            return;
                        }
                    }
                    else
                    {
                        start -= chunk.Length; // Adjust start position to the current chunk
                    }
                }
            }
            /// <summary>
            /// Same walk as UpdateFromRangeInPlace, but it counts down length itself and stops with
            /// break.
            /// </summary>
            public void UpdateFromRange(System.Text.StringBuilder source, int start, int length)
            {
                sb.Clear();
                foreach (ReadOnlyMemory<char> chunk in source.GetChunks())
                {
                    if (start < chunk.Length)
                    {
                        int take = Math.Min(length, chunk.Length - start);
                        sb.Append(chunk.Span.Slice(start, take));
                        length -= take;
                        start = 0;
                        if (length <= 0) break;
                    }
                    else
                    {
                        start -= chunk.Length; // Adjust start position to the current chunk
                    }
                }
            }

            /// <summary>
            /// An empty trimChars returns input untouched. Above 16 characters a HashSet gives
            /// constant-time lookups; at 16 or fewer a linear Contains is used, and each such call
            /// turns trimChars into a string again.
            /// </summary>
            public static RString Trim(RString input, RString trimChars)
            {
                if (trimChars.Count == 0) return input;

                if (trimChars.Count > 16)
                {
                    var charSet = new HashSet<char>(trimChars);
                    return input.TrimInternal(c => charSet.Contains(c));
                }
                return input.TrimInternal(c => trimChars.Contains(c));
            }
            /// <summary>
            /// AppendJoin calls ToString on each RString and appends after the existing content,
            /// which is not cleared first; the same holds for the other Join overloads.
            /// </summary>
            public static void Join(RString destination, IEnumerable<RString> strings, char delimiter)
            {
                destination.sb.AppendJoin(delimiter, strings);
            }
            public static void Join(RString destination, IEnumerable<RString> strings, string delimiter)
            {
                destination.sb.AppendJoin(delimiter, strings);
            }
            public void Join(IEnumerable<string> strings, string delimiter)
            {
                sb.AppendJoin(delimiter, strings);
            }
            public void Join(IEnumerable<string> strings, char delimiter)
            {
                sb.AppendJoin(delimiter, strings);
            }
            /// <summary>
            /// Keeps the last hit, whether it lies inside one chunk or starts in a chunk and runs on
            /// into the next.
            /// </summary>
            public int LastIndexOf(string value)
            {
                var valueSpan = value.AsSpan();
                // A pattern longer than the whole text cannot match anywhere.
                if (valueSpan.Length > this.sb.Length) return -1;

                int index = -1;
                int globalIndex = 0;

                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    var span = chunk.Span;
                    // A hit inside a chunk is kept, and since chunks are visited in order, later
                    // hits overwrite earlier ones.
                    int found = span.LastIndexOf(valueSpan);
                    if (found >= 0)
                    {
                        index = globalIndex + found;
                    }
                    // Tries only the start positions in the last value-length-minus-one places of
                    // the chunk, those a match would need to run into the next chunk, and reads
                    // them through sb.ToString. These starts lie past every in-chunk hit, so index
                    // only grows. With chunks "xab" and "cy" and value "bc", start 2 matches and
                    // index becomes 2.
                    for (int start = globalIndex + Math.Max(0, span.Length - valueSpan.Length + 1); start < globalIndex + span.Length && start + valueSpan.Length <= sb.Length; start++)
                        if (sb.ToString(start, valueSpan.Length).AsSpan().SequenceEqual(valueSpan)) index = start;
                    globalIndex += span.Length;
                }

                return index;
            }

            /// <summary>
            /// Trims whitespace from this text's own builder and returns this value, which shares
            /// that builder.
            /// </summary>
            public RString Trim()
            {
                int start = 0;
                int end = sb.Length - 1;

                while (start <= end && char.IsWhiteSpace(sb[start])) start++;
                while (end >= start && char.IsWhiteSpace(sb[end])) end--;

                // The tail is removed before the head so that end still points at the right place;
                // "  ab " gives start 2 and end 3, removes one character at 4 and then two at 0,
                // leaving "ab". All-whitespace text ends with start equal to the length and is
                // emptied; empty text is left alone.
                if (start > 0 || end < sb.Length - 1)
                {
                    sb.Remove(end + 1, sb.Length - end - 1);
                    sb.Remove(0, start);
                }
                return this;
            }
            public RString Trim(RString trimstr)
            {
                if (IsNullOrEmpty(trimstr)) return this;

                // Same threshold as the static Trim: a linear Contains up to 16 characters, a
                // HashSet above.
                if (trimstr.Count <= 16)
                {
                    return TrimInternal(trimstr.Contains);
                }
                else
                {
                    return TrimInternal(new HashSet<char>(trimstr).Contains);
                }
            }
            public RString Trim(string trimstr)
            {
                if (string.IsNullOrEmpty(trimstr)) return this;

                if (trimstr.Length <= 16)
                {
                    return TrimInternal(trimstr.Contains);
                }
                else
                {
                    return TrimInternal(new HashSet<char>(trimstr).Contains);
                }
            }
            public RString Trim(IEnumerable<char> trimChars)
            {
                // The characters are gathered into a string first, so the enumerable is read only
                // once.
                string trimStr = new string(trimChars.ToArray());
                if (string.IsNullOrEmpty(trimStr)) return this;

                if (trimStr.Length <= 16)
                {
                    return TrimInternal(trimStr.Contains);
                }
                else
                {
                    return TrimInternal(new HashSet<char>(trimStr).Contains);
                }
            }
            /// <summary>
            /// Finds the first and last characters the predicate keeps, in a single pass over all
            /// chunks. It returns this unchanged when nothing needs trimming, and an empty text when
            /// every character would be trimmed.
            /// </summary>
            private RString TrimInternal(Predicate<char> shouldTrim)
            {
                int start = 0;
                int end = -1;
                bool foundNonTrimmable = false;

                int index = 0;
                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    ReadOnlySpan<char> span = chunk.Span;
                    for (int i = 0; i < span.Length; i++)
                    {
                        // start is fixed at the first kept character; every later kept character
                        // moves end, so end ends at the last one. For "xxabx" trimming 'x', start
                        // is 2 and end is 3.
                        if (!foundNonTrimmable && !shouldTrim(span[i]))
                        {
                            start = index + i;
                            foundNonTrimmable = true;
                        }

                        if (foundNonTrimmable && !shouldTrim(span[i]))
                        {
                            end = index + i;
                        }
                    }

                    index += span.Length;
                }

                // Nothing to trim only when the kept run covers the whole text. When every
                // character is trimmed, start stays 0 and end stays -1, so a non-empty text goes
                // on to the empty slice 0..0.
                if (start == 0 && end == sb.Length - 1)
                {
                    return this;
                }

                // Goes through the Range indexer, which puts the slice into this value's own
                // buffer.
                return this[start..(end + 1)];
            }
            /// <summary>
            /// char.ToUpper uses the current culture and maps each char on its own, so a mapping
            /// that would change the length is not applied. The static form edits the caller's
            /// shared builder.
            /// </summary>
            public void ToUpper()
            {
                for (int i = 0; i < sb.Length; i++)
                {
                    char c = sb[i];
                    sb[i] = char.ToUpper(c);
                }
            }
            public static void ToUpper(RString str)
            {
                for (int i = 0; i < str.sb.Length; i++)
                {
                    char c = str.sb[i];
                    str.sb[i] = char.ToUpper(c);
                }
            }
            /// <summary>
            /// Lower-case counterpart of ToUpper, with the same current-culture, one-char-at-a-time
            /// rules.
            /// </summary>
            public void ToLower()
            {
                for (int i = 0; i < sb.Length; i++)
                {
                    char c = sb[i];
                    sb[i] = char.ToLower(c);
                }
            }
            public static void ToLower(RString str)
            {
                for (int i = 0; i < str.sb.Length; i++)
                {
                    char c = str.sb[i];
                    str.sb[i] = char.ToLower(c);
                }
            }
            public bool StartsWith(string value)
            {
                var valueSpan = value.AsSpan();
                // A value longer than the text cannot be its prefix.
                if (valueSpan.Length > sb.Length) return false;
                int matchIndex = 0;

                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    var span = chunk.Span;
                    for (int i = 0; i < span.Length && matchIndex < valueSpan.Length; i++)
                    {
                        // matchIndex runs across chunks, so a prefix split over two chunks is
                        // still compared in order.
                        if (span[i] != valueSpan[matchIndex++]) return false;
                    }
                    if (matchIndex == valueSpan.Length) return true;
                }
                return false;
            }
            public bool EndsWith(string value)
            {
                var valueSpan = value.AsSpan();
                if (valueSpan.Length > sb.Length) return false;

                // GetChunks only moves forward, so the chunks are gathered into a list to be
                // walked from last to first.
                var chunks = new List<ReadOnlyMemory<char>>();
                foreach (var chunk in sb.GetChunks())
                    chunks.Add(chunk);

                // Compares backward from the last char of both; for text "abc" and value "bc", 'c'
                // then 'b' match and matchIndex drops below 0.
                int matchIndex = valueSpan.Length - 1;
                for (int i = chunks.Count - 1; i >= 0; i--)
                {
                    var span = chunks[i].Span;
                    for (int j = span.Length - 1; j >= 0 && matchIndex >= 0; j--)
                    {
                        if (span[j] != valueSpan[matchIndex--]) return false;
                    }
                    if (matchIndex < 0) return true;
                }
                return false;
            }
            public static void Substring(RString str, int startIndex, int length)
            {
                str.Substring(startIndex, length);
            }
            /// <summary>
            /// Takes the slice from SerializedValue's string and puts it in place of the builder's
            /// content; string.Substring throws ArgumentOutOfRangeException for a range outside it.
            /// </summary>
            public void Substring(int startIndex, int length)
            {
                var substring = SerializedValue.Substring(startIndex, length);
                sb.Length = 0;
                sb.Append(substring);
            }
            public void CopyTo(int sourceIndex, Span<char> destination, int count)
            {
                int copiedCount = count;

                sb.CopyTo(sourceIndex, destination, copiedCount);
            }
            public void CopyTo(int sourceIndex, char[] destination, int count)
            {
                sb.CopyTo(sourceIndex, destination, 0, count);
            }
            public char[] ToCharArray()
            {
                // The array is sized to the current length, so it holds exactly the text.
                char[] charArray = new char[sb.Length];
                sb.CopyTo(0, charArray, 0, sb.Length);
                return charArray;
            }

            public char this[int index]
            {
                // Reads and writes go straight to the builder, so a write is seen by every RString
                // sharing it.
                get => sb[index];
                set => sb[index] = value;
            }

            /// <summary>
            /// end is exclusive, since this maps to the range start..end.
            /// </summary>
            public RString this[int start, int end]
            {
                get => this[start..end];
                set => this[start..end] = value;
            }
            public RString this[Range range]
            {
                get
                {
                    // GetOffset resolves from-end indices against the current length, so ^1 on
                    // "hello" is 4.
                    int start = range.Start.GetOffset(sb.Length);
                    int end = range.End.GetOffset(sb.Length);

                    if (start < 0 || end > sb.Length || start > end)
                    {
                        throw new ArgumentOutOfRangeException(nameof(range), "The specified range is invalid.");
                    }

                    // The getter builds a new builder holding just the slice, makes it this
                    // value's buffer and returns this; "hello"[1..3] returns "el" and the variable
                    // it was read from then holds "el". Other copies keep the old builder.
                    var substring = new System.Text.StringBuilder(end - start);
                    for (int i = start; i < end; i++)
                    {
                        substring.Append(sb[i]);
                    }

                    var result = substring;

                    sb = result;
                    return this;
                }
                set
                {
                    int start = range.Start.GetOffset(sb.Length);
                    int end = range.End.GetOffset(sb.Length);

                    if (start < 0 || end > sb.Length || start > end)
                    {
                        throw new ArgumentOutOfRangeException(nameof(range), "The specified range is invalid.");
                    }

                    // The removed range and the inserted text may differ in length, so the text
                    // can grow or shrink.
                    sb.Remove(start, end - start);
                    sb.Insert(start, value.sb.ToString());
                }
            }

            public RString(System.Text.StringBuilder result)
            {
                // Clearing every field first lets the constructor set only sb; the given builder
                // is used as it is, so the caller and this value share it.
                this = default;
                sb = result;
            }
            public RString(char[] chars)
            {
                _serializedValue = null;
                if (chars == null) throw new ArgumentNullException(nameof(chars));
                // The builder's capacity is the array's exact length.
                sb = new System.Text.StringBuilder(chars.Length);
                sb.Append(chars);
            }
            /// <summary>
            /// True only for a zero-length text, unlike IsNullOrEmpty, which also counts a lone
            /// '\0' as empty.
            /// </summary>
            public static bool operator !(RString r) => r.sb.Length == 0;
            public static bool operator ==(RString r1, RString r2) => r1.Equals(r2);
            public static bool operator !=(RString r1, RString r2) => !(r1 == r2);
            /// <summary>
            /// AsSpan on a null string gives an empty span, so an empty RString equals both "" and
            /// null here.
            /// </summary>
            public static bool operator ==(RString r1, string r2) => r1.sb.Equals(r2.AsSpan());
            public static bool operator !=(RString r1, string r2) => !r1.sb.Equals(r2.AsSpan());
            public static RString operator +(RString r1, string r2)
            {
                r1 = new RString(r1);
                r1.sb.Append(r2);
                return r1;
            }
            public static RString operator +(RString r1, RString r2)
            {
                r1 = new RString(r1);
                r1.sb.Append(r2.sb);
                return r1;
            }
            public static implicit operator RString(string v) => new RString(v);
            public static int IndexOf(RString r, string r2)
            {
                return IndexOf(r.sb, r2.AsSpan());
            }
            public static int IndexOf(RString r, RString r2)
            {
                return IndexOf(r.sb, r2.SerializedValue.AsSpan());
            }
            /// <summary>
            /// Plain matcher: on a mismatch after a partial match it steps back by matchCount and
            /// then forward one, restarting just after the last attempt's start. For "aab" and
            /// "ab", position 1 fails after one match, the scan returns to 1 and matches there,
            /// returning 2 - 2 + 1 = 1. An empty pattern gives 0.
            /// </summary>
            private static int IndexOf(System.Text.StringBuilder sb, ReadOnlySpan<char> pattern)
            {
                int sbLength = sb.Length;
                int patternLength = pattern.Length;

                if (patternLength == 0) return 0;
                if (patternLength > sbLength) return -1;

                int sbIndex = 0;
                int matchCount = 0;

                while (sbIndex < sbLength)
                {
                    if (sb[sbIndex] == pattern[matchCount])
                    {
                        matchCount++;
                        if (matchCount == patternLength)
                        {
                            return sbIndex - patternLength + 1;
                        }
                    }
                    else
                    {
                        sbIndex -= matchCount;
                        matchCount = 0;
                    }
                    sbIndex++;
                }

                return -1;
            }

            public override string ToString() => sb.ToString();
            public override bool Equals(object obj)
            {
                // Only a boxed RString can be equal; a plain string passed as object gives false.
                if (obj is RString rStringObj)
                {
                    return sb.Equals(rStringObj.sb);
                }
                return false;
            }
            /// <summary>
            /// Hashes the text itself, so texts with the same characters hash alike.
            /// </summary>
            public override int GetHashCode() => sb.ToString().GetHashCode();

            public void Add(char item)
            {
                sb.Append(item);
            }
            public void Add(string item)
            {
                sb.Append(item);
            }
            public void Clear()
            {
                sb.Clear();
            }
            /// <summary>
            /// Both Contains overloads build the whole string on each call, which is also what the
            /// linear Trim lookups pay per character.
            /// </summary>
            public bool Contains(char item) => sb.ToString().Contains(item);
            public bool Contains(string item) => sb.ToString().Contains(item);
            public void CopyTo(char[] array, int arrayIndex)
            {
                sb.CopyTo(0, array.AsSpan(arrayIndex), sb.Length);
            }
            public bool RemoveAt(int position, out char character)
            {
                // Only positions at or past the end are turned into a false result.
                if (position >= sb.Length)
                {
                    character = default;
                    return false;
                }
                character = sb[position];
                sb.Remove(position, 1);
                return true;
            }
            /// <summary>
            /// Removes every occurrence; i is stepped back because the next char slides into the
            /// removed slot. "aab" without 'a' ends as "b".
            /// </summary>
            public void Remove(char item)
            {
                for (int i = 0; i < sb.Length; i++)
                {
                    if (sb[i] == item)
                    {
                        sb.Remove(i, 1);
                        i--;
                    }
                }
            }
            /// <summary>
            /// Removes only the first occurrence and reports whether one was found; an empty item
            /// matches at 0, removes nothing and gives true.
            /// </summary>
            public bool Remove(string item)
            {
                for (int i = 0; i <= sb.Length - item.Length; i++)
                {
                    if (sb.ToString(i, item.Length) == item)
                    {
                        sb.Remove(i, item.Length);
                        return true;
                    }
                }
                return false;
            }
            public void Remove(int start, int end) => sb.Remove(start, end);
            public void Insert(int location, string value) => sb.Insert(location, value);
            public IEnumerator<char> GetEnumerator()
            {
                // Yields characters chunk by chunk, so the order is the text order whatever the
                // chunk layout.
                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        yield return chunk.Slice(i, 1).Span[0];
                    }
                }
            }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
            public int CompareTo(RString other)
            {
                // Length decides first, so a shorter text always sorts earlier: "b" comes before
                // "aa". Same-length texts are compared by char code.
                if (sb.Length != other.sb.Length)
                    return sb.Length.CompareTo(other.sb.Length);

                // Compares character by character, whatever chunks either builder holds
                using var thisEnumerator = GetEnumerator();
                using var otherEnumerator = other.GetEnumerator();

                while (thisEnumerator.MoveNext() && otherEnumerator.MoveNext())
                {
                    int charComparison = thisEnumerator.Current.CompareTo(otherEnumerator.Current);
                    if (charComparison != 0)
                        return charComparison;
                }

                return 0;
            }
            /// <summary>
            /// Both comparer members use builder equality and the content-based hash.
            /// </summary>
            public bool Equals(RString x, RString y) => x.sb.Equals(y.sb);
            public int GetHashCode([DisallowNull] RString obj) => obj.GetHashCode();
            public bool Equals(RString other) => other.sb.Equals(sb);

            /// <summary>
            /// Caches the text before serialization.
            /// </summary>
            public void OnSerializing() => _serializedValue = sb.ToString();

            /// <summary>
            /// Clears the cached text after serialization.
            /// </summary>
            public void OnSerialized() => _serializedValue = null;

            /// <summary>
            /// Prepares an empty buffer before deserialization when no text is cached.
            /// </summary>
            public void OnDeserializing()
            {
                // With no cached text the buffer is replaced by a new empty builder before the
                // JSON reader runs.
                if (string.IsNullOrEmpty(_serializedValue))
                {
                    sb = new System.Text.StringBuilder();
                }
            }

            /// <summary>
            /// Rebuilds the buffer from the deserialized text.
            /// </summary>
            public void OnDeserialized()
            {
                // Only a non-empty cached text rebuilds the buffer; otherwise the builder from
                // OnDeserializing stays.
                if (!string.IsNullOrEmpty(_serializedValue))
                {
                    sb = new System.Text.StringBuilder(_serializedValue);
                    _serializedValue = null;
                }
            }
            /// <summary>
            /// format and formatProvider are not used; the result is the plain text.
            /// </summary>
            public string ToString(string format, IFormatProvider formatProvider) => sb.ToString();
            /// <summary>
            /// Yields one RString per chunk, so the pieces follow how the builder happens to be
            /// split, not anything in the text.
            /// </summary>
            IEnumerator<RString> IEnumerable<RString>.GetEnumerator()
            {
                foreach (ReadOnlyMemory<char> chunk in sb.GetChunks())
                {
                    yield return new RString(chunk);
                }
            }
            /// <summary>
            /// Unlike the public Remove(char), this removes only the first occurrence. It returns
            /// straight after sb.Remove so the chunk enumerator is not moved on after the builder
            /// has changed.
            /// </summary>
            bool ICollection<char>.Remove(char item)
            {
                var chunks = sb.GetChunks();
                int index = 0;

                while (chunks.MoveNext())
                {
                    var chunkMemory = chunks.Current;
                    var chunkSpan = chunkMemory.Span;

                    for (int j = 0; j < chunkSpan.Length; j++)
                    {
                        if (chunkSpan[j] == item)
                        {
                            int actualIndex = index + j;
                            sb.Remove(actualIndex, 1);
                            return true;
                        }
                    }

                    index += chunkMemory.Length;
                }

                return false; // Item not found
            }

            /// <summary>
            /// Provides a single global default equality comparer that uses the default comparison semantics for the type.
            /// </summary>
            public static IEqualityComparer<RString> GetEqualityComparer = EqualityComparer<RString>.Default;
        }
        /// <summary>
        /// A set that keeps repeats: each Add counts one more copy, Remove takes one away, and
        /// enumeration yields every copy. Set comparisons look at which items are present.
        /// </summary>
        public class MultiSet<T> : ISet<T>
        {
            /// <summary>
            /// Maps each distinct item to its number of copies; an item whose last copy is removed
            /// leaves the dictionary, so no count is ever zero.
            /// </summary>
            private readonly Dictionary<T, int> _counts;
            public MultiSet(int capacity = 0) => _counts = new Dictionary<T, int>(capacity);

            /// <summary>
            /// Counts all copies, not distinct items: after adding "a" twice and "b" once it is 3.
            /// </summary>
            public int Count { get; private set; }
            public bool IsReadOnly => false;
            public bool Add(T item)
            {
                // Always reports true, even for an item already present, since each Add stores one
                // more copy.
                _counts[item] = _counts.TryGetValue(item, out int n) ? n + 1 : 1;
                Count++;
                return true;
            }
            void ICollection<T>.Add(T item) => Add(item);
            public bool Remove(T item)
            {
                if (!_counts.TryGetValue(item, out int n)) return false;
                // Removes only one copy; the key goes once its count would reach 0.
                if (n == 1) _counts.Remove(item); else _counts[item] = n - 1;
                Count--;
                return true;
            }
            public void Clear() { _counts.Clear(); Count = 0; }
            public bool Contains(T item) => _counts.ContainsKey(item);
            /// <summary>
            /// Writes every copy, so array needs Count free slots from arrayIndex.
            /// </summary>
            public void CopyTo(T[] array, int arrayIndex) { foreach (var item in this) array[arrayIndex++] = item; }
            public IEnumerator<T> GetEnumerator()
            {
                // The copies of one item come out together, in the dictionary's key order.
                foreach (var pair in _counts)
                    for (int i = 0; i < pair.Value; i++) yield return pair.Key;
            }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            /// <summary>
            /// Repeats in other all count, so {a} with [a, a] ends with three copies of a.
            /// </summary>
            public void UnionWith(IEnumerable<T> other) { foreach (var item in other) Add(item); }
            public void ExceptWith(IEnumerable<T> other)
            {
                // Drops every copy of each item found and lowers Count by that item's copy count.
                foreach (var item in other)
                    if (_counts.Remove(item, out int n)) Count -= n;
            }
            public void IntersectWith(IEnumerable<T> other)
            {
                var keep = new HashSet<T>(other);
                // The keys to drop are copied with ToList first, because ExceptWith changes the
                // dictionary that is being enumerated. Items that stay keep all their copies.
                foreach (var item in _counts.Keys.Where(k => !keep.Contains(k)).ToList()) ExceptWith(new[] { item });
            }
            public void SymmetricExceptWith(IEnumerable<T> other)
            {
                // other is cut to distinct items first so a repeated item is not flipped twice; a
                // present item loses every copy and an absent one gains one copy.
                foreach (var item in new HashSet<T>(other))
                    if (Contains(item)) ExceptWith(new[] { item }); else Add(item);
            }
            /// <summary>
            /// These comparisons use only the distinct keys, so counts are ignored: {a, a} is a
            /// subset of [a].
            /// </summary>
            public bool IsSubsetOf(IEnumerable<T> other) => new HashSet<T>(other).IsSupersetOf(_counts.Keys);
            public bool IsProperSubsetOf(IEnumerable<T> other) => new HashSet<T>(other).IsProperSupersetOf(_counts.Keys);
            /// <summary>
            /// Checks that each element of other is present at least once.
            /// </summary>
            public bool IsSupersetOf(IEnumerable<T> other) => other.All(Contains);
            public bool IsProperSupersetOf(IEnumerable<T> other) => new HashSet<T>(other).IsProperSubsetOf(_counts.Keys);
            public bool Overlaps(IEnumerable<T> other) => other.Any(Contains);
            public bool SetEquals(IEnumerable<T> other) => new HashSet<T>(other).SetEquals(_counts.Keys);
        }

        public partial class KDTree<T> where T : ICoordinate
        {
            private ISet<T> children;

            public partial struct Rectangle
            {
                public float MinX { readonly get; set; }
                public float MinY { readonly get; set; }
                public float MaxX { readonly get; set; }
                public float MaxY { readonly get; set; }
            }
            private Node root;
            private sealed class Node
            {
                public T Point;
                public Node Left;
                public Node Right;
                public int Axis; // 0 for x-axis, 1 for y-axis

                public Node(T point, int axis)
                {
                    Point = point;
                    Axis = axis;
                }
            }
            /// <summary>
            /// The tree starts with no root, so a search returns default with distance
            /// double.MaxValue when T is a reference type.
            /// </summary>
            public KDTree(int size = 0, bool allowDuplicates = false)
            {
                children = allowDuplicates ? new MultiSet<T>(size) : new HashSet<T>(size);
            }
            /// <summary>
            /// The points are copied into an array, so the caller's collection is not reordered.
            /// </summary>
            public KDTree(IEnumerable<T> points)
            {
                var arr = points.ToArray();
                // SelectKth always takes the first element of its range as pivot, so shuffling
                // keeps already-sorted input from driving each selection to its slowest case.
                Shuffle(arr); // Add shuffle for better balance
                root = Build(arr, 0, 0, arr.Length);
            }
            /// <summary>
            /// The median on the current axis becomes the node; Left is built from the points no
            /// greater on that axis and Right from those no smaller, and the axis flips each level.
            /// For the range [0, 5), mid is 2, Left is built from [0, 2) and Right from [3, 5).
            /// </summary>
            private Node Build(T[] pointList, int axis, int start, int end)
            {
                if (start >= end) return null;

                int mid = start + (end - start) / 2;
                T medianPoint = SelectKth(pointList, mid, axis, start, end);

                var node = new Node(medianPoint, axis);
                int nextAxis = 1 - axis; // Vertical (1) or Horizontal (0)

                node.Left = Build(pointList, nextAxis, start, mid);
                node.Right = Build(pointList, nextAxis, mid + 1, end);

                return node;
            }
            /// <summary>
            /// Gathers the points in pre-order, node first, then the left and right subtrees.
            /// </summary>
            private List<T> CollectPoints(Node node)
            {
                if (node == null) return new List<T>();

                List<T> points = new List<T> { node.Point };

                points.AddRange(CollectPoints(node.Left));
                points.AddRange(CollectPoints(node.Right));

                return points;
            }
            /// <summary>
            /// Re-selects medians from all current points, giving a balanced tree again.
            /// </summary>
            public void Rebuild()
            {
                var arr = CollectPoints(root).ToArray();
                Shuffle(arr);
                root = Build(arr, 0, 0, arr.Length);
            }
            /// <summary>
            /// Moves every value below pivotValue to the front of [start, end) and returns the
            /// first index holding a value that is not below it. The pivot itself, parked at end -
            /// 1, is never below itself and stays put.
            /// </summary>
            private static int PartitionInPlace(T[] group, float pivotValue, int axis, int start, int end)
            {
                int lowIndex = start - 1;

                for (int j = start; j < end; j++)
                {
                    float value = axis == 0 ? group[j].X : group[j].Y;
                    if (value < pivotValue)
                    {
                        lowIndex++;
                        if (lowIndex != j)
                            Swap(ref group[lowIndex], ref group[j]);
                    }
                }

                return lowIndex + 1;
            }
            /// <summary>
            /// Quickselect on one axis: after it returns, the k-th slot holds the value a sort
            /// would put there, with nothing greater before it and nothing smaller after it. For X
            /// values [5, 1, 4, 2, 3] and k 2, pivot 5 lands at 4 and end becomes 4; pivot 3 then
            /// lands at 2, giving [2, 1, 3, 4, 5] and returning 3.
            /// </summary>
            private static T SelectKth(T[] group, int k, int axis, int start, int end)
            {
                while (start < end)
                {
                    // The pivot is the value at start, parked at the end while the range is
                    // partitioned and then put at the returned index, so everything before it is
                    // smaller and everything after it is not. With many equal coordinates,
                    // elements equal to the pivot all stay to the right of the returned index.
                    Swap(ref group[start], ref group[end - 1]);
                    float pivotValue = axis == 0 ? group[end - 1].X : group[end - 1].Y;
                    int pivotNewIndex = PartitionInPlace(group, pivotValue, axis, start, end);
                    Swap(ref group[pivotNewIndex], ref group[end - 1]);

                    if (pivotNewIndex == k)
                        return group[k];
                    else if (pivotNewIndex > k)
                        end = pivotNewIndex;
                    else
                        start = pivotNewIndex + 1;
                }

                // Reached once the range has narrowed to nothing around k.
                return group[start];

            }
            private static void Swap(ref T a, ref T b)
            {
                var temp = a;
                a = b;
                b = temp;
            }
            /// <summary>
            /// The search works in squared distances; only the final result is square-rooted.
            /// </summary>
            public (T Point, double Distance) FindNearestWithDistance(ICoordinate target)
            {
                var point = FindNearest(target);
                if (point == null)
                    return (default, double.MaxValue);

                double distSquared = DistanceSquared(point, target);
                return (point, Math.Sqrt(distSquared));
            }
            private T FindNearest(ICoordinate target)
            {
                // The bool marks whether a node's far side has already been considered, so each
                // node is popped twice at most.
                var nodeStack = new Stack<(Node node, bool visited)>();
                Node current = root;
                T best = default;
                double bestDistSq = double.MaxValue;

                while (current != null || nodeStack.Count > 0)
                {
                    // 1. Descend to closest leaf in a spatial split (virtual split).
                    while (current != null)
                    {
                        double d = DistanceSquared(current.Point, target);
                        // A strict comparison keeps the first point found when distances tie.
                        if (d < bestDistSq)
                        {
                            bestDistSq = d;
                            best = current.Point;
                        }

                        float delta = current.Axis == 0 ?
                                  target.X - current.Point.X :
                                  target.Y - current.Point.Y;

                        nodeStack.Push((current, false));
                        // delta <= 0 takes Left, the same side that Build gives to points no
                        // greater than the node on its axis.
                        current = delta <= 0 ? current.Left : current.Right;
                    }

                    // 2. Go backward and compare leaf nodes in order (backtracking).
                    var (node, visited) = nodeStack.Pop();

                    // A node popped a second time, with visited set, is only discarded.
                    if (!visited)
                    {
                        float delta = node.Axis == 0 ?
                                  target.X - node.Point.X :
                                  target.Y - node.Point.Y;

                        // delta squared is the squared distance from target to the splitting line;
                        // if that is not below the best squared distance, nothing on the far side
                        // can be closer. The cast to double keeps the product out of float
                        // precision.
                        if ((double)delta * delta < bestDistSq) // Only if contact is possible
                        {
                            nodeStack.Push((node, true));
                            // Searches the side not taken on the way down.
                            current = delta <= 0 ? node.Right : node.Left;
                        }
                    }
                }
                return best; // nearest point
            }
            /// <summary>
            /// Fisher–Yates shuffle; each call makes an unseeded Random, so the tree shape can
            /// differ between runs while holding the same points.
            /// </summary>
            private static void Shuffle(T[] points)
            {
                Random rand = new Random();
                for (int i = points.Length - 1; i > 0; i--)
                {
                    int j = rand.Next(i + 1);
                    Swap(ref points[i], ref points[j]);
                }
            }
            /// <summary>
            /// Works in double so the squares keep more precision than float would.
            /// </summary>
            private static double DistanceSquared(T point, ICoordinate target)
            {
                double dx = point.X - target.X;
                double dy = point.Y - target.Y;
                return dx * dx + dy * dy;
            }
        }
    }
}
