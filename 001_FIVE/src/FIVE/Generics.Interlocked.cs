/*
 * Collects general helpers: a binary search over a sorted IList, lock-free read-modify-write
 * operations on storage the caller owns, a dispatcher onto FuzzySharp string scorers, a lenient
 * object-to-T conversion, a DataGenerator whose factories record one source and an item count, and
 * a lookup that reuses or builds a set. The atomic operations follow one pattern. Each takes a
 * snapshot with Interlocked.CompareExchange, computes a new value from it, and tries to swap that
 * value in against the snapshot, retrying whenever another thread wrote first. Several
 * floating-point variants compare raw bit patterns, and the DateTime variants reinterpret the
 * struct as a long so the exchange can match exact stored bits. No method here takes a lock, and
 * each atomic method touches only the variable or box passed in.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace FIVE
{
    using global::FuzzySharp;
    using System;
    using System.Collections.Generic;

    public static partial class Generics
    {
        /// <summary>
        /// Returns the index of an element that compares equal to target, or a negative number
        /// whose bitwise complement is the index where target would be inserted to keep the order.
        /// The list must already be sorted ascending by CompareTo. When there are duplicates, any
        /// one matching index may come back.
        /// </summary>
        public static int BinarySearch<T>(IList<T> list, T target)
                            where T : IComparable<T>
        {
            int low = 0;
            // On an empty list high starts at -1, so the loop never runs and the result is ~0,
            // which is -1, meaning insert at index 0.
            int high = list.Count - 1;

            while (low <= high)
            {
                // With low = 1,500,000,000 and high = 2,000,000,000, low + high passes
                // int.MaxValue and wraps negative, while high - low stays small; this form always
                // lands inside [low, high].
                int mid = low + (high - low) / 2;  // avoid overflow
                int comparison = list[mid].CompareTo(target);

                // Each pass shrinks the closed range [low, high]. When the element is smaller than
                // target, low moves past the midpoint. When it is larger, high moves below the
                // midpoint.
                if (comparison == 0)
                    return mid;  // found
                else if (comparison < 0)
                    low = mid + 1;
                else
                    high = mid - 1;
            }

            // Example: searching for 4 in [1, 3, 5, 7] visits mid 1 (3 < 4, low becomes 2) and
            // then mid 2 (5 > 4, high becomes 1). It exits with low 2 and returns ~2, which is -3;
            // the caller applies ~ again to get 2. Because low is never negative, a miss is always
            // negative and cannot be confused with a found index.
            return ~low;  // not found; return bitwise complement of insertion point
        }

        /// <summary>
        /// Holds lock-free read-modify-write helpers. Each reads the current value, computes a
        /// replacement, then lets CompareExchange store the replacement only if storage still holds
        /// what was read. If another thread wrote in between, the returned value differs and the
        /// loop repeats with fresh data. The compute step can therefore run several times per call,
        /// and it should do nothing beyond returning a value.
        /// </summary>
        public static class InterlockedExtensions
        {
            /// <summary>
            /// A heap box around one field, so a value can be shared between threads and swapped
            /// through a ref. The Value getter and setter are plain field accesses with no ordering
            /// guarantees of their own.
            /// </summary>
            public class Ref<T> where T: IComparable<T>
            {
                private T _value;

                public T Value
                {
                    get => _value;
                    set => _value = value;
                }

                /// <summary>
                /// Returns a managed reference to the private field itself, which lets
                /// Interlocked.CompareExchange operate on storage inside the object. Writes through
                /// this ref bypass the Value setter.
                /// </summary>
                public ref T GetValueRef() => ref _value;

                public Ref(T value)
                {
                    _value = value;
                }
            }

            // In-place (ref) methods
            public static void AtomicMath<T>(Ref<T> target, Func<T, T> func) where T : class, IComparable<T>
            {
                // Replaces target's field with func(current). Because T is constrained to class,
                // the != in the loop test compares references, not content. A new object equal in
                // content still counts as a change, and the loop ends once the exchange finds the
                // same instance that was read.
                T current, desired;
                do
                {
                    // Reading a reference-typed field is atomic in .NET, so this plain read cannot
                    // tear. The value may already be stale, which the exchange in the loop test
                    // detects.
                    current = target.Value;  // Atomic read
                    desired = func(current);  // Compute
                }
                while (Interlocked.CompareExchange(ref target.GetValueRef(), desired, current) != current);  // Swap if matched
                // In-place update complete
            }

            // Non-in-place methods: Each for all value types (int to long, int to double, etc.).
            public static void AtomicMath(ref byte target, Func<byte, byte> Function)
            {
                // CompareExchange(ref target, 0, 0) serves as a read. When target is 0 it writes 0
                // back, which changes nothing; otherwise it writes nothing. In both cases it
                // returns the current value. The numeric overloads below use the same idiom.
                byte original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function((byte)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Swaps which Ref&lt;BigInteger&gt; box the variable points to; it never changes a
            /// box's contents. Function must return a box, and success is judged by box identity.
            /// target must not be null, because the read would return null and original.Value would
            /// then be dereferenced.
            /// </summary>
            public static void AtomicMath(ref Ref<BigInteger> target, Func<BigInteger, Ref<BigInteger>> Function)
            {
                Ref<BigInteger> original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, null, null);  // Atomic read
                    desired = Function(original.Value);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// Function's result is stored exactly as returned, so any overflow handling, checked
            /// or wrapping, belongs inside Function.
            /// </summary>
            public static void AtomicMath(ref sbyte target, Func<sbyte, sbyte> Function)
            {
                sbyte original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function((sbyte)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// Works for any reference type. The read passes null for both arguments, so a null
            /// target gets null written back (no change) and Function is then called with null.
            /// Success is judged by the reference identity of the returned previous value.
            /// </summary>
            public static void AtomicMath<T>(ref T target, Func<T, T> Function) where T : class
            {
                T original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, default!, default!);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// The short, ushort, uint, int, nint, nuint, long and ulong overloads repeat the byte
            /// loop apart from the type. Each relies on the matching CompareExchange overload, so
            /// exact equality of the returned integer is the success test.
            /// </summary>
            public static void AtomicMath(ref short target, Func<short, short> Function)
            {
                short original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function((short)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicMath(ref ushort target, Func<ushort, ushort> Function)
            {
                ushort original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function((ushort)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// The read passes a freshly boxed 0D as the comparand. CompareExchange on object
            /// compares references, and a new box can never be the one already stored, so the read
            /// never writes, even when target holds a boxed 0.0. A null target reads as null, and
            /// Function receives null.
            /// </summary>
            public static void AtomicMath(ref object target, Func<object, object> Function)
            {
                object original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0D, 0D);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicMath(ref uint target, Func<uint, uint> Function)
            {
                uint original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicMath(ref int target, Func<int, int> Function)
            {
                int original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicMath(ref nint target, Func<nint, nint> Function)
            {
                nint original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicMath(ref nuint target, Func<nuint, nuint> Function)
            {
                nuint original, desired;
                do
                {
                    original = unchecked(Interlocked.CompareExchange(ref target, 0, 0));  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// In a 32-bit process a plain 64-bit read can tear, so reading through CompareExchange
            /// is what gives a whole value in one step.
            /// </summary>
            public static void AtomicMath(ref long target, Func<long, long> Function)
            {
                long original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicMath(ref ulong target, Func<ulong, ulong> Function)
            {
                ulong original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// The loop exit compares raw bits instead of using != on doubles. NaN != NaN is always
            /// true, so an operator test would keep looping on a NaN even after a successful swap.
            /// Likewise 0.0 == -0.0 is true even though the two bit patterns differ, and the bit
            /// test keeps them apart.
            /// </summary>
            public static void AtomicMath(ref double target, Func<double, double> Function)
            {
                double original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0D, 0D);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref target, desired, original)) != BitConverter.DoubleToInt64Bits(original));  // Swap only if matched
            }

            /// <summary>
            /// Stores a boxed BigInteger in an object slot. target must already hold a boxed
            /// BigInteger, because (BigInteger)original unboxes and any other content throws
            /// InvalidCastException out of the loop. The 0f comparand is a fresh box, so the read
            /// never writes. Each attempt boxes desired anew.
            /// </summary>
            public static void AtomicMath(ref object target, Func<BigInteger, BigInteger> Function)
            {
                object original;
                BigInteger desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0f, 0f);  // Atomic read
                    desired = Function((BigInteger)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Replaces the value with an approximate reciprocal computed in double and truncated
            /// back to ushort. Since 1/x is below 1 for any x of 2 or more, those values become 0;
            /// for example, 4 gives about 0.25, which becomes 0.
            /// </summary>
            public static void AtomicReciprocal(ref ushort target)
            {
                ushort original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (ushort)Math.ReciprocalEstimate((int)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// ReciprocalEstimate returns an estimate, so the stored value can differ slightly from
            /// 1.0 / original. Unlike the integer overloads, the fraction is kept.
            /// </summary>
            public static void AtomicReciprocal(ref double target)
            {
                double original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0D, 0D);  // Atomic read
                    desired = Math.ReciprocalEstimate(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref target, desired, original)) != BitConverter.DoubleToInt64Bits(original));  // Swap only if matched
            }

            /// <summary>
            /// This is the float counterpart. The exit test compares 32-bit patterns for the same
            /// NaN and signed-zero reasons as the double version.
            /// </summary>
            public static void AtomicReciprocal(ref float target)
            {
                float original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0f, 0f);  // Atomic read
                    desired = MathF.ReciprocalEstimate(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (BitConverter.SingleToInt32Bits(Interlocked.CompareExchange(ref target, desired, original)) != BitConverter.SingleToInt32Bits(original));  // Swap only if matched
            }

            /// <summary>
            /// The cast truncates toward zero, so negative inputs of magnitude 2 or more also end
            /// at 0; for example, -2 gives about -0.5, which becomes 0.
            /// </summary>
            public static void AtomicReciprocal(ref int target)
            {
                int original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (int)Math.ReciprocalEstimate((int)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicReciprocal(ref uint target)
            {
                uint original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (uint)Math.ReciprocalEstimate(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// The long is converted to double first, so magnitudes above 2^53 are rounded before
            /// the reciprocal is taken. For those the truncated result is 0 anyway.
            /// </summary>
            public static void AtomicReciprocal(ref long target)
            {
                long original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (long)Math.ReciprocalEstimate((double)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicReciprocal(ref ulong target)
            {
                ulong original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (ulong)Math.ReciprocalEstimate((double)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            public static void AtomicReciprocal(ref short target)
            {
                short original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (short)Math.ReciprocalEstimate(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            public static void AtomicReciprocal(ref byte target)
            {
                byte original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (byte)Math.ReciprocalEstimate(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }

            /// <summary>
            /// This is the float version of the function loop. The bit comparison in the exit test
            /// prevents endless retries when target holds a NaN.
            /// </summary>
            public static void AtomicMath(ref float target, Func<float, float> Function)
            {
                float original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0f, 0f);  // Atomic read
                    desired = Function(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (BitConverter.SingleToInt32Bits(Interlocked.CompareExchange(ref target, desired, original)) != BitConverter.SingleToInt32Bits(original));  // Swap only if matched
            }
            /// <summary>
            /// Stores the truncated square root; for example, 17 gives 4.12…, which becomes 4.
            /// Repeated calls drive any positive value down to 1, and 0 stays 0.
            /// </summary>
            public static void AtomicSqrt(ref short target)
            {
                short original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (short)Math.Sqrt((int)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Lowers target to value only when value is smaller. The loop stops when value is not
            /// below the snapshot (nothing to do) or when the exchange succeeded. It repeats only
            /// when a smaller value was due but another thread changed target first. Example:
            /// target 10, value 3. Since 3 &lt; 10, the exchange writes 3 and returns 10, which
            /// equals the snapshot, so the loop ends.
            /// </summary>
            public static void AtomicMin(ref ushort target, ushort value)
            {
                ushort original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicSqrt(ref ushort target)
            {
                ushort original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (ushort)Math.Sqrt((int)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Mirror of AtomicMin using &gt;; when value equals the current contents nothing is
            /// written.
            /// </summary>
            public static void AtomicMax(ref ushort target, ushort value)
            {
                ushort original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMin(ref short target, short value)
            {
                short original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMax(ref short target, short value)
            {
                short original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMin(ref byte target, byte value)
            {
                byte original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMax(ref byte target, byte value)
            {
                byte original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMin(ref sbyte target, sbyte value)
            {
                sbyte original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMax(ref sbyte target, sbyte value)
            {
                sbyte original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Example: target is 5, value is 9, and another thread writes 12 between the read and
            /// the exchange. The exchange returns 12 and fails, the loop rereads 12, and 9 &gt; 12
            /// is false, so 12 is kept.
            /// </summary>
            public static void AtomicMax(ref int target, int value)
            {
                int original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicSqrt(ref int target)
            {
                int original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (int)Math.Sqrt((int)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            public static void AtomicMin(ref int target, int value)
            {
                int original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMax(ref uint target, uint value)
            {
                uint original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicSqrt(ref uint target)
            {
                uint original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (uint)Math.Sqrt((uint)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            public static void AtomicMin(ref uint target, uint value)
            {
                uint original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            public static void AtomicMax(ref ulong target, ulong value)
            {
                ulong original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value > original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// The ulong is converted to double before Math.Sqrt, so values above 2^53 are rounded
            /// before the root is taken.
            /// </summary>
            public static void AtomicSqrt(ref ulong target)
            {
                ulong original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = (ulong)Math.Sqrt((ulong)original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (Interlocked.CompareExchange(ref target, desired, original) != original);  // Swap only if matched
            }
            public static void AtomicMin(ref ulong target, ulong value)
            {
                ulong original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (value < original && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// The test is written as !(value &lt;= original) rather than value &gt; original
            /// because every comparison with NaN is false, so NaN counts as replace. A NaN value is
            /// written over any number, and a NaN already in target is replaced by value on the
            /// first pass. The literal 0 in the read converts to 0f.
            /// </summary>
            public static void AtomicMax(ref float target, float value)
            {
                float original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (!(value <= original) && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// A negative target becomes NaN, since MathF.Sqrt of a negative number is NaN; the
            /// bit-pattern exit test still ends the loop after that swap.
            /// </summary>
            public static void AtomicSqrt(ref float target)
            {
                float original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = MathF.Sqrt(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (BitConverter.SingleToInt32Bits(Interlocked.CompareExchange(ref target, desired, original)) != BitConverter.SingleToInt32Bits(original));  // Swap only if matched
            }
            /// <summary>
            /// Mirror of the float AtomicMax with the negated test !(value &gt;= original), so NaN
            /// is handled the same way.
            /// </summary>
            public static void AtomicMin(ref float target, float value)
            {
                float original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (!(value >= original) && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Uses the same negated test as the float version, so NaN behaves as it does there.
            /// </summary>
            public static void AtomicMax(ref double target, double value)
            {
                double original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (!(value <= original) && Interlocked.CompareExchange(ref target, (double)value, original) != original);  // Swap only if matched
            }
            public static void AtomicSqrt(ref double target)
            {
                double original, desired;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                    desired = Math.Sqrt(original);  // Extra operation, e.g., multiply by 2 (processor boost)
                }
                while (BitConverter.DoubleToInt64Bits(Interlocked.CompareExchange(ref target, desired, original)) != BitConverter.DoubleToInt64Bits(original));  // Swap only if matched
            }
            public static void AtomicMin(ref double target, double value)
            {
                double original;
                do
                {
                    original = Interlocked.CompareExchange(ref target, 0, 0);  // Atomic read
                }
                while (!(value >= original) && Interlocked.CompareExchange(ref target, value, original) != original);  // Swap only if matched
            }
            /// <summary>
            /// Treats the DateTime's 64-bit storage as a long through Unsafe.As so Interlocked can
            /// exchange it. The decision compares only Ticks, so Kind is ignored when choosing. The
            /// swap writes all of value's stored bits, so whatever Kind value carries replaces
            /// target's.
            /// </summary>
            public static void AtomicMin(ref DateTime target, DateTime value)
            {
                // Computed once outside the loop, because value does not change between attempts.
                long temp = Unsafe.As<DateTime, long>(ref value);
                long original;
                do
                {
                    // The long overload gives a tear-free snapshot of the whole struct. It is
                    // turned back into a DateTime in the loop test only to read Ticks.
                    original = Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), 0, 0);
                }
                while (value.Ticks < Unsafe.As<long, DateTime>(ref original).Ticks && Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), temp, original) != original);
            }
            /// <summary>
            /// Mirror of AtomicMin. It only moves target later, never earlier, and equal Ticks
            /// write nothing.
            /// </summary>
            public static void AtomicMax(ref DateTime target, DateTime value)
            {
                long temp = Unsafe.As<DateTime, long>(ref value);
                long original;
                do
                {
                    original = Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), 0, 0);
                }
                while (value.Ticks > Unsafe.As<long, DateTime>(ref original).Ticks && Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), temp, original) != original);
            }
            /// <summary>
            /// Moves target back by a TimeSpan and keeps its Kind. A negative TimeSpan moves it
            /// forward instead. In that case the MinValue check passes, and the DateTime
            /// constructor throws ArgumentOutOfRangeException for ticks past MaxValue.
            /// </summary>
            public static void AtomicDateSubtract(ref DateTime target, TimeSpan value)
            {
                long delta = value.Ticks;
                long original, newValue;
                do
                {
                    original = Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), 0, 0);
                    var current = Unsafe.As<long, DateTime>(ref original);
                    newValue = current.Ticks - delta;
                    // Throwing inside the loop leaves target unchanged, because the exchange
                    // happens only in the loop test. Example: MinValue plus 5 ticks, minus 10
                    // ticks, gives -5, which is below MinValue.Ticks (0), so it throws.
                    if (newValue < DateTime.MinValue.Ticks)
                        throw new ArgumentOutOfRangeException(nameof(target), "Resulting DateTime is out of range.");
                    // Going through the constructor carries current.Kind into the new value. The
                    // result is then reinterpreted back into the long form that the exchange works
                    // on.
                    var next = new DateTime(newValue, current.Kind);
                    newValue = Unsafe.As<DateTime, long>(ref next);
                }
                while (Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), newValue, original) != original);
            }
            /// <summary>
            /// Forward counterpart of AtomicDateSubtract. A negative TimeSpan that would fall below
            /// MinValue is rejected by the DateTime constructor, not by the MaxValue check.
            /// </summary>
            public static void AtomicDateAdd(ref DateTime target, TimeSpan value)
            {
                long delta = value.Ticks;
                long original, newValue;
                do
                {
                    original = Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), 0, 0);
                    var current = Unsafe.As<long, DateTime>(ref original);
                    newValue = current.Ticks + delta;
                    if (newValue > DateTime.MaxValue.Ticks)
                        throw new ArgumentOutOfRangeException(nameof(target), "Resulting DateTime is out of range.");
                    var next = new DateTime(newValue, current.Kind);
                    newValue = Unsafe.As<DateTime, long>(ref next);
                }
                while (Interlocked.CompareExchange(ref Unsafe.As<DateTime, long>(ref target), newValue, original) != original);
            }
        }

        /// <summary>
        /// Selects the scorer in CompareStrings. Levenshtein, which is also the default argument
        /// there, has no arm of its own and falls to the default branch.
        /// </summary>
        public enum RatioType
        {
            Levenshtein,
            LevenshteinExact,
            TokenDifference,
            Partial,
            TokenSort,
            TokenSet,
            Weighted
        }

        /// <summary>
        /// Each named member maps to one FuzzySharp scorer. Any other value, including an undefined
        /// number cast into RatioType, lands on Fuzz.Ratio. The Fuzz methods return integer scores,
        /// widened to double on return. LevenshteinExact calls the library's Levenshtein ratio
        /// directly, so its result is on that method's own scale.
        /// </summary>
        public static double CompareStrings(string s1, string s2, RatioType ratioType = RatioType.Levenshtein)
        {
            return ratioType switch
            {
                RatioType.LevenshteinExact => Levenshtein.GetRatio(s1, s2),   // raw Levenshtein
                RatioType.TokenDifference => Fuzz.TokenDifferenceRatio(s1, s2),
                RatioType.Partial => Fuzz.PartialRatio(s1, s2),
                RatioType.TokenSort => Fuzz.TokenSortRatio(s1, s2),
                RatioType.TokenSet => Fuzz.TokenSetRatio(s1, s2),
                RatioType.Weighted => Fuzz.WeightedRatio(s1, s2),
                _ => Fuzz.Ratio(s1, s2)  // default: simple ratio
            };

        }

        /// <summary>
        /// Converts an object to T and reports failure instead of throwing. Checks run in a fixed
        /// order and the first that applies decides: null or empty string, exact primitive match,
        /// enum, Guid string, default value, then Convert.ChangeType. Any exception on the way
        /// becomes false, with result left at default.
        /// </summary>
        public static bool TryCast<T>(object value, out T result)
        {
            result = default!;
            var targetType = typeof(T);

            // The empty-string rule applies to every T, including string, so TryCast<string>("")
            // returns false. Whitespace-only strings pass this check.
            if (value == null || (value is string str && string.IsNullOrEmpty(str)))
            {
                result = default!;
                return false;
            }

            try
            {
                //Handle primitive types
                switch (value)
                {
                    // DBNull, the usual marker for a database null, fails for every T.
                    case DBNull: return false;
                    // Each arm fires only when value's runtime type is exactly T. Boxing first is
                    // needed because C# does not allow a direct cast from a concrete type to an
                    // unconstrained T. A boxed int with T = long skips this switch and is
                    // converted by Convert.ChangeType later.
                    case bool b when targetType == typeof(bool): result = (T)(object)b; return true;
                    case byte b when targetType == typeof(byte): result = (T)(object)b; return true;
                    case sbyte b when targetType == typeof(sbyte): result = (T)(object)b; return true;
                    case short b when targetType == typeof(short): result = (T)(object)b; return true;
                    case ushort b when targetType == typeof(ushort): result = (T)(object)b; return true;
                    case int b when targetType == typeof(int): result = (T)(object)b; return true;
                    case uint b when targetType == typeof(uint): result = (T)(object)b; return true;
                    case long b when targetType == typeof(long): result = (T)(object)b; return true;
                    case ulong b when targetType == typeof(ulong): result = (T)(object)b; return true;
                    case float b when targetType == typeof(float): result = (T)(object)b; return true;
                    case double b when targetType == typeof(double): result = (T)(object)b; return true;
                    case decimal b when targetType == typeof(decimal): result = (T)(object)b; return true;
                    case char b when targetType == typeof(char): result = (T)(object)b; return true;
                    // This arm has no type guard. A Guid returns true when T is Guid or a type a
                    // boxed Guid casts to, such as object. For any other T the cast throws, and
                    // the catch returns false.
                    case Guid b: result = (T)(object)b; return true;
                }

                // Enum casting
                if (targetType.IsEnum)
                {
                    // Try numeric underlying type
                    var underlying = Enum.GetUnderlyingType(targetType);
                    // Numbers are checked against the defined members, so 7 for an enum without a
                    // member 7 fails this path. Strings skip this path and go to the name parsing
                    // below.
                    if (value is not string && (value.GetType() == underlying || value is IConvertible))
                    {
                        // Convert.ChangeType rounds rather than truncates, so a double 2.6 becomes
                        // 3 before the IsDefined check. A value outside the underlying type's
                        // range throws OverflowException, which is caught as false.
                        var underlyingValue = Convert.ChangeType(value, underlying);
                        if (Enum.IsDefined(targetType, underlyingValue))
                        {
                            result = (T)Enum.ToObject(targetType, underlyingValue);
                            return true;
                        }
                    }

                    if (value is string strEnum)
                    {
                        // Enum.TryParse also accepts numeric text, so "7" succeeds even for an
                        // enum with no member 7. Names match case-insensitively.
                        if (Enum.TryParse(targetType, strEnum, ignoreCase: true, out var parsed))
                        {
                            result = (T)parsed!;
                            return true;
                        }
                    }
                    // An enum T never reaches the general conversion below, so a value that fails
                    // both enum paths ends here.
                    return false;
                }

                // Handle Guid
                if (value is string guidStr && targetType.IsAssignableFrom(typeof(Guid)) && Guid.TryParse(guidStr, out var guid))
                {
                    // Because the test is IsAssignableFrom(typeof(Guid)), T = object turns a
                    // Guid-shaped string into a Guid instead of keeping the string. T = Guid? also
                    // qualifies.
                    result = (T)(object)guid;
                    return true;
                }

                // Handle Nullable
                var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
                // For a Nullable target the type is unwrapped first; for example, int? gives int.
                // Both the default check and ChangeType then work on the inner type.
                if (underlyingType.IsValueType)
                {
                    var defaultInstance = Activator.CreateInstance(underlyingType);
                    // Equals on the boxed default compares type as well as value. For T = int?, a
                    // boxed int 0 matches and returns 0 here, while a long 0 does not and goes on
                    // to ChangeType.
                    if (defaultInstance!.Equals(value))
                    {
                        result = (T)defaultInstance;
                        return true;
                    }
                }

                // Handle system conversions (e.g., int to double, string to int, etc.)
                result = (T)Convert.ChangeType(value, underlyingType);
                // Reaching this line means Convert.ChangeType succeeded through IConvertible: "42"
                // to int gives 42, and 3.9 to int gives 4 because it rounds. Input such as "abc"
                // throws FormatException, and an unsupported target throws InvalidCastException;
                // both are caught below as false.
                return true;
            }
            catch
            {
                // Every exception type is caught, so the caller always gets false instead of an
                // exception.
                return false;
            }
        }
        public partial class DataGenerator
        {
            /// <summary>
            /// Source slots for the generator. Each factory shown sets exactly one of these plus
            /// NumberOfItems and leaves the rest null.
            /// </summary>
            private IList<object>? Values = null;                // From a list
            private IEnumerable<object>? IEnumerables = null;             // From a IEnumerable
            private object? Primitive = null;         // From a single value
            private Func<object>? CustomFactory = null;         // From a custom factory method
            private ICollection<object>? ICollections = null;              // From an ICollection
            private IDictionary<object, object>? KeyValuePairs = null;        // From a key-value dictionary
            private IDictionary<object, IList<object>>? NestedKeyValuePairs = null;        // From a nested key-value dictionary
            private Array? Arrays = null;              // From an array
            private Lookup<object, object>? Lookups = null;              // From a lookup
            private (object key, object value)? Tuple = null;              // From a tuple
            private (object, object, object)? Tuple3 = null;              // From a tuple
            private (object, object, object, object)? Tuple4 = null;              // From a tuple
            private (object, object, object, object, object)? Tuple5 = null;              // From a tuple
            private (object, object, object, object, object, object)? Tuple6 = null;              // From a tuple
            private Array? EnumValues = null;              // From enum values
            private SortedList<object, object>? SortedListValues = null;    // From a sorted list
            private List<object>? SetValues = null;         // From a hash set (as a linear container)
            private SortedSet<object>? SortedSetValues = null;    // From a sorted set
            /// <summary>
            /// Stored as given by every factory. A zero or negative count makes the generation loop
            /// yield nothing.
            /// </summary>
            private int NumberOfItems;                // Number of items to generate

            // Overloaded FromIEnumerable method: Supports Lists and IEnumerable.
            public static DataGenerator FromIEnumerable(IEnumerable<object> types, int numberOfItems)
            {
                // Any() pulls the first element to prove the sequence is non-empty. The sequence
                // itself is then stored, not copied, so a lazy source runs again on any later
                // enumeration.
                if (types == null || !types.Any())
                    throw new ArgumentException("Types must not be null or empty.");

                return new DataGenerator { IEnumerables = types, NumberOfItems = numberOfItems };
            }

            public static DataGenerator FromFactory(Func<object> factory, int numberOfItems)
            {
                // The factory is only stored here, not called.
                if (factory == null)
                    throw new ArgumentNullException(nameof(factory));

                return new DataGenerator { CustomFactory = factory, NumberOfItems = numberOfItems };

            }
            /// <summary>
            /// This is an iterator method, so the null/empty check and the ToList snapshot run on
            /// the first MoveNext, not at the call. It yields NumberOfItems elements, each picked
            /// independently from the snapshot, so the same element can appear more than once.
            /// </summary>
            private IEnumerable<object> GenerateFromCollectionBase<T>(IEnumerable<T> collection)
            {
                if (collection == null || !collection.Any())
                    throw new InvalidOperationException("Collection must not be null or empty.");

                // The snapshot gives indexed access and a fixed Count for every pick, whatever the
                // collection's concrete type.
                var collectionList = collection.ToList();

                for (var i = 0; i < NumberOfItems; i++)
                {
                    yield return collectionList[Random.Value.Next(collectionList.Count)];
                }
            }
            /// <summary>
            /// Produces ints through a closure that captures minValue and maxValue. A minValue
            /// equal to maxValue passes the check. Each result is boxed because CustomFactory
            /// returns object.
            /// </summary>
            public static DataGenerator FromPrimitive(int minValue, int maxValue, int numberOfItems)
            {
                if (minValue > maxValue)
                    throw new ArgumentException("minValue must be less than or equal to maxValue.");

                return new DataGenerator
                {
                    CustomFactory = () => Random.Value.Next(minValue, maxValue),
                    NumberOfItems = numberOfItems
                };
            }
            /// <summary>
            /// Uses a plain cast, which for object input is a reference or unboxing conversion, not
            /// a numeric one. A boxed int with T = long throws InvalidCastException and returns
            /// false, whereas TryCast would convert it.
            /// </summary>
            private static bool TryCastGen<T>(object input, out T output)
            {
                try
                {
                    output = (T)input!;
                    return true;
                }
                catch (InvalidCastException)
                {
                    output = default!;
                    return false;
                }
            }
            /// <summary>
            /// Stores the object itself as the single source; only null is rejected.
            /// </summary>
            public static DataGenerator FromPrimitive(object obj, int numberofItems)
            {
                if (obj == null)
                    throw new ArgumentException("Types must not be null or empty.");

                return new DataGenerator { Primitive = obj, NumberOfItems = numberofItems };
            }
            /// <summary>
            /// Any() here is the LINQ extension over the key/value pairs, so an empty SortedList is
            /// rejected. The list is stored by reference.
            /// </summary>
            public static DataGenerator FromSortedList(SortedList<object, object> types, int numberOfItems)
            {
                if (types == null || !types.Any())
                    throw new ArgumentException("Types must not be null or empty.");

                return new DataGenerator { SortedListValues = types, NumberOfItems = numberOfItems };
            }

            /// <summary>
            /// The collection is stored by reference, so later changes by the caller show through
            /// it.
            /// </summary>
            public static DataGenerator FromICollection(ICollection<object> types, int numberOfItems)
            {
                if (types == null || !types.Any())
                    throw new ArgumentException("Types must not be null or empty.");

                return new DataGenerator { ICollections = types, NumberOfItems = numberOfItems };
            }

            /// <summary>
            /// ToArray copies the items, so later changes to the caller's sequence do not affect
            /// Arrays.
            /// </summary>
            public static DataGenerator FromArray(IEnumerable<object> types, int numberOfItems)
            {
                if (types == null || !types.Any())
                    throw new ArgumentException("Types must not be null or empty.");

                return new DataGenerator { Arrays = types.ToArray(), NumberOfItems = numberOfItems };
            }
        }

        /// <summary>
        /// Returns other itself when it already implements ISet&lt;T&gt;. Otherwise, with createSet
        /// true it returns a new HashSet copied from other; with createSet false it returns null.
        /// Every switch arm yields the instance it matched, so a set input comes back as is, and an
        /// immutable set still throws NotSupportedException on mutating ISet calls.
        /// </summary>
        public static ISet<T>? TryGetSet<T>(IEnumerable<T> other, bool createSet = false)
        {
            // Validate inputs
            ArgumentNullException.ThrowIfNull(other);

            // The as test means a type that implements IReadOnlySet<T> but not ISet<T> is not
            // treated as a set and goes to the createSet path.
            ISet<T>? setResult = other as ISet<T>;
            if (setResult is not null)
                return setResult switch
                {
                    HashSet<T> hSet => hSet,
                    SortedSet<T> sSet => sSet,
                    ImmutableSortedSet<T> iSortedSet => iSortedSet,
                    ImmutableHashSet<T> iHashSet => iHashSet,
                    IReadOnlySet<T> readOnlySet => (ISet<T>?)readOnlySet,
                    _ => setResult
                }; ;

            // The copy uses the default equality comparer and drops duplicates; for example, [1,
            // 1, 2] becomes a set of 1 and 2. A non-set input with createSet false gives null, so
            // callers must check the result.
            return createSet ? new HashSet<T>(other) : null;
        }
    }
}
