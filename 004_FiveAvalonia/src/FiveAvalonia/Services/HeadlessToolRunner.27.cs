using CoreImageLoader;
using OpenCvSharp;
using System.Text.Json;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
}
