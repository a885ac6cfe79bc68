/*
 * Holds plain data records: the paths, sizes, timings and output-difference figures of a model
 * quantization run, schema rows and color choices, and auto raft annotation rules with their
 * defaults. Each rule turns a colony threshold into display text and suggested label text.
 */
using System.Text.Json;

namespace FiveAvalonia.Services;

public sealed record HeadlessModelQuantizationResult(
    string InputOnnxPath,
    string OutputOnnxPath,
    string ReportPath,
    string MetadataPath,
    string InputShape,
    long OriginalSizeBytes,
    long QuantizedSizeBytes,
    double OriginalAverageMs,
    double QuantizedAverageMs,
    double Speedup,
    double MaxAbsDiff,
    double MeanAbsDiff,
    double RmsDiff,
    double MeanCosineSimilarity,
    int ExitCode,
    string Log);

public sealed record SchemaRow(string ColorName, string ColorHex, string Label, int Count);

public sealed record SchemaColorChoice(string Name, string Hex);

public sealed record AutoRaftAnnotationRule(
    AutoRaftAnnotationCondition Condition,
    bool Enabled,
    string AnnotationText)
{
    public string GetDisplayCondition(int colonyThreshold)
    {
        // Clamps the threshold to at least 1, so a threshold of 0 or -3 shows "Exactly 1 cell". A
        // threshold of 3 shows "1-3 cells" for the lower rule and "4+ cells" for the upper one.
        int threshold = Math.Max(1, colonyThreshold);
        return Condition switch
        {
            AutoRaftAnnotationCondition.AtOrBelowThreshold => threshold == 1
                ? "Exactly 1 cell"
                : $"1-{threshold} cells",
            AutoRaftAnnotationCondition.AboveThreshold => $"{threshold + 1}+ cells",
            _ => Condition.ToString()
        };
    }

    public string GetSuggestedAnnotationText(int colonyThreshold)
    {
        int threshold = Math.Max(1, colonyThreshold);
        // Both known conditions ignore the stored AnnotationText; with threshold 3 the upper rule
        // suggests "4Mcells". Only other condition values fall back to the stored text.
        return Condition switch
        {
            AutoRaftAnnotationCondition.AtOrBelowThreshold => "1cell",
            AutoRaftAnnotationCondition.AboveThreshold => $"{threshold + 1}Mcells",
            _ => AnnotationText
        };
    }
}

public sealed record AutoRaftAnnotationOptions(
    IReadOnlyList<AutoRaftAnnotationRule> Rules,
    int ColonyThreshold = 1)
{
    /// <summary>
    /// Both default rules are enabled, and their texts equal the suggested texts for the default
    /// threshold of 1.
    /// </summary>
    public static AutoRaftAnnotationOptions Defaults { get; } = new(
    [
        new AutoRaftAnnotationRule(AutoRaftAnnotationCondition.AtOrBelowThreshold, true, "1cell"),
        new AutoRaftAnnotationRule(AutoRaftAnnotationCondition.AboveThreshold, true, "2Mcells")
    ]);
}
