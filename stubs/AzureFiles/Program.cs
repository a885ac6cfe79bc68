// Runs the Azure Files stand-in until Enter is pressed: dotnet run --project stubs/AzureFiles -- <folder>
// It prints the URL to put in FIVE_EXCEPTION_LOG_SAS_URL.
namespace Stubs.AzureFiles;

internal static class Program
{
    private static void Main(string[] args)
    {
        using var receiver = new AzureFilesReceiver(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "five-azure-files"));
        Console.WriteLine(receiver.DirectoryUrl);
        Console.WriteLine("Storing into " + receiver.Folder + "; press Enter to stop.");
        Console.ReadLine();
    }
}
