/*
 * Describes one cell-mask channel: a wavelength with optional threshold and combine text.
 */
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed record SegmentationCellMaskChannelOption(int Wavelength, string? Threshold = null, string? Combine = null);
