/*
 * Wraps a list of DrawCommand entries, exposed as IReadOnlyList so this record offers no way to
 * change it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using FIVE;
using FIVE.ImageCheck;
using FuzzySharp.Utils;
using FIVE.RaftCal.Primitives;

namespace FIVE.RaftCal.Services;

public sealed record CalibrationOverlayResult(IReadOnlyList<DrawCommand> Commands);
