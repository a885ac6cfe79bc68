using System.Collections.Concurrent;
using System.Diagnostics;

namespace DORNEVIA.Seg;
