/*
 * Immutable records carry the outcome of an ONNX quantization run, the tensor layout and class
 * count of a converted model, and the kind of checkpoint detected, while a partial
 * NotSupportedException subtype adds user-facing instructions and a prompt.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace FiveAvalonia.Services;

public sealed record ModelQuantizationResult(
    string InputOnnxPath,
    string OutputOnnxPath,
    string ReportPath,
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

public sealed record ModelConversionMetadataInfo(
    int Channels,
    int Height,
    int Width,
    int ClassCount,
    string Task = "",
    string Adapter = "")
{
    /// <summary>
    /// Batch size is fixed at 1, so Channels 3, Height 640 and Width 640 give "1,3,640,640".
    /// </summary>
    public string InputShape => $"1,{Channels},{Height},{Width}";
}

public sealed record UltralyticsCheckpointInfo(
    string Task,
    string ModelClass,
    bool FromYolov5Repository)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so "Detect" or an empty task is not treated as
    /// detection.
    /// </summary>
    public bool IsDetection => Task == "detect";
}

public sealed partial class UltralyticsCheckpointException : NotSupportedException
{
    public string Instructions { get; }
    public string Prompt { get; }
}
