/*
 * Drives the experiment catalogue from the main window: opening it, pointing it at a roots folder
 * with one run folder, enabling the spreadsheet export and refreshing. FIVE_SHEETS_DIR points at a
 * local folder for this test and is restored afterwards, and the sheet is read back as a CSV file
 * under that folder, named by spreadsheet id and sheet name.
 */
using FiveAvalonia.ViewModels;

namespace FIVE.Tests.MainWindowJobs;

[Collection("MainWindowJobs")]
public sealed class CatalogJobsTests
{
    [Fact]
    public async Task Catalog_refresh_finds_the_experiment_and_writes_it_to_the_sheet()
    {
        using var lib = new PlateLibrary();
        Directory.CreateDirectory(Path.Combine(lib.Root, "roots", "FAB123_run"));
        string sheets = Directory.CreateDirectory(Path.Combine(lib.Root, "sheets")).FullName;
        string credential = Path.Combine(lib.Root, "cred.json");
        File.WriteAllText(credential, """{"type":"authorized_user","client_id":"id","client_secret":"s","refresh_token":"t"}""");
        // Kept so the finally can restore the variable for later tests.
        string? savedDir = Environment.GetEnvironmentVariable("FIVE_SHEETS_DIR");
        Environment.SetEnvironmentVariable("FIVE_SHEETS_DIR", sheets);
        try
        {
            await CommandRun.OnUi(async () =>
            {
                var vm = PlateLibrary.NewViewModel();
                vm.OutputFolderPath = Path.Combine(lib.Root, "out");
                ExperimentCatalogViewModel? catalog = null;
                vm.OpenExperimentCatalogRequested += c => catalog = c;
                vm.RunCatalogCommand.Execute(null);
                // The catalogue view model is captured from the event raised by the command.
                Assert.NotNull(catalog);
                catalog.Roots = Path.Combine(lib.Root, "roots");
                catalog.StorePath = Path.Combine(lib.Root, "store");
                catalog.GoogleEnabled = true;
                catalog.GoogleCredentialPath = credential;
                catalog.GoogleSpreadsheetId = "sheet1";
                catalog.GoogleSheetName = "Catalog";
                await catalog.RefreshCommand.RunAsync();
                // The run folder FAB123_run must turn up as experiment FAB123.
                Assert.Contains("FAB123", catalog.Results.Select(r => r.ExperimentId));
                // Refresh also hands the catalogue roots back to the main window.
                Assert.Equal(Path.Combine(lib.Root, "roots"), vm.RemoteExperimentRootPath);
                string csv = File.ReadAllText(Path.Combine(sheets, "sheet1", "Catalog.csv"));
                // The sheet must hold the FIV# header and the found experiment; the catalogue
                // status is shown on failure.
                Assert.True(csv.Contains("FIV#") && csv.Contains("FAB123"), catalog.StatusText);
            });
        }
        finally { Environment.SetEnvironmentVariable("FIVE_SHEETS_DIR", savedDir); }
    }
}
