/*
 * Parses Tecan XML files. One overload only reports whether a pre-CSV path resulted, and the other
 * returns the whole decode result.
 */
namespace FiveAvalonia.Services;

public sealed class TecanProcessingService
{
    public bool DecodeToCsv(string path)
    {
        return TecanTddData.ParseFromXml(path, null).PreCsvPath.Length > 0;
    }

    public TecanDecodeResult DecodeToCsv(string path, string outputDirectory)
    {
        return TecanTddData.ParseFromXml(path, outputDirectory);
    }
}
