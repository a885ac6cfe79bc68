using CoreImageLoader;
using FiveAvalonia.Models;
using OpenCvSharp;
using System.Text.Json;
using StitchingStep = FiveAvalonia.Models.StitchingStep;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
}
