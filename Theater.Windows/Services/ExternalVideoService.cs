using System.Diagnostics;
using Theater.ViewerTransport;
using Theater.Windows.Models;

namespace Theater.Windows.Services;

/// <summary>
/// Video from other machines for the viewer panes: Viewer Host displays and NDI sources, one
/// receiver per pane slot.
/// </summary>
public sealed class ExternalVideoService : IDisposable
{
    private readonly object gate = new();
    // Each slot holds a WindowsDisplayReceiver, an NdiReceiver, or the text of why none could start.
    private readonly Dictionary<int, (string Key, object Receiver)> receivers = [];
    private Uri? viewerHost;
    private bool disposed;

    public bool ShutdownIncomplete { get; private set; }

    public void ConfigureViewerHost(string arenaAddress)
    {
        // The Viewer Host runs on the media-server PC; an address it cannot be derived from keeps
        // the previous host.
        try { viewerHost = ViewerProtocol.HostAddress(arenaAddress); }
        catch (Exception e) when (e is ArgumentException or FormatException) { }
    }

    public async Task<IReadOnlyList<ExternalVideoSource>> DiscoverAsync()
    {
        var host = viewerHost;
        var displays = Task.Run(() => host is null ? [] : Guard(() => WindowsDisplayReceiver.Discover(host)));
        var ndi = Task.Run(() => Guard(NdiReceiver.Discover));
        return [.. await displays, .. await ndi];
    }

    /// <summary>A receiver whose source is unchanged keeps running, so reopening the panes does
    /// not interrupt its video.</summary>
    public void Configure(IReadOnlyDictionary<int, ViewerSourceReference> sources)
    {
        var removed = new List<object>();
        lock (gate)
        {
            if (disposed) return;
            foreach (var (slot, entry) in receivers.ToArray())
                if (!sources.TryGetValue(slot, out var source) || Key(source) != entry.Key)
                {
                    removed.Add(entry.Receiver);
                    receivers.Remove(slot);
                }
            foreach (var (slot, source) in sources)
                if (!receivers.ContainsKey(slot)) receivers[slot] = (Key(source), Start(source));
        }
        // Stopping can wait on a network request or a native call, which the UI must not.
        if (removed.Count > 0) _ = Task.Run(() => Stop(removed, TimeSpan.FromSeconds(5)));
    }

    public ViewerFrame? Frame(int slot) => Receiver(slot) switch
    {
        WindowsDisplayReceiver host => host.Frame,
        NdiReceiver ndi => ndi.Frame,
        _ => null,
    };

    public string Status(int slot) => Receiver(slot) switch
    {
        WindowsDisplayReceiver host => host.Status,
        NdiReceiver ndi => ndi.Status,
        string failure => failure,
        _ => "No source",
    };

    public double FrameRateForSlot(int slot) => Receiver(slot) switch
    {
        WindowsDisplayReceiver host => host.FrameRate,
        NdiReceiver ndi => ndi.FrameRate,
        _ => 0,
    };

    public void RequestStop()
    {
        lock (gate)
            foreach (var (_, receiver) in receivers.Values) RequestStop(receiver);
    }

    private static void RequestStop(object receiver)
    {
        if (receiver is WindowsDisplayReceiver host) host.RequestStop();
        else if (receiver is NdiReceiver ndi) ndi.RequestStop();
    }

    /// <summary>Waits at most a few seconds in all for the native receive threads.</summary>
    public void Dispose()
    {
        List<object> all;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            all = receivers.Values.Select(entry => entry.Receiver).ToList();
            receivers.Clear();
        }
        Stop(all, TimeSpan.FromSeconds(3));
    }

    private object? Receiver(int slot)
    {
        lock (gate) return receivers.TryGetValue(slot, out var entry) ? entry.Receiver : null;
    }

    private static string Key(ViewerSourceReference source) => $"{source.Kind}|{source.Identifier}|{source.Name}|{source.Address}";

    private static object Start(ViewerSourceReference source)
    {
        try
        {
            switch (source.Kind)
            {
                case ViewerProtocol.SourceKind:
                    var host = new WindowsDisplayReceiver(source, ViewerProtocol.MaximumFramesPerSecond);
                    host.Start();
                    return host;
                case "ndi":
                    var ndi = new NdiReceiver(source);
                    ndi.Start();
                    return ndi;
                default:
                    return $"Unsupported source kind {source.Kind}";
            }
        }
        catch (Exception failure) { return failure.Message; }
    }

    /// <summary>An NDI thread still running at the deadline marks the shutdown incomplete: it
    /// may be stuck in a native call.</summary>
    private void Stop(List<object> stopping, TimeSpan budget)
    {
        foreach (var receiver in stopping) RequestStop(receiver);
        var clock = Stopwatch.StartNew();
        foreach (var receiver in stopping)
        {
            if (receiver is NdiReceiver ndi && !ndi.Stop(budget > clock.Elapsed ? budget - clock.Elapsed : TimeSpan.Zero))
                ShutdownIncomplete = true;
            else if (receiver is WindowsDisplayReceiver host)
                try { host.Dispose(); } catch (Exception failure) { DiagnosticLog.Write("Viewer Host receiver stop failed", failure); }
        }
    }

    private static IReadOnlyList<ExternalVideoSource> Guard(Func<IReadOnlyList<ExternalVideoSource>> discover)
    {
        try { return discover(); }
        catch (Exception failure)
        {
            DiagnosticLog.Write("Video source discovery failed", failure);
            return [];
        }
    }
}
