using FiveAvalonia.Services;

namespace FIVE.Tests.Commands;

public sealed class ModelCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-model-").FullName;
    private readonly HeadlessToolRunner _runner = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private static string StandInPython()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs", "Python", "python3");
    }

    [Fact]
    public async Task Model_conversion_and_quantization_run_the_python_runtime_with_the_resolved_arguments()
    {
        string model = Path.Combine(_dir, "net.h5");
        File.WriteAllText(model, "weights");
        string output = Path.Combine(_dir, "out");

        var converted = await _runner.ConvertModelAsync(model, null, output, null, "1,3,64,64", 30, StandInPython());

        Assert.Equal((0, 21, Path.Combine(output, "net.onnx")), (converted.ExitCode, converted.OpsetVersion, converted.OutputOnnxPath));
        Assert.Equal($"stand-in model: keras {model} {converted.OutputOnnxPath} 1,3,64,64 21 0", File.ReadAllText(converted.OutputOnnxPath).Trim());

        var quantized = await _runner.QuantizeModelAsync(converted.OutputOnnxPath, null, Path.Combine(_dir, "q"), "1,3,64,64", 1, 2, StandInPython());
        Assert.Equal((2.0, 1.0, 2.0), (quantized.OriginalAverageMs, quantized.QuantizedAverageMs, quantized.Speedup));
        Assert.True(File.Exists(quantized.OutputOnnxPath) && File.Exists(quantized.ReportPath));

        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => _runner.ConvertModelAsync(Path.Combine(_dir, "missing.h5")));
        Assert.Equal("Model file was not found.", ex.Message);
    }
}
