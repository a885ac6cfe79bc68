/*
 * Runs model conversion and quantization through the Python executable that StubPath finds, so the
 * test checks the arguments the commands pass on and the timings they read back. It then checks
 * the not-found error of each command's alias. The converted file doubles as the input to
 * quantization.
 */
using static FIVE.Tests.Commands.CliMain;

namespace FIVE.Tests.Commands;

[Collection("Cli console")]
public sealed class ModelCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("five-model-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Model_conversion_and_quantization_run_the_python_runtime_with_the_resolved_arguments()
    {
        string model = Path.Combine(_dir, "net.h5");
        File.WriteAllText(model, "weights");
        string output = Path.Combine(_dir, "out");

        // The requested opset 30 must come back as 21, both in the result and in the arguments
        // written to the output file.
        var converted = Data("model-conversion", model, "--output", output, "--input-shape", "1,3,64,64", "--opset", "30", "--python", StubPath("Python", "python3"));

        string onnx = converted.GetProperty("OutputOnnxPath").GetString()!;
        Assert.Equal((0, 21, Path.Combine(output, "net.onnx")), (converted.GetProperty("ExitCode").GetInt32(), converted.GetProperty("OpsetVersion").GetInt32(), onnx));
        Assert.Equal($"stand-in model: keras {model} {onnx} 1,3,64,64 21 0", File.ReadAllText(onnx).Trim());

        var quantized = Data("model-quantization", onnx, "-o", Path.Combine(_dir, "q"), "--shape", "1,3,64,64", "--warmup", "1", "--runs", "2", "--python", StubPath("Python", "python3"));
        // Speedup 2.0 is the original average of 2 ms divided by the quantized average of 1 ms.
        Assert.Equal((2.0, 1.0, 2.0), (quantized.GetProperty("OriginalAverageMs").GetDouble(), quantized.GetProperty("QuantizedAverageMs").GetDouble(), quantized.GetProperty("Speedup").GetDouble()));
        Assert.True(File.Exists(quantized.GetProperty("OutputOnnxPath").GetString()) && File.Exists(quantized.GetProperty("ReportPath").GetString()));

        Assert.Equal("Model file was not found.", Error("h5-to-onnx", Path.Combine(_dir, "missing.h5")));
        Assert.Equal("ONNX model file was not found.", Error("quantize-onnx", Path.Combine(_dir, "missing.onnx")));
    }
}
