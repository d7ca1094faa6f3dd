using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Media.Imaging;
using Theater.ViewerTransport;
using Theater.Windows.Services;

namespace Theater.ViewerHost;

/// <summary>This PC's monitors through GDI capture, each frame encoded as a JPEG.</summary>
public sealed class DesktopDisplayFrames : IDisplayFrames
{
    private readonly ConcurrentDictionary<string, long> sequences = new();

    public IReadOnlyList<RemoteDisplay> List() =>
        DisplayCaptureService.Displays().Select(d => new RemoteDisplay(d.Id, d.Label, d.Width, d.Height)).ToList();

    // GDI capture and JPEG encoding block for tens of milliseconds, so they run off the request's thread.
    public Task<EncodedFrame?> CaptureAsync(string displayId, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // Looked up again per frame: a monitor unplugged since the listing yields no frame.
        var display = DisplayCaptureService.Displays().FirstOrDefault(d => d.Id == displayId);
        var image = display is null ? null : DisplayCaptureService.Capture(display);
        if (image is null) return null;
        var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        var sequence = sequences.AddOrUpdate(displayId, 1, (_, last) => last + 1);
        return new EncodedFrame(stream.ToArray(), sequence.ToString(CultureInfo.InvariantCulture));
    }, cancellationToken);

    public void Dispose() { }
}
