/*
 * Builds an OnnxModelContext from the classification model path alone; the well, queue, crop,
 * class, point list and worker arguments are not read. RunModelContextAsync only reports one
 * status message and returns a completed task.
 */
using System;
using System.Threading.Tasks;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.TF;
using DORNEVIA;
using DORNEVIA.Seg;

namespace FIVE.RaftCal.Services;

public sealed class OnnxService
{
    public OnnxModelContext CreateModelContext(
        XDCE_ImageGroup well,
        wvDisplayParams displayParams,
        ImageQueue queue,
        ModelInferSettings modelInferSettings,
        CropImageSettings cropSettings,
        ClassDefinition classDefinition,
        ImageCheck_PointList pointList,
        object backgroundWorker)
    {
        // Null settings give an empty path and a null TFIM; otherwise TFIM is a new plain object.
        return new OnnxModelContext(
            modelInferSettings?.ModelPath_Classification ?? string.Empty,
            modelInferSettings == null ? null : new object());
    }

    public Task RunModelContextAsync(OnnxModelContext context, IProgress<string> progress)
    {
        progress?.Report("Classification service is available; model run is delegated to the legacy runner in WinForms.");
        return Task.CompletedTask;
    }
}

public sealed record OnnxModelContext(
    string RequestedModelPath,
    object TFIM);
