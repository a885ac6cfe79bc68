using CoreImageLoader;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using OpenCvSharp;
using System.Diagnostics;
using System.Xml.Linq;
using static CoreImageLoader.CoreLogicMath;
using Rectangle = FIVE.Geometry.Rectangle;
using Size = FIVE.Geometry.Size;
using Scalar = OpenCvSharp.Scalar;

namespace DORNEVIA.Seg;
