using FIVE.ImageCheck;
using FIVE.RaftCal.Primitives;
using FIVE.RaftCal.Services;
using FIVE.VelveRia;
using OpenCvSharp;
using Size = FIVE.Geometry.Size;

namespace FIVE.Tests.RaftCalibration;

public class ImageCheckPointTests
{
    // A click on a tile adds one point: a right click without text is Bad, text makes a Manual
    // annotation (yellow unless a colour is given); the scope chosen in the window is kept.
    [Fact]
    public void AddImageCheckPoint_RecordsButtonOrTextAnnotationWithScope()
    {
        var drawing = new RaftDrawingService();
        var list = new ImageCheck_PointList();
        var image = new XDCE_Image("f.tif", null, "A - 1", 2, 1);

        var bad = drawing.AddImageCheckPoint(10, 20, new Size(200, 100), image, null,
            new PointerEvent(PointerButton.Right, new Point2f(50, 25), PointerModifiers.None), true, '\0', list,
            annotationScope: ImageCheckScope.Well);
        var manual = drawing.AddImageCheckPoint(30, 40, new Size(200, 100), image, null,
            new PointerEvent(PointerButton.Left, new Point2f(0, 0), PointerModifiers.None), true, '\0', list,
            customAnnotationText: "  Mitotic ");

        Assert.Equal(2, manual.Count);
        Assert.Equal(0.25f, bad.Point!.PixelX_Fraction, 3);
        Assert.Equal(0.25f, bad.Point.PixelY_Fraction, 3);
        var badAnnotation = Assert.Single(bad.Point.Annotations);
        Assert.Equal("Bad", badAnnotation.Value);
        Assert.Equal(ImageCheckScope.Well, badAnnotation.Scope);
        var manualAnnotation = Assert.Single(manual.Point!.Annotations);
        Assert.Equal(("Manual", "Mitotic"), (manualAnnotation.Name, manualAnnotation.Value));
        Assert.Equal(FIVE.Geometry.Scalar.Yellow, manualAnnotation.Color);
    }
}
