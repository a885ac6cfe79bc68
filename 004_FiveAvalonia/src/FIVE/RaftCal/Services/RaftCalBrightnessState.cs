/*
 * Keeps a snapshot of brightness-calibration measurements and moves it between instances and the
 * static fields on DrawingUtils. Each channel table is 8 rows by 3 columns, and there is one
 * measurement count per row. CaptureFromDrawingUtils reads the static values into this instance,
 * ApplyToDrawingUtils writes them back, and CopyMeasurementsFrom copies from another instance. All
 * three copy only the overlapping region when array sizes differ, so a size mismatch never throws.
 */
using FIVE.VelveRia;
using DORNEVIA.Utilities;

namespace FIVE.RaftCal.Services;

public sealed class RaftCalBrightnessState
{
    public bool? NonAlgorithmicBrightness { get; set; } = true;

    public bool NewWavelength { get; set; }

    public bool AllWavelengthsHaveThreeMeasurements { get; set; }

    public string? LastFolder { get; set; }

    /// <summary>
    /// A null NonAlgorithmicBrightness counts as true, which matches the property's default.
    /// </summary>
    public bool BrightnessFlag => NonAlgorithmicBrightness ?? true;

    public ushort[,] BottomValuesChannel { get; } = new ushort[8, 3];

    public ushort[,] TopValuesChannel { get; } = new ushort[8, 3];

    public int[] MeasurementCount { get; } = new int[8];

    /// <summary>
    /// Only the measurement tables and the three-measurements flag are cleared; NewWavelength,
    /// LastFolder and the brightness setting keep their values.
    /// </summary>
    public void ResetMeasurements()
    {
        Array.Clear(BottomValuesChannel);
        Array.Clear(TopValuesChannel);
        Array.Clear(MeasurementCount);
        AllWavelengthsHaveThreeMeasurements = false;
    }

    /// <summary>
    /// A null source leaves everything unchanged; LastFolder and NonAlgorithmicBrightness are never
    /// copied.
    /// </summary>
    public void CopyMeasurementsFrom(RaftCalBrightnessState? source)
    {
        if (source is null)
        {
            return;
        }

        Copy(source.BottomValuesChannel, BottomValuesChannel);
        Copy(source.TopValuesChannel, TopValuesChannel);
        // The count is limited to the shorter array, so a source with 10 entries copies only 8.
        Array.Copy(source.MeasurementCount, MeasurementCount, Math.Min(source.MeasurementCount.Length, MeasurementCount.Length));
        NewWavelength = source.NewWavelength;
        AllWavelengthsHaveThreeMeasurements = source.AllWavelengthsHaveThreeMeasurements;
    }

    public void CaptureFromDrawingUtils()
    {
        Copy(DrawingUtils.BottomValuesChannel, BottomValuesChannel);
        Copy(DrawingUtils.TopValuesChannel, TopValuesChannel);
        Array.Copy(DrawingUtils.measurementCount, MeasurementCount, Math.Min(DrawingUtils.measurementCount.Length, MeasurementCount.Length));
        NewWavelength = DrawingUtils.newWavelength;
        AllWavelengthsHaveThreeMeasurements = DrawingUtils.AllWavelengthsHaveThreeMeasurements;
    }

    public void ApplyToDrawingUtils()
    {
        Copy(BottomValuesChannel, DrawingUtils.BottomValuesChannel);
        Copy(TopValuesChannel, DrawingUtils.TopValuesChannel);
        Array.Copy(MeasurementCount, DrawingUtils.measurementCount, Math.Min(DrawingUtils.measurementCount.Length, MeasurementCount.Length));
        DrawingUtils.newWavelength = NewWavelength;
        DrawingUtils.AllWavelengthsHaveThreeMeasurements = AllWavelengthsHaveThreeMeasurements;
    }

    /// <summary>
    /// Copies the rectangle both tables share; for example, an 8x3 source into a 6x2 destination
    /// copies rows 0–5 and columns 0–1, and other destination cells keep their values.
    /// </summary>
    private static void Copy(ushort[,] source, ushort[,] destination)
    {
        var rows = Math.Min(source.GetLength(0), destination.GetLength(0));
        var columns = Math.Min(source.GetLength(1), destination.GetLength(1));
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                destination[row, column] = source[row, column];
            }
        }
    }
}
