using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Theater.Windows.Services;

/// <summary>
/// One frame a viewer pane can show: either a live GPU surface (its sequence moves while the
/// frame object stays the same) or a frozen bitmap (one frame object per picture).
/// </summary>
public sealed class ViewerFrame
{
    private static long bitmapSequence;
    private readonly GpuViewerSurface? surface;
    private readonly BitmapSource? bitmap;
    private readonly long sequence;

    private ViewerFrame(GpuViewerSurface? surface, BitmapSource? bitmap, long sequence) =>
        (this.surface, this.bitmap, this.sequence) = (surface, bitmap, sequence);

    public long Sequence => surface?.Sequence ?? sequence;

    public ImageSource? ResolveImage() => surface is null ? bitmap : surface.Image;

    /// <summary>Only a GPU surface needs WPF told that its shared texture changed.</summary>
    public void Present() => surface?.Present();

    // Internal because GpuViewerSurface is internal.
    internal static ViewerFrame FromGpu(GpuViewerSurface surface) => new(surface, null, 0);

    /// <summary>The shared counter keeps sequences rising across every bitmap source, so a new
    /// frame never repeats the sequence a pane last showed. A source whose sequence must count only
    /// its own frames (display capture, for a pane's frame rate) passes it.</summary>
    public static ViewerFrame FromBitmap(BitmapSource image, long? sequence = null) =>
        new(null, image, sequence ?? Interlocked.Increment(ref bitmapSequence));
}

/// <summary>
/// Frames per second over a sliding window. The rate is held for <c>hold</c> seconds after the
/// last frame, so a brief stall does not flicker to 0, and then drops to 0.
/// </summary>
public sealed class FrameRateCounter(double window, double hold, TimeProvider? clock)
{
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly Queue<(double Time, int Frames)> recent = new();
    private readonly object gate = new();
    private double lastRecord = double.NegativeInfinity;
    private double rate;

    private double Now => clock.GetTimestamp() / (double)clock.TimestampFrequency;

    public void Record(int frames = 1)
    {
        if (frames <= 0) return;
        lock (gate)
        {
            var now = Now;
            recent.Enqueue((now, frames));
            while (recent.Peek().Time <= now - window) recent.Dequeue();
            rate = recent.Sum(entry => entry.Frames) / window;
            lastRecord = now;
        }
    }

    public double FramesPerSecond
    {
        get { lock (gate) return Now - lastRecord <= hold ? rate : 0; }
    }
}
