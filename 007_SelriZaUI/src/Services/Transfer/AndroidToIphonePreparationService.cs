using System.Globalization;

namespace SelriZa.UI.Services.Transfer;

/// <summary>
/// Prepares an Android phone's data for moving to an iPhone (or another Android phone) after the
/// preflight has passed.
/// </summary>
public partial class AndroidToIphonePreparationService
{
    private static readonly string[] SizeUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>Binary units with one decimal, e.g. 1536 gives "1.5 KB"; zero or less gives "0 B".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
            return "0 B";

        double value = bytes;
        var unit = 0;
        while (value >= 1024 && unit < SizeUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return unit == 0 ? $"{bytes} B" : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + SizeUnits[unit];
    }
}
