// Stand-in for the Google Sheets API client (NuGet package Google.Apis.Sheets.v4, not served here).
// The credential, BaseClientService.Initializer and IConfigurableHttpClientInitializer are the real
// Google.Apis.Auth / Google.Apis types; no request goes to Google. Values are kept in a local folder,
// one CSV file a sheet: $FIVE_SHEETS_DIR/<spreadsheetId>/<sheet name>.csv
// (default: <local application data>/FIVE/sheets).
using Google.Apis.Services;

namespace Google.Apis.Sheets.v4;

public class SheetsService : IDisposable
{
    public SheetsService(BaseClientService.Initializer initializer)
    {
        ApplicationName = initializer?.ApplicationName;
        Spreadsheets = new SpreadsheetsResource(this);
    }

    public string? ApplicationName { get; }

    public SpreadsheetsResource Spreadsheets { get; }

    public static string StoreFolder
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("FIVE_SHEETS_DIR");
            return string.IsNullOrWhiteSpace(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FIVE", "sheets")
                : dir;
        }
    }

    public void Dispose() { }

    public static class Scope
    {
        public const string Spreadsheets = "https://www.googleapis.com/auth/spreadsheets";
    }
}
