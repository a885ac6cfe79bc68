/*
 * Holds the measurements of one detected spot: its labels, pixel area and perimeter, centre X/Y,
 * and intensities that stay NaN until set. It also keeps a flattened shape mask with the grid size
 * and bin factor that mask was taken at.
 */
using FIVE.Geometry;

namespace DORNEVIA.Seg;

public sealed class SegSpotDetection
{
	public int SpotIndex { get; set; }
	public string Name { get; set; } = "Spot";
	public string Wavelength { get; set; } = "";
	public string Compartment { get; set; } = "";
	public int AreaPixels { get; set; }
	public double PerimeterPixels { get; set; }
	public double X { get; set; }
	public double Y { get; set; }
	public double MeanIntensity { get; set; } = double.NaN;
	public double TotalIntensity { get; set; } = double.NaN;
	public int[] ShapePixels { get; set; } = Array.Empty<int>();
	public int ShapeGridWidth { get; set; }
	public int ShapeGridHeight { get; set; }
	public int ShapeBinFactor { get; set; } = 1;
}
