/*
 * Keeps an ordered list of annotation labels that matches case-insensitively and collapses
 * whitespace, and can be grown, pruned and written back to a file one label per line. The
 * constructor normalizes and de-duplicates its input, drops "Original", and puts the required
 * "Dead" label at the front if it is missing. Shared is loaded from DefaultPath and falls back to
 * the default list when that file cannot be read. Add and Remove change only the in-memory list;
 * nothing reaches disk until Save is called.
 */
namespace FiveAvalonia.ViewModels;

public sealed class AnnotationCatalog
{
    private static readonly string[] RequiredLabels = ["Dead"];
    private static readonly string[] DefaultLabels = ["Dead", "Fiducial", "Too Many", "Other", "Poor", "Focus", "Blank"];
    private readonly List<string> _labels;
    private readonly string? _storagePath;

    public AnnotationCatalog(IEnumerable<string>? labels = null, string? storagePath = null)
    {
        _storagePath = string.IsNullOrWhiteSpace(storagePath) ? null : storagePath.Trim();
        _labels = NormalizeDistinct(labels ?? DefaultLabels);
        // Going backwards through the required labels and inserting each at index 0 leaves them at
        // the front in their declared order.
        for (var index = RequiredLabels.Length - 1; index >= 0; index--)
        {
            var required = RequiredLabels[index];
            if (!_labels.Contains(required, StringComparer.OrdinalIgnoreCase))
            {
                _labels.Insert(0, required);
            }
        }
    }

    public static AnnotationCatalog Shared { get; } = Load(DefaultPath);

    public static string DefaultPath => Path.Combine(
        DORNEVIA.Store_Validation_Parameters.GetPlatformDefaultFolder(),
        "annotation-catalog.txt");

    public IReadOnlyList<string> Labels => _labels;

    public static bool IsRequiredLabel(string? label)
    {
        var normalized = NormalizeLabel(label);
        return RequiredLabels.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    public string ResolveCanonical(string? label, IEnumerable<string>? additionalCandidates = null)
    {
        var normalized = NormalizeLabel(label);
        if (normalized.Length == 0)
        {
            return "";
        }

        // An existing catalog entry's spelling wins first, then a matching normalized additional
        // candidate, and otherwise the normalized input itself. For example, " dead " resolves to
        // "Dead".
        return _labels.FirstOrDefault(candidate => string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
            ?? additionalCandidates?.Select(NormalizeLabel).FirstOrDefault(candidate => string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
            ?? normalized;
    }

    public bool Add(string? label, IEnumerable<string>? additionalCandidates, out string canonicalLabel)
    {
        canonicalLabel = ResolveCanonical(label, additionalCandidates);
        // Empty input and the reserved "Original" label are rejected here, just as
        // NormalizeDistinct drops them when loading.
        if (canonicalLabel.Length == 0 || string.Equals(canonicalLabel, "Original", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var resolvedLabel = canonicalLabel;
        if (_labels.Any(candidate => string.Equals(candidate, resolvedLabel, StringComparison.OrdinalIgnoreCase)))
        {
            // For a duplicate, the stored spelling is returned through canonicalLabel and the
            // method reports false.
            canonicalLabel = _labels.First(candidate => string.Equals(candidate, resolvedLabel, StringComparison.OrdinalIgnoreCase));
            return false;
        }

        // New labels are inserted ahead of every existing entry, including the required ones.
        _labels.Insert(0, canonicalLabel);
        return true;
    }

    public bool Remove(string? label)
    {
        var normalized = NormalizeLabel(label);
        // Required labels are refused before the list is searched, so "Dead" can never be removed.
        if (IsRequiredLabel(normalized))
        {
            return false;
        }

        var index = _labels.FindIndex(candidate => string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        _labels.RemoveAt(index);
        return true;
    }

    public void Save()
    {
        if (_storagePath is null)
        {
            return;
        }

        // The parent directory is created first so that the first save to a fresh location can
        // write the file.
        var directory = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllLines(_storagePath, _labels);
    }

    internal static string NormalizeLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return "";
        }

        // A null separator splits on any whitespace, and joining with single spaces collapses
        // runs. For example, "  Too \t Many " becomes "Too Many".
        return string.Join(" ", label.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static AnnotationCatalog Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return new AnnotationCatalog(File.ReadAllLines(path), path);
            }
        }
        catch
        {
        }

        // A missing file or any read exception gives the defaults but keeps the path, so a later
        // Save creates the file.
        return new AnnotationCatalog(DefaultLabels, path);
    }

    private static List<string> NormalizeDistinct(IEnumerable<string> labels)
    {
        var results = new List<string>();
        foreach (var label in labels)
        {
            var normalized = NormalizeLabel(label);
            if (normalized.Length == 0 ||
                string.Equals(normalized, "Original", StringComparison.OrdinalIgnoreCase) ||
                results.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            results.Add(normalized);
        }

        return results;
    }
}
