using Theater.ViewerTransport;

namespace Theater.ViewerHost;

/// <summary>Display inventory and request-scoped frame acquisition.</summary>
public interface IDisplayFrames : IDisposable
{
    IReadOnlyList<RemoteDisplay> List();
    Task<EncodedFrame?> CaptureAsync(string displayId, CancellationToken cancellationToken);
}
