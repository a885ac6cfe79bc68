using System.Security.Cryptography;
using System.Text.Json;

namespace FiveAvalonia.Services;

/// <summary>One explicit conversion request.</summary>
public sealed record ModelConversionRequest(
    string InputPath,
    string OutputOnnxPath,
    string MetadataPath,
    string Kind,
    string InputShape,
    int OpsetVersion = 17,
    string PythonRuntimePath = "");
