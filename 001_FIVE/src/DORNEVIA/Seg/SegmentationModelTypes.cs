using System.Globalization;
using System.Text.Json.Serialization;
using CoreImageLoader;

namespace DORNEVIA.Seg;
