using System.Globalization;

namespace FiveCore.Models;

public enum NucleusAdjustmentOperation
{
    None,
    Expand,
    Contract
}

/// <summary>
/// A nucleus mask adjustment as stored in the settings text: the amount followed by "pe" to expand
/// or "pi" to contract (for example "100pe"). Blank text is no adjustment. A plain signed number is
/// also read, positive expanding and negative contracting, as the segmentation offset stores it.
/// </summary>
public readonly record struct NucleusAdjustment(NucleusAdjustmentOperation Operation, double Amount)
{
    public static bool TryParse(string? text, out NucleusAdjustment adjustment)
    {
        adjustment = new NucleusAdjustment(NucleusAdjustmentOperation.None, 0);
        string value = text?.Trim() ?? "";
        if (value.Length == 0)
            return true;

        var operation = NucleusAdjustmentOperation.None;
        if (value.EndsWith("pe", StringComparison.OrdinalIgnoreCase))
            operation = NucleusAdjustmentOperation.Expand;
        else if (value.EndsWith("pi", StringComparison.OrdinalIgnoreCase))
            operation = NucleusAdjustmentOperation.Contract;
        if (operation != NucleusAdjustmentOperation.None)
            value = value[..^2].Trim();

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double amount) || !double.IsFinite(amount))
            return false;
        if (operation == NucleusAdjustmentOperation.None)
            operation = amount > 0 ? NucleusAdjustmentOperation.Expand
                : amount < 0 ? NucleusAdjustmentOperation.Contract
                : NucleusAdjustmentOperation.None;
        else if (amount < 0)
            return false;

        adjustment = new NucleusAdjustment(operation, Math.Abs(amount));
        return true;
    }
}
