/*
 * Turns user settings into cataloger options and runs an experiment catalog pass under the
 * caller's cancellation token. The remote root text becomes an ordered list of search roots. Each
 * root gets a tier taken from its path and a priority taken from its position in the list. A blank
 * output folder falls back to the platform default folder, and a null store folder becomes empty.
 */
using FIVE_Tools_Main;
using DORNEVIA;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

public sealed class ExperimentCatalogService
{
    public Task<ExperimentCatalogRunResult> RunAsync(
        string? outputFolder,
        string? remoteRoot,
        string? catalogStoreFolder,
        GoogleSheetOptions googleSheets,
        CancellationToken token)
    {
        var roots = ParseCatalogRoots(remoteRoot);
        var options = new ExperimentCatalogOptions
        {
            OutputFolder = string.IsNullOrWhiteSpace(outputFolder)
                ? Store_Validation_Parameters.GetPlatformDefaultFolder()
                : outputFolder!,
            DirectoryTimeout = BoundedFileSystem.DefaultPathTimeout,
            Roots = roots,
            CatalogStoreFolder = catalogStoreFolder?.Trim() ?? "",
            GoogleSheets = googleSheets ?? new GoogleSheetOptions()
        };

        var cataloger = new ExperimentCataloger(options);
        return cataloger.RunAsync(token);
    }

    private static List<SearchRoot> ParseCatalogRoots(string? remoteRoot)
    {
        if (string.IsNullOrWhiteSpace(remoteRoot))
            return new List<SearchRoot>();

        // Roots may be separated by semicolons, commas or line breaks. For example, "I:; M:\n"
        // yields two roots, with priority 1 for I: and 2 for M:.
        return remoteRoot.Split(new[] { ';', ',', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select((path, index) => CreateSearchRoot(path, index + 1))
            .ToList();
    }

    private static SearchRoot CreateSearchRoot(string path, int priority)
    {
        // Matching ignores case and trailing slashes, so "i:\" matches "I:". The SearchRoot still
        // keeps the path as the user typed it, and any unlisted path falls into the "User" tier
        // with value 5.
        return path.Trim().TrimEnd('\\', '/').ToUpperInvariant() switch
        {
            "I:" or "K:" => new SearchRoot(path, 5, "Fast", priority),
            "M:" or "O:" => new SearchRoot(path, 4, "Warm", priority),
            @"R:\DB\IMAGING" or @"R:\DB\IMAGING NO MIRROR" => new SearchRoot(path, 4, "Warm", priority),
            @"\\STORAGE1.LAB.EXAMPLE\ARCHIVE" => new SearchRoot(path, 3, "Cold", priority),
            _ => new SearchRoot(path, 5, "User", priority)
        };
    }
}
