/*
 * Immutable request and result records for converting a model file and for quantizing an existing
 * one. The two request types are written out with explicit constructors, init properties and
 * Deconstruct methods, which mirror positional records while keeping the defaults visible: opset
 * 17, 5 warmup runs, 30 benchmark runs and empty strings for the input shape and Python runtime
 * path. Because the properties are init-only, a changed copy is made with a with-expression.
 */
namespace FiveAvalonia.Services;

public sealed record ModelConversionRequest
{
    /// <summary>
    /// The parameters share their property names, so the assignments below need this. to target the
    /// properties.
    /// </summary>
    public ModelConversionRequest(
        string InputPath,
        string OutputOnnxPath,
        string MetadataPath,
        string Kind,
        string InputShape,
        int OpsetVersion = 17,
        string PythonRuntimePath = "")
    {
        this.InputPath = InputPath;
        this.OutputOnnxPath = OutputOnnxPath;
        this.MetadataPath = MetadataPath;
        this.Kind = Kind;
        this.InputShape = InputShape;
        this.OpsetVersion = OpsetVersion;
        this.PythonRuntimePath = PythonRuntimePath;
    }

    public string InputPath { get; init; }
    public string OutputOnnxPath { get; init; }
    public string MetadataPath { get; init; }
    public string Kind { get; init; }
    public string InputShape { get; init; }
    public int OpsetVersion { get; init; }
    public string PythonRuntimePath { get; init; }

    /// <summary>
    /// The out parameters follow constructor order, so var (input, output, meta, kind, shape,
    /// opset, python) = request; yields the values in the order they were passed.
    /// </summary>
    public void Deconstruct(
        out string InputPath,
        out string OutputOnnxPath,
        out string MetadataPath,
        out string Kind,
        out string InputShape,
        out int OpsetVersion,
        out string PythonRuntimePath)
    {
        InputPath = this.InputPath;
        OutputOnnxPath = this.OutputOnnxPath;
        MetadataPath = this.MetadataPath;
        Kind = this.Kind;
        InputShape = this.InputShape;
        OpsetVersion = this.OpsetVersion;
        PythonRuntimePath = this.PythonRuntimePath;
    }
}

/// <summary>
/// Outcome of a conversion, with the process exit code and captured log alongside both output
/// paths.
/// </summary>
public sealed record ModelConversionResult(
    string OutputOnnxPath,
    string OutputMetadataPath,
    int ExitCode,
    string Log);

public sealed record ModelQuantizationRequest
{
    /// <summary>
    /// Only the two paths are required. An empty InputShape or PythonRuntimePath is the default,
    /// not a missing value.
    /// </summary>
    public ModelQuantizationRequest(
        string InputOnnxPath,
        string OutputOnnxPath,
        string InputShape = "",
        int WarmupRuns = 5,
        int BenchmarkRuns = 30,
        string PythonRuntimePath = "")
    {
        this.InputOnnxPath = InputOnnxPath;
        this.OutputOnnxPath = OutputOnnxPath;
        this.InputShape = InputShape;
        this.WarmupRuns = WarmupRuns;
        this.BenchmarkRuns = BenchmarkRuns;
        this.PythonRuntimePath = PythonRuntimePath;
    }

    public string InputOnnxPath { get; init; }
    public string OutputOnnxPath { get; init; }
    public string InputShape { get; init; }
    public int WarmupRuns { get; init; }
    public int BenchmarkRuns { get; init; }
    public string PythonRuntimePath { get; init; }

    /// <summary>
    /// These out parameters also follow constructor order, so a deconstruction lines up with how
    /// the request was built.
    /// </summary>
    public void Deconstruct(
        out string InputOnnxPath,
        out string OutputOnnxPath,
        out string InputShape,
        out int WarmupRuns,
        out int BenchmarkRuns,
        out string PythonRuntimePath)
    {
        InputOnnxPath = this.InputOnnxPath;
        OutputOnnxPath = this.OutputOnnxPath;
        InputShape = this.InputShape;
        WarmupRuns = this.WarmupRuns;
        BenchmarkRuns = this.BenchmarkRuns;
        PythonRuntimePath = this.PythonRuntimePath;
    }
}
