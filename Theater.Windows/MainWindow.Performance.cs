using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using Theater.Windows.Licensing;
using Theater.Windows.Models;
using Theater.Windows.Services;
using Theater.Windows.ViewModels;
using SystemPaths = System.IO.Path;

namespace Theater.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null shows a dash instead of a number. Format "0" rounds to a whole percent, so 42.6 shows
    /// "43%"; invariant culture keeps the output the same on every locale.
    /// </summary>
    internal static string FormatPercent(double? value) => value == null
        ? "—"
        : value.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
