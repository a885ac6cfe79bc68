/*
 * Runs adaptive Otsu thresholding on 16-bit pixels, optionally through a black/white window. When
 * leveled, Threshold levels a pooled copy of the pixels, converts the caller's bounds into leveled
 * units with ToLeveled, and maps every reported threshold back with ToRaw, so callers see
 * raw-scale values.
 */
using System.Runtime.CompilerServices;
namespace DORNEVIA.Seg;

public readonly struct AdaptiveOtsuLevels {
    private AdaptiveOtsuLevels(ushort blackPoint, ushort whitePoint) { BlackPoint = blackPoint; WhitePoint = whitePoint; }
    public static AdaptiveOtsuLevels None => default; public ushort BlackPoint { get; } public ushort WhitePoint { get; } public bool IsLeveled => WhitePoint != 0;
    /// <summary>
    /// The full 0..65535 window yields None. Otherwise black stays in 1..65534 and white above it,
    /// so ToLeveled never divides by zero and IsLeveled holds.
    /// </summary>
    public static AdaptiveOtsuLevels Create(ushort blackPoint, ushort whitePoint) { if (blackPoint == 0 && whitePoint == ushort.MaxValue) return None; ushort b=Math.Clamp(blackPoint,(ushort)1,(ushort)(ushort.MaxValue-1)); ushort w=Math.Clamp(whitePoint,(ushort)(b+1),ushort.MaxValue); return new(b,w); }
    /// <summary>
    /// Raw values are fractions of 65535. With black 1000 and white 3000, raw 2000/65535 maps to
    /// 0.5.
    /// </summary>
    public double ToLeveled(double raw) => IsLeveled ? Math.Clamp((raw*ushort.MaxValue-BlackPoint)/(WhitePoint-BlackPoint),0,1) : raw; public double ToRaw(double leveled) => IsLeveled ? (BlackPoint+leveled*(WhitePoint-BlackPoint))/ushort.MaxValue : leveled;
    public unsafe byte[] Threshold(ushort* raw,int width,int height,AdaptiveOtsuOptions options,out AdaptiveOtsuDiagnostics diagnostics,Action<string,TimeSpan>? profiler=null) {
        ArgumentNullException.ThrowIfNull(options); if(!IsLeveled) return AdaptiveOtsuThreshold.Apply(raw,width,height,options,1,out diagnostics,profiler);
        // Only the first count entries of the possibly longer rented array are used. The lower
        // bound is kept at one grey level or more, and the upper bound never falls below it.
        int count=checked(width*height); var rented=System.Buffers.ArrayPool<ushort>.Shared.Rent(count); try { fixed(ushort* p=rented){ long b=(long)count*sizeof(ushort); Buffer.MemoryCopy(raw,p,b,b); CoreImageLoader.CoreLogic.LevelingFast(p,width,height,BlackPoint,WhitePoint); double lo=Math.Max(ToLeveled(options.LowerBound),1.0/65535.0); var o=options with{LowerBound=lo,UpperBound=Math.Max(lo,ToLeveled(options.UpperBound))}; var mask=AdaptiveOtsuThreshold.Apply(p,width,height,o,1,out var d,profiler); diagnostics=ToRaw(d); return mask; }} finally { System.Buffers.ArrayPool<ushort>.Shared.Return(rented); }
    }
    private AdaptiveOtsuDiagnostics ToRaw(AdaptiveOtsuDiagnostics leveled) { double[] values=new double[leveled.BlockThresholds.Length]; for(int i=0;i<values.Length;i++) values[i]=ToRaw(leveled.BlockThresholds[i]); return new AdaptiveOtsuDiagnostics{RawGuideThreshold=ToRaw(leveled.RawGuideThreshold),GuideThreshold=ToRaw(leveled.GuideThreshold),MinimumThreshold=ToRaw(leveled.MinimumThreshold),MaximumThreshold=ToRaw(leveled.MaximumThreshold),BlocksY=leveled.BlocksY,BlocksX=leveled.BlocksX,BlockThresholds=values,ForegroundPixels=leveled.ForegroundPixels}; }
}
