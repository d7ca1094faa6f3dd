using System.Windows.Media.Imaging;

namespace Theater.Windows.Services;

/// <summary>
/// Captures local displays for the viewer panes through GDI, off the UI thread.
/// </summary>
public sealed class DesktopCaptureService : IDisposable
{
    private readonly object gate = new();
    private readonly HashSet<int> busy = [];
    private readonly Dictionary<int, (string AreaKey, ViewerFrame Frame)> lastFrames = [];
    private readonly Dictionary<int, long> sequences = [];
    private readonly HashSet<int> unavailable = [];
    private IReadOnlyDictionary<int, DisplayInfo>? layout;
    private bool disposed;

    /// <summary>Every display pane shows this one status, so it speaks of them all: how many
    /// failed their last capture.</summary>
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
            // The panes get a new display map whenever they are rebuilt, so the old panes' failures go.
            if (!ReferenceEquals(layout, displays)) { layout = displays; unavailable.Clear(); }
            // A frame of another source must never stand in for this one.
            if (lastFrames.TryGetValue(slot, out var kept) && kept.AreaKey != areaKey) lastFrames.Remove(slot);
            if (!busy.Add(slot)) return lastFrames.TryGetValue(slot, out kept) ? kept.Frame : null;
        }
        try
        {
            var image = displays.TryGetValue(slot, out var display) ? await Task.Run(() => DisplayCaptureService.Capture(display)) : null;
            return Report(slot, areaKey, image);
        }
        catch (Exception)
        {
            // A failed capture counts as an unavailable display: no one pane's reason is shown on all.
            return Report(slot, areaKey, null);
        }
        finally
        {
            lock (gate) busy.Remove(slot);
        }
    }

    private ViewerFrame? Report(int slot, string areaKey, BitmapSource? image)
    {
        lock (gate)
        {
            if (image is null) unavailable.Add(slot);
            else unavailable.Remove(slot);
            LastStatus = unavailable.Count == 0 ? "Display capture" : $"Display capture · {unavailable.Count} unavailable";
            if (image is null) return null;
            // Each slot numbers its own frames, so a pane's frame rate counts that pane alone.
            var frame = ViewerFrame.FromBitmap(image, sequences[slot] = sequences.GetValueOrDefault(slot) + 1);
            if (!disposed) lastFrames[slot] = (areaKey, frame);
            return frame;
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
