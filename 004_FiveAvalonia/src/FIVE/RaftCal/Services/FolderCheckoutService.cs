/*
 * Marks a folder as in use by writing a marker file with user, machine and a timestamp, and
 * CheckIn deletes that marker. TryCheckOut returns the stored owner text when the marker names a
 * different machine. Otherwise, including for a blank marker or one from this machine, it rewrites
 * the marker and returns null.
 */
using System;
using System.IO;

namespace FIVE.RaftCal.Services;

public sealed class FolderCheckoutService
{
    private const string CheckoutFileName = ".FIVTools_RaftCal.checkout";

    public string? TryCheckOut(string folderPath)
    {
        var markerPath = Path.Combine(folderPath, CheckoutFileName);
        if (File.Exists(markerPath))
        {
            var currentOwner = File.ReadAllText(markerPath).Trim();
            if (!string.IsNullOrWhiteSpace(currentOwner) &&
                !string.Equals(OwnerMachine(currentOwner), Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return currentOwner;
            }
        }

        File.WriteAllText(markerPath, $"{Environment.UserName}@{Environment.MachineName} {DateTime.Now:O}");
        return null;
    }

    /// <summary>
    /// Drops the text after the last space, then keeps what follows the last '@'. Example:
    /// "user@HOST stamp" gives "HOST". Without an '@', the whole head is returned.
    /// </summary>
    private static string OwnerMachine(string owner)
    {
        var end = owner.LastIndexOf(' ');
        var head = end < 0 ? owner : owner.Substring(0, end);
        return head.Substring(head.LastIndexOf('@') + 1);
    }

    /// <summary>
    /// Removes the marker whoever owns it; a missing marker is ignored.
    /// </summary>
    public void CheckIn(string folderPath)
    {
        var markerPath = Path.Combine(folderPath, CheckoutFileName);
        if (File.Exists(markerPath))
        {
            File.Delete(markerPath);
        }
    }
}
