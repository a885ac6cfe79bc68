/*
 * Holds the outcome of checking image assignments and orders filenames naturally. A result counts
 * as valid when its error list is null or empty. ThrowIfInvalid turns any errors into one
 * InvalidDataException. The comparer walks two names together: it compares runs of digits by
 * numeric value and other characters without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FIVE.VelveRia;

/// <summary>
/// One image assignment issue found during validation.
/// </summary>
public sealed record ImageFolderAssignmentIssue(
    string Code,
    string Message,
    IReadOnlyList<string> FileNames);

/// <summary>
/// Result of preflight image assignment validation.
/// </summary>
public sealed record ImageFolderAssignmentValidationResult(
    int ImageCount,
    int AssignmentCount,
    IReadOnlyList<ImageFolderAssignmentIssue> Errors)
{
    /// <summary>
    /// A null error list counts as valid, so ThrowIfInvalid never indexes a null list.
    /// </summary>
    public bool IsValid => Errors == null || Errors.Count == 0;

    public void ThrowIfInvalid()
    {
        if (IsValid)
            return;

        var message = new StringBuilder();
        // Writes this header, then one "- " line per error in list order; issue codes and file
        // names are not included.
        message.Append("FIV_ImageFolder.json contains unreachable or ambiguous image assignments:");
        for (int i = 0; i < Errors.Count; i++)
            message.Append(Environment.NewLine).Append("- ").Append(Errors[i].Message);

        throw new InvalidDataException(message.ToString());
    }
}

/// <summary>
/// Comparer for filenames that keeps numeric segments in numeric order. Filenames like
/// "Page2_4" must come before "Page2_20", while leading zeroes remain deterministic.
/// </summary>
internal sealed class ImageFolderNaturalStringComparer : IComparer<string>
{
    /// <summary>
    /// Shared instance; the comparer keeps no state between calls.
    /// </summary>
    public static readonly ImageFolderNaturalStringComparer Instance = new();

    public int Compare(string? left, string? right)
    {
        // Catches two nulls as well as identical strings; after that, null sorts before any
        // string.
        if (ReferenceEquals(left, right))
            return 0;
        if (left == null)
            return -1;
        if (right == null)
            return 1;

        var a = left.AsSpan();
        var b = right.AsSpan();
        int ai = 0;
        int bi = 0;

        while (ai < a.Length && bi < b.Length)
        {
            // When both positions start a digit run, the helper moves both indices past their
            // runs, so continue skips the single-character step below.
            if (char.IsDigit(a[ai]) && char.IsDigit(b[bi]))
            {
                int numberComparison = CompareNumberRuns(a, ref ai, b, ref bi);
                if (numberComparison != 0)
                    return numberComparison;
                continue;
            }

            // Upper-casing both sides makes "page" and "Page" tie at this position.
            int characterComparison = char.ToUpperInvariant(a[ai]).CompareTo(char.ToUpperInvariant(b[bi]));
            if (characterComparison != 0)
                return characterComparison;

            ai++;
            bi++;
        }

        // When either string runs out, the shorter total length sorts first, e.g. "Page2" before
        // "Page2_1".
        return a.Length.CompareTo(b.Length);
    }

    private static int CompareNumberRuns(ReadOnlySpan<char> left, ref int leftIndex, ReadOnlySpan<char> right, ref int rightIndex)
    {
        int leftStart = leftIndex;
        int rightStart = rightIndex;

        while (leftIndex < left.Length && char.IsDigit(left[leftIndex]))
            leftIndex++;

        while (rightIndex < right.Length && char.IsDigit(right[rightIndex]))
            rightIndex++;

        // Trimming leading zeros lets "007" and "7" compare as the same value; a run of only zeros
        // becomes "0".
        var leftNumber = left[leftStart..leftIndex].TrimStart('0');
        var rightNumber = right[rightStart..rightIndex].TrimStart('0');
        if (leftNumber.Length == 0)
            leftNumber = "0".AsSpan();
        if (rightNumber.Length == 0)
            rightNumber = "0".AsSpan();

        // Without leading zeros, more digits means a larger number: "20" beats "4", so "Page2_4"
        // sorts before "Page2_20". Numbers are never parsed, so long runs cannot overflow.
        int lengthComparison = leftNumber.Length.CompareTo(rightNumber.Length);
        if (lengthComparison != 0)
            return lengthComparison;

        // With equal digit counts, ordinal comparison of digits matches numeric order.
        int valueComparison = leftNumber.SequenceCompareTo(rightNumber);
        if (valueComparison != 0)
            return valueComparison;

        // Equal values are ordered by raw run length, so "7" sorts before "007".
        return (leftIndex - leftStart).CompareTo(rightIndex - rightStart);
    }
}
