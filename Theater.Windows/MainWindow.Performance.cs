/*
 * Turns an optional number into whole-percent text.
 */
using System.Windows;

namespace Theater.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null gives a dash; otherwise 42.6 becomes "43%" in every culture.
    /// </summary>
    internal static string FormatPercent(double? value) => value == null
        ? "—"
        : value.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
