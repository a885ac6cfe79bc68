/*
 * Builds pseudo-random test data from a configured source. DataGenerator is set up by one static
 * factory, which fills a single source (list, dictionary, tuple, enum, set, lookup and others)
 * plus NumberOfItems. GenerateData checks the sources in a fixed order and hands off to a lazy
 * generator for the first one that is set. Most generators make NumberOfItems picks using a
 * per-thread Random; list, array and lookup picks are flattened through GenerateFromNestedData, so
 * the output count can differ from NumberOfItems, while tuple sources repeat the same values.
 * GenerateDataAsync wraps the same sequence with a short delay per item. RString is a struct
 * around a StringBuilder with a cached string, plus static whitespace helpers that reuse a builder
 * the caller passes in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CoreImageLoader;
using static OpenCvSharp.FileStorage;
using System.Threading;
using System.Runtime.CompilerServices;
namespace FIVE
{
    public static partial class Generics
    {
        public partial class DataGenerator
        {
            // Factory methods
            public static DataGenerator FromList(IList<object> types, int numberOfItems)
            {
                // Null or empty is rejected because GenerateFromList indexes with
                // Random.Next(Count), and Next(0) returns 0, which fails on an empty list.
                // NumberOfItems is not checked: zero or negative just yields nothing, because
                // every generator loop runs zero times.
                if(types == null || !types.Any())

                {
                    throw new ArgumentException("Types must not be null or empty.");
                }

                // The caller's list is stored by reference, so later changes to it show up in the
                // next enumeration.
                return new DataGenerator { Values = types, NumberOfItems = numberOfItems };
            }

            public static DataGenerator FromDictionary(IDictionary<object, object> keyValuePairs, int numberOfItems)
            {
                // Same empty check as FromList; GenerateFromKeyValuePairs picks by position among
                // Keys, which needs at least one entry.
                if (keyValuePairs == null || !keyValuePairs.Any()) 
                {
                    throw new ArgumentException("KeyValuePairs must not be null or empty.");
                }


                return new DataGenerator { KeyValuePairs = keyValuePairs, NumberOfItems = numberOfItems };
            }
            /// <summary>
            /// Only the outer dictionary is checked here; each inner list must also be non-empty,
            /// since GenerateFromNestedKeyValuePairs indexes it with Random.Next(Count).
            /// </summary>
            public static DataGenerator FromDictionaryList(IDictionary<object, IList<object>> nestedkeyValuePairs, int numberOfItems)
            {
                if (nestedkeyValuePairs == null || !nestedkeyValuePairs.Any())
                {
                    throw new ArgumentException("KeyValuePairs must not be null or empty.");
                }


                return new DataGenerator { NestedKeyValuePairs = nestedkeyValuePairs, NumberOfItems = numberOfItems };

            }

            /// <summary>
            /// The set is kept by reference and copied into a list, in ascending order, each time
            /// the result is enumerated.
            /// </summary>
            public static DataGenerator FromSortedSet(SortedSet<object> values, int numberOfItems)
            {
                if (values == null || !values.Any())
                {
                    throw new ArgumentException("SortedSet values must not be null or empty.");
                }
                return new DataGenerator { SortedSetValues = values, NumberOfItems = numberOfItems };
            }
            /// <summary>
            /// The tuple overloads need no empty check: their generators yield the same tuple
            /// contents NumberOfItems times, with no randomness.
            /// </summary>
            public static DataGenerator FromTuple((object, object) tuple, int numberOfItems) =>
                new DataGenerator { Tuple = tuple, NumberOfItems = numberOfItems };

            public static DataGenerator FromTuple((object, object, object) tuple, int numberOfItems) =>
                new DataGenerator { Tuple3 = tuple, NumberOfItems = numberOfItems };

            public static DataGenerator FromTuple((object, object, object, object) tuple, int numberOfItems) =>
                new DataGenerator { Tuple4 = tuple, NumberOfItems = numberOfItems };

            public static DataGenerator FromTuple((object, object, object, object, object) tuple, int numberOfItems) =>
                new DataGenerator { Tuple5 = tuple, NumberOfItems = numberOfItems };

            public static DataGenerator FromTuple((object, object, object, object, object, object) tuple, int numberOfItems) =>
                new DataGenerator { Tuple6 = tuple, NumberOfItems = numberOfItems };


            /// <summary>
            /// Enum.GetValues captures the constants into an array once, here; GenerateFromEnum
            /// then picks from that array by index.
            /// </summary>
            public static DataGenerator FromEnum(Type enumType, int numberOfItems)
            {
                if (!enumType.IsEnum)
                {
                    throw new ArgumentException("Provided type must be an enum.");
                }

                return new DataGenerator
                {
                    EnumValues = Enum.GetValues(enumType),
                    NumberOfItems = numberOfItems
                };
            }

            /// <summary>
            /// Unlike FromSortedSet, the set is copied to a list now, so later changes to the set
            /// are not seen, and the list gives GenerateFromSet the index access it needs.
            /// </summary>
            public static DataGenerator FromSet(ISet<object> values, int numberOfItems)
            {
                if (values == null || !values.Any())
                {
                    throw new ArgumentException("Set values must not be null or empty.");
                }

                return new DataGenerator { SetValues = values.ToList(), NumberOfItems = numberOfItems };
            }
            // Thread-local Random instance
            private static readonly ThreadLocal<Random> Random = new(() => new Random());




            // Main dispatcher method
            public IEnumerable<object> GenerateData()
            {
                // Sources are checked in this fixed order and only the first non-null one is used,
                // so any source checked later is ignored. Each branch returns a lazy iterator.
                // Nothing is drawn, and checks inside the generators do not throw, until the
                // caller enumerates, and each new enumeration draws fresh random values.
                if (Arrays != null)
                {
                    return GenerateFromArray();
                }
                if (CustomFactory != null)
                {
                    return GenerateFromFactory();
                }
                else if (Primitive != null)
                {
                    // The Primitive value itself is never returned; only its runtime type decides
                    // which kind of random value GenerateRandomPrimitive makes.
                    return (dynamic)GenerateRandomPrimitive(Primitive.GetType());
                }
                else if (Values != null)
                {
                    return GenerateFromList();
                }
                else if (KeyValuePairs != null)
                {
                    return GenerateFromKeyValuePairs();
                }
                else if (NestedKeyValuePairs != null)
                {
                    return GenerateFromNestedKeyValuePairs();
                }
                else if (Tuple.HasValue)
                {
                    return GenerateFromTuple();
                }
                else if (Tuple3.HasValue)
                {
                    return GenerateFromTuple3();
                }
                else if (Tuple4.HasValue)
                {
                    return GenerateFromTuple4();
                }
                else if (Tuple5.HasValue)
                {
                    return GenerateFromTuple5();
                }
                else if (Tuple6.HasValue)
                {
                    return GenerateFromTuple6();
                }
                else if (EnumValues != null)
                {
                    return GenerateFromEnum();
                }
                else if (SetValues != null)
                {
                    return GenerateFromSet();
                }
                else if (ICollections != null)
                {
                    return GenerateFromCollection();
                }
                else if (IEnumerables != null)
                {
                    return GenerateFromEnumerable();
                }
                else if (SortedSetValues != null)
                {
                    return GenerateFromSortedSet();
                }
                else if (SortedListValues != null)
                {
                    return GenerateFromSortedList();
                }
                else if (Lookups != null)
                {
                    return GenerateFromLookup();
                }
                // Reached when none of the checked sources is set.
                throw new InvalidOperationException("Invalid configuration for DataGenerator.");
            }

            /// <summary>
            /// Each item is one random key and one random element of that key's list, yielded as an
            /// anonymous { Key, Value }. Inner lists are not flattened here. Keys are copied into a
            /// list once per enumeration so they can be indexed.
            /// </summary>
            private IEnumerable<object> GenerateFromNestedKeyValuePairs()
            {
                // Because this is an iterator, this check runs on the first MoveNext, not when
                // GenerateData returns.
                if (NestedKeyValuePairs == null || !NestedKeyValuePairs.Any())
                {
                    throw new InvalidOperationException("NestedKeyValuePairs must not be null or empty.");
                }

                var keyList = NestedKeyValuePairs.Keys.ToList();

                for (int i = 0; i < NumberOfItems; i++)

                {
                    object randomKey = keyList[Random.Value.Next(keyList.Count)];
                    IList<object> nestedList = NestedKeyValuePairs[randomKey];

                    // Every inner list must be non-empty: Next(0) returns 0, and reading index 0
                    // of an empty list throws.
                    object randomValue = nestedList[Random.Value.Next(nestedList.Count)];
                    yield return new { Key = randomKey, Value = randomValue };
                }
            }

            /// <summary>Random values of the primitive's type (numbers, bool, char, string), one per item.</summary>
            private IEnumerable<object> GenerateRandomPrimitive(Type type)
            {
                for (int i = 0; i < NumberOfItems; i++)
                {
                    var r = Random.Value;
                    // The arms share object as their result type, so each value is boxed. Char
                    // gives 'a' to 'z' (Next's upper bound is exclusive, hence 'z' + 1), Byte
                    // gives 0 to 255, Int64 is non-negative, and Single, Double and Decimal fall
                    // in [0, 1). String is a 32-character hex GUID. Other codes, such as Int32,
                    // take a non-negative int from Next() and convert it with Convert.ChangeType,
                    // which throws when the int does not fit or the type cannot be converted.
                    yield return Type.GetTypeCode(type) switch
                    {
                        TypeCode.Boolean => r.Next(2) == 1,
                        TypeCode.Char => (char)r.Next('a', 'z' + 1),
                        TypeCode.Byte => (byte)r.Next(256),
                        TypeCode.Int16 => (short)r.Next(short.MinValue, short.MaxValue),
                        TypeCode.Int64 => r.NextInt64(),
                        TypeCode.Single => r.NextSingle(),
                        TypeCode.Double => r.NextDouble(),
                        TypeCode.Decimal => (decimal)r.NextDouble(),
                        TypeCode.String => Guid.NewGuid().ToString("N"),
                        _ => Convert.ChangeType(r.Next(), type)
                    };
                }
            }

            /// <summary>
            /// Calls the delegate once per item, so each output is whatever it returns on that
            /// call; any exception it throws surfaces during enumeration.
            /// </summary>
            private IEnumerable<object> GenerateFromFactory()
            {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return CustomFactory!.Invoke();
            }

            /// <summary>
            /// Each item is a random entry as { Key, Value }: the key is chosen by position among
            /// Keys, and its value is looked up again by key.
            /// </summary>
            private IEnumerable<object> GenerateFromSortedList()
            {
                for (int i = 0; i < NumberOfItems; i++)
                {
                    var key = SortedListValues!.Keys.ElementAt(Random.Value.Next(SortedListValues!.Count));

                    yield return new { Key = key, Value = SortedListValues[key] };
                }
            }

            /// <summary>
            /// GenerateData runs inside the async stream, so a configuration error surfaces on the
            /// first MoveNextAsync rather than here. After each await the iterator may resume on
            /// another thread, where Random.Value is that thread's own instance.
            /// </summary>
            public async IAsyncEnumerable<object> GenerateDataAsync()
            {
                foreach (var data in GenerateData())
                {
                    // Simulate async work
                    await Task.Delay(1);

                    yield return data;
                }
            }
            /// <summary>
            /// Flattens a value depth-first. Lists and arrays are walked element by element with
            /// recursion, dictionaries become { Key, Value } objects, and anything else, including
            /// strings and null, is yielded as is. A value deeper than maxDepth is dropped
            /// entirely, not yielded whole. Example with maxDepth 1 on [1, [2, 3]]: the list is at
            /// depth 0, and 1 and the inner list are at depth 1, so 1 is yielded; 2 and 3 would be
            /// at depth 2 and are skipped.
            /// </summary>
            private IEnumerable<object> GenerateFromNestedData(
             object nestedData,
             int maxDepth = int.MaxValue,
             int currentDepth = 0)
            {
                if (currentDepth > maxDepth)
                    yield break;

               
                switch (nestedData)
                {
                    // object[] matches this case because it implements IList<object>. Arrays of
                    // value types such as int[] do not, and fall to the Array case.
                    case IList<object> nestedList:
                        foreach (var item in nestedList)

                            foreach (var nestedValue in GenerateFromNestedData(item, maxDepth, currentDepth + 1))
                                yield return nestedValue;
                        yield break;
                    case Array nestedArray:
                        foreach (var item in nestedArray)
                            foreach (var nestedValue in GenerateFromNestedData(item, maxDepth, currentDepth + 1))
                                yield return nestedValue;
                            yield break;

                    // Each leaf of a value list becomes its own { Key, Value } pair, so a key
                    // whose list holds three plain values yields three pairs.
                    case IDictionary<object, IList<object>> nestedListDict:
                            foreach (var kvp in nestedListDict)
                        {
                            foreach (var nestedValue in GenerateFromNestedData(kvp.Value, maxDepth, currentDepth + 1))
                            {
                                yield return new { Key = kvp.Key, Value = nestedValue }; // Anonymous object
                            }
                        }
                        yield break;

                    // Plain dictionaries are not recursed into: each value is yielded as is inside
                    // its pair, even if it is itself a list.
                    case IDictionary<object, object> dict:
                        foreach (var kvp in dict)
                        {
                            {
                                yield return new { Key = kvp.Key, Value = kvp.Value }; // Anonymous object
                            }
                        }
                        yield break;
                    // Leaves end the recursion here, including null items taken from a list.
                    default:

                        yield return nestedData;
                        break;
                }
            }

            /// <summary>
            /// Copies the keys once per enumeration, then draws NumberOfItems random entries from
            /// the given dictionary as { Key, Value } objects.
            /// </summary>
            private IEnumerable<object> GenerateFromKeyValuePairs(IDictionary<object, object> keyValuePairs)
            {
                if (keyValuePairs == null || !keyValuePairs.Any())
                    throw new InvalidOperationException("KeyValuePairs must not be null or empty.");

                var keys = keyValuePairs.Keys.ToList();

                for (int i = 0; i < NumberOfItems; i++)
                {
                    // Randomly select a key from the dictionary
                    object randomKey = keys[Random.Value.Next(keys.Count)];

                    object value = keyValuePairs[randomKey];
                    // Yield the selected key and its corresponding value
                    yield return new { Key = randomKey, Value = value }; // Anonymous object
                }
            }

            /// <summary>
            /// Each of the NumberOfItems draws picks one entry of Values and flattens it, so the
            /// output count depends on what was picked. With Values = ["a", [1, 2, 3]] and
            /// NumberOfItems = 2, drawing the list and then "a" yields 1, 2, 3, "a" (four items),
            /// and a picked empty inner list yields none.
            /// </summary>
            private IEnumerable<object> GenerateFromList()
        {
                for (int i = 0; i < NumberOfItems; i++)
                {
                    // Randomly select a source object from the pool
                    object sourceObject = Values[Random.Value.Next(Values.Count)];

                    // Generate nested data recursively
                    foreach (var item in GenerateFromNestedData(sourceObject))
                        yield return item;
                }
        }

            /// <summary>
            /// Each draw picks a random key and yields every value in that key's group, flattened
            /// and paired with the key, so one draw can produce several items.
            /// </summary>
            private IEnumerable<object> GenerateFromLookup()
            {
                if (Lookups == null || !Lookups.Any())
                    throw new InvalidOperationException("Lookup data must not be null or empty.");

                // Enumerating the lookup gives one group per distinct key, so each key appears
                // once in this list.
                var keys = Lookups.Select(t => t.Key).ToList();

                for (int i = 0; i < NumberOfItems; i++)
                {
                    // Randomly select a key from the Lookup
                    object randomKey = keys[Random.Value.Next(keys.Count)];

                    // Retrieve the group associated with the key
                    var valueGroup = Lookups[randomKey];

                    var groupArray = valueGroup?.ToArray();
                    // A draw whose group comes back null or empty is skipped but still counts
                    // toward NumberOfItems, so the output can be shorter.
                    if (groupArray == null || groupArray.Length == 0) continue;
                    foreach (var item in groupArray)
                    {
                        // Generate nested values recursively
                        foreach (var nestedItem in GenerateFromNestedData(item))

                            // Yield the random key and its nested value
                            yield return new { Key = randomKey, Value = nestedItem };

                    }


                }
            }

         
            /// <summary>
            /// Same draw-and-flatten scheme as GenerateFromList, over Arrays; GetValue(int)
            /// requires a one-dimensional, non-empty array.
            /// </summary>
            private IEnumerable<object> GenerateFromArray()
            {

                for (int i = 0; i < NumberOfItems; i++)
                {
                    // Randomly select a source object from the pool
                    object sourceObject = Arrays!.GetValue(Random.Value.Next(Arrays.Length))!;

                    // Generate nested data recursively
                    foreach (var item in GenerateFromNestedData(sourceObject))
                        yield return item;
                }

            }

            /// <summary>
            /// Walks every entry in dictionary order instead of drawing at random, does not use
            /// NumberOfItems, and yields one { Key, Value } per leaf of each flattened value list.
            /// </summary>
            private IEnumerable<object> GenerateFromNestedKeyValuePairs(IDictionary<object, IList<object>> nestedKeyValuePairs)
            {
                // Iterate through the dictionary
                foreach (var kvp in nestedKeyValuePairs!)
                {
                    var key = kvp.Key;
                    var nestedList = kvp.Value;

                    // Recursively process the nested list
                    foreach (var item in GenerateFromNestedData(nestedList))
                    {
                        yield return new { Key = key, Value = item }; // Anonymous object
                    }
                }
            }

            /// <summary>
            /// ElementAt picks by position; for key collections without index access it walks the
            /// keys on every draw, whereas the overload taking a dictionary copies the keys to a
            /// list once.
            /// </summary>
            private IEnumerable<object> GenerateFromKeyValuePairs()
            {
                for (int i = 0; i < NumberOfItems; i++)
                {
                    // Pick a random key from the dictionary
                    var key = KeyValuePairs!.Keys.ElementAt(Random.Value.Next(KeyValuePairs!.Count));

                    // Yield the randomly selected key-value pair as an anonymous object
                    yield return new { Key = key, Value = KeyValuePairs[key] }; // Anonymous object for dynamic typing
                }
            }
            /// <summary>
            /// No randomness: every item repeats the stored pair as an anonymous { Item1, Item2 }.
            /// </summary>
            private IEnumerable<object> GenerateFromTuple()
        {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return new { Item1 = Tuple!.Value.Item1, Item2 = Tuple.Value.Item2 };
            }

            /// <summary>
            /// Same as GenerateFromTuple, with three members.
            /// </summary>
            private IEnumerable<object> GenerateFromTuple3()
        {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return new { Item1 = Tuple3!.Value.Item1, Item2 = Tuple3.Value.Item2, Item3 = Tuple3.Value.Item3 };
            }

            /// <summary>
            /// Behaves like FromList: the nested list is stored in Values, and GenerateFromList
            /// flattens it through GenerateFromNestedData.
            /// </summary>
            public static DataGenerator FromNestedList(IList<object> nestedList, int numberOfItems)
            {
                if (nestedList == null || !nestedList.Any())
                {
                    throw new ArgumentException("Nested list must not be null or empty.");
                }

                return new DataGenerator
                {
                    Values = nestedList, // Store the data in the existing `Values` field
                    NumberOfItems = numberOfItems
                };
            }

            /// <summary>
            /// Turns the typed lookup into an object-to-object lookup by flattening every group
            /// into (key, value) pairs and grouping them again. The keys are then compared by their
            /// own Equals and GetHashCode, not by any comparer the source lookup used. The ToLookup
            /// result is cast to Lookup&lt;object, object&gt;.
            /// </summary>
            public static DataGenerator FromLookup<TKey, TValue>(ILookup<TKey, TValue> lookup, int numberOfItems) 
            {
                if (lookup == null || !lookup.Any())
                {
                    throw new ArgumentException("Lookup must not be null or empty.");
                }

                return new DataGenerator
                {
                    Lookups = (Lookup<object, object>)lookup
                        .SelectMany(g => g, (g, v) => new { Key = (object)g.Key!, Value = (object)v! })
                        .ToLookup(p => p.Key, p => p.Value),
                    NumberOfItems = numberOfItems
                };
            }

            /// <summary>
            /// Repeats the stored four values as { Item1 … Item4 } for each item.
            /// </summary>
            private IEnumerable<object> GenerateFromTuple4()
            {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return new
                    {
                        Item1 = Tuple4!.Value.Item1,
                        Item2 = Tuple4.Value.Item2,
                        Item3 = Tuple4.Value.Item3,
                        Item4 = Tuple4.Value.Item4
                    };
            }

            /// <summary>
            /// Five-member version of the same repetition.
            /// </summary>
            private IEnumerable<object> GenerateFromTuple5()
        {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return new
                    {
                        Item1 = Tuple5!.Value.Item1,
                        Item2 = Tuple5.Value.Item2,
                        Item3 = Tuple5.Value.Item3,
                        Item4 = Tuple5.Value.Item4,
                        Item5 = Tuple5.Value.Item5
                    };
            }

            /// <summary>
            /// Six-member version of the same repetition.
            /// </summary>
            private IEnumerable<object> GenerateFromTuple6()
        {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return new
                    {
                        Item1 = Tuple6!.Value.Item1,
                        Item2 = Tuple6.Value.Item2,
                        Item3 = Tuple6.Value.Item3,
                        Item4 = Tuple6.Value.Item4,
                        Item5 = Tuple6.Value.Item5,
                        Item6 = Tuple6.Value.Item6
                    };
            }

            /// <summary>
            /// Picks uniformly by index from the array captured in FromEnum; the values come out as
            /// boxed constants of that enum type.
            /// </summary>
            private IEnumerable<object> GenerateFromEnum()
        {
            if (EnumValues == null || EnumValues.Length == 0)
                throw new InvalidOperationException("Enum values must not be null or empty.");

            for (int i = 0; i < NumberOfItems; i++)

                yield return EnumValues.GetValue(Random.Value.Next(EnumValues.Length))!;
            }

            /// <summary>
            /// Draws NumberOfItems elements from the list. A drawn element that is itself a list is
            /// yielded as a new lazy sequence, not flattened, and enumerating that sequence draws
            /// another NumberOfItems elements from the inner list.
            /// </summary>
            private IEnumerable<object> GenerateFromNestedList(IList<object> nestedList)
            {
                for (int i = 0; i < NumberOfItems; i++)
                {
                    object randomElement = nestedList[Random.Value.Next(nestedList.Count)];
                    if (randomElement is IList<object> innerList)
                    {
                        yield return GenerateFromNestedList(innerList);
                    }
                    else
                    {
                        yield return randomElement; // Base case
                    }
                }
            }

            /// <summary>
            /// Array counterpart of GenerateFromNestedList, with the same lazy nested sequences for
            /// inner arrays.
            /// </summary>
            private IEnumerable<object> GenerateFromNestedArray(Array nestedArray)
            {
                for (int i = 0; i < NumberOfItems; i++)
                {
                    object randomElement = nestedArray.GetValue(Random.Value.Next(nestedArray.Length))!;
                    if (randomElement is Array innerArray)
                    {
                        yield return GenerateFromNestedArray(innerArray);
                    }
                    else
                    {
                        yield return randomElement; // Base case
                    }
                }
            }

            /// <summary>
            /// SetValues is the list copied in FromSet, which is what allows index access here.
            /// </summary>
            private IEnumerable<object> GenerateFromSet()
            {
                for (int i = 0; i < NumberOfItems; i++)
                    yield return SetValues![Random.Value.Next(SetValues.Count)];
            }

            /// <summary>
            /// Takes a list snapshot of ICollections at the start of each enumeration; the
            /// collection must be non-empty, because Next(0) returns 0 and index 0 of an empty list
            /// throws.
            /// </summary>
            private IEnumerable<object> GenerateFromCollection()
            {
                var collectionList = ICollections!.ToList();
                for (int i = 0; i < NumberOfItems; i++)
                    yield return collectionList[Random.Value.Next(collectionList.Count)];
            }

            /// <summary>
            /// The source is materialised at the start of each enumeration of the result, so a lazy
            /// source is re-run every time.
            /// </summary>
            private IEnumerable<object> GenerateFromEnumerable()
            {
                var enumerableList = IEnumerables.ToList();
                for (int i = 0; i < NumberOfItems; i++)
                    yield return enumerableList[Random.Value.Next(enumerableList.Count)];
            }

            /// <summary>
            /// Copies the set in its ascending order, so each element is equally likely to be
            /// drawn.
            /// </summary>
            private IEnumerable<object> GenerateFromSortedSet()
            {
                var sortedSetList = SortedSetValues!.ToList();
                for (int i = 0; i < NumberOfItems; i++)
                    yield return sortedSetList[Random.Value.Next(sortedSetList.Count)];
            }
            /// <summary>
            /// The factories use this constructor through object initializers, each one assigning
            /// NumberOfItems and a single source.
            /// </summary>
            public DataGenerator() { }

        }
        public partial struct RString : ICollection<char>, IEnumerable<RString>, IEquatable<RString>, IComparable<RString>, IEqualityComparer<RString>, IJsonOnDeserialized, IJsonOnDeserializing, IJsonOnSerialized, IJsonOnSerializing, IFormattable
        {
            /// <summary>
            /// Holds the characters. Copies of the struct share this builder, but each copy keeps
            /// its own cache field, so a change made through one copy is not seen by another copy's
            /// cached SerializedValue. A default RString has no builder, so Count and
            /// SerializedValue fail on it.
            /// </summary>
            private StringBuilder sb;
            // Cached serialized string
            private string? _serializedValue;

            // Public property for serialization
            public string SerializedValue
            {
                // Builds the string once and reuses it until InvalidateSerializedValue clears the
                // cache. On a readonly RString the assignment lands on a defensive copy, so the
                // string is rebuilt on every read.
                get
                {
                    _serializedValue ??= sb.ToString();
                    return _serializedValue!;

                }
            }

            /// <summary>
            /// Converts a string to uppercase and removes unnecessary whitespace in a single pass.
            /// </summary>
            public static string ToUpperAndTrim(string input, ref StringBuilder sb)
            {
                // Passing sb by ref lets the caller keep one builder across calls; a null builder
                // is replaced, and the new one is written back to the caller's variable. Input
                // must be non-null, and the builder still holds the result after the call.
                if (sb is null) sb = new StringBuilder();
                sb.Length = 0; // Reset for reuse
                sb.EnsureCapacity(input.Length);

                // This flag becomes true at the first non-whitespace character and is never reset,
                // so any whitespace before the text starts is dropped.
                bool lastWasWhitespace = false;

                foreach (char c in input)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        // After text has begun, each run of whitespace collapses to one space,
                        // because a space is only added when the last appended char is not already
                        // a space.
                        if (lastWasWhitespace && sb.Length > 0 && sb[^1] != ' ')
                        {
                            sb.Append(' '); // Normalize spaces
                        }
                    }
                    else
                    {
                        sb.Append(char.ToUpperInvariant(c));
                        lastWasWhitespace = true;
                    }
                }

                // Removes the one space left by trailing whitespace. Example: two spaces, "ab", a
                // space, a tab, a space, "c", two spaces becomes "AB C".
                if (sb.Length > 0 && sb[^1] == ' ') sb.Length--; // Trim trailing space

                return sb.ToString();
            }
            /// <summary>
            /// Removes whitespace characters from the given string.
            /// </summary>
            public static string RemoveNullOrWhiteSpace(string input, ref StringBuilder sb)
            {
                // Same builder reuse as ToUpperAndTrim. Every char.IsWhiteSpace character is
                // dropped and letter case is kept, so "a b" followed by a tab and "c" becomes
                // "abc".
                if (sb is null) sb = new StringBuilder();
                sb.Length = 0;
                sb.EnsureCapacity(input.Length);

                foreach (char c in input)
                {
                    if (!char.IsWhiteSpace(c))
                    {
                        sb.Append(
            c); // Filter out whitespace
                    }
                }

                return sb.ToString();
            }
            /// <summary>
            /// Removes whitespace characters from the given string.
            /// </summary>
            public static string Split(string input, ref StringBuilder sb)
            {
                // Gives the same result as RemoveNullOrWhiteSpace: one string with all whitespace
                // removed, not a set of parts.
                if (sb is null)
                    sb = new StringBuilder();
                sb.Length = 0;
                sb.EnsureCapacity(input.Length);

                foreach (char c in input)
                {
                    if (!char.IsWhiteSpace(c))
                    {
                        sb.Append(
            c); // Filter out whitespace
                    }
                }

                return sb.ToString();
            }
            /// <summary>
            /// Any code that changes sb must call this, or SerializedValue keeps returning the old
            /// text.
            /// </summary>
            private void InvalidateSerializedValue() => _serializedValue = null;
            /// <summary>
            /// Counts the builder's current characters, not those of any cached string.
            /// </summary>
            public int Count => sb.Length;

            public bool IsReadOnly => false;

            /// <summary>
            /// Append(object) appends value.ToString() of the boxed RString into a fresh builder,
            /// so the new instance does not share the source's builder.
            /// </summary>
            public RString(RString value)
            {
                // The cache starts empty, so the first SerializedValue read builds it from sb.
                _serializedValue = null;
                sb = new StringBuilder();
                sb.Append((object)value);
            }

            public RString(string value)
            {
                _serializedValue = null;
                sb = new StringBuilder();
                // A null string appends nothing, which gives an empty RString.
                sb.Append(value);
            }
            public RString(ReadOnlyMemory<char> span)
            {
                _serializedValue = null;
                // The capacity is set to the exact length, so the append needs no growth.
                sb = new StringBuilder(span.Length);
                sb.Append(span);
            }
            public RString(ReadOnlySpan<char> span)
            {
                _serializedValue = null;
                sb = new StringBuilder(span.Length);
                sb.Append(span);
            }
            public RString(string value, int size)
            {
                _serializedValue = null;
                // size is only the starting capacity: a longer value still fits because the
                // builder grows, and a negative size throws ArgumentOutOfRangeException.
                sb = new StringBuilder(size);
                sb.Append(value);
            }

            public RString(char val, int size)
            {
                _serializedValue = null;
                sb = new StringBuilder(size);
                // The char is appended once and size is only capacity, so new RString('x', 5)
                // holds "x", not "xxxxx".
                sb.Append(val);
            }
        }
    }
}
