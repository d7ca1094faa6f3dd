/*
 * Lists the attached monitors through Win32 and captures a scaled-down snapshot of one of them as
 * a frozen WPF bitmap. Displays walks every monitor and turns each one's device name, bounds and
 * primary flag into a DisplayInfo. Capture takes one of those records and opens a device context
 * for its device name, falling back to the screen DC if that fails. It stretches the monitor's
 * pixels into a memory bitmap no larger than the requested box and converts that bitmap to a
 * BitmapSource.
 */
namespace Theater.Windows.Services;

/// <summary>
/// Left and Top come from the monitor rectangle in virtual-screen coordinates. Width and Height are
/// that rectangle's right minus left and bottom minus top.
/// </summary>
public sealed class DisplayInfo
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

public static class DisplayCaptureService
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr CreateDC(string driver, string device, string? output, IntPtr initData);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr dc, int mode);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool StretchBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int operation);
    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, IntPtr rectangle, IntPtr data);
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags;
        /// <summary>
        /// Fixed 32-character inline buffer, so the struct's marshalled size matches the layout
        /// GetMonitorInfo fills in.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
    }
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }
    private const int Srccopy = 0x00CC0020; private const int Captureblt = 0x40000000; private const int Halftone = 4; private const uint MonitorInfoPrimary = 1;
    public static IReadOnlyList<DisplayInfo> Displays()
    {
        var result = new List<DisplayInfo>();
        // Returning true keeps the enumeration going, so a monitor whose info can't be read is
        // skipped rather than ending the walk. Numbering uses the current list count, so skips
        // leave no gaps in the labels.
        MonitorEnumProc callback = (monitor, _, _, _) =>
        {
            // Size must be set before the call so the native side fills in the extended form that
            // includes the device name.
            var info = new MonitorInfoEx { Size = System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfoEx>() };
            if (!GetMonitorInfo(monitor, ref info)) return true;
            var width = info.Monitor.Right - info.Monitor.Left; var height = info.Monitor.Bottom - info.Monitor.Top; var number = result.Count + 1;
            // Without a device name, the id is built from the monitor handle in hex. CreateDC will
            // then most likely fail, and Capture falls back to the screen DC.
            var id = string.IsNullOrWhiteSpace(info.DeviceName) ? $"MONITOR-{monitor.ToInt64():X}" : info.DeviceName;
            result.Add(new DisplayInfo { Id = id, Label = $"Display {number} — {width} × {height}" + ((info.Flags & MonitorInfoPrimary) != 0 ? " (Primary)" : ""), Left = info.Monitor.Left, Top = info.Monitor.Top, Width = width, Height = height });
            return true;
        };
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        return result;
    }
    public static System.Windows.Media.Imaging.BitmapSource? Capture(DisplayInfo display, int maximumWidth = 960, int maximumHeight = 540)
    {
        if (display.Width <= 0 || display.Height <= 0) return null;
        // The scale is capped at 1, so a display is never enlarged. For example, 3840 × 1600 into
        // 960 × 540 gives min(0.25, 0.3375) = 0.25, so the bitmap is 960 × 400.
        var scale = Math.Min(1.0, Math.Min((double)maximumWidth / display.Width, (double)maximumHeight / display.Height));
        // Math.Max(1, …) keeps a very small result from rounding to a zero-sized bitmap.
        var bitmapWidth = Math.Max(1, (int)Math.Round(display.Width * scale)); var bitmapHeight = Math.Max(1, (int)Math.Round(display.Height * scale));
        // A DC made from the device name has its origin at that monitor's top-left corner.
        var source = CreateDC("DISPLAY", display.Id, null, IntPtr.Zero); var displayDC = source != IntPtr.Zero;
        // The fallback DC covers the whole screen, so sourceX and sourceY below must use the
        // display's own offsets.
        if (!displayDC) source = GetDC(IntPtr.Zero); if (source == IntPtr.Zero) return null;
        var destination = CreateCompatibleDC(source); if (destination == IntPtr.Zero) { ReleaseSourceDC(source, displayDC); return null; }
        var bitmap = CreateCompatibleBitmap(source, bitmapWidth, bitmapHeight); if (bitmap == IntPtr.Zero) { DeleteDC(destination); ReleaseSourceDC(source, displayDC); return null; }
        // The previous object is kept so it can be selected back in before the bitmap is deleted.
        var previous = SelectObject(destination, bitmap);
        try
        {
            SetStretchBltMode(destination, Halftone); var sourceX = displayDC ? 0 : display.Left; var sourceY = displayDC ? 0 : display.Top;
            // Returning null here still runs the finally block, so every handle is freed on this
            // path too.
            if (!StretchBlt(destination, 0, 0, bitmapWidth, bitmapHeight, source, sourceX, sourceY, display.Width, display.Height, Srccopy | Captureblt)) return null;
            var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image read-only, so it can be used from threads other than the
            // one that created it.
            image.Freeze(); return image;
        }
        finally { SelectObject(destination, previous); DeleteObject(bitmap); DeleteDC(destination); ReleaseSourceDC(source, displayDC); }
    }
    /// <summary>
    /// A DC from CreateDC has to be deleted, while one from GetDC has to be released. The flag
    /// records which of the two was used.
    /// </summary>
    private static void ReleaseSourceDC(IntPtr sourceDC, bool displayDC) { if (displayDC) DeleteDC(sourceDC); else ReleaseDC(IntPtr.Zero, sourceDC); }
}
