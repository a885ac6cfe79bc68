/*
 * Holds how many INCARTA and SEG folders were deleted, plus one error message per failed path.
 */
using System.Collections.Generic;

namespace FiveAvalonia.Services;

public sealed record AnalysisDeleteResult(int IncartaDeleted, int SegDeleted, IReadOnlyList<string> Errors);
