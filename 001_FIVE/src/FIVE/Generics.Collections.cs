/*
 * Provides a wrapper around an in-memory cache and a set backed by the keys of a
 * ConcurrentDictionary. The wrapper gives every entry size 1 and, unless told otherwise, a
 * one-hour sliding expiration. It either takes the caller's IMemoryCache or builds its own with a
 * 10,000-unit size limit, and Clear swaps whichever cache it holds for a new one built from those
 * limits. The set implements ISet<T> by turning each operation into dictionary lookups, adds and
 * removes. It orders sets by size and then by their sorted elements. An ICoordinate interface
 * describing a point with X and Y sits alongside them.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FIVE.Geometry;

namespace FIVE
{
    public static partial class Generics
    {
        public class MemoryCacheHandler
        {
            private IMemoryCache _memoryCache;
            /// <summary>
            /// Applied to every entry whose caller gives no sliding expiration, so an entry that
            /// goes unread for an hour expires.
            /// </summary>
            private readonly TimeSpan _defaultSlidingExpiration = TimeSpan.FromHours(1);

            public MemoryCacheHandler(IMemoryCache memoryCache)
            {
                _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
            }
            /// <summary>
            /// With SizeLimit set, MemoryCache rejects entries that have no Size. That is why every
            /// write here sets Size = 1, and the limit then counts entries.
            /// </summary>
            public MemoryCacheHandler()
            {
                var options = new MemoryCacheOptions
                {
                    SizeLimit = 10000, // Limit to 10,000 entries
                    ExpirationScanFrequency = TimeSpan.FromMinutes(5), // Scan for expired entries every 5 minutes
                    CompactionPercentage = 0.25, // Remove 25% of entries when compacting
                    Clock = new SystemClock() // Use system clock
                };
                _memoryCache = new MemoryCache(options);
            }
            public T GetOrCreate<T> (object key, Func<ICacheEntry, T> createItem )
            {
                if (key == null)
                    throw new ArgumentNullException(nameof(key));
                if (createItem == null)
                    throw new ArgumentNullException(nameof(createItem));
                
                // The defaults are set before createItem runs, so the factory can override
                // expiration or size on the entry it receives. The factory runs only when the key
                // is absent.
                return _memoryCache.GetOrCreate(key, entry =>
                {
                    entry.SlidingExpiration = _defaultSlidingExpiration;
                    entry.Size = 1;
                    return createItem(entry);
                });
            }

            /// <summary>
            /// Disposes the current cache, including one passed to the constructor, and replaces it
            /// with an empty one that uses the default-constructor limits. No entries carry over.
            /// </summary>
            public void Clear()
            {
                _memoryCache.Dispose();

                var options = new MemoryCacheOptions
                {
                    SizeLimit = 10000, // Limit to 10,000 entries
                    ExpirationScanFrequency = TimeSpan.FromMinutes(5), // Scan for expired entries every 5 minutes
                    CompactionPercentage = 0.25, // Remove 25% of entries when compacting
                    Clock = new SystemClock() // Use system clock
                };
                _memoryCache = new MemoryCache(options);


            }

            /// <summary>
            /// Keeps each entry's value, absolute expiration and priority, forces Size to 1 and
            /// fills a missing sliding expiration with the default. Returns true whenever it
            /// finishes.
            /// </summary>
            public bool AddAll(IEnumerable<ICacheEntry> entries)
            {
                if (entries == null)
                    throw new ArgumentNullException(nameof(entries));

                foreach (var entry in entries)
                {
                    // CreateEntry takes a key. Each entry's key and value are copied into a new
                    // entry, which is committed when it is disposed.
                    using (var newEntry = _memoryCache.CreateEntry(entry.Key))
                    {
                        newEntry.Value = entry.Value;
                        newEntry.AbsoluteExpiration = entry.AbsoluteExpiration;
                        newEntry.SlidingExpiration = entry.SlidingExpiration ?? _defaultSlidingExpiration;
                        newEntry.Priority = entry.Priority;
                        newEntry.Size = 1;
                    }
                }

                return true;
            }

            /// <summary>
            /// Adds the value or overwrites the one already at key. Null values are refused, so a
            /// stored null never has to be told apart from a missing key.
            /// </summary>
            public void SetEntry(object key, object value, TimeSpan? slidingExpiration = null)
            {
                if (key == null)
                    throw new ArgumentNullException(nameof(key));
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                var options = new MemoryCacheEntryOptions
                {
                    SlidingExpiration = slidingExpiration ?? _defaultSlidingExpiration,
                    Size = 1
                };

                _memoryCache.Set(key, value,options);
            }

            /// <summary>
            /// Returns default(T) when the key is missing or its value is not a T, so for value
            /// types a stored 0 looks the same as absence.
            /// </summary>
            public T GetEntry<T>(object key)
            {
                if (key == null)
                    throw new ArgumentNullException(nameof(key));

                return _memoryCache.TryGetValue<T>(key, out var value) ? value : default(T);

            }

        }



        public interface ICoordinate
        {
            Point? point { get; }
            float X { get; }
            float Y { get; }
        }

        public partial class ConcurrentSet<T> : IEnumerable<T>, ISet<T>, IComparable<ConcurrentSet<T>> where T : class
        {
            /// <summary>
            /// Only the keys matter: the bool is a placeholder, and every membership test is a key
            /// lookup.
            /// </summary>
            private readonly ConcurrentDictionary<T, bool> _values = new ConcurrentDictionary<T, bool>();

            /// <summary>
            /// True when this set holds every distinct element of other plus at least one more.
            /// Example: {a, b, c} against the array [a, b] passes the count check (3 &gt; 2), finds
            /// both a and b, and returns true.
            /// </summary>
            public bool IsProperSupersetOf(IEnumerable<T> other)
            {
                if (other == null) throw new ArgumentNullException(nameof(other));

                // Fast path: check if the other collection has fewer elements
                var otherCount = other.TryGetNonEnumeratedCount(out int count) ? count : -1; // -1 if unknown
                if (otherCount != -1 && _values.Count <= otherCount)
                {
                    return false;
                }

                // Optimize based on the type of `other`
                if (other is SortedSet<T> sortedSet)
                {
                    // For a SortedSet or HashSet the question is turned around and answered by
                    // that collection, using its own comparer.
                    return sortedSet.IsProperSubsetOf(_values.Keys); // SortedSet optimization
                }

                if (other is HashSet<T> hashSet)
                {
                    return hashSet.IsProperSubsetOf(_values.Keys); // HashSet optimization
                }

                // General case: Compare contents
                var otherSet = new HashSet<T>(other);
                foreach (var value in otherSet)
                {
                    if (!_values.ContainsKey(value))
                    {
                        return false;
                    }
                }

                return _values.Count > otherSet.Count;
            }

            /// <summary>
            /// Items already present are ignored, because TryAdd returns false for them.
            /// </summary>
            public void UnionWith(IEnumerable<T> other)
            {
                if (other == null)
                    throw new ArgumentNullException(nameof(other));

                foreach (var item in other)
                {
                    _values.TryAdd(item, true);
                }
            }

            /// <summary>
            /// A smaller set orders first. For equal counts, both sets are sorted with T's default
            /// comparer and the first differing pair decides, so {"a", "d"} comes before {"b", "c"}
            /// because "a" &lt; "b". T needs a default ordering or the sorting throws.
            /// </summary>
            public int CompareTo(ConcurrentSet<T> other)
            {
                if (other == null) throw new ArgumentNullException(nameof(other));

                // Compare counts first as a quick elimination step
                var countComparison = Count.CompareTo(other.Count);
                if (countComparison != 0)
                {
                    return countComparison; // Return early if counts differ
                }

                // Use sorted sets for deterministic comparison
                var sortedValues1 = new SortedSet<T>(_values.Keys);
                var sortedValues2 = new SortedSet<T>(other._values.Keys);

                using (var enumerator1 = sortedValues1.GetEnumerator())
                using (var enumerator2 = sortedValues2.GetEnumerator())
                {
                    while (enumerator1.MoveNext() && enumerator2.MoveNext())
                    {
                        int comparison = Comparer<T>.Default.Compare(enumerator1.Current, enumerator2.Current);
                        if (comparison != 0)
                        {
                            return comparison; // Return early for lexicographical difference
                        }
                    }
                }

                // Sets are identical if all elements match
                return 0;
            }

            public int Count => _values.Count;
            public bool IsReadOnly => false;
            /// <summary>
            /// Returns false for an item that is already present.
            /// </summary>
            public bool Add(T item) => _values.TryAdd(item, true);
            void ICollection<T>.Add(T item) => Add(item);
            public bool Remove(T item) => _values.TryRemove(item, out _);
            public void Clear() => _values.Clear();
            public bool Contains(T item) => _values.ContainsKey(item);
            /// <summary>
            /// ConcurrentDictionary.Keys returns a snapshot, so CopyTo and enumeration work on a
            /// copy and don't see changes made while they run.
            /// </summary>
            public void CopyTo(T[] array, int arrayIndex) => _values.Keys.CopyTo(array, arrayIndex);
            public IEnumerator<T> GetEnumerator() => _values.Keys.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            public void ExceptWith(IEnumerable<T> other)
            {
                foreach (var item in other ?? throw new ArgumentNullException(nameof(other))) _values.TryRemove(item, out _);
            }

            /// <summary>
            /// Removing while looping works because _values.Keys is a snapshot taken before the
            /// loop starts.
            /// </summary>
            public void IntersectWith(IEnumerable<T> other)
            {
                var keep = new HashSet<T>(other ?? throw new ArgumentNullException(nameof(other)));
                foreach (var item in _values.Keys) if (!keep.Contains(item)) _values.TryRemove(item, out _);
            }

            /// <summary>
            /// Duplicates in other are merged first, so each distinct item flips membership once:
            /// removed if present, added if not. {a, b} with [b, c, c] becomes {a, c}.
            /// </summary>
            public void SymmetricExceptWith(IEnumerable<T> other)
            {
                foreach (var item in new HashSet<T>(other ?? throw new ArgumentNullException(nameof(other))))
                    if (!_values.TryRemove(item, out _)) _values.TryAdd(item, true);
            }

            public bool IsSubsetOf(IEnumerable<T> other) => new HashSet<T>(other).IsSupersetOf(_values.Keys);
            public bool IsProperSubsetOf(IEnumerable<T> other) => new HashSet<T>(other).IsProperSupersetOf(_values.Keys);
            /// <summary>
            /// An empty other gives true here and false in Overlaps, following All and Any.
            /// </summary>
            public bool IsSupersetOf(IEnumerable<T> other) => (other ?? throw new ArgumentNullException(nameof(other))).All(_values.ContainsKey);
            public bool Overlaps(IEnumerable<T> other) => (other ?? throw new ArgumentNullException(nameof(other))).Any(_values.ContainsKey);
            public bool SetEquals(IEnumerable<T> other) => new HashSet<T>(other).SetEquals(_values.Keys);
        }



        
    }
}
