/*
 * An immutable plate size whose constructor rejects bad dimensions and whose ToString prints both
 * values with up to six decimals, joined by " × ".
 */
using System;
using System.Globalization;
using App.Strings;

namespace TortaRia.RecNest;

public sealed class PlatePreset
{
    public PlatePreset(double length, double width)
    {
        // The negated comparisons also reject NaN, because NaN fails every comparison.
        if (!(length > 0) || !(width > 0) || double.IsInfinity(length) || double.IsInfinity(width))
            throw new ArgumentOutOfRangeException(nameof(length), StringTable.GetString77());
        Length = length; Width = width;
    }

    public double Length { get; private set; }
    public double Width { get; private set; }
    public override string ToString() => Length.ToString("0.######", CultureInfo.InvariantCulture) + " × " + Width.ToString("0.######", CultureInfo.InvariantCulture);
}
