/*
 * Pairs an integer count with an optional ImageCheck_Point that is null when the caller omits it.
 */
using FIVE;
using FIVE.ImageCheck;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace FIVE.RaftCal.Services;

public sealed record AddImageCheckPointResult(int Count, ImageCheck_Point? Point = null);
