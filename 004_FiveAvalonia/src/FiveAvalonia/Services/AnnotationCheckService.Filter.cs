using CoreImageLoader;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using System.Runtime.InteropServices;

namespace FiveAvalonia.Services;

public sealed partial class AnnotationCheckService
{
    // Natural sort on normalized well labels, ..., A-9, A-10, ..., B-1, ...
    private sealed class WellLabelComparer : IComparer<string>
    {
        public static readonly WellLabelComparer Instance = new();
        public int Compare(string? x, string? y)
        {
            var (px, nx, sx) = Split(x);
            var (py, ny, sy) = Split(y);
            // The row prefix decides first, so every A label sorts before every B label whatever
            // its number.
            var cmp = string.Compare(px, py, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            if (nx != ny) return nx.CompareTo(ny);
            // Labels with the same prefix and number, such as ones differing only in padding, are
            // ordered by their whole normalized text so the order stays total.
            return string.Compare(sx, sy, StringComparison.OrdinalIgnoreCase);
        }
        private static (string Prefix, int Num, string Raw) Split(string? well)
        {
            // A label without a numeric part after the dash gets int.MaxValue, so it sorts after
            // every numbered label with the same prefix.
            var norm = NormalizeWellKey(well);
            var dash = norm.IndexOf('-');
            if (dash > 0 && int.TryParse(norm[(dash + 1)..], out var n))
                return (norm[..dash], n, norm);
            return (norm, int.MaxValue, norm);
        }
    }

    private sealed partial class CompiledAnnotationFilter
    {
        /// <param name="filter">
        /// When non-null, entries are dropped unless their corresponding list contains their value.
        /// </param>
        public CompiledAnnotationFilter(AnnotationFilter? filter)
        {
            // A null filter leaves every set null and every flag false, so Matches accepts every
            // raft.
            if (filter is null)
            {
                _legacySearch = "";
                return;
            }

            // Raw labels are matched first and normalized labels second, so a raft matches whether
            // or not its label was written in the normalized form.
            _wells = ToSet(filter.Wells);
            _wellsNormalized = filter.Wells is null
                ? null
                : ToSet(filter.Wells.Select(NormalizeWellKey));
            _classes = filter.Classes is null
                ? null
                : ToSet(filter.Classes.Select(NormalizeAnnotation));
            // An empty FOV list means no FOV filtering, the same as a null list.
            _fovs = filter.Fovs is { Count: > 0 } ? new HashSet<int>(filter.Fovs) : null;
            _raftIds = ToSet(filter.RaftIds);
            _excludeLetterFiducials = filter.ExcludeLetterFiducials;
            _excludeDotFiducials = filter.ExcludeDotFiducials;
            MinimumRaftVisiblePercent = Math.Clamp(filter.MinimumRaftVisiblePercent, 0, 100);

            // Unrecognized origin tokens are ignored. If none are recognized, _filterOrigin stays
            // false and origin is not filtered at all.
            if (filter.Origins is { Count: > 0 })
            {
                foreach (var raw in filter.Origins)
                {
                    var token = (raw ?? "").Trim();
                    if (token.Equals("Automated", StringComparison.OrdinalIgnoreCase)
                        || token.Equals("Model", StringComparison.OrdinalIgnoreCase))
                        _wantAutomated = true;
                    else if (token.Equals("Manual", StringComparison.OrdinalIgnoreCase)
                             || token.Equals("ManualNew", StringComparison.OrdinalIgnoreCase))
                        _wantManual = true;
                    else if (token.Equals("Overridden", StringComparison.OrdinalIgnoreCase)
                             || token.Equals("Override", StringComparison.OrdinalIgnoreCase)
                             || token.Equals("ManualOverride", StringComparison.OrdinalIgnoreCase))
                        _wantOverridden = true;
                }
                _filterOrigin = _wantAutomated || _wantManual || _wantOverridden;
            }

            _legacySearch = filter.LegacySearchText?.Trim() ?? "";
        }

        public bool Matches(INCELL_Folder? folder, RaftInfoS raft)
        {
            if ((_excludeLetterFiducials && ReturnRaft.IsRaftLetterFiducial(raft.RaftID))
                || (_excludeDotFiducials && ReturnRaft.IsRaftDotFiducial(raft.RaftID)))
                return false;

            if (_wells != null && !_wells.Contains(raft.WellLabel ?? "")
                && !(_wellsNormalized?.Contains(NormalizeWellKey(raft.WellLabel)) ?? false))
                return false;
            if (_classes != null && !_classes.Contains(NormalizeAnnotation(raft.ClassLabel)))
                return false;
            // While an FOV filter is active, a raft whose FOV cannot be parsed is always excluded.
            if (_fovs != null && (!TryParseFovOneBased(raft.FOV, out var fovOneBased) || !_fovs.Contains(fovOneBased)))
                return false;
            if (_raftIds != null && !_raftIds.Contains(raft.RaftID ?? ""))
                return false;

            if (_filterOrigin && !OriginMatches(raft))
                return false;

            // Legacy free-text search.
            if (!string.IsNullOrEmpty(_legacySearch) && !MatchesSearch(folder, raft, _legacySearch))
                return false;

            return true;
        }

        private bool OriginMatches(RaftInfoS raft)
        {
            // Rafts with any other origin value are sorted into Manual or Automated by the legacy
            // heuristic on model name and note.
            return raft.Origin switch
            {
                AnnotationOrigin.Model => _wantAutomated,
                AnnotationOrigin.ManualNew => _wantManual,
                AnnotationOrigin.ManualOverride => _wantOverridden,
                _ => IsManualAnnotationLegacy(raft.ModelName, raft.Note) ? _wantManual : _wantAutomated,
            };
        }

        private static HashSet<string>? ToSet(IEnumerable<string>? values)
        {
            if (values == null) return null;
            var set = values
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty or all-blank list becomes null, which turns that filter off rather than
            // rejecting everything.
            return set.Count > 0 ? set : null;
        }
    }
}
