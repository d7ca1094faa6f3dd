namespace Theater.Windows.Services;

/// <summary>
/// Captures local displays for the viewer panes through GDI, off the UI thread.
/// </summary>
public sealed class DesktopCaptureService : IDisposable
{
    private readonly object gate = new();
    private readonly HashSet<int> busy = [];
    private readonly Dictionary<int, (string AreaKey, ViewerFrame Frame)> lastFrames = [];
    private bool disposed;

    public string LastStatus { get; private set; } = "Display capture idle";

    /// <summary>
    /// A slot whose previous capture is still running gets its last frame again instead of a
    /// second capture stacked behind the slow one.
    /// </summary>
    public async Task<ViewerFrame?> CaptureAsync(int slot, IReadOnlyDictionary<int, DisplayInfo> displays, string areaKey)
    {
        lock (gate)
        {
            if (disposed) return null;
            // A frame of another source must never stand in for this one.
            if (lastFrames.TryGetValue(slot, out var kept) && kept.AreaKey != areaKey) lastFrames.Remove(slot);
            if (!busy.Add(slot)) return lastFrames.TryGetValue(slot, out kept) ? kept.Frame : null;
        }
        try
        {
            if (!displays.TryGetValue(slot, out var display))
            {
                LastStatus = "Display unavailable";
                return null;
            }
            var image = await Task.Run(() => DisplayCaptureService.Capture(display));
            if (image is null)
            {
                LastStatus = "Display unavailable";
                return null;
            }
            var frame = ViewerFrame.FromBitmap(image);
            lock (gate) if (!disposed) lastFrames[slot] = (areaKey, frame);
            LastStatus = $"Display capture · {display.Label}";
            return frame;
        }
        catch (Exception failure)
        {
            LastStatus = failure.Message;
            return null;
        }
        finally
        {
            lock (gate) busy.Remove(slot);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            lastFrames.Clear();
        }
    }
}
