/*
 * Chooses and checks the level (cell, raft, FOV, well, row, column or plate) an image check
 * applies to, from an object id, a raft id and a well label. Resolve keeps any explicit scope and
 * sends Auto to Infer. CanUse reports whether the given identifiers are enough for a scope, using
 * RowOf and ColumnOf to split the well label.
 */
using System;
using System.Linq;

namespace FIVE.ImageCheck
{
    public static class ImageCheckScopeResolver
    {
        public static ImageCheckScope Resolve(ImageCheckScope configuredScope, string objectId, string raftId)
        {
            // Only Auto is inferred; any other value, even one the identifiers cannot support, is
            // returned as is.
            if (configuredScope != ImageCheckScope.Auto) return configuredScope;
            return Infer(objectId, raftId);
        }

        public static ImageCheckScope Infer(string objectId, string raftId)
        {
            string trimmedObjectId = (objectId ?? "").Trim();
            // An object id beginning with "FIELD:" in any letter case counts as a field rather
            // than a cell.
            if (trimmedObjectId.Length > 0 && !trimmedObjectId.StartsWith("FIELD:", StringComparison.OrdinalIgnoreCase))
                return ImageCheckScope.Cell;
            // Auto never invents a Raft from FOV/well/Objective evidence.
            return IsPhysicalRaftId(raftId) ? ImageCheckScope.Raft : ImageCheckScope.FOV;
        }

        public static bool IsPhysicalRaftId(string raftId)
        {
            string trimmedRaftId = (raftId ?? "").Trim();
            // A raft id must be exactly four characters after trimming, alternating letter and
            // digit, such as "A1B2"; "A1B" or "AB12" fails.
            return trimmedRaftId.Length == 4 &&
                char.IsLetter(trimmedRaftId[0]) && char.IsDigit(trimmedRaftId[1]) &&
                char.IsLetter(trimmedRaftId[2]) && char.IsDigit(trimmedRaftId[3]);
        }

        public static bool CanUse(ImageCheckScope scope, string objectId, string raftId, string wellLabel, string fov)
        {
            string trimmedObjectId = (objectId ?? "").Trim();
            return scope switch
            {
                ImageCheckScope.Auto => true,
                ImageCheckScope.Cell => trimmedObjectId.Length > 0 &&
                    !trimmedObjectId.StartsWith("FIELD:", StringComparison.OrdinalIgnoreCase),
                ImageCheckScope.Raft => IsPhysicalRaftId(raftId),
                ImageCheckScope.FOV => !string.IsNullOrWhiteSpace(wellLabel) && !string.IsNullOrWhiteSpace(fov),
                ImageCheckScope.Well => !string.IsNullOrWhiteSpace(wellLabel),
                ImageCheckScope.Row => !string.IsNullOrWhiteSpace(RowOf(wellLabel)),
                ImageCheckScope.Column => !string.IsNullOrWhiteSpace(ColumnOf(wellLabel)),
                ImageCheckScope.Plate => true,
                _ => false,
            };
        }

        public static string RowOf(string wellLabel)
        {
            // Keeps every letter in order and upper-cases it, so "b03" gives "B".
            return string.IsNullOrWhiteSpace(wellLabel)
                ? string.Empty
                : new string(wellLabel.Where(char.IsLetter).ToArray()).ToUpperInvariant();
        }

        public static string ColumnOf(string wellLabel)
        {
            // Leading zeros are kept, so "B03" gives "03".
            return string.IsNullOrWhiteSpace(wellLabel)
                ? string.Empty
                : new string(wellLabel.Where(char.IsDigit).ToArray());
        }
    }
}
