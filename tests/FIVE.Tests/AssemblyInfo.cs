using Xunit.Abstractions;

// The program keeps process-wide state (ExceptionHelper's upload setup, the user settings file, Console,
// one Avalonia Application, Segmentation's progress worker), which tests in several folders change: they
// run one at a time, and the command-line and pipeline tests run first, before any window test can leave a background
// run behind that cancels through Segmentation.CancellationPending.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("FIVE.Tests.CommandLineFirst", "FIVE.Tests")]

namespace FIVE.Tests;

public sealed class CommandLineFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(c => c.DisplayName == "Cli console" || c.DisplayName.Contains(".Pipeline.") ? 0 : 1).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
}
