/*
 * Pulls JPEG preview frames of one display from a Viewer Host over HTTP and exposes the newest as
 * a frozen bitmap. Discover lists a host's displays synchronously. The constructor validates a
 * source reference and fixes the frame URL and poll rate. Start launches one background loop that
 * fetches, size-checks and decodes frames, skips repeats by their sequence header and publishes
 * the result through a volatile field. RequestStop only cancels the loop, while Dispose cancels,
 * waits for it, then releases the HTTP client and token source.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Theater.Windows.Models;
using Theater.ViewerTransport;

namespace Theater.Windows.Services;

/// <summary>Polls the latest preview frames of a Windows Viewer Host display.</summary>
internal sealed class WindowsDisplayReceiver : IDisposable
{
    private readonly Uri address;
    private readonly int fps;
    private readonly HttpClient http = CreateClient();
    private readonly CancellationTokenSource cancellation = new();
    private readonly FrameRateCounter rate = new(1.25, 1.5, null);
    private Task? worker;
    private ViewerFrame? frame;
    /// <summary>
    /// Sequence header of the last decoded frame; only the worker loop reads or writes it.
    /// </summary>
    private string? lastSequence;
    public string Status { get; private set; } = "Viewer Host source · connecting…";

    public WindowsDisplayReceiver(ViewerSourceReference source, int requestedFps)
    {
        var host = new Uri(source.Address ?? throw new ArgumentException("Viewer host address missing"));
        if (host.Scheme != "http" || host.Port != ViewerProtocol.Port) throw new ArgumentException("Invalid Windows Viewer host address");
        address = ViewerProtocol.FrameAddress(host, source.Identifier);
        // Zero requests the protocol maximum, and any other value is clamped into 1..maximum, so
        // -5 becomes 1 and a value above the maximum becomes the maximum.
        fps = requestedFps == 0 ? ViewerProtocol.MaximumFramesPerSecond : Math.Clamp(requestedFps, 1, ViewerProtocol.MaximumFramesPerSecond);
    }

    /// <summary>
    /// No proxy, no redirects and a four-second timeout. Buffered bodies such as the Discover
    /// listing are capped at 64 KiB, while the frame loop separately caps its streamed reads at
    /// MaximumJpegBytes.
    /// </summary>
    private static HttpClient CreateClient() => new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 1024 * 64 };
    /// <summary>
    /// Volatile.Read pairs with the worker's Volatile.Write, so readers on other threads see a
    /// fully published frame; the value is null until the first frame decodes.
    /// </summary>
    public ViewerFrame? Frame => Volatile.Read(ref frame);
    public double FrameRate => rate.FramesPerSecond;
    /// <summary>
    /// True before Start and once the loop has ended for any reason.
    /// </summary>
    public bool IsStopped => worker?.IsCompleted ?? true;
    public static IReadOnlyList<ExternalVideoSource> Discover(Uri host)
    {
        using var http = CreateClient();
        // Blocks the caller until the listing arrives or the four-second timeout elapses. The
        // relative path is resolved by Uri rules, so a host path without a trailing slash loses
        // its last segment.
        using var response = http.GetAsync(new Uri(host, "viewer/v1/displays")).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        if (bytes.Length > 65536) throw new InvalidDataException("Viewer listing is too large");
        var listing = JsonSerializer.Deserialize<DisplayListing>(bytes, ViewerProtocol.Json);
        if (listing is null || !ViewerProtocol.IsCompatible(listing)) throw new InvalidDataException("Incompatible Windows Viewer host");
        return listing.Displays.Select(display => new ExternalVideoSource
        {
            Kind = ViewerProtocol.SourceKind,
            Identifier = display.Id,
            Name = listing.MachineName + " · " + display.Name,
            Address = host.AbsoluteUri
        }).ToArray();
    }

    /// <summary>
    /// The ??= assignment keeps repeated calls from starting a second loop.
    /// </summary>
    public void Start() => worker ??= Task.Run(RunAsync);
    private async Task RunAsync()
    {
        var token = cancellation.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                var failed = false;
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Each request gets a four-second deadline linked to the stop token. When only
                    // the deadline expires, the resulting cancellation falls to the general catch
                    // as a failure, not a stop.
                    deadline.CancelAfter(TimeSpan.FromSeconds(4));
                    var receiveToken = deadline.Token;
                    using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, receiveToken);
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length makes the comparison false, leaving the streamed
                    // cap below to bound the body.
                    if (response.Content.Headers.ContentType?.MediaType != "image/jpeg"
                        || response.Content.Headers.ContentLength > ViewerProtocol.MaximumJpegBytes)
                        throw new InvalidDataException("Invalid Viewer Host source frame");
                    await using var input = await response.Content.ReadAsStreamAsync(receiveToken);
                    using var bytes = new MemoryStream();
                    var buffer = new byte[16 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, receiveToken)) != 0)
                    {
                        if (bytes.Length + read > ViewerProtocol.MaximumJpegBytes)
                            throw new InvalidDataException("Viewer Host source frame is too large");
                        bytes.Write(buffer, 0, read);
                    }
                    var sequence = response.Headers.TryGetValues("X-Theater-Frame", out var sequences)
                        ? sequences.FirstOrDefault() : null;
                    if (string.IsNullOrEmpty(sequence))
                        throw new InvalidDataException("Frame sequence missing");
                    // An unchanged sequence means the host has no new frame, so there is no decode
                    // and no frame-rate sample.
                    if (sequence != lastSequence)
                    {
                        bytes.Position = 0;
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad decodes during EndInit, so the MemoryStream can be disposed at
                        // the end of the iteration; Freeze lets the bitmap be used from other
                        // threads.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        // Downscales to 640 pixels wide while decoding, with the height following
                        // the aspect ratio.
                        image.DecodePixelWidth = 640;
                        image.StreamSource = bytes;
                        image.EndInit();
                        image.Freeze();
                        Volatile.Write(ref frame, ViewerFrame.FromBitmap(image));
                        lastSequence = sequence;
                        rate.Record();
                    }
                    Status = $"Viewer Host source · connected · up to {fps} FPS";
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception failure)
                {
                    failed = true;
                    Status = "Viewer Host source unavailable · " + failure.GetBaseException().Message;
                }
                // At 25 FPS the period is 40 ms: a fetch that took 15 ms waits 25 ms, and one that
                // took over 40 ms loops at once. A failure retries one second after the attempt
                // began, so a four-second timeout retries immediately.
                var delay = (failed ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(1.0 / fps))
                    - Stopwatch.GetElapsedTime(started);
                if (delay > TimeSpan.Zero) await Task.Delay(delay, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    public void RequestStop() => cancellation.Cancel();
    public void Dispose()
    {
        RequestStop();
        // Blocks until the loop exits, so the client is not disposed under an in-flight request;
        // the client and token source are disposed even if waiting throws.
        try { worker?.GetAwaiter().GetResult(); }
        finally { http.Dispose(); cancellation.Dispose(); }
    }
}
